using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// The members of the CPU diagnostic stages: the Curve Optimizer search (MainForm.CurveOptimizerSearch, stage 1),
	/// Hybrid OC (MainForm.HybridOC, stage 2), the profile run RunDiagnostics(bool) and the two background
	/// loops (MainForm.ProfileRunAndLoops).
	/// </summary>
	public partial class MainForm : Form
	{
		#region Curve Optimizer search state (MainForm.CurveOptimizerSearch) and Hybrid OC state (MainForm.HybridOC)

		/// <summary>Phase of the CO search now running: 1 per core, 2 Cinebench per core, 3 all cores, 4 HOC per core. Saved for a resume.</summary>
		private int testMode;

		private int[] coSearchValueArray;
		private bool[] coreCorrectionArray;
		private int[] loadedCorrectionArray;
		private int[] coSearchStartArray;

		/// <summary>CO steps down by this much after each clean pass of phase 1.</summary>
		private int coSearchStepDown = 5;

		/// <summary>Phase 2: each core is also checked with a single-thread Cinebench run.</summary>
		private bool coSearchCinebench;

		/// <summary>Phase 3: all selected cores are tested together with an all-core Prime95 load.</summary>
		private bool coSearchAllCore = true;

		/// <summary>Either of these skips phase 4 (the HOC search of each core).</summary>
		private bool coSearchSkipHoc;
		private bool coSearchNoHoc;

		/// <summary>Phase 6: RunCoreSweep (the changes with respect to CO 0) after the search.</summary>
		private bool coSearchCoreSweep;

		/// <summary>Phase 3 starts every selected core this much above its phase 1 result and lowers it by 2 a clean round.</summary>
		private int coSearchAllCoreOffset;

		/// <summary>Limits written to the SMU for the tests: PPT (W), EDC (A), TDC (A), THM (°C), the second THM of the middle profile stages, Fmax (MHz). 0 for EDC/TDC means no limit.</summary>
		private int valPPT;
		private int valEDC;
		private int valTDC;
		private int valTemp;
		private int valTemp2;
		private int valFreqMax;

		/// <summary>AMD Curve Optimizer value of each core while the search runs (index = core number).</summary>
		private int[] coSearchValues
		{
			get { return this.PerCoreArray(ref this.coSearchValueArray); }
			set { this.coSearchValueArray = value; }
		}

		/// <summary>Per core: the search (or Hybrid OC) has settled this core.</summary>
		private bool[] coreCorrections
		{
			get { return this.PerCoreFlags(ref this.coreCorrectionArray); }
			set { this.coreCorrectionArray = value; }
		}

		/// <summary>The Curve Optimizer table, one value a hardware core (reached through coreMap): loaded at start-up, the search starts from it and writes its result back.</summary>
		private int[] loadedCorrections
		{
			get { return this.PerCoreArray(ref this.loadedCorrectionArray); }
			set { this.loadedCorrectionArray = value; }
		}

		/// <summary>Start value of each selected core for the next search; it gets the search result.</summary>
		private int[] coSearchStartValues
		{
			get { return this.PerCoreArray(ref this.coSearchStartArray); }
			set { this.coSearchStartArray = value; }
		}

		private bool[] PerCoreFlags(ref bool[] values)
		{
			if (values == null || values.Length < this.coreCount)
			{
				bool[] sized = new bool[this.coreCount];
				if (values != null)
				{
					Array.Copy(values, sized, values.Length);
				}
				values = sized;
			}
			return values;
		}

		#endregion

		#region Members of the CO search and Hybrid OC

		/// <summary>The MODE label of a test channel, after the instruction set WriteStressConfig gives Prime95.</summary>
		private string GetTypeLabel(int channel)
		{
			switch (this.ChannelModes[channel])
			{
				case 1:
					return "SSE";
				case 2:
					return "AVX";
				case 3:
					return "AVX2";
				default:
					return "AVX2+FMA3";
			}
		}

		/// <summary>The SMT label of a test channel.</summary>
		private string GetSmtLabel(int channel)
		{
			return this.ChannelSmt[channel] ? "ON" : "OFF";
		}

		/// <summary>After a "FATAL ERROR" the results file is removed (up to four tries, 333 ms apart, while Prime95 may still hold it), so that the next test starts clean.</summary>
		private async Task DeleteResultsFileAsync()
		{
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95\\results.txt";
			for (int attempt = 0; attempt < 4 && File.Exists(path); attempt++)
			{
				try
				{
					File.Delete(path);
					break;
				}
				catch
				{
					await Task.Delay(333);
				}
			}
		}

		/// <summary>Exception handler of a search phase: the run stops and the hardware and the window are put back.</summary>
		private void HandleSearchException()
		{
			if (this.RunActive)
			{
				this.WriteLog("An exception arose in phase " + this.testMode + "!");
			}
			this.RunActive = false;
			this.SetCoreState(4, 0, true);
			this.SetTestActive(false);
			this.pauseButton.Enabled = false;
			this.progressBar.Value = 0;
			this.RestoreControls();
		}

		/// <summary>Start of a phase 3 round: the step and the CO of every selected core go to the log.</summary>
		private void LogPhaseThreeStep()
		{
			this.WriteLog("\n");
			this.WriteLog("STEP #" + this.stepNumber + " PHASE: " + this.testMode);
			for (int core = 0; core < this.coreCount; core++)
			{
				if (this.TestedCores[core])
				{
					this.WriteLog("CORE#" + (core + 1) + " AMD CO: " + this.coSearchValues[core]);
				}
			}
		}

		/// <summary>
		/// Marks a core as finished in the resume state (hoc false: phases 1 to 3, true: phase 4),
		/// so that a run cut off before the next core starts goes on with the next core. Phase 3
		/// passes the last core.
		/// </summary>
		private void MarkCoreFinished(bool hoc, int core)
		{
			this.SaveFinishedCore(hoc ? 4 : this.testMode, core);
		}

		/// <summary>
		/// The all-core statistics of a test, one entry a CCD: "Init" clears them, "Test" adds the
		/// present readings, "Print" writes the averages to the log and clears them for the next
		/// test. vddcr is the averaged core rail voltage.
		/// </summary>
		private void CcdStatistics(string mode, ref double[] vids, ref double[] temperatures, ref double[] powers, ref int[] samples, ref double[] clocks, ref double[] peakClocks, ref double vddcr)
		{
			if (mode == "Init")
			{
				this.ClearCcdStatistics(vids, temperatures, powers, samples, clocks, peakClocks);
				vddcr = 0;
				return;
			}
			if (mode == "Test")
			{
				int total = samples.Sum();
				vddcr = (vddcr * total + this.voltageSource.TargetVoltage) / (total + 1);
				for (int core = 0; core < this.coreCount; core++)
				{
					int ccd = core < this.ccd0CoreCount ? 0 : 1;
					if (ccd >= samples.Length)
					{
						ccd = samples.Length - 1;
					}
					int count = samples[ccd];
					vids[ccd] = (vids[ccd] * count + this.telemetry.CoreVids[core]) / (count + 1);
					temperatures[ccd] = (temperatures[ccd] * count + this.telemetry.CoreTemperatures[core]) / (count + 1);
					powers[ccd] = (powers[ccd] * count + this.telemetry.CorePowers[core]) / (count + 1);
					clocks[ccd] = (clocks[ccd] * count + this.telemetry.CoreFrequencies[core]) / (count + 1);
					peakClocks[ccd] = Math.Max(peakClocks[ccd], this.telemetry.CoreFrequencies[core]);
					samples[ccd] = count + 1;
				}
				return;
			}
			if (mode == "Print")
			{
				for (int ccd = 0; ccd < samples.Length; ccd++)
				{
					if (samples[ccd] > 0)
					{
						this.WriteLog("CCD#" + (ccd + 1) + "    VDDCR: " + Math.Round(vddcr, 3) + "    TARGET DLDO VID: " + Math.Round(vids[ccd], 3) + "    FREQUENCY: " + Math.Round(clocks[ccd], 0) + " (MAX " + Math.Round(peakClocks[ccd], 0) + ")    TEMPERATURE: " + Math.Round(temperatures[ccd], 1) + "    POWER: " + Math.Round(powers[ccd], 1));
					}
				}
				this.ClearCcdStatistics(vids, temperatures, powers, samples, clocks, peakClocks);
				vddcr = 0;
			}
		}

		private void ClearCcdStatistics(double[] vids, double[] temperatures, double[] powers, int[] samples, double[] clocks, double[] peakClocks)
		{
			Array.Clear(vids, 0, vids.Length);
			Array.Clear(temperatures, 0, temperatures.Length);
			Array.Clear(powers, 0, powers.Length);
			Array.Clear(samples, 0, samples.Length);
			Array.Clear(clocks, 0, clocks.Length);
			Array.Clear(peakClocks, 0, peakClocks.Length);
		}

		/// <summary>Saves the Curve Optimizer table (the search result) to the settings, where LoadCurveOptimizer finds it at the next start.</summary>
		private void SaveCurveOptimizer()
		{
			this.SettingsStore.WriteValue("CO_VALUES", string.Join(",", this.loadedCorrections.Select(value => value.ToString()).ToArray()), 1, "CO");
			this.SettingsStore.WriteValue("CO_START_VALUES", string.Join(",", this.coSearchStartValues.Select(value => value.ToString()).ToArray()), 1, "CO");
			this.WriteLog("Curve Optimizer values saved: " + string.Join(" ", this.loadedCorrections.Select(value => value.ToString()).ToArray()));
		}

		/// <summary>Start-up (after detection): the saved Curve Optimizer table, the start values of the search, and the test targets still unset.</summary>
		private void LoadCurveOptimizer()
		{
			this.loadedCorrections = this.ParseValues(this.SettingsStore.ReadValue("CO_VALUES", 1, "CO"), 0);
			this.coSearchStartValues = this.ParseValues(this.SettingsStore.ReadValue("CO_START_VALUES", 1, "CO"), 0);
			this.coSearchValues = (int[])this.loadedCorrections.Clone();
			this.coreCorrections = new bool[this.coreCount];
			// Targets not set by the saved diagnostic settings start at the stock limits.
			if (this.valPPT <= 0)
			{
				this.valPPT = this.StockPpt;
			}
			if (this.valTemp <= 0)
			{
				this.valTemp = this.StockTemp;
			}
			if (this.valTemp2 <= 0)
			{
				this.valTemp2 = this.valTemp;
			}
			if (this.valFreqMax <= 0)
			{
				this.valFreqMax = this.StockFmax;
			}
		}

		/// <summary>A comma list of integers, one a core; missing or unreadable entries take the default.</summary>
		private int[] ParseValues(string text, int defaultValue)
		{
			int[] values = new int[this.coreCount];
			string[] parts = string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
			for (int core = 0; core < values.Length; core++)
			{
				int value;
				values[core] = core < parts.Length && int.TryParse(parts[core].Trim(), out value) ? value : defaultValue;
			}
			return values;
		}

		/// <summary>Hybrid OC resume after a pause: the CCD clocks found so far are applied again.</summary>
		private void ApplyAllCoreSettings()
		{
			if (this.ccdCount == 2)
			{
				this.ApplyCcdFrequency(0);
				this.ApplyCcdFrequency(1);
			}
			else
			{
				this.SetAllCoresFrequency(this.ccdFrequencies[0]);
			}
		}

		/// <summary>Reached from the pause handler when the program may no longer run tests: the pause and the run end.</summary>
		private void HandleCannotRun()
		{
			this.AbortRequested = false;
			this.RunActive = false;
		}

		#endregion

		#region RunDiagnostics(bool) (MainForm.ProfileRunAndLoops)

		/// <summary>The length of the log when the profile stages last started (ValidateProfileInput); SaveStageResults(3) counts the profiles created after it.</summary>
		private int profileStageLogStart;

		/// <summary>
		/// Checks the profile input before the profile stages run: every VID the stages read from the
		/// profile grid must be a whole number of mV (in Auto VID mode an empty cell is allowed, the
		/// stage measures it, except on the CUSTOM rows, whose stages always read it), and the
		/// targets must be in range. The profile stages start here, so the log position is kept.
		/// </summary>
		private bool ValidateProfileInput()
		{
			lock (this.LogLock)
			{
				this.profileStageLogStart = this.LogLines.Count;
			}
			if (this.coreCount <= 0 || this.profileGrid.Rows.Count == 0)
			{
				return false;
			}
			foreach (DataGridViewRow row in this.profileGrid.Rows)
			{
				if (row.IsNewRow)
				{
					continue;
				}
				object cell = row.Cells[2].Value;
				string text = cell == null ? "" : cell.ToString().Trim();
				long vid;
				if (text.Length == 0)
				{
					if (!this.autoVid || Convert.ToString(row.Cells[1].Value).StartsWith("CUSTOM"))
					{
						return false;
					}
				}
				else if (!long.TryParse(text, out vid) || vid <= 0)
				{
					return false;
				}
			}
			return this.valPPT >= 0 && this.valEDC >= 0 && this.valTDC >= 0 && this.valTemp >= 0 && this.valTemp2 >= 0 && this.valFreqMax >= 0;
		}

		#endregion

		#region RefreshLoop and OverrideLoop (MainForm.ProfileRunAndLoops)

		/// <summary>Period of the window refresh in RefreshLoop, in ms (the GPU readings are polled every 500 ms).</summary>
		private int uiRefreshIntervalMs = 500;

		/// <summary>OverrideLoop: true = the processes that load the CPU get the override (from the process snapshot); false = the processes named in ProcessNames.</summary>
		private bool overrideLoadedProcesses;

		/// <summary>OverrideLoop, name mode: the running processes of ProcessNames are looked up again on every pass.</summary>
		private bool overrideRescan = true;

		/// <summary>Makes Telemetry.Current show the readings of the GPU in the given channel.</summary>
		private void SelectGpuReadings(int gpu)
		{
			if (gpu >= 0 && gpu < this.ChannelAssignments.Length && this.ChannelAssignments[gpu] != -1)
			{
				Telemetry.Select(this.ChannelAssignments[gpu]);
			}
		}

		/// <summary>The GPU clock, edge temperature, activity and board power (ADL sensors 1, 8, 19, 23) under the GPU page.</summary>
		private void ShowGpuReadings()
		{
			int[] sensors = Telemetry.Current.Sensors;
			if (sensors == null || sensors.Length <= 23)
			{
				return;
			}
			this.gpuReadingsLabel.Text = "GPU: " + sensors[1] + " MHz    " + sensors[8] + " °C    " + sensors[19] + " %    " + sensors[23] + " W";
		}

		/// <summary>
		/// Once at the start of OverrideLoop: the mode and the process names come from the settings
		/// (section OVERRIDE of Settings2.ini: OVERRIDE_LOADED=True|False, OVERRIDE_PROCESSES = a
		/// comma list of process names); the own process and the ExcludedNames are never overridden.
		/// </summary>
		private void PrepareOverrides()
		{
			bool loaded;
			if (bool.TryParse(this.SettingsStore.ReadValue("OVERRIDE_LOADED", 2, "OVERRIDE"), out loaded))
			{
				this.overrideLoadedProcesses = loaded;
			}
			lock (this.SyncRoot)
			{
				this.AddNames(this.ProcessNames, this.SettingsStore.ReadValue("OVERRIDE_PROCESSES", 2, "OVERRIDE"));
				int own = Process.GetCurrentProcess().Id;
				this.TrackedPids.Clear();
				this.TrackedPids.Add(own);
				this.RunningProcesses.Clear();
				this.ExcludedProcesses.Clear();
			}
		}

		private void AddNames(List<string> names, string list)
		{
			if (string.IsNullOrEmpty(list))
			{
				return;
			}
			foreach (string name in list.Split(','))
			{
				string trimmed = name.Trim();
				if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
				{
					trimmed = trimmed.Substring(0, trimmed.Length - 4);
				}
				if (trimmed.Length > 0 && !names.Contains(trimmed))
				{
					names.Add(trimmed);
				}
			}
		}

		/// <summary>
		/// Snapshot mode: every process that loads the CPU above the load share (and is not excluded
		/// or already handled) is confined to one logical processor a core, the first SMT thread.
		/// </summary>
		private void OverrideLoadedProcesses()
		{
			lock (this.SyncRoot)
			{
				for (int index = 0; index < MainForm.ProcessSnapshot.Count; index++)
				{
					int pid = (int)MainForm.ProcessSnapshot.ProcessIds[index];
					if (this.TrackedPids.Contains(pid))
					{
						continue;
					}
					this.TrackedPids.Add(pid);
					try
					{
						Process process = Process.GetProcessById(pid);
						if (this.ExcludedNames.Contains(process.ProcessName))
						{
							this.ExcludedProcesses.Add(process);
							continue;
						}
						this.ApplyOverride(process);
					}
					catch (Exception)
					{
					}
				}
				this.RunningProcesses.RemoveAll(process => this.HasExited(process));
				this.ExcludedProcesses.RemoveAll(process => this.HasExited(process));
			}
		}

		/// <summary>Name mode: looks up the running processes of the names in ProcessNames.</summary>
		private void FindOverrideProcesses()
		{
			lock (this.SyncRoot)
			{
				foreach (string name in this.ProcessNames)
				{
					foreach (Process process in Process.GetProcessesByName(name))
					{
						if (!this.TrackedPids.Contains(process.Id))
						{
							this.TrackedPids.Add(process.Id);
							this.RunningProcesses.Add(process);
						}
					}
				}
			}
		}

		/// <summary>Name mode: applies the override to the found processes that still run, and forgets the ones that ended.</summary>
		private void OverrideNamedProcesses()
		{
			lock (this.SyncRoot)
			{
				foreach (Process process in this.RunningProcesses.ToArray())
				{
					if (this.HasExited(process))
					{
						this.RunningProcesses.Remove(process);
						this.TrackedPids.Remove(process.Id);
					}
					else if (process.ProcessorAffinity != this.OverrideAffinity())
					{
						this.ApplyOverride(process);
					}
				}
			}
		}

		private void ApplyOverride(Process process)
		{
			try
			{
				process.ProcessorAffinity = this.OverrideAffinity();
				if (!this.RunningProcesses.Contains(process))
				{
					this.RunningProcesses.Add(process);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>One logical processor a core: the first SMT thread of every core.</summary>
		private IntPtr OverrideAffinity()
		{
			ulong mask = 0;
			for (int core = 0; core < this.coreCount; core++)
			{
				mask |= 1UL << (core * this.threadsPerCore);
			}
			return (IntPtr)(long)mask;
		}

		private bool HasExited(Process process)
		{
			try
			{
				return process.HasExited;
			}
			catch (Exception)
			{
				return true;
			}
		}

		#endregion
	}
}
