using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>J4: the GPU diagnostics (DIAGNOSTICS, answer GPU) on the simulated RX 6800 XT.</summary>
	public class DiagnosticsTests
	{
		private const string Key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";

		/// <summary>Sets the hook a dialog class calls with its form before it is shown.</summary>
		private static void Hook(string dialog, Action<Form> onShown)
		{
			typeof(MainForm).Assembly.GetType("CoreTuning." + dialog).GetField("Shown").SetValue(null, onShown);
		}

		private static T Field<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true).First();
		}

		private static void Press(Form form, string text)
		{
			form.Controls.Find(text == "START" ? "startButton" : "cancelButton", true).Cast<Button>().First().PerformClick();
		}

		/// <summary>Presses, in every other dialog that opens, the button whose text starts with the next answer (a lone OK button always).</summary>
		private static System.Windows.Forms.Timer Answer(params string[] answers)
		{
			Queue<string> queue = new Queue<string>(answers);
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += (s, e) =>
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible && f.Name != "GPU diagnostics" && f.Name != "CPU diagnostics").ToArray())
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

		[Fact]
		public void GpuUndervoltingFindsTheVramClockAndTheCurveOffsetTheCardHolds()
		{
			Environment.SetEnvironmentVariable("PATH", Path.Combine(FormAccess.Folder, "MSI Kombustor 4 x64") + ":" + Path.Combine(FormAccess.Folder, "system32") + ":" + Environment.GetEnvironmentVariable("PATH"));
			foreach (string name in new[] { "gpu_state.ini", "ProfilesGPU.ini", "ProfilesBackupGPU.ini" }) File.Delete(Path.Combine(FormAccess.Folder, name));
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key)) key.DeleteValue("PP_PhmSoftPowerPlayTable", false);
			FormAccess.WriteSettings("[SETTINGS]", "FIRST_START=True", "[GPU_DIAGNOSTICS]", "UNDERVOLTING=True", "COMPARE=False", "UV_START=0", "UV_STEP=25", "VRAM=2150");
			using (MainForm form = new MainForm())
			using (Answer("GPU", "DO IT!"))
			{
				try
				{
					Hook("TuningRunner", dialog =>
					{
						Field<NumericUpDown>(dialog, "test1Duration").Value = 6;
						Field<NumericUpDown>(dialog, "test2Duration").Value = 6;
						dialog.BeginInvoke(new Action(() => Press(dialog, "START")));
					});
					FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => Log(form).Contains("Diagnostics ended"), 420), Log(form));
					string log = Log(form);
					// gpu.ini: the VRAM holds 2100 MHz and the curve offset -90 mV (curve_offset_limit); the
					// search steps 25 mV, a hang backs the offset off by 18.75 mV and the retest ends the search.
					Assert.Contains("The VRAM frequency has been reduced...", log);
					Assert.Contains("UNDERVOLTING results:", log);
					Assert.Contains("The video driver stopped responding", log);
					string settings = File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings2.ini"));
					int offset = int.Parse(settings.Split('\n').First(l => l.StartsWith("CURVE_OFFSET=")).Substring(13).Trim());
					int vram = int.Parse(settings.Split('\n').First(l => l.StartsWith("VRAM_FREQ=")).Substring(10).Trim());
					Assert.InRange(offset, -120, -75);
					Assert.InRange(vram, 2000, 2125);
					Assert.False(FormAccess.Get<bool>(form, "GpuBusy"));
				}
				finally
				{
					Hook("TuningRunner", null);
					FormAccess.Get<CancellationTokenSource>(form, "CancelSource").Cancel();
					FormAccess.Call(form, "SetTestActive", false);
				}
			}
		}
	}
}
