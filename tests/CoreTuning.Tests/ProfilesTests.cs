using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static CoreTuning.Tests.FormAccess;

namespace CoreTuning.Tests
{
	/// <summary>the CPU profiles (profilesButton -> RunDiagnostics(bool) -> the profile stages).</summary>
	public class ProfilesTests
	{
		/// <summary>Fresh files beside the program, Cinebench on PATH, the profile inputs (one row of the VID column given).</summary>
		private static MainForm Open(bool autoVid, int row = 0, string vid = "1350")
		{
			Environment.SetEnvironmentVariable("PATH", Path.Combine(FormAccess.Folder, "CB23") + ":" + Environment.GetEnvironmentVariable("PATH"));
			foreach (string stale in new[] { "LOGS", "cpu_state.ini" }.Select(name => Path.Combine(FormAccess.Folder, name)))
			{
				if (Directory.Exists(stale)) Directory.Delete(stale, true);
				File.Delete(stale);
			}
			string[] vids = { "1350", "1300", "1275", "1250", "1225", "1200", "1250", "1250", "1200" };
			vids[row] = vid;
			FormAccess.WriteSettings(new[] { "[SETTINGS]", "FIRST_START=True", "PBO2=False", "HYBRID_OC=False", "[DIAGNOSTICS]", "AUTO_VID=" + autoVid, "POLL_INTERVAL=20", "[CPU_PROFILES]" }
				.Concat(vids.Select((vid, row) => "P" + row + "_VID=" + vid)).ToArray());
			return new MainForm();
		}

		private static DataGridView Grid(MainForm form)
		{
			return FormAccess.Get<DataGridView>(form, "profileGrid");
		}

		/// <summary>Core #11 is made far weaker than the others (core10.fmax 350 MHz lower in the stand-in's cpu.ini).</summary>
		[Fact]
		public void ProfilesButtonCreatesTheFirstProfile()
		{
			string ini = Path.Combine(FormAccess.Folder, "cpu.ini");
			string original = File.ReadAllText(ini);
			File.WriteAllText(ini, original.Replace("core10.fmax=4520", "core10.fmax=4170"));
			try
			{
				using (MainForm form = Open(false))
				{
					FormAccess.Call(form, "profilesButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => Log(form).Contains("1T-4T profile successfully created!"), 170), Log(form));
					// The run goes on with the 5T-8T stage; STOP ends it there, as a user would.
					FormAccess.Call(form, "stopButton_Click", form, EventArgs.Empty);
					Assert.True(Pump(() => FormAccess.Get<int>(form, "Stage") == 3, 30), Log(form));
					Stop(form);
					string log = Log(form);
					int ccd1 = int.Parse(Grid(form)[3, 0].Value.ToString());
					int ccd2 = int.Parse(Grid(form)[4, 0].Value.ToString());
					Assert.Contains("C12    LIMIT: ", log);
					Assert.Contains("CCD1 FREQUENCY: " + ccd1 + "MHz", log);
					Assert.Contains("CCD2 FREQUENCY: " + ccd2 + "MHz", log);
					Assert.All(new[] { ccd1, ccd2 }, mhz => { Assert.InRange(mhz, 4000, 5000); Assert.Equal(0, mhz % 25); });
					Assert.DoesNotContain("5T-8T profile successfully created!", log);
					Assert.DoesNotContain("Unable to run diagnostics", log);
					Assert.Contains("P0_CCD1=" + ccd1, File.ReadAllText(Path.Combine(FormAccess.Folder, "Settings2.ini")));
					// Each search climbs to its own core's limit: C11 ends as far below C09 (core8.fmax=4540) as its fmax is.
					int[] limits = Enumerable.Range(1, 12).Select(c => int.Parse(System.Text.RegularExpressions.Regex.Match(log, "C" + c.ToString("00") + "    LIMIT: (\\d+)MHz").Groups[1].Value)).ToArray();
					Assert.InRange(limits[10] - limits[8], -370 - 50, -370 + 50);
				}
			}
			finally
			{
				File.WriteAllText(ini, original);
			}
		}

		/// <summary>
		/// Both CCDs start at 4300 MHz and a fixed VID; the offsets put each CCD the given number of
		/// mV from the VDDCR (the stand-in asks 10 mV more for each 25 MHz). Tolerance 13: a CCD at
		/// or below -13 goes up 25 MHz a step, one at or above 13 / 3 = 4 comes down one step.
		/// </summary>
		[Theory]
		[InlineData(-38, 20, 75, -50)] // CCD1: -28, -18, -8 (stops at the first step in range); CCD2 (in range) lowered twice inside the loop
		[InlineData(-6, 9, 0, -25)] // both in range: no loop; CCD2 trimmed once after it
		public void BalanceLoopSteps25MhzUntilEachCcdIsWithinTolerance(int start1, int start2, int moved1, int moved2)
		{
			using (MainForm form = Open(false))
			{
				int cores = FormAccess.Get<int>(form, "coreCount");
				FormAccess.Call(form, "ResetCoreOffsets");
				FormAccess.Call(form, "ApplyVid", 1300.0);
				int[] clocks = FormAccess.Get<int[]>(form, "ccdFrequencies");
				clocks[0] = clocks[1] = 4300;
				FormAccess.Call(form, "ApplyCcdFrequency", 0);
				FormAccess.Call(form, "ApplyCcdFrequency", 1);
				Pump(() => false, 1);
				double[] vids = FormAccess.Get<double[]>(FormAccess.Get<object>(form, "telemetry"), "CoreVids");
				double vddcr = FormAccess.Get<double>(FormAccess.Get<object>(form, "voltageSource"), "TargetVoltage");
				int[] starts = { start1, start2 };
				int[] offsets = Enumerable.Range(0, cores).Select(c => (int)Math.Round(vids[c] * 1000 - vddcr * 1000) - starts[(int)FormAccess.Call(form, "CcdNumberOf", c)]).ToArray();
				Task run = (Task)FormAccess.Call(form, "BalanceLoop", offsets, 13);
				Assert.True(Pump(() => run.IsCompleted, 30));
				FormAccess.Call(form, "RestoreDefaults");
				Stop(form);
				Assert.Equal(new[] { 4300 + moved1, 4300 + moved2 }, FormAccess.Get<int[]>(form, "ccdFrequencies"));
			}
		}

		/// <summary>Auto VID, 9T-13T stage: under its load the stand-in asks about 1.43 V.</summary>
		[Theory]
		[InlineData("1300", 1300)] // capped at the 5T-8T row's VID
		[InlineData("1450", 1375)] // capped at 1375 mV
		public void NineThreadStageCapsItsVidAt1375AndThePreviousRow(string previousRowVid, int expected)
		{
			using (MainForm form = Open(true, 1, previousRowVid))
			{
				FormAccess.Call(form, "RestoreDefaults");
				typeof(MainForm).GetField("RunActive", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(form, true);
				Task run = (Task)FormAccess.Call(form, "ProfileCreation9T12T", "9T-13T", 13, true);
				Assert.True(Pump(() => run.IsCompleted, 90), Log(form));
				Stop(form);
				string log = Log(form);
				Assert.Contains("Optimal VID found: " + expected + "mV", log);
				Assert.Contains("9T-13T profile successfully created!", log);
				Assert.Equal(expected.ToString(), Grid(form)[2, 2].Value.ToString());
			}
		}

		[Theory]
		[InlineData(false, 3, "")] // manual VID: every row needs its VID
		[InlineData(true, 3, "13O0")] // Auto VID may leave a VID empty, but not malformed
		[InlineData(true, 7, "")] // nor on a CUSTOM row, whose stage always reads it
		public void BadProfileInputEndsTheRunBeforeAnyStage(bool autoVid, int row, string vid)
		{
			using (MainForm form = Open(autoVid, row, vid))
			{
				FormAccess.Call(form, "profilesButton_Click", form, EventArgs.Empty);
				Assert.True(Pump(() => FormAccess.Get<int>(form, "Stage") == 3, 20), Log(form));
				Stop(form);
				string log = Log(form);
				Assert.Contains("Unable to run diagnostics. The profile input data contains errors.", log);
				Assert.DoesNotContain("has begun", log);
				Assert.DoesNotContain("Auto VID search mode is used!", log);
				Assert.False(FormAccess.Get<bool>(form, "RunActive"));
			}
		}
	}
}
