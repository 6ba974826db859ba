/*
 * Handles core failures, runs a per-core boost test against an external benchmark, and keeps a
 * once-a-second monitoring loop. AnalyseFailure waits until IsSafe is false and turns the selected
 * failure records into core numbers. When a new error date appears it logs them and, depending on
 * PboMode and ProfileModeEnabled, asks through AssistantDialog which adjustment to make before
 * ApplyChanges and RunAssistant. ConfirmBoostTest checks that the benchmark executable exists,
 * turns off auto-apply and the controls, and awaits RunBoostTest, which pins the benchmark to one
 * core at a time and logs averaged and peak telemetry. MonitorLoop reapplies watched-process
 * profiles and process overrides until CancelToken is cancelled, while the test and
 * RunSelectedAction may set SuspendMonitoring around their work.
 */
namespace CoreTuning {
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using System.IO;
    using System.Reflection;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    public partial class MainForm : Form {
        /// <summary>
        /// Builds the list of failed cores from SelectedCores and Timestamps, then decides what to
        /// log and offer. Every path except the two early returns ends by updating profilesButton
        /// and awaiting RefreshState. An exception inside the analysis is logged and does not stop
        /// those closing steps.
        /// </summary>
        private async Task AnalyseFailure() {
            List<int> isFailedCores;
            List<int> dropdownIndex;
            List<DateTime> failureDates = new List<DateTime>();
            // Polls every 10 ms and does not start the analysis while IsSafe stays true.
            // MonitorLoop only applies profiles while IsSafe is false, so both depend on the same
            // flag.
            while (this.IsSafe) {
                await Task.Delay(10);
            }
            isFailedCores = new List<int>();
            dropdownIndex = new List<int>();
            try {
                int failCoreX = 0;
                int failCoreY = 0;
                int dropCore = 0;
                int dropThread = 0;
                double threadLoad = 0;
                bool helpActive = false;
                // The origin is used to place the dialogs, with offsets such as +640-350, and to
                // restore the window position on every exit from the assistant flow.
                this.GetDialogOrigin( out failCoreX, out failCoreY );
                // threadLoad only appears in the dialog answer text. Mode 2 uses LoadThresholdA,
                // mode 1 uses LoadThresholdB, and any other mode leaves it at 0.
                if(this.ThresholdMode == 2) {
                    threadLoad = this.LoadThresholdA;
                }
                else if(this.ThresholdMode == 1) {
                    threadLoad = this.LoadThresholdB;
                }
                // Maps each selected record to a core index (dropCore) and a displayed number one
                // higher (dropThread). With IsLogging set, coreCount 8 and failInd 5, dropCore is
                // 2 and dropThread is 3. With coreCount 12 and failInd 14, dropCore is (14-4)/2 =
                // 5. Without IsLogging and with coreCount 12, failInd 13 gives dropCore 11.
                foreach(int failInd in this.SelectedCores) {
                    if(this.IsLogging){
                        if(this.coreCount == 16 || this.coreCount == 6 || this.coreCount == 8){
                            dropCore = failInd / 2;
                            dropThread = dropCore + 1;
                        }else if(this.coreCount == 12){
                            if(failInd <= 11){
                                dropCore = failInd / 2;
                                dropThread = dropCore + 1;
                            }else{
                                dropCore = (failInd-4) / 2;
                                dropThread = dropCore + 1;
                            }
                        }
                    }else{
                        if(this.coreCount == 16 || this.coreCount == 6 || this.coreCount == 8){
                            dropCore = failInd;
                            dropThread = dropCore + 1;
                        }else if(this.coreCount == 12){
                            if(failInd <= 11){
                                dropCore = failInd;
                                dropThread = dropCore + 1;
                            }else{
                                dropCore = failInd-2;
                                dropThread = dropCore + 1;
                            }
                        }
                    }
                    // Each core is recorded once, and only the first record mapped to it
                    // contributes a date. IndexOf returns the first position of failInd in
                    // SelectedCores.
                    if(!isFailedCores.Contains(dropCore)){
                        isFailedCores.Add(dropCore);
                        failureDates.Add(this.Timestamps[this.SelectedCores.IndexOf(failInd)]);
                    }
                    if(!dropdownIndex.Contains(dropThread)){
                        dropdownIndex.Add(dropThread);
                    }
                }
                // The failure is handled only once for each error date. The date's text is
                // compared with LastErrorDateText and then stored, under the same key in two
                // settings slots, so a repeated run with an unchanged date skips everything below.
                if(this.CheckErrors && this.LastErrorDate.ToString() != this.LastErrorDateText && this.ErrorDetected){
                    this.LastErrorDateText = this.LastErrorDate.ToString();
                    this.SettingsStore.WriteValue("LAST_ERROR_DATE", this.LastErrorDateText, 2, "SETTINGS");
                    this.SettingsStore.WriteValue("LAST_ERROR_DATE", this.LastErrorDateText, 3, "SETTINGS");
                    if(isFailedCores.Count > 0){
                        this.WriteLog("\n");
                        // Reads dropdownIndex and failureDates by the same position i as
                        // isFailedCores. The three lists are filled together in the loop
                        // above, each core with the date of its own record.
                        for(int i = 0;i<isFailedCores.Count;i++){
                            this.WriteLog("Core #"+dropdownIndex[i] + " is not able to run at the requested frequency. Date of failure: " + failureDates[i]+".");
                        }
                    }else if(this.ErrorDetected){
                        // With no failed cores found but an error detected, every core from 0 to
                        // coreCount-1 is treated as failed, so the adjustments below cover all
                        // cores.
                        this.WriteLog("An abnormal system shutdown was detected. Date of failure: " + this.LastErrorDate.ToString() +".");
                        for(int j = 0;j<this.coreCount;j++){
                            isFailedCores.Add(j);
                        }
                    }
                    if(isFailedCores.Count > 0){
                        // When ShowWarnings is false this returns straight away. The trailing log
                        // line, the profilesButton update and RefreshState are then skipped.
                        if(!this.ShowWarnings){
                            this.WriteLog("The help of the Assistant is possible only in the \"PRO\" version.");
                            return;
                        }else if(this.PboMode == true && this.loadedCorrections.Min() < 0 && this.ProfileModeEnabled == false){
                            int issue = AssistantDialog.Ask("Some of the core(s) were not able to run at the requested frequency. The details are in the log.","HYDRA ASSISTANT suggests changing some AMD PBO2 values (CO) to solve the problem.",true,"Yeah, let's give it a try.",true,"I want to ignore the ASSISTANT's help.",false,"---",false,"---",false,"---",failCoreX + 640 - 350, failCoreY + 384 - 216);
                            this.RestoreFocus();
                            if(issue == 0){
                                this.AdjustCurveOptimizer(isFailedCores);
                                this.ApplyChanges();
                            }else{
                                this.RestoreWindowPosition(failCoreX, failCoreY);
                                return;
                            }
                        }else if(this.PboMode == false && this.ProfileModeEnabled == true){
                            // Answers 0 to 3 are the four activities in the order shown, and 4
                            // means ignore. Each of 0 to 3 leads to a different correction.
                            int issue = AssistantDialog.Ask("Some of the core(s) were not able to run at the requested frequency. The details are in the log.","HYDRA ASSISTANT will help solve the problem. What were you doing before the failure?",true,"I played а game.",true,"The system was in a state of inactivity (idle).",true,"I used a multi-threaded load, CPU usage > " + threadLoad + "%.",true,"I used a low-threaded load, CPU usage < " + threadLoad + "%.",true,"I want to ignore the ASSISTANT's help.",failCoreX + 640 - 350, failCoreY + 384 - 216);
                            this.RestoreFocus();
                            // Any answer other than 4 switches the assistant on. The matching
                            // ToggleAssistant after RunAssistant switches it back.
                            if(issue != 4){
                                helpActive = true;
                                this.ToggleAssistant();
                            }
                            if(issue == 0){
                                // Steps the game offset one entry down, never below 0, and keeps
                                // the dropdown in step with GameOffsetIndex. An index of 0 stays
                                // 0.
                                this.GameOffsetIndex -= 1;
                                if(this.GameOffsetIndex < 0) {this.GameOffsetIndex = 0;}
                                this.gameOffsetDropdown.SelectedIndex = this.GameOffsetIndex;
                                this.WriteLog("GAME CO OFFSET -25");
                                this.RecreateProfile(MainForm.ProfileKind.Game, isFailedCores);
                            }
                            // Answer 0 skips the branches below and goes on to RunAssistant.
                            else if(issue == 1){
                                this.ResetTuning();
                                this.AdjustFailedCores(isFailedCores, false);
                                this.ApplyChanges();
                            }else if(issue == 2){
                                this.ResetTuning();
                                this.AdjustFailedCores(isFailedCores);
                                this.RecreateProfile(MainForm.ProfileKind.MultiThreaded, isFailedCores);
                                this.ApplyChanges();
                            }else if(issue == 3){
                                this.ResetTuning();
                                this.AdjustFailedCores(isFailedCores, false);
                                this.RecreateProfile(MainForm.ProfileKind.LowThreaded, isFailedCores);
                                this.ApplyChanges();
                            }else{
                                this.RestoreWindowPosition(failCoreX, failCoreY);
                                return;
                            }
                        }else if(this.PboMode == true && this.ProfileModeEnabled == true){
                            // Same questions as the branch above, for PBO mode and profile mode
                            // both on. Here each answer first checks whether the matching profile
                            // already exists before choosing between AdjustCurveOptimizer and
                            // ResetTuning with AdjustFailedCores.
                            int issue = AssistantDialog.Ask("Some of the core(s) were not able to run at the requested frequency. The details are in the log.","HYDRA ASSISTANT will help solve the problem. What were you doing before the failure?",true,"I played а game.",true,"The system was in a state of inactivity (idle).",true,"I used a multi-threaded load, CPU usage > " + threadLoad + "%.",true,"I used a low-threaded load, CPU usage < " + threadLoad + "%.",true,"I want to ignore the ASSISTANT's help.",failCoreX + 640 - 350, failCoreY + 384 - 216);
                            this.RestoreFocus();
                            if(issue != 4){
                                helpActive = true;
                                this.ToggleAssistant();
                            }
                            if(issue == 0){
                                // Answer 0 here does not call ApplyChanges itself, in either
                                // sub-branch.
                                if(this.GameProfileEnabled) {
                                    this.GameOffsetIndex -= 1;
                                    if(this.GameOffsetIndex < 0) {this.GameOffsetIndex = 0;}
                                    this.gameOffsetDropdown.SelectedIndex = this.GameOffsetIndex;
                                    this.WriteLog("GAME CO OFFSET -25");
                                    this.RecreateProfile(MainForm.ProfileKind.Game, isFailedCores);
                                }else{
                                    this.AdjustCurveOptimizer(isFailedCores);
                                }
                            }
                            else if(issue == 1){
                                // An enabled idle profile leads to a tuning reset and a per-core
                                // adjustment. Without it, only the curve optimizer values for the
                                // failed cores change.
                                if(!this.IdleProfileEnabled){
                                    this.AdjustCurveOptimizer(isFailedCores);
                                }else{
                                    this.ResetTuning();
                                    this.AdjustFailedCores(isFailedCores, false);
                                }
                                this.ApplyChanges();
                            }else if(issue == 2){
                                // An existing multi-threaded profile is kept and rebuilt after the
                                // curve optimizer adjustment. Without it, tuning is reset and the
                                // profile is created from the adjusted cores.
                                if(this.HasProfile(MainForm.ProfileKind.MultiThreaded)){
                                    this.AdjustCurveOptimizer(isFailedCores);
                                    this.RecreateProfile(MainForm.ProfileKind.MultiThreaded, isFailedCores);
                                }else{
                                    this.ResetTuning();
                                    this.AdjustFailedCores(isFailedCores);
                                    this.RecreateProfile(MainForm.ProfileKind.MultiThreaded, isFailedCores);
                                }
                                this.ApplyChanges();
                            }else if(issue == 3){
                                if(this.HasProfile(MainForm.ProfileKind.LowThreaded)){
                                    this.AdjustCurveOptimizer(isFailedCores);
                                    this.RecreateProfile(MainForm.ProfileKind.LowThreaded, isFailedCores);
                                }else{
                                    this.ResetTuning();
                                    this.AdjustFailedCores(isFailedCores, true);
                                    this.RecreateProfile(MainForm.ProfileKind.LowThreaded, isFailedCores);
                                }
                                this.ApplyChanges();
                            }else{
                                this.RestoreWindowPosition(failCoreX, failCoreY);
                                return;
                            }
                        }
                        // RunAssistant runs only on the two profile-mode paths, since the PBO-only
                        // path leaves both conditions false. The window is restored afterwards in
                        // every case.
                        if(this.ProfileModeEnabled || helpActive){
                            await this.RunAssistant(this.PboMode, failCoreX, failCoreY);
                        }
                        this.RestoreWindowPosition(failCoreX, failCoreY);
                        if(helpActive){
                            this.ToggleAssistant();
                        }
                    }
                    
                }
            }catch(Exception ex){
                // Errors from the dialogs, the adjustments or RunAssistant are logged here, and
                // the method then goes on to the closing steps.
                this.WriteLog("AnalyseCrash");
                this.WriteLog(ex.ToString());
            }
            this.WriteLog("\n");

            
            // The profiles button is enabled exactly when IsProfileReady reports true.
            if(this.IsProfileReady() == false){
                this.profilesButton.Enabled = false;
            }else{
                this.profilesButton.Enabled = true;
            }
            await this.RefreshState();
        }

        /// <summary>
        /// Starts the benchmark elevated, waits for it to come up, then for each core pins the
        /// benchmark process to that core and samples telemetry. Results go into per-core average
        /// and maximum arrays, which are logged as a table when RunActive is still set at the end.
        /// Clearing RunActive from elsewhere stops the startup wait, the core loop and the sampling
        /// loop.
        /// </summary>
        private async Task RunBoostTest() {
            this.RunActive = true;
            this.WindowState = FormWindowState.Minimized;
            // The benchmark is asked to write its own log file next to this program's executable.
            string param = "g_acceptDisclaimer=true g_CinebenchCpu1Test=true g_logFile=\"" + System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\CBlog.log\"";
            // The "runas" verb asks the shell to start the benchmark with elevation. The
            // executable is looked up in the CB23 folder, which ConfirmBoostTest checks for.
            Process testProcess = new Process() {
                StartInfo = new ProcessStartInfo() {
                    WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\CB23",
                    FileName = "Cinebench.exe",
                    Verb = "runas",
                    Arguments = param ?? ""
                }
            };
            testProcess.Start();
            
            // Waits at most 18 s, as 18 one-second steps, for the benchmark to come up. It stops
            // early if RunActive is cleared.
            for (int i = 0; i<18000 && this.RunActive; i+=1000){
                await Task.Delay(1000);
            }
            this.WindowState = FormWindowState.Normal;
            // Divides 100 by the processor count and then by 2. For example, 16 processors give
            // 100 / 16 / 2 = 3.125.
            double loadShare = 100d / this.ProcessorCount / 2d;
            MainForm.SetLoadShare(loadShare);
            this.WriteLog("\n");
            this.SetStatus("Boost testing started!");
            this.progressBar.Value = 0;
            double[] avgFreq = new double[this.coreCount];
            double[] avgTemp = new double[this.coreCount];
            double[] avgVid = new double[this.coreCount];
            double[] avgSecondary = new double[this.coreCount];
            double[] avgPower = new double[this.coreCount];

            double[] maxFreq = new double[this.coreCount];
            double[] maxTemp = new double[this.coreCount];
            double[] maxVid = new double[this.coreCount];
            double[] maxSecondary = new double[this.coreCount];
            double[] maxPower = new double[this.coreCount];
            
            try {
                for(int coreIndex = 0;coreIndex < this.coreCount && this.RunActive;coreIndex++) {
                    long coreAffin;
                    // Builds a single-bit affinity mask. With IsLogging set, core 3 uses bit 6
                    // (0x40). Otherwise it uses bit 3 (0x8).
                    if(this.IsLogging){
                        coreAffin = (1L << (coreIndex * 2));
                    }else{
                        coreAffin = (1L << coreIndex);
                    }               
                    try{
                        // If the affinity cannot be set (for example, the process has exited), the
                        // test ends as terminated and no results are logged.
                        testProcess.ProcessorAffinity = (IntPtr)coreAffin;
                        this.ReportAffinityMask((ulong)coreAffin);
                    }catch{
                        this.SetTestActive(false);
                        this.SetStatus("Boost testing terminated!");
                        return;
                    }
                    // Gives the benchmark 2 s on the newly pinned core before the first sample.
                    await Task.Delay(2000);
                    // Takes up to 50 samples for each core. Before each sample it takes up to 5
                    // process snapshots, 50 ms apart, and looks for a process named after the
                    // benchmark.
                    for(int sampleIndex = 0;sampleIndex < 50 && this.RunActive;sampleIndex++) {
                        bool cinebenchFound = false;
                        for(int pollCount = 0;pollCount < 5 && !cinebenchFound;pollCount++){
                            MainForm.TakeProcessSnapshot(out MainForm.ProcessSnapshot);
                            for(int p = 0;p < MainForm.ProcessSnapshot.Count;p++){
                                // A process that exits after the snapshot is skipped.
                                try{
                                    if(Process.GetProcessById((int)MainForm.ProcessSnapshot.ProcessIds[p]).ProcessName == "Cinebench"){
                                        cinebenchFound = true;
                                        break;
                                    }
                                }catch(ArgumentException){
                                }
                            }
                            await Task.Delay(50);
                        }
                        if(cinebenchFound){
                            if(sampleIndex > 0){
                                // Each average is the rounded mean of the previous value and the
                                // new sample, so later samples weigh more. Frequencies 4000, 4100
                                // and 4200 give 4050 and then 4125. Rounding keeps 0 digits for
                                // frequency, 1 for temperature, 2 for power and 3 for VID and the
                                // secondary value.
                                avgFreq[coreIndex] = Math.Round((avgFreq[coreIndex] + this.telemetry.CoreFrequencies[coreIndex])/2, 0);
                                avgTemp[coreIndex] = Math.Round((avgTemp[coreIndex] + this.telemetry.CoreTemperatures[coreIndex])/2, 1);
                                avgVid[coreIndex] = Math.Round((avgVid[coreIndex] + this.voltageSource.Vid)/2, 3);
                                avgPower[coreIndex] = Math.Round((avgPower[coreIndex] + this.telemetry.CorePowers[coreIndex])/2, 2);
                                avgSecondary[coreIndex] = Math.Round((avgSecondary[coreIndex] + this.telemetry.CoreSecondaryValues[coreIndex])/2, 3);

                                if(maxFreq[coreIndex] < this.telemetry.CoreFrequencies[coreIndex]){
                                    maxFreq[coreIndex] = this.telemetry.CoreFrequencies[coreIndex];
                                }
                                if(maxTemp[coreIndex] < this.telemetry.CoreTemperatures[coreIndex]){
                                    maxTemp[coreIndex] = this.telemetry.CoreTemperatures[coreIndex];
                                }
                                if(maxVid[coreIndex] < this.voltageSource.Vid){
                                    maxVid[coreIndex] = this.voltageSource.Vid;
                                }
                                if(maxPower[coreIndex] < this.telemetry.CorePowers[coreIndex]){
                                    maxPower[coreIndex] = this.telemetry.CorePowers[coreIndex];
                                }
                                if(maxSecondary[coreIndex] < this.telemetry.CoreSecondaryValues[coreIndex]){
                                    maxSecondary[coreIndex] = this.telemetry.CoreSecondaryValues[coreIndex];
                                }
                            }else{
                                // The first sample seeds both the average and the maximum, so the
                                // comparisons above start from a real reading and not from 0.
                                avgFreq[coreIndex] = this.telemetry.CoreFrequencies[coreIndex];
                                avgTemp[coreIndex] = this.telemetry.CoreTemperatures[coreIndex];
                                avgVid[coreIndex] = this.voltageSource.Vid;
                                avgPower[coreIndex] = this.telemetry.CorePowers[coreIndex];
                                avgSecondary[coreIndex] = this.telemetry.CoreSecondaryValues[coreIndex];

                                maxFreq[coreIndex] = this.telemetry.CoreFrequencies[coreIndex];
                                maxTemp[coreIndex] = this.telemetry.CoreTemperatures[coreIndex];
                                maxVid[coreIndex] = this.voltageSource.Vid;
                                maxPower[coreIndex] = this.telemetry.CorePowers[coreIndex];
                                maxSecondary[coreIndex] = this.telemetry.CoreSecondaryValues[coreIndex];
                            }
                            // Samples are taken SampleIntervalMs*5 ms apart, up to 50 per core.
                            await Task.Delay(this.SampleIntervalMs * 5);
                        }else{
                            // When the benchmark process is no longer found, this core's values
                            // are zeroed. Setting sampleIndex to 100 and coreIndex to the last
                            // core ends both loops after this pass.
                            avgFreq[coreIndex] = 0;
                            avgTemp[coreIndex] = 0;
                            avgVid[coreIndex] = 0;
                            avgPower[coreIndex] = 0;
                            avgSecondary[coreIndex] = 0;

                            maxFreq[coreIndex] = 0;
                            maxTemp[coreIndex] = 0;
                            maxVid[coreIndex] = 0;
                            maxPower[coreIndex] = 0;
                            maxSecondary[coreIndex] = 0;
                            sampleIndex = 100;
                            coreIndex = this.coreCount-1;
                            this.SetTestActive(false);
                        }
                        
                        // Uses integer division. With coreCount 12 each core adds 8, so the bar
                        // reaches 96 after the last core.
                        this.progressBar.Value = (100/this.coreCount)*(coreIndex+1);
                    }
                }
            }catch{
                // Any exception during the core loop is swallowed, and the process object is still
                // disposed below.
                Console.WriteLine();
            }
            testProcess.Dispose();
            this.progressBar.Value = 0;
            // A cleared RunActive flag means the test was stopped. In that case the benchmark
            // is ended and the results table is not logged.
            if (!this.RunActive) {
                this.SetTestActive(false);
                this.SetStatus("Boost testing terminated!");
                return;
            }else{
                this.SetStatus("Boost testing finished!");
                this.SetTestActive(false);
                this.WriteLog("\n");
                this.WriteLog("HYDRA BOOST TESTER RESULTS");
                this.WriteLog("CORE | AVG/MAX FREQ |   POWER   |    TEMP    |    VID   |");
            }
            for(int i = 0;i<this.coreCount;i++){
                // Core labels are padded to two digits: i = 0 prints C01 and i = 9 prints C10.
                // Each row shows average and maximum frequency, then average power, temperature
                // and VID.
                this.WriteLog(string.Concat(new string[] { ((i<9) ? ("C0"+(i+1).ToString()):("C" + (i+1).ToString())) + "\t" + avgFreq[i] + " / " + maxFreq[i] + "\t" + avgPower[i] + "\t   " + avgTemp[i] + "\t   " + avgVid[i] }));
            }

            this.WriteLog("\n");
        }
        
        /// <summary>
        /// Async event handler that confirms with the user, prepares the form and awaits
        /// RunBoostTest.
        /// </summary>
        private async void ConfirmBoostTest(object sender, EventArgs e) {
            string answer;
            Point mainLoc = this.Location;
            answer = ChoiceDialog.Ask("You start the BOOST TEST.", "Click \"YES\" if you want to continue.", "YES", "NO", mainLoc.X + 640 - 300, mainLoc.Y + 384 - 100);
            this.RestoreFocus();
            // Only the string "1" from ChoiceDialog continues. Any other answer does nothing.
            if(answer == "1"){
                bool restoreCheckbox = false;
                // Auto-apply is turned off for the length of the test and turned back on at the
                // end only if it was on before. Thread.Sleep blocks the UI thread for 200 ms.
                if(this.autoApplyEnabled == true){
                    restoreCheckbox = true;
                    this.autoApplyEnabled = false;
                    this.autoApplyCheckBox.Checked = false;
                    Thread.Sleep(200);
                }
                this.RunActive = true;
                // Checks for the same executable path that RunBoostTest starts, relative to this
                // program's folder.
                if(File.Exists(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23\\Cinebench.exe")){
                    ((TabControl)this.mainTabs).SelectedIndex = 2;
                    ((TabControl)this.settingsTabs).SelectedIndex = 1;
                    this.ShowStatusStage(4);
                    // SelectMode may clear RunActive. In that case only the controls are
                    // restored.
                    if(this.RunActive){
                        this.SetControlsEnabled(false);
                        // In profile mode, monitoring is suspended for the whole awaited test and
                        // resumed afterwards.
                        if(this.ProfileModeEnabled){
                            this.SuspendMonitoring = true;
                        }
                        await this.RunBoostTest();
                        if(this.ProfileModeEnabled){
                            this.SuspendMonitoring = false;
                        }
                        this.RestoreControls();
                    }else{
                        this.RestoreControls();
                    }
                }else{
                    // Clears RunActive, logs the missing benchmark and opens the download page
                    // through the shell.
                    this.RunActive = false;
                    this.WriteLog("Cinebench R23 not found!");
                    Process.Start("https://www.maxon.net/en/downloads/cinebench-r23-downloads/");
                }
                if(restoreCheckbox == true){
                    this.autoApplyEnabled = true;
                    this.autoApplyCheckBox.Checked = true;
                }
            }
        }
        
        /// <summary>
        /// Shows the action menu. Choice 3 cancels before any status change, and other values show
        /// status stage 6 before dispatching.
        /// </summary>
        private async void RunSelectedAction(object sender, EventArgs e) {
            Point mainLoc = this.Location;
            int choice = ChoiceMenu.Ask(mainLoc.X + 640 - 300, mainLoc.Y + 384 - 100);
            this.RestoreFocus();
            if(choice == 3) {
                return;
            }
            this.ShowStatusStage(6);
            if(choice == 2) {
                // RunSecondaryAction is called without awaiting. Only choice 0 sets
                // SuspendMonitoring around its RunAction.
                this.RunSecondaryAction();
            }else if(choice == 1) {
                await this.RunAction(choice);
            }else if(choice == 0) {
                this.SuspendMonitoring = true;
                await this.RunAction(choice);
                this.SuspendMonitoring = false;
            }
        }
        
        /// <summary>
        /// Runs the body once before checking for cancellation, then repeats every second until
        /// CancelToken is cancelled.
        /// </summary>
        private async Task MonitorLoop() {
            do {
                if((this.ProfileModeEnabled && !this.IsSafe) || this.ProcessOverrideEnabled) {
                    if(this.ProfileModeEnabled && !this.IsSafe) {
                        // Watched profiles apply only when at least one watched or excluded
                        // process name is set. Otherwise the watched, game and heavy-process flags
                        // are all cleared.
                        if(this.WatchedProcessNames.Count != 0 || this.ExcludedNames.Count != 0){
                            this.RefreshWatchedProcesses();
                            this.WatchedProcessActive = true;
                            this.ApplyWatchedProfile();
                        }else{
                            this.WatchedProcessActive = false;
                            this.GameProcessRunning = false;
                            this.HeavyProcessRunning = false;
                        }
                    }
                    if(this.ProcessOverrideEnabled) {
                        // Process overrides are applied while holding SyncRoot, so other code that
                        // locks the same object does not run alongside them.
                        lock(this.SyncRoot) {
                            this.ApplyProcessOverrides();
                        }
                    }
                }
                await Task.Delay(1000);
            } while(!this.CancelToken.IsCancellationRequested);
        }
    }
}
