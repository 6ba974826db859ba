using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CoreTuning.Tests
{
	/// <summary>Reaches the form's private members, as its own code does, and lays out the files beside the program.</summary>
	internal static class FormAccess
	{
		internal static readonly string Folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

		internal const string TableKey = GpuDriver.DisplayDevices.ClassKeyPath + @"\0000", SoftValue = "PP_PhmSoftPowerPlayTable";

		internal static T Get<T>(object target, string name)
		{
			Type type = target.GetType();
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (field != null)
			{
				return (T)field.GetValue(target);
			}
			return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
		}

		internal static object Call(object target, string name, params object[] args)
		{
			return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(target, args);
		}

		/// <summary>
		/// Writes the main and backup settings files (slots 2 and 3) with the given lines, with no log
		/// or diagnostic state left from an earlier test (the form shows the day's earlier log). The GPU's
		/// once-per-boot table cycle counts as done unless the lines set LAST_BOOT_DATE themselves, so
		/// a form's pending cycle cannot reach the GPU while a later test pumps messages.
		/// </summary>
		internal static void WriteSettings(params string[] lines)
		{
			string logs = Path.Combine(Folder, "LOGS");
			if (Directory.Exists(logs))
			{
				Directory.Delete(logs, true);
			}
			object boot = typeof(MainForm).GetMethod("ReadBootTime", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			foreach (int slot in new int[] { 2, 3 })
			{
				File.WriteAllLines(Path.Combine(Folder, "Settings" + slot + ".ini"), lines.Concat(new[] { "[SETTINGS]", "LAST_BOOT_DATE=" + boot }));
			}
		}

		/// <summary>Presses, in every dialog that opens, the button whose text starts with the next answer (a lone OK button always).</summary>
		internal static System.Windows.Forms.Timer Answer(params string[] answers)
		{
			Queue<string> queue = new Queue<string>(answers);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += (s, e) =>
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToArray())
				{
					List<Button> buttons = new List<Button>();
					Stack<Control> open = new Stack<Control>(new Control[] { dialog });
					while (open.Count > 0)
					{
						foreach (Control child in open.Pop().Controls) { open.Push(child); if (child is Button) buttons.Add((Button)child); }
					}
					Button pick = buttons.Count == 1 ? buttons[0] : buttons.FirstOrDefault(b => queue.Count > 0 && b.Text.StartsWith(queue.Peek()));
					if (pick != null && buttons.Count > 1) queue.Dequeue();
					if (pick != null) pick.PerformClick();
				}
			};
			timer.Start();
			return timer;
		}

		internal static bool Pump(Func<bool> done, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return done();
		}

		/// <summary>Ends the form's background loops and its load programs, so they do not act on the next test.</summary>
		internal static void Stop(MainForm form)
		{
			FormAccess.Get<CancellationTokenSource>(form, "CancelSource").Cancel();
			FormAccess.Call(form, "SetTestActive", false);
		}

		/// <summary>What the driver applied (gpu_state.ini); null before its first start.</summary>
		internal static string[] Gpu(params string[] keys)
		{
			string path = Path.Combine(Folder, "gpu_state.ini");
			string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
			return keys.Select(key => lines.FirstOrDefault(l => l.StartsWith("gpu0." + key + "="))?.Substring(key.Length + 6)).ToArray();
		}

		internal static byte[] SoftTable()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TableKey)) return key?.GetValue(SoftValue) as byte[];
		}

		/// <summary>The GPU as an earlier session leaves it: a soft table (the factory one with a 10 % power offset) in the registry, and the driver runs it (its adapter active again).</summary>
		internal static void RunTunedTable()
		{
			byte[] bytes = GpuDriver.DisplayDevices.ReadVbiosTable("0000");
			bytes[40] = 10; // word 10, and the checksum (word 21) with it
			BitConverter.GetBytes(BitConverter.ToUInt32(bytes, 84) + 10).CopyTo(bytes, 84);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TableKey)) key.SetValue(SoftValue, bytes, RegistryValueKind.Binary);
			GpuDriver.DisplayDevices.Disable("0000");
			GpuDriver.DisplayDevices.Enable("0000");
			Pump(() => long.Parse(Gpu("ready_at")[0]) < (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, 10);
		}

		internal static string Log(MainForm form)
		{
			return string.Join("\n", FormAccess.Get<List<string>>(form, "LogLines").ToArray());
		}
	}
}
