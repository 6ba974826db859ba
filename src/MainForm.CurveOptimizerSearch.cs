/*
 * Runs a staged stability search over per-core correction values. It starts a stress process
 * pinned to one core or to a shared mask, and counts a value as failed when the process exits or
 * when "FATAL ERROR" shows up in Prime95\results.txt beside the executable. A failure raises a
 * core's value by 2, and a clean pass lowers it by coSearchStepDown down to a floor of minus
 * StepMhz; a core marked in coreCorrections ends its search on its next clean pass. Phase 3 then
 * rechecks all flagged cores at once, and phase 4 steps adjustVidOffsets by 20 starting from
 * voltage gaps recorded in phase 1. The phases share coSearchValues, coreCorrections, testMode and
 * stepNumber, so a resumed run can re-enter at its phase and core, and results are written back
 * and saved only if RunActive still holds at the end.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CoreTuning
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Drives the whole search as a chain of phases keyed by testMode: 1 and 2 per core, 3 all cores
        /// together, 4 per core on the adjustVidOffsets values, then the optional step guarded by coSearchCoreSweep, then the
        /// save. Each block runs only while RunActive holds and testMode has not passed its phase, so a resumed
        /// run (isRunning true, starting at currentStep) skips the phases already done.
        /// </summary>
        private async void RunCurveOptimizerSearch(bool isRunning, int currentStep)
        {
            this.SetTestActive(false);
            this.WriteLog("The search a Curve Optimizer values has begun...");

            // The results file is removed before any test starts, so any copy found later is taken
            // as output from the stress runs started here.
            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt"))
            {
                File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt");
            }

            int stepIndex = 0;
            // Holds the affinity bit mask filled by BuildAffinityMask or BuildSingleThreadMask
            // through ref. It is cast to IntPtr for ProcessorAffinity and also passed to
            // RunProcessAffinityAsync on each poll.
            ulong timestampTicks = 0;
            // Keeps the last text read from the results file across polls and phases; it is not
            // cleared before a new read.
            string logText = "";
            // Shared between the polling loops and the decision step after them. It is set by a
            // crash or a FATAL ERROR and cleared only once the decision step has acted on it.
            bool hasError = false;
            // These four locals are reused as running averages for each test; a value of 0 means
            // no sample has been taken yet. In phase 3 minVoltage is also passed by ref to
            // CcdStatistics.
            double minVoltage = 0;
            double maxVoltage;
            double minTemperature;
            double maxTemperature;
            int loopIndex;
            int phase;
            // One slot per CCD. All six arrays are passed by ref to CcdStatistics in phase 3,
            // which fills and prints them.
            double[] voltageHistory = new double[this.ccdCount];
            double[] temperatureHistory = new double[this.ccdCount];
            double[] powerHistory = new double[this.ccdCount];
            int[] clockHistory = new int[this.ccdCount];
            double[] coreHistory = new double[this.ccdCount];
            double[] packageHistory = new double[this.ccdCount];
            // One row for each of the three test channels and one column per core. Phase 1 fills
            // it with the voltage gap of each core under each channel.
            double[,] coreHistoryGrid = new double[3, this.coreCount];
            // In phase 4 it holds the averaged Vid in thousandths, capped at 1375, and is passed
            // to ApplyVid and AdjustCoreFrequencyAsync.
            double totalPower = 0;

            // Both process objects are created once. Every test calls Start on the same object
            // again, so affinity and priority have to be set after each start.
            Process primaryProcess = this.CreatePrime95Process();
            Process secondaryProcess = this.CreateSingleCoreCinebenchProcess();

            // Sums the durations of the enabled channels. With 30 and 60 enabled and the third
            // off, stepIndex is 90 here and 90000 after scaling.
            for (int channel = 0; channel < 3; channel++)
            {
                if (this.ChannelEnabled[channel])
                {
                    stepIndex += this.ChannelDurations[channel];
                }
            }
            // Brings the total onto the same scale as loopIndex, which moves by 250 for each 250
            // ms poll, so stepIndex is the combined length of all enabled channels in
            // milliseconds.
            stepIndex *= 1000;

            // A fresh run resets every completion flag and reloads the start values. A resumed run
            // keeps coSearchValues and coreCorrections as they were left.
            if (!isRunning)
            {
                this.coreCorrections = new bool[this.coreCount];

                for (int core = 0; core < this.coreCount; core++)
                {
                    // Cores not flagged in TestedCores take their start value from loadedCorrections through the coreMap
                    // index; flagged cores start from their stored coSearchStartValues value.
                    if (!this.TestedCores[core])
                    {
                        this.coSearchValues[core] = this.loadedCorrections[this.coreMap[core]];
                    }
                    else
                    {
                        this.coSearchValues[core] = this.coSearchStartValues[core];
                    }
                }
            }

            // The power, current, thermal and clock limits are applied once, before any phase
            // runs. RestoreStockLimits at the end of the method is their counterpart.
            this.SetPPT(this.valPPT);
            this.SetEDC(this.valEDC);
            this.SetTDC(this.valTDC);
            this.SetTemp(this.valTemp);
            this.SetFreqRed(1);
            this.SetFreqMax(this.valFreqMax);

            this.WriteLog("Target PPT: " + this.valPPT.ToString());
            this.WriteLog("Target EDC: " + this.valEDC.ToString());
            this.WriteLog("Target TDC: " + this.valTDC.ToString());
            this.WriteLog("Target THM: " + this.valTemp.ToString());
            this.WriteLog("Target Fmax: " + this.valFreqMax.ToString());
            // Phase 3 uses this same call with 4, 0 and true to close each of its rounds. Here it
            // runs once, before any test is started.
            this.SetCoreState(4, 0, true);

            // Phases 1 and 2 share this block and its try. An exception anywhere in either phase
            // jumps to HandleSearchException, and the later phase checks still run after that.
            if (this.RunActive && this.testMode <= 2)
            {
                try
                {
                    // Cores whose TestedCores entry is false are passed over here and keep their value. A
                    // resumed run begins at currentStep, not at core 0.
                    for (int attemptCount = currentStep; attemptCount < this.coreCount && this.RunActive; attemptCount++)
                    {
                        // Only flagged cores get the inner loop. Each pass of that loop tests one
                        // value on this core and then decides the next value.
                        if (this.TestedCores[attemptCount])
                        {
                            while (this.RunActive)
                            {
                                // When resuming in phase 2, the phase 1 loop for the resumed core
                                // is skipped at once and control falls through to the phase 2
                                // block for that core.
                                if (isRunning && this.testMode != 1)
                                {
                                    break;
                                }

                                if (isRunning)
                                {
                                    // The resume flag is cleared after its first use, so every
                                    // later core and attempt runs as on a fresh run.
                                    isRunning = false;
                                }

                                // loopIndex is reset once per attempt, not per channel. It runs on
                                // across all enabled channels, and each channel stops at its own
                                // cumulative end mark held in phase.
                                loopIndex = 0;
                                this.testMode = 1;
                                this.WriteLog("\n");
                                this.WriteLog("STEP #" + this.stepNumber + " PHASE: " + this.testMode);
                                this.WriteLog("CORE#" + (attemptCount + 1) + " AMD CO: " + this.coSearchValues[attemptCount]);
                                // This call takes LogFolders[0] with false before the channel
                                // tests. Each channel then repeats it with its own folder,
                                // LogFolders[channel + 1], and true.
                                this.Set_and_verify(1, attemptCount, this.LogFolders[0], false);
                                await Task.Delay(3000);

                                // Holds the running sum of the durations of the channels reached
                                // so far, not a retry count.
                                int maxAttempts = 0;

                                for (int countdown = 0; countdown < 3 && this.RunActive; countdown++)
                                {
                                    if (this.ChannelEnabled[countdown])
                                    {
                                        this.progressBar.Value = 0;

                                        minVoltage = 0;
                                        maxVoltage = 0;
                                        minTemperature = 0;
                                        maxTemperature = 0;

                                        // Sets the end mark of this channel. With durations 30 and
                                        // 60, the first channel stops at 30000 and the second at
                                        // 90000, and loopIndex carries over between them.
                                        maxAttempts += this.ChannelDurations[countdown];
                                        phase = 1000 * maxAttempts;

                                        this.Set_and_verify(1, attemptCount, this.LogFolders[countdown + 1], true);
                                        await Task.Delay(3000);
                                        // The fifth argument is 1 for per-core tests. Phase 3
                                        // passes coreCount there and uses a fixed FFT range of 8
                                        // to 8.
                                        this.WriteStressConfig(this.ChannelFftMin[countdown], this.ChannelFftMax[countdown], 1, this.ChannelModes[countdown], 1, this.ChannelSmt[countdown]);
                                        await Task.Delay(1000);
                                        this.SetStatus("Test #" + (countdown + 1) + " started!");
                                        this.WriteLog("FFT MIN: " + this.ChannelFftMin[countdown] + "    FFT MAX: " + this.ChannelFftMax[countdown] + "    DURATION: " + this.ChannelDurations[countdown] + "    MODE: " + this.GetTypeLabel(countdown) + "    SMT: " + this.GetSmtLabel(countdown));
                                        // Start is called first and the affinity is set two
                                        // seconds later, since ProcessorAffinity can only be set
                                        // on a process that is running.
                                        primaryProcess.Start();
                                        await Task.Delay(2000);

                                        // SMT channels take the mask from BuildAffinityMask and
                                        // the others take it from BuildSingleThreadMask. Both
                                        // write into timestampTicks through ref.
                                        if (this.ChannelSmt[countdown])
                                        {
                                            this.BuildAffinityMask(attemptCount, ref timestampTicks);
                                        }
                                        else
                                        {
                                            this.BuildSingleThreadMask(attemptCount, ref timestampTicks);
                                        }

                                        primaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;

                                        await Task.Delay(1000);
                                        // Each call with false is matched by a call with true for
                                        // the same core, made on a crash, on a FATAL ERROR or when
                                        // the channel ends cleanly.
                                        this.SetCoreState(1, attemptCount, false);
                                        await Task.Delay(1000);

                                        primaryProcess.PriorityClass = ProcessPriorityClass.High;

                                        // Polls every 250 ms. A crash, a "FATAL ERROR" line,
                                        // reaching phase, or RunActive going false ends the loop.
                                        while (loopIndex <= stepIndex && this.RunActive)
                                        {
                                            if (!((Control)this.pauseButton).Enabled)
                                            {
                                                ((Control)this.pauseButton).Enabled = true;
                                            }

                                            // Awaited at the start of every poll with the process,
                                            // the mask and the core under test, before the exit
                                            // and results checks run.
                                            await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, attemptCount);

                                            // Refresh drops the cached process data before
                                            // HasExited is read, so an exit that happened during
                                            // the last poll is seen here.
                                            primaryProcess.Refresh();

                                            // An exit while the run is still active counts as a
                                            // failure. The break leaves the polling loop, and the
                                            // error branch below then skips the remaining
                                            // channels.
                                            if (primaryProcess.HasExited && this.RunActive)
                                            {
                                                this.SetCoreState(1, attemptCount, true);

                                                this.SetTestActive(false);
                                                this.WriteLog("\n");
                                                this.WriteLog("Prime95 crashed!");

                                                hasError = true;

                                                break;
                                            }

                                            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.RunActive)
                                            {
                                                // The file may be locked while it is being written.
                                                // The read is tried up to 10 times, 333 ms apart,
                                                // about 3.3 s at most. If every try fails, logText
                                                // keeps what it held before.
                                                for (int mode = 0; mode < 10; mode++)
                                                {
                                                    try
                                                    {
                                                        logText = File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt");
                                                        break;
                                                    }
                                                    catch
                                                    {
                                                        await Task.Delay(333);
                                                    }
                                                }

                                                // The results file is deleted on a FATAL ERROR so
                                                // that the next test starts without this error text
                                                // already in it.
                                                if (logText.Contains("FATAL ERROR"))
                                                {
                                                    hasError = true;

                                                    this.SetCoreState(1, attemptCount, true);

                                                    this.SetTestActive(false);
                                                    this.WriteLog("\n");
                                                    this.SetStatus("CORE#" + (attemptCount + 1) + " CO " + this.coSearchValues[attemptCount] + " unstable, CO is reduced.");

                                                    await this.DeleteResultsFileAsync();

                                                    break;
                                                }
                                            }

                                            // Each reading is halved into the average, so later
                                            // samples weigh more. For example, TargetVoltage 1.2
                                            // and then 1.3 gives 1.25, and a further 1.4 gives
                                            // 1.325. A real reading of exactly 0 would be taken
                                            // for "no sample yet".
                                            if (minVoltage == 0)
                                            {
                                                minVoltage = this.voltageSource.TargetVoltage;
                                            }
                                            else
                                            {
                                                minVoltage = Math.Round((minVoltage + this.voltageSource.TargetVoltage) / 2, 3);
                                            }

                                            // maxVoltage holds the averaged CoreFrequencies value
                                            // for this core, rounded to whole units, and it is
                                            // logged as FREQUENCY.
                                            if (maxVoltage == 0)
                                            {
                                                maxVoltage = this.telemetry.CoreFrequencies[attemptCount];
                                            }
                                            else
                                            {
                                                maxVoltage = Math.Round((maxVoltage + this.telemetry.CoreFrequencies[attemptCount]) / 2, 0);
                                            }
                                            if (minTemperature == 0)
                                            {
                                                minTemperature = this.telemetry.CoreTemperatures[attemptCount];
                                            }
                                            else
                                            {
                                                minTemperature = Math.Round((minTemperature + this.telemetry.CoreTemperatures[attemptCount]) / 2, 1);
                                            }

                                            // maxTemperature holds the averaged CoreVids value,
                                            // rounded to three places, and it is logged as TARGET
                                            // DLDO VID.
                                            if (maxTemperature == 0)
                                            {
                                                maxTemperature = this.telemetry.CoreVids[attemptCount];
                                            }
                                            else
                                            {
                                                maxTemperature = Math.Round((maxTemperature + this.telemetry.CoreVids[attemptCount]) / 2, 3);
                                            }

                                            // Stores the gap between the averaged CoreVids and TargetVoltage
                                            // readings in thousandths: 1.25 and 1.2 give
                                            // (int)(0.05 * 1000) = 50. Phase 4 takes its start
                                            // values from these.
                                            coreHistoryGrid[countdown, attemptCount] = (int)((maxTemperature - minVoltage) * 1000);

                                            if (loopIndex >= 0)
                                            {
                                                // Progress is the share of all enabled channels
                                                // together. For example, at 45000 of 90000 the bar
                                                // shows 50, and it goes back to 0 between channels.
                                                this.progressBar.Value = loopIndex * 100 / stepIndex;
                                            }

                                            loopIndex += 250;

                                            await Task.Delay(250);

                                            // Each channel ends when loopIndex reaches its
                                            // cumulative end mark exactly. Both values are
                                            // multiples of 250, so the equality is reached. The
                                            // outer condition bounds the last channel at
                                            // stepIndex.
                                            if (loopIndex == phase)
                                            {
                                                break;
                                            }
                                        }

                                        ((Control)this.pauseButton).Enabled = false;

                                        this.progressBar.Value = 0;

                                        // A failure in one channel skips the rest of the enabled
                                        // channels for this value. The decision step below then
                                        // raises the value.
                                        if (!hasError)
                                        {
                                            this.SetCoreState(1, attemptCount, true);

                                            if (this.RunActive)
                                            {
                                                this.SetTestActive(false);
                                                this.WriteLog("VDDCR: " + minVoltage + "    TARGET DLDO VID: " + maxTemperature + "    FREQUENCY: " + maxVoltage + "    TEMPERATURE: " + minTemperature);
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }

                                // stepNumber goes up once per tested value, whatever the outcome,
                                // and it numbers the STEP lines in the log.
                                this.stepNumber++;

                                if (this.RunActive)
                                {
                                    // On a failure the value goes up by 2 and the core is marked,
                                    // so it gets retested at the higher value. For example, -30
                                    // and -35 pass with a step of 5, -40 fails, -38 is marked, and
                                    // if -38 passes the search for this core ends at -38; if -38
                                    // fails, -36 is tried.
                                    if (hasError)
                                    {
                                        this.coSearchValues[attemptCount] += 2;
                                        this.coreCorrections[attemptCount] = true;
                                        hasError = false;
                                    }
                                    else
                                    {
                                        // A clean pass on a core already marked done ends the
                                        // search for that core. Its adjustVidOffsets takes the largest grid
                                        // value among the enabled tests.
                                        if (this.coreCorrections[attemptCount])
                                        {
                                            // The first enabled channel seeds the value, and later
                                            // channels replace it only when larger. Grid values of
                                            // 40, 55 and 48 give 55.
                                            bool on = false;

                                            for (int channel = 0; channel < 3; channel++)
                                            {
                                                if (this.ChannelEnabled[channel])
                                                {
                                                    if (!on)
                                                    {
                                                        this.adjustVidOffsets[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                        on = true;
                                                    }
                                                    else if (coreHistoryGrid[channel, attemptCount] > this.adjustVidOffsets[attemptCount])
                                                    {
                                                        this.adjustVidOffsets[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                    }
                                                }
                                            }

                                            break;
                                        }
                                        else
                                        {
                                            if (!this.coreCorrections[attemptCount])
                                            {
                                                // This branch handles an unmarked core whose value
                                                // already sits at the floor of minus StepMhz and
                                                // passes there. It records the offsets, marks the
                                                // core and ends its search.
                                                if (this.coSearchValues[attemptCount] == (this.StepMhz * -1))
                                                {
                                                    bool add = false;

                                                    for (int channel = 0; channel < 3; channel++)
                                                    {
                                                        if (this.ChannelEnabled[channel])
                                                        {
                                                            if (!add)
                                                            {
                                                                this.adjustVidOffsets[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                                add = true;
                                                            }
                                                            else if (coreHistoryGrid[channel, attemptCount] > this.adjustVidOffsets[attemptCount])
                                                            {
                                                                this.adjustVidOffsets[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                            }
                                                        }
                                                    }

                                                    this.coreCorrections[attemptCount] = true;

                                                    break;
                                                }
                                                else
                                                {
                                                    // A clean pass on an unmarked core lowers the value
                                                    // by coSearchStepDown and tests again.
                                                    this.coSearchValues[attemptCount] -= this.coSearchStepDown;

                                                    // A step below the floor is clamped to it and the
                                                    // core is marked. For example, with StepMhz 30, -28
                                                    // minus 5 becomes -30, and a pass there ends the
                                                    // search, while a failure raises it to -28.
                                                    if (this.coSearchValues[attemptCount] <= (this.StepMhz * -1))
                                                    {
                                                        this.coSearchValues[attemptCount] = (this.StepMhz * -1);
                                                        this.coreCorrections[attemptCount] = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // When RunActive turns false, the loop ends without changing
                                    // the value of the core under test.
                                    break;
                                }
                            }

                            // Phase 2, enabled by coSearchCinebench, runs a second workload on the same core. It
                            // only checks that the process stays alive for the set time.
                            if (this.coSearchCinebench && this.RunActive)
                            {
                                // Reaching here consumes the resume flag too, for the case where
                                // the phase 1 loop exited before clearing it.
                                if (isRunning)
                                {
                                    isRunning = false;
                                }

                                // The argument depends only on the processor count. With 16 it is
                                // 100 / 16 * 0.75 = 4.6875.
                                MainForm.SetLoadShare(100d / this.ProcessorCount * 0.75);
                                this.progressBar.Value = 0;
                                this.testMode = 2;
                                // Phase 2 always uses the single-thread mask, whatever the channel
                                // SMT settings are.
                                this.BuildSingleThreadMask(attemptCount, ref timestampTicks);

                                int maxAttempts = 0;

                                this.WriteLog("\n");
                                this.WriteLog("STEP #" + this.stepNumber + " PHASE: " + this.testMode);
                                this.WriteLog("CORE#" + (attemptCount + 1) + " AMD CO: " + this.coSearchValues[attemptCount]);
                                // Here the flags are the reverse of phase 1: LogFolders[0] gets
                                // true and each enabled channel folder gets false.
                                this.Set_and_verify(1, attemptCount, this.LogFolders[0], true);

                                for (int channel = 0; channel < 3; channel++)
                                {
                                    if (this.ChannelEnabled[channel])
                                    {
                                        this.Set_and_verify(1, attemptCount, this.LogFolders[channel + 1], false);
                                    }
                                }

                                // Each pass starts the second workload once and watches it. A loss
                                // of the process raises the value by 2 and repeats the pass; a
                                // full watch without loss ends this loop.
                                while (this.RunActive)
                                {
                                    this.progressBar.Value = 0;
                                    bool cancelled = false;
                                    // The form is minimized for the 18 s start-up wait and
                                    // restored afterwards. The wait still ends early if RunActive turns
                                    // false.
                                    this.WindowState = FormWindowState.Minimized;
                                    secondaryProcess.Start();
                                    this.SetStatus("Test CB23 started!");

                                    // The wait is split into 18 one-second steps so that a stop is
                                    // noticed within a second.
                                    for (int countdown = 0; countdown < 18000 && this.RunActive; countdown += 1000)
                                    {
                                        await Task.Delay(1000);
                                    }

                                    this.WindowState = FormWindowState.Normal;
                                    // The affinity is applied only after the 18 s wait, once the
                                    // process is running.
                                    secondaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;
                                    await Task.Delay(1000);
                                    this.SetCoreState(1, attemptCount, false);
                                    await Task.Delay(1000);

                                    secondaryProcess.PriorityClass = ProcessPriorityClass.High;
                                    // maxAttempts is reused to hold the process Id, which the
                                    // watch loop looks for in each snapshot.
                                    maxAttempts = secondaryProcess.Id;

                                    for (int countdown = 1; countdown <= 120 && this.RunActive; countdown++)
                                    {
                                        cancelled = false;

                                        // cancelled becomes true as soon as the Id is found. Up to
                                        // 5 snapshots are taken 200 ms apart, so the process
                                        // counts as gone only if it is missing from all five,
                                        // about one second of checks.
                                        for (int mode = 0; mode < 5 && !cancelled; mode++)
                                        {
                                            MainForm.TakeProcessSnapshot(out MainForm.ProcessSnapshot);

                                            for (int index = 0; index < MainForm.ProcessSnapshot.Count; index++)
                                            {
                                                if (maxAttempts == (int)MainForm.ProcessSnapshot.ProcessIds[index])
                                                {
                                                    cancelled = true;
                                                    break;
                                                }
                                            }

                                            await Task.Delay(200);
                                        }

                                        // The process counts as gone here. The value goes up by 2
                                        // and the watch breaks with cancelled false, so the
                                        // enclosing loop starts the workload again at the higher
                                        // value.
                                        if (!cancelled)
                                        {
                                            this.SetCoreState(1, attemptCount, true);
                                            this.SetTestActive(false);
                                            this.WriteLog("\n");
                                            this.SetStatus("CORE#" + (attemptCount + 1) + " CO " + this.coSearchValues[attemptCount] + " unstable, CO is reduced.");
                                            this.coSearchValues[attemptCount] += 2;

                                            break;
                                        }

                                        await Task.Delay(1000);
                                        // 120 checks scale onto the bar at 0.83 each. The last
                                        // check gives 99.6, which rounds to 100.
                                        this.progressBar.Value = (int)Math.Round(0.83 * countdown, 0);
                                    }

                                    this.progressBar.Value = 0;

                                    // cancelled is still true only after the last check found the
                                    // process alive, so the core passes phase 2 and the loop ends.
                                    // A stop during the watch can also end here.
                                    if (cancelled)
                                    {
                                        this.SetCoreState(1, attemptCount, true);
                                        this.SetTestActive(false);

                                        break;
                                    }
                                }

                                this.stepNumber++;
                            }

                            // Called once per flagged core after its phase 1 and phase 2 work,
                            // with false. Phase 4 calls it with true.
                            this.MarkCoreFinished(false, attemptCount);
                        }
                    }
                }
                catch
                {
                    // Any exception in phases 1 or 2 ends both of them here. The method then
                    // carries on to the checks for the later phases.
                    this.HandleSearchException();
                }
            }

            // Phase 3, enabled by coSearchAllCore, tests all flagged cores together with a shared affinity stressAffinity.
            if (this.RunActive && this.testMode <= 3 && this.coSearchAllCore)
            {
                try
                {
                    // A resumed phase 3 keeps the current values and flags. Only a fresh entry
                    // adds the offset and clears coreCorrections.
                    if (!isRunning)
                    {
                        // A fresh run raises every flagged core by 12 (coSearchAllCoreOffset) and then lowers them by
                        // 2 per clean round. For example, -30 becomes -18, and after clean rounds
                        // it goes -20, -22 and so on, back toward the value found per core.
                        this.coSearchAllCoreOffset = 12;
                        this.coreCorrections = new bool[this.coreCount];

                        for (int core = 0; core < this.coreCount; core++)
                        {
                            if (this.TestedCores[core])
                            {
                                this.coSearchValues[core] += this.coSearchAllCoreOffset;
                            }
                        }
                    }

                    // testMode is set before any testing, so a resume from this point skips phases
                    // 1 and 2 through their testMode check.
                    this.testMode = 3;

                    this.Set_and_verify(1, 0, this.LogFolders[0], true);

                    for (int channel = 0; channel < 3; channel++)
                    {
                        if (this.ChannelEnabled[channel])
                        {
                            this.Set_and_verify(1, 0, this.LogFolders[channel + 1], false);
                        }
                    }

                    await Task.Delay(3000);

                    // A single stress configuration is written for the whole phase: FFT size 8 to
                    // 8, with coreCount in place of the 1 used by per-core tests.
                    this.WriteStressConfig(8, 8, 1, 0, this.coreCount, true);

                    while (this.RunActive)
                    {
                        // The loop ends when every core is marked. The first check on a resumed
                        // run is passed over, so at least one pair of rounds runs.
                        if (!this.coreCorrections.Contains(false) && !isRunning)
                        {
                            break;
                        }

                        // Each step runs two rounds of about 60 one-second polls. Setting
                        // attemptCount to -1 on a failure makes the next increment restart at
                        // round 0.
                        for (int attemptCount = 0; attemptCount < 2 && this.RunActive; attemptCount++)
                        {
                            if (attemptCount <= 0)
                            {
                                this.LogPhaseThreeStep();
                            }

                            this.SetStatus("Test #" + (attemptCount + 1) + " started!");

                            primaryProcess.Start();
                            await Task.Delay(2000);

                            // All cores share the stressAffinity mask here rather than a per-core
                            // mask built into timestampTicks.
                            primaryProcess.ProcessorAffinity = this.stressAffinity;
                            await Task.Delay(1000);

                            this.SetCoreState(5, 0, false);
                            // CcdStatistics is called in the order Init, then Test on each poll,
                            // then Print after a round that had no failure, all on the same ref
                            // arrays.
                            this.CcdStatistics("Init", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);

                            for (int maxAttempts = 1; maxAttempts <= 60 && this.RunActive; maxAttempts++)
                            {
                                if (!((Control)this.pauseButton).Enabled)
                                {
                                    ((Control)this.pauseButton).Enabled = true;
                                }

                                await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, 0);

                                await Task.Delay(1000);

                                // 60 polls at 1.6666 each give 99.996, which rounds to 100.
                                this.progressBar.Value = (int)Math.Round(1.6666 * maxAttempts, 0);
                                primaryProcess.Refresh();

                                // A crash in phase 3 cannot be traced to one core, so every core,
                                // flagged or not, is raised by 2 and marked.
                                if (primaryProcess.HasExited && this.RunActive)
                                {
                                    this.WriteLog("\n");
                                    this.SetStatus("Prime95 crashed!");

                                    this.SetCoreState(4, 0, true);
                                    this.SetTestActive(false);

                                    for (int core = 0; core < this.coreCount; core++)
                                    {
                                        this.coSearchValues[core] += 2;
                                        this.coreCorrections[core] = true;
                                    }

                                    this.progressBar.Value = 0;
                                    // Setting maxAttempts to 60 ends the poll loop after its
                                    // increment, and attemptCount -1 both skips the Print call and
                                    // restarts the pair of rounds at the raised values.
                                    maxAttempts = 60;
                                    attemptCount = -1;
                                    this.stepNumber++;
                                }
                                else if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.RunActive)
                                {
                                    // Up to 10 reads, 333 ms apart. The loop breaks after the
                                    // first successful read, whether or not the text has an error.
                                    for (int countdown = 0; countdown < 10; countdown++)
                                    {
                                        try
                                        {
                                            if (File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt").Contains("FATAL ERROR"))
                                            {
                                                this.WriteLog("\n");
                                                this.SetStatus("One or more cores are unstable, CO is reduced.");

                                                this.SetCoreState(4, 0, true);
                                                this.SetTestActive(false);

                                                for (int core = 0; core < this.coreCount; core++)
                                                {
                                                    this.coSearchValues[core] += 2;
                                                    this.coreCorrections[core] = true;
                                                }

                                                await this.DeleteResultsFileAsync();

                                                this.progressBar.Value = 0;
                                                maxAttempts = 60;
                                                attemptCount = -1;
                                                this.stepNumber++;
                                            }

                                            // Reached after any read that does not throw, so the
                                            // retries run only while the file cannot be read.
                                            break;
                                        }
                                        catch
                                        {
                                            await Task.Delay(333);
                                        }
                                    }
                                }

                                this.CcdStatistics("Test", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);
                            }

                            ((Control)this.pauseButton).Enabled = false;

                            this.SetCoreState(4, 0, true);
                            this.SetTestActive(false);
                            this.progressBar.Value = 0;

                            // attemptCount is -1 only after a failure in this round, so failed
                            // rounds print no statistics.
                            if (this.RunActive && attemptCount != -1)
                            {
                                this.CcdStatistics("Print", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);
                            }
                        }

                        // On a resumed run the first pair of rounds goes to the else branch below,
                        // which clears the flag and ends phase 3 without stepping any value.
                        if (!isRunning)
                        {
                            for (int core = 0; (core < this.coreCount && this.RunActive); core++)
                            {
                                // Flagged cores still open step down by 2. Once coSearchAllCoreOffset has reached 0
                                // or less, every core is marked done, which ends the loop on the
                                // next check.
                                if (this.TestedCores[core] && !this.coreCorrections[core] && this.coSearchAllCoreOffset > 0)
                                {
                                    // With an offset of 12, six clean pairs each take 2 from open
                                    // flagged cores, 12 in all. The seventh pair runs with the
                                    // offset at 0 and marks every core. A core raised by a failure
                                    // is marked and stays where it is.
                                    this.coSearchValues[core] -= 2;
                                }
                                else
                                {
                                    this.coreCorrections[core] = true;
                                }
                            }

                            // The offset drops on every clean pair, and the check above reads it
                            // before this decrement.
                            this.coSearchAllCoreOffset -= 2;

                            if (this.RunActive)
                            {
                                // The values are applied again before the next pair, with false
                                // for every folder, unlike the first call of this phase.
                                this.Set_and_verify(1, 0, this.LogFolders[0], false);

                                for (int channel = 0; channel < 3; channel++)
                                {
                                    if (this.ChannelEnabled[channel])
                                    {
                                        this.Set_and_verify(1, 0, this.LogFolders[channel + 1], false);
                                    }
                                }

                                await Task.Delay(3000);
                            }

                            this.stepNumber++;
                        }
                        else
                        {
                            // Clears the resume flag and leaves phase 3, so phase 4 sees a fresh
                            // start if it runs.
                            isRunning = false;
                            break;
                        }
                    }

                    this.SetCoreState(4, 0, true);
                    this.SetTestActive(false);
                    this.progressBar.Value = 0;

                    this.stepNumber++;
                    // Marks the phase done by passing the index of the last core, in place of a
                    // single core under test.
                    this.MarkCoreFinished(false, this.coreCount - 1);
                }
                catch
                {
                    this.HandleSearchException();
                }
            }

            // Phase 4 runs unless coSearchNoHoc or coSearchSkipHoc is set. It adjusts adjustVidOffsets per core in steps of 20 while the
            // clock limit is raised.
            if (this.RunActive && this.testMode <= 4 && !this.coSearchNoHoc && !this.coSearchSkipHoc)
            {
                try
                {
                    // A resumed phase 4 keeps coreCorrections and starts at currentStep. A fresh
                    // one clears the flags and starts at core 0.
                    if (isRunning)
                    {
                        isRunning = false;
                    }
                    else
                    {
                        this.coreCorrections = new bool[this.coreCount];
                        currentStep = 0;
                    }

                    // Each flagged core walks its adjustVidOffsets value. The start value is the
                    // largest grid gap from phase 1, or whatever was stored there before.
                    for (int attemptCount = currentStep; attemptCount < this.coreCount && this.RunActive; attemptCount++)
                    {
                        if (this.TestedCores[attemptCount])
                        {
                            while (this.RunActive)
                            {
                                loopIndex = 0;
                                this.testMode = 4;
                                this.WriteLog("\n");
                                this.WriteLog("STEP #" + this.stepNumber + " PHASE: " + this.testMode);
                                this.WriteLog("CORE#" + (attemptCount + 1) + " HOC CO: " + this.adjustVidOffsets[attemptCount]);
                                this.Set_and_verify(1, attemptCount, this.LogFolders[0], false);
                                await Task.Delay(3000);

                                int maxAttempts = 0;

                                for (int countdown = 0; countdown < 3 && this.RunActive; countdown++)
                                {
                                    if (this.ChannelEnabled[countdown])
                                    {
                                        this.progressBar.Value = 0;

                                        minVoltage = 0;
                                        maxVoltage = 0;
                                        minTemperature = 0;
                                        maxTemperature = 0;

                                        this.Set_and_verify(1, attemptCount, this.LogFolders[countdown + 1], true);
                                        await Task.Delay(3000);

                                        maxAttempts += this.ChannelDurations[countdown];
                                        phase = 1000 * maxAttempts;

                                        // ccdFrequencies[0] is set by model: Raphael gets 4900, other models
                                        // 4200.
                                        if (this.DetectedCpu == CpuModel.Raphael)
                                        {
                                            this.ccdFrequencies[0] = 4900;
                                        }
                                        else
                                        {
                                            this.ccdFrequencies[0] = 4200;
                                        }

                                        this.WriteStressConfig(this.ChannelFftMin[countdown], this.ChannelFftMax[countdown], 1, this.ChannelModes[countdown], 1, this.ChannelSmt[countdown]);
                                        await Task.Delay(1000);
                                        this.SetStatus("Test #" + (countdown + 1) + " started!");
                                        this.WriteLog("FFT MIN: " + this.ChannelFftMin[countdown] + "    FFT MAX: " + this.ChannelFftMax[countdown] + "    DURATION: " + this.ChannelDurations[countdown] + "    MODE: " + this.GetTypeLabel(countdown) + "    SMT: " + this.GetSmtLabel(countdown));
                                        primaryProcess.Start();
                                        await Task.Delay(2000);

                                        if (this.ChannelSmt[countdown])
                                        {
                                            this.BuildAffinityMask(attemptCount, ref timestampTicks);
                                        }
                                        else
                                        {
                                            this.BuildSingleThreadMask(attemptCount, ref timestampTicks);
                                        }

                                        primaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;

                                        await Task.Delay(1000);

                                        primaryProcess.PriorityClass = ProcessPriorityClass.High;

                                        // Averages 20 readings of Vid, about SampleIntervalMs * 100 ms in all,
                                        // into a value in thousandths. The first reading is taken
                                        // as is and later ones are halved into it.
                                        for (int mode = 0; mode < 20 && this.RunActive; mode++)
                                        {
                                            if (mode == 0)
                                            {
                                                // For example, Vid readings of 1.30 and then 1.34
                                                // give 1300, then (1340 + 1300) / 2 = 1320. Each
                                                // later reading is halved in the same way and cut to
                                                // a whole number.
                                                totalPower = (int)(this.voltageSource.Vid * 1000);
                                            }
                                            else
                                            {
                                                totalPower = (int)((this.voltageSource.Vid * 1000 + totalPower) / 2);
                                            }

                                            await Task.Delay(this.SampleIntervalMs * 5);
                                        }

                                        // The averaged value is capped at 1375 thousandths before
                                        // it reaches ApplyVid.
                                        if (totalPower > 1375)
                                        {
                                            totalPower = 1375;
                                        }

                                        // The order matters here: the core is switched, offsets
                                        // are reset, all cores are set to MaxClockMhz, the capped
                                        // value is applied, and then the first
                                        // AdjustCoreFrequencyAsync call runs with true.
                                        this.SetCoreState(1, attemptCount, false);
                                        await Task.Delay(1000);

                                        this.ResetCoreOffsets();
                                        this.SetAllCoresFrequency(this.MaxClockMhz);
                                        this.ApplyVid(totalPower);
                                        await this.AdjustCoreFrequencyAsync(totalPower, true, attemptCount);

                                        // This loop has no fixed 250 ms delay of its own. Each
                                        // pass takes as long as its awaited calls, while loopIndex
                                        // still moves by 250.
                                        while (loopIndex <= stepIndex && this.RunActive)
                                        {
                                            if (!((Control)this.pauseButton).Enabled)
                                            {
                                                ((Control)this.pauseButton).Enabled = true;
                                            }

                                            await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, attemptCount);

                                            primaryProcess.Refresh();

                                            // A crash here calls RestoreDefaults before the flags
                                            // are cleared, the same as the FATAL ERROR and
                                            // clean-end paths below.
                                            if (primaryProcess.HasExited && this.RunActive)
                                            {
                                                this.SetCoreState(1, attemptCount, true);
                                                // RestoreDefaults is called on every exit from a phase 4 test,
                                                // whether it failed or passed.
                                                this.RestoreDefaults();

                                                this.SetTestActive(false);
                                                this.WriteLog("\n");
                                                this.SetStatus("Prime95 crashed!");

                                                hasError = true;

                                                break;
                                            }

                                            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.RunActive)
                                            {
                                                for (int mode = 0; mode < 10; mode++)
                                                {
                                                    try
                                                    {
                                                        logText = File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt");
                                                        break;
                                                    }
                                                    catch
                                                    {
                                                        await Task.Delay(333);
                                                    }
                                                }

                                                // The same read and retry pattern as phase 1. The
                                                // status line reports adjustVidOffsets in place of
                                                // the per-core value.
                                                if (logText.Contains("FATAL ERROR"))
                                                {
                                                    hasError = true;

                                                    this.SetCoreState(1, attemptCount, true);
                                                    this.RestoreDefaults();

                                                    this.SetTestActive(false);
                                                    this.WriteLog("\n");
                                                    this.SetStatus("CORE#" + (attemptCount + 1) + " CO " + this.adjustVidOffsets[attemptCount] + " unstable, CO is reduced.");

                                                    await this.DeleteResultsFileAsync();

                                                    break;
                                                }
                                            }

                                            if (loopIndex >= 0)
                                            {
                                                this.progressBar.Value = loopIndex * 100 / stepIndex;
                                            }

                                            loopIndex += 250;

                                            if (minVoltage == 0)
                                            {
                                                minVoltage = this.voltageSource.TargetVoltage;
                                            }
                                            else
                                            {
                                                minVoltage = Math.Round((minVoltage + this.voltageSource.TargetVoltage) / 2, 3);
                                            }

                                            if (maxVoltage == 0)
                                            {
                                                maxVoltage = this.telemetry.CoreFrequencies[attemptCount];
                                            }
                                            else
                                            {
                                                maxVoltage = Math.Round((maxVoltage + this.telemetry.CoreFrequencies[attemptCount]) / 2, 0);
                                            }
                                            if (minTemperature == 0)
                                            {
                                                minTemperature = this.telemetry.CoreTemperatures[attemptCount];
                                            }
                                            else
                                            {
                                                minTemperature = Math.Round((minTemperature + this.telemetry.CoreTemperatures[attemptCount]) / 2, 1);
                                            }

                                            if (maxTemperature == 0)
                                            {
                                                maxTemperature = this.telemetry.CoreVids[attemptCount];
                                            }
                                            else
                                            {
                                                maxTemperature = Math.Round((maxTemperature + this.telemetry.CoreVids[attemptCount]) / 2, 3);
                                            }

                                            // Called with false on every poll after the first call
                                            // with true, using the same capped value for the core
                                            // under test.
                                            await this.AdjustCoreFrequencyAsync(totalPower, false, attemptCount);

                                            if (loopIndex == phase)
                                            {
                                                break;
                                            }
                                        }

                                        ((Control)this.pauseButton).Enabled = false;

                                        this.progressBar.Value = 0;

                                        if (!hasError)
                                        {
                                            this.SetCoreState(1, attemptCount, true);
                                            this.RestoreDefaults();

                                            this.SetTestActive(false);
                                            this.WriteLog("VDDCR: " + minVoltage + "    TARGET DLDO VID: " + maxTemperature + "    FREQUENCY: " + maxVoltage + "    TEMPERATURE: " + minTemperature);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }

                                this.stepNumber++;

                                if (this.RunActive)
                                {
                                    // A marked core that passes ends its walk. For example, 50
                                    // passes, 70 passes, 90 fails and drops to 70 marked, and a
                                    // pass at 70 ends there, while another failure tries 50.
                                    if (this.coreCorrections[attemptCount] && !hasError)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (hasError)
                                        {
                                            // A failure lowers adjustVidOffsets by 20 and marks the core done,
                                            // so the next pass checks the lower value. A clean
                                            // pass on an open core raises adjustVidOffsets by 20 and tests
                                            // again.
                                            this.adjustVidOffsets[attemptCount] -= 20;
                                            this.coreCorrections[attemptCount] = true;
                                            hasError = false;
                                        }
                                        else if (!this.coreCorrections[attemptCount])
                                        {
                                            this.adjustVidOffsets[attemptCount] += 20;
                                        }
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }

                            // Called with true once the walk of this core ends or RunActive turns
                            // false.
                            this.MarkCoreFinished(true, attemptCount);
                        }
                    }
                }
                catch
                {
                    this.HandleSearchException();
                }
            }

            // The optional sweep gets the same process object and runs only after all earlier
            // phases have finished or been skipped.
            if (this.RunActive && this.coSearchCoreSweep)
            {
                await this.RunCoreSweep(primaryProcess);
            }

            // The values are written back only when the search was not stopped. Both loadedCorrections, through
            // coreMap, and coSearchStartValues get the final value of each flagged core.
            if (this.RunActive)
            {
                // Unflagged cores are left untouched in both stores, so their loaded values stay
                // as they were.
                for (int core = 0; core < this.coreCount; core++)
                {
                    if (this.TestedCores[core])
                    {
                        this.loadedCorrections[this.coreMap[core]] = this.coSearchValues[core];
                        this.coSearchStartValues[core] = this.coSearchValues[core];
                    }
                }

                // The saves run in a fixed order after the values are written back: stage results,
                // the view refresh, the correction values, then the other settings.
                this.SaveStageResults(1);
                this.UpdateResultsView();
                this.SaveCurveOptimizer();
                this.SaveRmpSettings();
            }

            // RestoreStockLimits runs on every exit, including a stop, after all phases end.
            this.RestoreStockLimits();
        }
    }
}
