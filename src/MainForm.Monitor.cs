using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CoreTuning
{
	/// <summary>
	/// The failure review and its assistant (MainForm.FailureReviewAndBoostTest AnalyseFailure), the boost test and the
	/// benchmark menu (MainForm.FailureReviewAndBoostTest), the Cinebench comparison's helpers (MainForm.CinebenchComparison), the process
	/// watch loop (MainForm.FailureReviewAndBoostTest MonitorLoop) and the HYBRID OC / PBO2 / auto-apply / logging toggles.
	/// </summary>
	public partial class MainForm
	{
		/// <summary>The processes that used more than the load share at the last snapshot.</summary>
		public struct ProcessLoadSnapshot
		{
			public int Count;
			public uint[] ProcessIds;
		}

		/// <summary>Filled by TakeProcessSnapshot; MainForm.FailureReviewAndBoostTest and MainForm.CurveOptimizerSearch look for a test program's id in it.</summary>
		public static ProcessLoadSnapshot ProcessSnapshot;
		/// <summary>Share of the whole CPU (all logical processors = 100) a process must use to be listed.</summary>
		private static double LoadShare;
		private static Dictionary<int, TimeSpan> LastProcessorTimes = new Dictionary<int, TimeSpan>();
		private static DateTime LastSnapshotTime = DateTime.MinValue;
		/// <summary>Shortest time a load is measured over; quicker snapshots measure from the same earlier one.</summary>
		private const double MinimumSnapshotWindowMs = 250;
		private static readonly object SnapshotLock = new object();

		private bool ProfileModeEnabled;
		private bool PboMode;
		private bool autoApplyEnabled;
		private bool loggingEnabled;
		private bool CheckErrors = true;
		private DateTime LastErrorDate;
		private string LastErrorDateText = "";
		private bool ErrorDetected;
		private int ThresholdMode = 2;
		private int LoadThresholdA = 50;
		private int LoadThresholdB = 25;
		private int GameOffsetIndex = 8;
		private bool GameProfileEnabled = true;
		private bool IdleProfileEnabled;
		private bool AssistantActive;
		private bool SuspendMonitoring;
		private bool ProcessOverrideEnabled;
		private bool WatchedProcessActive;
		private bool GameProcessRunning;
		private bool HeavyProcessRunning;
		private MainForm.ProfileKind AppliedProfileKind = MainForm.ProfileKind.Off;
		/// <summary>The running processes of WatchedProcessNames (games) and of ExcludedNames, found by RefreshWatchedProcesses.</summary>
		private List<Process> WatchedProcesses = new List<Process>();
		private List<Process> ExcludedWatchedProcesses = new List<Process>();


		/// <summary>The "ALL (AVX)" profile, which the HYBRID OC comparison runs on, has its values.</summary>
		private bool avxProfileEnabled { get { return this.HasProfile(MainForm.ProfileKind.MultiThreaded); } }

		#region Process snapshot

		/// <summary>Sets the load share (percent of the whole CPU) above which TakeProcessSnapshot lists a process.</summary>
		public static void SetLoadShare(double percentOfTotalCpu)
		{
			MainForm.LoadShare = percentOfTotalCpu;
		}

		/// <summary>
		/// Lists the processes whose CPU time since the previous snapshot is above the load share.
		/// Snapshots less than MinimumSnapshotWindowMs apart measure from the same earlier one, so a
		/// short poll still spans enough clock ticks. A process seen for the first time is measured
		/// from that snapshot's time, so its whole CPU time counts once.
		/// </summary>
		public static void TakeProcessSnapshot(out ProcessLoadSnapshot snapshot)
		{
			lock (MainForm.SnapshotLock)
			{
				DateTime now = DateTime.UtcNow;
				double wallMs = (now - MainForm.LastSnapshotTime).TotalMilliseconds * Environment.ProcessorCount;
				List<uint> ids = new List<uint>();
				Dictionary<int, TimeSpan> times = new Dictionary<int, TimeSpan>();
				foreach (Process process in Process.GetProcesses())
				{
					try
					{
						TimeSpan used = MainForm.ProcessorTimeOf(process);
						TimeSpan before;
						times[process.Id] = used;
						if (!MainForm.LastProcessorTimes.TryGetValue(process.Id, out before))
						{
							before = TimeSpan.Zero;
						}
						if (MainForm.LastSnapshotTime != DateTime.MinValue && (used - before).TotalMilliseconds * 100.0 / wallMs > MainForm.LoadShare)
						{
							ids.Add((uint)process.Id);
						}
					}
					catch (Exception)
					{
					}
					process.Dispose();
				}
				if (MainForm.LastSnapshotTime == DateTime.MinValue || (now - MainForm.LastSnapshotTime).TotalMilliseconds >= MainForm.MinimumSnapshotWindowMs)
				{
					MainForm.LastProcessorTimes = times;
					MainForm.LastSnapshotTime = now;
				}
				snapshot.Count = ids.Count;
				snapshot.ProcessIds = ids.ToArray();
			}
		}

		/// <summary>
		/// CPU time of a process. Where /proc exists (Mono on Linux) it is read there, since Mono
		/// reports 0 for a running child of this program; elsewhere TotalProcessorTime.
		/// </summary>
		private static TimeSpan ProcessorTimeOf(Process process)
		{
			string stat = "/proc/" + process.Id + "/stat";
			if (File.Exists(stat))
			{
				string text = File.ReadAllText(stat);
				string[] fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
				// utime and stime (fields 14 and 15 of the line) in 10 ms clock ticks.
				return TimeSpan.FromMilliseconds((long.Parse(fields[11]) + long.Parse(fields[12])) * 10);
			}
			return process.TotalProcessorTime;
		}

		#endregion

		#region Settings and failure records

		/// <summary>Start-up: this part's settings, then the failure records AnalyseFailure reviews.</summary>
		private void LoadMonitorSettings()
		{
			this.CheckErrors = this.ReadSetting("CHECK_ERRORS", true);
			this.LastErrorDateText = this.SettingsStore.ReadValue("LAST_ERROR_DATE", 2, "SETTINGS") ?? "";
			this.ThresholdMode = this.ReadNumber("THRESHOLD_MODE", this.ThresholdMode);
			this.LoadThresholdA = this.ReadNumber("LOAD_THRESHOLD_A", this.LoadThresholdA);
			this.LoadThresholdB = this.ReadNumber("LOAD_THRESHOLD_B", this.LoadThresholdB);
			this.GameProfileEnabled = this.ReadSetting("GAME_PROFILE", true);
			this.IdleProfileEnabled = this.ReadSetting("IDLE_PROFILE", false);
			this.ProcessOverrideEnabled = this.ReadSetting("PROCESS_OVERRIDE", false);
			this.ProfileModeEnabled = this.ReadSetting("HYBRID_OC", false);
			this.PboMode = this.ReadSetting("PBO2", false);
			this.WatchedProcessNames = this.ReadNames("WATCHED_PROCESSES");
			this.ExcludedNames = this.ReadNames("EXCLUDED_PROCESSES");
			this.gameOffsetDropdown.Items.Clear();
			for (int offset = -200; offset <= 0; offset += 25)
			{
				this.gameOffsetDropdown.Items.Add(offset.ToString());
			}
			this.GameOffsetIndex = Math.Max(0, Math.Min(this.gameOffsetDropdown.Items.Count - 1, this.ReadNumber("GAME_CO_OFFSET", this.GameOffsetIndex)));
			this.gameOffsetDropdown.SelectedIndex = this.GameOffsetIndex;
			this.UpdateModeButtons();
			this.LoadFailureRecords();
		}

		private int ReadNumber(string key, int fallback)
		{
			int value;
			return int.TryParse(this.SettingsStore.ReadValue(key, 2, "SETTINGS"), out value) ? value : fallback;
		}

		private List<string> ReadNames(string key)
		{
			string value = this.SettingsStore.ReadValue(key, 2, "SETTINGS") ?? "";
			return value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
		}

		private void SaveSetting(string key, string value)
		{
			this.SettingsStore.WriteValue(key, value, 2, "SETTINGS");
			this.SettingsStore.WriteValue(key, value, 3, "SETTINGS");
		}

		/// <summary>
		/// Reads Windows' own failure records from the System event log: WHEA-Logger events 18/19
		/// name the failing processor by APIC ID, EventLog 6008 and Kernel-Power 41 record an
		/// abnormal shutdown. Only records newer than the last reviewed date (LAST_ERROR_DATE) give
		/// failed cores. Under Mono the log is read from the files Mono keeps when
		/// MONO_EVENTLOG_TYPE=local:&lt;folder&gt; is set.
		/// </summary>
		private void LoadFailureRecords()
		{
			DateTime reviewed;
			bool hasReviewed = DateTime.TryParse(this.LastErrorDateText, out reviewed);
			try
			{
				using (EventLog log = new EventLog("System"))
				{
					foreach (EventLogEntry entry in log.Entries)
					{
						long id = entry.InstanceId & 0xFFFF;
						bool coreError = entry.Source == "Microsoft-Windows-WHEA-Logger" && (id == 18 || id == 19);
						bool shutdown = (entry.Source == "EventLog" && id == 6008) || (entry.Source == "Microsoft-Windows-Kernel-Power" && id == 41);
						if (!coreError && !shutdown)
						{
							continue;
						}
						// Whole seconds, as the saved LAST_ERROR_DATE text has them.
						DateTime time = entry.TimeGenerated.AddTicks(-(entry.TimeGenerated.Ticks % TimeSpan.TicksPerSecond));
						if (!this.ErrorDetected || time > this.LastErrorDate)
						{
							this.LastErrorDate = time;
						}
						this.ErrorDetected = true;
						Match apic = Regex.Match(entry.Message ?? "", @"APIC ID:\s*(\d+)");
						if (coreError && apic.Success && (!hasReviewed || time > reviewed))
						{
							this.SelectedCores.Add(int.Parse(apic.Groups[1].Value));
							this.Timestamps.Add(time);
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.WriteLog("The system event log is not available: " + ex.Message);
			}
		}

		#endregion

		#region Failure review and assistant (MainForm.FailureReviewAndBoostTest AnalyseFailure)

		/// <summary>Makes the Curve Optimizer value of each failed core 5 steps less negative and saves the table.</summary>
		private void AdjustCurveOptimizer(List<int> failedCores)
		{
			foreach (int core in failedCores)
			{
				if (core < 0 || core >= this.loadedCorrections.Length)
				{
					continue;
				}
				this.loadedCorrections[core] = Math.Min(0, this.loadedCorrections[core] + 5);
				this.WriteLog("Core #" + (core + 1) + " AMD CO: " + this.loadedCorrections[core]);
			}
			// Saved where LoadCurveOptimizer reads the table at the next start.
			this.SaveCurveOptimizer();
		}

		/// <summary>
		/// Lowers, in the HYBRID OC profiles, the frequency of the CCDs the failed cores sit on by
		/// 25 MHz: in every profile, or with allProfiles false only in the low-threaded ones (the
		/// rows before the first "ALL" row).
		/// </summary>
		private void AdjustFailedCores(List<int> failedCores, bool allProfiles = true)
		{
			string[] names = this.CpuProfileNames();
			for (int row = 0; row < names.Length && row < this.profileGrid.Rows.Count; row++)
			{
				if (!allProfiles && names[row].StartsWith("ALL"))
				{
					break;
				}
				this.LowerProfileRow(row, failedCores, 25);
			}
		}

		/// <summary>Lowers the CCD frequencies of a profile row for the CCDs of the given cores; empty rows stay empty.</summary>
		private void LowerProfileRow(int row, List<int> cores, int step)
		{
			foreach (int ccd in cores.Select(core => core < this.ccd0CoreCount || this.ccdCount < 2 ? 0 : 1).Distinct())
			{
				int frequency;
				object value = this.profileGrid[3 + ccd, row].Value;
				if (value != null && int.TryParse(value.ToString(), out frequency))
				{
					this.profileGrid[3 + ccd, row].Value = (frequency - step).ToString();
					this.WriteLog(this.profileGrid[1, row].Value + " CCD#" + (ccd + 1) + " FREQ: " + (frequency - step) + "MHz");
				}
			}
		}

		/// <summary>Applies the current PBO2 and HYBRID OC state to the CPU again, after the assistant changed it.</summary>
		private void ApplyChanges()
		{
			if (this.PboMode)
			{
				this.ApplyCurveOptimizer(this.loadedCorrections);
			}
			if (this.ProfileModeEnabled)
			{
				MainForm.ProfileKind kind = this.AppliedProfileKind == MainForm.ProfileKind.Off ? MainForm.ProfileKind.MultiThreaded : this.AppliedProfileKind;
				this.AppliedProfileKind = MainForm.ProfileKind.Off;
				this.ApplyProfileKind(kind);
			}
			this.WriteLog("The changes have been applied.");
		}

		/// <summary>Turns the assistant on or off: while it works the process watch is paused and the window locked.</summary>
		private void ToggleAssistant()
		{
			this.AssistantActive = !this.AssistantActive;
			this.SuspendMonitoring = this.AssistantActive;
			this.SetControlsEnabled(!this.AssistantActive);
			this.SetStatus(this.AssistantActive ? "HYDRA ASSISTANT is working..." : "Ready");
		}

		/// <summary>Lowers the failed cores' CCDs in the profile of this kind, which HYBRID OC uses for that load.</summary>
		private void RecreateProfile(MainForm.ProfileKind kind, List<int> failedCores)
		{
			int row = this.ProfileRow(kind);
			if (row < 0 || row >= this.profileGrid.Rows.Count)
			{
				return;
			}
			this.LowerProfileRow(row, failedCores, 25);
			if (kind == MainForm.ProfileKind.Game)
			{
				this.SaveSetting("GAME_CO_OFFSET", this.GameOffsetIndex.ToString());
			}
		}

		/// <summary>Puts the CPU back to stock clocks and Curve Optimizer 0, so the changed values start from a clean state.</summary>
		private void ResetTuning()
		{
			this.RestoreStockClocks();
			this.ResetCoreOffsets();
			this.ApplyCurveOptimizer(new int[this.coreCount]);
			this.AppliedProfileKind = MainForm.ProfileKind.Off;
		}

		/// <summary>The profile of this kind has been created (its grid row has a VID and a CCD1 frequency).</summary>
		private bool HasProfile(MainForm.ProfileKind kind)
		{
			int row = this.ProfileRow(kind);
			if (row < 0 || row >= this.profileGrid.Rows.Count)
			{
				return false;
			}
			int number;
			return this.profileGrid[2, row].Value != null && int.TryParse(this.profileGrid[2, row].Value.ToString(), out number) && this.profileGrid[3, row].Value != null && int.TryParse(this.profileGrid[3, row].Value.ToString(), out number);
		}

		/// <summary>The grid row of a profile kind (see CpuProfileNames), -1 for none.</summary>
		private int ProfileRow(MainForm.ProfileKind kind)
		{
			string name = kind == MainForm.ProfileKind.Game ? "ALL (GAME)" : kind == MainForm.ProfileKind.MultiThreaded ? "ALL (AVX)" : kind == MainForm.ProfileKind.LowThreaded ? "1T-4T" : null;
			return name == null ? -1 : Array.IndexOf(this.CpuProfileNames(), name);
		}

		/// <summary>Applies a HYBRID OC profile (with the GAME offset for the game profile) unless it is already applied.</summary>
		private void ApplyProfileKind(MainForm.ProfileKind kind)
		{
			int row = this.ProfileRow(kind);
			if (kind == this.AppliedProfileKind || row < 0)
			{
				return;
			}
			this.ApplyCpuProfile(row + 1);
			if (kind == MainForm.ProfileKind.Game && this.GameOffsetIndex < this.gameOffsetDropdown.Items.Count - 1)
			{
				int offset = int.Parse(this.gameOffsetDropdown.Items[this.GameOffsetIndex].ToString());
				for (int ccd = 0; ccd < this.ccdCount; ccd++)
				{
					this.ccdFrequencies[ccd] += offset;
					this.ApplyCcdFrequency(ccd);
				}
			}
			this.AppliedProfileKind = kind;
		}

		/// <summary>After the changes: re-applies them, saves them and tells the user what to do next.</summary>
		private async Task RunAssistant(bool pboMode, int x, int y)
		{
			if (pboMode)
			{
				await Task.Run(() => this.ApplyCurveOptimizer(this.loadedCorrections));
			}
			this.WriteLog("HYDRA ASSISTANT has changed the settings of the failed core(s).");
			MessageDialog.ShowMessage("HYDRA ASSISTANT", "The settings of the failed core(s) were changed and applied. If the failure happens again, run the CPU diagnostics.", x + 640 - 300, y + 384 - 100);
			this.RestoreFocus();
		}

		/// <summary>The profiles can be created: a supported CPU whose CPPC ranking is known.</summary>
		private bool IsProfileReady()
		{
			return this.DetectedCpu != CpuModel.Undefined && this.cppcRanking != null && this.cppcRanking.Length >= this.coreCount;
		}

		/// <summary>Shows the state after a change: mode buttons, the core grid and the saved settings.</summary>
		private async Task RefreshState()
		{
			this.UpdateModeButtons();
			this.RefreshCoreView(true);
			await Task.Run(() =>
			{
				this.SaveSetting("HYBRID_OC", this.ProfileModeEnabled.ToString());
				this.SaveSetting("PBO2", this.PboMode.ToString());
			});
		}

		/// <summary>Puts the window back where it was before the dialogs.</summary>
		private void RestoreWindowPosition(int x, int y)
		{
			this.WindowState = FormWindowState.Normal;
			this.Location = new Point(x, y);
			this.RestoreFocus();
		}

		#endregion

		#region Process watch (MainForm.FailureReviewAndBoostTest MonitorLoop)

		/// <summary>Finds the running watched (game) and excluded processes.</summary>
		private void RefreshWatchedProcesses()
		{
			List<Process> watched = new List<Process>();
			List<Process> excluded = new List<Process>();
			foreach (Process process in Process.GetProcesses())
			{
				string name = process.ProcessName;
				if (this.WatchedProcessNames.Any(n => string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase)))
				{
					watched.Add(process);
				}
				else if (this.ExcludedNames.Any(n => string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase)))
				{
					excluded.Add(process);
				}
				else
				{
					process.Dispose();
				}
			}
			foreach (Process old in this.WatchedProcesses.Concat(this.ExcludedWatchedProcesses))
			{
				old.Dispose();
			}
			this.WatchedProcesses = watched;
			this.ExcludedWatchedProcesses = excluded;
		}

		/// <summary>The load threshold (percent of the whole CPU) between the low- and multi-threaded profiles.</summary>
		private double CurrentLoadThreshold()
		{
			return this.ThresholdMode == 2 ? this.LoadThresholdA : this.ThresholdMode == 1 ? this.LoadThresholdB : 0;
		}

		/// <summary>
		/// HYBRID OC profile choice: nothing while an excluded program runs, the GAME profile while a
		/// watched program runs (if enabled), else the multi- or low-threaded profile by the CPU load.
		/// Applied only with auto-apply on and the watch not paused.
		/// </summary>
		private void ApplyWatchedProfile()
		{
			double load = this.threadCount > 0 ? Enumerable.Sum(this.telemetry.ThreadLoads) / this.threadCount : 0;
			bool excluded = this.ExcludedWatchedProcesses.Count > 0;
			this.GameProcessRunning = this.WatchedProcesses.Count > 0 && !excluded;
			this.HeavyProcessRunning = load > this.CurrentLoadThreshold();
			if (this.SuspendMonitoring || !this.autoApplyEnabled || excluded)
			{
				this.UpdateModeButtons();
				return;
			}
			MainForm.ProfileKind kind = this.GameProcessRunning && this.GameProfileEnabled ? MainForm.ProfileKind.Game : this.HeavyProcessRunning ? MainForm.ProfileKind.MultiThreaded : MainForm.ProfileKind.LowThreaded;
			if (kind != this.AppliedProfileKind && this.HasProfile(kind))
			{
				this.ApplyProfileKind(kind);
			}
			this.UpdateModeButtons();
		}

		/// <summary>Per-process override (the OverrideLoop's name mode): finds the processes of ProcessNames and confines them again.</summary>
		private void ApplyProcessOverrides()
		{
			this.FindOverrideProcesses();
			this.OverrideNamedProcesses();
		}

		#endregion

		#region Mode buttons and check boxes

		/// <summary>Shows the HYBRID OC / PBO2 state on their buttons and the process watch state on the MONITOR page.</summary>
		private void UpdateModeButtons()
		{
			this.hybridOcButton.Text = this.ProfileModeEnabled ? "HYBRID OC: ON" : "HYBRID OC: OFF";
			this.pbo2Button.Text = this.PboMode ? "PBO2: ON" : "PBO2: OFF";
			int row = this.ProfileRow(this.AppliedProfileKind);
			this.monitorLabel.Text = this.hybridOcButton.Text + Environment.NewLine + "AMD " + this.pbo2Button.Text + Environment.NewLine + "Auto-apply: " + (this.autoApplyEnabled ? "ON" : "OFF") + Environment.NewLine + "Profile applied: " + (row >= 0 && row < this.profileGrid.Rows.Count ? this.profileGrid[1, row].Value : "none") + Environment.NewLine + "Watched program running: " + (this.GameProcessRunning ? "yes" : "no") + Environment.NewLine + "CPU load above " + this.CurrentLoadThreshold() + "%: " + (this.HeavyProcessRunning ? "yes" : "no");
		}

		/// <summary>HYBRID OC on: the profile for the present load is applied; off: stock clocks.</summary>
		private void hybridOcButton_Click(object sender, EventArgs e)
		{
			this.ProfileModeEnabled = !this.ProfileModeEnabled;
			this.AppliedProfileKind = MainForm.ProfileKind.Off;
			if (this.ProfileModeEnabled)
			{
				this.ApplyProfileKind(this.HasProfile(MainForm.ProfileKind.MultiThreaded) ? MainForm.ProfileKind.MultiThreaded : MainForm.ProfileKind.LowThreaded);
				this.WriteLog("HYBRID OC enabled.");
			}
			else
			{
				this.RestoreStockClocks();
				this.WriteLog("HYBRID OC disabled.");
			}
			this.SaveSetting("HYBRID_OC", this.ProfileModeEnabled.ToString());
			this.UpdateModeButtons();
		}

		/// <summary>AMD PBO2 on: the saved Curve Optimizer values are applied; off: CO 0 on every core.</summary>
		private void pbo2Button_Click(object sender, EventArgs e)
		{
			this.PboMode = !this.PboMode;
			this.ApplyCurveOptimizer(this.PboMode ? this.loadedCorrections : new int[this.coreCount]);
			this.WriteLog(this.PboMode ? "AMD PBO2 enabled." : "AMD PBO2 disabled.");
			this.SaveSetting("PBO2", this.PboMode.ToString());
			this.UpdateModeButtons();
		}

		private void gameOffsetDropdown_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.gameOffsetDropdown.SelectedIndex >= 0 && this.gameOffsetDropdown.SelectedIndex != this.GameOffsetIndex)
			{
				this.GameOffsetIndex = this.gameOffsetDropdown.SelectedIndex;
				this.SaveSetting("GAME_CO_OFFSET", this.GameOffsetIndex.ToString());
			}
		}

		private void autoApplyCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.autoApplyEnabled = this.autoApplyCheckBox.Checked;
			if (!this.IsLoadingSettings)
			{
				this.SaveSetting("AUTO_APPLY", this.autoApplyEnabled.ToString());
			}
		}

		private void StartupApplyCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.AutoStartEnabled = this.StartupApplyCheckBox.Checked;
			if (!this.IsLoadingSettings)
			{
				this.SaveSetting("AUTO_START", this.AutoStartEnabled.ToString());
			}
		}

		private void loggingCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			bool start = this.loggingCheckBox.Checked && !this.loggingEnabled;
			this.loggingEnabled = this.loggingCheckBox.Checked;
			if (!this.IsLoadingSettings)
			{
				this.SaveSetting("LOGGING", this.loggingEnabled.ToString());
			}
			if (start)
			{
				Task logging = this.TelemetryLogLoop();
			}
		}

		/// <summary>While logging is on: one line a second of CPU readings in LOGS\TELEMETRY_yyyy_MM_dd.csv.</summary>
		private async Task TelemetryLogLoop()
		{
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\TELEMETRY_" + DateTime.Now.ToString("yyyy_MM_dd") + ".csv";
			while (this.loggingEnabled && !this.CancelToken.IsCancellationRequested)
			{
				try
				{
					if (!File.Exists(path))
					{
						File.WriteAllText(path, "TIME;VID;PPT;TEMP;" + string.Join(";", Enumerable.Range(1, this.coreCount).Select(c => "C" + c + " FREQ")) + Environment.NewLine);
					}
					File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + ";" + this.voltageSource.Vid + ";" + this.voltageSource.Ppt + ";" + this.voltageSource.Temperature + ";" + string.Join(";", this.telemetry.CoreFrequencies.Take(this.coreCount)) + Environment.NewLine);
				}
				catch (IOException)
				{
				}
				await Task.Delay(1000);
			}
		}

		#endregion

		#region Benchmark menu, boost test and Cinebench comparison (MainForm.FailureReviewAndBoostTest, MainForm.CinebenchComparison)

		/// <summary>Benchmark menu entries 0 and 1: the Cinebench comparison in HYBRID OC + PBO2 (0) or PBO2 (1) mode.</summary>
		private async Task RunAction(int ocMode)
		{
			if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23\\Cinebench.exe"))
			{
				this.WriteLog("Cinebench R23 not found!");
				Process.Start("https://www.maxon.net/en/downloads/cinebench-r23-downloads/");
				return;
			}
			await this.RunToCompletion(() => this.RunCinebenchComparison(ocMode));
			this.RunActive = false;
			this.ShowStatusStage(3);
		}

		/// <summary>Benchmark menu entry 2: the boost test.</summary>
		private void RunSecondaryAction()
		{
			this.ConfirmBoostTest(this, EventArgs.Empty);
		}

		/// <summary>Empties the five charts and drops this system's earlier scores, so the comparison's points start at index 0.</summary>
		private void ResetTestState()
		{
			foreach (Chart chart in new Chart[] { this.scoreChart, this.pptChart, this.vidChart, this.tempChart, this.freqChart })
			{
				chart.Series["Series1"].Points.Clear();
			}
			foreach (double key in this.SortedReadings.Where(r => r.Value.StartsWith("This system")).Select(r => r.Key).ToList())
			{
				this.SortedReadings.Remove(key);
			}
		}

		/// <summary>Closes Cinebench left over from an earlier run.</summary>
		private void CloseBenchmarkProcesses()
		{
			MainForm.KillProcesses("Cinebench", 5000);
		}

		/// <summary>Test mode: the status tells that a test runs and the progress is cleared.</summary>
		private void SetTestMode(bool running)
		{
			this.progressBar.Value = 0;
			this.SetStatus(running ? "Testing in progress..." : "Ready");
		}

		/// <summary>The stock state the default pass measures: stock clocks and limits, no per-core offsets.</summary>
		private void ApplyProfile()
		{
			this.RestoreStockClocks();
			this.RestoreStockLimits();
			this.AppliedProfileKind = MainForm.ProfileKind.Off;
		}

		/// <summary>Scales the PPT, TEMP and VID charts' value axes to the two values compared.</summary>
		private void ShowComparison(double defaultPpt, double tunedPpt, double defaultTemp, double tunedTemp, double defaultVid, double tunedVid)
		{
			this.ScaleAxis(this.pptChart, defaultPpt, tunedPpt, 1.0);
			this.ScaleAxis(this.tempChart, defaultTemp, tunedTemp, 1.0);
			this.ScaleAxis(this.vidChart, defaultVid, tunedVid, 0.01);
			this.SetStatus("Default / tuned: PPT " + defaultPpt + " / " + tunedPpt + "W, TEMP " + defaultTemp + " / " + tunedTemp + "°C, VID " + defaultVid + " / " + tunedVid + "V");
		}

		private void ScaleAxis(Chart chart, double first, double second, double unit)
		{
			double low = Math.Min(first, second);
			double high = Math.Max(first, second);
			Axis axis = chart.ChartAreas[0].AxisY;
			axis.Minimum = Math.Max(0, Math.Floor(low * 0.9 / unit) * unit);
			axis.Maximum = Math.Ceiling(high * 1.1 / unit) * unit + unit;
		}

		/// <summary>Appends a line to CB23RESULTS beside the program; a null line (no mode) is written empty.</summary>
		private void WriteResult(string line)
		{
			File.AppendAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23RESULTS", (line ?? "") + Environment.NewLine);
		}

		#endregion
	}
}
