/*
 * Pauses, resumes and restores long-running tuning work driven from the main form.
 * RunProcessAffinityAsync and RunStartupAsync follow one pattern. When AbortRequested is set, they
 * drop the running UI and stop the current work once. They then poll each second until
 * AbortRequested clears or RunActive goes false. Only if RunActive is still true do they restart
 * the external process and reapply settings before restoring the running UI. RunDiagnosticAsync
 * restores an interrupted diagnostic run by diagnosticMode and runs the remaining stages in order,
 * checking RunActive between them so a stop skips later stages.
 */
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
        /// Returns at once unless AbortRequested is set on entry. Phase 1 reapplies per-core
        /// pinning using affinityMask and slotIndex, and phase 2 reapplies the all-core setup. Any
        /// other phase kills the process and waits but restarts nothing.
        /// </summary>
        private async Task RunProcessAffinityAsync(Process activeProcess, int phase, ulong affinityMask, int slotIndex)
        {
            if (AbortRequested)
            {
                SetRunningUi(false);
                // Read once before the wait, so a change to voltageSource.Vid during the pause is
                // not picked up; a Vid of 1.25 gives 1250 after rounding to a whole number.
                int durationMs = (int)Math.Round(voltageSource.Vid * 1000.0, 0);
                // Makes the kill and its bookkeeping run on the first loop pass only; later passes
                // just poll.
                bool killPending = true;
                while (AbortRequested)
                {
                    if (killPending)
                    {
                        // Core state 4 with the last flag true is set before the kill; the resume
                        // path sets state 5, phase or slotIndex with false.
                        SetCoreState(4, 0, true);
                        // Kill throws if the process has already exited; the catch swallows that
                        // so SetTestActive(false) runs on both paths and the loop continues.
                        try
                        {
                            activeProcess.Kill();
                            SetTestActive(false);
                        }
                        catch
                        {
                            SetTestActive(false);
                        }
                        // Checked once per pause, right after the process is stopped.
                        if (!CanRun)
                        {
                            HandleCannotRun();
                        }
                        killPending = false;
                    }
                    // Polls once a second; the loop also ends when AbortRequested is cleared
                    // elsewhere.
                    await Task.Delay(1000);
                    // A stop request while paused ends the wait; the restart below is then skipped
                    // because RunActive is false.
                    if (!RunActive)
                    {
                        break;
                    }
                }
                // Reached both on resume and on stop; only the resume case restarts work.
                if (RunActive)
                {
                    if (phase == 1)
                    {
                        // The same Process object is started again from its existing StartInfo;
                        // ProcessorAffinity can only be set on a running process, so affinity is
                        // applied after the start and the 2 s delay.
                        activeProcess.Start();
                        await Task.Delay(2000);
                        if (testMode == 3)
                        {
                            // testMode 3 ignores affinityMask and uses the shared stressAffinity,
                            // then sets core state 5 for slot 0.
                            activeProcess.ProcessorAffinity = stressAffinity;
                            await Task.Delay(1000);
                            SetCoreState(5, 0, false);
                        }
                        else
                        {
                            // The ulong mask is reinterpreted bit for bit through long; bit n
                            // selects logical processor n, so a mask of 0x4 pins the process to
                            // processor 2.
                            activeProcess.ProcessorAffinity = (IntPtr)(long)affinityMask;
                            await Task.Delay(1000);
                            SetCoreState(phase, slotIndex, false);
                            await Task.Delay(1000);
                            // Priority is raised only on this per-core path, after the affinity
                            // and core state are set.
                            activeProcess.PriorityClass = ProcessPriorityClass.High;
                            if (testMode == 4)
                            {
                                // testMode 4 resets offsets, sets every core to MaxClockMhz and
                                // applies durationMs, then overrides the one core under test with
                                // ccdFrequencies[0].
                                ResetCoreOffsets();
                                SetAllCoresFrequency(MaxClockMhz);
                                ApplyVid(durationMs);
                                // slotIndex goes through coreMap to a core number, which indexes
                                // the parallel arrays coreCcdIndex, coreCcx and coreSlotIndex; all
                                // must be long enough for every mapped core.
                                SetCoreFrequency(coreCcdIndex[coreMap[slotIndex]], coreCcx[coreMap[slotIndex]], coreSlotIndex[coreMap[slotIndex]], ccdFrequencies[0]);
                                await Task.Delay(1000);
                            }
                        }
                    }
                    else if (phase == 2)
                    {
                        // Unlike phase 1, the core state is set before the restart, and the
                        // process always gets stressAffinity.
                        SetCoreState(phase, 0, false);
                        await Task.Delay(1000);
                        activeProcess.Start();
                        await Task.Delay(2000);
                        activeProcess.ProcessorAffinity = stressAffinity;
                        await Task.Delay(1000);
                        ResetCoreOffsets();
                        SetAllCoresFrequency(MaxClockMhz);
                        ApplyVid(durationMs);
                        // The per-core settings are layered on top after the offset reset, the
                        // all-core clock and durationMs.
                        ApplyAllCoreSettings();
                        await Task.Delay(1000);
                    }
                }
                // Runs whether the loop ended by resume or by stop, so the running UI is restored
                // in both cases.
                SetRunningUi(true);
            }
        }
        /// <summary>
        /// Returns at once unless AbortRequested is set. Unlike RunProcessAffinityAsync, it does
        /// not kill activeProcess; it calls SetTestActive(false) and PrepareBenchmark instead.
        /// </summary>
        private async Task RunStartupAsync(Process activeProcess)
        {
            if (AbortRequested)
            {
                SetRunningUi(false);
                // True on entry so the stop steps below run on the first loop pass only.
                bool wasActive = true;
                while (AbortRequested)
                {
                    if (wasActive)
                    {
                        SetTestActive(false);
                        PrepareBenchmark();
                        await Task.Delay(1000);
                        wasActive = false;
                        // The profile dropdown is usable only while paused; the resume path resets
                        // its SelectedIndex to SelectedGpu and disables it again.
                        profileDropdown.Enabled = true;
                    }
                    await Task.Delay(1000);
                    if (!RunActive)
                    {
                        break;
                    }
                }
                if (RunActive)
                {
                    profileDropdown.SelectedIndex = SelectedGpu;
                    profileDropdown.Enabled = false;
                    ApplyGpuTargets();
                    await Task.Delay(2500);
                    activeProcess.Start();
                    // The restart is awaited through WaitForLoadAsync before the running UI is
                    // restored.
                    await WaitForLoadAsync(85, 60);
                }
                SetRunningUi(true);
            }
        }
        /// <summary>
        /// Restores an interrupted diagnostic run. diagnosticMode 1 resumes from a slot given by
        /// TryGetResumeSlot, 2 starts at the hybrid stage, and 5 and 6 run GPU tuning from the
        /// first log folder. Any other value goes straight to the shared refresh at the end.
        /// </summary>
        private async Task RunDiagnosticAsync()
        {
            WriteLog("\n");
            WriteLog("Restoring the diagnostic process. Please do not take any actions.");
            ResetLogView(true);
            mainTabs.SelectedIndex = 2;
            settingsTabs.SelectedIndex = 1;
            ShowStatusStage(4);
            // Set before any stage runs; the stages and the final apply, shutdown and message
            // steps check it, so clearing it elsewhere cancels the rest of the run.
            RunActive = true;
            int slot = 0;
            // Unless the background type is Dark, waits in 10 ms steps until IsSafe turns false;
            // if it never does, the method does not continue.
            if (backgroundType != BackgroundType.Dark)
            {
                while (IsSafe)
                {
                    await Task.Delay(10);
                }
            }
            if (diagnosticMode == 1)
            {
                // TryGetResumeSlot fills slot by reference; on false, no stage runs and
                // ReportRestoreFailed is called instead.
                if (TryGetResumeSlot(ref slot))
                {
                    try
                    {
                        if (RunActive)
                        {
                            // Each stage is bracketed the same way: indicator on with its stage
                            // number, AbortRequested cleared, TestInProgress set, the awaited
                            // work, then indicator off.
                            SetTestIndicator(true, 1, false);
                            AbortRequested = false;
                            SetRunningUi(true);
                            TestInProgress = true;
                            await RunToCompletion(() => RunCurveOptimizerSearch(true, slot));
                            TestInProgress = false;
                            SetRunningUi(false);
                            SetTestIndicator(false, 0, false);
                        }
                        // QuickMode limits a mode 1 restore to the per-core pass and skips
                        // the cycle and memory stages.
                        if (DiagHybridStage && RunActive && !QuickMode)
                        {
                            SetTestIndicator(true, 2, false);
                            AbortRequested = false;
                            TestInProgress = true;
                            // Mode 1 calls HybridOC with false after its own per-core pass, while
                            // mode 2 starts there with true.
                            await HybridOC(false);
                            TestInProgress = false;
                            if (RunActive)
                            {
                                // Stage 2 results are saved and shown only if the run was not
                                // stopped during HybridOC.
                                SaveStageResults(2);
                                UpdateResultsView();
                            }
                            SetTestIndicator(false, 0, false);
                        }
                        if (DiagProfileStage && RunActive && !QuickMode)
                        {
                            // Pins this application's own process to WorkAffinity before the
                            // profile stage.
                            Process.GetCurrentProcess().ProcessorAffinity = WorkAffinity;
                            TestInProgress = true;
                            await RunDiagnostics(true);
                            StopProfileTest();
                            // SaveStageResults(3) and UpdateResultsView run here even if RunActive
                            // was cleared during RunDiagnostics.
                            SaveStageResults(3);
                            TestInProgress = false;
                            UpdateResultsView();
                        }
                        // The scan results replace the stored core values only when
                        // ShouldApplyResults reports they are better; FinishDiagnostics runs either way.
                        // The six profile arrays copy 9 entries and the curve arrays copy coreCount,
                        // so every array must be at least that long.
                        if (RunActive && ShouldApplyResults())
                        {
                            Array.Copy(ScanEnabled, CoreEnabled, 9);
                            Array.Copy(ScanValues, CoreRatios, 9);
                            Array.Copy(ScanOffsets, CoreVoltages, 9);
                            Array.Copy(ScanLimits, CoreTemps, 9);
                            Array.Copy(ScanFlags, CoreFlags, 9);
                            Array.Copy(ScanCounts, CoreLoads, 9);
                            Array.Copy(loadedCorrections, CoreCurveValues, coreCount);
                            Array.Copy(ccdTargetVids, CoreCurveOffsets, coreCount);
                        }
                        // Runs after each mode 1 restore that reaches this point, whether results
                        // were copied or not, before the shutdown or message step.
                        FinishDiagnostics();
                        if (ShutdownWhenDone && RunActive)
                        {
                            // Windows shutdown: -s powers off, -f forces open programs to close,
                            // -t 15 waits 15 seconds.
                            Process.Start("cmd", "/c shutdown -s -f -t 15");
                        }
                        else if (!ShutdownWhenDone && RunActive)
                        {
                            // The dialog sits at a fixed offset from the form: a form at (100, 50)
                            // places it at (440, 334).
                            MessageDialog.ShowMessage("The diagnostic process successfully completed!", "", Location.X + 640 - 300, Location.Y + 384 - 100);
                            RestoreFocus();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                else
                {
                    // Reached when no resume slot is found; the final refresh below still runs.
                    ReportRestoreFailed();
                }
            }
            else if (diagnosticMode == 2)
            {
                // Mode 2 skips the per-core search and has no QuickMode check, so its profile
                // stage depends only on DiagProfileStage and RunActive.
                if (CanResumeSecondStage())
                {
                    try
                    {
                        SetTestIndicator(true, 2, false);
                        AbortRequested = false;
                        TestInProgress = true;
                        await HybridOC(true);
                        TestInProgress = false;
                        if (RunActive)
                        {
                            SaveStageResults(2);
                            UpdateResultsView();
                        }
                        SetTestIndicator(false, 0, false);
                        if (DiagProfileStage && RunActive)
                        {
                            Process.GetCurrentProcess().ProcessorAffinity = WorkAffinity;
                            TestInProgress = true;
                            await RunDiagnostics(true);
                            StopProfileTest();
                            SaveStageResults(3);
                            TestInProgress = false;
                            // Here the results view is refreshed only if the run is still active,
                            // unlike the mode 1 profile stage.
                            if (RunActive)
                            {
                                UpdateResultsView();
                            }
                        }
                        if (RunActive && ShouldApplyResults())
                        {
                            Array.Copy(ScanEnabled, CoreEnabled, 9);
                            Array.Copy(ScanValues, CoreRatios, 9);
                            Array.Copy(ScanOffsets, CoreVoltages, 9);
                            Array.Copy(ScanLimits, CoreTemps, 9);
                            Array.Copy(ScanFlags, CoreFlags, 9);
                            Array.Copy(ScanCounts, CoreLoads, 9);
                            Array.Copy(loadedCorrections, CoreCurveValues, coreCount);
                            Array.Copy(ccdTargetVids, CoreCurveOffsets, coreCount);
                        }
                        FinishDiagnostics();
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
                // The indicator takes diagnosticMode itself, 5 or 6, as its stage number.
                SetTestIndicator(true, diagnosticMode, false);
                AbortRequested = false;
                SetRunningUi(true);
                TestInProgress = true;
                // TryLoadLog reads from LogFolders[0] into fromLog; GPU tuning runs only if it
                // succeeds.
                if (TryLoadLog(out var fromLog, LogFolders[0]))
                {
                    await RunGpuTuning(true, fromLog);
                }
                else
                {
                    ReportRestoreFailed();
                }
                // The save, FinishDiagnostics and the shutdown or message steps below run whether
                // or not the log loaded, with the save and final steps gated on RunActive.
                if (RunActive)
                {
                    SaveGpuResults();
                    UpdateGpuResultsView();
                }
                TestInProgress = false;
                SetRunningUi(false);
                SetTestIndicator(false, 0, false);
                FinishDiagnostics();
                // With a Dark background, RefreshProfile runs here and again at the end of the
                // method.
                if (backgroundType == BackgroundType.Dark)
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
            // Reached for every diagnosticMode, including unmatched ones, and after any exception
            // caught in modes 1 and 2.
            if (!IsProfileReady())
            {
                profilesButton.Enabled = false;
            }
            else
            {
                profilesButton.Enabled = true;
            }
            await RefreshState();
            if (backgroundType == BackgroundType.Dark)
            {
                RefreshProfile();
            }
        }
    }
}
