using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>Stage 1 of the CPU diagnostics (the Curve Optimizer search) and resuming it (a search cut off by a restart goes on at start-up).</summary>
	public class CurveOptimizerTests
	{
		private static readonly string Logs = Path.Combine(FormAccess.Folder, "LOGS");

		private static string One(int index, object value, object other)
		{
			return string.Join(",", Enumerable.Range(0, 12).Select(core => (core == index ? value : other).ToString()));
		}

		/// <summary>Fresh files beside the program, the stand-ins on PATH, and the given DIAGNOSTICS settings.</summary>
		private static void Prepare(params string[] diagnostics)
		{
			Environment.SetEnvironmentVariable("PATH", Path.Combine(FormAccess.Folder, "Prime95") + ":" + Path.Combine(FormAccess.Folder, "system32") + ":" + Environment.GetEnvironmentVariable("PATH"));
			if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
			File.Delete(Path.Combine(FormAccess.Folder, "cpu_state.ini"));
			File.Delete(Path.Combine(FormAccess.Folder, "Prime95", "results.txt"));
			File.WriteAllLines(Path.Combine(FormAccess.Folder, "Settings1.ini"), new[] { "[CO]", "CO_START_VALUES=" + One(0, -15, 0) });
			FormAccess.WriteSettings(new[] { "[SETTINGS]", "FIRST_START=True", "[DIAGNOSTICS]" }.Concat(diagnostics).ToArray());
		}

		/// <summary>Stage 1 alone on core 1, one 10 s Prime95 test a step, CO steps of 5.</summary>
		private static readonly string[] SearchOfCore1 =
		{
			"CORE_STAGE=True", "CORE_STAGE_CORES=" + One(0, true, false), "CORE_STAGE_STEP=5", "CORE_STAGE_CINEBENCH=False",
			"CORE_STAGE_ALL_CORE=False", "CORE_STAGE_NO_HOC=True", "CORE_STAGE_SWEEP=False", "HYBRID_STAGE=False", "PROFILE_STAGE=False", "SHUTDOWN_WHEN_DONE=False",
			"CHANNEL_ENABLED=True,False,False,False,False,False", "CHANNEL_FFT_MIN=4,4,4,8,8,8", "CHANNEL_FFT_MAX=4,4,4,8,8,8", "CHANNEL_DURATION=10,10,10,10,10,10", "CHANNEL_MODE=1,1,1,0,0,0"
		};

		[Fact]
		public void SearchStepsTheSelectedCoreDownToItsLastStableValue()
		{
			Prepare(SearchOfCore1);
			using (MainForm form = new MainForm())
			using (Answer("CPU", "START"))
			{
				FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
				Assert.True(Pump(() => Log(form).Contains("Diagnostics ended"), 150), Log(form));
				Stop(form);
				string log = Log(form);
				// core0.co_limit = -18 in the stand-in's cpu.ini: -15 passes, a value a few steps past the limit
				// fails, and the search ends on the last value confirmed near the limit.
				int found = FormAccess.Get<int[]>(form, "loadedCorrections")[0];
				Assert.Contains("CORE#1 AMD CO: -15", log);
				Assert.Matches(@"CORE#1 CO -2\d unstable, CO is reduced\.", log);
				Assert.InRange(found, -20, -16);
				Assert.EndsWith("CORE#1 AMD CO: " + found, log.Split('\n').Last(line => line.Contains("AMD CO:")));
				Assert.DoesNotContain("CORE#2 AMD CO", log);
				Assert.Contains("CO_VALUES=" + found + ",0,0", File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings1.ini")));
				Assert.Equal(found, FormAccess.Get<DataGridView>(form, "diagnosticResultsGrid")[3, 0].Value); // CO ACCEPTED
			}
		}

		[Fact]
		public void CrashedLoadRaisesTheCoresCoAndSettlesIt()
		{
			Prepare(SearchOfCore1);
			using (MainForm form = new MainForm())
			using (Answer("CPU", "START"))
			{
				FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
				// Prime95 ends while the first test of -15 (which the core holds) samples: the load crashed, not the core.
				bool killed = false;
				Assert.True(Pump(() =>
				{
					if (!killed && FormAccess.Get<Button>(form, "pauseButton").Enabled)
					{
						foreach (Process prime in Process.GetProcessesByName("prime95")) prime.Kill();
						killed = true;
					}
					return Log(form).Contains("Curve Optimizer values saved");
				}, 150), Log(form));
				Stop(form);
				Assert.Contains("Prime95 crashed!", Log(form));
				Assert.Equal(-13, FormAccess.Get<int[]>(form, "loadedCorrections")[0]);
			}
		}

		/// <summary>Stage 1 on core 1, then the all-core phase: its first clean round steps the raised core 1 down, and no other.</summary>
		[Fact]
		public void AllCorePhaseStepsDownOnlyTheSelectedCores()
		{
			Prepare(SearchOfCore1.Select(line => line == "CORE_STAGE_ALL_CORE=False" ? "CORE_STAGE_ALL_CORE=True" : line).ToArray());
			using (MainForm form = new MainForm())
			using (Answer("CPU", "START"))
			{
				FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
				Assert.True(Pump(() => FormAccess.Get<int>(form, "coSearchAllCoreOffset") == 10, 420), Log(form));
				int[] values = (int[])FormAccess.Get<int[]>(form, "coSearchValues").Clone();
				FormAccess.Call(form, "stopButton_Click", form, EventArgs.Empty);
				Stop(form);
				Assert.Equal(new int[11], values.Skip(1));
			}
		}

		[Fact]
		public void MissingPrime95EndsTheRunBeforeItsDialog()
		{
			Prepare(SearchOfCore1);
			string prime = Path.Combine(FormAccess.Folder, "Prime95", "prime95.exe");
			File.Move(prime, prime + ".away");
			try
			{
				using (MainForm form = new MainForm())
				using (Answer("CPU"))
				{
					FormAccess.Call(form, "cpuDiagnosticButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => Log(form).Contains("Prime95 not found!"), 20), Log(form));
					Pump(() => false, 1);
					Stop(form);
					Assert.False(FormAccess.Get<bool>(form, "RunActive"));
					Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), dialog => dialog.Name == "CPU diagnostics");
				}
			}
			finally
			{
				File.Move(prime + ".away", prime);
			}
		}

		[Theory]
		[InlineData(-12, 0, true)] // a tested core found a new value
		[InlineData(-12, -12, false)] // the run found what is already accepted
		public void RunResultsReplaceTheAcceptedOnesOnlyWhenTheyDiffer(int found, int accepted, bool replaced)
		{
			Prepare();
			using (MainForm form = new MainForm())
			{
				Stop(form);
				FormAccess.Get<int[]>(form, "loadedCorrections")[0] = found;
				FormAccess.Get<int[]>(form, "CoreCurveValues")[0] = accepted;
				Assert.Equal(replaced, (bool)FormAccess.Call(form, "ShouldApplyResults"));
			}
		}

		[Fact]
		public void CutOffSearchResumesAtTheSavedCoreWithTheValueReduced()
		{
			Prepare();
			Directory.CreateDirectory(Logs);
			// The run state as Set_and_verify writes it: core 4 selected, its phase 1 value -14 already failed once.
			File.WriteAllLines(Path.Combine(Logs, "phoenix"), new[]
			{
				"mode=1", "core=3", "finished=-1", "phase=1", "step=7", "cores=12", "selected=" + One(3, 1, 0), "values=" + One(3, -14, 0), "done=" + One(3, 1, 0),
				"skiphoc=True", "allcore=False", "cinebench=False", "sweep=False", "profile=False", "shutdown=True", "channel_enabled=1,0,0,0,0,0", "channel_fftmin=4,4,4,8,8,8",
				"channel_fftmax=4,4,4,8,8,8", "channel_duration=5,5,5,5,5,5", "channel_code=1,1,1,0,0,0", "channel_smt=0,0,0,1,1,1", "time=100"
			});
			File.SetLastWriteTimeUtc(Path.Combine(Logs, "phoenix"), DateTime.UtcNow.AddSeconds(-10));
			// The channel file of the test that was running when the system went down.
			File.WriteAllLines(Path.Combine(Logs, "phoenix1"), new[] { "mode=1", "core=3", "channel=0", "time=200" });
			using (MainForm form = new MainForm())
			{
				Assert.True(Pump(() => Log(form).Contains("Diagnostics ended"), 120), Log(form));
				Stop(form);
				string log = Log(form);
				Assert.Contains("Restoring the diagnostic process. Please do not take any actions.", log);
				Assert.Contains("CORE#4 CO -14 unstable, CO is reduced.", log);
				Assert.Contains("CORE#4 AMD CO: -12", log);
				Assert.Equal(-12, FormAccess.Get<int[]>(form, "loadedCorrections")[3]);
				// A finished run is not resumed again at the next start.
				Assert.Equal("", File.ReadAllText(Path.Combine(Logs, "phoenix")).Trim());
			}
		}
	}
}
