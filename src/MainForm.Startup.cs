using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	public partial class MainForm
	{
		/// <summary>One row a core: its CCD, Curve Optimizer value and the live readings.</summary>
		private void BuildCoreGrid()
		{
			this.coreGrid.Columns.Clear();
			foreach (string column in new string[] { "CORE", "CCD", "CO", "FREQ", "TEMP", "POWER" })
			{
				this.coreGrid.Columns.Add(column, column);
			}
			this.coreGrid.Rows.Clear();
			for (int i = 0; i < this.coreCount; i++)
			{
				this.coreGrid.Rows.Add("#" + i, i < this.ccd0CoreCount ? 1 : 2, 0, 0, 0, 0);
			}
		}

		/// <summary>Copies the latest CPU readings into the core grid; with full set, the CO column too.</summary>
		private void RefreshCoreView(bool full)
		{
			for (int i = 0; i < this.coreGrid.Rows.Count && i < this.coreCount; i++)
			{
				DataGridViewRow row = this.coreGrid.Rows[i];
				if (full)
				{
					row.Cells[2].Value = this.loadedCorrections[i];
				}
				row.Cells[3].Value = this.telemetry.CoreFrequencies[i];
				row.Cells[4].Value = Math.Round(this.telemetry.CoreTemperatures[i], 1);
				row.Cells[5].Value = Math.Round(this.telemetry.CorePowers[i], 1);
			}
		}

		private void UpdateCpuLabels()
		{
			this.titleLabel.Text += " | " + this.CpuName + " | " + this.coreCount + " cores";
			if (this.GpuName.Length > 0)
			{
				this.titleLabel.Text += " | " + this.GpuName;
			}
		}

		private void ApplyPrimaryOption(int option)
		{
			this.extraOptionCheck.Checked = option != 0;
		}

		private void ApplySecondaryOption(int option)
		{
			this.extraModeCheck.Checked = option != 0;
		}

		/// <summary>Applies the saved tuning once the window is up, when the start-up option is on.</summary>
		private void RunAutoStart()
		{
			while (this.IsSafe)
			{
				Thread.Sleep(100);
			}
			this.WriteLog("Applying the saved settings...");
			this.ApplySavedCpuSettings();
		}

		private void RunGpuAutoStart()
		{
			while (this.IsSafe)
			{
				Thread.Sleep(100);
			}
			this.WriteLog("Applying the saved GPU settings...");
			this.Invoke(new Action(() => this.LoadGpuSettings()));
		}

		private void RunBackgroundLoop()
		{
			this.OverrideLoop().GetAwaiter().GetResult();
		}

		private void StartTelemetry()
		{
			Task refresh = this.RefreshLoop();
		}

		private void StartWatchdog()
		{
			Task monitor = this.MonitorLoop();
			Task standby = this.ClearStandbyCacheLoopAsync();
		}

		/// <summary>Opens on the CPU page, or on the GPU page when only the GPU can be tuned.</summary>
		private void RestoreWindowLayout()
		{
			this.mainTabs.SelectedIndex = this.DetectedCpu == CpuModel.Undefined ? 1 : 0;
			this.settingsTabs.SelectedIndex = 0;
		}

		/// <summary>Releases the tasks that wait for the start-up to end.</summary>
		private void FinishStartup()
		{
			this.statusLabel.Text = "Ready";
			this.IsSafe = false;
		}

		private void RunScheduledProfile()
		{
			this.WriteLog("Scheduled start: applying profile " + this.ScheduledProfile + ".");
			this.ApplyCpuProfile(this.ScheduledProfile);
		}

		/// <summary>Resumes an interrupted diagnostic, or else reviews the last failures; the GPU tables are dumped once per boot.</summary>
		private void RunNormalStartup()
		{
			Task dump = this.DumpGpuTablesAsync();
			Task review = this.diagnosticMode != 0 ? this.RunDiagnosticAsync() : this.AnalyseFailure();
		}

		private void ShowFirstStartInfo()
		{
			this.FirstStartDone = true;
			this.SettingsStore.WriteValue("FIRST_START", this.FirstStartDone.ToString(), 2, "SETTINGS");
			this.SettingsStore.WriteValue("FIRST_START", this.FirstStartDone.ToString(), 3, "SETTINGS");
			int x;
			int y;
			this.GetDialogOrigin(out x, out y);
			MessageDialog.ShowMessage("Welcome!", "Run the CPU diagnostics first: the profiles and the tuning use its results.", x + 640 - 300, y + 384 - 100);
			this.RestoreFocus();
		}

		private void ReportUnsupportedCpu()
		{
			this.WriteLog("The processor is unsupported: " + this.CpuName);
		}

		/// <summary>GPU-only mode: the CPU pages are locked and the GPU page is shown.</summary>
		private void PrepareGpuOnlyMode()
		{
			this.LockControls(true);
			this.rxTunerButton.Enabled = !this.RxTunerDisabled;
			this.mainTabs.SelectedIndex = 1;
			this.FinishStartup();
		}

		private void LockControls(bool locked)
		{
			foreach (Control control in this.cpuButtons.Controls)
			{
				control.Enabled = !locked;
			}
			this.profileGrid.Enabled = !locked;
		}
	}

	/// <summary>The start-up splash window.</summary>
	internal class SplashScreen : Form
	{
		public void Dismiss()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.Close));
			}
			else
			{
				this.Close();
			}
		}
	}

	/// <summary>
	/// The reference clock (BCLK) of the session, read and written through the inpoutx64 port
	/// driver's physical memory access when it is present.
	/// </summary>
	internal class TuningSession
	{
		/// <summary>The clock generator's register holding the reference clock in 10 kHz steps.</summary>
		private static readonly UIntPtr ClockRegister = new UIntPtr(0xFED80E30u);

		[DllImport("inpoutx64.dll")]
		private static extern bool GetPhysLong(UIntPtr address, out uint value);

		[DllImport("inpoutx64.dll")]
		private static extern bool SetPhysLong(UIntPtr address, uint value);

		private double current = 100.0;

		/// <summary>Reads the reference clock in MHz (the last value set when the driver is not there).</summary>
		public double Level(bool useInpout, bool read)
		{
			uint value;
			if (useInpout && read && GetPhysLong(ClockRegister, out value))
			{
				this.current = value / 100.0;
			}
			return this.current;
		}

		public bool Level(bool useInpout, double megahertz)
		{
			this.current = megahertz;
			return useInpout && SetPhysLong(ClockRegister, (uint)Math.Round(megahertz * 100.0));
		}
	}

	/// <summary>Status readings shared with other parts; nothing reads it yet.</summary>
	internal class StatusSource2
	{
	}

	internal class ProfileEntry
	{
	}
}
