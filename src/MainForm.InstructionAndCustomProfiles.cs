/*
 * Builds CPU tuning profiles and also restarts the GPU driver with a stored power table. Each
 * profile method follows the same sequence. It starts a load process and sets its affinity,
 * settles on a VID in mV, and asks FindingOptimalFrequencyValues for a start frequency and limit.
 * It then resets offsets, sets every core to MaxClockMhz, applies the VID, seeds ccdFrequencies
 * and awaits BalanceLoop. Afterwards it calls SetTestActive(false) and RestoreDefaults, then
 * writes the VID and the found frequencies, less a margin of 25, 50 or 100 MHz, into profileGrid.
 * RunActive is checked between stages so that a stop ends the run early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the ALL (FMA3) profile. Cell [2, n] holds the VID, and [3, n] and [4, n] hold
        /// the CCD1 and CCD2 frequencies, with n = 5 for two CCDs and 3 for one. applyFinalSettings
        /// brackets the frequency search with SetCoreState(4, 0, false) and SetCoreState(4, 0,
        /// true).
        /// </summary>
        private async Task ProfileCreationFMA3(bool applyFinalSettings)
        {
            if (!RunActive)
            {
                return;
            }
            try
            {
                WriteLog("\n");
                SetStatus("The process of creating the ALL (FMA3) profile has begun!");
                Process benchmarkProcess = CreatePrime95Process();
                WriteStressConfig(4, 4, 1, 0, coreCount, true);
                benchmarkProcess.Start();
                await Task.Delay(2000);
                // ProcessorAffinity can only be set once the process is running, so it is assigned
                // after Start and the 2 s wait.
                benchmarkProcess.ProcessorAffinity = stressAffinity;
                await Task.Delay(1000);
                double vid = 0.0;
                if (autoVid)
                {
                    SetStatus("Finding the optimal VID in accordance with the target values...");
                    // Samples voltageSource.Vid up to 50 times, SampleIntervalMs * 5 apart. Each
                    // sample is averaged with the running value and rounded to 3 decimals, so
                    // later samples weigh most: samples 1.30, 1.32 and 1.34 give 1.30, then 1.31,
                    // then 1.325.
                    for (int iteration = 0; iteration < 50 && RunActive; iteration++)
                    {
                        if (iteration == 0)
                        {
                            vid = voltageSource.Vid;
                        }
                        else
                        {
                            vid = Math.Round((vid + voltageSource.Vid) / 2.0, 3);
                        }
                        await Task.Delay(SampleIntervalMs * 5);
                    }
                    // Turns volts into whole millivolts by truncation, so 1.3256 becomes 1325,
                    // then caps the result at 1375 mV.
                    vid = (int)(vid * 1000.0);
                    if (vid > 1375.0)
                    {
                        vid = 1375.0;
                    }
                    WriteLog("Optimal VID found: " + vid.ToString() + "mV");
                }
                else if (ccdCount == 2)
                {
                    // Without autoVid the VID is read from the grid in mV. If ccdCount is neither
                    // 1 nor 2 it stays 0. A non-numeric cell makes long.Parse throw, which lands
                    // in the catch.
                    vid = long.Parse(profileGrid[2, 5].Value.ToString());
                }
                else if (ccdCount == 1)
                {
                    vid = long.Parse(profileGrid[2, 3].Value.ToString());
                }
                if (applyFinalSettings && RunActive)
                {
                    SetCoreState(4, 0, false);
                    await Task.Delay(1000);
                }
                // The out values seed ccdFrequencies and bound BalanceLoop; both are derived from
                // the VID in millivolts.
                FindingOptimalFrequencyValues((int)vid, out int startFrequency, out int frequencyLimit);
                if (!RunActive)
                {
                    return;
                }
                ResetCoreOffsets();
                SetAllCoresFrequency(MaxClockMhz);
                ApplyVid(vid);
                SetStatus("Determining the optimal frequencies for group of the cores...");
                // BalanceLoop works on ccdFrequencies, and the results below are read back from
                // it. With one CCD only slot 0 is seeded and used.
                ccdFrequencies[0] = startFrequency;
                if (ccdCount == 2)
                {
                    ccdFrequencies[1] = startFrequency;
                }
                await BalanceLoop(coreVoltageTargets, frequencyLimit);
                WriteLog("The process of determining the optimal frequencies is complete!");
                if (applyFinalSettings)
                {
                    SetCoreState(4, 0, true);
                }
                // Teardown comes before the RunActive check, so a stop during BalanceLoop still
                // restores defaults but writes no results.
                SetTestActive(false);
                RestoreDefaults();
                if (!RunActive)
                {
                    return;
                }
                WriteLog("Results:");
                WriteLog("VID: " + vid.ToString() + "mV");
                if (ccdCount == 2)
                {
                    if (autoVid)
                    {
                        profileGrid[2, 5].Value = vid;
                    }
                    // Stores each found frequency less 25 MHz, so 4650 becomes 4625. The log lines
                    // parse the cells back, so they show what was actually stored.
                    profileGrid[3, 5].Value = ccdFrequencies[0] - 25;
                    profileGrid[4, 5].Value = ccdFrequencies[1] - 25;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 5].Value.ToString()) + "MHz");
                    WriteLog("CCD2 FREQUENCY: " + long.Parse(profileGrid[4, 5].Value.ToString()) + "MHz");
                }
                else
                {
                    if (autoVid)
                    {
                        profileGrid[2, 3].Value = vid;
                    }
                    profileGrid[3, 3].Value = ccdFrequencies[0] - 25;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 3].Value.ToString()) + "MHz");
                }
                SetStatus("Filling in the tables by the obtained results...");
                SetStatus("ALL (FMA3) profile successfully created!");
                WriteLog("\n");
            }
            catch (Exception ex)
            {
                // Any failure, including an unparsable grid cell, ends the test, restores defaults
                // and logs the method name with the exception. Nothing is rethrown, so the
                // returned task completes normally.
                SetTestActive(false);
                RestoreDefaults();
                WriteLog("ProfileCreationFMA3");
                WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Creates the ALL (GAME) profile with the same sequence as ProfileCreationFMA3. It differs
        /// in using the StartCinebench process as the load, grid index n = 6 for two CCDs and 4 for
        /// one, and a 50 MHz margin.
        /// </summary>
        private async Task ProfileCreationGAME(bool applyOnFinish)
        {
            if (!RunActive)
            {
                return;
            }
            try
            {
                WriteLog("\n");
                SetStatus("The process of creating the ALL (GAME) profile has begun!");
                // The form stays minimized for up to 15 s while the benchmark starts. The wait
                // runs in 1 s steps so a stop cuts it short, and the form is restored either way.
                WindowState = FormWindowState.Minimized;
                Process benchmarkProcess = StartCinebench("g_threadCount=" + coreCount + " g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
                for (int elapsed = 0; elapsed < 15000 && RunActive; elapsed += 1000)
                {
                    await Task.Delay(1000);
                }
                WindowState = FormWindowState.Normal;
                ulong affinity = 0uL;
                int i;
                // Sets every second bit from 0: 4 threads give bits 0, 2, 4, 6 (0x55). This puts
                // one thread on each even logical processor. coreCount above 32 would shift past
                // 64 bits.
                for (i = 0; i < coreCount; i++)
                {
                    if (i == 0)
                    {
                        affinity = 1uL << i * 2;
                    }
                    else
                    {
                        affinity |= 1uL << i * 2;
                    }
                }
                // Applied after the wait, using the computed even-processor mask instead of
                // stressAffinity.
                benchmarkProcess.ProcessorAffinity = (IntPtr)(long)affinity;
                await Task.Delay(1000);
                double vid = 0.0;
                if (autoVid)
                {
                    SetStatus("Finding the optimal VID in accordance with the target values...");
                    for (int iteration = 0; iteration < 50 && RunActive; iteration++)
                    {
                        if (iteration == 0)
                        {
                            vid = voltageSource.Vid;
                        }
                        else
                        {
                            vid = Math.Round((vid + voltageSource.Vid) / 2.0, 3);
                        }
                        await Task.Delay(SampleIntervalMs * 5);
                    }
                    vid = (int)(vid * 1000.0);
                    if (vid > 1375.0)
                    {
                        vid = 1375.0;
                    }
                    WriteLog("Optimal VID found: " + vid.ToString() + "mV");
                }
                else if (ccdCount == 2)
                {
                    vid = long.Parse(profileGrid[2, 6].Value.ToString());
                }
                else if (ccdCount == 1)
                {
                    vid = long.Parse(profileGrid[2, 4].Value.ToString());
                }
                // As in the FMA3 path, the core-state change comes after the VID is known and
                // before the frequency search.
                if (applyOnFinish && RunActive)
                {
                    SetCoreState(4, 0, false);
                    await Task.Delay(1000);
                }
                FindingOptimalFrequencyValues((int)vid, out int startFrequency, out int frequencyLimit);
                if (!RunActive)
                {
                    return;
                }
                ResetCoreOffsets();
                SetAllCoresFrequency(MaxClockMhz);
                ApplyVid(vid);
                SetStatus("Determining the optimal frequencies for group of the cores...");
                ccdFrequencies[0] = startFrequency;
                if (ccdCount == 2)
                {
                    ccdFrequencies[1] = startFrequency;
                }
                await BalanceLoop(coreVoltageTargets, frequencyLimit);
                WriteLog("The process of determining the optimal frequencies is complete!");
                if (applyOnFinish)
                {
                    SetCoreState(4, 0, true);
                }
                SetTestActive(false);
                RestoreDefaults();
                if (!RunActive)
                {
                    return;
                }
                WriteLog("Results:");
                WriteLog("VID: " + vid.ToString() + "mV");
                if (ccdCount == 2)
                {
                    if (autoVid)
                    {
                        profileGrid[2, 6].Value = vid;
                    }
                    // A 50 MHz margin here, so 4650 found gives 4600.
                    profileGrid[3, 6].Value = ccdFrequencies[0] - 50;
                    profileGrid[4, 6].Value = ccdFrequencies[1] - 50;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 6].Value.ToString()) + "MHz");
                    WriteLog("CCD2 FREQUENCY: " + long.Parse(profileGrid[4, 6].Value.ToString()) + "MHz");
                }
                else
                {
                    if (autoVid)
                    {
                        profileGrid[2, 4].Value = vid;
                    }
                    profileGrid[3, 4].Value = ccdFrequencies[0] - 50;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 4].Value.ToString()) + "MHz");
                }
                SetStatus("Filling in the tables by the obtained results...");
                SetStatus("ALL (GAME) profile successfully created!");
                WriteLog("\n");
            }
            catch (Exception ex)
            {
                SetTestActive(false);
                RestoreDefaults();
                WriteLog("ProfileCreationGAME");
                WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Creates a CUSTOM profile. The VID always comes from the grid and is never measured or
        /// written back. customSlot 1 or 2 selects n = 7 or 8 with two CCDs, and 5 or 6 with one.
        /// Any other slot leaves vid at 0, still runs the search and writes no frequencies.
        /// </summary>
        private async Task ProfileCreationCustom(int customSlot, bool applyOnFinish)
        {
            if (!RunActive)
            {
                return;
            }
            try
            {
                WriteLog("\n");
                SetStatus("The process of creating the CUSTOM#" + customSlot + " profile has begun!");
                Process benchmarkProcess = CreatePrime95Process();
                // The load config differs from the FMA3 path only in its first two arguments, 8
                // instead of 4.
                WriteStressConfig(8, 8, 1, 0, coreCount, true);
                benchmarkProcess.Start();
                await Task.Delay(2000);
                benchmarkProcess.ProcessorAffinity = stressAffinity;
                await Task.Delay(2000);
                // Here the core-state change happens before the VID is read, whereas the other two
                // profiles do it after finding the VID.
                if (applyOnFinish && RunActive)
                {
                    SetCoreState(4, 0, false);
                    await Task.Delay(1000);
                }
                double vid = 0.0;
                if (ccdCount == 2)
                {
                    if (customSlot == 1)
                    {
                        vid = long.Parse(profileGrid[2, 7].Value.ToString());
                    }
                    else if (customSlot == 2)
                    {
                        vid = long.Parse(profileGrid[2, 8].Value.ToString());
                    }
                }
                else if (customSlot == 1)
                {
                    vid = long.Parse(profileGrid[2, 5].Value.ToString());
                }
                else if (customSlot == 2)
                {
                    vid = long.Parse(profileGrid[2, 6].Value.ToString());
                }
                FindingOptimalFrequencyValues((int)vid, out int startFrequency, out int frequencyLimit);
                if (!RunActive)
                {
                    return;
                }
                ResetCoreOffsets();
                SetAllCoresFrequency(MaxClockMhz);
                ApplyVid(vid);
                SetStatus("Determining the optimal frequencies for group of the cores...");
                ccdFrequencies[0] = startFrequency;
                if (ccdCount == 2)
                {
                    ccdFrequencies[1] = startFrequency;
                }
                await BalanceLoop(coreVoltageTargets, frequencyLimit);
                WriteLog("The process of determining the optimal frequencies is complete!");
                if (applyOnFinish)
                {
                    SetCoreState(4, 0, true);
                }
                SetTestActive(false);
                RestoreDefaults();
                if (!RunActive)
                {
                    return;
                }
                WriteLog("Results:");
                WriteLog("VID: " + vid.ToString() + "mV");
                if (ccdCount == 2)
                {
                    if (customSlot == 1)
                    {
                        // A 100 MHz margin, so 4650 found gives 4550.
                        profileGrid[3, 7].Value = ccdFrequencies[0] - 100;
                        profileGrid[4, 7].Value = ccdFrequencies[1] - 100;
                        WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 7].Value.ToString()) + "MHz");
                        WriteLog("CCD2 FREQUENCY: " + long.Parse(profileGrid[4, 7].Value.ToString()) + "MHz");
                    }
                    else if (customSlot == 2)
                    {
                        profileGrid[3, 8].Value = ccdFrequencies[0] - 100;
                        profileGrid[4, 8].Value = ccdFrequencies[1] - 100;
                        WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 8].Value.ToString()) + "MHz");
                        WriteLog("CCD2 FREQUENCY: " + long.Parse(profileGrid[4, 8].Value.ToString()) + "MHz");
                    }
                }
                else if (customSlot == 1)
                {
                    profileGrid[3, 5].Value = ccdFrequencies[0] - 100;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 5].Value.ToString()) + "MHz");
                }
                else if (customSlot == 2)
                {
                    profileGrid[3, 6].Value = ccdFrequencies[0] - 100;
                    WriteLog("CCD1 FREQUENCY: " + long.Parse(profileGrid[3, 6].Value.ToString()) + "MHz");
                }
                SetStatus("Filling in the tables by the obtained results...");
                SetStatus("CUSTOM#" + customSlot + " profile successfully created!");
                WriteLog("\n");
            }
            catch (Exception ex)
            {
                // Same recovery as the other profiles: stop the test, restore defaults, log the
                // name and exception, and do not rethrow.
                SetTestActive(false);
                RestoreDefaults();
                WriteLog("ProfileCreationCustom");
                WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Restarts the driver of SelectedGpu. It stops the driver and calls SavePowerTable with
        /// DumpGPU\temp_&lt;gpu&gt;.pp beside the executable. It then writes
        /// powerTables[SelectedGpu], applies that same file and starts the driver again. It returns
        /// at once when GetPowerPlayState reports 0.
        /// </summary>
        private async Task RebootGpuDriver()
        {
            if (GetPowerPlayState(SelectedGpu) == 0)
            {
                return;
            }
            WriteLog("The driver reboot time is 20 seconds. Be patient.");
            StopGpuDriver(SelectedGpu);
            SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + SelectedGpu + ".pp");
            WriteTable(powerTables[SelectedGpu]);
            ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + SelectedGpu + ".pp");
            StartGpuDriver(SelectedGpu);
            // Waits at least 500 ms, then keeps polling every 500 ms as long as
            // Telemetry.Current.Sensors[8] reads above 65. The GPU is refreshed only after that.
            do
            {
                await Task.Delay(500);
            }
            while (Telemetry.Current.Sensors[8] > 65);
            await RefreshGpuAsync();
            // SuppressEvents is true only while LoadGpuSettings runs, so handlers that check it
            // can tell values set by loading from user edits.
            SuppressEvents = true;
            LoadGpuSettings(SelectedGpu);
            SuppressEvents = false;
        }
    }
}
