using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// CPU profile creation: the kickoffs of the hand-written state machines in
	/// MainForm.ProfileStateMachines.cs, the helpers the stages in MainForm.FrequencySearch,
	/// ProfileStateMachines, ThreadProfiles and InstructionAndCustomProfiles.cs share, the profile
	/// grid and the profiles button.
	/// </summary>
	public partial class MainForm : Form
	{
		#region Kickoffs of the MainForm.ProfileStateMachines.cs state machines

		/// <summary>Second part of the 9T-12T state machine (MainForm.ProfileStateMachines.cs): its fields.</summary>
		private partial struct DeferredStatusRunner
		{
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public MainForm Owner;
			public string Message;
			public int ThreadCount;
			public bool AcceptDisclaimer;
			private Process Child;
			private double Ratio;
			private ulong Mask;
			private int Attempts;
			private TaskAwaiter Awaiter;
		}

		/// <summary>Creates the 9T-13T / 9T-16T profile (grid row 2, two CCDs).</summary>
		private Task ProfileCreation9T12T(string message, int threadCount, bool acceptDisclaimer)
		{
			DeferredStatusRunner stateMachine = default(DeferredStatusRunner);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Message = message;
			stateMachine.ThreadCount = threadCount;
			stateMachine.AcceptDisclaimer = acceptDisclaimer;
			// -1 = not started; 0 to 3 would be taken as a resume point.
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>Creates the ALL LIGHT profile, 14T-18T / 17T-24T (grid row 3, two CCDs).</summary>
		private Task ProfileCreationAllLight(string profileName, int threadCount, bool acceptDisclaimer)
		{
			ProfileCreationAllLightStateMachine stateMachine = default(ProfileCreationAllLightStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.ProfileName = profileName;
			stateMachine.ThreadCount = threadCount;
			stateMachine.AcceptDisclaimer = acceptDisclaimer;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>Creates the 1T-4T profile (grid row 0).</summary>
		private Task ProfileCreation4T(bool acceptDisclaimer)
		{
			ProfileCreation4TStateMachine stateMachine = default(ProfileCreation4TStateMachine);
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.AcceptDisclaimer = acceptDisclaimer;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		#endregion

		#region Profile creation state

		/// <summary>Auto VID mode: each stage measures its VID under load instead of reading it from the profile grid.</summary>
		private bool autoVid;

		/// <summary>The single-thread frequency search warms the benchmark up 15 s instead of 20 s.</summary>
		private bool shortWarmup;

		private int[] coreVoltageTargetValues;
		private int[] adjustVidOffsetValues;
		private int[] coreFrequencyLimitValues;
		private int[] ccdTargetVidValues;
		private bool loadingCpuProfiles;

		/// <summary>Per core, in mV: subtracted from the core's requested VID before it is compared with the applied VID (profiles, ranking, BalanceLoop).</summary>
		private int[] coreVoltageTargets
		{
			get { return this.PerCoreArray(ref this.coreVoltageTargetValues); }
			set { this.coreVoltageTargetValues = value; }
		}

		/// <summary>Per core, in mV: the same correction for the per-core search of AdjustCoreFrequencyAsync (the Hybrid OC values of the CO search).</summary>
		private int[] adjustVidOffsets
		{
			get { return this.PerCoreArray(ref this.adjustVidOffsetValues); }
			set { this.adjustVidOffsetValues = value; }
		}

		/// <summary>Per core, in mV: the targets of TuneCcdFrequenciesAsync, read at the last core of each CCD (the Hybrid OC values).</summary>
		private int[] ccdTargetVids
		{
			get { return this.PerCoreArray(ref this.ccdTargetVidValues); }
			set { this.ccdTargetVidValues = value; }
		}

		/// <summary>Per core, in MHz: the single-thread limits found by FindMaxFrequencyAsync / RankCoresAsync.</summary>
		private int[] coreFrequencyLimits
		{
			get { return this.PerCoreArray(ref this.coreFrequencyLimitValues); }
			set { this.coreFrequencyLimitValues = value; }
		}

		/// <summary>Core number -> the index of that core in the per-core topology arrays below (the same numbering).</summary>
		private int[] coreMap
		{
			get { return Enumerable.Range(0, this.coreCount).ToArray(); }
		}

		/// <summary>Per core: its CCX as the SMU numbers it; the supported processors have one CCX a CCD, CCX 0.</summary>
		private int[] coreCcx
		{
			get { return new int[this.coreCount]; }
		}

		/// <summary>
		/// Affinity of the Prime95 load (FMA3 and CUSTOM profiles, the all-core test steps): every
		/// core with its threads. Every reader assigns it to the load process at once, so it is
		/// reported to the device here (the affinity set itself does nothing under Mono).
		/// </summary>
		private IntPtr stressAffinity
		{
			get
			{
				ulong mask = 0;
				for (int core = 0; core < this.coreCount; core++)
				{
					mask |= this.CoreThreadMask(core);
				}
				this.ReportAffinityMask(mask);
				return (IntPtr)(long)mask;
			}
		}

		private int[] PerCoreArray(ref int[] values)
		{
			if (values == null || values.Length < this.coreCount)
			{
				int[] sized = new int[this.coreCount];
				if (values != null)
				{
					Array.Copy(values, sized, values.Length);
				}
				values = sized;
			}
			return values;
		}

		#endregion

		#region Helpers of the profile stages

		/// <summary>
		/// The tolerance of the frequency searches, in mV, for the given VID: one hundredth of the
		/// VID, at least 5 mV (1250 mV gives 13 mV).
		/// </summary>
		private int GetTolerance(int vid)
		{
			return Math.Max(5, (int)Math.Round(vid / 100.0));
		}

		/// <summary>
		/// The frequency a search starts from, and its tolerance for the given VID (mV). The searches
		/// only climb (then take back at most one step), so they start from MaxClockMhz, the clock
		/// the other cores stand at while one is measured: each climbs to its own core's limit.
		/// </summary>
		private void FindingOptimalFrequencyValues(int vid, out int startFrequency, out int tolerance)
		{
			tolerance = this.GetTolerance(vid);
			startFrequency = this.MaxClockMhz;
		}

		/// <summary>
		/// The cores of each CCD, best first (CPPC ranking): layout[ccd, k] is the k-th best core of
		/// that CCD, -1 past its last core.
		/// </summary>
		private void FindGroupOfTheCoresIndexForSpecificCores(out int[,] layout)
		{
			int ccds = Math.Max(1, this.ccdCount);
			int columns = ccds > 1 ? Math.Max(this.ccd0CoreCount, this.coreCount - this.ccd0CoreCount) : this.coreCount;
			layout = new int[ccds, Math.Max(0, columns)];
			int[] filled = new int[ccds];
			for (int ccd = 0; ccd < ccds; ccd++)
			{
				for (int k = 0; k < columns; k++)
				{
					layout[ccd, k] = -1;
				}
			}
			int[] order = this.cppcRanking;
			if (order == null || order.Length < this.coreCount)
			{
				order = Enumerable.Range(0, this.coreCount).ToArray();
			}
			foreach (int core in order)
			{
				if (core < 0 || core >= this.coreCount)
				{
					continue;
				}
				int ccd = Math.Min(ccds - 1, this.CcdNumberOf(core));
				if (filled[ccd] < columns)
				{
					layout[ccd, filled[ccd]] = core;
					filled[ccd]++;
				}
			}
		}

		/// <summary>
		/// One mask over both CCDs: the best firstCcdCores cores of the first CCD and the best
		/// secondCcdCores of the second, with their threads. The load is pinned to it later; the
		/// device learns of it here (the affinity set itself does nothing under Mono).
		/// </summary>
		private ulong FindAffinityMaskByCoreIndex(double firstCcdCores, double secondCcdCores, int[,] layout)
		{
			ulong mask = this.LayoutRowMask(layout, 0, (int)firstCcdCores);
			if (layout.GetLength(0) > 1)
			{
				mask |= this.LayoutRowMask(layout, 1, (int)secondCcdCores);
			}
			this.ReportAffinityMask(mask);
			return mask;
		}

		/// <summary>
		/// One mask per CCD: the best coresPerCcd cores of that CCD, with their threads. The load
		/// is pinned to one CCD's mask after the other; the device is told of all of them at once
		/// (their union), since nothing reports the later pinning steps to it.
		/// </summary>
		private void FindAffinityMaskForNCores(double coresPerCcd, int[,] layout, out ulong[] masks)
		{
			masks = new ulong[layout.GetLength(0)];
			ulong union = 0;
			for (int ccd = 0; ccd < masks.Length; ccd++)
			{
				masks[ccd] = this.LayoutRowMask(layout, ccd, (int)coresPerCcd);
				union |= masks[ccd];
			}
			this.ReportAffinityMask(union);
		}

		private ulong LayoutRowMask(int[,] layout, int ccd, int cores)
		{
			ulong mask = 0;
			for (int k = 0; k < cores && k < layout.GetLength(1); k++)
			{
				if (layout[ccd, k] >= 0)
				{
					mask |= this.CoreThreadMask(layout[ccd, k]);
				}
			}
			return mask;
		}

		#endregion

		#region Profile grid and profiles button

		/// <summary>The profile rows in grid order: see RunDiagnostics(bool) for the stage of each.</summary>
		private string[] CpuProfileNames()
		{
			if (this.ccdCount == 2)
			{
				return new string[]
				{
					"1T-4T",
					"5T-8T",
					this.coreCount == 12 ? "9T-13T" : "9T-" + this.coreCount + "T",
					this.coreCount == 12 ? "14T-18T" : "17T-" + (int)(this.coreCount * 1.5) + "T",
					"ALL (AVX)",
					"ALL (FMA3)",
					"ALL (GAME)",
					"CUSTOM#1",
					"CUSTOM#2"
				};
			}
			return new string[]
			{
				"1T-4T",
				"5T-" + (int)(this.coreCount * 1.5) + "T",
				"ALL (AVX)",
				"ALL (FMA3)",
				"ALL (GAME)",
				"CUSTOM#1",
				"CUSTOM#2"
			};
		}

		/// <summary>Start-up: the profile grid's columns and rows, with the values saved in Settings2.ini [CPU_PROFILES].</summary>
		private void LoadCpuProfiles()
		{
			this.loadingCpuProfiles = true;
			this.profileGrid.Columns.Clear();
			this.profileGrid.Columns.Add("number", "#");
			this.profileGrid.Columns.Add("profile", "PROFILE");
			this.profileGrid.Columns.Add("vid", "VID (mV)");
			this.profileGrid.Columns.Add("ccd1", "CCD1 (MHz)");
			this.profileGrid.Columns.Add("ccd2", "CCD2 (MHz)");
			this.profileGrid.Columns[0].ReadOnly = true;
			this.profileGrid.Columns[1].ReadOnly = true;
			this.profileGrid.Columns[4].Visible = this.ccdCount == 2;
			string[] names = this.CpuProfileNames();
			for (int row = 0; row < names.Length; row++)
			{
				this.profileGrid.Rows.Add(row + 1, names[row], this.SettingsStore.ReadValue("P" + row + "_VID", 2, "CPU_PROFILES"), this.SettingsStore.ReadValue("P" + row + "_CCD1", 2, "CPU_PROFILES"), this.SettingsStore.ReadValue("P" + row + "_CCD2", 2, "CPU_PROFILES"));
			}
			this.profileGrid.CellValueChanged -= this.ProfileGridCellValueChanged;
			this.profileGrid.CellValueChanged += this.ProfileGridCellValueChanged;
			this.loadingCpuProfiles = false;
		}

		/// <summary>Keeps the grid's VID and frequency cells, typed or found by a stage, in the settings.</summary>
		private void ProfileGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
		{
			if (this.loadingCpuProfiles || e.RowIndex < 0 || e.ColumnIndex < 2)
			{
				return;
			}
			string[] keys = { "_VID", "_CCD1", "_CCD2" };
			object value = this.profileGrid[e.ColumnIndex, e.RowIndex].Value;
			this.SettingsStore.WriteValue("P" + e.RowIndex + keys[e.ColumnIndex - 2], value == null ? "" : value.ToString(), 2, "CPU_PROFILES");
		}

		/// <summary>Applies profile number slot (1 = first grid row): VID and the CCD frequencies.</summary>
		private void ApplyCpuProfile(int slot)
		{
			int row = slot - 1;
			if (row < 0 || row >= this.profileGrid.Rows.Count)
			{
				this.WriteLog("Profile " + slot + " does not exist.");
				return;
			}
			try
			{
				long vid = long.Parse(this.profileGrid[2, row].Value.ToString());
				this.ResetCoreOffsets();
				if (this.ccdCount == 2)
				{
					this.ccdFrequencies[0] = int.Parse(this.profileGrid[3, row].Value.ToString());
					this.ccdFrequencies[1] = int.Parse(this.profileGrid[4, row].Value.ToString());
					this.ApplyCcdFrequency(0);
					this.ApplyCcdFrequency(1);
				}
				else
				{
					this.ccdFrequencies[0] = int.Parse(this.profileGrid[3, row].Value.ToString());
					this.SetAllCoresFrequency(this.ccdFrequencies[0]);
				}
				this.ApplyVid(vid);
				this.WriteLog(this.profileGrid[1, row].Value + " profile applied: VID " + vid + "mV.");
			}
			catch (Exception ex)
			{
				this.WriteLog("The " + this.profileGrid[1, row].Value + " profile has no values yet.");
				this.WriteLog(ex.ToString());
			}
		}

		/// <summary>The PROFILES button: creates the CPU profiles (RunDiagnostics(bool), as stage 3 of the CPU diagnostic does).</summary>
		private async void profilesButton_Click(object sender, EventArgs e)
		{
			this.RunActive = true;
			this.SetControlsEnabled(false);
			((TabControl)this.mainTabs).SelectedIndex = 2;
			((TabControl)this.settingsTabs).SelectedIndex = 1;
			this.ShowStatusStage(4);
			await this.RunDiagnostics(true);
			this.RunActive = false;
			this.ShowStatusStage(3);
			this.SetControlsEnabled(true);
		}

		#endregion
	}
}
