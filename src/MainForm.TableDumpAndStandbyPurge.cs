/*
 * Adds two async routines to the main form. One runs once per new boot time: it sets a flag bit in
 * each assigned GPU power table, applies the table through a temp file and a driver restart, and
 * then clears the bit and reapplies it. The other is an endless loop that clears the system
 * standby list on an interval while a form flag allows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
        private async Task DumpGpuTablesAsync()
        {
            // Nothing runs when dumps are suppressed, the first channel is unassigned (negative)
            // or there is no GPU list; the controls are not refreshed in that case.
            if (suppressGpuDump || ChannelAssignments[0] < 0 || gpus == null)
            {
                return;
            }

            if (gpuDumpDone)
            {
                gpuDumpDone = false;
            }

            if (gpus[0].SupportsDump)
            {
                List<int> dumpedIndices = new List<int>();
                // Runs only when the stored boot date differs from the current boot time, and the
                // new value is stored in slots 2 and 3 first, so this block runs once per boot.
                if (lastBootDate != bootTime.ToString())
                {
                    SettingsStore.WriteValue("LAST_BOOT_DATE", bootTime.ToString(), 2, "SETTINGS");
                    SettingsStore.WriteValue("LAST_BOOT_DATE", bootTime.ToString(), 3, "SETTINGS");
                    for (int i = 0; i < 6; i++)
                    {
                        // Skips unassigned channels (-1) and tables whose bit 15 is already set;
                        // dumpedIndices records the changed tables so only those are reverted
                        // later.
                        if (ChannelAssignments[i] != -1 && !IsBitSet(powerTables[i].Data[0], 15))
                        {
                            dumpedIndices.Add(i);
                            powerTables[i].Data[0] = SetBit(powerTables[i].Data[0], 15, true);
                            SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + i + ".pp");
                            WriteTable(powerTables[i]);
                            ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + i + ".pp");
                            StartGpuDriver(i);
                        }
                    }

                    if (dumpedIndices.Count > 0)
                    {
                        // The GPUs are refreshed once after every flagged table is applied and
                        // again after all of them are restored.
                        await RefreshGpuAsync();
                        for (int j = 0; j < 6; j++)
                        {
                            if (dumpedIndices.Contains(j))
                            {
                                powerTables[j].Data[0] = SetBit(powerTables[j].Data[0], 15, false);
                                SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + j + ".pp");
                                WriteTable(powerTables[j]);
                                ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + j + ".pp");
                                StartGpuDriver(j);
                            }
                        }

                        await RefreshGpuAsync();
                    }
                }

                gpuDumpDone = true;
            }

            UpdateGpuControls();
        }

        private async Task ClearStandbyCacheLoopAsync()
        {
            while (true)
            {
                if (clearStandbyCacheEnabled)
                {
                    try
                    {
                        SystemPrivileges.ClearStandbyList(true);
                        // The wait is inside the try, so a failed clear skips it; an interval of 5
                        // waits 5*1000*60 = 300000 ms.
                        await Task.Delay(standbyCacheIntervalMinutes * 1000 * 60);
                    }
                    catch
                    {
                        clearStandbyCacheCheckBox.Checked = false;
                        SetStatus("Unable to clear caches. Clear standby cache disabled.");
                    }
                }
                else
                {
                    // While the feature is disabled, the flag is checked once per second.
                    await Task.Delay(1000);
                }
            }
        }
    }
}
