/*
 * Checks the GPU side of diagnostics through reflection helpers. One test calls the log parser
 * directly on a log file it writes. The other runs a full undervolting search with the tools found
 * on PATH: it answers the program's questions, fills the GPU dialog from a UI timer, and then
 * checks the log and the saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>the GPU diagnostics (DIAGNOSTICS, answer GPU) on the simulated RX 6800 XT.</summary>
	public class DiagnosticsTests
	{
		/// <summary>Fills in the GPU diagnostics dialog (TuningRunner's form) once it is open, as a user would, and presses START.</summary>
		private static System.Windows.Forms.Timer OnGpuDialog(Action<Form> fill)
		{
			// A Windows Forms timer ticks on the UI thread, so it can reach the modal dialog while
			// ShowDialog pumps messages.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
			timer.Tick += (s, e) =>
			{
				// The dialog is found by its Name, which RunnerForm sets to its title. Once START
				// has closed it, later ticks find nothing.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "GPU diagnostics" && f.Visible);
				if (dialog != null)
				{
					fill(dialog);
					Field<Button>(dialog, "startButton").PerformClick();
				}
			};
			timer.Start();
			return timer;
		}

		private static T Field<T>(Form form, string name) where T : Control
		{
			// Controls.Find searches nested controls, because the fields sit inside the dialog's
			// grid. A name that is not found makes First throw.
			return (T)form.Controls.Find(name, true).First();
		}

		[Fact]
		public void KombustorLogGivesTheBenchmarksScoreAndFps()
		{
			string log = Path.Combine(Path.GetTempPath(), "_kombustor_log.txt");
			File.WriteAllLines(log, new[]
			{
				"(2026/12/14 23:38:08) [MSI Kombustor] MSI Kombustor 4 stand-in - furry torus (OpenGL), 1280x720 - benchmark mode",
				"(2026/12/14 23:39:08) [MSI Kombustor] artifact scanner: 2 errors",
				"(2026/12/14 23:39:08) [MSI Kombustor] Benchmark done:",
				"(2026/12/14 23:39:08) [MSI Kombustor] - score => 11857 points",
				"(2026/12/14 23:39:08) [MSI Kombustor] - duration => 60000 ms",
				"(2026/12/14 23:39:08) [MSI Kombustor] - min FPS => 133",
				"(2026/12/14 23:39:08) [MSI Kombustor] - avg FPS => 197",
				"(2026/12/14 23:39:08) [MSI Kombustor] - max FPS => 206"
			});
			object[] results = { log, 0, 0, 0, 0 };
			// The form object is created without running its constructor, so only the parser
			// itself runs. Reflection writes the by-reference results back into the array slots
			// after the log path.
			typeof(MainForm).GetMethod("ParseKombustorLog", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(FormatterServices.GetUninitializedObject(typeof(MainForm)), results);
			File.Delete(log);
			Assert.Equal(new object[] { 11857, 133, 197, 206 }, results.Skip(1).ToArray());
		}

		[Fact]
		public void GpuUndervoltingFindsTheVramClockAndTheCurveOffsetTheCardHolds()
		{
			// PATH entries are joined with ':', which puts the tool folders ahead of the existing
			// path.
			Environment.SetEnvironmentVariable("PATH", Path.Combine(FormAccess.Folder, "MSI Kombustor 4 x64") + ":" + Path.Combine(FormAccess.Folder, "system32") + ":" + Environment.GetEnvironmentVariable("PATH"));
			foreach (string name in new[] { "gpu_state.ini", "ProfilesGPU.ini", "ProfilesBackupGPU.ini" }) File.Delete(Path.Combine(FormAccess.Folder, name));
			RunTunedTable(); // DO IT! returns the GPU to its factory table before the search
			FormAccess.WriteSettings("[SETTINGS]", "FIRST_START=True", "[GPU_DIAGNOSTICS]", "UNDERVOLTING=True", "COMPARE=False", "UV_START=0", "UV_STEP=25", "VRAM=2150");
			string[] beforeSearch = null;
			using (MainForm form = new MainForm())
			using (Answer("GPU", "DO IT!"))
			using (OnGpuDialog(dialog =>
			{
				// Captured when the dialog opens, these two values show the search starts from the
				// factory table: a power offset of "0" and no stored soft table.
				beforeSearch = new[] { Gpu("power_offset")[0], (SoftTable() == null).ToString() };
				Field<NumericUpDown>(dialog, "test1Duration").Value = 6;
				Field<NumericUpDown>(dialog, "test2Duration").Value = 6;
			}))
			{
				try
				{
					FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => Log(form).Contains("Diagnostics ended"), 420), Log(form));
					string log = Log(form);
					Assert.Equal(new[] { "0", "True" }, beforeSearch);
					// gpu.ini: the VRAM holds 2100 MHz and the curve offset -90 mV (curve_offset_limit); the
					// search steps 25 mV, a hang backs the offset off by 18.75 mV and the retest ends the search.
					Assert.Contains("The VRAM frequency has been reduced...", log);
					Assert.Contains("UNDERVOLTING results:", log);
					Assert.Contains("The video driver stopped responding", log);
					string settings = File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings2.ini"));
					// 13 and 10 are the lengths of "CURVE_OFFSET=" and "VRAM_FREQ="; Trim drops
					// the carriage return left by splitting on '\n'.
					int offset = int.Parse(settings.Split('\n').First(l => l.StartsWith("CURVE_OFFSET=")).Substring(13).Trim());
					int vram = int.Parse(settings.Split('\n').First(l => l.StartsWith("VRAM_FREQ=")).Substring(10).Trim());
					// The ranges leave room for one 25 mV step and the back-off around the -90 mV
					// limit.
					Assert.InRange(offset, -120, -75);
					Assert.InRange(vram, 2000, 2125);
					Assert.False(FormAccess.Get<bool>(form, "GpuBusy"));
				}
				finally
				{
					Stop(form);
				}
			}
		}
	}
}
