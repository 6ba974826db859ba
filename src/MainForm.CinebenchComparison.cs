/*
 * Runs Cinebench R23 twice, first with the processor in its default state and then with the
 * selected tuning mode, and charts the two runs side by side. One async method does the whole
 * sequence. It switches off the active tuning modes, logging and auto-apply, and starts the
 * benchmark. It waits until load shows the run has begun, averages power, voltage, temperature and
 * CCD clocks, waits for the run to end and reads the score from the Cinebench log file. It then
 * switches on the mode chosen by ocMode, repeats the pass, and restores the switched settings.
 * Both scores go into SortedReadings, and the averages feed the score, PPT, VID, temperature and
 * frequency charts.
 */
using Bunifu.UI.WinForms;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// ocMode 0 compares against HYBRID OC (with PBO2 also clicked), and ocMode 1 against AMD
        /// PBO2 alone. For any other value, no mode button is clicked between the passes, so the
        /// tuned pass runs with the same settings as the default pass. Being async void, the method
        /// returns to the UI at its first await. Progress is reported only through WriteLog,
        /// WriteResult and the charts.
        /// </summary>
        private async void RunCinebenchComparison(int ocMode)
        {
            double defaultPpt = 0.0;
            double defaultVid = 0.0;
            double defaultScore = 0.0;
            double defaultTemp = 0.0;
            double tunedPpt = 0.0;
            double tunedVid = 0.0;
            double tunedScore = 0.0;
            double tunedTemp = 0.0;
            // One slot per CCD, indexed as CCD#1 = 0 and CCD#2 = 1. The values are integer MHz
            // averages built by the sampling loops.
            int[] defaultCcdFreqs = new int[this.ccdCount];
            int[] tunedCcdFreqs = new int[this.ccdCount];
            bool testRunning = true;
            // Shared cancel flag. Every wait and sampling loop below checks it. Any code that
            // clears it while this method is awaiting makes the remaining loops exit, and skips
            // the log parsing and the charts.
            this.RunActive = true;
            // These four flags record which settings were switched off before the default pass, so
            // both exit paths can switch the same ones back.
            bool restoreHybridOc = false;
            bool restorePbo2 = false;
            bool restoreLogging = false;
            bool restoreAutoApply = false;
            // Stays null unless the tuned log is read with ocMode 0 or 1. It prefixes all five
            // chart titles.
            string modeLabel = null;
            this.ResetTestState();

            // ocMode 0 needs the "ALL (AVX)" profile. Without it the method only logs and returns,
            // before any setting is touched.
            if (!this.avxProfileEnabled && ocMode == 0)
            {
                this.WriteLog("Unable to perform a test. \"ALL (AVX)\" profile disabled!");
            }
            else
            {
                this.CloseBenchmarkProcesses();

                // A log left from an earlier run is removed, so the file read after the default
                // pass can only come from this run.
                if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log"))
                {
                    File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log");
                }

                // Each difference is a percentage relative to the larger of the two values, so it
                // is never negative. The sign is added in the chart labels instead.
                double scoreDiff = 0.0;

                double pptDiff = 0.0;

                double vidDiff = 0.0;

                double tempDiff = 0.0;

                double[] frequencyDiffs = new double[this.ccdCount];

                // One Process object is started once for each pass with the same StartInfo. The
                // arguments set a minimum test duration and point g_logFile at CBlog.log beside
                // the executable, which is the file parsed after each pass. The "runas" verb asks
                // the shell to start it elevated.
                Process benchProcess = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23",
                        FileName = "Cinebench.exe",
                        Verb = "runas",
                        Arguments = "g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1 g_logFile=\"" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log\""
                    }
                };

                ((TabControl)mainTabs).SelectedIndex = 2;
                ((TabControl)settingsTabs).SelectedIndex = 1;

                this.ShowStatusStage(4);
                this.SetTestMode(true);
                // The window stays minimized for the whole run and is restored on both exit paths.
                this.WindowState = FormWindowState.Minimized;

                // Before the default pass, each active mode is clicked and each enabled checkbox
                // is cleared, so the baseline is measured untuned and unlogged.
                if (ProfileModeEnabled)
                {
                    this.hybridOcButton.PerformClick();
                    restoreHybridOc = true;
                }
                if (autoApplyEnabled)
                {
                    this.autoApplyCheckBox.Checked = false;
                    restoreAutoApply = true;
                }

                if (this.PboMode)
                {
                    this.pbo2Button.PerformClick();
                    restorePbo2 = true;
                }
                if (this.loggingEnabled)
                {
                    this.loggingCheckBox.Checked = false;
                    restoreLogging = true;
                }
                // The profile is applied and monitoring started before the benchmark launches, so
                // telemetry and voltageSource have data when the load check runs.
                this.ApplyProfile();
                // Controls stay disabled until RestoreControls runs on one of the exit paths.
                this.ResetCoreOffsets();
                this.SetControlsEnabled(false);
                benchProcess.Start();

                // Polls once per second until the summed per-thread load reaches full load on all
                // but two threads. With 16 threads, for example, the sum must reach (16 - 2) * 100
                // = 1400. Cancelling ends the poll without a start being detected.
                while (this.RunActive)
                {
                    await Task.Delay(1000);

                    if (System.Linq.Enumerable.Sum(this.telemetry.ThreadLoads) >= (double)((this.threadCount - 2) * 100))
                    {
                        break;
                    }
                }

                // Waits another 2 s after load is detected before sampling starts.
                if (RunActive) await Task.Delay(2000);
                int loopIndex = 0;
                // Takes 20 samples 500 ms apart, about 10 s of the run.
                while (loopIndex < 20 && this.RunActive)
                {
                    if (loopIndex == 0)
                    {
                        // The first sample seeds the averages. Later samples are blended into
                        // them.
                        defaultPpt = this.voltageSource.Ppt;
                        defaultVid = this.voltageSource.Vid;
                        defaultTemp = this.voltageSource.Temperature;
                        // Only one or two CCDs are read. For any other count, the frequency arrays
                        // stay at zero. The second CCD is sampled at its first core,
                        // ccd0CoreCount.
                        if (this.ccdCount == 2)
                        {
                            defaultCcdFreqs[0] = this.telemetry.CoreFrequencies[0];
                            defaultCcdFreqs[1] = this.telemetry.CoreFrequencies[this.ccd0CoreCount];
                        }
                        else if (this.ccdCount == 1)
                        {
                            defaultCcdFreqs[0] = this.telemetry.CoreFrequencies[0];
                        }
                    }
                    else
                    {
                        // Each new sample is averaged with the running value, so later samples
                        // weigh more than earlier ones. Math.Round rounds midpoints to even. For
                        // example, PPT readings of 100 and 125 give 112.5, which is stored as 112.
                        defaultPpt = Math.Round((defaultPpt + this.voltageSource.Ppt) / 2.0, 0);
                        defaultVid = Math.Round((defaultVid + this.voltageSource.Vid) / 2.0, 2);
                        defaultTemp = Math.Round((defaultTemp + this.voltageSource.Temperature) / 2.0, 1);
                        if (this.ccdCount == 2)
                        {
                            // Integer division truncates. For example, 4500 and 4551 MHz give
                            // 4525.
                            defaultCcdFreqs[0] = (defaultCcdFreqs[0] + this.telemetry.CoreFrequencies[0]) / 2;
                            defaultCcdFreqs[1] = (defaultCcdFreqs[1] + this.telemetry.CoreFrequencies[this.ccd0CoreCount]) / 2;
                        }
                        else if (this.ccdCount == 1)
                        {
                            defaultCcdFreqs[0] = (defaultCcdFreqs[0] + this.telemetry.CoreFrequencies[0]) / 2;
                        }
                    }
                    await Task.Delay(500);
                    loopIndex = loopIndex + 1;
                }

                // Checks every 3 s, and at least once, whether the benchmark has finished.
                // Cancelling breaks out before the delay.
                do
                {
                    // The run counts as finished only when the total load falls below half of full
                    // and no Cinebench process has more than 52 threads. Both conditions must
                    // hold, so load from another heavy process delays the end.
                    if (System.Linq.Enumerable.Sum(this.telemetry.ThreadLoads) < (double)(this.threadCount * 50) && Process.GetProcessesByName("Cinebench").OrderBy(a => a.Threads.Count).Count(p => p.Threads.Count > 52) == 0)
                    {
                        testRunning = false;
                    }

                    if (!this.RunActive)
                    {
                        break;
                    }

                    await Task.Delay(3000);
                }
                while (testRunning);

                try
                {
                    if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log") && this.RunActive)
                    {
                        // Only read when the file exists and the run was not cancelled.
                        string defaultLog = File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log", Encoding.ASCII);
                        try
                        {

                            // Each "CB " match overwrites the score, so the last match in the log
                            // wins. The five characters after the match are parsed, as in "CB
                            // 15234" giving 15234.
                            foreach (Match match in Regex.Matches(defaultLog, @"CB ", RegexOptions.IgnoreCase))
                            {
                                defaultScore = (double)int.Parse(defaultLog.Substring(match.Index + 3, 5));
                            }
                        }
                        catch
                        {
                            
                            // If any five-character slice fails to parse, or runs past the end of
                            // the text, the whole scan is repeated with four characters for
                            // four-digit scores. An exception here is not caught by the inner
                            // block and reaches the outer catch.
                            foreach (Match match in Regex.Matches(defaultLog, @"CB ", RegexOptions.IgnoreCase))
                            {
                                defaultScore = (double)int.Parse(defaultLog.Substring(match.Index + 3, 4));
                            }
                        }

                        

                        // Creates or empties the CB23RESULTS file before the WriteResult lines
                        // below.
                        File.WriteAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23RESULTS", string.Empty);
                        this.WriteLog("Testing of the processor in the default state is now complete.");
                        this.WriteLog("Default score: " + defaultScore.ToString());
                        this.WriteLog("Default VID: " + defaultVid.ToString() + "V");
                        this.WriteLog("Default PPT: " + defaultPpt.ToString() + "W");
                        this.WriteLog("Default TEMP: " + defaultTemp.ToString() + "°C");
                        this.WriteResult("Default score: " + defaultScore.ToString());
                        this.WriteResult("Default VID: " + defaultVid.ToString());
                        this.WriteResult("Default PPT: " + defaultPpt.ToString());
                        this.WriteResult("Default TEMP: " + defaultTemp.ToString());

                        if (this.ccdCount == 2)
                        {
                            this.WriteLog("Default CCD#1 FREQ: " + defaultCcdFreqs[0].ToString() + "MHz");
                            this.WriteResult("Default CCD#1 FREQ: " + defaultCcdFreqs[0].ToString());
                            this.WriteLog("Default CCD#2 FREQ: " + defaultCcdFreqs[1].ToString() + "MHz");
                            this.WriteResult("Default CCD#2 FREQ: " + defaultCcdFreqs[1].ToString());
                        }
                        else if (this.ccdCount == 1)
                        {
                            this.WriteLog("Default CCD#1 FREQ: " + defaultCcdFreqs[0].ToString() + "MHz");
                            this.WriteResult("Default CCD#1 FREQ: " + defaultCcdFreqs[0].ToString());
                        }

                        // Removed so the tuned pass writes a fresh log, which is then checked with
                        // the same File.Exists test.
                        File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log");
                        // SortedReadings is keyed by score, so an equal score already present is
                        // bumped by one. For example, 15000 is stored as 15001.
                        if (this.SortedReadings.ContainsKey(defaultScore))
                        {
                            defaultScore++;
                        }

                        this.SortedReadings.Add(defaultScore, "This system - Default");
                    }
                    else
                    {
                        // If the default log is missing or the test was cancelled, the method
                        // returns here without running the tuned pass, once the window and the
                        // switched-off modes are restored.
                        this.SetTestActive(false);
                        this.WriteLog("CBlog.log not found or test terminated!");
                        this.RestoreControls();
                        this.WindowState = FormWindowState.Normal;
                        // These restore clicks only mirror those before the default pass, because
                        // no tuned mode was switched on yet.
                        if (restoreHybridOc)
                        {
                            this.hybridOcButton.PerformClick();
                        }
                        if (restorePbo2)
                        {
                            this.pbo2Button.PerformClick();
                        }
                        if (restoreAutoApply)
                        {
                            this.autoApplyCheckBox.Checked = true;
                        }
                        if (restoreLogging)
                        {
                            this.loggingCheckBox.Checked = true;
                        }
                        return;
                    }
                }
                catch (Exception)
                {
                    // Without a default score there is nothing to compare: the tuned pass is
                    // skipped as for a cancelled test.
                    this.WriteLog("Problems with reading CBlog.log");
                    this.RunActive = false;
                }

                // The end-of-run loop above cleared this flag, and the second end-of-run loop
                // needs it set again.
                testRunning = true;
                // For ocMode 0, PBO2 and HYBRID OC are both clicked. For ocMode 1, only PBO2 is
                // clicked.
                if (ocMode == 0)
                {
                    this.pbo2Button.PerformClick();
                    this.hybridOcButton.PerformClick();
                }
                else if (ocMode == 1)
                {
                    this.pbo2Button.PerformClick();
                }
               
                // Gives the newly applied mode a second before the benchmark starts again.
                await Task.Delay(1000);

                // The second run is skipped if the test was cancelled during the default pass. The
                // loops below then exit on RunActive.
                if (this.RunActive)
                {
                    // Reuses the same StartInfo, so the tuned run writes to the same CBlog.log.
                    benchProcess.Start();

                }

                // The same start detection as the default pass: the summed load must reach
                // (threadCount - 2) * 100.
                while (this.RunActive)
                {
                    await Task.Delay(1000);
                
                    if (System.Linq.Enumerable.Sum(this.telemetry.ThreadLoads) >= (double)((this.threadCount - 2) * 100))
                    {
                        break;
                    }
                }

                if (this.RunActive) await Task.Delay(2000);
                loopIndex = 0;
                // Samples the tuned pass exactly like the default pass, with 20 readings 500 ms
                // apart, blended in pairs and rounded the same way.
                while (loopIndex < 20 && this.RunActive)
                {
                    if (loopIndex == 0)
                    {
                        tunedPpt = this.voltageSource.Ppt;
                        tunedVid = this.voltageSource.Vid;

                        tunedTemp = this.voltageSource.Temperature;

                        if (this.ccdCount == 2)
                        {
                            tunedCcdFreqs[0] = this.telemetry.CoreFrequencies[0];
                            tunedCcdFreqs[1] = this.telemetry.CoreFrequencies[this.ccd0CoreCount];
                        }
                        else if (this.ccdCount == 1)
                        {
                            tunedCcdFreqs[0] = this.telemetry.CoreFrequencies[0];
                        }
                    }
                    else
                    {
                        tunedPpt = Math.Round((tunedPpt + this.voltageSource.Ppt) / 2.0, 0);
                        tunedVid = Math.Round((tunedVid + this.voltageSource.Vid) / 2.0, 2);
                        tunedTemp = Math.Round((tunedTemp + this.voltageSource.Temperature) / 2.0, 1);
                        if (this.ccdCount == 2)
                        {
                            tunedCcdFreqs[0] = (tunedCcdFreqs[0] + this.telemetry.CoreFrequencies[0]) / 2;
                            tunedCcdFreqs[1] = (tunedCcdFreqs[1] + this.telemetry.CoreFrequencies[this.ccd0CoreCount]) / 2;
                        }
                        else if (this.ccdCount == 1)
                        {
                            tunedCcdFreqs[0] = (tunedCcdFreqs[0] + this.telemetry.CoreFrequencies[0]) / 2;
                        }
                    }

                    await Task.Delay(500);
                    loopIndex = loopIndex + 1;
                }

                // The same end condition as the default pass: load below threadCount * 50 and no
                // Cinebench process above 52 threads.
                do
                {
                    if (System.Linq.Enumerable.Sum(this.telemetry.ThreadLoads) < (double)(this.threadCount * 50) && Process.GetProcessesByName("Cinebench").OrderBy(a => a.Threads.Count).Count(p => p.Threads.Count > 52) == 0)
                    {
                        testRunning = false;
                    }

                    if (!this.RunActive)
                    {
                        break;
                    }

                    await Task.Delay(3000);
                }
                while (testRunning);

                try
                {
                    // If the log is missing while RunActive is still set, the tuned values stay 0
                    // and the charts below are drawn with them.
                    if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log") && this.RunActive)
                    {
                        string tunedLog = File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log", Encoding.ASCII);
                        try
                        {

                            // Same parse as the default log: the last "CB " match wins, with a
                            // four-character retry if five characters fail.
                            foreach (Match match in Regex.Matches(tunedLog, @"CB ", RegexOptions.IgnoreCase))
                            {
                                tunedScore = (double)int.Parse(tunedLog.Substring(match.Index + 3, 5));

                            }
                        }
                        catch
                        {
                            
                            foreach (Match match in Regex.Matches(tunedLog, @"CB ", RegexOptions.IgnoreCase))
                            {
                                tunedScore = (double)int.Parse(tunedLog.Substring(match.Index + 3, 4));

                            }
                        }


                        this.WriteLog("Testing of the processor in the tunned state is now complete.");
                        // PboMode is read after the clicks before the tuned pass, so the label
                        // reflects the state the tuned run used.
                        if (ocMode == 0 && this.PboMode)
                        {
                            this.WriteLog("HYBRID OC + AMD PBO2 mode");
                            modeLabel = "Mode: HYBRID OC + AMD PBO2";
                        }
                        else if (ocMode == 0 && !this.PboMode)
                        {
                            this.WriteLog("HYBRID OC mode");
                            modeLabel = "Mode: HYBRID OC";
                        }
                        else if (ocMode == 1)
                        {
                            this.WriteLog("AMD PBO2 mode");
                            modeLabel = "Mode: AMD PBO2";
                        }


                        // Written even when modeLabel is still null, which happens for an ocMode
                        // other than 0 or 1.
                        WriteResult(modeLabel);

                        this.WriteLog("Tuned score: " + tunedScore.ToString());
                        this.WriteResult("Tuned score: " + tunedScore.ToString());
                        this.WriteLog("Tuned VID: " + tunedVid.ToString() + "V");
                        this.WriteResult("Tuned VID: " + tunedVid.ToString());
                        this.WriteLog("Tuned PPT: " + tunedPpt.ToString() + "W");
                        this.WriteResult("Tuned PPT: " + tunedPpt.ToString());
                        this.WriteLog("Tuned TEMP: " + tunedTemp.ToString() + "°C");
                        this.WriteResult("Tuned TEMP: " + tunedTemp.ToString());

                        if (this.ccdCount == 2)
                        {
                            this.WriteLog("Tuned CCD#1 FREQ: " + tunedCcdFreqs[0].ToString() + "MHz");
                            this.WriteResult("Tuned CCD#1 FREQ: " + tunedCcdFreqs[0].ToString());
                            this.WriteLog("Tuned CCD#2 FREQ: " + tunedCcdFreqs[1].ToString() + "MHz");
                            this.WriteResult("Tuned CCD#2 FREQ: " + tunedCcdFreqs[1].ToString());
                        }
                        else if (this.ccdCount == 1)
                        {
                            this.WriteLog("Tuned CCD#1 FREQ: " + tunedCcdFreqs[0].ToString() + "MHz");
                            this.WriteResult("Tuned CCD#1 FREQ: " + tunedCcdFreqs[0].ToString());
                        }

                        File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CBlog.log");
                        // Bumped by one if the score equals an existing key, including the default
                        // score just added.
                        if (this.SortedReadings.ContainsKey(tunedScore))
                        {
                            tunedScore++;
                        }

                        this.SortedReadings.Add(tunedScore, "This system - Tuned");
                    }
                    else
                    {
                        this.WriteLog("CBlog.log not found or test terminated!");
                    }
                }
                catch (Exception)
                {
                    // Unlike the default pass, a read failure here does not end the method.
                    // Restoration and the chart code below still run.
                    this.WriteLog("Problems with reading CBlog.log");
                }

                // Restoration runs whether or not the tuned pass completed.
                this.WindowState = FormWindowState.Normal;
                this.SetTestActive(false);
                this.RestoreControls();
                // For ocMode 0, HYBRID OC was clicked before the tuned pass, so it is clicked
                // again only if it was not on at the start. For any other ocMode it was not
                // clicked between passes, so it is clicked again only if it was switched off
                // before the default pass.
                if (ocMode == 0 ? !restoreHybridOc : restoreHybridOc)
                {
                    this.hybridOcButton.PerformClick();
                }

                // PBO2 is clicked here whenever it was not switched off before the default pass.
                if (!restorePbo2)
                {
                    this.pbo2Button.PerformClick();
                }

                if (restoreAutoApply)
                {
                    this.autoApplyCheckBox.Checked = true;
                }

                if (restoreLogging)
                {
                    this.loggingCheckBox.Checked = true;
                }

                ((TabControl)mainTabs).SelectedIndex = 4;
                // Called with both passes' averages before the RunActive check, so it also runs
                // after a cancel.
                this.ShowComparison(defaultPpt, tunedPpt, defaultTemp, tunedTemp, defaultVid, tunedVid);
                try
                {
                    // The charts are filled only for an uncancelled run. Otherwise the view goes
                    // back to the tabs and status stage shown during testing.
                    if (this.RunActive)
                    {
                        int pointIndex = 0;
                        if (tunedScore >= defaultScore)
                        {
                            // The smaller value is divided by the larger. For example, a default
                            // of 14000 and a tuned score of 15000 give 1 - 0.9333, which rounds to
                            // 0.067, about 6.7%.
                            scoreDiff = Math.Round(1.0 - defaultScore / tunedScore, 3) * 100.0;
                        }
                        else
                        {
                            scoreDiff = Math.Round(1.0 - tunedScore / defaultScore, 3) * 100.0;
                        }

                        if (tunedPpt >= defaultPpt)
                        {
                            pptDiff = Math.Round(1.0 - defaultPpt / tunedPpt, 3) * 100.0;
                        }
                        else
                        {
                            pptDiff = Math.Round(1.0 - tunedPpt / defaultPpt, 3) * 100.0;
                        }

                        if (tunedVid >= defaultVid)
                        {
                            vidDiff = Math.Round(1.0 - defaultVid / tunedVid, 3) * 100.0;
                        }
                        else
                        {
                            vidDiff = Math.Round(1.0 - tunedVid / defaultVid, 3) * 100.0;
                        }

                        if (tunedTemp >= defaultTemp)
                        {
                            tempDiff = Math.Round(1.0 - defaultTemp / tunedTemp, 3) * 100.0;
                        }
                        else
                        {
                            tempDiff = Math.Round(1.0 - tunedTemp / defaultTemp, 3) * 100.0;
                        }

                        // CCD#1 is compared for every CCD count. CCD#2 is compared only when
                        // ccdCount is 2.
                        if ((double)tunedCcdFreqs[0] >= (double)defaultCcdFreqs[0])
                        {
                            frequencyDiffs[0] = Math.Round(1.0 - (double)defaultCcdFreqs[0] / (double)tunedCcdFreqs[0], 3) * 100.0;
                        }
                        else
                        {
                            frequencyDiffs[0] = Math.Round(1.0 - (double)tunedCcdFreqs[0] / (double)defaultCcdFreqs[0], 3) * 100.0;
                        }

                        if (this.ccdCount == 2)
                        {
                            if ((double)tunedCcdFreqs[1] >= (double)defaultCcdFreqs[1])
                            {
                                frequencyDiffs[1] = Math.Round(1.0 - (double)defaultCcdFreqs[1] / (double)tunedCcdFreqs[1], 3) * 100.0;
                            }
                            else
                            {
                                frequencyDiffs[1] = Math.Round(1.0 - (double)tunedCcdFreqs[1] / (double)defaultCcdFreqs[1], 3) * 100.0;
                            }
                        }
                        // Scores come from int.Parse, plus the one-point collision bump, so
                        // casting each key to int and back to double finds the same entry.
                        // pointIndex follows the points added by this loop, so each colour and
                        // label goes to the point just added.
                        foreach (int key in this.SortedReadings.Keys)
                        {
                            
                            this.scoreChart.Series["Series1"].Points.AddXY((object)this.SortedReadings[(double)key], (object)key);
                            // This system's points are found by score and by label text, so
                            // another entry with the same score keeps the neutral colour.
                            if (key == tunedScore && this.SortedReadings[(double)key] == "This system - Tuned")
                            {
                                // Red marks this system's tuned score, dark grey its default score
                                // and light grey every other reading.
                                this.scoreChart.Series["Series1"].Points[pointIndex].Color = Color.FromArgb(221, 0, 49);
                                if (tunedScore >= defaultScore)
                                {
                                    // "#VALY" is the Chart keyword for the point's Y value. The
                                    // sign is chosen here because scoreDiff itself is never
                                    // negative.
                                    this.scoreChart.Series["Series1"].Points[pointIndex].Label = "    #VALY (+" + scoreDiff.ToString() + "%)";
                                }
                                else
                                {
                                    this.scoreChart.Series["Series1"].Points[pointIndex].Label = "    #VALY (-" + scoreDiff.ToString() + "%)";
                                }
                            }
                            else if (key == defaultScore && this.SortedReadings[(double)key] == "This system - Default")
                            {
                                this.scoreChart.Series["Series1"].Points[pointIndex].Color = Color.FromArgb(123, 134, 139);
                                this.scoreChart.Series["Series1"].Points[pointIndex].Label = "    #VALY";
                            }
                            else
                            {
                                this.scoreChart.Series["Series1"].Points[pointIndex].Color = Color.FromArgb(167, 174, 177);
                                this.scoreChart.Series["Series1"].Points[pointIndex].Label = "    #VALY";
                            }

                            pointIndex = pointIndex + 1;
                        }

                        // The PPT, VID and temperature charts each get two points in a fixed
                        // order, Default at index 0 and Tuned at index 1. That order is why the
                        // indices are written directly.
                        this.pptChart.Series["Series1"].Points.AddXY((object)"Default", (object)defaultPpt);
                        this.pptChart.Series["Series1"].Points[0].Color = Color.FromArgb(123, 134, 139);
                        this.pptChart.Series["Series1"].Points[0].Label = "    #VALY";
                        this.pptChart.Series["Series1"].Points.AddXY((object)"Tuned", (object)tunedPpt);
                        this.pptChart.Series["Series1"].Points[1].Color = Color.FromArgb(221, 0, 49);
                        if (tunedPpt >= defaultPpt)
                        {
                            this.pptChart.Series["Series1"].Points[1].Label = "    #VALY (+" + pptDiff.ToString() + "%)";
                        }
                        else
                        {
                            this.pptChart.Series["Series1"].Points[1].Label = "    #VALY (-" + pptDiff.ToString() + "%)";
                        }

                        this.vidChart.Series["Series1"].Points.AddXY((object)"Default", (object)defaultVid);
                        this.vidChart.Series["Series1"].Points[0].Color = Color.FromArgb(123, 134, 139);
                        this.vidChart.Series["Series1"].Points[0].Label = "    #VALY";
                        this.vidChart.Series["Series1"].Points.AddXY((object)"Tuned", (object)tunedVid);
                        this.vidChart.Series["Series1"].Points[1].Color = Color.FromArgb(221, 0, 49);
                        if (tunedVid >= defaultVid)
                        {
                            this.vidChart.Series["Series1"].Points[1].Label = "    #VALY (+" + vidDiff.ToString() + "%)";
                        }
                        else
                        {
                            this.vidChart.Series["Series1"].Points[1].Label = "    #VALY (-" + vidDiff.ToString() + "%)";
                        }

                        this.tempChart.Series["Series1"].Points.AddXY((object)"Default", (object)defaultTemp);
                        this.tempChart.Series["Series1"].Points[0].Color = Color.FromArgb(123, 134, 139);
                        this.tempChart.Series["Series1"].Points[0].Label = "    #VALY";
                        this.tempChart.Series["Series1"].Points.AddXY((object)"Tuned", (object)tunedTemp);
                        this.tempChart.Series["Series1"].Points[1].Color = Color.FromArgb(221, 0, 49);
                        if (tunedTemp >= defaultTemp)
                        {
                            this.tempChart.Series["Series1"].Points[1].Label = "    #VALY (+" + tempDiff.ToString() + "%)";
                        }
                        else
                        {
                            this.tempChart.Series["Series1"].Points[1].Label = "    #VALY (-" + tempDiff.ToString() + "%)";
                        }

                        // With one CCD the frequency chart has two points. With two CCDs it has
                        // four, and other counts add none.
                        if (this.ccdCount == 1)
                        {
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Default" + Environment.NewLine + "CCD#1"), (object)defaultCcdFreqs[0]);
                            this.freqChart.Series["Series1"].Points[0].Color = Color.FromArgb(123, 134, 139);
                            this.freqChart.Series["Series1"].Points[0].Label = "    #VALY";
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Tuned" + Environment.NewLine + "CCD#1"), (object)tunedCcdFreqs[0]);
                            this.freqChart.Series["Series1"].Points[1].Color = Color.FromArgb(221, 0, 49);
                            if ((double)tunedCcdFreqs[0] >= (double)defaultCcdFreqs[0])
                            {
                                this.freqChart.Series["Series1"].Points[1].Label = "    #VALY (+" + frequencyDiffs[0].ToString() + "%)";
                            }
                            else
                            {
                                this.freqChart.Series["Series1"].Points[1].Label = "    #VALY (-" + frequencyDiffs[0].ToString() + "%)";
                            }
                        }
                        else if (this.ccdCount == 2)
                        {
                            // CCD#2 is added before CCD#1. Indices 0 and 1 are default CCD#2 and
                            // CCD#1, and 2 and 3 are tuned CCD#2 and CCD#1. Point 2 therefore uses
                            // frequencyDiffs[1], and point 3 uses frequencyDiffs[0].
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Default" + Environment.NewLine + "CCD#2"), (object)defaultCcdFreqs[1]);
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Default" + Environment.NewLine + "CCD#1"), (object)defaultCcdFreqs[0]);
                            this.freqChart.Series["Series1"].Points[0].Color = Color.FromArgb(123, 134, 139);
                            this.freqChart.Series["Series1"].Points[0].Label = "    #VALY";
                            this.freqChart.Series["Series1"].Points[1].Color = Color.FromArgb(123, 134, 139);
                            this.freqChart.Series["Series1"].Points[1].Label = "    #VALY";
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Tuned" + Environment.NewLine + "CCD#2"), (object)tunedCcdFreqs[1]);
                            this.freqChart.Series["Series1"].Points.AddXY((object)("Tuned" + Environment.NewLine + "CCD#1"), (object)tunedCcdFreqs[0]);
                            this.freqChart.Series["Series1"].Points[2].Color = Color.FromArgb(221, 0, 49);
                            if ((double)tunedCcdFreqs[1] >= (double)defaultCcdFreqs[1])
                            {
                                this.freqChart.Series["Series1"].Points[2].Label = "    #VALY (+" + frequencyDiffs[1].ToString() + "%)";
                            }
                            else
                            {
                                this.freqChart.Series["Series1"].Points[2].Label = "    #VALY (-" + frequencyDiffs[1].ToString() + "%)";
                            }

                            this.freqChart.Series["Series1"].Points[3].Color = Color.FromArgb(221, 0, 49);
                            if ((double)tunedCcdFreqs[0] >= (double)defaultCcdFreqs[0])
                            {
                                this.freqChart.Series["Series1"].Points[3].Label = "    #VALY (+" + frequencyDiffs[0].ToString() + "%)";
                            }
                            else
                            {
                                this.freqChart.Series["Series1"].Points[3].Label = "    #VALY (-" + frequencyDiffs[0].ToString() + "%)";
                            }
                        }

                        // Every title starts with the same mode label, which is empty text when
                        // modeLabel is null.
                        this.scoreChart.Titles[0].Text = modeLabel + ", Cinebench R23, score";
                        this.freqChart.Titles[0].Text = modeLabel + ", Cinebench R23, FREQ";
                        this.vidChart.Titles[0].Text = modeLabel + ", Cinebench R23, VID";
                        this.pptChart.Titles[0].Text = modeLabel + ", Cinebench R23, PPT";
                        this.tempChart.Titles[0].Text = modeLabel + ", Cinebench R23, TEMP";
                    }
                    else
                    {
                        ((TabControl)mainTabs).SelectedIndex = 2;
                        ((TabControl)settingsTabs).SelectedIndex = 1;
                        this.ShowStatusStage(4);
                    }
                }
                catch
                {
                    // Any failure while computing the differences or filling the charts is
                    // reported with this single message, and the charts are left as far as they
                    // were filled.
                    this.WriteLog("It is not possible to display a graph with performance evaluation!");
                }
            }
        }
    }
}
