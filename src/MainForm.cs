/*
 * Builds the application's main window and runs its whole start-up sequence. The fields hold
 * shared state for the per-channel, per-core and GPU views, plus paired lookup tables that turn
 * register codes into display text and back. The constructor prepares folders and log files and
 * starts five detection tasks in parallel. It then loads settings, waits with time limits for the
 * detection results, and picks one of three paths: full CPU tuning, GPU-only, or fully
 * unsupported. Background loops, telemetry, watchdog and polling start only on the first two
 * paths, after the waits they depend on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Created with the form and kept public, so other code can drive the memory-test
		/// controller through this form instance.
		/// </summary>
		public HCIMemTestController.Controller MemTestController = new HCIMemTestController.Controller();
		/// <summary>
		/// The reference is readonly, but the list itself can still be filled and cleared.
		/// </summary>
		private readonly List<ProfileEntry> Entries = new List<ProfileEntry>();
		/// <summary>
		/// The six-element arrays from here on are indexed by the same channel number, 0 to 5, so
		/// one index addresses one channel's whole row of settings.
		/// </summary>
		private bool[] ChannelEnabled = new bool[6];
		private int[] ChannelFftMin = new int[6];
		private int[] ChannelFftMax = new int[6];
		private int[] ChannelDurations = new int[6];
		private int[] ChannelModes = new int[6];
		private bool[] ChannelSmt = new bool[6];
		private bool GpuUndervolting = true;
		private List<string> LogLines = new List<string>();
		private int SampleIntervalMs = 100;
		private int TestDurationSec = 900;
		/// <summary>
		/// The nine-element arrays from here on share one core-slot index, so slot k in each array
		/// describes the same entry.
		/// </summary>
		private bool[] CoreEnabled = new bool[9];
		private int[] CoreRatios = new int[9];
		private bool[] CoreFlags = new bool[9];
		private int[] CoreVoltages = new int[9];
		private int[] CoreTemps = new int[9];
		private int[] CoreLoads = new int[9];
		private bool[] ScanEnabled = new bool[9];
		private int[] ScanValues = new int[9];
		private bool[] ScanFlags = new bool[9];
		private int[] ScanOffsets = new int[9];
		private int[] ScanLimits = new int[9];
		private int[] ScanCounts = new int[9];
		private int TargetClockMhz = 1100;
		private double[] ScoreSamples = new double[7];
		private int MaxClockMhz = 3550;
		private int MinClockMhz = 1100;
		private int StepMhz = 30;
		private int CoOffsetStep = -10;
		private List<string> ProcessNames = new List<string>();
		private List<string> WatchedProcessNames = new List<string>();
		private List<Process> RunningProcesses = new List<Process>();
		private List<string> ExcludedNames = new List<string>();
		private List<Process> ExcludedProcesses = new List<Process>();
		private int SelectedIndex = -1;
		private readonly SettingsStore2 SettingsStore = new SettingsStore2();
		/// <summary>
		/// Lock objects are readonly so every thread always locks the same instance.
		/// </summary>
		private readonly object SyncRoot = new object();
		private readonly StatusSource2 StatusSource = new StatusSource2();
		/// <summary>
		/// Sized from the logical processor count at construction, so one slot exists per logical
		/// processor, for example 16 slots on a 16-thread machine.
		/// </summary>
		private int[] ProcessorLoads = new int[Environment.ProcessorCount];
		private int[] GpuLoads = new int[4];
		private int ProcessorCount = Environment.ProcessorCount;
		private bool IsLogging = true;
		/// <summary>
		/// Seven paths under the LOGS folder next to the executable, numbered from no suffix up to
		/// 6; the constructor creates the first one as an empty file when it is missing.
		/// </summary>
		private string[] LogFolders = new string[]
		{
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix1",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix2",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix3",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix4",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix5",
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\phoenix6"
		};
		private List<DateTime> Timestamps = new List<DateTime>();
		private int PollIntervalSec = 60;
		private List<int> SelectedCores = new List<int>();
		private bool IsAutoTune = true;
		/// <summary>
		/// Four-element arrays, unlike the six-element channel arrays above, each starting with the
		/// same value in every slot.
		/// </summary>
		private int[] ChannelTargets = new int[]
		{
			66,
			66,
			66,
			66
		};
		private int[] ChannelLimits = new int[]
		{
			66,
			66,
			66,
			66
		};
		private bool ShowWarnings = true;
		private bool ShowAdvanced = true;
		private SortedDictionary<double, string> SortedReadings = new SortedDictionary<double, string>();
		private string UserName = Environment.UserName;
		private bool HasOverclock = true;
		private double ReferenceValue = 100.0;
		private bool HasInpout = true;
		private int ActiveGpuIndex = -1;
		private List<string> GpuNames = new List<string>();
		private IntPtr WindowHandle = IntPtr.Zero;
		private bool IsReady = true;
		/// <summary>
		/// One frequency slot per logical processor, sized like ProcessorLoads.
		/// </summary>
		private double[] CoreFrequencies = new double[Environment.ProcessorCount];
		private bool IsCollecting = true;
		private readonly object LoadLock = new object();
		private bool IsSafe = true;
		private int Stage = 1;
		private int LastStage = -1;
		/// <summary>
		/// Each logical processor's share of 100 percent, for example 100.0 / 16 = 6.25 on a
		/// 16-thread machine; the division is in double, so nothing is truncated.
		/// </summary>
		private double PerCoreShare = 100.0 / Environment.ProcessorCount;
		private List<int> TrackedPids = new List<int>();
		private string StatusText = "";
		private readonly object StatusLock = new object();
		private bool CanRun = true;
		private bool CanStop = true;
		private List<int> DisabledDevices = new List<int>();
		/// <summary>
		/// Label, note and unit texts start as "N/A" for all six channels until real values replace
		/// them.
		/// </summary>
		private string[] ChannelLabels = new string[]
		{
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A"
		};
		private string[] ChannelNotes = new string[]
		{
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A"
		};
		private string[] ChannelUnits = new string[]
		{
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A",
			"N/A"
		};
		private bool[] ChannelSkipped = new bool[6];
		/// <summary>
		/// -1 marks a channel with no assigned device; the constructor reads Max() &gt; -1 to mean
		/// that at least one channel got an assignment.
		/// </summary>
		private int[] ChannelAssignments = new int[]
		{
			-1,
			-1,
			-1,
			-1,
			-1,
			-1
		};
		private bool[] ChannelCompleted = new bool[6];
		private int Revision = 1;
		/// <summary>
		/// Each code-to-text table below has a matching text-to-code table for turning a selected
		/// display string back into its code. The pairs are not all exact mirrors: here code 0 has
		/// a text entry, but that text has no entry in the reverse table.
		/// </summary>
		private static readonly Dictionary<int, string> FrequencyByCode = new Dictionary<int, string>
		{
			{ 0, "Hi-Z" }, { 1, "480.0" }, { 2, "240.0" }, { 3, "160.0" }, { 8, "120.0" }, { 9, "96.0" },
			{ 10, "80.0" }, { 11, "68.6" }, { 24, "60.0" }, { 25, "53.3" }, { 26, "48.0" }, { 27, "43.6" },
			{ 56, "40.0" }, { 57, "36.9" }, { 58, "34.3" }, { 59, "32.0" }, { 62, "30.0" }, { 63, "28.2" }
		};
		private static readonly Dictionary<string, int> CodeByFrequency = new Dictionary<string, int>
		{
			{ "480.0", 1 }, { "240.0", 2 }, { "160.0", 3 }, { "120.0", 8 }, { "96.0", 9 }, { "80.0", 10 },
			{ "68.6", 11 }, { "60.0", 24 }, { "53.3", 25 }, { "48.0", 26 }, { "43.6", 27 }, { "40.0", 56 },
			{ "36.9", 57 }, { "34.3", 58 }, { "32.0", 59 }, { "30.0", 62 }, { "28.2", 63 }
		};
		private static readonly Dictionary<int, string> RefreshRateByCode = new Dictionary<int, string>
		{
			{ 0, "120.0" }, { 1, "60.0" }, { 3, "40.0" }, { 7, "30.0" }, { 15, "24.0" }, { 31, "20.0" }
		};
		private static readonly Dictionary<string, int> CodeByRefreshRate = new Dictionary<string, int>
		{
			{ "120.0", 0 }, { "60.0", 1 }, { "40.0", 3 }, { "30.0", 7 }, { "24.0", 15 }, { "20.0", 31 }
		};
		private static readonly Dictionary<int, string> OdtByCode = new Dictionary<int, string>
		{
			{ 0, "Off" }, { 1, "RZQ/4" }, { 2, "RZQ/2" }, { 3, "RZQ/6" }, { 4, "RZQ/1" }, { 5, "RZQ/5" }, { 6, "RZQ/3" }, { 7, "RZQ/7" }
		};
		private static readonly Dictionary<string, int> CodeByOdt = new Dictionary<string, int>
		{
			{ "Off", 0 }, { "RZQ/4", 1 }, { "RZQ/2", 2 }, { "RZQ/6", 3 }, { "RZQ/1", 4 }, { "RZQ/5", 5 }, { "RZQ/3", 6 }, { "RZQ/7", 7 }
		};
		private static readonly Dictionary<int, string> RttWrByCode = new Dictionary<int, string>
		{
			{ 0, "Off" }, { 1, "RZQ/2" }, { 2, "RZQ/1" }, { 3, "Hi-Z" }, { 4, "RZQ/3" }
		};
		private static readonly Dictionary<string, int> CodeByRttWr = new Dictionary<string, int>
		{
			{ "Off", 0 }, { "RZQ/2", 1 }, { "RZQ/1", 2 }, { "Hi-Z", 3 }, { "RZQ/3", 4 }
		};
		/// <summary>
		/// A second code layout for the same kind of values, with the same texts as the first table
		/// mapped to different codes and four extra entries beyond them.
		/// </summary>
		private static readonly Dictionary<int, string> FrequencyByCodeB = new Dictionary<int, string>
		{
			{ 0, "Hi-Z" }, { 1, "480.0" }, { 2, "240.0" }, { 3, "160.0" }, { 4, "120.0" }, { 5, "96.0" }, { 6, "80.0" },
			{ 7, "68.6" }, { 12, "60.0" }, { 13, "53.3" }, { 14, "48.0" }, { 15, "43.6" }, { 28, "40.0" }, { 29, "36.9" },
			{ 30, "34.3" }, { 31, "32.0" }, { 60, "30.0" }, { 61, "28.2" }, { 62, "26.7" }, { 63, "25.3" }
		};
		private static readonly Dictionary<string, int> CodeByFrequencyB = new Dictionary<string, int>
		{
			{ "Hi-Z", 0 }, { "480.0", 1 }, { "240.0", 2 }, { "160.0", 3 }, { "120.0", 4 }, { "96.0", 5 }, { "80.0", 6 },
			{ "68.6", 7 }, { "60.0", 12 }, { "53.3", 13 }, { "48.0", 14 }, { "43.6", 15 }, { "40.0", 28 }, { "36.9", 29 },
			{ "34.3", 30 }, { "32.0", 31 }, { "30.0", 60 }, { "28.2", 61 }, { "26.7", 62 }, { "25.3", 63 }
		};
		/// <summary>
		/// A subset of the B table, with the same code for each text; for example 12 maps to "60.0"
		/// in both.
		/// </summary>
		private static readonly Dictionary<int, string> FrequencyB2ByCode = new Dictionary<int, string>
		{
			{ 2, "240.0" }, { 4, "120.0" }, { 6, "80.0" }, { 12, "60.0" }, { 14, "48.0" }, { 28, "40.0" }, { 30, "34.3" }
		};
		private static readonly Dictionary<string, int> CodeByFrequencyB2 = new Dictionary<string, int>
		{
			{ "240.0", 2 }, { "120.0", 4 }, { "80.0", 6 }, { "60.0", 12 }, { "48.0", 14 }, { "40.0", 28 }, { "34.3", 30 }
		};
		private static readonly Dictionary<int, string> TimingByCode = new Dictionary<int, string>
		{
			{ 0, "34.0" }, { 1, "40.0" }, { 2, "48.0" }
		};
		private static readonly Dictionary<string, int> CodeByTiming = new Dictionary<string, int>
		{
			{ "34.0", 0 }, { "40.0", 1 }, { "48.0", 2 }
		};
		/// <summary>
		/// Here the code equals the numeric value of its text, so 60 maps to "60.0".
		/// </summary>
		private static readonly Dictionary<int, string> RateByCode = new Dictionary<int, string>
		{
			{ 30, "30.0" }, { 40, "40.0" }, { 60, "60.0" }, { 120, "120.0" }
		};
		private static readonly Dictionary<string, int> CodeByRate = new Dictionary<string, int>
		{
			{ "30.0", 30 }, { "40.0", 40 }, { "60.0", 60 }, { "120.0", 120 }
		};
		/// <summary>
		/// Code n maps directly to RZQ/n, while OdtByCode uses its own order, in which 1 maps to
		/// RZQ/4.
		/// </summary>
		private static readonly Dictionary<int, string> RzqByCode = new Dictionary<int, string>
		{
			{ 0, "Off" }, { 1, "RZQ/1" }, { 2, "RZQ/2" }, { 3, "RZQ/3" }, { 4, "RZQ/4" }, { 5, "RZQ/5" }, { 6, "RZQ/6" }, { 7, "RZQ/7" }
		};
		private static readonly Dictionary<string, int> CodeByRzq = new Dictionary<string, int>
		{
			{ "Off", 0 }, { "RZQ/1", 1 }, { "RZQ/2", 2 }, { "RZQ/3", 3 }, { "RZQ/4", 4 }, { "RZQ/5", 5 }, { "RZQ/6", 6 }, { "RZQ/7", 7 }
		};
		/// <summary>
		/// Exposes the stored configuration buffer; setting it both stores the array and passes it
		/// to LoadConfigBytes.
		/// </summary>
		public byte[] ConfigBytes
		{
			get { return configBuffer; }
			set
			{
				// A null assignment is ignored, so the buffer and the data loaded from it keep
				// their previous state.
				if (value != null)
				{
					configBuffer = value;
					this.LoadConfigBytes(value);
				}
			}
		}
		public MainForm.APCBConfig Config
		{
			get { return apcbConfig; }
			set { apcbConfig = value; }
		}
		/// <summary>
		/// If CanStart fails, the process exits at once with code 0 and nothing else in the
		/// constructor runs.
		/// </summary>
		public MainForm()
		{
			this.InitializeComponent();
			if (CanStart())
			{
				// Runs WarmUp on a thread-pool task that is never awaited, so it runs alongside
				// the rest of start-up.
				new Task(new Action(this.WarmUp)).Start();
				Process process = Process.GetCurrentProcess();
				// The form's own process id is recorded, and its current affinity is saved, before
				// start-up later changes the affinity to WorkAffinity.
				this.TrackedPids.Add(process.Id);
				this.OriginalAffinity = process.ProcessorAffinity;
				// Invariant culture on this thread makes number and date text use a fixed format,
				// for example "60.0" rather than "60,0", so it matches the text keys in the lookup
				// tables.
				Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
				Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
				this.CancelSource = new CancellationTokenSource();
				this.CancelToken = this.CancelSource.Token;
				string text = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS";
				if (!Directory.Exists(text))
				{
					Directory.CreateDirectory(text);
				}
				text = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU";
				if (!Directory.Exists(text))
				{
					Directory.CreateDirectory(text);
				}
				// The daily log file is named after the local date, for example 2024_03_05.txt; it
				// is created empty, and its writer is closed at once, so later appends find an
				// existing file.
				this.DailyLogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LOGS\\" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt";
				if (!File.Exists(this.DailyLogPath))
				{
					StreamWriter streamWriter = File.CreateText(this.DailyLogPath);
					streamWriter.Close();
					streamWriter.Dispose();
				}
				if (!File.Exists(this.LogFolders[0]))
				{
					StreamWriter streamWriter2 = File.CreateText(this.LogFolders[0]);
					streamWriter2.Close();
					streamWriter2.Dispose();
				}
				// Builds a permission set holding only write access to the executable's folder and
				// checks whether the AppDomain's set contains it; when it does not, a warning goes
				// to the log and start-up still continues.
				System.Security.PermissionSet permissionSet = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.None);
				System.Security.Permissions.FileIOPermission fileIOPermission = new System.Security.Permissions.FileIOPermission(System.Security.Permissions.FileIOPermissionAccess.Write, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
				permissionSet.AddPermission(fileIOPermission);
				if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
				{
					this.WriteLog("Note that the working folder has no permissions to create or overwrite files!");
					this.WriteLog("In this case HYDRA is inoperable!");
					this.WriteLog("\n");
				}
				this.CleanupOldLogs();
				// The five tasks are created here but started only after the DLL check, so all of
				// them run in parallel with the settings load below.
				Task detectProcessorTask = new Task(new Action(this.DetectProcessor));
				Task detectGraphicsTask = new Task(new Action(this.DetectGraphics));
				Task prepareLogsTask = new Task(new Action(this.PrepareLogs));
				Task detectMemoryTask = new Task(new Action(this.DetectMemory));
				Task prepareTelemetryTask = new Task(new Action(this.PrepareTelemetry));
				// The DLL's absence only clears HasInpout, which is later passed to the tuning
				// session's Level calls.
				if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\inpoutx64.dll"))
				{
					this.HasInpout = false;
				}
				detectProcessorTask.Start();
				detectGraphicsTask.Start();
				prepareLogsTask.Start();
				detectMemoryTask.Start();
				prepareTelemetryTask.Start();
				// The flag stays raised while settings are loaded and applied, so code that checks
				// it during that window can tell that a load is in progress.
				this.IsLoadingSettings = true;
				this.LoadSettings();
				this.ApplySettings();
				this.IsLoadingSettings = false;
				// SMU set-up and the power and current limit reads run only when a processor model
				// was detected. That detection runs in a task that has not yet been awaited at
				// this point.
				if (this.DetectedCpu != CpuModel.Undefined)
				{
					this.InitializeSmu(0u);
					this.ReadSmuVersion();
					this.ReadPowerLimits();
					this.ReadCurrentLimits();
				}
				this.pendingActionButton.Enabled = false;
				// With warnings turned off, the extra options are disabled and the title is set to
				// a fixed text.
				if (!this.ShowWarnings)
				{
					this.titleLabel.Text = "HYDRA 1.3D";
					this.extraOptionCheck.Enabled = false;
					this.extraModeCheck.Enabled = false;
					this.extraSettingBox.Enabled = false;
					this.extraSettingA.Enabled = false;
					this.extraSettingB.Enabled = false;
					this.extraSettingC.Enabled = false;
					this.extraSettingD.Enabled = false;
				}
				try
				{
					// Each Wait gives up after 10 seconds and returns false rather than throwing,
					// so start-up goes on even if detection has not finished.
					detectProcessorTask.Wait(10000);
					detectGraphicsTask.Wait(10000);
					detectMemoryTask.Wait(10000);
					this.HardwareBridge.Initialize(1u);
					this.ReadHardwareState();
					if (this.DetectedCpu != CpuModel.Undefined)
					{
						// Without CPPC tags, every CPU-related button is disabled, and start-up
						// stops here without any background work, telemetry or polling.
						if (!this.LoadCppcTags())
						{
							if (this.IsSplashShown)
							{
								this.SplashScreen.Dismiss();
							}
							int dialogX;
							int dialogY;
							this.GetDialogOrigin(out dialogX, out dialogY);
							// The message box is placed 640 - 300 and 384 - 100 from the dialog origin.
							MessageDialog.ShowMessage("CPPC tags are not available!", "Sometimes rebooting the system can solve this problem.", dialogX + 640 - 300, dialogY + 384 - 100);
							this.RestoreFocus();
							this.cpuTuneButton.Enabled = false;
							this.cpuDiagnosticButton.Enabled = false;
							this.profilesButton.Enabled = false;
							this.cpuBenchmarkButton.Enabled = false;
							if (this.DetectedCpu == CpuModel.Raphael)
							{
								this.curveOptimizerButton.Enabled = false;
							}
							this.cpuApplyButton.Enabled = false;
							this.curveOptimizerButton.Enabled = false;
							this.cpuMonitorButton.Enabled = false;
							this.rxTunerButton.Enabled = false;
							this.cpuSettingsButton.Enabled = false;
							this.cpuStartButton.Enabled = false;
						}
						else
						{
							this.LoadCpuInfo();
							this.LoadCoreLimits();
							this.BuildCoreGrid();
							this.InitializeSensors();
							this.RefreshCoreView(false);
							// The curve and profile loaders run after BuildCoreGrid and
							// InitializeSensors, so the core grid and sensors exist before they
							// are filled.
							this.SupportsBoost = this.DetectBoostSupport();
							this.LoadProfiles();
							this.LoadCpuProfiles();
							this.LoadCurveOptimizer();
							this.UpdateCpuLabels();
							// GPU channels are handled only when the GPU name contains either of
							// the two series prefixes; any other GPU leaves no active index and
							// the RX tuner disabled.
							if (this.GpuName.Contains("AMD Radeon RX 6") || this.GpuName.Contains("AMD Radeon RX 5"))
							{
								this.AssignGpuChannels();
								if (this.ChannelAssignments.Max<int>() > -1)
								{
									// Telemetry is reset before registering, so only the channels
									// assigned in this run are registered.
									Telemetry.Reset();
									for (int i = 0; i < 6; i++)
									{
										if (this.ChannelAssignments[i] != -1)
										{
											Telemetry.Register(this.ChannelAssignments[i]);
										}
									}
									// Telemetry and the RX tuner start only when device 5 is not
									// in DisabledDevices and channel 0 has an assignment. The log
									// message is written only for the missing channel 0 case, but
									// both cases disable the tuner.
									if (!this.DisabledDevices.Contains(5) && this.ChannelAssignments[0] != -1)
									{
										Telemetry.Start();
										this.InitializeRxTuner();
										this.SelectGpu(0);
										this.LoadGpuSettings();
									}
									else
									{
										if (this.ChannelAssignments[0] == -1)
										{
											this.WriteLog("Disable iGPU or RX-TUNER will not be available!");
										}
										this.RxTunerDisabled = true;
										this.rxTunerButton.Enabled = false;
									}
								}
							}
							else
							{
								this.ActiveGpuIndex = -1;
								this.rxTunerButton.Enabled = false;
							}
							this.ApplyPrimaryOption(this.PrimaryOption);
							this.ApplySecondaryOption(this.SecondaryOption);
							this.Session = new TuningSession();
							// The first Level call's result is compared with ReferenceValue (100.0
							// by default), and the overload that takes the value runs only when
							// they differ.
							if (this.ApplyReferenceLevel && this.Session.Level(this.HasInpout, true) != this.ReferenceValue)
							{
								this.Session.Level(this.HasInpout, this.ReferenceValue);
							}
							if (this.IsSplashShown)
							{
								this.SplashScreen.Dismiss();
							}
							this.RestoreFocus();
							// The background task is created here but started only after the
							// telemetry preparation wait below, so the loop does not start before
							// that preparation has had its chance to finish.
							this.BackgroundTask = new Task(new Action(this.RunBackgroundLoop));
							// Auto-start runs on its own task, and only when the process was not
							// started by the scheduler; scheduled starts take the
							// scheduled-profile branch further down instead.
							if (this.AutoStartEnabled && !this.StartedByScheduler)
							{
								new Task(new Action(this.RunAutoStart)).Start();
							}
							prepareTelemetryTask.Wait(10000);
							this.BackgroundTask.Start();
							this.StartTelemetry();
							this.StartWatchdog();
							this.StartCpuPolling();
							prepareLogsTask.Wait(10000);
							this.RestoreWindowLayout();
							// Affinity is switched from the saved original to WorkAffinity only
							// after all loops and pollers have started.
							process.ProcessorAffinity = this.WorkAffinity;
							this.FinishStartup();
							// Showing the form minimized and then restoring it to Normal brings
							// the window up from the minimized state; this is skipped when
							// start-minimized is set and no splash is shown.
							if (!this.StartMinimized || this.IsSplashShown)
							{
								base.WindowState = FormWindowState.Minimized;
								base.Show();
								base.WindowState = FormWindowState.Normal;
							}
							// A scheduled start with a nonzero profile runs that profile instead
							// of the normal start-up routine.
							if (this.StartedByScheduler && this.ScheduledProfile != 0)
							{
								this.RunScheduledProfile();
							}
							else
							{
								this.RunNormalStartup();
							}
							if (!this.FirstStartDone)
							{
								this.ShowFirstStartInfo();
							}
						}
					}
					else
					{
						// GPU-only mode accepts only the first of the two name prefixes that the
						// CPU path checks.
						this.ReportUnsupportedCpu();
						if (this.GpuName.Contains("AMD Radeon RX 6"))
						{
							this.InitializeSensors();
							this.RefreshCoreView(false);
							this.LoadProfiles();
							this.AssignGpuChannels();
							if (this.ChannelAssignments.Max<int>() > -1)
							{
								Telemetry.Reset();
								for (int j = 0; j < 6; j++)
								{
									if (this.ChannelAssignments[j] != -1)
									{
										Telemetry.Register(this.ChannelAssignments[j]);
									}
								}
								if (!this.DisabledDevices.Contains(5) && this.ChannelAssignments[0] != -1)
								{
									Telemetry.Start();
									this.InitializeRxTuner();
									this.SelectGpu(0);
									this.LoadGpuSettings();
								}
								else
								{
									if (this.ChannelAssignments[0] == -1)
									{
										this.WriteLog("Disable iGPU or RX-TUNER will not be available!");
									}
									this.RxTunerDisabled = true;
									this.rxTunerButton.Enabled = false;
								}
							}
							// GPU-only start-up skips the background loop and CPU polling but
							// still waits for telemetry preparation before using it.
							prepareTelemetryTask.Wait(10000);
							this.PrepareGpuOnlyMode();
							if (this.IsSplashShown)
							{
								this.SplashScreen.Dismiss();
							}
							this.RestoreFocus();
							if (this.AutoStartEnabled && !this.StartedByScheduler)
							{
								new Task(new Action(this.RunGpuAutoStart)).Start();
							}
							this.StartWatchdog();
							this.StartTelemetry();
							prepareLogsTask.Wait(10000);
							this.RestoreWindowLayout();
							if (!this.StartMinimized || this.IsSplashShown)
							{
								base.WindowState = FormWindowState.Minimized;
								base.Show();
								base.WindowState = FormWindowState.Normal;
							}
							// GPU-only mode is flagged only after the window is shown.
							this.GpuOnlyMode = true;
							if (this.StartedByScheduler && this.ScheduledProfile != 0)
							{
								this.RunScheduledProfile();
							}
							// Instead of showing first-start information, this path records
							// FIRST_START as done in settings slots 2 and 3 under the SETTINGS
							// section.
							if (!this.FirstStartDone)
							{
								this.FirstStartDone = true;
								this.SettingsStore.WriteValue("FIRST_START", this.FirstStartDone.ToString(), 2, "SETTINGS");
								this.SettingsStore.WriteValue("FIRST_START", this.FirstStartDone.ToString(), 3, "SETTINGS");
							}
						}
						else
						{
							if (this.IsSplashShown)
							{
								this.SplashScreen.Dismiss();
							}
							// With neither the processor nor the GPU supported, the controls are
							// locked, the tool buttons are disabled, and the view switches to main
							// tab 2 and settings tab 1 before the message.
							this.LockControls(true);
							this.cpuStartButton.Enabled = false;
							this.cpuTuneButton.Enabled = false;
							this.profilesButton.Enabled = false;
							this.cpuApplyButton.Enabled = false;
							this.cpuMonitorButton.Enabled = false;
							this.curveOptimizerButton.Enabled = false;
							this.cpuDiagnosticButton.Enabled = false;
							this.rxTunerButton.Enabled = false;
							this.cpuBenchmarkButton.Enabled = false;
							this.cpuSettingsButton.Enabled = false;
							this.mainTabs.SelectedIndex = 2;
							this.settingsTabs.SelectedIndex = 1;
							this.WriteLog("The processor and GPU is unsupported!");
							int dialogX;
							int dialogY;
							this.GetDialogOrigin(out dialogX, out dialogY);
							// Unlike the CPPC message, this box is offset by only -300 and -100
							// from the dialog origin.
							MessageDialog.ShowMessage("The processor and GPU is unsupported!", "", dialogX - 300, dialogY - 100);
							this.RestoreFocus();
						}
					}
				}
				catch (Exception ex)
				{
					// Any exception from the waits, hardware set-up or the path chosen above ends
					// start-up here; the splash is dismissed and the full exception text is
					// logged, but the form still finishes constructing.
					if (this.IsSplashShown)
					{
						this.SplashScreen.Dismiss();
					}
					this.WriteLog(ex.ToString());
				}
				return;
			}
			Environment.Exit(0);
		}

		/// <summary>
		/// The usual designer disposal: the component container is released only on explicit
		/// disposal, and only if it exists, before the base class cleans up.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
