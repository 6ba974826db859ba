using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CoreTuning
{
	/// <summary>
	/// The settings, in INI files beside the program: slot N is Settings{N}.ini, with [SECTION]
	/// headers and KEY=value lines. Slots 2 and 3 are kept as a main and backup pair by the callers.
	/// </summary>
	internal class SettingsStore2
	{
		private readonly object sync = new object();

		private static string PathOf(int slot)
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Settings" + slot + ".ini");
		}

		private static List<string> Lines(int slot)
		{
			string path = PathOf(slot);
			return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
		}

		/// <summary>The value of key in section, or null when it is not there.</summary>
		public string ReadValue(string key, int slot, string section)
		{
			lock (sync)
			{
				string current = null;
				foreach (string line in Lines(slot))
				{
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						current = line.Substring(1, line.Length - 2);
					}
					else if (current == section && line.StartsWith(key + "="))
					{
						return line.Substring(key.Length + 1);
					}
				}
				return null;
			}
		}

		/// <summary>The integer value of key, 0 when it is missing or not a number.</summary>
		public int ReadInt(string key, int slot, string section)
		{
			int value;
			return int.TryParse(this.ReadValue(key, slot, section), out value) ? value : 0;
		}

		public void WriteValue(string key, string value, int slot, string section)
		{
			lock (sync)
			{
				List<string> lines = Lines(slot);
				int start = lines.IndexOf("[" + section + "]");
				if (start < 0)
				{
					lines.Add("[" + section + "]");
					lines.Add(key + "=" + value);
				}
				else
				{
					int end = start + 1;
					while (end < lines.Count && !lines[end].StartsWith("["))
					{
						end++;
					}
					int found = lines.FindIndex(start + 1, end - start - 1, l => l.StartsWith(key + "="));
					if (found >= 0)
					{
						lines[found] = key + "=" + value;
					}
					else
					{
						lines.Insert(end, key + "=" + value);
					}
				}
				File.WriteAllLines(PathOf(slot), lines);
			}
		}
	}
}
