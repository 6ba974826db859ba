using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bunifu.UI.WinForms;

namespace CoreTuning
{
	/// <summary>
	/// The GPU layer: detection and channel assignment through the AMD display library, the RX
	/// tuner's tables and profiles, the PowerPlay buttons of the GPU page and the members the
	/// GPU code in MainForm.TableDumpAndStandbyPurge and MainForm.GpuStateMachinesAndTypes uses.
	/// </summary>
	public partial class MainForm
	{
		/// <summary>The names of the graphics adapters found, joined; "" when there are none.</summary>
		private string GpuName = "";

		/// <summary>The GPU channel (0-5) the GPU page and the tuner work on.</summary>
		private int SelectedGpu;

		/// <summary>Raised while code sets GPU controls, so their handlers do not react.</summary>
		private bool SuppressEvents;

		/// <summary>The GPU profiles of ProfilesGPU.ini; ProfileComboBox lists them.</summary>
		private GpuProfileEntry[] Profiles = new GpuProfileEntry[] { new GpuProfileEntry("DEFAULT") };

		/// <summary>RMP dialog values: VRAM clock (MHz), power offset (%), memory timing level (0-2).</summary>
		private int rmpVramClock;

		private int rmpPowerOffset;

		private int rmpTiming;

		// MainForm.TableDumpAndStandbyPurge (the once-per-boot table cycle and the standby-list loop).
		private bool suppressGpuDump;

		private bool gpuDumpDone;

		private Telemetry.GpuInfo[] gpus;

		private string lastBootDate;

		private DateTime bootTime;

		private bool clearStandbyCacheEnabled;

		private int standbyCacheIntervalMinutes = 5;

		/// <summary>One GPU profile; IsActive is set while it is switched on.</summary>
		internal sealed class GpuProfileEntry
		{
			public string Name;

			public bool IsActive;

			public GpuProfileEntry(string name)
			{
				this.Name = name;
			}

		}

		/// <summary>What ShowGpuTable shows of the selected GPU's table.</summary>
		internal enum GpuTableView
		{
			Factory,
			CurrentAndFactory
		}

		/// <summary>Finds the graphics adapters through the AMD display library and sets GpuName (runs on a pool thread at start-up).</summary>
		private void DetectGraphics()
		{
			List<string> names = new List<string>();
			try
			{
				foreach (AdlNative.AdapterInfo info in this.ReadAdapters())
				{
					if (!names.Contains(info.AdapterName))
					{
						names.Add(info.AdapterName);
					}
				}
			}
			catch (DllNotFoundException)
			{
			}
			catch (EntryPointNotFoundException)
			{
			}
			lock (this.GpuNames)
			{
				this.GpuNames.Clear();
				this.GpuNames.AddRange(names);
			}
			this.GpuName = string.Join(", ", names);
		}

		/// <summary>The adapters ADL lists, one entry per display output.</summary>
		private AdlNative.AdapterInfo[] ReadAdapters()
		{
			AdlNative.ADL_Main_Control_Create(AdlNative.MemoryAllocator, AdlNative.EnumerateConnectedAdapters);
			int count = 0;
			if (AdlNative.ADL_Adapter_NumberOfAdapters_Get(ref count) != AdlNative.AdlStatus.Ok || count <= 0)
			{
				return new AdlNative.AdapterInfo[0];
			}
			int size = Marshal.SizeOf(typeof(AdlNative.AdapterInfo));
			IntPtr buffer = Marshal.AllocHGlobal(size * count);
			try
			{
				AdlNative.AdapterInfo[] adapters = new AdlNative.AdapterInfo[count];
				for (int i = 0; i < count * size; i++)
				{
					Marshal.WriteByte(buffer, i, 0);
				}
				if (AdlNative.ADL_Adapter_AdapterInfo_Get(buffer, size * count) != AdlNative.AdlStatus.Ok)
				{
					return new AdlNative.AdapterInfo[0];
				}
				for (int i = 0; i < count; i++)
				{
					adapters[i] = (AdlNative.AdapterInfo)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (long)i * size), typeof(AdlNative.AdapterInfo));
				}
				return adapters;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Gives each AMD GPU (one per PCI bus, in ADL order, at most six) a channel: its first
		/// active adapter index when it is an RX 5000/6000 card, else -1. Fills ChannelLabels and
		/// the class-key instances, and adds the RDNA generation (5 or 6) of each assigned card to
		/// DisabledDevices, which the tuner and RMP checks read.
		/// </summary>
		private void AssignGpuChannels()
		{
			for (int i = 0; i < 6; i++)
			{
				this.ChannelAssignments[i] = -1;
				this.ChannelLabels[i] = "N/A";
				this.ChannelInstances[i] = null;
			}
			AdlNative.AdapterInfo[] adapters;
			try
			{
				adapters = this.ReadAdapters();
			}
			catch (DllNotFoundException)
			{
				return;
			}
			List<int> buses = new List<int>();
			foreach (AdlNative.AdapterInfo info in adapters)
			{
				// DriverPath is the adapter's class key.
				if (info.VendorId != AdlNative.AmdVendorId || buses.Contains(info.BusNumber) || buses.Count >= 6)
				{
					continue;
				}
				int status;
				if (AdlNative.ADL_Adapter_Active_Get(info.AdapterIndex, out status) != AdlNative.AdlStatus.Ok || status == 0)
				{
					continue;
				}
				int channel = buses.Count;
				buses.Add(info.BusNumber);
				this.ChannelLabels[channel] = info.AdapterName;
				int generation = info.AdapterName.Contains("RX 6") ? 6 : (info.AdapterName.Contains("RX 5") ? 5 : 0);
				if (generation != 0)
				{
					this.ChannelAssignments[channel] = info.AdapterIndex;
					this.ChannelInstances[channel] = info.DriverPath.Substring(info.DriverPath.LastIndexOf('\\') + 1);
					if (!this.DisabledDevices.Contains(generation))
					{
						this.DisabledDevices.Add(generation);
					}
					this.WriteLog("GPU #" + channel + ": " + info.AdapterName);
				}
			}
		}

		/// <summary>Sets up the RX tuner: the GPU list, the factory tables and the boot data of the table cycle.</summary>
		private void InitializeRxTuner()
		{
			this.gpus = Telemetry.Gpus;
			Telemetry.SelectedAdapter = () => this.ChannelAssignments[Math.Max(0, Math.Min(5, this.SelectedGpu))];
			this.SuppressEvents = true;
			this.GpuComboBox.Items.Clear();
			for (int i = 0; i < 6; i++)
			{
				if (this.ChannelAssignments[i] != -1)
				{
					this.GpuComboBox.Items.Add(i + ": " + this.ChannelLabels[i]);
					this.vbiosTables[i] = PowerPlayTable.FromBytes(GpuDriver.DisplayDevices.ReadVbiosTable(this.ChannelInstances[i]), this.ChannelInstances[i]);
				}
			}
			this.SuppressEvents = false;
			// Without the factory table of the first GPU nothing may be written (factoryTableMissing).
			this.factoryTableMissing = this.vbiosTables[0] == null;
			this.lastBootDate = this.SettingsStore.ReadValue("LAST_BOOT_DATE", 2, "SETTINGS");
			this.bootTime = ReadBootTime();
			this.rmpVramClock = this.SettingsStore.ReadInt("RMP_VRAM_CLOCK", 2, "SETTINGS");
			this.rmpPowerOffset = this.SettingsStore.ReadInt("RMP_POWER_OFFSET", 2, "SETTINGS");
			this.rmpTiming = this.SettingsStore.ReadInt("RMP_TIMING", 2, "SETTINGS");
		}

		/// <summary>Makes the GPU channel the selected one: telemetry, the GPU list and the tuner follow it.</summary>
		private void SelectGpu(int gpu)
		{
			if (gpu < 0 || gpu >= 6 || this.ChannelAssignments[gpu] == -1)
			{
				return;
			}
			this.SelectedGpu = gpu;
			this.ActiveGpuIndex = this.ChannelAssignments[gpu];
			Telemetry.Select(this.ChannelAssignments[gpu]);
			int position = 0;
			for (int i = 0; i < gpu; i++)
			{
				if (this.ChannelAssignments[i] != -1)
				{
					position++;
				}
			}
			this.SuppressEvents = true;
			if (position < this.GpuComboBox.Items.Count)
			{
				this.GpuComboBox.SelectedIndex = position;
			}
			this.SuppressEvents = false;
		}

		/// <summary>
		/// Loads every GPU channel's table as the driver has it (LoadGpuSettings(int)), which the
		/// tuner edits and the PowerPlay buttons write. Then loads the GPU profiles.
		/// </summary>
		private void LoadGpuSettings()
		{
			for (int i = 0; i < 6; i++)
			{
				if (this.ChannelAssignments[i] != -1)
				{
					this.LoadGpuSettings(i);
				}
			}
			PowerPlayTable selected = this.powerTables[this.SelectedGpu];
			if (selected != null && this.rmpVramClock <= 0)
			{
				this.rmpVramClock = selected.MemClock;
			}
			this.LoadProfiles();
			this.UpdateGpuControls();
		}

		/// <summary>Loads the GPU channel's table as the driver has it (the soft table in the registry, else the factory table).</summary>
		private void LoadGpuSettings(int gpu)
		{
			string instance = this.ChannelInstances[gpu];
			PowerPlayTable table = PowerPlayTable.FromBytes(ReadSoftTable(instance), instance);
			if (table == null && this.vbiosTables[gpu] != null)
			{
				table = this.vbiosTables[gpu].Clone();
			}
			this.powerTables[gpu] = table;
			this.UpdateGpuInfo(gpu);
			if (gpu == this.SelectedGpu)
			{
				this.UpdateGpuControls();
			}
		}

		/// <summary>Reads ProfilesGPU.ini (sections [PROFILE_n] with NAME and ACTIVE) into Profiles and the profile list.</summary>
		private void LoadProfiles()
		{
			List<GpuProfileEntry> entries = new List<GpuProfileEntry>();
			string path = Path.Combine(AppFolder, "ProfilesGPU.ini");
			if (File.Exists(path))
			{
				GpuProfileEntry entry = null;
				foreach (string raw in File.ReadAllLines(path))
				{
					string line = raw.Trim();
					if (line.StartsWith("[PROFILE_"))
					{
						entry = new GpuProfileEntry("PROFILE " + (entries.Count + 1));
						entries.Add(entry);
					}
					else if (entry != null && line.StartsWith("NAME="))
					{
						entry.Name = line.Substring(5);
					}
					else if (entry != null && line.StartsWith("ACTIVE="))
					{
						entry.IsActive = line.Substring(7) == "True";
					}
				}
			}
			if (entries.Count == 0)
			{
				entries.Add(new GpuProfileEntry("DEFAULT"));
			}
			this.Profiles = entries.ToArray();
			this.SuppressEvents = true;
			this.ProfileComboBox.Items.Clear();
			foreach (GpuProfileEntry entry in this.Profiles)
			{
				this.ProfileComboBox.Items.Add(entry.Name);
			}
			int active = Array.FindIndex(this.Profiles, p => p.IsActive);
			this.ProfileComboBox.SelectedIndex = active >= 0 ? active : 0;
			this.ProfileCheckBox.Checked = active >= 0;
			this.SuppressEvents = false;
		}

		/// <summary>Writes Profiles to ProfilesGPU.ini and its copy ProfilesBackupGPU.ini.</summary>
		private void SaveGpuProfiles()
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < this.Profiles.Length; i++)
			{
				text.Append("[PROFILE_" + i + "]\r\nNAME=" + this.Profiles[i].Name + "\r\nACTIVE=" + this.Profiles[i].IsActive + "\r\n");
			}
			File.WriteAllText(Path.Combine(AppFolder, "ProfilesGPU.ini"), text.ToString());
			File.WriteAllText(Path.Combine(AppFolder, "ProfilesBackupGPU.ini"), text.ToString());
		}

		/// <summary>Shows the selected GPU's table on the GPU page and enables the PowerPlay buttons.</summary>
		private void UpdateGpuControls()
		{
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new Action(this.UpdateGpuControls));
				return;
			}
			this.ShowGpuTable(8, GpuTableView.CurrentAndFactory);
			bool assigned = this.ChannelAssignments[this.SelectedGpu] != -1;
			this.applyPowerPlayButton.Enabled = assigned;
			this.resetGpuProfilesButton.Enabled = assigned;
			this.rmpButton.Enabled = assigned;
		}

		/// <summary>Shows the first lines of the selected GPU's table: Factory the factory values, CurrentAndFactory the program's table next to them.</summary>
		private void ShowGpuTable(int lines, GpuTableView mode)
		{
			PowerPlayTable table = this.powerTables[this.SelectedGpu];
			PowerPlayTable factory = this.vbiosTables[this.SelectedGpu];
			if (table == null)
			{
				this.gpuInfoLabel.Text = "";
				return;
			}
			Func<PowerPlayTable, int, string> value = delegate(PowerPlayTable t, int row)
			{
				if (t == null)
				{
					return "-";
				}
				switch (row)
				{
					case 0: return t.CurveOffset + " mV";
					case 1: return t.CurveMaxFrequency + " MHz";
					case 2: return t.CoreVid + " mV";
					case 3: return t.MemClock + " MHz";
					case 4: return t.PowerLimit + " W";
					case 5: return t.PowerOffset + " %";
					case 6: return t.MinCoreClock + "-" + t.MaxCoreClock + " MHz";
					default: return "L" + t.Layout + " T" + (t.Data[0] >> 12 & 3u);
				}
			};
			string[] names = new string[] { "CURVE OFFSET", "CORE MAX CURVE FREQ", "CORE VID", "VRAM FREQ", "POWER LIMIT", "POWER OFFSET", "CORE CLOCK RANGE", "LAYOUT / TIMING" };
			StringBuilder text = new StringBuilder(this.ChannelLabels[this.SelectedGpu] + "\r\n");
			for (int row = 0; row < lines && row < names.Length; row++)
			{
				text.Append(names[row] + ": " + (mode == GpuTableView.CurrentAndFactory ? value(table, row) + "  (default " + value(factory, row) + ")" : value(factory, row)) + "\r\n");
			}
			this.gpuInfoLabel.Text = text.ToString();
		}

		/// <summary>Saves the values the GPU dialogs change.</summary>
		private void SaveRmpSettings()
		{
			this.SettingsStore.WriteValue("RMP_VRAM_CLOCK", this.rmpVramClock.ToString(CultureInfo.InvariantCulture), 2, "SETTINGS");
			this.SettingsStore.WriteValue("RMP_POWER_OFFSET", this.rmpPowerOffset.ToString(CultureInfo.InvariantCulture), 2, "SETTINGS");
			this.SettingsStore.WriteValue("RMP_TIMING", this.rmpTiming.ToString(CultureInfo.InvariantCulture), 2, "SETTINGS");
		}

		/// <summary>
		/// RMP activation: puts the dialog's VRAM clock, power offset and memory timing into the
		/// GPU's table, writes it with the driver stopped, then restarts the driver so it runs with it.
		/// result "1" applies the values; "0" returns the three to the factory values.
		/// </summary>
		private async Task ActivateRmpAsync(int gpu, string result)
		{
			PowerPlayTable table = this.powerTables[gpu];
			PowerPlayTable factory = this.vbiosTables[gpu];
			if (table == null || factory == null)
			{
				return;
			}
			if (result == "1")
			{
				table.MemClock = Math.Max(table.MinMemClock, Math.Min(table.MaxMemClock, this.rmpVramClock));
				table.PowerOffset = Math.Max(0, Math.Min(table.MaxPowerOffset, this.rmpPowerOffset));
				table.Data[0] = table.Data[0] & ~0x3000u | (uint)(Math.Max(0, Math.Min(2, this.rmpTiming)) << 12);
			}
			else
			{
				table.MemClock = factory.MemClock;
				table.PowerOffset = factory.PowerOffset;
				table.Data[0] = table.Data[0] & ~0x3000u | factory.Data[0] & 0x3000u;
			}
			string file = AppFolder + "\\DumpGPU\\temp_" + gpu + ".pp";
			this.StopGpuDriver(gpu);
			SavePowerTable(file);
			WriteTable(table);
			ApplyTableFile(file);
			this.StartGpuDriver(gpu);
			await this.RefreshGpuAsync();
			this.LoadGpuSettings(gpu);
			this.WriteLog("RMP: VRAM FREQ " + table.MemClock + "MHz    POWER OFFSET " + table.PowerOffset + "%    MEMORY TIMING " + (table.Data[0] >> 12 & 3u));
		}

		private void ApplyPowerPlay()
		{
			ApplyPowerPlayStateMachine stateMachine = default(ApplyPowerPlayStateMachine);
			stateMachine.owner = this;
			stateMachine.builder = AsyncVoidMethodBuilder.Create();
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
		}

		private void ResetGpuProfiles()
		{
			ResetProfilesStateMachine stateMachine = default(ResetProfilesStateMachine);
			stateMachine.owner = this;
			stateMachine.builder = AsyncVoidMethodBuilder.Create();
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
		}

		private void ActivateRmp()
		{
			ActivateRmpStateMachine stateMachine = default(ActivateRmpStateMachine);
			stateMachine.owner = this;
			stateMachine.builder = AsyncVoidMethodBuilder.Create();
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
		}

		private void applyPowerPlayButton_Click(object sender, EventArgs e)
		{
			this.ApplyPowerPlay();
		}

		private void resetGpuProfilesButton_Click(object sender, EventArgs e)
		{
			this.ResetGpuProfiles();
		}

		private void rmpButton_Click(object sender, EventArgs e)
		{
			this.ActivateRmp();
		}

		private void GpuComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.SuppressEvents || this.GpuComboBox.SelectedIndex < 0)
			{
				return;
			}
			string item = this.GpuComboBox.SelectedItem.ToString();
			this.SelectGpu(int.Parse(item.Substring(0, item.IndexOf(':')), CultureInfo.InvariantCulture));
			this.UpdateGpuControls();
		}

		private void ProfileCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			if (this.SuppressEvents || this.ProfileComboBox.SelectedIndex < 0)
			{
				return;
			}
			for (int i = 0; i < this.Profiles.Length; i++)
			{
				this.Profiles[i].IsActive = this.ProfileCheckBox.Checked && i == this.ProfileComboBox.SelectedIndex;
			}
			this.ProfileApplied = this.ProfileCheckBox.Checked;
			this.SaveGpuProfiles();
		}

		private async void rebootDriverButton_Click(object sender, EventArgs e)
		{
			await this.RebootGpuDriver();
		}

		private void clearStandbyCacheCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.clearStandbyCacheEnabled = this.clearStandbyCacheCheckBox.Checked;
			this.SettingsStore.WriteValue("CLEAR_STANDBY_CACHE", this.clearStandbyCacheEnabled.ToString(), 2, "SETTINGS");
		}

		/// <summary>The time the system started: WMI's LastBootUpTime on Windows, /proc/stat's btime where WMI is missing.</summary>
		private static DateTime ReadBootTime()
		{
			try
			{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
				{
					foreach (ManagementBaseObject system in searcher.Get())
					{
						return ManagementDateTimeConverter.ToDateTime(system["LastBootUpTime"].ToString());
					}
				}
			}
			catch (Exception)
			{
			}
			if (File.Exists("/proc/stat"))
			{
				foreach (string line in File.ReadAllLines("/proc/stat"))
				{
					if (line.StartsWith("btime "))
					{
						return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6).Trim(), CultureInfo.InvariantCulture)).ToLocalTime();
					}
				}
			}
			DateTime now = DateTime.Now;
			return new DateTime(now.Ticks - TimeSpan.FromMilliseconds(Environment.TickCount).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
		}

		private static bool IsBitSet(uint value, int bit)
		{
			return (value >> bit & 1u) != 0;
		}

		private static uint SetBit(uint value, int bit, bool on)
		{
			return on ? value | 1u << bit : value & ~(1u << bit);
		}
	}

	/// <summary>The RMP dialog: VRAM clock, power offset and memory timing for one GPU.</summary>
	internal static class RmpDialog
	{
		/// <summary>
		/// Shows the dialog at (x, y). gpuChanged = the user just picked another GPU, so power
		/// offset and timing start from neutral values instead of the saved ones (the VRAM clock
		/// is kept into the new GPU's range when applied). Returns "1"
		/// (apply), "0" (back to the factory values) or "-1" (cancel; nothing to do).
		/// </summary>
		public static string Show(bool pro, bool gpuChanged, string gpuLabel, ref int vramClock, ref int powerOffset, ref int timing, int x, int y)
		{
			using (Form form = DialogForm.Window(pro ? "HYDRA PRO - RMP" : "HYDRA - RMP", x, y, 600, 300))
			{
				form.Controls.Add(new Label { Text = "RMP activation: " + gpuLabel, Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold), Location = new Point(12, 12), Size = new Size(576, 30) });
				NumericUpDown vram = new NumericUpDown { Name = "vramClock", Minimum = 0, Maximum = 3000, Location = new Point(220, 60), Width = 120 };
				NumericUpDown power = new NumericUpDown { Name = "powerOffset", Minimum = 0, Maximum = 50, Location = new Point(220, 100), Width = 120 };
				ComboBox timingBox = new ComboBox { Name = "timing", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(220, 140), Width = 200 };
				timingBox.Items.AddRange(new object[] { "DEFAULT", "FAST TIMING", "FAST TIMING LEVEL 2" });
				vram.Value = Math.Max(0, Math.Min(3000, vramClock));
				power.Value = gpuChanged ? 0 : Math.Max(0, Math.Min(50, powerOffset));
				timingBox.SelectedIndex = gpuChanged ? 0 : Math.Max(0, Math.Min(2, timing));
				form.Controls.Add(new Label { Text = "VRAM FREQ (MHz)", Location = new Point(12, 62), Width = 200 });
				form.Controls.Add(vram);
				form.Controls.Add(new Label { Text = "POWER OFFSET (%)", Location = new Point(12, 102), Width = 200 });
				form.Controls.Add(power);
				form.Controls.Add(new Label { Text = "MEMORY TIMING", Location = new Point(12, 142), Width = 200 });
				form.Controls.Add(timingBox);
				string[] captions = new string[] { "APPLY", "DEFAULT", "CANCEL" };
				string[] results = new string[] { "1", "0", "-1" };
				form.Tag = "-1";
				for (int i = 0; i < captions.Length; i++)
				{
					Button button = new Button { Text = captions[i], Tag = results[i], Location = new Point(600 - (captions.Length - i) * 110, 250), Size = new Size(100, 30) };
					button.Click += (s, e) => { form.Tag = ((Button)s).Tag; form.Close(); };
					form.Controls.Add(button);
				}
				form.ShowDialog();
				string result = (string)form.Tag;
				if (result != "-1")
				{
					vramClock = (int)vram.Value;
					powerOffset = (int)power.Value;
					timing = timingBox.SelectedIndex;
				}
				return result;
			}
		}
	}

	/// <summary>The standby-list purge of Windows (ntdll: RtlAdjustPrivilege, NtSetSystemInformation).</summary>
	internal static class SystemPrivileges
	{
		private const int SeProfileSingleProcessPrivilege = 13;

		private const int SystemMemoryListInformation = 80;

		private const int MemoryPurgeStandbyList = 4;

		[DllImport("ntdll.dll")]
		private static extern int RtlAdjustPrivilege(int privilege, bool enable, bool currentThread, out bool wasEnabled);

		[DllImport("ntdll.dll")]
		private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

		/// <summary>Purges the standby list; with enablePrivilege the profiling privilege it needs is switched on first. Throws when the system refuses.</summary>
		public static void ClearStandbyList(bool enablePrivilege)
		{
			bool wasEnabled;
			if (enablePrivilege)
			{
				int privilegeStatus = RtlAdjustPrivilege(SeProfileSingleProcessPrivilege, true, false, out wasEnabled);
				if (privilegeStatus != 0)
				{
					throw new Win32Exception("RtlAdjustPrivilege failed: 0x" + privilegeStatus.ToString("X8"));
				}
			}
			int command = MemoryPurgeStandbyList;
			int status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
			if (status != 0)
			{
				throw new Win32Exception("NtSetSystemInformation failed: 0x" + status.ToString("X8"));
			}
		}
	}
}
