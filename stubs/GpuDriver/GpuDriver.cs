// Stand-in for the Windows device-management calls the program makes to stop and start the AMD
// display driver (SetupAPI: SetupDiSetClassInstallParams + SetupDiCallClassInstaller with
// DIF_PROPERTYCHANGE, DICS_DISABLE / DICS_ENABLE on the display adapter) and for reading the card's
// VBIOS PowerPlay table (what amdvbflash's driver gives access to).
// The simulated cards are described in gpu.ini beside the exe (stubs/adl/gpu.ini). Like the real
// driver, a start reads the PowerPlay table the program left in the registry
// (HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\000N, value
// PP_PhmSoftPowerPlayTable; Mono keeps its registry in files) and applies it: the applied values
// go to gpu_state.ini beside the exe, where libatiadlxx.so (the ADL stand-in) and the Kombustor
// stand-in read them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace GpuDriver
{
	/// <summary>The display adapters of the simulated machine, addressed by their class-key instance ("0000").</summary>
	public static class DisplayDevices
	{
		public const string ClassKeyPath = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}";

		public const string SoftTableValue = "PP_PhmSoftPowerPlayTable";

		private static readonly object StateLock = new object();

		private static string Folder
		{
			get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
		}

		/// <summary>DICS_DISABLE: the driver of the adapter unloads; ADL reports it inactive.</summary>
		public static bool Disable(string instance)
		{
			int gpu = GpuOf(instance);
			if (gpu < 0)
			{
				return false;
			}
			EnsureInstalled(gpu);
			UpdateState(new Dictionary<string, string> { { "gpu" + gpu + ".driver", "stopped" } });
			return true;
		}

		/// <summary>
		/// DICS_ENABLE: when the adapter is stopped, its driver loads, reads the soft PowerPlay table (or the VBIOS table when
		/// there is none or it is damaged) and applies it. The adapter is active again after
		/// driver_restart_ms.
		/// </summary>
		public static bool Enable(string instance)
		{
			int gpu = GpuOf(instance);
			if (gpu < 0)
			{
				return false;
			}
			EnsureInstalled(gpu);
			if (IsEnabled(instance))
			{
				// Enabling a running device changes nothing; a new table needs a stop first.
				return true;
			}
			Dictionary<string, string> config = ReadIni("gpu.ini");
			Dictionary<string, string> state = ReadIni("gpu_state.ini");
			byte[] table = null;
			bool soft = false;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ClassKeyPath + "\\" + instance))
			{
				if (key != null)
				{
					table = key.GetValue(SoftTableValue) as byte[];
				}
			}
			uint[] words = Parse(table);
			if (words != null)
			{
				soft = true;
			}
			else
			{
				words = Parse(BuildVbiosTable(config, gpu));
			}
			string prefix = "gpu" + gpu + ".";
			int starts = 0;
			string startsText;
			if (state.TryGetValue(prefix + "starts", out startsText))
			{
				int.TryParse(startsText, out starts);
			}
			long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
			Dictionary<string, string> applied = new Dictionary<string, string>();
			applied[prefix + "driver"] = "running";
			applied[prefix + "ready_at"] = (now + (long)Number(config, "driver_restart_ms", 3000)).ToString(CultureInfo.InvariantCulture);
			applied[prefix + "starts"] = (starts + 1).ToString(CultureInfo.InvariantCulture);
			applied[prefix + "soft_table"] = soft ? "1" : "0";
			applied[prefix + "table_flags"] = words[0].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "gfx_clock_min"] = words[2].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "gfx_clock_max"] = words[3].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "curve_freq"] = words[4].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "mem_clock"] = Clamp(words[8], words[6], words[7]).ToString(CultureInfo.InvariantCulture);
			applied[prefix + "power_limit"] = words[9].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "power_offset"] = Math.Min((int)words[10], (int)words[11]).ToString(CultureInfo.InvariantCulture);
			applied[prefix + "vid_min"] = words[12].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "vid_max"] = words[13].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "fan_max"] = words[14].ToString(CultureInfo.InvariantCulture);
			applied[prefix + "curve_offset"] = CurveOffset(words).ToString(CultureInfo.InvariantCulture);
			UpdateState(applied);
			return true;
		}

		/// <summary>True while the adapter's driver is loaded (it may still be starting).</summary>
		public static bool IsEnabled(string instance)
		{
			int gpu = GpuOf(instance);
			string driver;
			return gpu >= 0 && (!ReadIni("gpu_state.ini").TryGetValue("gpu" + gpu + ".driver", out driver) || driver != "stopped");
		}

		/// <summary>
		/// The PowerPlay table in the card's VBIOS, as amdvbflash reads it; null when the card does
		/// not give it out (gpu.ini vbios_readable=0) or the instance is no AMD GPU.
		/// </summary>
		public static byte[] ReadVbiosTable(string instance)
		{
			int gpu = GpuOf(instance);
			if (gpu < 0)
			{
				return null;
			}
			Dictionary<string, string> config = ReadIni("gpu.ini");
			if (Number(config, "gpu" + gpu + ".vbios_readable", 1) == 0)
			{
				return null;
			}
			return BuildVbiosTable(config, gpu);
		}

		/// <summary>Creates the class key of each installed card, as the driver's installation does.</summary>
		private static void EnsureInstalled(int gpu)
		{
			Dictionary<string, string> config = ReadIni("gpu.ini");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassKeyPath + "\\" + gpu.ToString("D4")))
			{
				string name;
				if (key.GetValue("DriverDesc") == null)
				{
					key.SetValue("DriverDesc", config.TryGetValue("gpu" + gpu + ".name", out name) ? name : "AMD Radeon Graphics");
					key.SetValue("ProviderName", "Advanced Micro Devices, Inc.");
					key.SetValue("DriverVersion", "31.0.12027.9001");
				}
			}
		}

		/// <summary>The GPU number of a class-key instance, or -1 when gpu.ini has no such card.</summary>
		private static int GpuOf(string instance)
		{
			int gpu;
			if (instance == null || !int.TryParse(instance, NumberStyles.Integer, CultureInfo.InvariantCulture, out gpu))
			{
				return -1;
			}
			return gpu >= 0 && gpu < (int)Number(ReadIni("gpu.ini"), "gpu_count", 0) ? gpu : -1;
		}

		// The table layout (little-endian 32-bit words) is the one src/PowerPlay.cs documents:
		// 0 header (bits 0-7 revision, 8-11 curve layout, bit 15 dump flag), 1 size in bytes,
		// 2/3 GFX clock min/max, 4 curve top frequency, 5 curve slope (kHz per mV), 6/7/8 VRAM clock
		// min/max/set, 9 power limit W, 10 power offset %, 11 power offset max %, 12/13 VID min/max mV,
		// 14 fan max %, 15 curve offset enable, 16 curve offset uV (signed), 17-20 curve-point offsets
		// uV (signed), 21 checksum (sum of words 0-20).
		private const int WordCount = 22;

		private static byte[] BuildVbiosTable(Dictionary<string, string> config, int gpu)
		{
			string p = "gpu" + gpu + ".";
			uint[] words = new uint[WordCount];
			words[0] = 0x12u | ((uint)Number(config, p + "layout", 1) & 0xFu) << 8;
			words[1] = WordCount * 4;
			words[2] = (uint)Number(config, p + "gfx_clock_min", 500);
			words[3] = (uint)Number(config, p + "gfx_clock_max", 2800);
			words[4] = (uint)Number(config, p + "curve_freq", 2360);
			words[5] = (uint)Math.Round(Number(config, p + "curve_mhz_per_mv", 2.0) * 1000);
			words[6] = (uint)Number(config, p + "mem_clock_min", 1000);
			words[7] = (uint)Number(config, p + "mem_clock_max", 2150);
			words[8] = (uint)Number(config, p + "mem_clock", 2000);
			words[9] = (uint)Number(config, p + "power_limit", 255);
			words[10] = 0;
			words[11] = (uint)Number(config, p + "power_offset_max", 15);
			words[12] = (uint)Number(config, p + "vid_min", 700);
			words[13] = (uint)Number(config, p + "vid_max", 1150);
			words[14] = (uint)Number(config, p + "fan_max", 100);
			uint sum = 0;
			for (int i = 0; i < WordCount - 1; i++)
			{
				sum += words[i];
			}
			words[WordCount - 1] = sum;
			byte[] bytes = new byte[WordCount * 4];
			Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>The words of a table, or null when it is missing, short or its checksum is wrong (the driver then uses the VBIOS table).</summary>
		private static uint[] Parse(byte[] table)
		{
			if (table == null || table.Length < WordCount * 4)
			{
				return null;
			}
			uint[] words = new uint[WordCount];
			Buffer.BlockCopy(table, 0, words, 0, WordCount * 4);
			uint sum = 0;
			for (int i = 0; i < WordCount - 1; i++)
			{
				sum += words[i];
			}
			return sum == words[WordCount - 1] ? words : null;
		}

		/// <summary>The curve offset the card runs with, mV: the single offset when enabled, or the mean of the four curve points.</summary>
		private static int CurveOffset(uint[] words)
		{
			if ((words[0] >> 8 & 0xFu) == 3)
			{
				return (int)Math.Round(((double)(int)words[17] + (int)words[18] + (int)words[19] + (int)words[20]) / 4000.0);
			}
			return words[15] != 0 ? (int)Math.Round((int)words[16] / 1000.0) : 0;
		}

		private static uint Clamp(uint value, uint min, uint max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		private static double Number(Dictionary<string, string> values, string key, double fallback)
		{
			string text;
			double value;
			return values.TryGetValue(key, out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		private static Dictionary<string, string> ReadIni(string name)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			string path = Path.Combine(Folder, name);
			if (!File.Exists(path))
			{
				return values;
			}
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int equals = line.IndexOf('=');
				if (line.Length == 0 || line[0] == '#' || equals <= 0)
				{
					continue;
				}
				values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
			return values;
		}

		/// <summary>Sets the given keys in gpu_state.ini and keeps the other lines (the load keys belong to the load programs).</summary>
		private static void UpdateState(Dictionary<string, string> changes)
		{
			lock (StateLock)
			{
				string path = Path.Combine(Folder, "gpu_state.ini");
				List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
				HashSet<string> done = new HashSet<string>();
				for (int i = 0; i < lines.Count; i++)
				{
					int equals = lines[i].IndexOf('=');
					string key = equals > 0 ? lines[i].Substring(0, equals).Trim() : null;
					if (key != null && changes.ContainsKey(key))
					{
						lines[i] = key + "=" + changes[key];
						done.Add(key);
					}
				}
				foreach (KeyValuePair<string, string> change in changes)
				{
					if (!done.Contains(change.Key))
					{
						lines.Add(change.Key + "=" + change.Value);
					}
				}
				string temp = path + ".tmp";
				File.WriteAllLines(temp, lines.ToArray());
				if (File.Exists(path))
				{
					File.Replace(temp, path, null);
				}
				else
				{
					File.Move(temp, path);
				}
			}
		}
	}
}
