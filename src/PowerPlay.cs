using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CoreTuning
{
	/// <summary>
	/// A PowerPlay table of one GPU, as the driver reads it from the registry value
	/// PP_PhmSoftPowerPlayTable of the adapter's class key. Little-endian 32-bit words:
	/// 0 header (bits 0-7 revision, 8-11 curve layout: 1 = one curve offset, 3 = four curve-point
	/// offsets; bit 15 = the driver's dump flag), 1 size in bytes, 2/3 GFX clock min/max MHz,
	/// 4 frequency at the top of the default voltage/frequency curve MHz, 5 curve slope kHz per mV,
	/// 6/7/8 VRAM clock min/max/set MHz, 9 power limit W, 10 power offset %, 11 power offset max %,
	/// 12/13 VID min/max mV, 14 fan max %, 15 curve offset enable, 16 curve offset uV (signed),
	/// 17-20 curve-point offsets uV (signed), 21 checksum (sum of words 0-20).
	/// Data holds the words; SingleCurveOffsetEnabled/SingleCurveOffset/CurvePointOffsets hold the editable curve settings (SingleCurveOffset and CurvePointOffsets in volts)
	/// and go into words 15-20 when the table is written.
	/// </summary>
	internal sealed class PowerPlayTable
	{
		public const int WordCount = 22;

		public uint[] Data = new uint[WordCount];

		/// <summary>[0] = 1 enables the single curve offset.</summary>
		public int[] SingleCurveOffsetEnabled = new int[1];

		/// <summary>[0] = the single curve offset, V.</summary>
		public double[] SingleCurveOffset = new double[1];

		/// <summary>[1..4] = the curve-point offsets of layout 3, V.</summary>
		public double[] CurvePointOffsets = new double[5];

		/// <summary>The adapter's class-key instance ("0000").</summary>
		public string Instance;

		public int Layout
		{
			get { return (int)(this.Data[0] >> 8 & 0xFu); }
		}

		public int MinCoreClock
		{
			get { return (int)this.Data[2]; }
		}

		public int MaxCoreClock
		{
			get { return (int)this.Data[3]; }
		}

		public int CurveFrequency
		{
			get { return (int)this.Data[4]; }
		}

		public double CurveSlope
		{
			get { return this.Data[5] / 1000.0; }
		}

		public int MinMemClock
		{
			get { return (int)this.Data[6]; }
		}

		public int MaxMemClock
		{
			get { return (int)this.Data[7]; }
		}

		public int MemClock
		{
			get { return (int)this.Data[8]; }
			set { this.Data[8] = (uint)value; }
		}

		public int PowerLimit
		{
			get { return (int)this.Data[9]; }
		}

		public int PowerOffset
		{
			get { return (int)this.Data[10]; }
			set { this.Data[10] = (uint)value; }
		}

		public int MaxPowerOffset
		{
			get { return (int)this.Data[11]; }
		}

		public int MinVoltage
		{
			get { return (int)this.Data[12]; }
		}

		public int MaxVoltage
		{
			get { return (int)this.Data[13]; }
		}

		public int MaxFanSpeed
		{
			get { return (int)this.Data[14]; }
		}

		/// <summary>The curve offset the card runs with, mV.</summary>
		public int CurveOffset
		{
			get
			{
				if (this.Layout == 3)
				{
					return (int)Math.Round((this.CurvePointOffsets[1] + this.CurvePointOffsets[2] + this.CurvePointOffsets[3] + this.CurvePointOffsets[4]) / 4.0 * 1000.0);
				}
				return this.SingleCurveOffsetEnabled[0] != 0 ? (int)Math.Round(this.SingleCurveOffset[0] * 1000.0) : 0;
			}
		}

		/// <summary>The frequency at the top of the curve with the offset applied, capped by MaxCoreClock.</summary>
		public int CurveMaxFrequency
		{
			get { return Math.Min(this.MaxCoreClock, (int)Math.Round(this.CurveFrequency - this.CurveOffset * this.CurveSlope)); }
		}

		/// <summary>The core VID at CurveMaxFrequency, mV.</summary>
		public int CoreVid
		{
			get
			{
				double top = this.CurveFrequency - this.CurveOffset * this.CurveSlope;
				return Math.Max(this.MinVoltage, (int)Math.Round(this.MaxVoltage - (top - this.CurveMaxFrequency) / this.CurveSlope));
			}
		}

		/// <summary>The table of the bytes, or null when they are short or the checksum is wrong.</summary>
		public static PowerPlayTable FromBytes(byte[] bytes, string instance)
		{
			if (bytes == null || bytes.Length < WordCount * 4)
			{
				return null;
			}
			PowerPlayTable table = new PowerPlayTable();
			table.Instance = instance;
			Buffer.BlockCopy(bytes, 0, table.Data, 0, WordCount * 4);
			if (Checksum(table.Data) != table.Data[WordCount - 1])
			{
				return null;
			}
			table.SingleCurveOffsetEnabled[0] = (int)table.Data[15];
			table.SingleCurveOffset[0] = (int)table.Data[16] / 1000000.0;
			for (int i = 1; i <= 4; i++)
			{
				table.CurvePointOffsets[i] = (int)table.Data[16 + i] / 1000000.0;
			}
			return table;
		}

		/// <summary>The words with the curve settings put in and the checksum renewed.</summary>
		public byte[] ToBytes()
		{
			this.Data[1] = WordCount * 4;
			this.Data[15] = (uint)this.SingleCurveOffsetEnabled[0];
			this.Data[16] = (uint)(int)Math.Round(this.SingleCurveOffset[0] * 1000000.0);
			for (int i = 1; i <= 4; i++)
			{
				this.Data[16 + i] = (uint)(int)Math.Round(this.CurvePointOffsets[i] * 1000000.0);
			}
			this.Data[WordCount - 1] = Checksum(this.Data);
			byte[] bytes = new byte[WordCount * 4];
			Buffer.BlockCopy(this.Data, 0, bytes, 0, bytes.Length);
			return bytes;
		}

		public PowerPlayTable Clone()
		{
			return FromBytes(this.ToBytes(), this.Instance);
		}

		private static uint Checksum(uint[] words)
		{
			uint sum = 0;
			for (int i = 0; i < WordCount - 1; i++)
			{
				sum += words[i];
			}
			return sum;
		}
	}

	public partial class MainForm
	{
		private const string DisplayClassKey = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}";

		private const string SoftPowerPlayValue = "PP_PhmSoftPowerPlayTable";

		/// <summary>The PowerPlay table of each GPU channel the program edits and writes (null for an unassigned channel).</summary>
		private PowerPlayTable[] powerTables = new PowerPlayTable[6];

		/// <summary>The VBIOS (factory) table of each GPU channel.</summary>
		private PowerPlayTable[] vbiosTables = new PowerPlayTable[6];

		/// <summary>The class-key instance ("0000") of each GPU channel's adapter.</summary>
		private string[] ChannelInstances = new string[6];

		/// <summary>True when a table may not be written: no VBIOS (default) table could be read.</summary>
		private bool factoryTableMissing;

		/// <summary>The table file SavePowerTable prepared; WriteTable appends to it.</summary>
		private static string preparedTableFile;

		/// <summary>
		/// 0 when the GPU runs its factory table; otherwise bit 0 = a soft table is stored in the
		/// registry, bit 1 = the program's table differs from the factory table.
		/// </summary>
		private int GetPowerPlayState(int gpu)
		{
			if (gpu < 0 || gpu >= 6 || this.ChannelAssignments[gpu] == -1 || this.powerTables[gpu] == null)
			{
				return 0;
			}
			int state = 0;
			if (ReadSoftTable(this.ChannelInstances[gpu]) != null)
			{
				state |= 1;
			}
			if (this.vbiosTables[gpu] == null || !this.powerTables[gpu].Clone().ToBytes().SequenceEqual(this.vbiosTables[gpu].Clone().ToBytes()))
			{
				state |= 2;
			}
			return state;
		}

		/// <summary>True when the program's table of the GPU differs from the one the driver has in the registry (or from the factory table when there is none).</summary>
		private bool TableDiffersFromDriver(int gpu)
		{
			if (this.powerTables[gpu] == null)
			{
				return false;
			}
			byte[] stored = ReadSoftTable(this.ChannelInstances[gpu]);
			if (stored == null && this.vbiosTables[gpu] != null)
			{
				stored = this.vbiosTables[gpu].Clone().ToBytes();
			}
			return stored == null || !this.powerTables[gpu].Clone().ToBytes().SequenceEqual(stored);
		}

		/// <summary>Stops the display driver of the GPU channel (the device is disabled).</summary>
		private void StopGpuDriver(int gpu)
		{
			if (this.ChannelInstances[gpu] != null)
			{
				GpuDriver.DisplayDevices.Disable(this.ChannelInstances[gpu]);
			}
		}

		/// <summary>The reset of a channel: stops its driver and returns its table to the factory table, which the reset then writes.</summary>
		private void ResetChannel(int gpu)
		{
			this.StopGpuDriver(gpu);
			this.powerTables[gpu] = this.vbiosTables[gpu]?.Clone() ?? this.powerTables[gpu];
		}

		/// <summary>Starts the display driver of the GPU channel again; a stopped driver loads the table in the registry.</summary>
		private void StartGpuDriver(int gpu)
		{
			if (this.ChannelInstances[gpu] != null)
			{
				GpuDriver.DisplayDevices.Enable(this.ChannelInstances[gpu]);
			}
		}

		/// <summary>Starts a registry file (the format "reg import" reads) for the tables WriteTable adds.</summary>
		private static void SavePowerTable(string path)
		{
			File.WriteAllText(path, "Windows Registry Editor Version 5.00\r\n", Encoding.ASCII);
			preparedTableFile = path;
		}

		/// <summary>
		/// Adds the table to the prepared file under its adapter's class key. A table equal to the
		/// factory table is written as a deletion of the soft table, so the driver uses its VBIOS table.
		/// </summary>
		private static void WriteTable(PowerPlayTable table)
		{
			byte[] bytes = table.ToBytes();
			byte[] factory = GpuDriver.DisplayDevices.ReadVbiosTable(table.Instance);
			StringBuilder text = new StringBuilder();
			text.Append("\r\n[HKEY_LOCAL_MACHINE\\" + DisplayClassKey + "\\" + table.Instance + "]\r\n");
			text.Append("\"" + SoftPowerPlayValue + "\"=");
			if (factory != null && bytes.SequenceEqual(factory))
			{
				text.Append("-\r\n");
			}
			else
			{
				text.Append("hex:" + string.Join(",", bytes.Select(b => b.ToString("x2"))) + "\r\n");
			}
			File.AppendAllText(preparedTableFile, text.ToString(), Encoding.ASCII);
		}

		/// <summary>Imports a registry file into the registry, as "reg import" does: hex values are set, "-" values deleted.</summary>
		private static void ApplyTableFile(string path)
		{
			RegistryKey key = null;
			try
			{
				foreach (string raw in File.ReadAllLines(path))
				{
					string line = raw.Trim();
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						if (key != null)
						{
							key.Close();
						}
						string name = line.Substring(1, line.Length - 2);
						key = name.StartsWith("HKEY_LOCAL_MACHINE\\") ? Registry.LocalMachine.CreateSubKey(name.Substring("HKEY_LOCAL_MACHINE\\".Length)) : null;
					}
					else if (key != null && line.StartsWith("\"") && line.Contains("\"="))
					{
						int end = line.IndexOf("\"=");
						string valueName = line.Substring(1, end - 1);
						string value = line.Substring(end + 2);
						if (value == "-")
						{
							key.DeleteValue(valueName, false);
						}
						else if (value.StartsWith("hex:"))
						{
							string[] parts = value.Substring(4).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
							key.SetValue(valueName, parts.Select(p => byte.Parse(p.Trim(), NumberStyles.HexNumber)).ToArray(), RegistryValueKind.Binary);
						}
					}
				}
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
		}

		/// <summary>
		/// Restarts the display driver of every GPU channel (stop, then start), so each loads the
		/// table in the registry; waits until ADL reports the adapters active again, then takes the
		/// limits and curve values of the tables now in use into Telemetry.Gpus, and shows the table on the GPU page.
		/// </summary>
		private async Task RefreshGpuAsync()
		{
			List<int> channels = new List<int>();
			for (int i = 0; i < 6; i++)
			{
				if (this.ChannelAssignments[i] != -1 && this.ChannelInstances[i] != null)
				{
					channels.Add(i);
				}
			}
			await Task.Run(delegate
			{
				foreach (string instance in channels.Select(i => this.ChannelInstances[i]).Distinct())
				{
					GpuDriver.DisplayDevices.Disable(instance);
					GpuDriver.DisplayDevices.Enable(instance);
				}
			});
			DateTime deadline = DateTime.Now.AddSeconds(60);
			while (DateTime.Now < deadline && !channels.All(i => this.IsAdapterActive(this.ChannelAssignments[i])))
			{
				await Task.Delay(500);
			}
			foreach (int i in channels)
			{
				this.UpdateGpuInfo(i);
			}
			this.UpdateGpuControls();
		}

		private bool IsAdapterActive(int adapter)
		{
			int status;
			try
			{
				return AdlNative.ADL_Adapter_Active_Get(adapter, out status) == AdlNative.AdlStatus.Ok && status != 0;
			}
			catch (DllNotFoundException)
			{
				return true;
			}
		}

		/// <summary>Telemetry.Gpus[gpu] from the table the driver runs with (the soft table, else the VBIOS table).</summary>
		private void UpdateGpuInfo(int gpu)
		{
			PowerPlayTable table = PowerPlayTable.FromBytes(ReadSoftTable(this.ChannelInstances[gpu]), this.ChannelInstances[gpu]) ?? this.vbiosTables[gpu] ?? this.powerTables[gpu];
			if (table == null)
			{
				return;
			}
			Telemetry.GpuInfo info = Telemetry.Gpus[gpu];
			info.MinCoreClock = table.MinCoreClock;
			info.MaxCoreClock = table.MaxCoreClock;
			info.MinMemClock = table.MinMemClock;
			info.MaxMemClock = table.MaxMemClock;
			info.MaxPowerLimit = table.MaxPowerOffset;
			info.MaxFanSpeed = table.MaxFanSpeed;
			info.MaxVoltage = table.MaxVoltage;
			info.MinVoltage = table.MinVoltage;
			info.CurveMaxFrequency = table.CurveMaxFrequency;
			info.CoreVid = table.CoreVid;
			info.SupportsDump = this.ChannelLabels[gpu].Contains("RX 6");
		}

		/// <summary>The soft PowerPlay table in the adapter's class key, or null.</summary>
		private static byte[] ReadSoftTable(string instance)
		{
			if (instance == null)
			{
				return null;
			}
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DisplayClassKey + "\\" + instance))
			{
				return key == null ? null : key.GetValue(SoftPowerPlayValue) as byte[];
			}
		}
	}
}
