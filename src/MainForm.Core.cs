using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	public partial class MainForm
	{
		private static readonly string AppFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		private static readonly string[] LoadProcessNames = new string[] { "Cinebench", "prime95", "MSI-Kombustor-x64" };
		private static Mutex InstanceMutex;
		private CancellationTokenSource CancelSource;
		private CancellationToken CancelToken;
		private string DailyLogPath;
		private readonly object LogLock = new object();
		private bool IsLoadingSettings;
		private bool IsSplashShown;
		private SplashScreen SplashScreen;
		private bool AutoStartEnabled;
		private bool StartedByScheduler;
		private int ScheduledProfile;
		private bool StartMinimized;
		private bool FirstStartDone;
		private int PrimaryOption;
		private int SecondaryOption;
		private bool ApplyReferenceLevel;
		private TuningSession Session;
		private Task BackgroundTask;
		private bool GpuOnlyMode;
		private bool RxTunerDisabled;
		private bool SupportsBoost;
		private byte[] configBuffer;
		private MainForm.APCBConfig apcbConfig;
		/// <summary>The run flag: cleared to stop the test that is running.</summary>
		private bool RunActive;
		private readonly int UiThreadId = Thread.CurrentThread.ManagedThreadId;

		/// <summary>One instance at a time, since two would drive the same hardware.</summary>
		private static bool CanStart()
		{
			bool createdNew = true;
			if (InstanceMutex == null)
			{
				InstanceMutex = new Mutex(true, "CoreTuning.Instance", out createdNew);
			}
			return createdNew;
		}

		/// <summary>Compiles the form's methods ahead of use, so the first clicks are not slowed by the JIT.</summary>
		private void WarmUp()
		{
			foreach (MethodInfo method in typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				try
				{
					if (!method.IsAbstract && !method.ContainsGenericParameters)
					{
						RuntimeHelpers.PrepareMethod(method.MethodHandle);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		private void WriteLog(string text)
		{
			string line = text == "\n" ? "" : DateTime.Now.ToString("HH:mm:ss") + "  " + text;
			lock (this.LogLock)
			{
				this.LogLines.Add(line);
				try
				{
					if (this.DailyLogPath != null)
					{
						File.AppendAllText(this.DailyLogPath, line + Environment.NewLine);
					}
				}
				catch (IOException)
				{
				}
			}
			// Lines from other threads before the window exists are shown by OnShown, from LogLines.
			if (Thread.CurrentThread.ManagedThreadId == this.UiThreadId)
			{
				this.logBox.AppendText(line + Environment.NewLine);
			}
			else if (this.IsHandleCreated)
			{
				this.BeginInvoke(new Action(() => this.logBox.AppendText(line + Environment.NewLine)));
			}
		}

		protected override void OnShown(EventArgs e)
		{
			lock (this.LogLock)
			{
				this.logBox.Lines = this.LogLines.ToArray();
			}
			base.OnShown(e);
		}

		/// <summary>A highlighted message: shown in the status line and written to the log.</summary>
		private void SetStatus(string text)
		{
			this.WriteLog(text);
			if (this.statusLabel.InvokeRequired)
			{
				this.statusLabel.BeginInvoke(new Action(() => this.statusLabel.Text = text));
			}
			else
			{
				this.statusLabel.Text = text;
			}
		}

		/// <summary>Marks the side-menu stage shown (4 while an operation logs, 3 when it is over).</summary>
		private void ShowStatusStage(int stage)
		{
			this.LastStage = this.Stage;
			this.Stage = stage;
		}

		private void SetControlsEnabled(bool enabled)
		{
			foreach (Control control in this.cpuButtons.Controls.Cast<Control>().Concat(this.gpuButtons.Controls.Cast<Control>()))
			{
				control.Enabled = enabled;
			}
			this.settingsPanel.Enabled = enabled;
		}

		/// <summary>Unlocks the window after an operation and clears the progress.</summary>
		private void RestoreControls()
		{
			this.SetControlsEnabled(true);
			this.progressBar.Value = 0;
			this.statusLabel.Text = "";
		}

		/// <summary>End of a tuning run: the CPU goes back to its stock clocks and the window is unlocked.</summary>
		private void RestoreDefaults()
		{
			this.RestoreStockClocks();
			this.RestoreControls();
		}

		/// <summary>Stops the load programs of a test; true is the state while one runs.</summary>
		private void SetTestActive(bool active)
		{
			if (!active)
			{
				foreach (string name in LoadProcessNames)
				{
					KillProcesses(name, 0);
				}
			}
		}

		/// <summary>Ends every running process of that name, waiting up to waitMs for each to exit.</summary>
		private static void KillProcesses(string name, int waitMs)
		{
			foreach (Process process in Process.GetProcessesByName(name))
			{
				try
				{
					process.Kill();
					process.WaitForExit(waitMs);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>Brings the main window back to the front after a dialog.</summary>
		private void RestoreFocus()
		{
			if (this.IsHandleCreated)
			{
				this.Activate();
			}
		}

		private void GetDialogOrigin(out int x, out int y)
		{
			x = this.Location.X;
			y = this.Location.Y;
		}

		/// <summary>Deletes the daily logs older than 30 days.</summary>
		private void CleanupOldLogs()
		{
			foreach (string file in Directory.GetFiles(Path.Combine(AppFolder, "LOGS"), "????_??_??.txt"))
			{
				DateTime date;
				if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy_MM_dd", null, System.Globalization.DateTimeStyles.None, out date) && date < DateTime.Today.AddDays(-30))
				{
					File.Delete(file);
				}
			}
		}

		/// <summary>Reads the state of an interrupted diagnostic and today's earlier log lines, which OnShown shows ahead of this session's.</summary>
		private void PrepareLogs()
		{
			this.LoadResumeState();
			try
			{
				string[] earlier = File.ReadAllLines(this.DailyLogPath);
				lock (this.LogLock)
				{
					this.LogLines.InsertRange(0, earlier);
				}
			}
			catch (IOException)
			{
			}
		}

		private void DetectMemory()
		{
			try
			{
				ulong total = 0;
				using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
				{
					foreach (System.Management.ManagementBaseObject module in searcher.Get())
					{
						total += Convert.ToUInt64(module["Capacity"]);
					}
				}
				this.WriteLog("Memory: " + (total >> 30) + " GB");
			}
			catch (Exception)
			{
				this.WriteLog("Memory information is not available.");
			}
		}

		private void LoadSettings()
		{
			this.FirstStartDone = this.ReadSetting("FIRST_START", false);
			this.AutoStartEnabled = this.ReadSetting("AUTO_START", false);
			this.StartMinimized = this.ReadSetting("START_MINIMIZED", false);
			this.ApplyReferenceLevel = this.ReadSetting("APPLY_REFCLK", false);
			this.PrimaryOption = this.SettingsStore.ReadInt("PRIMARY_OPTION", 2, "SETTINGS");
			this.SecondaryOption = this.SettingsStore.ReadInt("SECONDARY_OPTION", 2, "SETTINGS");
			string[] args = Environment.GetCommandLineArgs();
			int index = Array.IndexOf(args, "-profile");
			if (index > 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out this.ScheduledProfile))
			{
				this.StartedByScheduler = true;
			}
			this.LoadDiagnosticSettings();
			this.LoadMonitorSettings();
		}

		private bool ReadSetting(string key, bool fallback)
		{
			bool value;
			return bool.TryParse(this.SettingsStore.ReadValue(key, 2, "SETTINGS"), out value) ? value : fallback;
		}

		private void ApplySettings()
		{
			this.autoApplyCheckBox.Checked = this.ReadSetting("AUTO_APPLY", false);
			this.loggingCheckBox.Checked = this.ReadSetting("LOGGING", false);
			this.clearStandbyCacheCheckBox.Checked = this.ReadSetting("CLEAR_STANDBY_CACHE", false);
			this.StartupApplyCheckBox.Checked = this.AutoStartEnabled;
			if (this.StartMinimized)
			{
				this.WindowState = FormWindowState.Minimized;
			}
		}

		private void LoadConfigBytes(byte[] bytes)
		{
			int size = Marshal.SizeOf(typeof(MainForm.APCBConfig));
			byte[] block = new byte[size];
			Array.Copy(bytes, block, Math.Min(size, bytes.Length));
			GCHandle handle = GCHandle.Alloc(block, GCHandleType.Pinned);
			try
			{
				this.apcbConfig = (MainForm.APCBConfig)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(MainForm.APCBConfig));
			}
			finally
			{
				handle.Free();
			}
		}
	}
}
