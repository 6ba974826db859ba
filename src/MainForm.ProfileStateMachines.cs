/*
 * Runs three CPU profile-creation jobs on MainForm as async state machines. Each job starts a
 * benchmark process with the window minimised and waits 15 seconds. If autoVid is set it averages
 * 50 VID readings; otherwise it reads the VID from profileGrid. It then picks a starting CCD
 * frequency, tunes the CCD frequencies and writes the VID and frequencies back into profileGrid.
 * MoveNext calls Advance, which resumes from the stored State; Suspend saves the state and awaiter
 * and hands the machine to the builder, so Advance returning false means the job is parked at an
 * await. RunActive ends any wait loop early, and ccdFrequencies carries frequencies between the
 * starting-value search, the tuning step and the result writes.
 */
using Bunifu.UI.WinForms;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CoreTuning
{
	public partial class MainForm : Form
	{
		#region private
		private partial struct DeferredStatusRunner : System.Runtime.CompilerServices.IAsyncStateMachine
		{
			/// <summary>
			/// Called once to start and again after each completed await. Exceptions thrown inside
			/// Advance are caught, logged and cleaned up, and the task still completes with
			/// SetResult. Only an exception raised by that handler itself reaches SetException.
			/// </summary>
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				MainForm form = this.Owner;
				try
				{
					// Once resumed from an await (state 0 to 3), Advance always runs so the
					// pending awaiter is consumed, even if tuning was cancelled meanwhile. A fresh
					// start runs only while RunActive is set. Otherwise the task completes
					// without doing anything.
					if ((uint)this.State <= 3u || form.RunActive)
					{
						try
						{
							// False means Suspend has registered a continuation. Returning here
							// without SetResult leaves the task pending until the builder calls
							// MoveNext again.
							if (!this.Advance(form))
							{
								return;
							}
						}
						catch (Exception ex)
						{
							// A failure anywhere in the run ends it here. The test flag is cleared
							// and defaults restored before the exception text is logged under this
							// profile's tag. Control then falls through to SetResult.
							form.SetTestActive(false);
							form.RestoreDefaults();
							form.WriteLog("ProfileCreation9T12T");
							form.WriteLog(ex.ToString());
						}
					}
				}
				catch (Exception exception)
				{
					// -2 marks the machine finished, so no state test treats it as a resume point.
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			/// <summary>
			/// Runs from the step named by State up to the next pending await or to the end.
			/// Returns true when the job is over, whether it finished, was stopped or returned
			/// early. Returns false when it is suspended.
			/// </summary>
			private bool Advance(MainForm form)
			{
				// States 0 to 3 are the four await points: benchmark warm-up, VID sampling, the
				// pause after SetCoreState, and BalanceLoop. Any other value, including the
				// initial -1, runs from the beginning.
				int resumeAt = (uint)this.State <= 3u ? this.State : -1;
				// On resume the awaiter saved by Suspend is moved into this local and the field is
				// reset. GetResult is then called on the local at the matching resume point.
				System.Runtime.CompilerServices.TaskAwaiter taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
				if (resumeAt >= 0)
				{
					taskAwaiter = this.Awaiter;
					this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					this.State = -1;
				}
				if (resumeAt < 0)
				{
					form.WriteLog("\n");
					form.SetStatus("The process of creating the " + this.Message + " profile has begun!");
					form.WindowState = FormWindowState.Minimized;
					// Child holds the benchmark process so its processor affinity can be set after
					// the VID step.
					this.Child = form.StartCinebench("g_threadCount=" + this.ThreadCount + " g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
					// During warm-up Attempts counts elapsed milliseconds. It is reset and reused
					// below as the VID sample counter.
					this.Attempts = 0;
				}
				// True on a resume at state 1. It is also set below when autoVid is on, so a
				// resume at state 2 or 3 skips both the warm-up and the VID phase.
				bool searchVid = resumeAt == 1;
				if (resumeAt <= 0)
				{
					if (resumeAt == 0)
					{
						taskAwaiter.GetResult();
						// The delay that just finished counts as 1000 ms, the same as a delay that
						// completed at once.
						this.Attempts += 1000;
					}
					// 15 passes of 1000 ms give a 15 s warm-up. Clearing RunActive ends it sooner,
					// and the later steps still run up to their own RunActive checks.
					while (this.Attempts < 15000 && form.RunActive)
					{
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(0, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.Attempts += 1000;
					}
					form.WindowState = FormWindowState.Normal;
					this.Ratio = 0;
					int[,] groupAndCoreIndexArray;
					form.FindGroupOfTheCoresIndexForSpecificCores(out groupAndCoreIndexArray);
					// Integer division of ccd0CoreCount happens before the cast, so an odd
					// count rounds down, e.g. 15 logical cores gives 7.0 for both arguments.
					this.Mask = form.FindAffinityMaskByCoreIndex((double)(form.ccd0CoreCount / 2), (double)(form.ccd0CoreCount / 2), groupAndCoreIndexArray);
					if (form.autoVid)
					{
						form.SetStatus("Finding the optimal VID in accordance with the target values...");
						this.Attempts = 0;
						searchVid = true;
					}
					else
					{
						// Without autoVid the VID is taken whole from the grid, and no sampling or
						// cap is applied.
						this.Ratio = long.Parse(form.profileGrid[2, 2].Value.ToString());
					}
				}
				if (searchVid)
				{
					if (resumeAt == 1)
					{
						taskAwaiter.GetResult();
						this.Attempts++;
					}
					// 50 readings spaced SampleIntervalMs*5 apart. The first reading is taken as
					// is; each later one is averaged with the running value and rounded to 3
					// decimals. For example, readings 1.200 then 1.220 give 1.21, and a third
					// reading of 1.230 gives 1.22.
					while (this.Attempts < 50 && form.RunActive)
					{
						if (this.Attempts == 0)
						{
							this.Ratio = form.voltageSource.Vid;
						}
						else
						{
							this.Ratio = Math.Round((this.Ratio + form.voltageSource.Vid) / 2.0, 3);
						}
						taskAwaiter = Task.Delay(form.SampleIntervalMs * 5).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(1, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.Attempts++;
					}
					// Converts volts to whole millivolts by truncation, so 1.25 becomes 1250.
					this.Ratio = (int)(this.Ratio * 1000.0);
					if (this.Ratio > 1375.0)
					{
						this.Ratio = 1375.0;
					}
					// The value in profileGrid[2, 1] is a second ceiling. It shares its first
					// index with the VID cell [2, 2] that this profile writes back.
					if (this.Ratio > long.Parse(form.profileGrid[2, 1].Value.ToString()))
					{
						this.Ratio = long.Parse(form.profileGrid[2, 1].Value.ToString());
					}
					form.WriteLog("Optimal VID found: " + this.Ratio + "mV");
				}
				// Reached on a fresh run and on resumes at states 0, 1 or 2. A resume at state 3
				// skips straight to the final GetResult.
				if (resumeAt <= 2)
				{
					if (resumeAt == 2)
					{
						taskAwaiter.GetResult();
					}
					else if (this.AcceptDisclaimer && form.RunActive)
					{
						// SetCoreState with false is made only when AcceptDisclaimer is set, and
						// is matched by the call with true after tuning. The 1 s delay that
						// follows is await point 2.
						form.SetCoreState(4, 0, false);
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(2, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
					}
					int constantCCDValue;
					int stepCount;
					// Gets a starting CCD frequency and a step count from the whole-millivolt VID.
					form.FindingOptimalFrequencyValues((int)this.Ratio, out constantCCDValue, out stepCount);
					// A stop during that search ends the task here. The closing SetCoreState,
					// SetTestActive and RestoreDefaults calls below are not reached on this path.
					if (!form.RunActive)
					{
						return true;
					}
					// Offsets are cleared, every core is set to MaxClockMhz and the VID is applied
					// before tuning starts, in that order.
					form.ResetCoreOffsets();
					form.SetAllCoresFrequency(form.MaxClockMhz);
					form.ApplyVid(this.Ratio);
					form.SetStatus("Determining the optimal frequencies for group of the cores...");
					// Both CCD entries start from the same value. BalanceLoop runs after this, and
					// the results are read back from ccdFrequencies below.
					form.ccdFrequencies[0] = constantCCDValue;
					form.ccdFrequencies[1] = constantCCDValue;
					// Pins the benchmark to the cores selected by Mask, with the ulong converted
					// through long to IntPtr.
					this.Child.ProcessorAffinity = (IntPtr)((long)this.Mask);
					// Awaited as state 3 with the per-core voltage targets and the step count
					// found above.
					taskAwaiter = form.BalanceLoop(form.coreVoltageTargets, stepCount).GetAwaiter();
					if (!taskAwaiter.IsCompleted)
					{
						this.Suspend(3, ref taskAwaiter);
						return false;
					}
				}
				// On a resume at state 3 this rethrows any exception from BalanceLoop, which
				// MoveNext's handler then logs.
				taskAwaiter.GetResult();
				form.WriteLog("The process of determining the optimal frequencies is complete!");
				if (this.AcceptDisclaimer)
				{
					form.SetCoreState(4, 0, true);
				}
				form.SetTestActive(false);
				form.RestoreDefaults();
				// Cleanup above always runs. Results are logged and written to the grid only if
				// the run was not stopped.
				if (form.RunActive)
				{
					form.WriteLog("Results:");
					form.WriteLog("VID: " + this.Ratio + "mV");
					if (form.autoVid)
					{
						form.profileGrid[2, 2].Value = this.Ratio;
					}
					// Stored frequencies are 150 MHz below the tuned values, e.g. a tuned 4600
					// becomes 4450.
					form.profileGrid[3, 2].Value = form.ccdFrequencies[0] - 150;
					form.profileGrid[4, 2].Value = form.ccdFrequencies[1] - 150;
					form.WriteLog("CCD1 FREQUENCY: " + long.Parse(form.profileGrid[3, 2].Value.ToString()) + "MHz");
					form.WriteLog("CCD2 FREQUENCY: " + long.Parse(form.profileGrid[4, 2].Value.ToString()) + "MHz");
					form.SetStatus("Filling in the tables by the obtained results...");
					form.SetStatus(this.Message + " profile successfully created!");
					form.WriteLog("\n");
					this.Child = null;
				}
				return true;
			}

			/// <summary>
			/// State and awaiter must be stored before AwaitUnsafeOnCompleted, because the
			/// continuation re-enters MoveNext and resumes from them.
			/// </summary>
			private void Suspend(int state, ref System.Runtime.CompilerServices.TaskAwaiter taskAwaiter)
			{
				this.State = state;
				this.Awaiter = taskAwaiter;
				this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, DeferredStatusRunner>(ref taskAwaiter, ref this);
			}

			/// <summary>
			/// Forwards to the builder.
			/// </summary>
			[DebuggerHidden]
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// The same job as DeferredStatusRunner with a different core mask, a shorter VID sample
		/// spacing and grid cells at first index 2 and second index 3.
		/// </summary>
		private struct ProfileCreationAllLightStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
		{
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public MainForm Owner;
			public string ProfileName;
			public int ThreadCount;
			public bool AcceptDisclaimer;
			/// <summary>
			/// Benchmark process started at the beginning, later given affinityMask.
			/// </summary>
			private Process benchmarkProcess;
			private double vid;
			private ulong affinityMask;
			/// <summary>
			/// Counts warm-up milliseconds first, then VID samples after being reset to 0.
			/// </summary>
			private int elapsedMs;
			private System.Runtime.CompilerServices.TaskAwaiter awaiter;
			/// <summary>
			/// Same flow as DeferredStatusRunner.MoveNext: Advance failures are logged under this
			/// profile's tag, and the task then completes normally.
			/// </summary>
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				MainForm form = this.Owner;
				try
				{
					if ((uint)this.State <= 3u || form.RunActive)
					{
						try
						{
							if (!this.Advance(form))
							{
								return;
							}
						}
						catch (Exception ex)
						{
							form.SetTestActive(false);
							form.RestoreDefaults();
							form.WriteLog("ProfileCreationAllLight");
							form.WriteLog(ex.ToString());
						}
					}
				}
				catch (Exception exception)
				{
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			/// <summary>
			/// Await points: 0 warm-up delay, 1 VID sample delay, 2 pause after SetCoreState, 3
			/// BalanceLoop.
			/// </summary>
			private bool Advance(MainForm form)
			{
				int resumeAt = (uint)this.State <= 3u ? this.State : -1;
				System.Runtime.CompilerServices.TaskAwaiter taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
				if (resumeAt >= 0)
				{
					taskAwaiter = this.awaiter;
					this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					this.State = -1;
				}
				if (resumeAt < 0)
				{
					form.WriteLog("\n");
					form.SetStatus("The process of creating the " + this.ProfileName + " profile has begun!");
					form.WindowState = FormWindowState.Minimized;
					this.benchmarkProcess = form.StartCinebench("g_threadCount=" + this.ThreadCount + " g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
					this.elapsedMs = 0;
				}
				bool searchVid = resumeAt == 1;
				if (resumeAt <= 0)
				{
					if (resumeAt == 0)
					{
						taskAwaiter.GetResult();
						this.elapsedMs += 1000;
					}
					while (this.elapsedMs < 15000 && form.RunActive)
					{
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(0, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.elapsedMs += 1000;
					}
					form.WindowState = FormWindowState.Normal;
					this.vid = 0;
					int[,] groupAndCoreIndexArray;
					form.FindGroupOfTheCoresIndexForSpecificCores(out groupAndCoreIndexArray);
					// With ccd0CoreCount 8 this passes 7.0 and 6.0. Unlike the 9T-12T
					// profile, the two arguments differ by one here.
					this.affinityMask = form.FindAffinityMaskByCoreIndex(form.ccd0CoreCount * 1.5 / 2.0 + 1.0, form.ccd0CoreCount * 1.5 / 2.0, groupAndCoreIndexArray);
					if (form.autoVid)
					{
						form.SetStatus("Finding the optimal VID in accordance with the target values...");
						this.elapsedMs = 0;
						searchVid = true;
					}
					else
					{
						// The manual VID for this profile is read from profileGrid[2, 3].
						this.vid = long.Parse(form.profileGrid[2, 3].Value.ToString());
					}
				}
				if (searchVid)
				{
					if (resumeAt == 1)
					{
						taskAwaiter.GetResult();
						this.elapsedMs++;
					}
					while (this.elapsedMs < 50 && form.RunActive)
					{
						if (this.elapsedMs == 0)
						{
							this.vid = form.voltageSource.Vid;
						}
						else
						{
							this.vid = Math.Round((this.vid + form.voltageSource.Vid) / 2.0, 3);
						}
						// Sampling here is spaced SampleIntervalMs*3 apart, shorter than the *5 used
						// by the other profiles.
						taskAwaiter = Task.Delay(form.SampleIntervalMs * 3).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(1, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.elapsedMs++;
					}
					// Millivolts by truncation, then capped at 1375 and at the VID in
					// profileGrid[2, 2].
					this.vid = (int)(this.vid * 1000.0);
					if (this.vid > 1375.0)
					{
						this.vid = 1375.0;
					}
					if (this.vid > long.Parse(form.profileGrid[2, 2].Value.ToString()))
					{
						this.vid = long.Parse(form.profileGrid[2, 2].Value.ToString());
					}
					form.WriteLog("Optimal VID found: " + this.vid + "mV");
				}
				if (resumeAt <= 2)
				{
					if (resumeAt == 2)
					{
						taskAwaiter.GetResult();
					}
					else if (this.AcceptDisclaimer && form.RunActive)
					{
						form.SetCoreState(4, 0, false);
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(2, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
					}
					int constantCCDValue;
					int stepCount;
					// A stop during this call returns before the cleanup steps below.
					form.FindingOptimalFrequencyValues((int)this.vid, out constantCCDValue, out stepCount);
					if (!form.RunActive)
					{
						return true;
					}
					form.ResetCoreOffsets();
					form.SetAllCoresFrequency(form.MaxClockMhz);
					form.ApplyVid(this.vid);
					form.SetStatus("Determining the optimal frequencies for group of the cores...");
					form.ccdFrequencies[0] = constantCCDValue;
					form.ccdFrequencies[1] = constantCCDValue;
					// Pins the benchmark before BalanceLoop runs with the shared targets.
					this.benchmarkProcess.ProcessorAffinity = (IntPtr)((long)this.affinityMask);
					taskAwaiter = form.BalanceLoop(form.coreVoltageTargets, stepCount).GetAwaiter();
					if (!taskAwaiter.IsCompleted)
					{
						this.Suspend(3, ref taskAwaiter);
						return false;
					}
				}
				taskAwaiter.GetResult();
				form.WriteLog("The process of determining the optimal frequencies is complete!");
				if (this.AcceptDisclaimer)
				{
					form.SetCoreState(4, 0, true);
				}
				form.SetTestActive(false);
				form.RestoreDefaults();
				// The grid is updated only when the run was not stopped; each CCD frequency is
				// stored 150 MHz below its tuned value.
				if (form.RunActive)
				{
					form.WriteLog("Results:");
					form.WriteLog("VID: " + this.vid + "mV");
					if (form.autoVid)
					{
						form.profileGrid[2, 3].Value = this.vid;
					}
					form.profileGrid[3, 3].Value = form.ccdFrequencies[0] - 150;
					form.profileGrid[4, 3].Value = form.ccdFrequencies[1] - 150;
					form.WriteLog("CCD1 FREQUENCY: " + long.Parse(form.profileGrid[3, 3].Value.ToString()) + "MHz");
					form.WriteLog("CCD2 FREQUENCY: " + long.Parse(form.profileGrid[4, 3].Value.ToString()) + "MHz");
					form.SetStatus("Filling in the tables by the obtained results...");
					form.SetStatus(this.ProfileName + " profile successfully created!");
					form.WriteLog("\n");
					this.benchmarkProcess = null;
				}
				return true;
			}

			private void Suspend(int state, ref System.Runtime.CompilerServices.TaskAwaiter taskAwaiter)
			{
				this.State = state;
				this.awaiter = taskAwaiter;
				this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, ProfileCreationAllLightStateMachine>(ref taskAwaiter, ref this);
			}

			[DebuggerHidden]
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Profile for 1 to 4 threads. Each CCD is tuned on its own with a 25 MHz search, and the
		/// VID has only the 1375 cap.
		/// </summary>
		private struct ProfileCreation4TStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
		{
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public MainForm Owner;
			public bool AcceptDisclaimer;
			private Process benchmarkProcess;
			private double vid;
			/// <summary>
			/// Tuned frequency for each CCD index, sized to ccdCount.
			/// </summary>
			private int[] coreFrequencies;
			/// <summary>
			/// Per-core voltage error in mV, refreshed by UpdateCoreErrors, sized to coreCount.
			/// </summary>
			private double[] coreErrors;
			/// <summary>
			/// Affinity masks indexed by CCD in the tuning loop.
			/// </summary>
			private ulong[] affinityMasks;
			/// <summary>
			/// Starting frequency applied to each CCD before its search.
			/// </summary>
			private int groupFrequency;
			/// <summary>
			/// Error margin in mV. Its negative is the raise threshold and its third is the
			/// step-back threshold.
			/// </summary>
			private int tolerance;
			/// <summary>
			/// Counts warm-up milliseconds, then VID samples, then the CCD being tuned; it is reset
			/// to 0 before each use.
			/// </summary>
			private int coreIndex;
			private System.Runtime.CompilerServices.TaskAwaiter awaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				MainForm form = this.Owner;
				try
				{
					// This machine has five await points, 0 to 4. Points 3 and 4 are inside the
					// per-CCD loop.
					if ((uint)this.State <= 4u || form.RunActive)
					{
						try
						{
							if (!this.Advance(form))
							{
								return;
							}
						}
						catch (Exception ex)
						{
							form.SetTestActive(false);
							form.RestoreDefaults();
							form.WriteLog("ProfileCreation4T");
							form.WriteLog(ex.ToString());
						}
					}
				}
				catch (Exception exception)
				{
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			private bool Advance(MainForm form)
			{
				int resumeAt = (uint)this.State <= 4u ? this.State : -1;
				System.Runtime.CompilerServices.TaskAwaiter taskAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
				if (resumeAt >= 0)
				{
					taskAwaiter = this.awaiter;
					this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					this.State = -1;
				}
				if (resumeAt < 0)
				{
					form.WriteLog("\n");
					form.SetStatus("The process of creating the 1T-4T profile has begun!");
					form.WindowState = FormWindowState.Minimized;
					// The thread count is fixed at 4 for this profile.
					this.benchmarkProcess = form.StartCinebench("g_threadCount=4 g_acceptDisclaimer=true g_CinebenchCpuXTest=true g_CinebenchMinimumTestDuration=1");
					this.coreIndex = 0;
				}
				bool searchVid = resumeAt == 1;
				if (resumeAt <= 0)
				{
					if (resumeAt == 0)
					{
						taskAwaiter.GetResult();
						this.coreIndex += 1000;
					}
					while (this.coreIndex < 15000 && form.RunActive)
					{
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(0, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.coreIndex += 1000;
					}
					form.WindowState = FormWindowState.Normal;
					this.vid = 0;
					// Arrays are sized before any tuning step reads them.
					this.coreFrequencies = new int[form.ccdCount];
					this.coreErrors = new double[form.coreCount];
					int[,] groupAndCoreIndexArray;
					form.FindGroupOfTheCoresIndexForSpecificCores(out groupAndCoreIndexArray);
					// Builds the masks from the same group/core table used by the other profiles.
					form.FindAffinityMaskForNCores(2.0, groupAndCoreIndexArray, out this.affinityMasks);
					if (form.autoVid)
					{
						form.SetStatus("Finding the optimal VID in accordance with the target values...");
						this.coreIndex = 0;
						searchVid = true;
					}
					else
					{
						this.vid = long.Parse(form.profileGrid[2, 0].Value.ToString());
					}
				}
				if (searchVid)
				{
					if (resumeAt == 1)
					{
						taskAwaiter.GetResult();
						this.coreIndex++;
					}
					while (this.coreIndex < 50 && form.RunActive)
					{
						if (this.coreIndex == 0)
						{
							this.vid = form.voltageSource.Vid;
						}
						else
						{
							this.vid = Math.Round((this.vid + form.voltageSource.Vid) / 2.0, 3);
						}
						taskAwaiter = Task.Delay(form.SampleIntervalMs * 5).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(1, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.coreIndex++;
					}
					this.vid = (int)(this.vid * 1000.0);
					if (this.vid > 1375.0)
					{
						this.vid = 1375.0;
					}
					form.WriteLog("Optimal VID found: " + this.vid + "mV");
				}
				if (resumeAt <= 2)
				{
					if (resumeAt == 2)
					{
						taskAwaiter.GetResult();
					}
					else if (this.AcceptDisclaimer && form.RunActive)
					{
						form.SetCoreState(4, 0, false);
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(2, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
					}
					// The starting frequency and tolerance are stored in fields because the
					// per-CCD loop spans several suspensions.
					form.FindingOptimalFrequencyValues((int)this.vid, out this.groupFrequency, out this.tolerance);
					if (!form.RunActive)
					{
						return true;
					}
					form.ResetCoreOffsets();
					form.SetAllCoresFrequency(form.MaxClockMhz);
					form.ApplyVid(this.vid);
					form.SetStatus("Determining the optimal frequencies for group of the cores...");
					// Every CCD starts at MaxClockMhz, and only the CCD under test is lowered to
					// groupFrequency.
					form.ccdFrequencies = Enumerable.ToArray<int>(Enumerable.Repeat<int>(form.MaxClockMhz, form.ccdCount));
					this.coreIndex = 0;
				}
				// A resume at state 3 or 4 re-enters this loop without re-checking its condition.
				// resumeAt is then cleared so later iterations test coreIndex and RunActive
				// normally.
				while (resumeAt >= 3 || (this.coreIndex < form.ccdCount && form.RunActive))
				{
					if (resumeAt < 3)
					{
						// The CCD under test is set to the starting value, and the benchmark is
						// pinned to that CCD's mask. A 1 s settle delay, await point 3, follows.
						form.ccdFrequencies[this.coreIndex] = this.groupFrequency;
						this.benchmarkProcess.ProcessorAffinity = (IntPtr)((long)this.affinityMasks[this.coreIndex]);
						taskAwaiter = Task.Delay(1000).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(3, ref taskAwaiter);
							return false;
						}
					}
					resumeAt = -1;
					taskAwaiter.GetResult();
					// Errors are taken after the settle delay and refreshed after each 25 MHz
					// raise.
					this.UpdateCoreErrors(form);
					// Raises the current CCD by 25 MHz while even the highest core error is at or
					// below -tolerance, meaning every core is still at least tolerance mV under
					// its target. A stop ends the loop as well.
					while (this.coreErrors.Max() <= (double)(-this.tolerance) && form.RunActive)
					{
						form.ccdFrequencies[this.coreIndex] += 25;
						form.ApplyCcdFrequency(this.coreIndex);
						taskAwaiter = Task.Delay(form.SampleIntervalMs * 3).GetAwaiter();
						if (!taskAwaiter.IsCompleted)
						{
							this.Suspend(4, ref taskAwaiter);
							return false;
						}
						taskAwaiter.GetResult();
						this.UpdateCoreErrors(form);
					}
					// Integer division: with tolerance 15, any error of 5 mV or more steps back 25
					// MHz. For example, a raise that moves the highest error from -18 to 7 is
					// undone.
					if (this.coreErrors.Max() >= (double)(this.tolerance / 3))
					{
						form.ccdFrequencies[this.coreIndex] -= 25;
					}
					// Integer percentage: with 2 CCDs it goes 50 then 100; with 3 it goes 33, 66,
					// 99.
					form.progressBar.Value = 100 / form.ccdCount * (this.coreIndex + 1);
					// The result is saved, and that CCD and all cores go back to MaxClockMhz
					// before the next CCD is tuned.
					this.coreFrequencies[this.coreIndex] = form.ccdFrequencies[this.coreIndex];
					form.ccdFrequencies[this.coreIndex] = form.MaxClockMhz;
					form.SetAllCoresFrequency(form.MaxClockMhz);
					this.coreIndex++;
				}
				form.WriteLog("The process of determining the optimal frequencies is complete!");
				if (this.AcceptDisclaimer)
				{
					form.SetCoreState(4, 0, true);
				}
				form.SetTestActive(false);
				form.RestoreDefaults();
				form.progressBar.Value = 0;
				if (form.RunActive)
				{
					form.WriteLog("Results:");
					form.WriteLog("VID: " + this.vid + "mV");
					if (form.autoVid)
					{
						form.profileGrid[2, 0].Value = this.vid;
					}
					// With two CCDs both results are written; otherwise only CCD index 0 is
					// written. Each is stored 100 MHz below the tuned value.
					if (form.ccdCount == 2)
					{
						form.profileGrid[3, 0].Value = this.coreFrequencies[0] - 100;
						form.profileGrid[4, 0].Value = this.coreFrequencies[1] - 100;
						form.WriteLog("CCD1 FREQUENCY: " + long.Parse(form.profileGrid[3, 0].Value.ToString()) + "MHz");
						form.WriteLog("CCD2 FREQUENCY: " + long.Parse(form.profileGrid[4, 0].Value.ToString()) + "MHz");
					}
					else
					{
						form.profileGrid[3, 0].Value = this.coreFrequencies[0] - 100;
						form.WriteLog("CCD1 FREQUENCY: " + long.Parse(form.profileGrid[3, 0].Value.ToString()) + "MHz");
					}
					form.SetStatus("Filling in the tables by the obtained results...");
					form.SetStatus("1T-4T profile successfully created!");
					form.WriteLog("\n");
					this.benchmarkProcess = null;
					// The arrays are released only on the completed path; the fresh-start path
					// reallocates them.
					this.coreFrequencies = null;
					this.coreErrors = null;
					this.affinityMasks = null;
				}
				return true;
			}

			/// <summary>
			/// Fills coreErrors for the first coreCount cores from the live telemetry readings.
			/// </summary>
			private void UpdateCoreErrors(MainForm form)
			{
				for (int i = 0; i < form.coreCount; i++)
				{
					// Error in mV for each core: measured voltage minus target minus TargetVoltage.
					// For example, 1.250 V against a 1240 target with a 0.005 V offset gives 1250
					// - 1240 - 5 = 5. A positive value means the core is above its target.
					this.coreErrors[i] = form.telemetry.CoreVids[i] * 1000.0 - form.coreVoltageTargets[i] - form.voltageSource.TargetVoltage * 1000.0;
				}
			}

			/// <summary>
			/// Records the resume point, 0 to 4, and the awaiter before the builder schedules
			/// MoveNext.
			/// </summary>
			private void Suspend(int state, ref System.Runtime.CompilerServices.TaskAwaiter taskAwaiter)
			{
				this.State = state;
				this.awaiter = taskAwaiter;
				this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, ProfileCreation4TStateMachine>(ref taskAwaiter, ref this);
			}

			[DebuggerHidden]
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}


		#endregion
	}
}
