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
        /// Drives the whole search as a chain of phases keyed by mw: 1 and 2 per core, 3 all cores
        /// together, 4 per core on the mu values, then the optional step guarded by mq, then the
        /// save. Each block runs only while nz holds and mw has not passed its phase, so a resumed
        /// run (isRunning true, starting at currentStep) skips the phases already done.
        /// </summary>
        private async void RunCurveOptimizerSearch(bool isRunning, int currentStep)
        {
            this.bes(false);
            this.ber("The search a Curve Optimizer values has begun...");

            // A results file left from an earlier run would hold "FATAL ERROR" and fail the first
            // test at once, so it is removed before any test starts.
            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt"))
            {
                File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt");
            }

            int stepIndex = 0;
            ulong timestampTicks = 0;
            string logText = "";
            bool hasError = false;
            double minVoltage = 0;
            double maxVoltage;
            double minTemperature;
            double maxTemperature;
            int loopIndex;
            int phase;
            double[] voltageHistory = new double[this.ui];
            double[] temperatureHistory = new double[this.ui];
            double[] powerHistory = new double[this.ui];
            int[] clockHistory = new int[this.ui];
            double[] coreHistory = new double[this.ui];
            double[] packageHistory = new double[this.ui];
            double[,] coreHistoryGrid = new double[3, this.uj];
            double totalPower = 0;

            Process primaryProcess = this.fop();
            Process secondaryProcess = this.fov();

            for (int channel = 0; channel < 3; channel++)
            {
                if (this.ChannelEnabled[channel])
                {
                    // Sums the durations of the enabled tests only, so a disabled channel adds no
                    // time to the budget.
                    stepIndex += this.ChannelVoltages[channel];
                }
            }
            // The per-core budget in milliseconds. With enabled durations 60 and 120 it is 180 *
            // 1000 = 180000. The poll loops below divide by this value, so at least one test must
            // be enabled with a nonzero duration.
            stepIndex *= 1000;

            if (!isRunning)
            {
                // A fresh run clears every done flag. A resumed run keeps the flags and the
                // current values as they were.
                this.mv = new bool[this.uj];

                for (int core = 0; core < this.uj; core++)
                {
                    // Cores not flagged in mf take their start value from xc through the bbv
                    // index; flagged cores start from their stored mm value.
                    if (!this.mf[core])
                    {
                        this.mt[core] = this.xc[this.bbv[core]];
                    }
                    else
                    {
                        this.mt[core] = this.mm[core];
                    }
                }
            }

            // The limits are set before the targets are logged, so the log shows the values in
            // force for the whole search.
            this.bfk(this.ly);
            this.bfi(this.ma);
            this.frn(this.mb);
            this.fro(this.lz);
            this.frl(1);
            this.frp(this.mc);

            this.ber("Target PPT: " + this.ly.ToString());
            this.ber("Target EDC: " + this.ma.ToString());
            this.ber("Target TDC: " + this.mb.ToString());
            this.ber("Target THM: " + this.lz.ToString());
            this.ber("Target Fmax: " + this.mc.ToString());
            this.bey(4, 0, true);

            if (this.nz && this.mw <= 2)
            {
                try
                {
                    // Cores whose mf entry is false are passed over here and keep their value. A
                    // resumed run begins at currentStep, not at core 0.
                    for (int attemptCount = currentStep; attemptCount < this.uj && this.nz; attemptCount++)
                    {
                        if (this.mf[attemptCount])
                        {
                            while (this.nz)
                            {
                                // On the first pass of a resumed run the loop only continues if
                                // phase 1 was the one stopped; any other saved phase leaves phase
                                // 1 without testing.
                                if (isRunning && this.mw != 1)
                                {
                                    break;
                                }

                                if (isRunning)
                                {
                                    // The resume flag is consumed once, so later cores and later
                                    // passes follow the normal path.
                                    isRunning = false;
                                }

                                loopIndex = 0;
                                this.mw = 1;
                                this.ber("\n");
                                this.ber("STEP #" + this.oa + " PHASE: " + this.mw);
                                this.ber("CORE#" + (attemptCount + 1) + " AMD CO: " + this.mt[attemptCount]);
                                this.ber(1, attemptCount, this.LogFolders[0], false);
                                await Task.Delay(3000);

                                // Running total of the enabled durations so far. phase ends each
                                // test at its own slice, while stepIndex is the full budget.
                                int maxAttempts = 0;

                                for (int countdown = 0; countdown < 3 && this.nz; countdown++)
                                {
                                    if (this.ChannelEnabled[countdown])
                                    {
                                        this.zw.Value = 0;

                                        minVoltage = 0;
                                        maxVoltage = 0;
                                        minTemperature = 0;
                                        maxTemperature = 0;

                                        maxAttempts += this.ChannelVoltages[countdown];
                                        // With durations 60 then 120, the first test stops at
                                        // 60000 ms and the second at 180000 ms. loopIndex is not
                                        // reset between tests, so the second test polls only for
                                        // its own 120000 ms.
                                        phase = 1000 * maxAttempts;

                                        this.ber(1, attemptCount, this.LogFolders[countdown + 1], true);
                                        await Task.Delay(3000);
                                        this.bes(this.ChannelCommandRates[countdown], this.ChannelTimings[countdown], 1, this.ChannelCodes[countdown], 1, this.ChannelFlags[countdown]);
                                        await Task.Delay(1000);
                                        this.bes("Test #" + (countdown + 1) + " started!");
                                        this.ber("FFT MIN: " + this.ChannelCommandRates[countdown] + "    FFT MAX: " + this.ChannelTimings[countdown] + "    DURATION: " + this.ChannelVoltages[countdown] + "    MODE: " + this.bfl(countdown) + "    SMT: " + this.bfm(countdown));
                                        primaryProcess.Start();
                                        await Task.Delay(2000);

                                        // The channel flag picks which of the two routines fills
                                        // in the affinity mask. The mask is then applied after the
                                        // process has started.
                                        if (this.ChannelFlags[countdown])
                                        {
                                            this.ber(attemptCount, ref timestampTicks);
                                        }
                                        else
                                        {
                                            this.bes(attemptCount, ref timestampTicks);
                                        }

                                        // Pins the stress run to the mask for this core so that
                                        // only the core under test is loaded.
                                        primaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;

                                        await Task.Delay(1000);
                                        this.bey(1, attemptCount, false);
                                        await Task.Delay(1000);

                                        primaryProcess.PriorityClass = ProcessPriorityClass.High;

                                        // Polls every 250 ms. A crash, a "FATAL ERROR" line,
                                        // reaching phase, or nz going false ends the loop.
                                        while (loopIndex <= stepIndex && this.nz)
                                        {
                                            if (!((Control)this.abn).Enabled)
                                            {
                                                ((Control)this.abn).Enabled = true;
                                            }

                                            await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, attemptCount);

                                            primaryProcess.Refresh();

                                            // Refresh is required first; without it HasExited and
                                            // other process data can be stale.
                                            if (primaryProcess.HasExited && this.nz)
                                            {
                                                this.bey(1, attemptCount, true);

                                                this.bes(false);
                                                this.ber("\n");
                                                this.ber("Prime95 crashed!");

                                                hasError = true;

                                                break;
                                            }

                                            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.nz)
                                            {
                                                // The file may still be locked while the stress
                                                // process writes it. Up to 10 tries 333 ms apart,
                                                // about 3.3 s, before the last text read is used.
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

                                                // logText keeps its last content when every read
                                                // fails, so an earlier error can still be seen.
                                                if (logText.Contains("FATAL ERROR"))
                                                {
                                                    hasError = true;

                                                    this.bey(1, attemptCount, true);

                                                    this.bes(false);
                                                    this.ber("\n");
                                                    this.bes("CORE#" + (attemptCount + 1) + " CO " + this.mt[attemptCount] + " unstable, CO is reduced.");

                                                    await this.fou();

                                                    break;
                                                }
                                            }

                                            // Zero means "no sample yet". The first reading is
                                            // taken as is; after that each new reading is halved
                                            // into the running value, so recent samples weigh
                                            // most. A real reading of exactly 0 restarts the
                                            // average.
                                            if (minVoltage == 0)
                                            {
                                                minVoltage = this.bbr.cip;
                                            }
                                            else
                                            {
                                                minVoltage = Math.Round((minVoltage + this.bbr.cip) / 2, 3);
                                            }

                                            if (maxVoltage == 0)
                                            {
                                                maxVoltage = this.bbt.cgl[attemptCount];
                                            }
                                            else
                                            {
                                                maxVoltage = Math.Round((maxVoltage + this.bbt.cgl[attemptCount]) / 2, 0);
                                            }
                                            if (minTemperature == 0)
                                            {
                                                minTemperature = this.bbt.cgh[attemptCount];
                                            }
                                            else
                                            {
                                                minTemperature = Math.Round((minTemperature + this.bbt.cgh[attemptCount]) / 2, 1);
                                            }

                                            if (maxTemperature == 0)
                                            {
                                                maxTemperature = this.bbt.cgg[attemptCount];
                                            }
                                            else
                                            {
                                                maxTemperature = Math.Round((maxTemperature + this.bbt.cgg[attemptCount]) / 2, 3);
                                            }

                                            // Stores the gap between the averaged cgg and cip
                                            // readings in thousandths: 1.25 and 1.2 give
                                            // (int)(0.05 * 1000) = 50. Phase 4 takes its start
                                            // values from these.
                                            coreHistoryGrid[countdown, attemptCount] = (int)((maxTemperature - minVoltage) * 1000);

                                            if (loopIndex >= 0)
                                            {
                                                // Progress as a percentage of the full budget. With
                                                // a 180000 ms budget, 90000 ms shows 50.
                                                this.zw.Value = loopIndex * 100 / stepIndex;
                                            }

                                            loopIndex += 250;

                                            await Task.Delay(250);

                                            // Exact equality holds because loopIndex moves in
                                            // steps of 250 and phase is a multiple of 1000.
                                            if (loopIndex == phase)
                                            {
                                                break;
                                            }
                                        }

                                        ((Control)this.abn).Enabled = false;

                                        this.zw.Value = 0;

                                        if (!hasError)
                                        {
                                            this.bey(1, attemptCount, true);

                                            if (this.nz)
                                            {
                                                this.bes(false);
                                                this.ber("VDDCR: " + minVoltage + "    TARGET DLDO VID: " + maxTemperature + "    FREQUENCY: " + maxVoltage + "    TEMPERATURE: " + minTemperature);
                                            }
                                        }
                                        else
                                        {
                                            // After a failure the remaining tests for this core
                                            // are skipped; the value is changed below and the core
                                            // is tested again.
                                            break;
                                        }
                                    }
                                }

                                this.oa++;

                                if (this.nz)
                                {
                                    if (hasError)
                                    {
                                        // A failure raises the value by 2 and marks the core done.
                                        // The next pass is then a confirmation run at the new
                                        // value.
                                        this.mt[attemptCount] += 2;
                                        this.mv[attemptCount] = true;
                                        hasError = false;
                                    }
                                    else
                                    {
                                        // A clean pass on a core already marked done ends the
                                        // search for that core. Its mu takes the largest grid
                                        // value among the enabled tests.
                                        if (this.mv[attemptCount])
                                        {
                                            bool on = false;

                                            for (int channel = 0; channel < 3; channel++)
                                            {
                                                if (this.ChannelEnabled[channel])
                                                {
                                                    if (!on)
                                                    {
                                                        this.mu[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                        on = true;
                                                    }
                                                    else if (coreHistoryGrid[channel, attemptCount] > this.mu[attemptCount])
                                                    {
                                                        this.mu[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                    }
                                                }
                                            }

                                            break;
                                        }
                                        else
                                        {
                                            if (!this.mv[attemptCount])
                                            {
                                                // A clean pass at the floor of -StepMhz ends the
                                                // search the same way as a confirmed value.
                                                if (this.mt[attemptCount] == (this.StepMhz * -1))
                                                {
                                                    bool add = false;

                                                    for (int channel = 0; channel < 3; channel++)
                                                    {
                                                        if (this.ChannelEnabled[channel])
                                                        {
                                                            if (!add)
                                                            {
                                                                this.mu[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                                add = true;
                                                            }
                                                            else if (coreHistoryGrid[channel, attemptCount] > this.mu[attemptCount])
                                                            {
                                                                this.mu[attemptCount] = (int)coreHistoryGrid[channel, attemptCount];
                                                            }
                                                        }
                                                    }

                                                    this.mv[attemptCount] = true;

                                                    break;
                                                }
                                                else
                                                {
                                                    // Otherwise the value steps down by me and the core
                                                    // is tested again. It is clamped at -StepMhz;
                                                    // reaching the clamp marks the core done, so the
                                                    // next pass is the last one.
                                                    this.mt[attemptCount] -= this.me;

                                                    if (this.mt[attemptCount] <= (this.StepMhz * -1))
                                                    {
                                                        this.mt[attemptCount] = (this.StepMhz * -1);
                                                        this.mv[attemptCount] = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }

                            // Phase 2, enabled by mr, runs a second workload on the same core. It
                            // only checks that the process stays alive for the set time.
                            if (this.mr && this.nz)
                            {
                                if (isRunning)
                                {
                                    isRunning = false;
                                }

                                MainForm.SetLoadShare(100d / this.ProcessorCount * 0.75);
                                this.zw.Value = 0;
                                this.mw = 2;
                                // Refreshes timestampTicks to the mask for this core, and it is
                                // applied below after the process starts.
                                this.bes(attemptCount, ref timestampTicks);

                                int maxAttempts = 0;

                                this.ber("\n");
                                this.ber("STEP #" + this.oa + " PHASE: " + this.mw);
                                this.ber("CORE#" + (attemptCount + 1) + " AMD CO: " + this.mt[attemptCount]);
                                this.ber(1, attemptCount, this.LogFolders[0], true);

                                for (int channel = 0; channel < 3; channel++)
                                {
                                    if (this.ChannelEnabled[channel])
                                    {
                                        this.ber(1, attemptCount, this.LogFolders[channel + 1], false);
                                    }
                                }

                                while (this.nz)
                                {
                                    this.zw.Value = 0;
                                    bool cancelled = false;
                                    // The form is minimized for the 18 s start-up wait and
                                    // restored afterwards. The wait still ends early if nz turns
                                    // false.
                                    this.WindowState = FormWindowState.Minimized;
                                    secondaryProcess.Start();
                                    this.bes("Test CB23 started!");

                                    for (int countdown = 0; countdown < 18000 && this.nz; countdown += 1000)
                                    {
                                        await Task.Delay(1000);
                                    }

                                    this.WindowState = FormWindowState.Normal;
                                    secondaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;
                                    await Task.Delay(1000);
                                    this.bey(1, attemptCount, false);
                                    await Task.Delay(1000);

                                    secondaryProcess.PriorityClass = ProcessPriorityClass.High;
                                    // maxAttempts holds the process id here, used to find the
                                    // process in each listing.
                                    maxAttempts = secondaryProcess.Id;

                                    for (int countdown = 1; countdown <= 120 && this.nz; countdown++)
                                    {
                                        cancelled = false;

                                        // Takes up to five listings 200 ms apart, about 1 s. The
                                        // process counts as alive if its id shows up in any one of
                                        // them.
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

                                        // The id missing from all five listings counts as a
                                        // failure: the value rises by 2, and the while loop tests
                                        // again at the new value.
                                        if (!cancelled)
                                        {
                                            this.bey(1, attemptCount, true);
                                            this.bes(false);
                                            this.ber("\n");
                                            this.bes("CORE#" + (attemptCount + 1) + " CO " + this.mt[attemptCount] + " unstable, CO is reduced.");
                                            this.mt[attemptCount] += 2;

                                            break;
                                        }

                                        await Task.Delay(1000);
                                        // Each second of the 120 s run adds 0.83, so the bar
                                        // reaches about 100 at the end.
                                        this.zw.Value = (int)Math.Round(0.83 * countdown, 0);
                                    }

                                    this.zw.Value = 0;

                                    // Here cancelled means the process was still alive through
                                    // every check, so the core passed and phase 2 ends.
                                    if (cancelled)
                                    {
                                        this.bey(1, attemptCount, true);
                                        this.bes(false);

                                        break;
                                    }
                                }

                                this.oa++;
                            }

                            this.ber(false, attemptCount);
                        }
                    }
                }
                catch
                {
                    this.bgx();
                }
            }

            // Phase 3, enabled by ms, tests all flagged cores together with a shared affinity tv.
            if (this.nz && this.mw <= 3 && this.ms)
            {
                try
                {
                    if (!isRunning)
                    {
                        // A fresh run raises every flagged core by 12 (mx) and then lowers them by
                        // 2 per clean round. For example, -30 becomes -18, and after clean rounds
                        // it goes -20, -22 and so on, back toward the value found per core.
                        this.mx = 12;
                        this.mv = new bool[this.uj];

                        for (int core = 0; core < this.uj; core++)
                        {
                            if (this.mf[core])
                            {
                                this.mt[core] += this.mx;
                            }
                        }
                    }

                    this.mw = 3;

                    this.ber(1, 0, this.LogFolders[0], true);

                    for (int channel = 0; channel < 3; channel++)
                    {
                        if (this.ChannelEnabled[channel])
                        {
                            this.ber(1, 0, this.LogFolders[channel + 1], false);
                        }
                    }

                    await Task.Delay(3000);

                    this.bes(8, 8, 1, 0, this.uj, true);

                    while (this.nz)
                    {
                        // Ends once every core is marked done, unless this is the first pass of a
                        // resumed run.
                        if (!this.mv.Contains(false) && !isRunning)
                        {
                            break;
                        }

                        // Each round runs the test twice. Setting attemptCount to -1 on a failure
                        // makes the loop restart at 0 and run both tests again.
                        for (int attemptCount = 0; attemptCount < 2 && this.nz; attemptCount++)
                        {
                            if (attemptCount <= 0)
                            {
                                this.bgw();
                            }

                            this.bes("Test #" + (attemptCount + 1) + " started!");

                            primaryProcess.Start();
                            await Task.Delay(2000);

                            primaryProcess.ProcessorAffinity = this.tv;
                            await Task.Delay(1000);

                            this.bey(5, 0, false);
                            this.ber("Init", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);

                            // 60 one-second polls make one test about a minute long. Each poll
                            // adds 1.6666 to the bar, so it ends at about 100.
                            for (int maxAttempts = 1; maxAttempts <= 60 && this.nz; maxAttempts++)
                            {
                                if (!((Control)this.abn).Enabled)
                                {
                                    ((Control)this.abn).Enabled = true;
                                }

                                await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, 0);

                                await Task.Delay(1000);

                                this.zw.Value = (int)Math.Round(1.6666 * maxAttempts, 0);
                                primaryProcess.Refresh();

                                if (primaryProcess.HasExited && this.nz)
                                {
                                    this.ber("\n");
                                    this.bes("Prime95 crashed!");

                                    this.bey(4, 0, true);
                                    this.bes(false);

                                    // A failure here cannot be traced to one core, so every core
                                    // is raised by 2 and marked done.
                                    for (int core = 0; core < this.uj; core++)
                                    {
                                        this.mt[core] += 2;
                                        this.mv[core] = true;
                                    }

                                    this.zw.Value = 0;
                                    // Setting maxAttempts to 60 ends the poll loop after this
                                    // pass.
                                    maxAttempts = 60;
                                    attemptCount = -1;
                                    this.oa++;
                                }
                                else if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.nz)
                                {
                                    for (int countdown = 0; countdown < 10; countdown++)
                                    {
                                        try
                                        {
                                            if (File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt").Contains("FATAL ERROR"))
                                            {
                                                this.ber("\n");
                                                this.bes("One or more cores are unstable, CO is reduced.");

                                                this.bey(4, 0, true);
                                                this.bes(false);

                                                for (int core = 0; core < this.uj; core++)
                                                {
                                                    this.mt[core] += 2;
                                                    this.mv[core] = true;
                                                }

                                                await this.fou();

                                                this.zw.Value = 0;
                                                maxAttempts = 60;
                                                attemptCount = -1;
                                                this.oa++;
                                            }

                                            // The break also ends the retry loop after a read that
                                            // found no error; only a read that throws is tried
                                            // again.
                                            break;
                                        }
                                        catch
                                        {
                                            await Task.Delay(333);
                                        }
                                    }
                                }

                                this.ber("Test", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);
                            }

                            ((Control)this.abn).Enabled = false;

                            this.bey(4, 0, true);
                            this.bes(false);
                            this.zw.Value = 0;

                            // A round that failed has attemptCount set to -1, so its summary is
                            // not printed.
                            if (this.nz && attemptCount != -1)
                            {
                                this.ber("Print", ref voltageHistory, ref temperatureHistory, ref powerHistory, ref clockHistory, ref coreHistory, ref packageHistory, ref minVoltage);
                            }
                        }

                        if (!isRunning)
                        {
                            for (int core = 0; (core < this.uj && this.nz); core++)
                            {
                                // Flagged cores still open step down by 2. Once mx has reached 0
                                // or less, every core is marked done, which ends the loop on the
                                // next check.
                                if (this.mf[core] && !this.mv[core] && this.mx > 0)
                                {
                                    this.mt[core] -= 2;
                                }
                                else
                                {
                                    this.mv[core] = true;
                                }
                            }

                            this.mx -= 2;

                            if (this.nz)
                            {
                                this.ber(1, 0, this.LogFolders[0], false);

                                for (int channel = 0; channel < 3; channel++)
                                {
                                    if (this.ChannelEnabled[channel])
                                    {
                                        this.ber(1, 0, this.LogFolders[channel + 1], false);
                                    }
                                }

                                await Task.Delay(3000);
                            }

                            this.oa++;
                        }
                        else
                        {
                            // A resumed run does one round only, then hands over to the fresh-run
                            // logic.
                            isRunning = false;
                            break;
                        }
                    }

                    this.bey(4, 0, true);
                    this.bes(false);
                    this.zw.Value = 0;

                    this.oa++;
                    this.ber(false, this.uj - 1);
                }
                catch
                {
                    this.bgx();
                }
            }

            // Phase 4 runs unless mp or mo is set. It adjusts mu per core in steps of 20 while the
            // clock limit is raised.
            if (this.nz && this.mw <= 4 && !this.mp && !this.mo)
            {
                try
                {
                    if (isRunning)
                    {
                        isRunning = false;
                    }
                    else
                    {
                        this.mv = new bool[this.uj];
                        // A fresh run starts phase 4 at core 0. A resumed run keeps currentStep
                        // and the existing done flags.
                        currentStep = 0;
                    }

                    for (int attemptCount = currentStep; attemptCount < this.uj && this.nz; attemptCount++)
                    {
                        if (this.mf[attemptCount])
                        {
                            while (this.nz)
                            {
                                loopIndex = 0;
                                this.mw = 4;
                                this.ber("\n");
                                this.ber("STEP #" + this.oa + " PHASE: " + this.mw);
                                this.ber("CORE#" + (attemptCount + 1) + " HOC CO: " + this.mu[attemptCount]);
                                this.ber(1, attemptCount, this.LogFolders[0], false);
                                await Task.Delay(3000);

                                int maxAttempts = 0;

                                for (int countdown = 0; countdown < 3 && this.nz; countdown++)
                                {
                                    if (this.ChannelEnabled[countdown])
                                    {
                                        this.zw.Value = 0;

                                        minVoltage = 0;
                                        maxVoltage = 0;
                                        minTemperature = 0;
                                        maxTemperature = 0;

                                        this.ber(1, attemptCount, this.LogFolders[countdown + 1], true);
                                        await Task.Delay(3000);

                                        maxAttempts += this.ChannelVoltages[countdown];
                                        phase = 1000 * maxAttempts;

                                        // ug[0] is set by model: Raphael gets 4900, other models
                                        // 4200.
                                        if (this.bdg == CpuModel.Raphael)
                                        {
                                            this.ug[0] = 4900;
                                        }
                                        else
                                        {
                                            this.ug[0] = 4200;
                                        }

                                        this.bes(this.ChannelCommandRates[countdown], this.ChannelTimings[countdown], 1, this.ChannelCodes[countdown], 1, this.ChannelFlags[countdown]);
                                        await Task.Delay(1000);
                                        this.bes("Test #" + (countdown + 1) + " started!");
                                        this.ber("FFT MIN: " + this.ChannelCommandRates[countdown] + "    FFT MAX: " + this.ChannelTimings[countdown] + "    DURATION: " + this.ChannelVoltages[countdown] + "    MODE: " + this.bfl(countdown) + "    SMT: " + this.bfm(countdown));
                                        primaryProcess.Start();
                                        await Task.Delay(2000);

                                        if (this.ChannelFlags[countdown])
                                        {
                                            this.ber(attemptCount, ref timestampTicks);
                                        }
                                        else
                                        {
                                            this.bes(attemptCount, ref timestampTicks);
                                        }

                                        primaryProcess.ProcessorAffinity = (IntPtr)(long)timestampTicks;

                                        await Task.Delay(1000);

                                        primaryProcess.PriorityClass = ProcessPriorityClass.High;

                                        // Averages 20 readings of cil, about vr * 100 ms in all,
                                        // into a value in thousandths. The first reading is taken
                                        // as is and later ones are halved into it.
                                        for (int mode = 0; mode < 20 && this.nz; mode++)
                                        {
                                            if (mode == 0)
                                            {
                                                totalPower = (int)(this.bbr.cil * 1000);
                                            }
                                            else
                                            {
                                                totalPower = (int)((this.bbr.cil * 1000 + totalPower) / 2);
                                            }

                                            await Task.Delay(this.vr * 5);
                                        }

                                        // Caps the averaged value at 1375 before it is applied
                                        // below.
                                        if (totalPower > 1375)
                                        {
                                            totalPower = 1375;
                                        }

                                        this.bey(1, attemptCount, false);
                                        await Task.Delay(1000);

                                        // The limits are applied only after the load has settled
                                        // and the average has been measured.
                                        this.bkl();
                                        this.bfg(this.MaxClockMhz);
                                        this.bes(totalPower);
                                        await this.AdjustCoreFrequencyAsync(totalPower, true, attemptCount);

                                        while (loopIndex <= stepIndex && this.nz)
                                        {
                                            if (!((Control)this.abn).Enabled)
                                            {
                                                ((Control)this.abn).Enabled = true;
                                            }

                                            await this.RunProcessAffinityAsync(primaryProcess, 1, timestampTicks, attemptCount);

                                            primaryProcess.Refresh();

                                            if (primaryProcess.HasExited && this.nz)
                                            {
                                                this.bey(1, attemptCount, true);
                                                // bfi is called on every exit from a phase 4 test,
                                                // whether it failed or passed.
                                                this.bfi();

                                                this.bes(false);
                                                this.ber("\n");
                                                this.bes("Prime95 crashed!");

                                                hasError = true;

                                                break;
                                            }

                                            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt") && this.nz)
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

                                                if (logText.Contains("FATAL ERROR"))
                                                {
                                                    hasError = true;

                                                    this.bey(1, attemptCount, true);
                                                    this.bfi();

                                                    this.bes(false);
                                                    this.ber("\n");
                                                    this.bes("CORE#" + (attemptCount + 1) + " CO " + this.mu[attemptCount] + " unstable, CO is reduced.");

                                                    await this.fou();

                                                    break;
                                                }
                                            }

                                            if (loopIndex >= 0)
                                            {
                                                this.zw.Value = loopIndex * 100 / stepIndex;
                                            }

                                            loopIndex += 250;

                                            if (minVoltage == 0)
                                            {
                                                minVoltage = this.bbr.cip;
                                            }
                                            else
                                            {
                                                minVoltage = Math.Round((minVoltage + this.bbr.cip) / 2, 3);
                                            }

                                            if (maxVoltage == 0)
                                            {
                                                maxVoltage = this.bbt.cgl[attemptCount];
                                            }
                                            else
                                            {
                                                maxVoltage = Math.Round((maxVoltage + this.bbt.cgl[attemptCount]) / 2, 0);
                                            }
                                            if (minTemperature == 0)
                                            {
                                                minTemperature = this.bbt.cgh[attemptCount];
                                            }
                                            else
                                            {
                                                minTemperature = Math.Round((minTemperature + this.bbt.cgh[attemptCount]) / 2, 1);
                                            }

                                            if (maxTemperature == 0)
                                            {
                                                maxTemperature = this.bbt.cgg[attemptCount];
                                            }
                                            else
                                            {
                                                maxTemperature = Math.Round((maxTemperature + this.bbt.cgg[attemptCount]) / 2, 3);
                                            }

                                            await this.AdjustCoreFrequencyAsync(totalPower, false, attemptCount);

                                            if (loopIndex == phase)
                                            {
                                                break;
                                            }
                                        }

                                        ((Control)this.abn).Enabled = false;

                                        this.zw.Value = 0;

                                        if (!hasError)
                                        {
                                            this.bey(1, attemptCount, true);
                                            this.bfi();

                                            this.bes(false);
                                            this.ber("VDDCR: " + minVoltage + "    TARGET DLDO VID: " + maxTemperature + "    FREQUENCY: " + maxVoltage + "    TEMPERATURE: " + minTemperature);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }

                                this.oa++;

                                if (this.nz)
                                {
                                    // A clean pass on a core already marked done ends its search.
                                    if (this.mv[attemptCount] && !hasError)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (hasError)
                                        {
                                            // A failure lowers mu by 20 and marks the core done,
                                            // so the next pass checks the lower value. A clean
                                            // pass on an open core raises mu by 20 and tests
                                            // again.
                                            this.mu[attemptCount] -= 20;
                                            this.mv[attemptCount] = true;
                                            hasError = false;
                                        }
                                        else if (!this.mv[attemptCount])
                                        {
                                            this.mu[attemptCount] += 20;
                                        }
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }

                            this.ber(true, attemptCount);
                        }
                    }
                }
                catch
                {
                    this.bgx();
                }
            }

            if (this.nz && this.mq)
            {
                await this.ber(primaryProcess);
            }

            // The values are written back only when the search was not stopped. Both xc, through
            // bbv, and mm get the final value of each flagged core.
            if (this.nz)
            {
                for (int core = 0; core < this.uj; core++)
                {
                    if (this.mf[core])
                    {
                        this.xc[this.bbv[core]] = this.mt[core];
                        this.mm[core] = this.mt[core];
                    }
                }

                this.fqt(1);
                this.bga();
                this.biq();
                this.bio();
            }

            // bfl runs on every exit, including a stop, after all phases end.
            this.bfl();
        }
    }
}
