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
/// Runs one tuning pass on GPU nd. Undervolting when Initialized is set, otherwise overclocking.
/// With IsTuned the starting values are kept and the core search stops after its first step. With
/// IsDefault a VRAM search runs before the core search.
/// </summary>
private async Task RunGpuTuning(bool IsTuned, bool IsDefault)
{
if (this.bds)
{
// Only logs the message. The run still continues.
this.ber("Critical error. Problem with the video driver or PowerPlay table!");
}
this.ber("GPU: " + this.nd.ToString());
if (this.nl != 0)
{
this.ber("TEST#1: " + this.nj + "    DURATION: " + this.nl.ToString());
}
if (this.nm != 0)
{
this.ber("TEST#2: " + this.nk + "    DURATION: " + this.nm.ToString());
}
if (this.Initialized)
{
this.bff(true, 5, false);
this.ber("UNDERVOLTING started...");
}
else
{
this.bff(true, 6, false);
this.ber("OVERCLOCKING started...");
}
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
DateTime startTime = DateTime.Now;
string logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64\\_kombustor_log.txt";
this.aeu.Text = this.nd.ToString();
this.aeu.Enabled = false;
// Starting targets are captured only on a fresh run, so a tuned rerun reports the values it
// already had.
if (!IsTuned)
{
this.beh = this.yc;
if (this.Initialized)
{
this.bee = this.np;
this.bef = Telemetry.cub[this.nd].eww;
this.beg = this.ns;
}
else
{
this.bee = Telemetry.cub[this.nd].ewq;
this.bef = this.nt;
this.beg = this.nw;
}
}
if (this.ne && !IsTuned)
{
await this.fpt();
if (!this.nz)
{
return;
}
}
if (this.nn && !IsTuned)
{
this.bhk();
}
if (this.no && !IsTuned)
{
this.bhj();
}
if (this.nz && !IsTuned)
{
if (this.Initialized)
{
if (this.bdx[this.nd].dac != 3)
{
this.bdw[this.nd].dap[0] = 1;
// nq and nu are in millivolts. Multiplying by 0.001 turns them into the offset's volt scale, so 25
// becomes 0.025.
this.bdw[this.nd].das[0] = (double)this.nq * 0.001;
}
else
{
// Layout 3 stores the offset across czn[1..4], so every adjustment shifts all four entries by the
// same amount.
this.bdw[this.nd].czn[1] += (double)this.nq * 0.001;
this.bdw[this.nd].czn[2] += (double)this.nq * 0.001;
this.bdw[this.nd].czn[3] += (double)this.nq * 0.001;
this.bdw[this.nd].czn[4] += (double)this.nq * 0.001;
}
}
else
{
if (this.bdx[this.nd].dac != 3)
{
this.bdw[this.nd].dap[0] = 1;
this.bdw[this.nd].das[0] = (double)this.nu * 0.001;
}
else
{
this.bdw[this.nd].czn[1] += (double)this.nu * 0.001;
this.bdw[this.nd].czn[2] += (double)this.nu * 0.001;
this.bdw[this.nd].czn[3] += (double)this.nu * 0.001;
this.bdw[this.nd].czn[4] += (double)this.nu * 0.001;
}
}
}
if (this.nz && this.fqu(this.nd) != 0)
{
await this.fpj();
}
// nz being cleared means the run was stopped. Controls are re-enabled and cleanup runs before
// returning.
if (!this.nz)
{
this.aeu.Enabled = true;
await this.fpg();
this.bhh();
return;
}
if (IsDefault)
{
this.ber("\n");
this.ber("The VRAM stability testing process has begun...");
process = this.ber(MainForm.LaunchMode.dmm);
if (this.nl != 0)
{
// The VRAM loop uses the first test's duration, or the second test's when the first is zero.
durationMs = this.nl * 1000;
}
else
{
durationMs = this.nm * 1000;
}
while (this.nz)
{
this.ber("\n");
this.ber("STEP #" + this.oa.ToString());
this.ber(string.Concat(new string[]
{
"CORE VID: ",
this.bef.ToString(),
"mV    CORE CURVE OFFSET: ",
this.foq(),
"mV    POWER OFFSET: ",
this.beg.ToString(),
"%"
}));
this.ber(string.Concat(new string[]
{
"CORE MAX FREQ: ",
this.bee.ToString(),
"MHz    CORE MAX CURVER FREQ: ",
Telemetry.cub[this.nd].ewq.ToString(),
"MHz    VRAM FREQ: ",
this.yc.ToString(),
"MHz"
}));
this.bey(true, this.LogFolders[0], true);
this.bhi();
// The delay gives the applied settings time to take effect before the stress process starts.
await Task.Delay(2000);
if (this.nz)
{
process.Start();
}
await this.bex(85, 60);
if (this.nl != 0)
{
this.ber(MainForm.bu.dob, this.nl, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
else
{
this.ber(MainForm.bu.dob, this.nm, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
while (elapsedMs <= durationMs && this.nz)
{
if (!this.abn.Enabled)
{
this.abn.Enabled = true;
}
await this.bes(process);
// With ewn[19] below 30 and ber(startTime, false) true, the window is restored and the step ends
// early.
if (Telemetry.cua.ewn[19] < 30 && this.ber(startTime, false))
{
base.WindowState = FormWindowState.Minimized;
base.WindowState = FormWindowState.Normal;
base.Show();
break;
}
this.ber(MainForm.bu.doc, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
if (elapsedMs >= 0)
{
// This divides by durationMs. If both test durations are zero it throws.
this.zw.Value = elapsedMs * 100 / durationMs;
}
elapsedMs += 1000;
await Task.Delay(1000);
}
this.abn.Enabled = false;
this.bes(false);
if (this.nz)
{
this.ber(MainForm.bu.dod, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
this.zw.Value = 0;
elapsedMs = 0;
this.oa++;
if (!this.nz)
{
continue;
}
await Task.Delay(1000);
// When bfn finds nothing in the Kombustor log and no failure is detected, the current VRAM clock
// is accepted and the loop exits.
if (this.bfn(logPath) <= 0 && !this.ber(startTime, false))
{
break;
}
if (this.ber(startTime, true))
{
startTime = DateTime.Now;
}
// A failure lowers VRAM by 25 MHz, never below ewx. Once the clock is clamped, further failures
// keep retrying at the floor.
this.yc -= 25;
if (this.yc < Telemetry.cub[this.nd].ewx)
{
this.yc = Telemetry.cub[this.nd].ewx;
}
this.ber("The VRAM frequency has been reduced...");
this.ber("\n");
}
}
if (!this.nz)
{
this.aeu.Enabled = true;
await this.fpg();
this.bhh();
return;
}
isRunning = false;
// The progress bar spans both tests. Phase 1 runs until elapsed time reaches this combined total.
durationMs = (this.nl + this.nm) * 1000;
this.ber("\n");
if (this.Initialized)
{
this.ber("The process of finding the highest possible Core offset voltage has begun...");
}
else
{
this.ber("The process of finding the highest possible Core frequency has begun...");
}
while (this.nz && !isRunning)
{
if (!this.Initialized)
{
this.bee = Telemetry.cub[this.nd].ewq;
}
this.ber("\n");
this.ber("STEP #" + this.oa.ToString());
this.ber(string.Concat(new string[]
{
"CORE VID: ",
this.bef.ToString(),
"mV    CORE CURVE OFFSET: ",
this.foq(),
"mV    POWER OFFSET: ",
this.beg.ToString(),
"%"
}));
this.ber(string.Concat(new string[]
{
"CORE MAX FREQ: ",
this.bee.ToString(),
"MHz    CORE MAX CURVER FREQ: ",
Telemetry.cub[this.nd].ewq.ToString(),
"MHz    VRAM FREQ: ",
this.yc.ToString(),
"MHz"
}));
this.bey(false, this.LogFolders[0], true);
// Phase 0 is the maximum-frequency test and phase 1 the minimum-frequency test. A phase with zero
// duration is skipped.
for (int phase = 0; phase < 2; phase++)
{
if (phase == 0 && this.nl != 0)
{
process = this.ber(MainForm.LaunchMode.dmm);
this.ber("Testing of GPU stability in the range of maximum frequencies...");
coreDurationMs = this.nl * 1000;
}
else
{
if (phase == 0 && this.nl == 0)
{
continue;
}
if (phase == 1 && this.nm != 0)
{
process = this.ber(MainForm.LaunchMode.dmn);
this.ber("Testing of GPU stability in the range of minimum frequencies...");
// elapsedMs carries over from phase 0, so phase 1 only runs for the remaining time. With durations
// 60 and 30, phase 1 covers 60000 to 90000 ms.
coreDurationMs = durationMs;
}
else if (phase == 1 && this.nm == 0)
{
continue;
}
}
this.bhi();
await Task.Delay(2000);
if (this.nz)
{
process.Start();
}
await this.bex(85, 60);
if (phase == 0)
{
this.ber(MainForm.bu.dob, this.nl, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
else
{
this.ber(MainForm.bu.dob, this.nm, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
while (elapsedMs <= coreDurationMs && this.nz)
{
if (!this.abn.Enabled)
{
this.abn.Enabled = true;
}
await this.bes(process);
if (Telemetry.cua.ewn[19] < 30 && this.ber(startTime, false))
{
base.WindowState = FormWindowState.Minimized;
base.WindowState = FormWindowState.Normal;
base.Show();
break;
}
this.ber(MainForm.bu.doc, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
if (elapsedMs >= 0)
{
this.zw.Value = elapsedMs * 100 / durationMs;
}
elapsedMs += 1000;
await Task.Delay(1000);
}
this.abn.Enabled = false;
this.bes(false);
if (this.nz)
{
this.ber(MainForm.bu.don, 0, ref logCounter, ref sampleSeries1, ref coreFreqSamples, ref fpsSamples, ref minFpsSamples, ref avgFpsSamples, ref maxFpsSamples, ref sampleSeries7, ref sampleSeries8);
}
if (!this.nz)
{
break;
}
await Task.Delay(1000);
// A clean log lets the loop move on to the next phase.
if (this.bfn(logPath) <= 0 && !this.ber(startTime, false))
{
continue;
}
if (this.ber(startTime, true))
{
startTime = DateTime.Now;
if (this.bdx[this.nd].dac != 3)
{
this.bdw[this.nd].das[0] += 0.01875;
}
else
{
this.bdw[this.nd].czn[1] += 0.01875;
this.bdw[this.nd].czn[2] += 0.01875;
this.bdw[this.nd].czn[3] += 0.01875;
this.bdw[this.nd].czn[4] += 0.01875;
}
}
else
{
if (this.bdx[this.nd].dac != 3)
{
this.bdw[this.nd].das[0] += 0.0125;
}
else
{
this.bdw[this.nd].czn[1] += 0.0125;
this.bdw[this.nd].czn[2] += 0.0125;
this.bdw[this.nd].czn[3] += 0.0125;
this.bdw[this.nd].czn[4] += 0.0125;
}
}
this.zw.Value = 0;
elapsedMs = 0;
isRunning = true;
phase = -1;
this.ber("Core offset has been reduced...");
this.ber("\n");
await this.fpj();
}
this.oa++;
this.zw.Value = 0;
elapsedMs = 0;
if (!this.nz)
{
continue;
}
// The non-short-circuit | evaluates both operands. A tuned rerun never steps further.
if (isRunning | IsTuned)
{
break;
}
// The search stops when ewq comes within 12 of the czr limit.
if (Telemetry.cub[this.nd].ewq >= this.bdx[this.nd].czr - 12)
{
this.ber("\n");
if (this.Initialized)
{
this.ber("The offset limit for the volt-frequency curve is reached, further undervolting is not possible.");
}
else
{
this.ber("The offset limit for the volt-frequency curve is reached, further overclocking is not possible.");
}
break;
}
if (this.Initialized)
{
if (this.bdx[this.nd].dac != 3)
{
// After a passing step the offset is lowered by nr mV when undervolting, or by nv mV when
// overclocking, and then reapplied through fpj.
this.bdw[this.nd].das[0] = this.bdw[this.nd].das[0] - (double)this.nr * 0.001;
}
else
{
this.bdw[this.nd].czn[1] = this.bdw[this.nd].czn[1] - (double)this.nr * 0.001;
this.bdw[this.nd].czn[2] = this.bdw[this.nd].czn[2] - (double)this.nr * 0.001;
this.bdw[this.nd].czn[3] = this.bdw[this.nd].czn[3] - (double)this.nr * 0.001;
this.bdw[this.nd].czn[4] = this.bdw[this.nd].czn[4] - (double)this.nr * 0.001;
}
}
else
{
if (this.bdx[this.nd].dac != 3)
{
this.bdw[this.nd].das[0] = this.bdw[this.nd].das[0] - (double)this.nv * 0.001;
}
else
{
this.bdw[this.nd].czn[1] = this.bdw[this.nd].czn[1] - (double)this.nv * 0.001;
this.bdw[this.nd].czn[2] = this.bdw[this.nd].czn[2] - (double)this.nv * 0.001;
this.bdw[this.nd].czn[3] = this.bdw[this.nd].czn[3] - (double)this.nv * 0.001;
this.bdw[this.nd].czn[4] = this.bdw[this.nd].czn[4] - (double)this.nv * 0.001;
}
}
await this.fpj();
}
if (this.nz)
{
this.ber("\n");
if (this.Initialized)
{
this.ber("GPU - " + this.nd.ToString() + "    UNDERVOLTING results:");
}
else
{
this.ber("GPU - " + this.nd.ToString() + "    OVERCLOCKING results:");
}
this.ber(string.Concat(new string[]
{
"TARGET CORE VID: ",
this.bef.ToString(),
"mV    CORE CURVE OFFSET: ",
this.foq(),
"mV    POWER OFFSET: ",
this.beg.ToString(),
"%"
}));
this.ber(string.Concat(new string[]
{
"TARGET MAX CORE FREQ: ",
this.bee.ToString(),
"MHz    TARGET VRAM FREQ: ",
this.yc.ToString(),
"MHz"
}));
}
// Runs only when the pass finished without being stopped and ne was set at the start.
if (this.nz && this.ne)
{
await this.fpv();
}
if (!this.nz)
{
await this.fpg();
}
this.aeu.Enabled = true;
}
}
}
