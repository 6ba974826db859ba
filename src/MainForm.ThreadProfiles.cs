/*
 * Builds tuning profiles by running Cinebench under a chosen thread load, reading the core voltage
 * request, then raising per-group clocks until each group's voltage sits near its target, and
 * writing the results into profileGrid. All three methods follow one sequence: start the benchmark
 * minimized, wait for load, average the VID over 50 samples or read it from the grid, get a
 * starting frequency and tolerance from FindingOptimalFrequencyValues, reset offsets and apply the
 * VID, then search. The two per-group methods pin the benchmark to one group at a time through
 * ProcessorAffinity, while the AVX method loads every thread and hands the search to BalanceLoop.
 * RunActive is polled around the awaited steps so a cancel stops the work. Shared state touched
 * includes ccdFrequencies, progressBar and profileGrid, and both the normal path and the catch
 * block call SetTestActive(false) and RestoreDefaults.
 */
using Bunifu.UI.WinForms;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Runs the benchmark with ThreadCount threads and finds one frequency per group.
		/// AcceptDisclaimer decides whether SetCoreState(4, 0) is applied before the search and
		/// restored after it. Only the first group's result is written to profileGrid, in column 1.
		/// </summary>
		private async System.Threading.Tasks.Task CreateProfileAsync(string ProfileName, int ThreadCount, bool AcceptDisclaimer)
		{
			if (!this.RunActive)
			{
				return;
			}
			try
			{
				this.WriteLog("\n");
				this.SetStatus("The process of creating the " + ProfileName + " profile has begun!");
				base.WindowState = System.Windows.Forms.FormWindowState.Minimized;
				// The process handle is kept because its ProcessorAffinity is moved from group to
				// group in the search loop below.
				System.Diagnostics.Process benchmarkProcess = this.StartCinebench("g_threadCount=" + ThreadCount + " g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
				// Gives the benchmark up to 20 s to ramp up. RunActive is checked each second, so a
				// cancel ends the wait within about a second.
				for (int elapsed = 0; elapsed < 20000; elapsed += 1000)
				{
					if (!this.RunActive)
					{
						break;
					}
					await System.Threading.Tasks.Task.Delay(1000);
				}
				base.WindowState = System.Windows.Forms.FormWindowState.Normal;
				// Here SetCoreState runs before the VID search. The 8-thread and AVX variants
				// call it after the search.
				if (AcceptDisclaimer && this.RunActive)
				{
					this.SetCoreState(4, 0, restore: false);
					await System.Threading.Tasks.Task.Delay(1000);
				}
				double vid = 0.0;
				// coreFrequencies and coreTargets hold one entry per group (ccdCount), and
				// coreErrors holds one entry per core (coreCount).
				int[] coreFrequencies = new int[this.ccdCount];
				double[] coreErrors = new double[this.coreCount];
				double[] coreTargets = new double[this.ccdCount];
				int[,] coreLayout;
				this.FindGroupOfTheCoresIndexForSpecificCores(out coreLayout);
				ulong[] affinityMasks;
				// Example: with ccd0CoreCount = 8 this argument is 8 * 1.5 / 2 + 0.5 = 6.5. The
				// 8-thread profile passes a fixed 4.0 instead.
				this.FindAffinityMaskForNCores((double)this.ccd0CoreCount * 1.5 / 2.0 + 0.5, coreLayout, out affinityMasks);
				if (this.autoVid)
				{
					this.SetStatus("Finding the optimal VID in accordance with the target values...");
					for (int i = 0; i < 50; i++)
					{
						if (!this.RunActive)
						{
							break;
						}
						// Running average: the first sample is taken as is, and each later one is
						// averaged with the current value and rounded to three decimals, so the
						// newest reading carries half the weight. Example: 1.200 then 1.250 gives
						// 1.225.
						vid = ((i != 0) ? System.Math.Round((vid + this.voltageSource.Vid) / 2.0, 3) : this.voltageSource.Vid);
						await System.Threading.Tasks.Task.Delay(this.SampleIntervalMs * 5);
					}
					// Converts volts to whole millivolts, dropping any fraction. A result above
					// 1375 mV is lowered to 1375, and then to the limit in profileGrid[2, 0] if
					// that is smaller.
					vid = (int)(vid * 1000.0);
					if (vid > 1375.0)
					{
						vid = 1375.0;
					}
					if (vid > long.Parse(this.profileGrid[2, 0].Value.ToString()))
					{
						vid = long.Parse(this.profileGrid[2, 0].Value.ToString());
					}
					this.WriteLog("Optimal VID found: " + vid + "mV");
				}
				else
				{
					// Without auto VID, the value comes from profileGrid[2, 1] and is used as
					// millivolts, like the auto path.
					vid = long.Parse(this.profileGrid[2, 1].Value.ToString());
				}
				// Supplies the starting frequency for each group and the tolerance that the
				// deviation checks below compare against.
				this.FindingOptimalFrequencyValues((int)vid, out var groupFrequency, out var tolerance);
				if (!this.RunActive)
				{
					return;
				}
				// Clears core offsets and puts every core at MaxClockMhz before the VID is
				// applied, so each group search starts from the same baseline.
				this.ResetCoreOffsets();
				this.SetAllCoresFrequency(this.MaxClockMhz);
				this.ApplyVid(vid);
				this.SetStatus("Determining the optimal frequencies for group of the cores...");
				// ccdFrequencies is rebuilt with one MaxClockMhz entry per group. Only the group
				// under test is moved off that value.
				this.ccdFrequencies = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(this.MaxClockMhz, this.ccdCount));
				for (int coreIndex = 0; coreIndex < this.ccdCount && this.RunActive; coreIndex++)
				{
					this.ccdFrequencies[coreIndex] = groupFrequency;
					// Pins the benchmark to this group's logical processors so the load follows
					// the group being tuned. The 1 s wait lets the load settle before sampling.
					benchmarkProcess.ProcessorAffinity = (System.IntPtr)(long)affinityMasks[coreIndex];
					await System.Threading.Tasks.Task.Delay(1000);
					for (int k = 0; k < this.coreCount; k++)
					{
						// Per-core error in millivolts: the core's VID reading, minus its own
						// entry in coreVoltageTargets, minus the source's target voltage. Example:
						// a 1.250 V reading, a 20 mV core target and a 1.200 V source target give
						// about 1250 − 20 − 1200 = 30.
						coreErrors[k] = this.telemetry.CoreVids[k] * 1000.0 - (double)this.coreVoltageTargets[k] - this.voltageSource.TargetVoltage * 1000.0;
					}
					// ComputeCcdDeviations folds the per-core errors into one value per group in
					// coreTargets, and the loop below reads the current group's entry.
					this.ComputeCcdDeviations(coreErrors, ref coreTargets);
					// The clock rises in 25 MHz steps until this group's deviation climbs above
					// -tolerance, or until the run is stopped.
					while (coreTargets[coreIndex] <= (double)(-tolerance) && this.RunActive)
					{
						this.ccdFrequencies[coreIndex] += 25;
						this.ApplyCcdFrequency(coreIndex);
						await System.Threading.Tasks.Task.Delay(this.SampleIntervalMs * 3);
						for (int l = 0; l < this.coreCount; l++)
						{
							coreErrors[l] = this.telemetry.CoreVids[l] * 1000.0 - (double)this.coreVoltageTargets[l] - this.voltageSource.TargetVoltage * 1000.0;
						}
						this.ComputeCcdDeviations(coreErrors, ref coreTargets);
					}
					// After the climb, a group whose deviation is tolerance / 3 or above gives
					// back one 25 MHz step. Example with tolerance 9: the climb stops once the
					// deviation exceeds −9, and a final value of 3 or more lowers the clock by 25
					// MHz.
					if (coreTargets[coreIndex] >= (double)(tolerance / 3))
					{
						this.ccdFrequencies[coreIndex] -= 25;
					}
					// Integer division: with two groups the bar shows 50 then 100, and with three
					// it shows 33, 66, 99.
					this.progressBar.Value = 100 / this.ccdCount * (coreIndex + 1);
					// Saves the result, then returns the group to MaxClockMhz so the next group is
					// measured with every other group at the baseline.
					coreFrequencies[coreIndex] = this.ccdFrequencies[coreIndex];
					this.ccdFrequencies[coreIndex] = this.MaxClockMhz;
					this.SetAllCoresFrequency(this.MaxClockMhz);
				}
				this.WriteLog("The process of determining the optimal frequencies is complete!");
				if (AcceptDisclaimer)
				{
					this.SetCoreState(4, 0, restore: true);
				}
				// Ends the test state and restores defaults before any results are written.
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				this.progressBar.Value = 0;
				// Results are written only if RunActive is still true after SetTestActive and
				// RestoreDefaults.
				if (this.RunActive)
				{
					this.WriteLog("Results:");
					this.WriteLog("VID: " + vid + "mV");
					if (this.autoVid)
					{
						// The VID found in auto mode is stored as the profile's VID in column 1.
						this.profileGrid[2, 1].Value = vid;
						if (int.Parse(this.profileGrid[2, 1].Value.ToString()) < vid)
						{
							this.profileGrid[2, 0].Value = vid;
						}
					}
					// Stores the first group's frequency 100 MHz below what the search reached, so
					// 4750 becomes 4650.
					this.profileGrid[3, 1].Value = coreFrequencies[0] - 100;
					this.WriteLog("CCD1 FREQUENCY: " + long.Parse(this.profileGrid[3, 1].Value.ToString()) + "MHz");
					this.SetStatus("Filling in the tables by the obtained results...");
					this.SetStatus(ProfileName + " profile successfully created!");
					this.WriteLog("\n");
				}
			}
			catch (System.Exception ex)
			{
				// Any exception ends the test and restores defaults. The log tag is shared with
				// the eight-thread method.
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				this.WriteLog("ProfileCreation6T8T");
				this.WriteLog(ex.ToString());
			}
		}

		/// <summary>
		/// Runs the same per-group search as CreateProfileAsync, with eight benchmark threads, a 15
		/// s ramp-up and a fixed 4.0 mask argument, and writes results for two groups.
		/// ApplyFinalSettings only decides whether SetCoreState(4, 0) is applied; the restore at
		/// the end runs in every case.
		/// </summary>
		private async System.Threading.Tasks.Task CreateEightThreadProfileAsync(string ProfileName, bool ApplyFinalSettings)
		{
			if (!this.RunActive)
			{
				return;
			}
			try
			{
				this.WriteLog("\n");
				this.SetStatus("The process of creating the " + ProfileName + " profile has begun!");
				base.WindowState = System.Windows.Forms.FormWindowState.Minimized;
				// The handle is kept so its affinity can be moved to each group in turn.
				System.Diagnostics.Process profileProcess = this.StartCinebench("g_threadCount=8 g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
				for (int i = 0; i < 15000; i += 1000)
				{
					if (!this.RunActive)
					{
						break;
					}
					await System.Threading.Tasks.Task.Delay(1000);
				}
				base.WindowState = System.Windows.Forms.FormWindowState.Normal;
				double voltage = 0.0;
				int[] coreRatios = new int[this.ccdCount];
				double[] deltas = new double[this.coreCount];
				double[] errors = new double[this.ccdCount];
				int[,] coreLayout;
				this.FindGroupOfTheCoresIndexForSpecificCores(out coreLayout);
				ulong[] affinityMasks;
				this.FindAffinityMaskForNCores(4.0, coreLayout, out affinityMasks);
				if (this.autoVid)
				{
					this.SetStatus("Finding the optimal VID in accordance with the target values...");
					for (int j = 0; j < 50; j++)
					{
						if (!this.RunActive)
						{
							break;
						}
						voltage = ((j != 0) ? System.Math.Round((voltage + this.voltageSource.Vid) / 2.0, 3) : this.voltageSource.Vid);
						await System.Threading.Tasks.Task.Delay(this.SampleIntervalMs * 5);
					}
					// Same millivolt conversion and caps as CreateProfileAsync, checked against
					// profileGrid[2, 0].
					voltage = (int)(voltage * 1000.0);
					if (voltage > 1375.0)
					{
						voltage = 1375.0;
					}
					if (voltage > long.Parse(this.profileGrid[2, 0].Value.ToString()))
					{
						voltage = long.Parse(this.profileGrid[2, 0].Value.ToString());
					}
					this.WriteLog("Optimal VID found: " + voltage + "mV");
				}
				else
				{
					voltage = long.Parse(this.profileGrid[2, 1].Value.ToString());
				}
				if (ApplyFinalSettings && this.RunActive)
				{
					this.SetCoreState(4, 0, restore: false);
					await System.Threading.Tasks.Task.Delay(1000);
				}
				// Called after the optional SetCoreState, unlike CreateProfileAsync.
				this.FindingOptimalFrequencyValues((int)voltage, out var optimalRatio, out var tolerance);
				if (!this.RunActive)
				{
					return;
				}
				this.ResetCoreOffsets();
				this.SetAllCoresFrequency(this.MaxClockMhz);
				this.ApplyVid(voltage);
				this.SetStatus("Determining the optimal frequencies for group of the cores...");
				this.ccdFrequencies = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(this.MaxClockMhz, this.ccdCount));
				for (int loopIndex = 0; loopIndex < this.ccdCount && this.RunActive; loopIndex++)
				{
					this.ccdFrequencies[loopIndex] = optimalRatio;
					profileProcess.ProcessorAffinity = (System.IntPtr)(long)affinityMasks[loopIndex];
					await System.Threading.Tasks.Task.Delay(1000);
					for (int l = 0; l < this.coreCount; l++)
					{
						deltas[l] = this.telemetry.CoreVids[l] * 1000.0 - (double)this.coreVoltageTargets[l] - this.voltageSource.TargetVoltage * 1000.0;
					}
					this.ComputeCcdDeviations(deltas, ref errors);
					// Raises this group by 25 MHz per pass while its deviation stays at or below
					// −tolerance, rechecking after three sample intervals.
					while (errors[loopIndex] <= (double)(-tolerance) && this.RunActive)
					{
						this.ccdFrequencies[loopIndex] += 25;
						this.ApplyCcdFrequency(loopIndex);
						await System.Threading.Tasks.Task.Delay(this.SampleIntervalMs * 3);
						for (int m = 0; m < this.coreCount; m++)
						{
							deltas[m] = this.telemetry.CoreVids[m] * 1000.0 - (double)this.coreVoltageTargets[m] - this.voltageSource.TargetVoltage * 1000.0;
						}
						this.ComputeCcdDeviations(deltas, ref errors);
					}
					if (errors[loopIndex] >= (double)(tolerance / 3))
					{
						this.ccdFrequencies[loopIndex] -= 25;
					}
					this.progressBar.Value = 100 / this.ccdCount * (loopIndex + 1);
					coreRatios[loopIndex] = this.ccdFrequencies[loopIndex];
					this.ccdFrequencies[loopIndex] = this.MaxClockMhz;
					this.SetAllCoresFrequency(this.MaxClockMhz);
				}
				this.WriteLog("The process of determining the optimal frequencies is complete!");
				// Runs whether or not ApplyFinalSettings was set.
				this.SetCoreState(4, 0, restore: true);
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				this.progressBar.Value = 0;
				if (this.RunActive)
				{
					this.WriteLog("Results:");
					this.WriteLog("VID: " + voltage + "mV");
					if (this.autoVid)
					{
						this.profileGrid[2, 1].Value = voltage;
						if (int.Parse(this.profileGrid[2, 1].Value.ToString()) < voltage)
						{
							this.profileGrid[2, 0].Value = voltage;
						}
					}
					// coreRatios has ccdCount entries, so writing the second group needs at least
					// two groups. With one group, the index error goes to the catch block after
					// the first group's value has already been set.
					this.profileGrid[3, 1].Value = coreRatios[0] - 100;
					this.profileGrid[4, 1].Value = coreRatios[1] - 100;
					this.WriteLog("CCD1 FREQUENCY: " + long.Parse(this.profileGrid[3, 1].Value.ToString()) + "MHz");
					this.WriteLog("CCD2 FREQUENCY: " + long.Parse(this.profileGrid[4, 1].Value.ToString()) + "MHz");
					this.SetStatus("Filling in the tables by the obtained results...");
					this.SetStatus(ProfileName + " profile successfully created!");
					this.WriteLog("\n");
				}
			}
			catch (System.Exception ex)
			{
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				this.WriteLog("ProfileCreation6T8T");
				this.WriteLog(ex.ToString());
			}
		}

		/// <summary>
		/// Loads all logical processors and tunes every group at once through
		/// BalanceLoop instead of one group at a time.
		/// </summary>
		private async System.Threading.Tasks.Task CreateAvxProfileAsync(bool ApplyFinalSettings)
		{
			if (!this.RunActive)
			{
				return;
			}
			try
			{
				this.WriteLog("\n");
				this.SetStatus("The process of creating the ALL (AVX) profile has begun!");
				base.WindowState = System.Windows.Forms.FormWindowState.Minimized;
				// No handle is kept: all ProcessorCount threads run without any affinity change,
				// because every group is tuned at once.
				this.StartCinebench("g_threadCount=" + this.ProcessorCount + " g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
				for (int elapsed = 0; elapsed < 15000; elapsed += 1000)
				{
					if (!this.RunActive)
					{
						break;
					}
					await System.Threading.Tasks.Task.Delay(1000);
				}
				base.WindowState = System.Windows.Forms.FormWindowState.Normal;
				double voltage = 0.0;
				if (this.autoVid)
				{
					this.SetStatus("Finding the optimal VID in accordance with the target values...");
					for (int loopIndex = 0; loopIndex < 50; loopIndex++)
					{
						if (!this.RunActive)
						{
							break;
						}
						voltage = ((loopIndex != 0) ? System.Math.Round((voltage + this.voltageSource.Vid) / 2.0, 3) : this.voltageSource.Vid);
						await System.Threading.Tasks.Task.Delay(this.SampleIntervalMs * 5);
					}
					voltage = (int)(voltage * 1000.0);
					if (voltage > 1375.0)
					{
						voltage = 1375.0;
					}
					// With two groups the auto VID is capped by column 3; otherwise by column 1.
					if (this.ccdCount == 2)
					{
						if (voltage > long.Parse(this.profileGrid[2, 3].Value.ToString()))
						{
							voltage = long.Parse(this.profileGrid[2, 3].Value.ToString());
						}
					}
					else if (voltage > long.Parse(this.profileGrid[2, 1].Value.ToString()))
					{
						voltage = long.Parse(this.profileGrid[2, 1].Value.ToString());
					}
					this.WriteLog("Optimal VID found: " + voltage + "mV");
				}
				else if (this.ccdCount == 2)
				{
					// A manual VID comes from column 4 with two groups or column 2 with one. Any
					// other group count leaves voltage at 0.
					voltage = long.Parse(this.profileGrid[2, 4].Value.ToString());
				}
				else if (this.ccdCount == 1)
				{
					voltage = long.Parse(this.profileGrid[2, 2].Value.ToString());
				}
				if (ApplyFinalSettings && this.RunActive)
				{
					this.SetCoreState(4, 0, restore: false);
					await System.Threading.Tasks.Task.Delay(1000);
				}
				this.FindingOptimalFrequencyValues((int)voltage, out var frequency, out var tolerance);
				if (!this.RunActive)
				{
					return;
				}
				this.ResetCoreOffsets();
				this.SetAllCoresFrequency(this.MaxClockMhz);
				this.ApplyVid(voltage);
				this.SetStatus("Determining the optimal frequencies for group of the cores...");
				// Both groups start at the frequency from FindingOptimalFrequencyValues. After
				// BalanceLoop, the values left in ccdFrequencies are read as the results.
				this.ccdFrequencies[0] = frequency;
				if (this.ccdCount == 2)
				{
					this.ccdFrequencies[1] = frequency;
				}
				// Awaited, so the results below are read only after BalanceLoop returns.
				await this.BalanceLoop(this.coreVoltageTargets, tolerance);
				this.WriteLog("The process of determining the optimal frequencies is complete!");
				if (ApplyFinalSettings)
				{
					this.SetCoreState(4, 0, restore: true);
				}
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				if (this.RunActive)
				{
					this.WriteLog("Results:");
					this.WriteLog("VID: " + voltage + "mV");
					if (this.ccdCount == 2)
					{
						if (this.autoVid)
						{
							this.profileGrid[2, 4].Value = voltage;
						}
						// Each group is stored 125 MHz below its balanced frequency, a wider
						// margin than the 100 MHz used by the per-group methods. Example: 4600
						// becomes 4475.
						this.profileGrid[3, 4].Value = this.ccdFrequencies[0] - 125;
						this.profileGrid[4, 4].Value = this.ccdFrequencies[1] - 125;
						this.WriteLog("CCD1 FREQUENCY: " + long.Parse(this.profileGrid[3, 4].Value.ToString()) + "MHz");
						this.WriteLog("CCD2 FREQUENCY: " + long.Parse(this.profileGrid[4, 4].Value.ToString()) + "MHz");
					}
					else
					{
						if (this.autoVid)
						{
							this.profileGrid[2, 2].Value = voltage;
						}
						// With a single group, the VID goes to column 2 and the frequency to row 3
						// of that column.
						this.profileGrid[3, 2].Value = this.ccdFrequencies[0] - 125;
						this.WriteLog("CCD1 FREQUENCY: " + long.Parse(this.profileGrid[3, 2].Value.ToString()) + "MHz");
					}
					this.SetStatus("Filling in the tables by the obtained results...");
					this.SetStatus("ALL (AVX) profile successfully created!");
					this.WriteLog("\n");
				}
			}
			catch (System.Exception ex)
			{
				this.SetTestActive(active: false);
				this.RestoreDefaults();
				// Logged under its own tag, separate from the per-group methods.
				this.WriteLog("ProfileCreationAVX2");
				this.WriteLog(ex.ToString());
			}
		}
	}
}
