/*
 * Checks the GPU page's table buttons against the card's recorded state. With resets the card,
 * writes the settings and opens a form. Click runs a handler through the program's RunToCompletion
 * while a timer answers dialogs by button text. Each test then reads the card state with Gpu and
 * the stored soft table with SoftTable. Fresh runs before and after every test, so no state file,
 * profile or registry table carries over to the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>the GPU page's PowerPlay buttons, RMP, driver reboot, start-up table cycle (simulated RX 6800 XT).</summary>
	public class PowerPlayTests
	{
		/// <summary>
		/// One active GPU profile named GAME, written in INI form.
		/// </summary>
		private const string Profile = "[PROFILE_0]\r\nNAME=GAME\r\nACTIVE=True\r\n";

		private static string FileAt(string name) => Path.Combine(FormAccess.Folder, name);

		/// <summary>The GPU as after a cold boot (factory table), no GPU profiles, no old logs.</summary>
		private static void Fresh()
		{
			if (Directory.Exists(FileAt("LOGS"))) Directory.Delete(FileAt("LOGS"), true);
			foreach (string name in new[] { "gpu_state.ini", "ProfilesGPU.ini", "ProfilesBackupGPU.ini", "amdvbflash_driver.ini" }) File.Delete(FileAt(name));
			// DeleteValue with false does not throw when no table is stored.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TableKey)) key.DeleteValue(SoftValue, false);
		}

		/// <summary>A new form on a fresh GPU; bootCycle false marks this boot's table cycle as done.</summary>
		private static void With(bool bootCycle, string profile, Action<MainForm> test, params string[] settings)
		{
			Fresh();
			if (profile != null) foreach (string name in new[] { "ProfilesGPU.ini", "ProfilesBackupGPU.ini" }) File.WriteAllText(FileAt(name), profile);
			// With bootCycle false, the saved boot date is the current boot's, so start-up skips
			// the table cycle. An empty date makes the cycle run.
			string boot = bootCycle ? "" : typeof(MainForm).GetMethod("ReadBootTime", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null).ToString();
			FormAccess.WriteSettings(new[] { "[SETTINGS]", "FIRST_START=True", "LAST_BOOT_DATE=" + boot }.Concat(settings).ToArray());
			using (MainForm form = new MainForm())
			{
				// Stop and Fresh run even when an assertion fails.
				try { test(form); }
				finally { Stop(form); Fresh(); }
			}
		}

		/// <summary>Runs the click handler to its end (the program's RunToCompletion), answering its dialogs.</summary>
		private static void Click(MainForm form, string handler, string answer)
		{
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
			{
				// Every visible dialog other than the main form gets the button whose text equals
				// answer clicked. With a null answer no button matches, because a button's Text is
				// never null.
				timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList()
					.ForEach(dialog => dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer)?.PerformClick());
				timer.Start();
				// RunToCompletion returns a Task, so the test waits until the task completes
				// rather than until the handler call returns.
				Task run = (Task)FormAccess.Call(form, "RunToCompletion", (Action)(() => FormAccess.Call(form, handler, form, EventArgs.Empty)));
				Assert.True(Pump(() => run.IsCompleted, 60), Log(form));
			}
		}

		[Theory]
		[InlineData("YES", "1", "10", "-50")]
		[InlineData("CANCEL", null, null, null)] // the table is stored, the driver keeps running the factory one
		public void ApplyPowerPlayStoresTheEditedTableAndTheRestartedDriverRunsIt(string answer, string starts, string powerOffset, string curveOffset)
		{
			With(false, null, form =>
			{
				object table = FormAccess.Get<Array>(form, "powerTables").GetValue(0);
				// uint index 10 is at byte offset 40 (10 × 4), where the assertion reads it back
				// from the stored soft table.
				FormAccess.Get<uint[]>(table, "Data")[10] = 10;
				FormAccess.Get<int[]>(table, "SingleCurveOffsetEnabled")[0] = 1;
				FormAccess.Get<double[]>(table, "SingleCurveOffset")[0] = -0.050;
				Click(form, "applyPowerPlayButton_Click", answer);
				Assert.Equal(10u, BitConverter.ToUInt32(SoftTable(), 40));
				// The table's curve offset of -0.050 is recorded by the card as -50.
				Assert.Equal(new[] { starts, powerOffset, curveOffset }, Gpu("starts", "power_offset", "curve_offset"));
			});
		}

		/// <summary>The GPU runs a soft table (10 % power offset) from an earlier session, which the form holds; profile GAME is on.</summary>
		[Theory]
		[InlineData("YES", "3", "0", false)]
		[InlineData("NO", "1", "10", true)]
		public void DeleteProfilesRemovesThemAndReturnsTheGpuToTheFactoryTable(string answer, string starts, string powerOffset, bool kept)
		{
			With(false, Profile, form =>
			{
				RunTunedTable();
				FormAccess.Call(form, "LoadGpuSettings", 0);
				Click(form, "resetGpuProfilesButton_Click", answer);
				Assert.Equal(new[] { starts, powerOffset }, Gpu("starts", "power_offset"));
				// YES removes the stored table and both profile files, and the profile list falls
				// back to DEFAULT; NO keeps all three.
				Assert.Equal(new[] { kept, kept, kept }, new[] { SoftTable() != null, File.Exists(FileAt("ProfilesGPU.ini")), File.Exists(FileAt("ProfilesBackupGPU.ini")) });
				Assert.Equal(kept ? "GAME" : "DEFAULT", FormAccess.Get<ComboBox>(form, "ProfileComboBox").Items[0]);
				Assert.Equal(!kept, FormAccess.Get<bool>(FormAccess.Get<object>(form, "FormDock"), "FadeWhenInactive"));
			});
		}

		[Theory]
		[InlineData("APPLY", "2", "2100", "12", "8466")] // timing level 2 in header bits 12-13
		[InlineData("CANCEL", null, null, null, null)]
		public void RmpActivationPutsTheDialogValuesOnTheGpu(string answer, string starts, string memClock, string powerOffset, string flags)
		{
			With(false, null, form =>
			{
				Click(form, "rmpButton_Click", answer);
				Assert.Equal(new[] { starts, memClock, powerOffset, flags }, Gpu("starts", "mem_clock", "power_offset", "table_flags"));
				// The RMP log line is written only when the dialog is applied.
				Assert.Equal(answer == "APPLY", Log(form).Contains("RMP: VRAM FREQ 2100MHz    POWER OFFSET 12%    MEMORY TIMING 2"));
			}, "RMP_VRAM_CLOCK=2100", "RMP_POWER_OFFSET=12", "RMP_TIMING=2");
		}

		[Theory]
		[InlineData(true, "2", "-50")]
		[InlineData(false, null, null)] // the factory table, nothing stored: no reboot
		public void RebootGpuDriverRunsTheProgramsTableAndTheNextStartReadsItBack(bool edited, string starts, string curveOffset)
		{
			With(false, null, form =>
			{
				object table = FormAccess.Get<Array>(form, "powerTables").GetValue(0);
				FormAccess.Get<int[]>(table, "SingleCurveOffsetEnabled")[0] = edited ? 1 : 0;
				FormAccess.Get<double[]>(table, "SingleCurveOffset")[0] = edited ? -0.050 : 0;
				Task run = (Task)FormAccess.Call(form, "RebootGpuDriver");
				Assert.True(Pump(() => run.IsCompleted, 30), Log(form));
				Assert.Equal(new[] { starts, curveOffset }, Gpu("starts", "curve_offset"));
				Assert.Equal(edited, SoftTable() != null);
				using (MainForm again = new MainForm()) // the next start edits the table the driver runs
				{
					// The new form must show the offset the driver runs: -0.050 after the edit, 0
					// otherwise.
					Assert.True(Pump(() => FormAccess.Get<double[]>(FormAccess.Get<Array>(again, "powerTables").GetValue(0), "SingleCurveOffset")[0] == (edited ? -0.050 : 0), 20));
					Stop(again);
				}
			});
		}

		[Fact]
		public void ResetUiSwitchesTheActiveGpuProfileOff()
		{
			With(false, Profile, form =>
			{
				// ProfileApplied is set directly so the reset has an applied profile to switch
				// off.
				typeof(MainForm).GetField("ProfileApplied", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
				Task run = (Task)FormAccess.Call(form, "ResetUiAsync");
				Assert.True(Pump(() => run.IsCompleted, 10));
				Assert.False(FormAccess.Get<bool>(FormAccess.Get<Array>(form, "Profiles").GetValue(0), "IsActive"));
				Assert.False(FormAccess.Get<bool>(form, "ProfileApplied"));
				Assert.Contains("GPU profile: off", Log(form));
			});
		}

		[Fact]
		public void UninstallButtonRemovesTheFlashDriver()
		{
			// The flash tool's folder goes first on PATH, separated by ':'.
			Environment.SetEnvironmentVariable("PATH", FileAt("amdvbflash") + ":" + Environment.GetEnvironmentVariable("PATH"));
			With(false, null, form =>
			{
				Click(form, "uninstallFlashDriverButton_Click", null);
				Assert.Contains("installed=0", File.ReadAllText(FileAt("amdvbflash_driver.ini")));
			});
		}

		/// <summary>A boot's first start-up runs the table with the dump flag (header bit 15), then without; the next does not.</summary>
		[Fact]
		public void StartUpCyclesTheDumpFlagOncePerBoot()
		{
			List<string> flags = new List<string>();
			With(true, null, form =>
			{
				Assert.True(Pump(() =>
				{
					string f = Gpu("table_flags")[0];
					// Only changes are recorded, so a flag value that is read many times in a row
					// appears once.
					if (f != null && flags.LastOrDefault() != f) flags.Add(f);
					return FormAccess.Get<bool>(form, "gpuDumpDone");
				}, 40), Log(form));
				// The two values differ by 32768, which is bit 15, the dump flag.
				Assert.Equal(new[] { "33042", "274" }, flags);
				Assert.Equal(new[] { "2", "0" }, Gpu("starts", "soft_table"));
			});
			// With's cleanup deleted the card state, so starts stays unset unless this start runs
			// the table again.
			using (MainForm again = new MainForm()) // the settings now hold this boot
			{
				Assert.True(Pump(() => FormAccess.Get<bool>(again, "gpuDumpDone"), 20));
				Stop(again);
			}
			Assert.Null(Gpu("starts")[0]);
		}
	}
}
