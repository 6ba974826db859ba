/*
 * Searches for per-core and per-CCD frequency settings by raising clocks in 25 MHz steps while a
 * single-threaded Cinebench run loads the cores and telemetry VIDs are compared with voltage
 * targets. FindMaxFrequencyAsync and RankCoresAsync both start the benchmark, wait out a warmup,
 * derive a baseline voltage, pin the benchmark to one core at a time and step that core up until
 * its VID deviation reaches a threshold, then store the results in coreFrequencyLimits.
 * TuneCcdFrequenciesAsync and AdjustCoreFrequencyAsync keep a CCD or a single core inside a band
 * from target minus tolerance to target plus a third of the tolerance, either until reached or for
 * a fixed number of passes. Every loop polls RunActive, so clearing it stops the work, and all of
 * them use ccdFrequencies as the running frequency they write back.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Measures a frequency limit for each core under single-threaded load, writes the limits
        /// to coreFrequencyLimits and picks the four highest cores as ChannelTargets. Any exception
        /// is caught, the test is stopped, defaults are restored and the exception is logged.
        /// </summary>
        private async Task FindMaxFrequencyAsync(bool extendedRun)
        {
            try
            {
                WriteLog("\n");
                SetStatus("The process of finding the maximum single-threaded frequency has begun!");
                // The form is minimized for the warmup and restored afterwards, whether the warmup
                // finished or RunActive was cleared.
                WindowState = FormWindowState.Minimized;
                // The process handle is kept so its affinity can later be narrowed to one core at
                // a time.
                Process benchProcess = StartCinebench("g_threadCount=1 g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
                // Warmup lasts 15 or 20 seconds. It ends early if RunActive is cleared.
                if (shortWarmup)
                {
                    for (int i = 0; i < 15; i += 1)
                    {
                        if (RunActive)
                            await Task.Delay(1000);
                        else
                            break;
                    }
                }
                else
                {
                    for (int i = 0; i < 20; i += 1)
                    {
                        if (RunActive)
                            await Task.Delay(1000);
                        else
                            break;
                    }
                }
                WindowState = FormWindowState.Normal;
                ulong affinityMask = 0;
                int[] frequencyResults = new int[coreCount];
                double baseline = 0;
                // Cell [2, 0] is parsed as a whole number; a null or non-numeric value throws and
                // ends in the catch block.
                baseline = long.Parse(profileGrid[2, 0].Value.ToString());
                int startFrequency, threshold;
                // startFrequency seeds each core's search and threshold is the millivolt deviation
                // at which that search stops.
                FindingOptimalFrequencyValues((int)baseline, out startFrequency, out threshold);
                if (RunActive)
                {
                    // All cores start from MaxClockMhz with offsets cleared and the baseline VID
                    // applied, so each search begins from the same state.
                    ResetCoreOffsets();
                    SetAllCoresFrequency(MaxClockMhz);
                    ApplyVid(baseline);
                    if (extendedRun && RunActive)
                    {
                        // With extendedRun, SetCoreState(4, 0, false) is issued before the search
                        // and the matching true call after it.
                        SetCoreState(4, 0, false);
                        await Task.Delay(1000);
                    }
                    SetStatus("Determining the optimal frequencies for each of the cores...");
                    for (int i = 0; i < coreCount && RunActive; i += 1)
                    {
                        // Later cores are reset to MaxClockMhz so the previous core's raised
                        // setting doesn't carry into this search.
                        if (i != 0)
                            SetAllCoresFrequency(MaxClockMhz);
                        // ccdFrequencies[0] serves as the running frequency of the core under
                        // test, so its CCD-level value is overwritten.
                        ccdFrequencies[0] = startFrequency;
                        BuildAffinityMask(i, ref affinityMask);
                        // Pinning the single benchmark thread to core i makes that core the loaded
                        // one; the 1 s wait lets the thread move before sampling.
                        benchProcess.ProcessorAffinity = (IntPtr)(long)affinityMask;
                        await Task.Delay(1000);
                        double[] coreDeviations = new double[coreCount];
                        while (true)
                        {
                            for (int j = 0; j < coreCount; j += 1)
                            {
                                // Deviation per core in millivolts: VID minus that core's target
                                // minus the supply target. For example VID 1.250 V, target 40 and
                                // TargetVoltage 1.200 V give 1250 - 40 - 1200 = 10.
                                coreDeviations[j] = telemetry.CoreVids[j] * 1000 - coreVoltageTargets[j] - voltageSource.TargetVoltage * 1000;
                            }
                            // Deviations were sampled before this step, so the value recorded on
                            // exit is 25 MHz above the frequency running when the crossing sample
                            // was taken; the first sample is taken with the core still at
                            // MaxClockMhz.
                            ccdFrequencies[0] += 25;
                            SetCoreFrequency(coreCcdIndex[coreMap[i]], coreCcx[coreMap[i]], coreSlotIndex[coreMap[i]], ccdFrequencies[0]);
                            await Task.Delay(SampleIntervalMs * 3);
                            // The search goes on only while the highest deviation over all cores,
                            // not just core i, is at or below -threshold. With threshold 30, a
                            // maximum of -35 continues and -20 stops. Clearing RunActive also
                            // stops it and records the current frequency.
                            if (coreDeviations.Max() <= -threshold && RunActive) continue;
                            frequencyResults[i] = ccdFrequencies[0];
                            // Integer division: with 12 cores 100 / 12 = 8, so the bar ends at 96
                            // rather than 100.
                            progressBar.Value = (100 / coreCount * (i + 1));
                            // Produces lines such as "C01    LIMIT: 5150MHz"; the zero pads core
                            // numbers below 10.
                            WriteLog(String.Concat(((i + 1) < 10) ? "C0" : "C", i + 1, "    LIMIT: ", frequencyResults[i], "MHz"));
                            break;
                        }
                    }
                    // Of the first two cores in cppcRanking, the one with the lower limit is
                    // raised by 25 MHz, so 5200 and 5150 become 5200 and 5175. Equal limits are
                    // left unchanged.
                    if (frequencyResults[cppcRanking[0]] > frequencyResults[cppcRanking[1]])
                    {
                        frequencyResults[cppcRanking[1]] += 25;
                    }
                    else if (frequencyResults[cppcRanking[1]] > frequencyResults[cppcRanking[0]])
                    {
                        frequencyResults[cppcRanking[0]] += 25;
                    }
                    WriteLog("The process of determining the optimal frequencies is complete!");
                    if (extendedRun)
                        SetCoreState(4, 0, true);
                    // These run on every path out of the search, including a cancelled one, so the
                    // hardware is returned to defaults before anything is stored.
                    SetTestActive(false);
                    RestoreDefaults();
                    progressBar.Value = 0;
                    if (RunActive)
                    {
                        // Results are committed only after the benchmark has been shut down by
                        // RestoreDefaults.
                        for (int i = 0; i < coreCount; i += 1)
                            coreFrequencyLimits[i] = frequencyResults[i];

                        // Sorting the copied limits with coreOrder as the item array orders core
                        // indices by ascending limit, and reversing makes it descending. For
                        // example limits {5100, 5250, 5175} give coreOrder {1, 2, 0}. The order of
                        // tied cores is not defined.
                        int[] coreOrder = Enumerable.ToArray(Enumerable.Range(0, coreCount));
                        int[] sortedLimits = new int[coreCount];
                        Array.Copy(coreFrequencyLimits, sortedLimits, coreCount);
                        Array.Sort(sortedLimits, coreOrder);
                        Array.Reverse(coreOrder);
                        // Exactly four entries are copied, so coreCount must be at least four;
                        // with fewer, the index throws inside the try and control goes to the
                        // catch.
                        for (int i = 0; i < 4; i++)
                            ChannelTargets[i] = coreOrder[i];

                        SetStatus("Filling in the tables by the obtained results...");
                        WriteLog("\n");
                    }
                    benchProcess = null;
                    frequencyResults = null;
                }
            }
            catch (Exception ex)
            {
                // The catch repeats the shutdown so an exception part-way through the search still
                // ends the test and restores defaults.
                SetTestActive(false);
                RestoreDefaults();
                WriteLog("ProfileCreationMaxFreq");
                WriteLog(ex.ToString());
            }
        }
        /// <summary>
        /// Works like FindMaxFrequencyAsync, but the baseline VID is averaged from live readings,
        /// each core's stop is judged on that core's VID alone, the warmup is always 20 s, and no
        /// ChannelTargets are chosen.
        /// </summary>
        private async Task RankCoresAsync(bool extendedRun)
        {
            try
            {
                WriteLog("\n");
                SetStatus("The process of forming a core rating has begun!");
                WindowState = FormWindowState.Minimized;
                Process benchProcess = StartCinebench("g_threadCount=1 g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
                for (int i = 0; i < 20; i += 1)
                {
                    if (RunActive)
                        await Task.Delay(1000);
                    else
                        break;
                }
                WindowState = FormWindowState.Normal;
                // Unlike FindMaxFrequencyAsync, the extendedRun SetCoreState call happens before
                // the baseline sampling, so the baseline is measured in that state.
                if (extendedRun && RunActive)
                {
                    SetCoreState(4, 0, false);
                    await Task.Delay(1000);
                }
                ulong affinityMask = 0;
                int[] rankedFrequencies = new int[coreCount];
                double baseline = 0;
                // Each reading is averaged with the running value, so the newest weighs half and
                // older ones decay. Readings 1.200, 1.220 and 1.230 give 1.210, then 1.220. Fifty
                // samples are taken, five sample intervals apart.
                for (int i = 0; i < 50 && RunActive; i += 1)
                {
                    if (i == 0)
                        baseline = voltageSource.Vid;
                    else
                        baseline = Math.Round((baseline + voltageSource.Vid) / 2.000, 3);
                    await Task.Delay(SampleIntervalMs * 5);
                }
                // Volts become whole millivolts by truncation, not rounding; the variable stays a
                // double.
                baseline = (int)(baseline * 1000);
                int startFrequency, threshold;
                FindingOptimalFrequencyValues((int)baseline, out startFrequency, out threshold);
                if (RunActive)
                {
                    ResetCoreOffsets();
                    SetAllCoresFrequency(MaxClockMhz);
                    ApplyVid(baseline);
                    for (int i = 0; i < coreCount && RunActive; i++)
                    {
                        if (i != 0)
                            SetAllCoresFrequency(MaxClockMhz);
                        ccdFrequencies[0] = startFrequency;
                        BuildAffinityMask(i, ref affinityMask);
                        benchProcess.ProcessorAffinity = (IntPtr)(long)affinityMask;
                        await Task.Delay(1000);
                        // This loops while core i's own deviation (VID minus its target minus
                        // supply target, in mV) is below -threshold. The check comes before the
                        // first step, so a core already past it records startFrequency without any
                        // step being applied.
                        while ((telemetry.CoreVids[i] * 1000 - coreVoltageTargets[i] + threshold) < (voltageSource.TargetVoltage * 1000) && RunActive)
                        {
                            ccdFrequencies[0] += 25;
                            SetCoreFrequency(coreCcdIndex[coreMap[i]], coreCcx[coreMap[i]], coreSlotIndex[coreMap[i]], ccdFrequencies[0]);
                            await Task.Delay(SampleIntervalMs * 3);
                        }
                        // An overshoot is a deviation at or above threshold / 3 - threshold, which
                        // is -20 mV for threshold 30 with integer division. The step back changes
                        // only the recorded value and is not applied to the core.
                        if ((telemetry.CoreVids[i] * 1000 - coreVoltageTargets[i] + threshold) >= (voltageSource.TargetVoltage * 1000 + (threshold / 3)))
                            ccdFrequencies[0] -= 25;
                        rankedFrequencies[i] = ccdFrequencies[0];
                        progressBar.Value = (100 / coreCount * (i + 1));
                    }
                    if (extendedRun)
                        SetCoreState(4, 0, true);
                    SetTestActive(false);
                    RestoreDefaults();
                    progressBar.Value = 0;
                    if (RunActive)
                    {
                        for (int i = 0; i < coreCount; i++)
                            coreFrequencyLimits[i] = rankedFrequencies[i];

                        SetStatus("The core ranking process is complete...");
                        WriteLog("\n");
                    }
                    benchProcess = null;
                    rankedFrequencies = null;
                }
            }
            catch (Exception ex)
            {
                SetTestActive(false);
                RestoreDefaults();
                WriteLog("GetRawMaxFreq");
                WriteLog(ex.ToString());
            }
        }
        /// <summary>
        /// Steers each CCD's VID deviation from TargetVoltage into the band from target - tolerance
        /// to target + tolerance / 3 in 25 MHz steps. With untilReached it loops until no CCD is
        /// below the band; otherwise a fixed number of passes moves each CCD by at most one step
        /// per pass. Targets come from ccdTargetVids at the last core of each CCD: index
        /// ccd0CoreCount - 1 for CCD0 and coreCount - 1 for CCD1.
        /// </summary>
        private async Task TuneCcdFrequenciesAsync(int startIndex, bool untilReached)
        {
            int tolerance = GetTolerance(startIndex);
            double[] ccdVids = new double[ccdCount];
            if (untilReached)
            {
                if (ccdCount == 2)
                {
                    ComputeCcdDeviations(telemetry.CoreVids, ref ccdVids);
                    // Band example: target 50 and tolerance 15 give 35 to 55, since 15 / 3 = 5.
                    // The loop exits only when both CCDs are at or above their lower bound; a CCD
                    // already in the band is not moved while the other catches up.
                    while ((((ccdVids[0] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[ccd0CoreCount - 1] - tolerance) || ((ccdVids[1] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[coreCount - 1] - tolerance)) && RunActive)
                    {
                        if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[ccd0CoreCount - 1] - tolerance))
                        {
                            ccdFrequencies[0] += 25;
                            ApplyCcdFrequency(0);
                        }
                        else if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[ccd0CoreCount - 1] + (tolerance / 3)))
                        {
                            ccdFrequencies[0] -= 25;
                            ApplyCcdFrequency(0);
                        }
                        if (((ccdVids[1] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[coreCount - 1] - tolerance))
                        {
                            ccdFrequencies[1] += 25;
                            ApplyCcdFrequency(1);
                        }
                        else if (((ccdVids[1] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[coreCount - 1] + (tolerance / 3)))
                        {
                            ccdFrequencies[1] -= 25;
                            ApplyCcdFrequency(1);
                        }
                        await Task.Delay(SampleIntervalMs * 3);
                        ComputeCcdDeviations(telemetry.CoreVids, ref ccdVids);
                    }
                    // A CCD that ended above the band is taken back one step. One still below it
                    // is left as is, which happens only if RunActive was cleared.
                    if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[ccd0CoreCount - 1] + (tolerance / 3)) && RunActive)
                    {
                        ccdFrequencies[0] -= 25;
                        ApplyCcdFrequency(0);
                    }
                    if (((ccdVids[1] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[coreCount - 1] + (tolerance / 3)) && RunActive)
                    {
                        ccdFrequencies[1] -= 25;
                        ApplyCcdFrequency(1);
                    }
                }
                else
                {
                    // With one CCD every core gets the same frequency and the highest core VID
                    // decides. The do-while raises by at least one step even if the band was
                    // already reached.
                    do
                    {
                        ccdFrequencies[0] += 25;
                        SetAllCoresFrequency(ccdFrequencies[0]);
                        await Task.Delay(SampleIntervalMs * 3);
                    }
                    while (((Enumerable.Max(telemetry.CoreVids) - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[ccd0CoreCount - 1] - tolerance) && RunActive);
                    if (((Enumerable.Max(telemetry.CoreVids) - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[ccd0CoreCount - 1] + (tolerance / 3)) && RunActive)
                    {
                        ccdFrequencies[0] -= 25;
                        SetAllCoresFrequency(ccdFrequencies[0]);
                    }
                }
            }
            else
            {
                // Integer division sets the iteration count. With SampleIntervalMs 25 it is 250 / 25 /
                // 3 = 3 iterations. With SampleIntervalMs above 83 it is 0 and nothing is adjusted.
                for (int iteration = 0; iteration < (250 / SampleIntervalMs / 3) && RunActive; iteration++)
                {
                    // Deviations are read again on each pass, so every pass moves a CCD at most 25
                    // MHz toward the band based on the latest sample.
                    ComputeCcdDeviations(telemetry.CoreVids, ref ccdVids);
                    if (ccdCount == 2)
                    {
                        if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[ccd0CoreCount - 1] - tolerance))
                        {
                            ccdFrequencies[0] += 25;
                            ApplyCcdFrequency(0);
                        }
                        else if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[ccd0CoreCount - 1] + (tolerance / 3)))
                        {
                            ccdFrequencies[0] -= 25;
                            ApplyCcdFrequency(0);
                        }
                        if (((ccdVids[1] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[coreCount - 1] - tolerance))
                        {
                            ccdFrequencies[1] += 25;
                            ApplyCcdFrequency(1);
                        }
                        else if (((ccdVids[1] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[coreCount - 1] + (tolerance / 3)))
                        {
                            ccdFrequencies[1] -= 25;
                            ApplyCcdFrequency(1);
                        }
                    }
                    else
                    {
                        // This single-CCD path uses ccdVids[0] from ComputeCcdDeviations, while
                        // the untilReached path uses the highest core VID.
                        if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) < (ccdTargetVids[ccd0CoreCount - 1] - tolerance))
                        {
                            ccdFrequencies[0] += 25;
                            SetAllCoresFrequency(ccdFrequencies[0]);
                        }
                        else if (((ccdVids[0] - voltageSource.TargetVoltage) * 1000) > (ccdTargetVids[ccd0CoreCount - 1] + (tolerance / 3)))
                        {
                            ccdFrequencies[0] -= 25;
                            SetAllCoresFrequency(ccdFrequencies[0]);
                        }
                    }
                    await Task.Delay(SampleIntervalMs * 3);
                }
            }
        }
        /// <summary>
        /// Single-core form of the same band control: the core's VID in mV minus
        /// adjustVidOffsets[coreIndex] is kept between TargetVoltage * 1000 - tolerance and +
        /// tolerance / 3. ccdFrequencies[0] is taken as the core's current frequency, so callers
        /// must set it first. coreIndex indexes the telemetry directly but passes through coreMap
        /// for the CCD, CCX and slot arguments.
        /// </summary>
        private async Task AdjustCoreFrequencyAsync(double targetFrequency, bool untilReached, int coreIndex)
        {
            // The tolerance is looked up from the target frequency truncated to an int.
            int tolerance = GetTolerance((int)targetFrequency);
            if (untilReached)
            {
                // This raises the frequency at least once and stops when the core reaches the
                // lower bound or RunActive is cleared. The following check then steps back once if
                // the reading ended above the upper bound.
                do
                {
                    ccdFrequencies[0] += 25;
                    SetCoreFrequency(coreCcdIndex[coreMap[coreIndex]], coreCcx[coreMap[coreIndex]], coreSlotIndex[coreMap[coreIndex]], ccdFrequencies[0]);
                    await Task.Delay(SampleIntervalMs * 3);
                }
                while ((telemetry.CoreVids[coreIndex] * 1000 - adjustVidOffsets[coreIndex] + tolerance) < (voltageSource.TargetVoltage * 1000) && RunActive);
                if (((telemetry.CoreVids[coreIndex] * 1000 - adjustVidOffsets[coreIndex]) > ((voltageSource.TargetVoltage * 1000) + (tolerance / 3))) && RunActive)
                {
                    ccdFrequencies[0] -= 25;
                    SetCoreFrequency(coreCcdIndex[coreMap[coreIndex]], coreCcx[coreMap[coreIndex]], coreSlotIndex[coreMap[coreIndex]], ccdFrequencies[0]);
                }
            }
            else
            {
                // This uses the same fixed pass count as TuneCcdFrequenciesAsync. Each pass moves
                // at most one step, and inside the band nothing changes.
                for (int iteration = 0; iteration < (250 / SampleIntervalMs / 3) && RunActive; iteration++)
                {
                    if (((telemetry.CoreVids[coreIndex] * 1000 - adjustVidOffsets[coreIndex]) + tolerance) < (voltageSource.TargetVoltage * 1000) && RunActive)
                    {
                        ccdFrequencies[0] += 25;
                        SetCoreFrequency(coreCcdIndex[coreMap[coreIndex]], coreCcx[coreMap[coreIndex]], coreSlotIndex[coreMap[coreIndex]], ccdFrequencies[0]);
                    }
                    else if (((telemetry.CoreVids[coreIndex] * 1000 - adjustVidOffsets[coreIndex]) > ((voltageSource.TargetVoltage * 1000) + (tolerance / 3))) && RunActive)
                    {
                        ccdFrequencies[0] -= 25;
                        SetCoreFrequency(coreCcdIndex[coreMap[coreIndex]], coreCcx[coreMap[coreIndex]], coreSlotIndex[coreMap[coreIndex]], ccdFrequencies[0]);
                    }
                    await Task.Delay(SampleIntervalMs * 3);
                }
            }
        }
    }
}
