using System;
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
	/// The members of the diagnostics run (MainForm.DiagnosticsMenu RunDiagnostics, the core sweep in MainForm.CoreSweepAndKombustorTest):
	/// the options the BenchmarkRunner dialog writes, the stage bookkeeping, the results and the
	/// DIAGNOSTICS / PAUSE / STOP buttons.
	/// </summary>
	public partial class MainForm : Form
	{
		#region Options written by BenchmarkRunner.Configure (saved in Settings2.ini, section DIAGNOSTICS)

		/// <summary>Stage 1: the Curve Optimizer search (RunCurveOptimizerSearch).</summary>
		private bool DiagCoreStage = true;

		/// <summary>Per core: the core is tested by the stages (TestedCores).</summary>
		private bool[] DiagCoreStageCores = new bool[0];

		/// <summary>Stage 2: Hybrid OC (HybridOC).</summary>
		private bool DiagHybridStage = true;

		/// <summary>Stage 3: the profiles are created (RunDiagnostics(bool)).</summary>
		private bool DiagProfileStage = true;

		/// <summary>Only stage 1 runs; set by the QUICK option of the dialog's caller and kept in the settings.</summary>
		private bool QuickMode;

		#endregion

		#region Run state

		/// <summary>Counts the stages finished in this run (SaveStageResults sets it).</summary>
		private int StageCounter;

		/// <summary>The test shown as running: 1 CO search, 2 Hybrid OC, 5 GPU undervolting, 6 GPU overclocking, 0 none.</summary>
		private int ActiveStage;

		/// <summary>PAUSE pressed: the pause handlers of the tests wait (and stop the load) while it is set.</summary>
		private bool AbortRequested;

		/// <summary>A stage of a diagnostic run is in progress.</summary>
		private bool TestInProgress;

		/// <summary>Per core: the Hybrid OC offsets (mV) the last accepted diagnostic found.</summary>
		private int[] CoreCurveOffsets = new int[0];

		/// <summary>Per core: the last accepted diagnostic settled the core.</summary>
		private bool[] CoreCurveFlags = new bool[0];

		/// <summary>Set by a GPU override (a per-game GPU setting in force); the diagnostics take it back first.</summary>
		private bool GpuOverridesActive;

		/// <summary>A GPU operation (PowerPlay write, driver restart, tuning run) is in progress.</summary>
		private bool GpuBusy;

		/// <summary>Per core: the CO values the last accepted diagnostic found; a new run's values replace them only when ShouldApplyResults agrees.</summary>
		private int[] CoreCurveValues
		{
			get { return this.PerCoreArray(ref this.coreCurveValueArray); }
		}

		private int[] coreCurveValueArray;

		/// <summary>The user's Curve Optimizer values are in force (some core has a CO other than 0).</summary>
		private bool CurveOptimizerActive
		{
			get { return this.loadedCorrections.Take(this.coreCount).Any(value => value != 0); }
		}

		/// <summary>Shut the PC down when a diagnostic run ends (check box on the OPTIONS page).</summary>
		private bool ShutdownWhenDone
		{
			get { return this.shutdownCheckBox.Checked; }
			set { this.shutdownCheckBox.Checked = value; }
		}

		#endregion

		#region Buttons

		private void cpuDiagnosticButton_Click(object sender, EventArgs e)
		{
			this.RunDiagnostics();
		}

		/// <summary>STOP: the running test ends at its next check of RunActive; a paused test ends too.</summary>
		private void stopButton_Click(object sender, EventArgs e)
		{
			if (this.RunActive)
			{
				this.RunActive = false;
				this.AbortRequested = false;
				this.pauseButton.Text = "PAUSE";
				this.WriteLog("The test was stopped by the user.");
			}
		}

		/// <summary>PAUSE / RESUME: only while a test samples (the tests enable the button then).</summary>
		private void pauseButton_Click(object sender, EventArgs e)
		{
			if (!this.RunActive)
			{
				return;
			}
			this.AbortRequested = !this.AbortRequested;
			this.pauseButton.Text = this.AbortRequested ? "RESUME" : "PAUSE";
			this.SetStatus(this.AbortRequested ? "Paused" : this.StageLabel(this.ActiveStage));
		}

		/// <summary>Removes the AMDVBFlash driver (UninstallFlashDriverAsync); the button is locked while it runs.</summary>
		private async void uninstallFlashDriverButton_Click(object sender, EventArgs e)
		{
			this.uninstallFlashDriverButton.Enabled = false;
			try
			{
				await this.UninstallFlashDriverAsync();
			}
			finally
			{
				this.uninstallFlashDriverButton.Enabled = true;
			}
		}

		private void shutdownCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.SettingsStore.WriteValue("SHUTDOWN_WHEN_DONE", this.shutdownCheckBox.Checked.ToString(), 2, "DIAGNOSTICS");
		}

		#endregion

		#region Awaiting an async void method

		/// <summary>
		/// Counts the async void methods started under it; OperationCompleted of the last one
		/// completes the task. Their continuations run where they would have run (the window's
		/// context).
		/// </summary>
		private sealed class AsyncVoidTracker : SynchronizationContext
		{
			private readonly SynchronizationContext inner;
			private int pending;

			public readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

			public AsyncVoidTracker(SynchronizationContext inner)
			{
				this.inner = inner ?? new SynchronizationContext();
			}

			public override void OperationStarted()
			{
				Interlocked.Increment(ref this.pending);
			}

			public override void OperationCompleted()
			{
				if (Interlocked.Decrement(ref this.pending) == 0)
				{
					this.Completion.TrySetResult(true);
				}
			}

			public override void Post(SendOrPostCallback callback, object state)
			{
				this.inner.Post(callback, state);
			}

			public override void Send(SendOrPostCallback callback, object state)
			{
				this.inner.Send(callback, state);
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}

		/// <summary>
		/// Runs an async void method (RunCurveOptimizerSearch) and returns a task that completes
		/// when that method has finished, so the stages after it wait for it.
		/// </summary>
		private Task RunToCompletion(Action asyncVoidCall)
		{
			SynchronizationContext previous = SynchronizationContext.Current;
			AsyncVoidTracker tracker = new AsyncVoidTracker(previous);
			SynchronizationContext.SetSynchronizationContext(tracker);
			try
			{
				asyncVoidCall();
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
			}
			return tracker.Completion.Task;
		}

		#endregion

		#region Settings of the dialogs

		private static string JoinValues<T>(T[] values)
		{
			return string.Join(",", values.Select(value => value.ToString()).ToArray());
		}

		private static T[] SplitValues<T>(string text, Func<string, T> parse)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			return text.Split(',').Select(parse).ToArray();
		}

		/// <summary>Stores what the last BenchmarkRunner / TuningRunner dialog returned (Settings2.ini, section DIAGNOSTICS).</summary>
		private void ApplyDialogSettings()
		{
			const string section = "DIAGNOSTICS";
			this.SettingsStore.WriteValue("CORE_STAGE", this.DiagCoreStage.ToString(), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_CINEBENCH", this.coSearchCinebench.ToString(), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_STEP", this.coSearchStepDown.ToString(), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_CORES", JoinValues(this.DiagCoreStageCores), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_ALL_CORE", this.coSearchAllCore.ToString(), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_NO_HOC", this.coSearchNoHoc.ToString(), 2, section);
			this.SettingsStore.WriteValue("CORE_STAGE_SWEEP", this.coSearchCoreSweep.ToString(), 2, section);
			this.SettingsStore.WriteValue("HYBRID_STAGE", this.DiagHybridStage.ToString(), 2, section);
			this.SettingsStore.WriteValue("POLL_INTERVAL", this.SampleIntervalMs.ToString(), 2, section);
			this.SettingsStore.WriteValue("PROFILE_STAGE", this.DiagProfileStage.ToString(), 2, section);
			this.SettingsStore.WriteValue("AUTO_VID", this.autoVid.ToString(), 2, section);
			this.SettingsStore.WriteValue("PPT", this.valPPT.ToString(), 2, section);
			this.SettingsStore.WriteValue("EDC", this.valEDC.ToString(), 2, section);
			this.SettingsStore.WriteValue("TDC", this.valTDC.ToString(), 2, section);
			this.SettingsStore.WriteValue("THM", this.valTemp.ToString(), 2, section);
			this.SettingsStore.WriteValue("FMAX", this.valFreqMax.ToString(), 2, section);
			this.SettingsStore.WriteValue("THM2", this.valTemp2.ToString(), 2, section);
			this.SettingsStore.WriteValue("QUICK_MODE", this.QuickMode.ToString(), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_ENABLED", JoinValues(this.ChannelEnabled), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_FFT_MIN", JoinValues(this.ChannelFftMin), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_FFT_MAX", JoinValues(this.ChannelFftMax), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_DURATION", JoinValues(this.ChannelDurations), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_MODE", JoinValues(this.ChannelModes), 2, section);
			this.SettingsStore.WriteValue("CHANNEL_SMT", JoinValues(this.ChannelSmt), 2, section);
			this.SaveGpuDialogSettings();
		}

		/// <summary>Reads the options back; called at start-up, so an interrupted run resumes with them.</summary>
		private void LoadDiagnosticSettings()
		{
			const string section = "DIAGNOSTICS";
			bool flag;
			int number;
			if (bool.TryParse(this.SettingsStore.ReadValue("CORE_STAGE", 2, section), out flag))
			{
				this.DiagCoreStage = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("CORE_STAGE_CINEBENCH", 2, section), out flag))
			{
				this.coSearchCinebench = flag;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("CORE_STAGE_STEP", 2, section), out number))
			{
				this.coSearchStepDown = number;
			}
			this.DiagCoreStageCores = SplitValues(this.SettingsStore.ReadValue("CORE_STAGE_CORES", 2, section), bool.Parse) ?? this.DiagCoreStageCores;
			if (bool.TryParse(this.SettingsStore.ReadValue("CORE_STAGE_ALL_CORE", 2, section), out flag))
			{
				this.coSearchAllCore = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("CORE_STAGE_NO_HOC", 2, section), out flag))
			{
				this.coSearchNoHoc = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("CORE_STAGE_SWEEP", 2, section), out flag))
			{
				this.coSearchCoreSweep = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("HYBRID_STAGE", 2, section), out flag))
			{
				this.DiagHybridStage = flag;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("POLL_INTERVAL", 2, section), out number))
			{
				this.SampleIntervalMs = number;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("PROFILE_STAGE", 2, section), out flag))
			{
				this.DiagProfileStage = flag;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("AUTO_VID", 2, section), out flag))
			{
				this.autoVid = flag;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("PPT", 2, section), out number))
			{
				this.valPPT = number;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("EDC", 2, section), out number))
			{
				this.valEDC = number;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("TDC", 2, section), out number))
			{
				this.valTDC = number;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("THM", 2, section), out number))
			{
				this.valTemp = number;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("FMAX", 2, section), out number))
			{
				this.valFreqMax = number;
			}
			if (int.TryParse(this.SettingsStore.ReadValue("THM2", 2, section), out number))
			{
				this.valTemp2 = number;
			}
			if (bool.TryParse(this.SettingsStore.ReadValue("QUICK_MODE", 2, section), out flag))
			{
				this.QuickMode = flag;
			}
			if (this.SettingsStore.ReadValue("CHANNEL_ENABLED", 2, section) == null)
			{
				// First start: CO search test 1 (small FFT, AVX2/FMA3, 2 min a step) and Hybrid OC
				// test 4 (8K FFT on every thread, 2 min) on; the others ready but off.
				int[] fftSizes = new int[] { 1344, 128, 36, 8, 1344, 128 };
				for (int test = 0; test < 6; test++)
				{
					this.ChannelEnabled[test] = test == 0 || test == 3;
					this.ChannelFftMin[test] = fftSizes[test];
					this.ChannelFftMax[test] = fftSizes[test];
					this.ChannelDurations[test] = 120;
					this.ChannelModes[test] = test == 1 || test == 4 ? 1 : 0;
					this.ChannelSmt[test] = test >= 3;
				}
			}
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_ENABLED", 2, section), bool.Parse), this.ChannelEnabled);
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_FFT_MIN", 2, section), int.Parse), this.ChannelFftMin);
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_FFT_MAX", 2, section), int.Parse), this.ChannelFftMax);
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_DURATION", 2, section), int.Parse), this.ChannelDurations);
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_MODE", 2, section), int.Parse), this.ChannelModes);
			this.CopyInto(SplitValues(this.SettingsStore.ReadValue("CHANNEL_SMT", 2, section), bool.Parse), this.ChannelSmt);
			this.coreCurveValueArray = SplitValues(this.SettingsStore.ReadValue("CO_RESULTS", 2, section), int.Parse) ?? this.coreCurveValueArray;
			this.CoreCurveOffsets = SplitValues(this.SettingsStore.ReadValue("HYBRID_OFFSETS", 2, section), int.Parse) ?? this.CoreCurveOffsets;
			this.CoreCurveFlags = SplitValues(this.SettingsStore.ReadValue("SETTLED_CORES", 2, section), bool.Parse) ?? this.CoreCurveFlags;
			if (bool.TryParse(this.SettingsStore.ReadValue("SHUTDOWN_WHEN_DONE", 2, section), out flag))
			{
				this.shutdownCheckBox.Checked = flag;
			}
			this.LoadGpuDialogSettings();
		}

		private void CopyInto<T>(T[] source, T[] target)
		{
			if (source != null)
			{
				Array.Copy(source, target, Math.Min(source.Length, target.Length));
			}
		}

		/// <summary>Sizes the per-core arrays the results are copied into to the core count.</summary>
		private void SizeResultArrays()
		{
			if (this.CoreCurveOffsets.Length < this.coreCount)
			{
				int[] offsets = new int[this.coreCount];
				Array.Copy(this.CoreCurveOffsets, offsets, this.CoreCurveOffsets.Length);
				this.CoreCurveOffsets = offsets;
			}
			if (this.CoreCurveFlags.Length < this.coreCount)
			{
				bool[] flags = new bool[this.coreCount];
				Array.Copy(this.CoreCurveFlags, flags, this.CoreCurveFlags.Length);
				this.CoreCurveFlags = flags;
			}
		}

		#endregion

		#region Stages of a run

		/// <summary>Names the test in the status line.</summary>
		private string StageLabel(int stage)
		{
			switch (stage)
			{
				case 1:
					return "Diagnostics: Curve Optimizer search";
				case 2:
					return "Diagnostics: Hybrid OC";
				case 3:
					return "Diagnostics: profiles";
				case 5:
					return "Diagnostics: GPU undervolting";
				case 6:
					return "Diagnostics: GPU overclocking";
				default:
					return "";
			}
		}

		/// <summary>
		/// Shows which test runs (1 CO search, 2 Hybrid OC, 5 GPU UV, 6 GPU OC). Switching it off
		/// (the end of a stage) also clears the resume state, so a finished or stopped test is not
		/// resumed at the next start.
		/// </summary>
		private void SetTestIndicator(bool on, int kind, bool resumed)
		{
			this.ActiveStage = on ? kind : 0;
			this.AbortRequested = false;
			this.pauseButton.Text = "PAUSE";
			if (on)
			{
				this.SetStatus(this.StageLabel(kind) + (resumed ? " (restored)" : ""));
			}
			else
			{
				this.pauseButton.Enabled = false;
				this.ClearResumeState();
				this.SetStatus("");
			}
		}

		/// <summary>Locks the window while a stage runs; STOP stays usable. Unlocks it while paused and after the stage.</summary>
		private void SetRunningUi(bool running)
		{
			this.SetControlsEnabled(!running);
			this.stopButton.Enabled = this.RunActive;
			if (!running)
			{
				this.pauseButton.Enabled = this.AbortRequested;
			}
		}

		/// <summary>Start of a diagnostic run: the results of the last one are cleared and the resume files emptied.</summary>
		private void PrepareDiagnostics()
		{
			this.SizeResultArrays();
			this.stepNumber = 1;
			this.StageCounter = 0;
			this.AbortRequested = false;
			this.progressBar.Value = 0;
			this.ClearResumeState();
			for (int i = 1; i < this.LogFolders.Length; i++)
			{
				if (File.Exists(this.LogFolders[i]))
				{
					File.Delete(this.LogFolders[i]);
				}
			}
			this.stopButton.Enabled = true;
			this.WriteLog("\n");
			this.WriteLog("Diagnostics started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
		}

		/// <summary>Brings the log view to the front (with show) and scrolls it to its last line.</summary>
		private void ResetLogView(bool show)
		{
			if (show)
			{
				this.mainTabs.SelectedIndex = 2;
				this.settingsTabs.SelectedIndex = 1;
			}
			this.logBox.SelectionStart = this.logBox.TextLength;
			this.logBox.ScrollToCaret();
		}

		/// <summary>End of the profile stage: its load stops and the program's own affinity goes back to the working mask.</summary>
		private void StopProfileTest()
		{
			this.SetTestActive(false);
			this.pauseButton.Enabled = false;
			this.progressBar.Value = 0;
			try
			{
				Process.GetCurrentProcess().ProcessorAffinity = this.WorkAffinity;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>Records a finished stage: its results go to LOGS\DIAGNOSTICS.txt.</summary>
		private void SaveStageResults(int stage)
		{
			this.StageCounter = stage;
			string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LOGS", "DIAGNOSTICS.txt");
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\tSTAGE " + stage + "\t";
			switch (stage)
			{
				case 1:
					line += "CO " + JoinValues(this.loadedCorrections.Take(this.coreCount).ToArray());
					break;
				case 2:
					line += "HYBRID OC " + JoinValues(this.ccdTargetVids.Take(this.coreCount).ToArray());
					break;
				default:
					lock (this.LogLock)
					{
						line += "PROFILES " + this.LogLines.Skip(this.profileStageLogStart).Count(text => text.EndsWith(" profile successfully created!"));
					}
					break;
			}
			File.AppendAllText(path, line + Environment.NewLine);
		}

		/// <summary>Shows the results of the run on the RESULTS page and the CO column of the core grid.</summary>
		private void UpdateResultsView()
		{
			this.SizeResultArrays();
			this.diagnosticResultsGrid.Columns.Clear();
			foreach (string column in new string[] { "CORE", "SELECTED", "CO FOUND", "CO ACCEPTED", "HYBRID OC mV", "SETTLED" })
			{
				this.diagnosticResultsGrid.Columns.Add(column.Replace(" ", ""), column);
			}
			this.diagnosticResultsGrid.Rows.Clear();
			for (int core = 0; core < this.coreCount; core++)
			{
				this.diagnosticResultsGrid.Rows.Add("C" + (core + 1).ToString("00"), this.TestedCores[core] ? "yes" : "no", this.loadedCorrections[core], this.CoreCurveValues[core], this.ccdTargetVids[core], this.coreCorrections[core] ? "yes" : "no");
			}
			this.RefreshCoreView(true);
		}

		/// <summary>
		/// The search results replace the Curve Optimizer values in use only when they differ
		/// from them on a tested core and no tested core is past the search limit (-StepMhz),
		/// where the search never settles.
		/// </summary>
		private bool ShouldApplyResults()
		{
			bool differs = false;
			for (int core = 0; core < this.coreCount; core++)
			{
				if (!this.TestedCores[core])
				{
					continue;
				}
				if (this.loadedCorrections[core] < -this.StepMhz)
				{
					return false;
				}
				if (this.loadedCorrections[core] != this.CoreCurveValues[core])
				{
					differs = true;
				}
			}
			return differs;
		}

		/// <summary>
		/// End of a run: the load stops, the CPU gets the Curve Optimizer values in use (the
		/// accepted results, if any) and its limits back, the values are saved and shown on the
		/// RESULTS page, and the window is unlocked.
		/// </summary>
		private void FinishDiagnostics()
		{
			this.SetTestActive(false);
			this.SizeResultArrays();
			if (this.DetectedCpu != CpuModel.Undefined)
			{
				this.SetCoreState(4, 0, true);
				this.RestoreStockLimits();
				this.SettingsStore.WriteValue("CO_RESULTS", JoinValues(this.CoreCurveValues), 2, "DIAGNOSTICS");
				this.SettingsStore.WriteValue("HYBRID_OFFSETS", JoinValues(this.CoreCurveOffsets), 2, "DIAGNOSTICS");
				this.SettingsStore.WriteValue("SETTLED_CORES", JoinValues(this.CoreCurveFlags), 2, "DIAGNOSTICS");
				this.UpdateResultsView();
			}
			this.TestInProgress = false;
			this.AbortRequested = false;
			this.GpuBusy = false;
			this.pauseButton.Enabled = false;
			this.stopButton.Enabled = false;
			this.RestoreControls();
			this.ShowStatusStage(3);
			this.WriteLog("Diagnostics ended: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (this.RunActive ? "" : " (stopped)"));
		}

		/// <summary>The profile stage runs with the Curve Optimizer at 0 on every core.</summary>
		private void ResetCurveOptimizer()
		{
			for (int core = 0; core < this.coreCount; core++)
			{
				this.SetCoreCurveOptimizer(core, 0);
			}
			this.WriteLog("Curve Optimizer values are reset to 0 for the profile stage.");
		}

		#endregion

		#region Tested cores

		/// <summary>Per core: selected for the tests (every core until the dialog says otherwise).</summary>
		private bool[] TestedCores
		{
			get
			{
				if (this.DiagCoreStageCores.Length != this.coreCount)
				{
					this.DiagCoreStageCores = Enumerable.Repeat(true, this.coreCount).ToArray();
				}
				return this.DiagCoreStageCores;
			}
		}

		#endregion
	}

	/// <summary>The process selectors UninstallFlashDriverAsync passes to OrderBy / Count.</summary>
	internal sealed class ProcessSelectors
	{
		public static readonly ProcessSelectors Instance = new ProcessSelectors();

		public int GetProcessId(Process process)
		{
			return process.Id;
		}

		/// <summary>The AMDVBFlash driver installer (its uninstall run).</summary>
		public bool IsAmdFlashInstaller(Process process)
		{
			return process.ProcessName == "AMDVBFlashDriverInstaller";
		}
	}
}
