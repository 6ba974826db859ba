/*
 * Runs MainForm's CPU monitoring features end to end. Each test writes settings, opens a new form,
 * and triggers a handler through reflection or starts outside activity. It then waits with Pump
 * until a log line or file appears, stops the form, and checks the log, the settings files and the
 * form's fields. Open prepares a clean start with nine CPU profile rows. WithEventLog points the
 * event log at a private folder, so failure records can be written and read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>Cinebench comparison, boost test, failure review, process watch, configuration block.</summary>
	public class MonitorTests
	{
		private static MainForm Open(params string[] settings)
		{
			// The CB23 folder goes first on PATH, ahead of anything else with the same name.
			Environment.SetEnvironmentVariable("PATH", Path.Combine(FormAccess.Folder, "CB23") + ":" + Environment.GetEnvironmentVariable("PATH"));
			// Each stale entry may be a folder or a file, so both deletes run; File.Delete does
			// nothing when the file is missing.
			foreach (string stale in new[] { "LOGS", "cpu_state.ini", "CB23RESULTS" }.Select(name => Path.Combine(FormAccess.Folder, name)))
			{
				if (Directory.Exists(stale)) Directory.Delete(stale, true);
				File.Delete(stale);
			}
			// Nine profile rows, P0 to P8, each with a VID and two CCD clocks, give 27 keys.
			string[] profiles = Enumerable.Range(0, 9).SelectMany(row => new[] { "P" + row + "_VID=1250", "P" + row + "_CCD1=4300", "P" + row + "_CCD2=4200" }).ToArray();
			FormAccess.WriteSettings(new[] { "[SETTINGS]", "FIRST_START=True" }.Concat(settings).Concat(new[] { "[CPU_PROFILES]" }).Concat(profiles).ToArray());
			return new MainForm();
		}

		/// <summary>Runs the test with Windows' System event log kept in an empty store of Mono's beside the program.</summary>
		private static void WithEventLog(Action<string> test)
		{
			string store = Path.Combine(FormAccess.Folder, "eventlog");
			if (Directory.Exists(store)) Directory.Delete(store, true);
			// With the local: prefix, the runtime's EventLog keeps its logs as files under store,
			// so a test can look for them on disk.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store);
			try { test(store); }
			finally
			{
				// Clearing the variable in finally returns later tests to the default event log
				// even when this one fails.
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
				if (Directory.Exists(store)) Directory.Delete(store, true);
				File.Delete(Path.Combine(FormAccess.Folder, "Settings1.ini"));
			}
		}

		[Fact]
		public void FailureReviewRaisesTheCurveOptimizerOfTheCoreThatFailedUnderLoad()
		{
			WithEventLog(store =>
			{
				// Core #4's CO is 5 steps past its limit (cpu.ini: core3.co_limit=-15); the boost test loads each core in turn.
				File.WriteAllLines(Path.Combine(FormAccess.Folder, "Settings1.ini"), new[] { "[CO]", "CO_VALUES=0,0,0,-20,0,0,0,0,0,0,0,0" });
				using (MainForm form = Open("PBO2=True", "HYBRID_OC=False", "AUTO_START=True"))
				using (Answer("YES"))
				{
					Assert.True(Pump(() => Log(form).Contains("Curve Optimizer applied"), 20), Log(form));
					// A 10 ms sampling interval makes the boost test finish faster.
					form.GetType().GetField("SampleIntervalMs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, 10);
					FormAccess.Call(form, "ConfirmBoostTest", form, EventArgs.Empty);
					// The failure counts as recorded once the System log folder holds a log file.
					Assert.True(Pump(() => Directory.Exists(Path.Combine(store, "System")) && Directory.GetFiles(Path.Combine(store, "System"), "*.log").Any(), 120), Log(form));
					Stop(form);
				}
				// The second form starts without AUTO_START and reviews the stored failure while
				// it starts up.
				using (Answer("Yeah"))
				using (MainForm form = Open("PBO2=True", "HYBRID_OC=False"))
				{
					Stop(form);
					Assert.Contains("Core #4 is not able to run at the requested frequency.", Log(form));
					Assert.DoesNotContain("Core #3 ", Log(form));
					// Core #4's CO moves from -20 up to its limit of -15, both in memory and in
					// Settings1.ini.
					Assert.Equal(-15, FormAccess.Get<int[]>(form, "loadedCorrections")[3]);
					Assert.Contains("CO_VALUES=0,0,0,-15,0", File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings1.ini")));
					Assert.True(Pump(() => File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings3.ini")).Contains("LAST_ERROR_DATE="), 10));
				}
			});
		}

		/// <summary>APIC IDs 1 and 0 are one core (#1), 16 is core #7: each printed core carries the date of its own record.</summary>
		[Fact]
		public void FailureReviewGivesEachCoreTheDateOfItsOwnRecord()
		{
			WithEventLog(store =>
			{
				// Registering the source creates the System log in the store before any entries
				// are written.
				EventLog.CreateEventSource("Microsoft-Windows-WHEA-Logger", "System");
				DateTime lastWritten = DateTime.MinValue;
				foreach (int apic in new[] { 1, 0, 16 })
				{
					// Sleeping just over a second between writes gives each record its own
					// timestamp, so showing another record's date would fall outside the checked
					// range.
					Thread.Sleep(1100);
					lastWritten = DateTime.Now;
					EventLog.WriteEntry("Microsoft-Windows-WHEA-Logger", "A fatal hardware error has occurred.\nProcessor APIC ID: " + apic, EventLogEntryType.Error, 18);
				}
				using (MainForm form = Open())
				{
					Assert.True(Pump(() => Log(form).Contains("Core #7 "), 20), Log(form));
					Stop(form);
					string[] failures = Log(form).Split('\n').Where(line => line.Contains(" is not able to run at the requested frequency.")).ToArray();
					// APIC IDs 1 and 0 name the same core, so three records give two failure
					// lines, and the second one belongs to core #7.
					Assert.Equal(2, failures.Length);
					// 17 is the length of "Date of failure: ". The trailing full stop is trimmed
					// before parsing.
					DateTime printed = DateTime.Parse(failures[1].Substring(failures[1].IndexOf("Date of failure: ") + 17).TrimEnd('.'));
					// The one second of slack covers a printed time that has no fraction of a
					// second.
					Assert.InRange(printed, lastWritten.AddSeconds(-1), DateTime.Now);
				}
			});
		}

		[Fact]
		public void WatchedProgramGetsTheGameProfileUntilItEnds()
		{
			// A game with a name of its own: any other "sleep" on the machine would count as the game too.
			string watched = Path.Combine(Path.GetTempPath(), "watchedgame");
			File.Copy("/bin/sleep", watched, true);
			using (MainForm form = Open("HYBRID_OC=True", "AUTO_APPLY=True", "WATCHED_PROCESSES=watchedgame"))
			using (Process game = Process.Start(watched, "60"))
			{
				Assert.True(Pump(() => Log(form).Contains("ALL (GAME) profile applied"), 20), Log(form));
				// Once the process ends, the last log line must name the 1T-4T profile, not the
				// game profile.
				game.Kill();
				Assert.True(Pump(() => Log(form).Split('\n').Last().Contains("1T-4T profile applied"), 20), Log(form));
				Stop(form);
			}
		}

		[Fact]
		public void RefusedStandbyPurgeTurnsTheOptionOff()
		{
			// The ntdll stand-in cannot record the purge where a folder takes its log's name, and refuses it.
			string purges = Path.Combine(FormAccess.Folder, "standby_purges.log");
			if (File.Exists(purges)) File.Delete(purges);
			// A folder with the log file's name makes the purge fail.
			Directory.CreateDirectory(purges);
			try
			{
				using (MainForm form = Open("CLEAR_STANDBY_CACHE=True"))
				{
					Assert.True(Pump(() => Log(form).Contains("Unable to clear caches. Clear standby cache disabled."), 20), Log(form));
					Stop(form);
					Assert.False(FormAccess.Get<CheckBox>(form, "clearStandbyCacheCheckBox").Checked);
					Assert.Contains("CLEAR_STANDBY_CACHE=False", File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings2.ini")));
				}
			}
			finally
			{
				Directory.Delete(purges);
			}
		}

		[Fact]
		public void BoostTestLogsEachCoresClock()
		{
			using (MainForm form = Open())
			using (Answer("YES"))
			{
				form.GetType().GetField("SampleIntervalMs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, 10);
				FormAccess.Call(form, "ConfirmBoostTest", form, EventArgs.Empty);
				// The log is complete once the row for the twelfth core, C12, appears.
				Assert.True(Pump(() => Log(form).Contains("C12\t"), 170));
				Stop(form);
				// A row is a line with two spaces, C, two digits and a tab. No row may show a
				// clock of 0 / 0.
				string[] rows = Log(form).Split('\n').Where(line => System.Text.RegularExpressions.Regex.IsMatch(line, @"  C\d\d\t")).ToArray();
				Assert.Equal(12, rows.Length);
				Assert.All(rows, row => Assert.DoesNotContain("\t0 / 0", row));
			}
		}

		[Fact]
		public void CinebenchComparisonWritesResultsAndFillsTheCharts()
		{
			// All 12 cores get a CO of -10 for the tuned pass.
			File.WriteAllLines(Path.Combine(FormAccess.Folder, "Settings1.ini"), new[] { "[CO]", "CO_VALUES=" + string.Join(",", Enumerable.Repeat("-10", 12)) });
			ManualResetEvent release = new ManualResetEvent(false);
			// 53 background threads stay blocked on release until finally sets it. Because they
			// are background threads, they cannot keep the test process alive.
			foreach (int thread in Enumerable.Range(0, 53)) new Thread(() => release.WaitOne()) { IsBackground = true }.Start();
			try
			{
				using (MainForm form = Open("PBO2=False"))
				using (Answer("CB23: AMD PBO2"))
				{
					FormAccess.Call(form, "RunSelectedAction", form, EventArgs.Empty);
					string results = Path.Combine(FormAccess.Folder, "CB23RESULTS");
					// The comparison has ended when the results file holds the tuned temperature
					// and RunActive is false.
					Assert.True(Pump(() => File.Exists(results) && File.ReadAllText(results).Contains("Tuned TEMP") && !FormAccess.Get<bool>(form, "RunActive"), 170));
					Stop(form);
					string[] lines = File.ReadAllLines(results);
					Assert.Contains("Mode: AMD PBO2", lines);
					// 15 and 13 are the lengths of "Default score: " and "Tuned score: ".
					Assert.True(int.Parse(lines.First(l => l.StartsWith("Default score: ")).Substring(15)) > 0);
					Assert.True(int.Parse(lines.First(l => l.StartsWith("Tuned score: ")).Substring(13)) > 0);
					Assert.Equal(2, FormAccess.Get<Chart>(form, "pptChart").Series["Series1"].Points.Count);
					// PBO2=False was in the settings, so the run ends with PboMode off.
					Assert.True(FormAccess.Get<bool>(form, "PboMode") == false);
				}
			}
			finally
			{
				release.Set();
				File.Delete(Path.Combine(FormAccess.Folder, "Settings1.ini"));
			}
		}

		/// <summary>STOP while the default pass runs: the modes switched off for it come back.</summary>
		[Fact]
		public void CancelledCinebenchComparisonRestoresTheModes()
		{
			File.WriteAllLines(Path.Combine(FormAccess.Folder, "Settings1.ini"), new[] { "[CO]", "CO_VALUES=" + string.Join(",", Enumerable.Repeat("-10", 12)) });
			try
			{
				using (MainForm form = Open("PBO2=True", "HYBRID_OC=True", "AUTO_APPLY=True"))
				using (Answer("CB23: AMD PBO2"))
				{
					FormAccess.Call(form, "RunSelectedAction", form, EventArgs.Empty);
					Assert.True(Pump(() => Log(form).Contains("AMD PBO2 disabled."), 20), Log(form));
					// STOP arrives while the default pass runs, after PBO2 was switched off for
					// that pass.
					FormAccess.Call(form, "stopButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => FormAccess.Get<int>(form, "Stage") == 3, 30), Log(form));
					Stop(form);
					Assert.Contains("CBlog.log not found or test terminated!", Log(form));
					// After the stop, PBO mode, profile mode and auto apply are all back on.
					Assert.True(FormAccess.Get<bool>(form, "PboMode"));
					Assert.True(FormAccess.Get<bool>(form, "ProfileModeEnabled"));
					Assert.True(FormAccess.Get<CheckBox>(form, "autoApplyCheckBox").Checked);
				}
			}
			finally
			{
				File.Delete(Path.Combine(FormAccess.Folder, "Settings1.ini"));
			}
		}

		[Fact]
		public void ConfigBytesFillTheApcbFields()
		{
			byte[] block = new byte[128];
			block[27] = 0x34;
			// Bytes 27 and 28 hold 0x34 and then 0x12, which are read little-endian as 0x1234 for
			// MemVddio.
			block[28] = 0x12;
			block[33] = 7;
			block[92] = 5;
			using (MainForm form = Open())
			{
				Stop(form);
				form.ConfigBytes = block;
				// Assigning null afterwards must leave the earlier block in place, which
				// Assert.Same checks.
				form.ConfigBytes = null;
				Assert.Same(block, form.ConfigBytes);
				Assert.Equal(0x1234, form.Config.MemVddio);
				Assert.Equal(7, form.Config.ProcODT);
				Assert.Equal(5, form.Config.CkeDrvStren);
			}
		}
	}
}
