/*
 * Runs one automatic GPU tuning pass. It records starting targets, writes a starting curve offset
 * into powerTables for SelectedGpu, and can search for a stable VRAM clock before it searches the
 * core curve offset. Each step applies the targets, launches a benchmark process and samples
 * statistics once per second through GpuStepStatistics. The step is then judged by
 * CountKombustorErrors on the log at logPath and by DriverFailedSince. Offsets live either in
 * SingleCurveOffset[0] or, for Layout 3, in CurvePointOffsets[1..4], and ApplyGpuTableAsync pushes
 * them to the GPU. RunActive is polled between awaits, and most exits that find it cleared call
 * RestoreGpuAfterStopAsync before returning.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms.DataVisualization.Charting;
using HCIMemTestController;
namespace CoreTuning
{
public partial class MainForm : Form
{
/// <summary>
/// Runs one tuning pass on GPU SelectedGpu. Undervolting when GpuUndervolting is set, otherwise overclocking.
/// With IsTuned the starting values are kept and the core search stops after its first step. With
/// IsDefault a VRAM search runs before the core search.
/// </summary>
private async Task RunGpuTuning(bool IsTuned, bool IsDefault)
{
// The message is only logged; the pass still continues.
if (this.factoryTableMissing)
{
this.WriteLog("Critical error. Problem with the video driver or PowerPlay table!");
}
this.WriteLog("GPU: " + this.SelectedGpu.ToString());
if (this.GpuTest1Duration != 0)
{
this.WriteLog("TEST#1: " + this.GpuTest1Name + "    DURATION: " + this.GpuTest1Duration.ToString());
}
if (this.GpuTest2Duration != 0)
{
this.WriteLog("TEST#2: " + this.GpuTest2Name + "    DURATION: " + this.GpuTest2Duration.ToString());
}
if (this.GpuUndervolting)
{
this.SetTestIndicator(true, 5, false);
this.WriteLog("UNDERVOLTING started...");
}
else
{
this.SetTestIndicator(true, 6, false);
this.WriteLog("OVERCLOCKING started...");
}
// elapsedMs is shared by every sampling loop below and is reset only at chosen points, which lets
// it carry over between the two core phases.
int elapsedMs = 0;
int durationMs;
int coreDurationMs = 0;
bool isRunning;
int logCounter = 0;
double[] sampleSeries1 = new double[0];
double[] coreFreqSamples = new double[0];
double[] fpsSamples = new double[0];
double[] minFpsSamples = new double[0];
double[] avgFpsSamples = new double[0];
double[] maxFpsSamples = new double[0];
double[] sampleSeries7 = new double[0];
double[] sampleSeries8 = new double[0];
Process process = null;
// startTime is the reference passed to DriverFailedSince, and it is moved forward each time a
// driver failure is handled.
DateTime startTime = DateTime.Now;
string logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64\\_kombustor_log.txt";
this.profileDropdown.Text = this.SelectedGpu.ToString();
this.profileDropdown.Enabled = false;
// When IsTuned is false, the targets are captured here. When undervolting, the VID comes from live
// telemetry and the frequency from settings. When overclocking, the frequency comes from the
// current curve maximum and the VID from settings.
if (!IsTuned)
{
this.gpuStartVramClock = this.GpuVramClock;
if (this.GpuUndervolting)
{
this.gpuTargetFrequency = this.GpuUvMaxFrequency;
this.gpuTargetVid = Telemetry.Gpus[this.SelectedGpu].CoreVid;
this.gpuTargetPowerOffset = this.GpuUvPowerOffset;
}
else
{
this.gpuTargetFrequency = Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency;
this.gpuTargetVid = this.GpuOcVid;
this.gpuTargetPowerOffset = this.GpuOcPowerOffset;
}
}
if (this.GpuCompareBenchmark && !IsTuned)
{
await this.RunComparativeTest();
if (!this.RunActive)
{
return;
}
}
if (this.GpuResetCurve && !IsTuned)
{
this.ResetCurveToFactory();
}
if (this.GpuVramFromMax && !IsTuned)
{
this.StartVramFromMaximum();
}
if (this.RunActive && !IsTuned)
{
if (this.GpuUndervolting)
{
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
// Other layouts assign the start offset outright. Layout 3 adds it to the current entries, so
// there the start is relative to what the table already holds.
this.powerTables[this.SelectedGpu].SingleCurveOffsetEnabled[0] = 1;
// GpuUvStartOffset and GpuOcStartOffset are in millivolts. Multiplying by 0.001 turns them into the offset's volt scale, so 25
// becomes 0.025.
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] = (double)this.GpuUvStartOffset * 0.001;
}
else
{
// Layout 3 stores the offset across CurvePointOffsets[1..4], so every adjustment shifts all four entries by the
// same amount.
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] += (double)this.GpuUvStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] += (double)this.GpuUvStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] += (double)this.GpuUvStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] += (double)this.GpuUvStartOffset * 0.001;
}
}
else
{
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
this.powerTables[this.SelectedGpu].SingleCurveOffsetEnabled[0] = 1;
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] = (double)this.GpuOcStartOffset * 0.001;
}
else
{
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] += (double)this.GpuOcStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] += (double)this.GpuOcStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] += (double)this.GpuOcStartOffset * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] += (double)this.GpuOcStartOffset * 0.001;
}
}
}
// The table is pushed only when GetPowerPlayState reports a nonzero state.
if (this.RunActive && this.GetPowerPlayState(this.SelectedGpu) != 0)
{
await this.ApplyGpuTableAsync();
}
// RunActive being cleared means the run was stopped. Controls are re-enabled and cleanup runs before
// returning.
if (!this.RunActive)
{
this.profileDropdown.Enabled = true;
await this.RestoreGpuAfterStopAsync();
this.PrepareBenchmark();
return;
}
if (IsDefault)
{
this.WriteLog("\n");
this.WriteLog("The VRAM stability testing process has begun...");
process = this.CreateBenchmarkProcess(MainForm.LaunchMode.MaxFrequencyLoad);
// A VRAM step lasts as long as test 1, or test 2 when test 1 has no duration, so only one
// benchmark mode is run per VRAM step.
if (this.GpuTest1Duration != 0)
{
durationMs = this.GpuTest1Duration * 1000;
}
else
{
durationMs = this.GpuTest2Duration * 1000;
}
while (this.RunActive)
{
this.WriteLog("\n");
this.WriteLog("STEP #" + this.stepNumber.ToString());
this.WriteLog(string.Concat(new string[]
{
"CORE VID: ",
this.gpuTargetVid.ToString(),
"mV    CORE CURVE OFFSET: ",
this.CurveOffsetText(),
"mV    POWER OFFSET: ",
this.gpuTargetPowerOffset.ToString(),
"%"
}));
this.WriteLog(string.Concat(new string[]
{
"CORE MAX FREQ: ",
this.gpuTargetFrequency.ToString(),
"MHz    CORE MAX CURVER FREQ: ",
Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency.ToString(),
"MHz    VRAM FREQ: ",
this.GpuVramClock.ToString(),
"MHz"
}));
this.SaveGpuResumeState(true, this.LogFolders[0], true);
// Targets are applied and given two seconds before the benchmark starts. The process is not
// started if a stop arrived during that wait.
this.ApplyGpuTargets();
await Task.Delay(2000);
if (this.RunActive)
{
process.Start();
}
await this.WaitForLoadAsync(85, 60);
if (this.GpuTest1Duration != 0)
{
// Start resets the step's sample series for the given duration in seconds; each AddSample call
// below then appends one reading.
this.GpuStepStatistics(MainForm.StepStatisticsCommand.Start, this.GpuTest1Duration, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
else
{
this.GpuStepStatistics(MainForm.StepStatisticsCommand.Start, this.GpuTest2Duration, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
// The condition is inclusive, so a 60 s step runs 61 one-second iterations and the progress bar
// reaches 100.
while (elapsedMs <= durationMs && this.RunActive)
{
if (!this.pauseButton.Enabled)
{
this.pauseButton.Enabled = true;
}
await this.RunStartupAsync(process);
// With Sensors[19] below 30 and DriverFailedSince(startTime, false) true, the window is restored and the step ends
// early.
if (Telemetry.Current.Sensors[19] < 30 && this.DriverFailedSince(startTime, false))
{
base.WindowState = FormWindowState.Minimized;
base.WindowState = FormWindowState.Normal;
base.Show();
break;
}
this.GpuStepStatistics(MainForm.StepStatisticsCommand.AddSample, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
if (elapsedMs >= 0)
{
this.progressBar.Value = elapsedMs * 100 / durationMs;
}
elapsedMs += 1000;
await Task.Delay(1000);
}
this.pauseButton.Enabled = false;
this.SetTestActive(false);
if (this.RunActive)
{
this.GpuStepStatistics(MainForm.StepStatisticsCommand.PrintVramStep, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
this.progressBar.Value = 0;
elapsedMs = 0;
this.stepNumber++;
// Because the while condition rechecks RunActive, continue here leaves the loop without judging
// the step.
if (!this.RunActive)
{
continue;
}
await Task.Delay(1000);
// When CountKombustorErrors finds nothing in the Kombustor log and no failure is detected, the current VRAM clock
// is accepted and the loop exits.
if (this.CountKombustorErrors(logPath) <= 0 && !this.DriverFailedSince(startTime, false))
{
break;
}
// Moving startTime forward makes later DriverFailedSince checks ignore the failure already
// handled.
if (this.DriverFailedSince(startTime, true))
{
startTime = DateTime.Now;
}
// A failure lowers VRAM by 25 MHz, never below MinMemClock. Once the clock is clamped, further failures
// keep retrying at the floor.
this.GpuVramClock -= 25;
if (this.GpuVramClock < Telemetry.Gpus[this.SelectedGpu].MinMemClock)
{
this.GpuVramClock = Telemetry.Gpus[this.SelectedGpu].MinMemClock;
}
this.WriteLog("The VRAM frequency has been reduced...");
this.WriteLog("\n");
}
}
if (!this.RunActive)
{
this.profileDropdown.Enabled = true;
await this.RestoreGpuAfterStopAsync();
this.PrepareBenchmark();
return;
}
isRunning = false;
// durationMs becomes the total of both tests. It is the progress denominator for both core phases
// and the end point of phase 1.
durationMs = (this.GpuTest1Duration + this.GpuTest2Duration) * 1000;
this.WriteLog("\n");
if (this.GpuUndervolting)
{
this.WriteLog("The process of finding the highest possible Core offset voltage has begun...");
}
else
{
this.WriteLog("The process of finding the highest possible Core frequency has begun...");
}
// isRunning turns true only after a core step fails; the loop ends once that retried step
// completes.
while (this.RunActive && !isRunning)
{
if (!this.GpuUndervolting)
{
// When overclocking, the target frequency is refreshed every step from the curve maximum, which
// the offset changes below affect.
this.gpuTargetFrequency = Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency;
}
this.WriteLog("\n");
this.WriteLog("STEP #" + this.stepNumber.ToString());
this.WriteLog(string.Concat(new string[]
{
"CORE VID: ",
this.gpuTargetVid.ToString(),
"mV    CORE CURVE OFFSET: ",
this.CurveOffsetText(),
"mV    POWER OFFSET: ",
this.gpuTargetPowerOffset.ToString(),
"%"
}));
this.WriteLog(string.Concat(new string[]
{
"CORE MAX FREQ: ",
this.gpuTargetFrequency.ToString(),
"MHz    CORE MAX CURVER FREQ: ",
Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency.ToString(),
"MHz    VRAM FREQ: ",
this.GpuVramClock.ToString(),
"MHz"
}));
this.SaveGpuResumeState(false, this.LogFolders[0], true);
// Phase 0 uses the maximum-frequency load for test 1 and phase 1 uses the minimum-frequency load
// for test 2; a phase whose duration is zero is skipped.
for (int phase = 0; phase < 2; phase++)
{
if (phase == 0 && this.GpuTest1Duration != 0)
{
process = this.CreateBenchmarkProcess(MainForm.LaunchMode.MaxFrequencyLoad);
this.WriteLog("Testing of GPU stability in the range of maximum frequencies...");
coreDurationMs = this.GpuTest1Duration * 1000;
}
else
{
if (phase == 0 && this.GpuTest1Duration == 0)
{
continue;
}
if (phase == 1 && this.GpuTest2Duration != 0)
{
process = this.CreateBenchmarkProcess(MainForm.LaunchMode.MinFrequencyLoad);
this.WriteLog("Testing of GPU stability in the range of minimum frequencies...");
// elapsedMs is not reset after a passing phase 0, so phase 1 carries on from it. For example, with
// tests of 60 s and 30 s, phase 0 ends at 61000 ms and phase 1 runs 30 more iterations up to 90000
// ms.
coreDurationMs = durationMs;
}
else if (phase == 1 && this.GpuTest2Duration == 0)
{
continue;
}
}
this.ApplyGpuTargets();
await Task.Delay(2000);
if (this.RunActive)
{
process.Start();
}
await this.WaitForLoadAsync(85, 60);
if (phase == 0)
{
this.GpuStepStatistics(MainForm.StepStatisticsCommand.Start, this.GpuTest1Duration, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
else
{
this.GpuStepStatistics(MainForm.StepStatisticsCommand.Start, this.GpuTest2Duration, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
while (elapsedMs <= coreDurationMs && this.RunActive)
{
if (!this.pauseButton.Enabled)
{
this.pauseButton.Enabled = true;
}
await this.RunStartupAsync(process);
if (Telemetry.Current.Sensors[19] < 30 && this.DriverFailedSince(startTime, false))
{
base.WindowState = FormWindowState.Minimized;
base.WindowState = FormWindowState.Normal;
base.Show();
break;
}
this.GpuStepStatistics(MainForm.StepStatisticsCommand.AddSample, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
if (elapsedMs >= 0)
{
this.progressBar.Value = elapsedMs * 100 / durationMs;
}
elapsedMs += 1000;
await Task.Delay(1000);
}
this.pauseButton.Enabled = false;
this.SetTestActive(false);
if (this.RunActive)
{
this.GpuStepStatistics(MainForm.StepStatisticsCommand.PrintCoreStep, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
if (!this.RunActive)
{
break;
}
await Task.Delay(1000);
// A clean phase moves on to the next phase without changing the offset.
if (this.CountKombustorErrors(logPath) <= 0 && !this.DriverFailedSince(startTime, false))
{
continue;
}
// A failure raises the offset: by 0.01875 (18.75 mV) when DriverFailedSince(startTime, true)
// reports a driver failure, otherwise by 0.0125 (12.5 mV).
if (this.DriverFailedSince(startTime, true))
{
startTime = DateTime.Now;
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] += 0.01875;
}
else
{
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] += 0.01875;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] += 0.01875;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] += 0.01875;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] += 0.01875;
}
}
else
{
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] += 0.0125;
}
else
{
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] += 0.0125;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] += 0.0125;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] += 0.0125;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] += 0.0125;
}
}
this.progressBar.Value = 0;
elapsedMs = 0;
isRunning = true;
// Setting phase to -1 makes the loop's increment restart at phase 0, so both phases rerun with the
// raised offset. Each further failure raises it again until both phases pass.
phase = -1;
this.WriteLog("Core offset has been reduced...");
this.WriteLog("\n");
await this.ApplyGpuTableAsync();
}
this.stepNumber++;
this.progressBar.Value = 0;
elapsedMs = 0;
if (!this.RunActive)
{
continue;
}
// After a failed and retried step, or after the first step when IsTuned is set, the search stops
// with the current offset as the result.
if (isRunning | IsTuned)
{
break;
}
// The search stops when CurveMaxFrequency comes within 12 of the CoreMax limit.
if (Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency >= this.GpuLimits[this.SelectedGpu].CoreMax - 12)
{
this.WriteLog("\n");
if (this.GpuUndervolting)
{
this.WriteLog("The offset limit for the volt-frequency curve is reached, further undervolting is not possible.");
}
else
{
this.WriteLog("The offset limit for the volt-frequency curve is reached, further overclocking is not possible.");
}
break;
}
if (this.GpuUndervolting)
{
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
// After a passing step the offset is lowered by GpuUvStep mV when undervolting, or by GpuOcStep mV when
// overclocking, and then reapplied through ApplyGpuTableAsync.
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] = this.powerTables[this.SelectedGpu].SingleCurveOffset[0] - (double)this.GpuUvStep * 0.001;
}
else
{
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] = this.powerTables[this.SelectedGpu].CurvePointOffsets[1] - (double)this.GpuUvStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] = this.powerTables[this.SelectedGpu].CurvePointOffsets[2] - (double)this.GpuUvStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] = this.powerTables[this.SelectedGpu].CurvePointOffsets[3] - (double)this.GpuUvStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] = this.powerTables[this.SelectedGpu].CurvePointOffsets[4] - (double)this.GpuUvStep * 0.001;
}
}
else
{
if (this.GpuLimits[this.SelectedGpu].Layout != 3)
{
this.powerTables[this.SelectedGpu].SingleCurveOffset[0] = this.powerTables[this.SelectedGpu].SingleCurveOffset[0] - (double)this.GpuOcStep * 0.001;
}
else
{
this.powerTables[this.SelectedGpu].CurvePointOffsets[1] = this.powerTables[this.SelectedGpu].CurvePointOffsets[1] - (double)this.GpuOcStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[2] = this.powerTables[this.SelectedGpu].CurvePointOffsets[2] - (double)this.GpuOcStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[3] = this.powerTables[this.SelectedGpu].CurvePointOffsets[3] - (double)this.GpuOcStep * 0.001;
this.powerTables[this.SelectedGpu].CurvePointOffsets[4] = this.powerTables[this.SelectedGpu].CurvePointOffsets[4] - (double)this.GpuOcStep * 0.001;
}
}
// The lowered offset is pushed before the next step is logged and tested.
await this.ApplyGpuTableAsync();
}
// The results use the values still held in the targets, the curve offset and GpuVramClock when the
// loop ended.
if (this.RunActive)
{
this.WriteLog("\n");
if (this.GpuUndervolting)
{
this.WriteLog("GPU - " + this.SelectedGpu.ToString() + "    UNDERVOLTING results:");
}
else
{
this.WriteLog("GPU - " + this.SelectedGpu.ToString() + "    OVERCLOCKING results:");
}
this.WriteLog(string.Concat(new string[]
{
"TARGET CORE VID: ",
this.gpuTargetVid.ToString(),
"mV    CORE CURVE OFFSET: ",
this.CurveOffsetText(),
"mV    POWER OFFSET: ",
this.gpuTargetPowerOffset.ToString(),
"%"
}));
this.WriteLog(string.Concat(new string[]
{
"TARGET MAX CORE FREQ: ",
this.gpuTargetFrequency.ToString(),
"MHz    TARGET VRAM FREQ: ",
this.GpuVramClock.ToString(),
"MHz"
}));
}
// Runs only when the pass finished without being stopped and GpuCompareBenchmark was set at the start.
if (this.RunActive && this.GpuCompareBenchmark)
{
// This second comparison runs against the tuned settings, after the one taken at the start of the
// pass.
await this.RunComparativeTestAsync();
}
// A stop during the core search breaks out to here, so the GPU is restored before profileDropdown
// is re-enabled.
if (!this.RunActive)
{
await this.RestoreGpuAfterStopAsync();
}
this.profileDropdown.Enabled = true;
}
}
}
