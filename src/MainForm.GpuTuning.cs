using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// The members of the GPU diagnostics (MainForm.GpuTuningRun RunGpuTuning and the Kombustor comparison
	/// passes in MainForm.CoreSweepAndKombustorTest / MainForm.KombustorComparison): the options the TuningRunner dialog writes, the
	/// targets, the PowerPlay writes of a tuning step, the Kombustor log check and the statistics
	/// of a step.
	/// </summary>
	public partial class MainForm : Form
	{
		#region Options written by TuningRunner.Configure (saved in Settings2.ini, section GPU_DIAGNOSTICS)

		/// <summary>Test #1 (maximum frequencies, Kombustor phong donut): name and duration in seconds.</summary>
		private string GpuTest1Name = "Phong donut";
		private int GpuTest1Duration = 60;

		/// <summary>Test #2 (minimum frequencies, Kombustor furry torus): name and duration in seconds.</summary>
		private string GpuTest2Name = "Furry torus";
		private int GpuTest2Duration = 60;

		/// <summary>Kombustor benchmark before and after the search, results compared.</summary>
		private bool GpuCompareBenchmark;

		/// <summary>Pre-step: the curve offsets start from the factory table.</summary>
		private bool GpuResetCurve;

		/// <summary>Pre-step: the VRAM search starts from the highest VRAM clock.</summary>
		private bool GpuVramFromMax;

		/// <summary>Undervolting: highest core frequency (MHz), start offset and step (mV), power offset (%).</summary>
		private int GpuUvMaxFrequency;
		private int GpuUvStartOffset;
		private int GpuUvStep = 5;
		private int GpuUvPowerOffset;

		/// <summary>Overclocking: core VID (mV), start offset and step (mV), power offset (%).</summary>
		private int GpuOcVid;
		private int GpuOcStartOffset;
		private int GpuOcStep = 5;
		private int GpuOcPowerOffset;

		/// <summary>VRAM clock of the run, MHz; the VRAM search lowers it.</summary>
		private int GpuVramClock;

		/// <summary>The card's limits the dialog bounded the values by (kept with the results).</summary>
		private int GpuCoreClockLimit;
		private int GpuCoreClockFloor;
		private int GpuVramClockLimit;
		private int GpuVramClockFloor;
		private int GpuPowerLimit;
		private int GpuVidMax;
		private int GpuVidMin;
		private int GpuFanLimit;

		#endregion

		#region Run state

		/// <summary>Step counter of the searches ("STEP #n"), shared by the CPU and GPU searches.</summary>
		private int stepNumber;

		/// <summary>The Kombustor comparison: the pass before the search and the pass after it.</summary>
		private BenchmarkResult defaultResult;
		private BenchmarkResult tunedResult;

		/// <summary>Targets of the run: VRAM clock at the start, highest core frequency (MHz), core VID (mV), power offset (%).</summary>
		private int gpuStartVramClock;
		private int gpuTargetFrequency;
		private int gpuTargetVid;
		private int gpuTargetPowerOffset;

		/// <summary>The GPU's table as it was before the run; a stopped run puts it back.</summary>
		private PowerPlayTable gpuTableBeforeRun;

		/// <summary>A GPU profile is applied (ResetUiAsync switches it off).</summary>
		private bool ProfileApplied;

		/// <summary>The limits of a GPU's working table the search works within (Layout = 1 or 3, CoreMax = the curve-frequency limit).</summary>
		private sealed class GpuTableLimits
		{
			private readonly PowerPlayTable table;

			public GpuTableLimits(PowerPlayTable table)
			{
				this.table = table;
			}

			public int Layout
			{
				get { return this.table.Layout; }
			}

			public int MemoryMin
			{
				get { return this.table.MinMemClock; }
			}

			public int MemoryMax
			{
				get { return this.table.MaxMemClock; }
			}

			public int CoreMin
			{
				get { return this.table.MinCoreClock; }
			}

			public int CoreMax
			{
				get { return this.table.MaxCoreClock; }
			}
		}

		private GpuTableLimits[] GpuLimits
		{
			get { return this.powerTables.Select(table => table == null ? null : new GpuTableLimits(table)).ToArray(); }
		}

		/// <summary>Commands of the step statistics: start, add a sample, print after a VRAM step, print after a core step.</summary>
		private enum StepStatisticsCommand
		{
			Start,
			AddSample,
			PrintVramStep,
			PrintCoreStep
		}

		#endregion

		#region Settings

		private void SaveGpuDialogSettings()
		{
			const string section = "GPU_DIAGNOSTICS";
			this.SettingsStore.WriteValue("UNDERVOLTING", this.GpuUndervolting.ToString(), 2, section);
			this.SettingsStore.WriteValue("TEST1_NAME", this.GpuTest1Name, 2, section);
			this.SettingsStore.WriteValue("TEST1_DURATION", this.GpuTest1Duration.ToString(), 2, section);
			this.SettingsStore.WriteValue("TEST2_NAME", this.GpuTest2Name, 2, section);
			this.SettingsStore.WriteValue("TEST2_DURATION", this.GpuTest2Duration.ToString(), 2, section);
			this.SettingsStore.WriteValue("COMPARE", this.GpuCompareBenchmark.ToString(), 2, section);
			this.SettingsStore.WriteValue("RESET_CURVE", this.GpuResetCurve.ToString(), 2, section);
			this.SettingsStore.WriteValue("VRAM_FROM_MAX", this.GpuVramFromMax.ToString(), 2, section);
			this.SettingsStore.WriteValue("UV_MAX_FREQ", this.GpuUvMaxFrequency.ToString(), 2, section);
			this.SettingsStore.WriteValue("UV_START", this.GpuUvStartOffset.ToString(), 2, section);
			this.SettingsStore.WriteValue("UV_STEP", this.GpuUvStep.ToString(), 2, section);
			this.SettingsStore.WriteValue("UV_POWER", this.GpuUvPowerOffset.ToString(), 2, section);
			this.SettingsStore.WriteValue("OC_VID", this.GpuOcVid.ToString(), 2, section);
			this.SettingsStore.WriteValue("OC_START", this.GpuOcStartOffset.ToString(), 2, section);
			this.SettingsStore.WriteValue("OC_STEP", this.GpuOcStep.ToString(), 2, section);
			this.SettingsStore.WriteValue("OC_POWER", this.GpuOcPowerOffset.ToString(), 2, section);
			this.SettingsStore.WriteValue("VRAM", this.GpuVramClock.ToString(), 2, section);
		}

		private void LoadGpuDialogSettings()
		{
			const string section = "GPU_DIAGNOSTICS";
			bool flag;
			if (bool.TryParse(this.SettingsStore.ReadValue("UNDERVOLTING", 2, section), out flag))
			{
				this.GpuUndervolting = flag;
			}
			this.GpuTest1Name = this.SettingsStore.ReadValue("TEST1_NAME", 2, section) ?? this.GpuTest1Name;
			this.GpuTest2Name = this.SettingsStore.ReadValue("TEST2_NAME", 2, section) ?? this.GpuTest2Name;
			this.GpuTest1Duration = this.ReadGpuNumber("TEST1_DURATION", this.GpuTest1Duration);
			this.GpuTest2Duration = this.ReadGpuNumber("TEST2_DURATION", this.GpuTest2Duration);
			if (bool.TryParse(this.SettingsStore.ReadValue("COMPARE", 2, section), out flag))
			{
				this.GpuCompareBenchmark = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("RESET_CURVE", 2, section), out flag))
			{
				this.GpuResetCurve = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("VRAM_FROM_MAX", 2, section), out flag))
			{
				this.GpuVramFromMax = flag;
			}
			this.GpuUvMaxFrequency = this.ReadGpuNumber("UV_MAX_FREQ", this.GpuUvMaxFrequency);
			this.GpuUvStartOffset = this.ReadGpuNumber("UV_START", this.GpuUvStartOffset);
			this.GpuUvStep = this.ReadGpuNumber("UV_STEP", this.GpuUvStep);
			this.GpuUvPowerOffset = this.ReadGpuNumber("UV_POWER", this.GpuUvPowerOffset);
			this.GpuOcVid = this.ReadGpuNumber("OC_VID", this.GpuOcVid);
			this.GpuOcStartOffset = this.ReadGpuNumber("OC_START", this.GpuOcStartOffset);
			this.GpuOcStep = this.ReadGpuNumber("OC_STEP", this.GpuOcStep);
			this.GpuOcPowerOffset = this.ReadGpuNumber("OC_POWER", this.GpuOcPowerOffset);
			this.GpuVramClock = this.ReadGpuNumber("VRAM", this.GpuVramClock);
		}

		private int ReadGpuNumber(string key, int fallback)
		{
			int value;
			return int.TryParse(this.SettingsStore.ReadValue(key, 2, "GPU_DIAGNOSTICS"), out value) ? value : fallback;
		}

		#endregion

		#region Steps of a GPU run

		/// <summary>Before a Kombustor start: a Kombustor left running is closed and its old log deleted.</summary>
		private void PrepareBenchmark()
		{
			MainForm.KillProcesses("MSI-Kombustor-x64", 5000);
			string log = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64\\_kombustor_log.txt";
			try
			{
				if (File.Exists(log))
				{
					File.Delete(log);
				}
			}
			catch (IOException)
			{
			}
		}

		/// <summary>Start of a GPU run: the table is kept for a stop, the GPU selector shows the GPU, the counters start.</summary>
		private void PrepareGpuDiagnostics()
		{
			this.GpuBusy = true;
			this.stepNumber = 1;
			this.defaultResult = default(BenchmarkResult);
			this.tunedResult = default(BenchmarkResult);
			this.gpuTableBeforeRun = this.powerTables[this.SelectedGpu] != null ? this.powerTables[this.SelectedGpu].Clone() : null;
			if (this.GpuVramClock <= 0 && this.powerTables[this.SelectedGpu] != null)
			{
				this.GpuVramClock = this.powerTables[this.SelectedGpu].MemClock;
			}
			this.profileDropdown.Text = this.SelectedGpu.ToString();
			this.PrepareBenchmark();
		}

		/// <summary>The path the table of a GPU is written through (registry file, DumpGPU\temp_N.pp).</summary>
		private string GpuTableFile(int gpu)
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + gpu + ".pp";
		}

		/// <summary>Writes the working table of the GPU to the registry and restarts the driver so it runs with it.</summary>
		private async Task ApplyGpuTableAsync()
		{
			string file = this.GpuTableFile(this.SelectedGpu);
			MainForm.SavePowerTable(file);
			MainForm.WriteTable(this.powerTables[this.SelectedGpu]);
			MainForm.ApplyTableFile(file);
			await this.RefreshGpuAsync();
		}

		/// <summary>
		/// Before each Kombustor start: the VRAM clock and power offset of the run (and the highest
		/// core frequency when undervolting, the core VID when overclocking) go into the table;
		/// only when that changes the table, it is written and the driver restarted.
		/// </summary>
		private void ApplyGpuTargets()
		{
			PowerPlayTable table = this.powerTables[this.SelectedGpu];
			uint[] before = (uint[])table.Data.Clone();
			table.MemClock = Math.Max(table.MinMemClock, Math.Min(table.MaxMemClock, this.GpuVramClock));
			table.PowerOffset = Math.Max(-table.MaxPowerOffset, Math.Min(table.MaxPowerOffset, this.gpuTargetPowerOffset));
			if (this.GpuUndervolting && this.gpuTargetFrequency > 0)
			{
				// Word 3 (GFX clock max): the curve is capped at the target frequency.
				table.Data[3] = (uint)this.gpuTargetFrequency;
			}
			else if (!this.GpuUndervolting && this.gpuTargetVid > 0)
			{
				// Word 13 (VID max): the curve top gets the target voltage.
				table.Data[13] = (uint)this.gpuTargetVid;
			}
			if (before.SequenceEqual(table.Data))
			{
				return;
			}
			string file = this.GpuTableFile(this.SelectedGpu);
			this.StopGpuDriver(this.SelectedGpu);
			MainForm.SavePowerTable(file);
			MainForm.WriteTable(table);
			MainForm.ApplyTableFile(file);
			this.StartGpuDriver(this.SelectedGpu);
			DateTime deadline = DateTime.Now.AddSeconds(30);
			while (DateTime.Now < deadline && !this.IsAdapterActive(this.ChannelAssignments[this.SelectedGpu]))
			{
				System.Threading.Thread.Sleep(250);
				Application.DoEvents();
			}
			this.UpdateGpuInfo(this.SelectedGpu);
			this.UpdateGpuControls();
		}

		/// <summary>After a stop: the GPU gets its table from before the run back (the factory table if there is none).</summary>
		private async Task RestoreGpuAfterStopAsync()
		{
			PowerPlayTable original = this.gpuTableBeforeRun ?? this.vbiosTables[this.SelectedGpu];
			if (original == null)
			{
				return;
			}
			this.powerTables[this.SelectedGpu] = original.Clone();
			await this.ApplyGpuTableAsync();
		}

		/// <summary>The curve offset of the working table, mV.</summary>
		private string CurveOffsetText()
		{
			return this.powerTables[this.SelectedGpu].CurveOffset.ToString();
		}

		/// <summary>Pre-step: the curve settings of the working table go back to those of the factory table.</summary>
		private void ResetCurveToFactory()
		{
			PowerPlayTable factory = this.vbiosTables[this.SelectedGpu];
			PowerPlayTable table = this.powerTables[this.SelectedGpu];
			if (factory == null)
			{
				return;
			}
			Array.Copy(factory.SingleCurveOffsetEnabled, table.SingleCurveOffsetEnabled, table.SingleCurveOffsetEnabled.Length);
			Array.Copy(factory.SingleCurveOffset, table.SingleCurveOffset, table.SingleCurveOffset.Length);
			Array.Copy(factory.CurvePointOffsets, table.CurvePointOffsets, table.CurvePointOffsets.Length);
			this.WriteLog("The curve offsets start from the factory table.");
		}

		/// <summary>Pre-step: the VRAM search starts at the highest VRAM clock of the table.</summary>
		private void StartVramFromMaximum()
		{
			this.GpuVramClock = this.powerTables[this.SelectedGpu].MaxMemClock;
			this.gpuStartVramClock = this.GpuVramClock;
			this.WriteLog("The VRAM search starts from " + this.GpuVramClock + "MHz.");
		}

		/// <summary>Waits until the GPU activity reaches loadPct %, at most timeoutSec seconds (or until the run is stopped).</summary>
		private async Task WaitForLoadAsync(int loadPct, int timeoutSec)
		{
			DateTime deadline = DateTime.Now.AddSeconds(timeoutSec);
			while (DateTime.Now < deadline && this.RunActive && Telemetry.Current.Sensors[19] < loadPct)
			{
				await Task.Delay(1000);
			}
		}

		/// <summary>
		/// The errors Kombustor logged in the last test: the artifact scanner's counts plus the
		/// ERROR lines (a lost device). 0 = clean; -1 = there is no log (no test ran).
		/// </summary>
		private int CountKombustorErrors(string logPath)
		{
			string text;
			try
			{
				if (!File.Exists(logPath))
				{
					return -1;
				}
				using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (StreamReader reader = new StreamReader(stream))
				{
					text = reader.ReadToEnd();
				}
			}
			catch (IOException)
			{
				return -1;
			}
			int errors = 0;
			foreach (Match match in Regex.Matches(text, @"artifact scanner: (\d+) errors"))
			{
				errors += int.Parse(match.Groups[1].Value);
			}
			errors += Regex.Matches(text, @"\bERROR\b").Count;
			return errors;
		}

		/// <summary>When the display driver of the GPU was last seen failing.</summary>
		private DateTime lastDriverFailure = DateTime.MinValue;

		/// <summary>
		/// True when the display driver failed (TDR) after since: the adapter is found inactive
		/// (the driver is recovering) or the System event log has event 4101 of the source
		/// "Display". With log set, the failure time goes to the log.
		/// </summary>
		private bool DriverFailedSince(DateTime since, bool log)
		{
			int adapter = this.ChannelAssignments[this.SelectedGpu];
			if (adapter != -1 && !this.IsAdapterActive(adapter))
			{
				this.lastDriverFailure = DateTime.Now;
			}
			try
			{
				using (EventLog system = new EventLog("System"))
				{
					foreach (EventLogEntry entry in system.Entries)
					{
						if (entry.Source == "Display" && (entry.InstanceId & 0xFFFF) == 4101 && entry.TimeGenerated > this.lastDriverFailure)
						{
							this.lastDriverFailure = entry.TimeGenerated;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			if (this.lastDriverFailure <= since)
			{
				return false;
			}
			if (log)
			{
				this.WriteLog("The video driver stopped responding at " + this.lastDriverFailure.ToString("HH:mm:ss") + ".");
			}
			return true;
		}

		private static void AddSample(ref double[] series, int index, double value)
		{
			if (series.Length <= index)
			{
				Array.Resize(ref series, index + 16);
			}
			series[index] = value;
		}

		/// <summary>
		/// The readings of a test step: start (Start, room for durationSec samples), a sample each
		/// second (AddSample), the averages and peaks after a VRAM step (PrintVramStep) or a core step (PrintCoreStep).
		/// </summary>
		private void GpuStepStatistics(StepStatisticsCommand command, int durationSec, ref int count, ref double[] power, ref double[] coreClock, ref double[] memClock, ref double[] edgeTemp, ref double[] hotspotTemp, ref double[] coreVoltage, ref double[] activity, ref double[] fan)
		{
			switch (command)
			{
				case StepStatisticsCommand.Start:
					count = 0;
					power = new double[durationSec + 1];
					coreClock = new double[durationSec + 1];
					memClock = new double[durationSec + 1];
					edgeTemp = new double[durationSec + 1];
					hotspotTemp = new double[durationSec + 1];
					coreVoltage = new double[durationSec + 1];
					activity = new double[durationSec + 1];
					fan = new double[durationSec + 1];
					break;
				case StepStatisticsCommand.AddSample:
					int[] sensors = Telemetry.Current.Sensors;
					AddSample(ref power, count, sensors[23]);
					AddSample(ref coreClock, count, sensors[1]);
					AddSample(ref memClock, count, sensors[2]);
					AddSample(ref edgeTemp, count, sensors[8]);
					AddSample(ref hotspotTemp, count, sensors[27]);
					AddSample(ref coreVoltage, count, sensors[21]);
					AddSample(ref activity, count, sensors[19]);
					AddSample(ref fan, count, sensors[15]);
					count++;
					break;
				default:
					if (count == 0)
					{
						this.WriteLog("No readings were taken in this step.");
						break;
					}
					int n = count;
					Func<double[], double> average = series => Math.Round(series.Take(n).Average(), 0);
					Func<double[], double> peak = series => series.Take(n).Max();
					if (command == StepStatisticsCommand.PrintVramStep)
					{
						this.WriteLog("AVG TBP: " + average(power) + "W    AVG VRAM FREQ: " + average(memClock) + "MHz    AVG GPU LOAD: " + average(activity) + "%");
					}
					else
					{
						this.WriteLog("AVG TBP: " + average(power) + "W    AVG CORE FREQ: " + average(coreClock) + "MHz    AVG CORE VOLTAGE: " + average(coreVoltage) + "mV    AVG GPU LOAD: " + average(activity) + "%");
					}
					this.WriteLog("MAX EDGE TEMP: " + peak(edgeTemp) + "°C    MAX HOTSPOT TEMP: " + peak(hotspotTemp) + "°C    MAX FAN: " + peak(fan) + "%");
					break;
			}
		}

		/// <summary>The results of the GPU run are kept: settings section GPU{n} and LOGS\DIAGNOSTICS.txt.</summary>
		private void SaveGpuResults()
		{
			string section = "GPU" + this.SelectedGpu;
			string mode = this.GpuUndervolting ? "UNDERVOLTING" : "OVERCLOCKING";
			this.SettingsStore.WriteValue("MODE", mode, 2, section);
			this.SettingsStore.WriteValue("CURVE_OFFSET", this.CurveOffsetText(), 2, section);
			this.SettingsStore.WriteValue("VRAM_FREQ", this.GpuVramClock.ToString(), 2, section);
			this.SettingsStore.WriteValue("TARGET_FREQ", this.gpuTargetFrequency.ToString(), 2, section);
			this.SettingsStore.WriteValue("TARGET_VID", this.gpuTargetVid.ToString(), 2, section);
			this.SettingsStore.WriteValue("POWER_OFFSET", this.gpuTargetPowerOffset.ToString(), 2, section);
			this.SettingsStore.WriteValue("LIMITS", string.Join(",", new int[] { this.GpuCoreClockFloor, this.GpuCoreClockLimit, this.GpuVramClockFloor, this.GpuVramClockLimit, this.GpuPowerLimit, this.GpuVidMin, this.GpuVidMax, this.GpuFanLimit }.Select(value => value.ToString()).ToArray()), 2, section);
			string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LOGS", "DIAGNOSTICS.txt");
			File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\tGPU " + this.SelectedGpu + "\t" + mode + " CURVE OFFSET " + this.CurveOffsetText() + "mV VRAM " + this.GpuVramClock + "MHz POWER " + this.gpuTargetPowerOffset + "%" + Environment.NewLine);
		}

		/// <summary>Shows the results of the GPU run on the RESULTS page.</summary>
		private void UpdateGpuResultsView()
		{
			this.diagnosticResultsGrid.Columns.Clear();
			foreach (string column in new string[] { "GPU", "MODE", "CURVE OFFSET mV", "MAX CURVE FREQ MHz", "TARGET FREQ MHz", "TARGET VID mV", "POWER %", "VRAM MHz" })
			{
				this.diagnosticResultsGrid.Columns.Add(column.Replace(" ", ""), column);
			}
			this.diagnosticResultsGrid.Rows.Clear();
			this.diagnosticResultsGrid.Rows.Add(this.SelectedGpu, this.GpuUndervolting ? "UV" : "OC", this.CurveOffsetText(), Telemetry.Gpus[this.SelectedGpu].CurveMaxFrequency, this.gpuTargetFrequency, this.gpuTargetVid, this.gpuTargetPowerOffset, this.GpuVramClock);
		}

		/// <summary>The GPU page shows the settings of the tuned GPU again (GPU-only systems).</summary>
		private void RefreshProfile()
		{
			this.SuppressEvents = true;
			this.LoadGpuSettings(this.SelectedGpu);
			this.SuppressEvents = false;
			this.RefreshProfileUi();
		}

		/// <summary>The profile check box follows ProfileApplied; the status line names the profile in use.</summary>
		private void RefreshProfileUi()
		{
			this.SuppressEvents = true;
			this.ProfileCheckBox.Checked = this.ProfileApplied;
			this.SuppressEvents = false;
			this.SetStatus(this.ProfileApplied ? "GPU profile: " + this.ProfileComboBox.Text : "GPU profile: off");
		}

		/// <summary>A GPU override in force is taken back: the GPU gets its saved settings.</summary>
		private void ResetGpuOverrides()
		{
			this.GpuOverridesActive = false;
			this.SuppressEvents = true;
			this.LoadGpuSettings(this.SelectedGpu);
			this.SuppressEvents = false;
		}

		#endregion

	}
}
