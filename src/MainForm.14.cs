using Bunifu.UI.WinForms;
using System;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs only while paused: kills the test process, waits in one-second steps until resume
        /// or stop, and on resume restarts it with the affinity and settings for this phase. If not
        /// paused it returns at once.
        /// </summary>
        private async Task RunProcessAffinityAsync(Process activeProcess, int phase, ulong affinityMask, int slotIndex)
        {
            if (isPaused)
            {
                SetRunningState(false);
                // Converts the configured seconds to whole milliseconds for the timer; for example
                // 90.5 seconds gives 90500.
                int durationMs = (int)Math.Round(timingSettings.DurationSeconds * 1000.0, 0);
                // The kill and timer stop must happen once per pause, not on every one-second
                // poll, so this flag is cleared after the first pass.
                bool killPending = true;
                while (isPaused)
                {
                    if (killPending)
                    {
                        UpdateStage(4, 0, true);
                        try
                        {
                            // Kill throws if the process has already exited; the catch still stops
                            // the timer so a dead test is not timed.
                            activeProcess.Kill();
                            SetTimerEnabled(false);
                        }
                        catch
                        {
                            SetTimerEnabled(false);
                        }
                        if (!CanRun)
                        {
                            HandleCannotRun();
                        }
                        killPending = false;
                    }
                    await Task.Delay(1000);
                    // A stop request while paused ends the wait; the restart below is then skipped
                    // because isRunning is false.
                    if (!isRunning)
                    {
                        break;
                    }
                }
                if (isRunning)
                {
                    if (phase == 1)
                    {
                        activeProcess.Start();
                        // Affinity and priority can only be set on a running process, so a delay
                        // follows Start before they are applied.
                        await Task.Delay(2000);
                        if (testMode == 3)
                        {
                            // Test mode 3 runs on every core, so the per-slot mask is ignored in
                            // that case.
                            activeProcess.ProcessorAffinity = fullAffinity;
                            await Task.Delay(1000);
                            UpdateStage(5, 0, false);
                        }
                        else
                        {
                            // The mask is widened through long to IntPtr; for example 0x4 pins the
                            // test to the third logical processor.
                            activeProcess.ProcessorAffinity = (IntPtr)(long)affinityMask;
                            await Task.Delay(1000);
                            UpdateStage(phase, slotIndex, false);
                            await Task.Delay(1000);
                            activeProcess.PriorityClass = ProcessPriorityClass.High;
                            if (testMode == 4)
                            {
                                ResetCounters();
                                // The clock limit and timer are reset before the per-core settings
                                // are applied, so the new run starts from a clean count.
                                SetClockLimit(MaxClockMhz);
                                StartTimer(durationMs);
                                // coreOrder maps the slot to a core index, so slot and core can
                                // differ; every profile array must have an entry for each index
                                // coreOrder holds.
                                ApplyCoreSettings(profileClocks[coreOrder[slotIndex]], profileVoltages[coreOrder[slotIndex]], profileCurrents[coreOrder[slotIndex]], profileLimits[0]);
                                await Task.Delay(1000);
                            }
                        }
                    }
                    else if (phase == 2)
                    {
                        UpdateStage(phase, 0, false);
                        await Task.Delay(1000);
                        activeProcess.Start();
                        await Task.Delay(2000);
                        activeProcess.ProcessorAffinity = fullAffinity;
                        await Task.Delay(1000);
                        ResetCounters();
                        SetClockLimit(MaxClockMhz);
                        StartTimer(durationMs);
                        ApplyAllCoreSettings();
                        await Task.Delay(1000);
                    }
                }
                // Running state is restored even after a stop while paused, so the caller sees the
                // same state it had on entry.
                SetRunningState(true);
            }
        }
        /// <summary>
        /// Pause handler for the startup stage: the profile dropdown is unlocked while paused and
        /// relocked on resume at the profile chosen before the pause.
        /// </summary>
        private async Task RunStartupAsync(Process activeProcess)
        {
            if (isPaused)
            {
                SetRunningState(false);
                bool wasActive = true;
                while (isPaused)
                {
                    if (wasActive)
                    {
                        SetTimerEnabled(false);
                        OnStartupPaused();
                        await Task.Delay(1000);
                        wasActive = false;
                        profileDropdown.Enabled = true;
                    }
                    await Task.Delay(1000);
                    if (!isRunning)
                    {
                        break;
                    }
                }
                if (isRunning)
                {
                    // Restores the selection in case it was changed while the dropdown was enabled
                    // during the pause.
                    profileDropdown.SelectedIndex = selectedProfileIndex;
                    profileDropdown.Enabled = false;
                    OnStartupResumed();
                    await Task.Delay(2500);
                    activeProcess.Start();
                    // Waits for load to reach 85 within 60 before the startup stage continues.
                    await WaitForLoadAsync(85, 60);
                }
                SetRunningState(true);
            }
        }
        /// <summary>
        /// Resumes a diagnostic that was interrupted, choosing the stage to resume from
        /// diagnosticMode: 1 resumes the per-core pass, 2 the all-core cycle, and 5 or 6 replays
        /// from a saved log. Other values only refresh the results button and history.
        /// </summary>
        private async Task RunDiagnosticAsync()
        {
            AppendLog("\n");
            AppendLog("Restoring the diagnostic process. Please do not take any actions.");
            ShowLogPanel(true);
            mainPages.SelectedIndex = 2;
            diagnosticPages.SelectedIndex = 1;
            SetStage(4);
            isRunning = true;
            int slot = 0;
            if (backgroundType != BackgroundType.Dark)
            {
                // On a non-dark background this waits until IsSafe turns false before any test
                // starts.
                while (IsSafe)
                {
                    await Task.Delay(10);
                }
            }
            if (diagnosticMode == 1)
            {
                // If no resume slot can be found, the restore is reported as failed and no test
                // runs.
                if (TryGetResumeSlot(ref slot))
                {
                    try
                    {
                        if (isRunning)
                        {
                            SetActiveTest(true, 1, false);
                            isPaused = false;
                            SetRunningState(true);
                            isTesting = true;
                            // Resumes the per-core pass from the recovered slot rather than from
                            // the first core.
                            await RunCoreDiagnosticAsync(slot, true);
                            isTesting = false;
                            SetRunningState(false);
                            SetActiveTest(false, 0, false);
                        }
                        // singlePassOnly limits a mode 1 restore to the per-core pass and skips
                        // the cycle and memory stages.
                        if (runSecondPass && isRunning && !singlePassOnly)
                        {
                            SetActiveTest(true, 2, false);
                            isPaused = false;
                            isTesting = true;
                            await RunCoreCycleAsync(false);
                            isTesting = false;
                            if (isRunning)
                            {
                                MarkStageDone(2);
                                RefreshResults();
                            }
                            SetActiveTest(false, 0, false);
                        }
                        if (runMemoryTest && isRunning && !singlePassOnly)
                        {
                            // The memory stress test starts from the default affinity, so it is
                            // not left pinned to the last core tested.
                            Process.GetCurrentProcess().ProcessorAffinity = defaultAffinity;
                            isTesting = true;
                            await RunStressAsync(true);
                            CompleteStage();
                            MarkStageDone(3);
                            isTesting = false;
                            RefreshResults();
                        }
                        // The scan results replace the stored core values only when
                        // HasBetterResults reports they are better; SaveResults runs either way.
                        // The six per-core arrays copy 9 entries and the CCD arrays copy ccdCount,
                        // so every array must be at least that long.
                        if (isRunning && HasBetterResults())
                        {
                            Array.Copy(ScanEnabled, CoreEnabled, 9);
                            Array.Copy(ScanValues, CoreRatios, 9);
                            Array.Copy(ScanOffsets, CoreVoltages, 9);
                            Array.Copy(ScanLimits, CoreTemps, 9);
                            Array.Copy(ScanFlags, CoreFlags, 9);
                            Array.Copy(ScanCounts, CoreLoads, 9);
                            Array.Copy(ScanCcdValues, CoreCcdValues, ccdCount);
                            Array.Copy(ScanCcdOffsets, CoreCcdOffsets, ccdCount);
                        }
                        SaveResults();
                        if (shutdownWhenDone && isRunning)
                        {
                            // Forced shutdown after a 15 second delay, so the results are saved
                            // first.
                            Process.Start("cmd", "/c shutdown -s -f -t 15");
                        }
                        else if (!shutdownWhenDone && isRunning)
                        {
                            // The dialog is placed relative to the form's location using fixed
                            // offsets, not the form's actual size.
                            MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                            OnDiagnosticCompleted();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the resumed stages is logged and skipped, so the results
                        // button and history below are still refreshed.
                        LogError(ex);
                    }
                }
                else
                {
                    ReportRestoreFailed();
                }
            }
            else if (diagnosticMode == 2)
            {
                if (CanResumeSecondStage())
                {
                    try
                    {
                        SetActiveTest(true, 2, false);
                        isPaused = false;
                        isTesting = true;
                        // Mode 2 resumes the cycle itself, which passes true here, unlike the
                        // fresh cycle started after the per-core pass.
                        await RunCoreCycleAsync(true);
                        isTesting = false;
                        if (isRunning)
                        {
                            MarkStageDone(2);
                            RefreshResults();
                        }
                        SetActiveTest(false, 0, false);
                        if (runMemoryTest && isRunning)
                        {
                            Process.GetCurrentProcess().ProcessorAffinity = defaultAffinity;
                            isTesting = true;
                            await RunStressAsync(true);
                            CompleteStage();
                            MarkStageDone(3);
                            isTesting = false;
                            if (isRunning)
                            {
                                RefreshResults();
                            }
                        }
                        if (isRunning && HasBetterResults())
                        {
                            Array.Copy(ScanEnabled, CoreEnabled, 9);
                            Array.Copy(ScanValues, CoreRatios, 9);
                            Array.Copy(ScanOffsets, CoreVoltages, 9);
                            Array.Copy(ScanLimits, CoreTemps, 9);
                            Array.Copy(ScanFlags, CoreFlags, 9);
                            Array.Copy(ScanCounts, CoreLoads, 9);
                            Array.Copy(ScanCcdValues, CoreCcdValues, ccdCount);
                            Array.Copy(ScanCcdOffsets, CoreCcdOffsets, ccdCount);
                        }
                        SaveResults();
                        if (shutdownWhenDone && isRunning)
                        {
                            Process.Start("cmd", "/c shutdown -s -f -t 15");
                        }
                        else if (!shutdownWhenDone && isRunning)
                        {
                            MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                            OnDiagnosticCompleted();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                else
                {
                    ReportRestoreFailed();
                }
            }
            else if (diagnosticMode == 5 || diagnosticMode == 6)
            {
                SetActiveTest(true, diagnosticMode, false);
                isPaused = false;
                SetRunningState(true);
                isTesting = true;
                // Replays from the log in the first log folder; if it cannot be loaded, the
                // failure is reported but results are still saved below.
                if (TryLoadLog(out var fromLog, LogFolders[0]))
                {
                    await RunFromLogAsync(fromLog, true);
                }
                else
                {
                    ReportRestoreFailed();
                }
                if (isRunning)
                {
                    ResetStatus();
                    UpdateSummary();
                }
                isTesting = false;
                SetRunningState(false);
                SetActiveTest(false, 0, false);
                SaveResults();
                // The dark theme is applied again after the test state is cleared, and once more
                // at the end of the method.
                if (backgroundType == BackgroundType.Dark)
                {
                    ApplyTheme();
                }
                if (shutdownWhenDone && isRunning)
                {
                    Process.Start("cmd", "/c shutdown -s -f -t 15");
                }
                else if (!shutdownWhenDone && isRunning)
                {
                    MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                    OnDiagnosticCompleted();
                }
            }
            // The results button is enabled only when saved results exist, whatever the outcome
            // above.
            if (!HasSavedResults())
            {
                resultsButton.Enabled = false;
            }
            else
            {
                resultsButton.Enabled = true;
            }
            await RefreshHistoryAsync();
            if (backgroundType == BackgroundType.Dark)
            {
                ApplyTheme();
            }
        }
    }
}
