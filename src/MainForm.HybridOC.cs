/*
 * Searches for per-core curve offsets by running Prime95 under the configured PPT, EDC, TDC,
 * temperature and frequency limits and raising offsets step by step until cores fail. It first
 * averages the reported VID to choose a step size. It then loops: raise every core not yet
 * settled, run each enabled stress test (channels 3 to 5) while counting 250 ms per tick, and
 * watch Prime95's results.txt for FATAL ERROR or the process exiting. A failure backs off the
 * affected cores, marks them settled in coreCorrections and reruns the test sequence, and the loop
 * ends when every core is settled or RunActive is cleared. If the run is still active, the offsets
 * are then recomputed from the per-test voltage averages, and stock limits are restored after the
 * try block ends normally or through the catch.
 */
using System;
using System.Collections.Generic;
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
        //Phase 5: Hybrid OC using CPU cores
        private async Task HybridOC(bool IsActive)
        {
            SetTestActive(false);
            WriteLog("The search a CO for HYBRID OC has begun...");

			// A results file left from an earlier run would be read as this run's output and could
			// report a FATAL ERROR at once, so it is removed before anything starts.
			if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt"))
            {
				File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt");
            }

            // sampleCount is the total time of all enabled tests in one step, in milliseconds,
            // taken from channels 3 to 5. For example, enabled durations of 60 and 120 give
            // 180000. It bounds the sampling loop and is the divisor for the progress bar.
            int sampleCount = 0;
            // elapsed counts test time across all tests of a step, not per test, and is reset only
            // when a step ends or a failure restarts the sequence.
            int elapsed = 0;
            // adjusted stays false through the first pass of the step loop, so the starting
            // offsets are tested before any are raised.
            bool adjusted = false;
            for (int t = 0; t < 3; t++)
            {
                if (ChannelEnabled[t + 3])
                {
                    sampleCount += ChannelDurations[t + 3];
                }
            }
            sampleCount *= 1000;

            string arguments = "";
            bool isWaiting = false;
            double elapsedSeconds = 0;

            // These per-CCD buffers are passed by reference to every CcdStatistics call and carry
            // its state between ticks and tests.
            double[] powerSamples = new double[ccdCount];
            double[] previousValues = new double[ccdCount];
            double[] frequencySamples = new double[ccdCount];
            int[] errorCounts = new int[ccdCount];
            double[] buffer = new double[ccdCount];
            double[] coreSamples = new double[ccdCount];
            double[,] coreAverages = new double[3, coreCount];
            double[] gains = new double[3];
            int coStep = 0;
            // lastIndex holds the averaged VID in millivolts. It sets coStep and is passed to
            // ApplyVid and TuneCcdFrequenciesAsync for every test.
            int lastIndex = 0;

            // One Process object is created here and started again for the VID probe and for each
            // test.
            Process childProcess = CreatePrime95Process();
            // A fresh run clears coreCorrections so every core gets raised, and it seeds all
            // offsets to 0 or to -StepMhz depending on whether loadedCorrections has a minimum of
            // 0. When IsActive is true, the existing coreCorrections and ccdTargetVids are reused
            // as they stand.
            if (!IsActive)
            {
                coreCorrections = new bool[coreCount];

                if (loadedCorrections.Min() == 0)
                {
                    for (int c = 0; c < coreCount; c++)
                    {
                        ccdTargetVids[c] = 0;
                    }
                }
                else
                {
                    for (int c = 0; c < coreCount; c++)
                    {
                        ccdTargetVids[c] = -StepMhz;
                    }
                }
            }

            WriteLog("Target PPT: " + valPPT.ToString());
            WriteLog("Target EDC: " + valEDC.ToString());
            WriteLog("Target TDC: " + valTDC.ToString());
            WriteLog("Target THM: " + valTemp.ToString());
            WriteLog("Target Fmax: " + valFreqMax.ToString());

            try
            {
                WriteLog("\n");
                WriteLog("Determining the optimal voltages for the test...");
                SetPPT(valPPT);
                SetEDC(valEDC);
                SetTDC(valTDC);
                SetTemp(valTemp);
                SetFreqRed(1);
                SetFreqMax(valFreqMax);

                WriteStressConfig(8, 8, 1, 0, coreCount, IsLogging);

                await Task.Delay(1000);

                // Prime95 must be running before its affinity can be set, so the affinity is
                // assigned only after the start and a two-second wait.
                childProcess.Start();

                await Task.Delay(2000);
                childProcess.ProcessorAffinity = stressAffinity;

                await Task.Delay(1000);
                SetCoreState(4, 0, false);

                await Task.Delay(1000);

                int iteration;
                // The VID is sampled up to 20 times, SampleIntervalMs × 5 apart, stopping early if
                // RunActive is cleared. The first reading is taken as it is, and each later one is
                // averaged with the running value, so the newest counts half. For example, 1.100 V
                // then 1.120 V give 1100 and then 1110 mV, truncated to int.
                for (iteration = 0; iteration < 20 && RunActive; iteration++)
                {
                    if (iteration == 0)
                    {
                        lastIndex = (int)(voltageSource.Vid * 1000);
                    }
                    else
                    {
                        lastIndex = (int)(((voltageSource.Vid * 1000) + lastIndex) / 2.0);
                    }
                    await Task.Delay(SampleIntervalMs * 5);
                }

                SetCoreState(4, 0, true);
                SetTestActive(false);

                WriteLog("VID: " + lastIndex + "mV");
                // coStep is the offset increment per step and grows with the measured VID. On
                // Raphael, 1080 mV gives 5, 1125 mV gives 10 and 1160 mV gives 15. On other models
                // the split is at 1200 mV, giving 10 or 15.
                switch (DetectedCpu)
                {
                    case CpuModel.Raphael:
                        if (lastIndex < 1100)
                        {
                            coStep = 5;
                        }
                        else if (lastIndex >= 1100 && lastIndex <= 1150)
                        {
                            coStep = 10;
                        }
                        else
                        {
                            coStep = 15;
                        }
                        break;
                    default:
                        if (lastIndex < 1200)
                        {
                            coStep = 10;
                        }
                        else
                        {
                            coStep = 15;
                        }
                        break;
                }

                while (RunActive)
                {
                    // Only cores not yet marked in coreCorrections are raised. The first pass, and
                    // a pass flagged by isWaiting, skip the raise and only clear the flags.
                    if (!isWaiting && adjusted)
                    {
                        for (int select = 0; select < coreCount; select++)
                        {
                            if (!coreCorrections[select])
                            {
                                ccdTargetVids[select] += coStep;
                            }
                        }
                    }
                    else
                    {
                        if (isWaiting)
                        {
                            isWaiting = false;
                        }
                        if (!adjusted)
                        {
                            adjusted = true;
                        }
                    }

                    WriteLog("\n");
                    WriteLog("STEP #" + stepNumber.ToString());
                    // The last core of the first CCD, and on two-CCD parts the last core overall,
                    // stand for each CCD in the log.
                    if (ccdCount == 2)
                    {
                        WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1] + "\tCCD#2 CO: " + ccdTargetVids[coreCount - 1]);
                    }
                    else
                    {
                        WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1]);
                    }
                    // Set_and_verify is called with LogFolders[0] at the start of each step,
                    // before any test runs.
                    Set_and_verify(2, 0, LogFolders[0], false);

                    await Task.Delay(3000);

                    // The averages are reallocated at the start of each step, so the final offsets
                    // come only from the last step's samples. Rows are indexed by attempt, so only
                    // rows 0 to 2 are ever filled.
                    coreAverages = new double[6, coreCount];
                    gains = new double[6];
                    iteration = 0;
                    for (int attempt = 0; attempt < 3 && RunActive; attempt++)
                    {
                        // Disabled channels are skipped before iteration grows, so they add
                        // nothing to the test end points.
                        if (!ChannelEnabled[attempt + 3])
                        {
                            continue;
                        }

                        WriteStressConfig(ChannelFftMin[attempt + 3], ChannelFftMax[attempt + 3], 1, ChannelModes[attempt + 3], coreCount, true);

                        await Task.Delay(1000);

                        SetStatus("Test #" + (attempt + 1) + " started!");
                        WriteLog("FFT MIN: " + ChannelFftMin[attempt + 3] + "    FFT MAX: " + ChannelFftMax[attempt + 3] + "    DURATION: " + ChannelDurations[attempt + 3] + "    MODE: " + GetTypeLabel(attempt + 3));
                        // iteration is reused here as the running sum of enabled test durations.
                        // Because elapsed keeps counting across tests, exitCode is the elapsed
                        // value at which the current test ends. With durations 60 and 120, test 1
                        // stops at 60000 and test 2 at 180000.
                        iteration += ChannelDurations[attempt + 3];
                        int exitCode = 1000 * iteration;

                        // CcdStatistics runs in Test mode before the process starts and again on
                        // every tick, and in Print mode once after each passing test.
                        CcdStatistics("Test", ref powerSamples, ref previousValues, ref frequencySamples, ref errorCounts, ref buffer, ref coreSamples, ref elapsedSeconds);
                        ResetCoreOffsets();

                        SetAllCoresFrequency(MaxClockMhz);

                        // Each test starts from the averaged VID measured by the probe.
                        ApplyVid(millivolts: (double)lastIndex);

                        // The CCD frequencies start at 4500 on Raphael or 3700 otherwise, before
                        // TuneCcdFrequenciesAsync adjusts them from lastIndex.
                        for (int w = 0; w < ccdCount; w++)
                        {
                            if (DetectedCpu == CpuModel.Raphael)
                            {
                                ccdFrequencies[w] = 4500;
                            }
                            else
                            {
                                ccdFrequencies[w] = 3700;
                            }
                        }

                        childProcess.Start();

                        await Task.Delay(2000);
                        childProcess.ProcessorAffinity = stressAffinity;

                        await Task.Delay(1000);
                        SetCoreState(4, 0, false);

                        await Task.Delay(1000);
                        await TuneCcdFrequenciesAsync(lastIndex, true);

                        // Each tick adds 250 to elapsed. The loop ends when elapsed equals
                        // exitCode or passes sampleCount, on a failure or crash, or when RunActive
                        // is cleared.
                        while (elapsed <= sampleCount && RunActive)
                        {
                            // The pause button is enabled only while a test is sampling and is
                            // disabled again after each test ends.
                            if (!((Control)pauseButton).Enabled)
                            {
                                ((Control)pauseButton).Enabled = true;
                            }

                            await RunProcessAffinityAsync(childProcess, 2, 0UL, 0);

                            // Refresh discards cached process information before the checks that
                            // follow.
                            childProcess.Refresh();

                            if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt") && RunActive)
                            {
                                // Prime95 may hold the file while writing it, so the read is tried
                                // up to four times, 333 ms apart. If every try fails, arguments
                                // keeps the text from the last successful read, which is empty at
                                // first.
                                for (int pollCount = 0; pollCount < 4; pollCount++)
                                {
                                    int exc = 0;
                                    try
                                    {
                                        arguments = File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt");
                                        break;
                                    }
                                    catch
                                    {
                                        exc = 1;
                                    }
                                    if (exc == 1)
                                    {
                                        await Task.Delay(333);
                                    }
                                }
                                // A logical processor whose CoreFrequencies value is below 50 is
                                // taken as a stopped worker. With IsLogging set, u / 2 folds two
                                // logical processors into one core index, so processors 6 and 7
                                // both give core 3; otherwise u is used directly. The list stable
                                // gathers these failing core indices without duplicates.
                                if (arguments.Contains("FATAL ERROR"))
                                {
                                    List<int> stable = new List<int>();
                                    for (int u = 0; u < ProcessorCount; u++)
                                    {
                                        if (CoreFrequencies[u] < 50.0)
                                        {
                                            if (IsLogging)
                                            {
                                                if (!stable.Contains(u / 2))
                                                {
                                                    stable.Add(u / 2);
                                                }
                                            }
                                            else
                                            {
                                                if (!stable.Contains(u))
                                                {
                                                    stable.Add(u);
                                                }
                                            }
                                        }
                                    }
                                    // If FATAL ERROR is present but no processor is below 50,
                                    // nothing changes, and the same file is read again on the next
                                    // tick.
                                    if (stable.Count > 0)
                                    {
                                        SetCoreState(4, 0, true);
                                        SetTestActive(false);

                                        progressBar.Value = 0;
                                        elapsed = 0;
                                        // isWaiting makes the loop below break out of sampling.
                                        // attempt set to -1 becomes 0 after the for loop's
                                        // increment, so the whole test sequence reruns with the
                                        // reduced offsets without a new raise.
                                        isWaiting = true;
                                        attempt = -1;
                                        iteration = 0;

                                        // Cores below ccd0CoreCount are on the first CCD and the rest are
                                        // on the second. A failure confined to one CCD backs off
                                        // only that CCD. A failure that spans both backs off every
                                        // core. Each backed-off core is marked settled so later
                                        // steps no longer raise it.
                                        if (stable.Min() < ccd0CoreCount && stable.Max() < ccd0CoreCount)
                                        {
                                            for (int b = 0; b < ccd0CoreCount; b++)
                                            {
                                                // Cores already marked are reduced again if they
                                                // fail again, so an offset can drop by more than one
                                                // coStep.
                                                ccdTargetVids[b] = ccdTargetVids[b] - coStep;
                                                coreCorrections[b] = true;
                                            }
                                        }
                                        else if (stable.Min() < ccd0CoreCount && stable.Max() >= ccd0CoreCount)
                                        {
                                            for (int b = 0; b < coreCount; b++)
                                            {
                                                ccdTargetVids[b] = ccdTargetVids[b] - coStep;
                                                coreCorrections[b] = true;
                                            }
                                        }
                                        else if (stable.Min() >= ccd0CoreCount && stable.Max() >= ccd0CoreCount)
                                        {
                                            for (int b = ccd0CoreCount; b < coreCount; b++)
                                            {
                                                ccdTargetVids[b] = ccdTargetVids[b] - coStep;
                                                coreCorrections[b] = true;
                                            }
                                        }

                                        WriteLog("\n");
                                        for (int c = 0; c < coreCount; c++)
                                        {
                                            if (stable.Contains(c))
                                            {
                                                // The status shows each failing core's offset after
                                                // the reduction.
                                                SetStatus("CORE#" + (c + 1) + " CO " + ccdTargetVids[c] + " unstable, CO is reduced.");
                                            }
                                        }
                                        WriteLog("\n");

                                        stepNumber = stepNumber + 1;
                                        WriteLog("STEP #" + stepNumber.ToString());
                                        if (ccdCount == 2)
                                        {
                                            WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1] + "\tCCD#2 CO: " + ccdTargetVids[coreCount - 1]);
                                        }
                                        else
                                        {
                                            WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1]);
                                        }
                                    }
                                }
                                else if (childProcess.HasExited && RunActive)
                                {
                                    WriteLog("\n");
                                    SetStatus("Prime95 crashed!");
                                    WriteLog("\n");

                                    for (int b = 0; b < coreCount; b++)
                                    {
                                        ccdTargetVids[b] = ccdTargetVids[b] - coStep;
                                        coreCorrections[b] = true;
                                    }

                                    stepNumber = stepNumber + 1;
                                    WriteLog("STEP #" + stepNumber.ToString());
                                    if (ccdCount == 2)
                                    {
                                        WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1] + "\tCCD#2 CO: " + ccdTargetVids[coreCount - 1]);
                                    }
                                    else
                                    {
                                        WriteLog("CCD#1 CO: " + ccdTargetVids[ccd0CoreCount - 1]);
                                    }
                                    break;
                                }
                            }

                            if (isWaiting)
                            {
                                break;
                            }

                            CcdStatistics("Test", ref powerSamples, ref previousValues, ref frequencySamples, ref errorCounts, ref buffer, ref coreSamples, ref elapsedSeconds);
                            for (int y = 0; y < coreCount; y++)
                            {
                                // For each core and test, the telemetry VID is blended with the
                                // running value and rounded to three decimals, so 1.2 followed by
                                // 1.21 gives 1.205. Zero means no sample yet. Values gathered
                                // before a failure restart within the same step are kept and
                                // blended further.
                                if (coreAverages[attempt, y] == 0)
                                {
                                    coreAverages[attempt, y] = telemetry.CoreVids[y];
                                }
                                else
                                {
                                    coreAverages[attempt, y] = Math.Round((coreAverages[attempt, y] + telemetry.CoreVids[y]) / 2, 3);
                                }
                            }

                            // gains[attempt] keeps the same running average of
                            // voltageSource.TargetVoltage, which the final calculation subtracts
                            // from the core averages.
                            if (gains[attempt] == 0)
                            {
                                gains[attempt] = voltageSource.TargetVoltage;
                            }
                            else
                            {
                                gains[attempt] = Math.Round((gains[attempt] + voltageSource.TargetVoltage) / 2, 3);
                            }

                            if (elapsed >= 0)
                            {
                                // Shows an integer percentage of the whole step, so elapsed 45000
                                // of sampleCount 180000 shows 25.
                                progressBar.Value = elapsed * 100 / sampleCount;
                            }
                            elapsed = elapsed + 250;

                            await TuneCcdFrequenciesAsync(lastIndex, false);

                            // Exact equality works because exitCode is a multiple of 1000 and
                            // elapsed grows by 250 from 0.
                            if (elapsed == exitCode)
                            {
                                break;
                            }
                        }

                        ((Control)pauseButton).Enabled = false;

                        // The failure path has already called SetCoreState, so it runs here only
                        // after a passing test or a crash.
                        if (!isWaiting)
                        {
                            SetCoreState(4, 0, true);
                        }
                        SetTestActive(false);

                        // The file is deleted with the same four-try retry, so the next test or
                        // the rerun does not read this test's FATAL ERROR again.
                        if (File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt"))
                        {
                            for (int pollCount = 0; pollCount < 4; pollCount++)
                            {
                                int exc = 0;
                                try
                                {
                                    File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Prime95\results.txt");
                                    break;
                                }
                                catch
                                {
                                    exc = 1;
                                }
                                if (exc == 1)
                                {
                                    await Task.Delay(333);
                                }
                            }
                        }

                        RestoreDefaults();

                        // After a failure restart, isWaiting is cleared here and nothing is
                        // printed. Otherwise the Print statistics are written and Set_and_verify
                        // is called with LogFolders[attempt + 1] for this test.
                        if (isWaiting)
                        {
                            isWaiting = false;
                        }
                        else
                        {
                            CcdStatistics("Print", ref powerSamples, ref previousValues, ref frequencySamples, ref errorCounts, ref buffer, ref coreSamples, ref elapsedSeconds);
                            Set_and_verify(2, 0, LogFolders[attempt + 1], true);
                        }
                    }

                    progressBar.Value = 0;
                    elapsed = 0;

                    stepNumber = stepNumber + 1;
                    // The search ends once every core is marked in coreCorrections, that is, once
                    // each has been backed off at least once.
                    if (!coreCorrections.Contains(false))
                    {
                        break;
                    }
                }

                // The final offset per core is the mean over enabled tests of (averaged
                // temperature − averaged TargetVoltage) × 1000. Each term is truncated to int before the
                // sum is divided. This overwrites the stepped corrections.
                if (RunActive)
                {
                    ccdTargetVids = new int[coreCount];
                    // tN counts the enabled tests and is the divisor below.
                    int tN = 0;

                    for (int brr = 3; brr < 6; brr++)
                    {
                        if (ChannelEnabled[brr])
                            tN += 1;
                    }

                    for (int c = 0; c < coreCount; c++)
                    {
                        for (int b = 0; b < 3; b++)
                        {
                            if (ChannelEnabled[b + 3])
                            {
                                // For one core with two enabled tests, (1.5 − 1.25) × 1000 gives
                                // 250 and (1.375 − 1.25) × 1000 gives 125. Their sum of 375
                                // divided by tN = 2 gives 187 by integer division.
                                ccdTargetVids[c] += (int)((coreAverages[b, c] - gains[b]) * 1000);
                            }
                        }
                    }

                    for (int c = 0; c < coreCount; c++)
                    {
                        ccdTargetVids[c] /= tN;
                    }

                    WriteLog("\n");
                    WriteLog("Found CO values");
                    WriteLog("CORE   |   CO");
                    for (int c = 0; c < coreCount;c++)
                    {
                        string core;
                        // Core numbers below 10 are zero-padded, so index 0 prints as C01 and
                        // index 9 as C10.
                        if (c < 9)
                        {
                            core = "C0" + (c + 1);
                        }
                        else
                        {
                            core = "C" + (c + 1);
                        }
                        WriteLog(core + "\t" + ccdTargetVids[c]);
                    }
                    WriteLog("\n");
                }
            }
            catch
            {
                // Any exception inside the search lands here. The message is logged only if the
                // run had not already been stopped, and RunActive is then cleared.
                if (RunActive)
                {
                    WriteLog("An exception arose in phase 5!");
                }
                RunActive = false;
                SetCoreState(4, 0, true);
                SetTestActive(false);

                ((Control)pauseButton).Enabled = false;
                progressBar.Value = 0;
                RestoreControls();
            }
            // This runs after both normal completion and the catch block, since the catch does not
            // rethrow.
            RestoreStockLimits();
        }
    }
}
