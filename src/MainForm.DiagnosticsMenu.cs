/*
 * Runs the diagnostics menu of the main form. It asks whether to test the CPU or the GPU, checks
 * that the external test executables sit in folders beside the running assembly, and opens a
 * settings dialog that writes its choices back into form fields through ref parameters. It then
 * runs the enabled stages in order. The shared flags RunActive, TestInProgress, AbortRequested and
 * StageCounter are set around each stage and read afterwards, so a run that ends with RunActive
 * false skips the later stages, result copying and the final shutdown or message. Two helpers
 * reset the applied profile in the UI and remove the flashing driver by running its installer with
 * an uninstall switch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Because this method is async void, it returns to its caller at the first await, and
        /// nothing can await it. Answer "1" takes the CPU path, and only when a CPU model was
        /// detected. Answer "2" takes the GPU path. Any other answer does nothing.
        /// </summary>
        private async void RunDiagnostics()
        {
            string choice = ChoiceDialog.Ask("For which device do you want to run diagnostics?", ":)", "CPU", "GPU", DesktopLocation.X + 640 - 300, DesktopLocation.Y + 384 - 100);
            RestoreFocus();
            if (choice == "1" && DetectedCpu != default(CpuModel))
            {
                // This check applies only to single-CCD Raphael parts. The warning appears when
                // StockFmax is at or below the threshold paired with one of the listed names, so a
                // value equal to the threshold still triggers it. The message is advisory and the
                // run continues.
                if (DetectedCpu == CpuModel.Raphael && ccdCount == 1)
                {
                    bool lowFmax = (CpuName == "AMD Ryzen 5 7600 6-Core Processor" && StockFmax <= 5275)
                        || (CpuName == "AMD Ryzen 5 7600X 6-Core Processor" && StockFmax <= 5475)
                        || (CpuName == "AMD Ryzen 7 7700 8-Core Processor" && StockFmax <= 5475)
                        || (CpuName == "AMD Ryzen 7 7700X 8-Core Processor" && StockFmax <= 5575)
                        || (CpuName == "AMD Ryzen 7 7700X3D 8-Core Processor" && StockFmax <= 5175);
                    if (lowFmax)
                    {
                        MessageDialog.ShowMessage("WARNING!", "For the most accurate diagnosis, set Fmax to +200 MHz in the BIOS!", Location.X + 640 - 300, Location.Y + 384 - 100);
                    }
                }

                // Both executables must exist under the assembly directory. If either is missing,
                // RunActive is cleared, the download page is opened through the shell, and the
                // method returns before any tuning state is touched.
                if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\prime95.exe"))
                {
                    RunActive = false;
                    WriteLog("Prime95 not found!");
                    Process.Start("https://www.mersenne.org/download/");
                    return;
                }

                if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23\\Cinebench.exe"))
                {
                    RunActive = false;
                    WriteLog("Cinebench R23 not found!");
                    Process.Start("https://www.maxon.net/en/downloads/cinebench-r23-downloads/");
                    return;
                }

                // The dialog writes the chosen stages, limits and per-channel settings straight
                // into the form's fields. ApplyDialogSettings runs before the result check, so
                // those values take effect even when the dialog returns 1 and the run is
                // abandoned.
                int cpuResult = BenchmarkRunner.Configure(ShowWarnings, QuickMode, DetectedCpu.ToString(), coreCount, threadCount, cppcRanking,
                    ref DiagCoreStage, ref coSearchCinebench, ref coSearchStepDown, ref DiagCoreStageCores,
                    ref coSearchAllCore, ref coSearchNoHoc, ref coSearchCoreSweep, ref DiagHybridStage, ref SampleIntervalMs,
                    ref DiagProfileStage, ref autoVid, ref valPPT, ref valEDC,
                    ref valTDC, ref valTemp, ref valFreqMax, ref valTemp2,
                    ref ChannelEnabled, ref ChannelFftMin, ref ChannelFftMax, ref ChannelDurations, ref ChannelModes, ref ChannelSmt,
                    DesktopLocation.X + 640 - 484, DesktopLocation.Y + 384 - 333);
                RestoreFocus();
                ApplyDialogSettings();
                if (cpuResult == 1)
                {
                    return;
                }

                // Before any stage starts, an applied profile, GPU overrides and auto-apply are
                // cleared in turn.
                if (ProfileApplied)
                {
                    await ResetUiAsync();
                }

                if (GpuOverridesActive)
                {
                    ResetGpuOverrides();
                }

                if (autoApplyEnabled)
                {
                    autoApplyCheckBox.Checked = false;
                }

                // The curve optimizer is reset only when the profile stage is selected, so the
                // core and hybrid stages alone leave it as it is.
                if (CurveOptimizerActive && DiagProfileStage)
                {
                    ResetCurveOptimizer();
                }

                // StageCounter restarts at zero. The hybrid and profile stages increment it only
                // when it is already non-zero, so it grows only after something else has moved it
                // off zero.
                RunActive = true;
                StageCounter = 0;
                PrepareDiagnostics();
                WriteLog("Deleting obsolete diagnostic logs...");
                ResetLogView(true);
                // Auto-start is switched off for good here: both the flag and its checkbox are
                // cleared.
                if (AutoStartEnabled)
                {
                    AutoStartEnabled = false;
                    StartupApplyCheckBox.Checked = false;
                }

                ((TabControl)mainTabs).SelectedIndex = 2;
                ((TabControl)settingsTabs).SelectedIndex = 1;
                ShowStatusStage(4);
                // Each stage follows the same bracket: raise the indicator, clear AbortRequested,
                // switch the UI to running and set TestInProgress, await the work, then undo these
                // in reverse. The core stage saves no stage results here, unlike stages 2 and 3.
                if (DiagCoreStage && RunActive)
                {
                    ActiveStage = 1;
                    SetTestIndicator(true, 1, false);
                    AbortRequested = false;
                    SetRunningUi(true);
                    TestInProgress = true;
                    await RunToCompletion(() => RunCurveOptimizerSearch(false, 0));
                    TestInProgress = false;
                    SetRunningUi(false);
                    SetTestIndicator(false, 0, false);
                }

                // The hybrid and profile stages are skipped in QuickMode. Stage 2 results are
                // saved and shown only if RunActive is still true after HybridOC returns.
                if (DiagHybridStage && RunActive && !QuickMode)
                {
                    if (StageCounter != 0)
                    {
                        StageCounter++;
                    }

                    SetTestIndicator(true, 2, false);
                    AbortRequested = false;
                    SetRunningUi(true);
                    TestInProgress = true;
                    await HybridOC(false);
                    TestInProgress = false;
                    SetRunningUi(false);
                    if (RunActive)
                    {
                        SaveStageResults(2);
                        UpdateResultsView();
                    }

                    SetTestIndicator(false, 0, false);
                }

                if (DiagProfileStage && RunActive && !QuickMode)
                {
                    if (StageCounter != 0)
                    {
                        StageCounter++;
                    }

                    TestInProgress = true;
                    // This awaits the overload that takes a bool. StopProfileTest and
                    // SaveStageResults(3) run even after an abort; only the view refresh depends
                    // on RunActive.
                    await RunDiagnostics(true);
                    StopProfileTest();
                    SaveStageResults(3);
                    TestInProgress = false;
                    if (RunActive)
                    {
                        UpdateResultsView();
                    }
                }

                if (RunActive && ShouldApplyResults())
                {
                    // The first six copies always move 9 entries. The curve copies move coreCount
                    // entries, so every destination array must hold at least that many or
                    // Array.Copy throws. Results are copied only when the run was not aborted and
                    // ShouldApplyResults agrees.
                    Array.Copy(ScanEnabled, CoreEnabled, 9);
                    Array.Copy(ScanValues, CoreRatios, 9);
                    Array.Copy(ScanOffsets, CoreVoltages, 9);
                    Array.Copy(ScanLimits, CoreTemps, 9);
                    Array.Copy(ScanFlags, CoreFlags, 9);
                    Array.Copy(ScanCounts, CoreLoads, 9);
                    Array.Copy(loadedCorrections, CoreCurveValues, coreCount);
                    Array.Copy(ccdTargetVids, CoreCurveOffsets, coreCount);
                    Array.Copy(coreCorrections, CoreCurveFlags, coreCount);
                }

                // FinishDiagnostics runs whether or not the run was aborted. Only the shutdown or
                // the success message afterwards depends on RunActive.
                FinishDiagnostics();
                if (ShutdownWhenDone && RunActive)
                {
                    // The command interpreter runs a forced (-f) shutdown (-s) after a 15 second
                    // delay (-t 15).
                    Process.Start("cmd", "/c shutdown -s -f -t 15");
                }
                else if (!ShutdownWhenDone && RunActive)
                {
                    MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                    RestoreFocus();
                }
            }
            else if (choice == "2")
            {
                // The GPU path returns silently if the current SelectedGpu has no channel (-1) or
                // is busy, or if device 6 is absent from DisabledDevices or device 5 is present.
                // These checks use SelectedGpu before the user picks a device below.
                if (ChannelAssignments[SelectedGpu] == -1 || GpuBusy)
                {
                    return;
                }

                if (!DisabledDevices.Contains(6) || DisabledDevices.Contains(5))
                {
                    return;
                }

                if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64\\MSI-Kombustor-x64.exe"))
                {
                    RunActive = false;
                    WriteLog("MSI-Kombustor-x64 not found!");
                    Process.Start("https://geeks3d.com/furmark/kombustor/downloads/");
                    return;
                }

                // With more than one entry in the combo box, the user's pick is written back into
                // SelectedGpu by ref. Otherwise index 0 is used.
                if (GpuComboBox.Items.Count > 1)
                {
                    RestoreFocus();
                    DeviceSelector.Select(ChannelLabels, ref SelectedGpu, Location.X + 640 - 300, Location.Y + 384 - 100);
                }
                else
                {
                    SelectedGpu = 0;
                }

                bool powerPlayRestoreDeclined = false;
                // A non-zero PowerPlay state offers a restore. Accepting stops the driver, saves a
                // table to DumpGPU\temp_<index>.pp, writes the stored vbiosTables entry, applies
                // the same per-GPU file, and restarts the driver.
                if (GetPowerPlayState(SelectedGpu) != 0)
                {
                    string answer = ChoiceDialog.Ask("To avoid problems, the PowerPlay table needs to be restored to the default state!",
                        "Pressing the \"DO IT!\" button performs all actions automatically.", "DO IT!", "CANCEL",
                        Location.X + 640 - 300, Location.Y + 384 - 100);
                    if (answer == "1")
                    {
                        StopGpuDriver(SelectedGpu);
                        SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + SelectedGpu + ".pp");
                        WriteTable(vbiosTables[SelectedGpu]);
                        ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + SelectedGpu + ".pp");
                        StartGpuDriver(SelectedGpu);
                        // This waits at least 500 ms, then keeps polling every 500 ms until sensor
                        // 8 reads 65 or less. There is no upper bound on how long it waits.
                        do
                        {
                            await Task.Delay(500);
                        }
                        while (Telemetry.Current.Sensors[8] > 65);
                        await RefreshGpuAsync();
                        // SuppressEvents is true only while LoadGpuSettings runs for the selected
                        // GPU.
                        SuppressEvents = true;
                        LoadGpuSettings(SelectedGpu);
                        SuppressEvents = false;
                        FormDock.FadeWhenInactive = true;
                    }
                    else
                    {
                        // Declining the restore does not stop the run; the flag is handed to the
                        // settings dialog instead.
                        powerPlayRestoreDeclined = true;
                    }
                }

                // This follows the CPU dialog's pattern: the chosen settings come back by ref, the
                // selected GPU's telemetry and GpuLimits values are passed in read-only, and a
                // result of 1 returns only after ApplyDialogSettings has run.
                int gpuResult = TuningRunner.Configure(ShowWarnings, powerPlayRestoreDeclined, SelectedGpu, ChannelLabels, ChannelSkipped,
                    ref GpuTest1Duration, ref GpuTest2Duration, ref GpuUndervolting, ref GpuCompareBenchmark, ref GpuResetCurve, ref GpuVramFromMax,
                    ref GpuUvStep, ref GpuOcStep, ref GpuUvPowerOffset, ref GpuOcVid, ref GpuOcPowerOffset,
                    ref GpuUvMaxFrequency, ref GpuTest1Name, ref GpuCoreClockLimit, ref GpuVramClock, ref GpuTest2Name, ref GpuVramClockLimit,
                    ref GpuPowerLimit, ref GpuCoreClockFloor, ref GpuVramClockFloor, ref GpuUvStartOffset, ref GpuOcStartOffset,
                    ref GpuVidMax, ref GpuVidMin, ref GpuFanLimit,
                    Telemetry.Gpus[SelectedGpu].MinMemClock, Telemetry.Gpus[SelectedGpu].MaxPowerLimit, Telemetry.Gpus[SelectedGpu].MaxMemClock,
                    Telemetry.Gpus[SelectedGpu].MaxCoreClock, Telemetry.Gpus[SelectedGpu].MinCoreClock,
                    GpuLimits[SelectedGpu].MemoryMin, GpuLimits[SelectedGpu].MemoryMax, GpuLimits[SelectedGpu].CoreMin, GpuLimits[SelectedGpu].CoreMax,
                    Telemetry.Gpus[SelectedGpu].MaxFanSpeed, Telemetry.Gpus[SelectedGpu].MaxVoltage, Telemetry.Gpus[SelectedGpu].MinVoltage,
                    DesktopLocation.X + 640 - 484, DesktopLocation.Y + 384 - 325);
                RestoreFocus();
                ApplyDialogSettings();
                if (gpuResult == 1)
                {
                    return;
                }

                if (ProfileApplied)
                {
                    await ResetUiAsync();
                }

                // PrepareGpuDiagnostics runs before RunActive is set and before the shared
                // PrepareDiagnostics step.
                PrepareGpuDiagnostics();
                RunActive = true;
                StageCounter = 0;
                PrepareDiagnostics();
                WriteLog("Deleting obsolete diagnostic logs...");
                ResetLogView(true);
                ((TabControl)mainTabs).SelectedIndex = 2;
                ((TabControl)settingsTabs).SelectedIndex = 1;
                ShowStatusStage(4);
                TestInProgress = true;
                AbortRequested = false;
                SetRunningUi(true);
                // Unlike the CPU stages, no indicator is raised before this call, but
                // SetTestIndicator(false…) still runs afterwards. GPU results are saved only if
                // the run was not aborted.
                await RunGpuTuning(false, true);
                if (RunActive)
                {
                    SaveGpuResults();
                    UpdateGpuResultsView();
                }

                TestInProgress = false;
                SetTestIndicator(false, 0, false);
                SetRunningUi(false);
                FinishDiagnostics();
                // RefreshProfile runs only on systems where no CPU model was detected.
                if (DetectedCpu == default(CpuModel))
                {
                    RefreshProfile();
                }

                if (ShutdownWhenDone && RunActive)
                {
                    Process.Start("cmd", "/c shutdown -s -f -t 15");
                }
                else if (!ShutdownWhenDone && RunActive)
                {
                    MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                    RestoreFocus();
                }
            }
        }

        /// <summary>
        /// Unchecking ProfileCheckBox is wrapped in SuppressEvents, so the checkbox change is made
        /// with the flag set. ProfileApplied then stays true for one more second before the profile
        /// UI is refreshed.
        /// </summary>
        private async Task ResetUiAsync()
        {
            if (Profiles[0].IsActive)
            {
                Profiles[0].IsActive = false;
            }

            ProfileComboBox.SelectedIndex = 0;
            SuppressEvents = true;
            ProfileCheckBox.Checked = false;
            SuppressEvents = false;
            await Task.Delay(1000);
            ProfileApplied = false;
            RefreshProfileUi();
        }

        /// <summary>
        /// Runs the installer elevated (runas verb), hidden, with the -u argument. It then waits
        /// three seconds and kills any installer processes still running. If the installer is
        /// missing, RunActive is cleared and the download page opens. Any other exception is
        /// written to the log.
        /// </summary>
        private async Task UninstallFlashDriverAsync()
        {
            if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\amdvbflash\\AMDVBFlashDriverInstaller.exe"))
            {
                RunActive = false;
                WriteLog("AMDVBFlashDriverInstaller.exe not found!");
                Process.Start("https://www.techpowerup.com/download/ati-atiflash/");
                return;
            }

            try
            {
                Process driverProcess = new Process();
                driverProcess.StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\amdvbflash",
                    FileName = "AMDVBFlashDriverInstaller.exe",
                    Verb = "runas",
                    Arguments = "-u",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                driverProcess.Start();
                await Task.Delay(3000);
                // Disposing the Process object only releases its handle; the installer keeps
                // running, which is why the process check below is needed.
                try
                {
                    driverProcess.Dispose();
                }
                catch
                {
                    // ignored
                }

                // The ordering does not change the count, so this only tests whether any running
                // process matches IsAmdFlashInstaller. The kill loop looks processes up by name,
                // and one failed Kill exits the loop through the catch, leaving any remaining
                // matches alive.
                if (Process.GetProcesses(".").OrderBy(ProcessSelectors.Instance.GetProcessId).Count(ProcessSelectors.Instance.IsAmdFlashInstaller) > 0)
                {
                    try
                    {
                        foreach (Process installer in Process.GetProcessesByName("AMDVBFlashDriverInstaller"))
                        {
                            installer.Kill();
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("DriverUnistall");
                WriteLog(ex.ToString());
            }
        }
    }
}
