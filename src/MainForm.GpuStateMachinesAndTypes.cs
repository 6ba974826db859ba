/*
 * Holds the form's asynchronous GPU workflows as IAsyncStateMachine structs, along with enums and
 * plain data structures used elsewhere in MainForm. Each machine works the same way: a
 * non-negative state names the await it is parked at, the parked awaiter sits in pendingAwaiter,
 * and MoveNext resets the state to -1 on resume and sets it to -2 once finished. Each machine's
 * run hands its outcome or exception to its AsyncVoidMethodBuilder. The three flows disable the
 * controls, log a progress message and await ActivateRmpAsync or RefreshGpuAsync, then call
 * RestoreControls and switch tabs. Power tables are applied per device index 0 to 5 through a temp
 * .pp file under DumpGPU, followed by a driver start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning;

public partial class MainForm : Form
{

	/// <summary>
	/// Shows the channel picker and RMP dialog, then runs ActivateRmpAsync on the chosen channel.
	/// Its only suspension point is state 0, waiting on that task.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ActivateRmpStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// -2 means finished and 0 means suspended on ActivateRmpAsync. Any other value starts a
		/// fresh run from the device checks.
		/// </summary>
		public int state;

		public AsyncVoidMethodBuilder builder;

		public MainForm owner;

		private TaskAwaiter pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			MainForm form = owner;
			try
			{
				TaskAwaiter awaiter = default(TaskAwaiter);
				bool hasAwaiter = false;
				if (currentState != 0)
				{
					// Nothing happens unless DisabledDevices contains 6 and does not contain 5.
					// Otherwise the run falls through to SetResult with no dialog shown.
					if (form.DisabledDevices.Contains(6) && !form.DisabledDevices.Contains(5))
					{
						int previousChannel = form.SelectedGpu;
						// The channel picker appears only when GpuComboBox lists more than one item. With
						// a single item, channel 0 is used without asking.
						if (form.GpuComboBox.Items.Count > 1)
						{
							form.RestoreFocus();
							// SelectedGpu is passed by ref, so the picker can change it. The
							// dialog is placed at fixed offsets from the form's top-left corner.
							DeviceSelector.Select(form.ChannelLabels, ref form.SelectedGpu, form.Location.X + 640 - 300, form.Location.Y + 384 - 100);
						}
						else
						{
							form.SelectedGpu = 0;
						}
						// The second argument is true only when the picker moved SelectedGpu away from its
						// previous value.
						string result = ((previousChannel == form.SelectedGpu) ? RmpDialog.Show(form.ShowWarnings, false, form.ChannelLabels[form.SelectedGpu], ref form.rmpVramClock, ref form.rmpPowerOffset, ref form.rmpTiming, form.Location.X + 640 - 300, form.Location.Y + 384 - 150) : RmpDialog.Show(form.ShowWarnings, true, form.ChannelLabels[form.SelectedGpu], ref form.rmpVramClock, ref form.rmpPowerOffset, ref form.rmpTiming, form.Location.X + 640 - 300, form.Location.Y + 384 - 150));
						// The three rmp fields passed by ref are saved whatever the dialog
						// returned.
						form.SaveRmpSettings();
						// A result of "-1" ends the run with no activation. Any other string goes
						// to ActivateRmpAsync together with the channel index.
						if (result != "-1")
						{
							form.mainTabs.SelectedIndex = 2;
							form.settingsTabs.SelectedIndex = 1;
							form.ShowStatusStage(4);
							form.SetControlsEnabled(false);
							form.GpuComboBox.Enabled = false;
							form.WriteLog("\n");
							form.WriteLog("RMP activation will take some time (~40 seconds), please wait!");
							awaiter = form.ActivateRmpAsync(form.SelectedGpu, result).GetAwaiter();
							// If the task is still running, state 0 and the awaiter are stored and
							// the builder calls MoveNext again on completion. Otherwise the result
							// is taken right away below.
							if (!awaiter.IsCompleted)
							{
								currentState = (state = 0);
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							hasAwaiter = true;
						}
					}
				}
				else
				{
					awaiter = pendingAwaiter;
					pendingAwaiter = default(TaskAwaiter);
					currentState = (state = -1);
					hasAwaiter = true;
				}
				if (hasAwaiter)
				{
					// GetResult rethrows any failure of ActivateRmpAsync into the outer catch, so
					// the restore steps after it are skipped.
					awaiter.GetResult();
					form.RestoreControls();
					form.mainTabs.SelectedIndex = 2;
					form.settingsTabs.SelectedIndex = 3;
					form.ShowStatusStage(3);
				}
			}
			catch (Exception exception)
			{
				// Any exception marks the machine finished and goes to the builder instead of
				// propagating from MoveNext.
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Deletes both profile files, writes the stored power table back to every eligible device,
	/// then restarts through RefreshGpuAsync. State 0 resumes after the per-device delay and state 1 resumes
	/// after RefreshGpuAsync.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ResetProfilesStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncVoidMethodBuilder builder;

		public MainForm owner;

		/// <summary>
		/// Kept in the struct across suspensions, so the loop can pick up at the next device after
		/// each delay.
		/// </summary>
		private int deviceIndex;

		private TaskAwaiter pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			MainForm form = owner;
			try
			{
				// Only a resume at state 0 or 1 skips the dialog. The uint cast turns negative
				// states into huge values, so a fresh state of -1 becomes 4294967295 and fails the
				// test.
				bool confirmed = (uint)currentState <= 1u;
				// An answer other than "1" leaves confirmed false, and the method finishes without
				// changing anything.
				if (!confirmed && ChoiceDialog.Ask("Do you really want to delete all the profiles?", "Note. The values of the PowerPlay table will also be returned to the factory default.", "YES", "NO", form.Location.X + 640 - 300, form.Location.Y + 384 - 100) == "1")
				{
					confirmed = true;
					// An active profile on entry 0 is switched off under SyncRoot before its files
					// are removed. SuppressEvents is true only while the controls change.
					if (form.Profiles[0].IsActive)
					{
						object syncRoot = form.SyncRoot;
						bool lockTaken = false;
						try
						{
							Monitor.Enter(syncRoot, ref lockTaken);
							form.Profiles[0].IsActive = false;
							form.SuppressEvents = true;
							form.ProfileComboBox.SelectedIndex = 0;
							form.ProfileCheckBox.Checked = false;
							form.SuppressEvents = false;
						}
						finally
						{
							if (currentState < 0 && lockTaken)
							{
								Monitor.Exit(syncRoot);
							}
						}
					}
					// Both profile files are looked up next to the running assembly, and a missing
					// file is skipped.
					if (System.IO.File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ProfilesGPU.ini"))
					{
						System.IO.File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ProfilesGPU.ini");
					}
					if (System.IO.File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ProfilesBackupGPU.ini"))
					{
						System.IO.File.Delete(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ProfilesBackupGPU.ini");
					}
				}
				if (confirmed)
				{
					bool completed = true;
					try
					{
						TaskAwaiter awaiter = default(TaskAwaiter);
						bool waitForReset = false;
						if (currentState == 1)
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(TaskAwaiter);
							currentState = (state = -1);
							waitForReset = true;
						}
						else
						{
							bool applied = false;
							// Resuming at state 0 completes the delay for the device just handled,
							// notes that a device was applied, and moves deviceIndex past it
							// before the loop continues.
							if (currentState == 0)
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(TaskAwaiter);
								currentState = (state = -1);
								awaiter.GetResult();
								applied = true;
								deviceIndex++;
							}
							else
							{
								deviceIndex = 0;
							}
							for (; deviceIndex < 6; deviceIndex++)
							{
								// Devices with no channel (-1) or whose GetPowerPlayState returns 0 are skipped.
								// At most six devices are handled.
								if (form.ChannelAssignments[deviceIndex] != -1 && form.GetPowerPlayState(deviceIndex) != 0)
								{
									// Per device, the channel is reset, SavePowerTable and
									// ApplyTableFile both get the same temp path with WriteTable
									// of the stored powerTables entry between them, and the driver
									// is started last.
									form.ResetChannel(deviceIndex);
									MainForm.SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + deviceIndex + ".pp");
									MainForm.WriteTable(form.powerTables[deviceIndex]);
									MainForm.ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + deviceIndex + ".pp");
									form.StartGpuDriver(deviceIndex);
									// A 250 ms pause follows each driver start before the next
									// device is handled.
									awaiter = Task.Delay(250).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										currentState = (state = 0);
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									awaiter.GetResult();
									applied = true;
								}
							}
							// The refresh runs only when at least one device was applied.
							// Otherwise control goes straight to the reload steps.
							if (applied)
							{
								form.mainTabs.SelectedIndex = 2;
								form.settingsTabs.SelectedIndex = 1;
								form.ShowStatusStage(4);
								form.SetControlsEnabled(false);
								form.GpuComboBox.Enabled = false;
								form.WriteLog("\n");
								form.WriteLog("Resetting settings will take some time (~20 seconds), please wait!");
								awaiter = form.RefreshGpuAsync().GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									currentState = (state = 1);
									pendingAwaiter = awaiter;
									builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
								waitForReset = true;
							}
						}
						if (waitForReset)
						{
							// A failure of RefreshGpuAsync is rethrown here into the inner catch,
							// which logs it instead of faulting the builder.
							awaiter.GetResult();
							form.RestoreControls();
							form.mainTabs.SelectedIndex = 2;
							form.settingsTabs.SelectedIndex = 3;
							form.ShowStatusStage(3);
						}
						// These reload steps run whether or not a refresh happened. The first GPU
						// is selected again and the table view and profiles are rebuilt from
						// storage.
						form.InitializeRxTuner();
						form.Revision = form.SettingsStore.ReadInt("STRUCT_SIZE", 8, "MAIN");
						form.SelectGpu(0);
						form.LoadGpuSettings();
						form.ShowGpuTable(8, GpuTableView.CurrentAndFactory);
						form.LoadProfiles();
						form.UpdateGpuControls();
					}
					catch
					{
						// Any failure in the reset or refresh ends up here: the two panels keep
						// their current fade setting, and the window is unlocked with the
						// failure in the log.
						completed = false;
						form.RestoreControls();
						form.ShowStatusStage(3);
						form.WriteLog("Resetting settings failed!");
					}
					// Both docks go back to fading only when nothing in the inner try threw.
					if (completed)
					{
						form.FormDock.FadeWhenInactive = true;
						form.profileDock.FadeWhenInactive = true;
					}
				}
			}
			catch (Exception exception)
			{
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Writes each flagged device's power table, waits for a reading to drop, then restarts the
	/// driver. States 0, 1 and 2 resume after the per-device delay, the 500 ms poll and RefreshGpuAsync
	/// respectively.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ApplyPowerPlayStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncVoidMethodBuilder builder;

		public MainForm owner;

		/// <summary>
		/// Records that the selected profile was switched off before the refresh, so it can be
		/// switched back on afterwards.
		/// </summary>
		private bool profileWasActive;

		/// <summary>
		/// Kept across suspensions so the device loop continues with the index it stopped on.
		/// </summary>
		private int deviceIndex;

		private TaskAwaiter pendingAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int currentState = state;
			MainForm form = owner;
			try
			{
				TaskAwaiter awaiter;
				// A fresh run needs factoryTableMissing to be false. Otherwise only the message below is shown and
				// nothing is written.
				if (currentState == 0 || currentState == 1 || currentState == 2 || !form.factoryTableMissing)
				{
					bool proceed = true;
					// A resume at state 1 or 2 skips both the device loop and the confirmation,
					// leaving proceed true.
					if (currentState != 1 && currentState != 2)
					{
						if (currentState != 0)
						{
							profileWasActive = false;
							deviceIndex = 0;
						}
						for (; deviceIndex < 6; deviceIndex++)
						{
							// On a resume at state 0 the current device passes without being
							// rechecked, so its pending delay is completed. On a fresh pass a
							// device needs a channel other than -1 and TableDiffersFromDriver
							// returning true.
							if (currentState == 0 || (form.ChannelAssignments[deviceIndex] != -1 && form.TableDiffersFromDriver(deviceIndex)))
							{
								// An exception while writing or waiting for one device is caught
								// here, and the loop moves on to the next index.
								try
								{
									if (currentState != 0)
									{
										MainForm.SavePowerTable(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + deviceIndex + ".pp");
										MainForm.WriteTable(form.powerTables[deviceIndex]);
										MainForm.ApplyTableFile(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DumpGPU\\temp_" + deviceIndex + ".pp");
										form.StartGpuDriver(deviceIndex);
										awaiter = Task.Delay(250).GetAwaiter();
										if (!awaiter.IsCompleted)
										{
											currentState = (state = 0);
											pendingAwaiter = awaiter;
											builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
											return;
										}
									}
									else
									{
										// Setting currentState to -1 here makes later iterations
										// test their device again instead of passing straight
										// through.
										awaiter = pendingAwaiter;
										pendingAwaiter = default(TaskAwaiter);
										currentState = (state = -1);
									}
									awaiter.GetResult();
								}
								catch
								{
								}
							}
						}
						// If the profile selected in ProfileComboBox is active, the selection
						// moves to entry 0 with its checkbox cleared, and profileWasActive records
						// this.
						if (form.Profiles[form.ProfileComboBox.SelectedIndex].IsActive)
						{
							form.ProfileComboBox.SelectedIndex = 0;
							form.ProfileCheckBox.Checked = false;
							profileWasActive = true;
						}
						// The tables are already written by this point. Only the poll and refresh
						// depend on the answer, and any answer other than "1" ends the run without
						// them.
						string answer = ChoiceDialog.Ask("Close all apps, changing PowerPlay settings requires restarting the graphical driver!", "Do you want to do this automatically (wait ~20 seconds)?", "YES", "CANCEL", form.Location.X + 640 - 300, form.Location.Y + 384 - 100);
						form.RestoreFocus();
						proceed = answer == "1";
					}
					if (proceed)
					{
						// At state 2 the poll and the refresh start are skipped, and the parked
						// RefreshGpuAsync awaiter is completed below.
						if (currentState != 2)
						{
							// Polls every 500 ms and continues only once Telemetry.Current.Sensors[8] is
							// 65 or below.
							do
							{
								if (currentState != 1)
								{
									awaiter = Task.Delay(500).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										currentState = (state = 1);
										pendingAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
								}
								else
								{
									awaiter = pendingAwaiter;
									pendingAwaiter = default(TaskAwaiter);
									currentState = (state = -1);
								}
								awaiter.GetResult();
							}
							while (Telemetry.Current.Sensors[8] > 65);
							form.mainTabs.SelectedIndex = 2;
							form.settingsTabs.SelectedIndex = 1;
							form.ShowStatusStage(4);
							form.SetControlsEnabled(false);
							form.GpuComboBox.Enabled = false;
							form.WriteLog("\n");
							form.WriteLog("Applying PowerPlay settings will take some time (~20 seconds), please wait!");
							awaiter = form.RefreshGpuAsync().GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								currentState = (state = 2);
								pendingAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(TaskAwaiter);
							currentState = (state = -1);
						}
						awaiter.GetResult();
						form.RestoreControls();
						form.mainTabs.SelectedIndex = 2;
						form.settingsTabs.SelectedIndex = 3;
						form.ShowStatusStage(3);
						// A profile that was switched off is restored as entry 0 with its checkbox
						// set, and its dock fades again.
						if (profileWasActive)
						{
							form.ProfileComboBox.SelectedIndex = 0;
							form.ProfileCheckBox.Checked = true;
							form.profileDock.FadeWhenInactive = true;
						}
						form.FormDock.FadeWhenInactive = true;
					}
				}
				else
				{
					MessageDialog.ShowMessage("Modifying the PowerPlay table is not allowed! No BIOS dump or PowerPlay default table!", "Try running \"AMDVBFlashDriverInstaller.exe\" before next launching \"HYDRA\".", form.Location.X + 640 - 300, form.Location.Y + 384 - 100);
				}
			}
			catch (Exception exception)
			{
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	public enum ProfileKind
	{
		Off,
		Single,
		Multiple,
		Game,
		MultiThreaded,
		LowThreaded
	}

	public enum CommandCode
	{
		Code10 = 10,
		Code117 = 117
	}

	/// <summary>
	/// Marked Flags so members combine bitwise. TopBit is bit 31, which needs the uint base type to
	/// hold 0x80000000.
	/// </summary>
	[Flags]
	public enum AccessFlags : uint
	{
		Flag64 = 0x40,
		TopBit = 0x80000000u,
		Flag2 = 2u,
		Flag1 = 1u
	}

	/// <summary>
	/// Ten uint fields, then three ulong, then six uint, marshalled sequentially. The first 40
	/// bytes keep the ulongs 8-byte aligned with no padding, so the record is 40 + 24 + 24 = 88
	/// bytes.
	/// </summary>
	public struct PowerTableRaw
	{
		public uint Value01;

		public uint Value02;

		public uint Value03;

		public uint Value04;

		public uint Value05;

		public uint Value06;

		public uint Value07;

		public uint Value08;

		public uint Value09;

		public uint Value10;

		public ulong Value11;

		public ulong Value12;

		public ulong Value13;

		public uint Value14;

		public uint Value15;

		public uint Value16;

		public uint Value17;

		public uint Value18;

		public uint Value19;
	}

	public enum RankKind
	{
		SR,
		DR,
		QR,
		EMPTY
	}

	public enum TableSource
	{
		Default,
		Dumped
	}

	/// <summary>
	/// Forty-four int fields in declaration order, giving 44 × 4 = 176 bytes when marshalled
	/// sequentially.
	/// </summary>
	public struct TimingTable
	{
		public int Entry01;

		public int Entry02;

		public int Entry03;

		public int Entry04;

		public int Entry05;

		public int Entry06;

		public int Entry07;

		public int Entry08;

		public int Entry09;

		public int Entry10;

		public int Entry11;

		public int Entry12;

		public int Entry13;

		public int Entry14;

		public int Entry15;

		public int Entry16;

		public int Entry17;

		public int Entry18;

		public int Entry19;

		public int Entry20;

		public int Entry21;

		public int Entry22;

		public int Entry23;

		public int Entry24;

		public int Entry25;

		public int Entry26;

		public int Entry27;

		public int Entry28;

		public int Entry29;

		public int Entry30;

		public int Entry31;

		public int Entry32;

		public int Entry33;

		public int Entry34;

		public int Entry35;

		public int Entry36;

		public int Entry37;

		public int Entry38;

		public int Entry39;

		public int Entry40;

		public int Entry41;

		public int Entry42;

		public int Entry43;

		public int Entry44;
	}

	public struct GpuProfile
	{
		public TableSource Source;

		public string Name;

		public string Description;

		public string Path;

		public string Version;

		public string Notes;

		public string[] Tags;

		public RankKind[] RankTypes;

		public string[] Labels;

		public string[] Aliases;

		public string[] Categories;

		public string[] Options;

		public int Width;

		public int Height;

		public int Depth;

		public int Priority;
	}

	public struct ProfileInfo
	{
		public string Title;

		public string Author;

		public string Origin;

		public string Target;

		public string Identifier;

		public string Prefix;

		public string Suffix;

		public string Format;

		public string Unit;

		public string Comment;

		public int Minimum;

		public int Maximum;

		public int Step;

		public int DefaultValue;
	}

	public struct ScalingCoefficients
	{
		public double Coefficient1;

		public double Coefficient2;

		public double Coefficient3;

		public double Coefficient4;

		public double Coefficient5;

		public double Coefficient6;

		public double Coefficient7;
	}

	/// <summary>
	/// Two members share the value 4, so MaxFrequencyLoad is 5 and MinFrequencyLoad is 6. ToString
	/// on 4 can return either name.
	/// </summary>
	public enum LaunchMode
	{
		Level0,
		Level1,
		Level2,
		Level3,
		Kombustor,
		KombustorBenchmark = Kombustor,
		MaxFrequencyLoad,
		MinFrequencyLoad
	}

	public enum ClockLevel
	{
		Slot0,
		Slot1,
		Slot2,
		Slot3
	}

	/// <summary>
	/// Code0 and Code1 are 0 and 1. The remaining members are explicit values counting down from
	/// 0xFF to 0xF9.
	/// </summary>
	public enum ControlCommand
	{
		Code0,
		Code1,
		CodeFF = 0xFF,
		CodeFE = 0xFE,
		CodeFD = 0xFD,
		CodeFC = 0xFC,
		CodeFB = 0xFB,
		CodeFA = 0xFA,
		CodeF9 = 0xF9
	}

	/// <summary>
	/// Undefined shares 0 with Unsupported, so the next three members are 1, 2 and 3.
	/// </summary>
	public enum CpuModel
	{
		Unsupported,
		Undefined = Unsupported,
		Vermeer,
		Cezanne,
		Raphael
	}

	/// <summary>
	/// Explicit offsets pin each field to a fixed byte position. The two ushort fields sit at odd
	/// offsets and cover bytes 27–28 and 29–30, and bytes between named fields are not exposed.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Explicit)]
	public struct APCBConfig
	{
		[FieldOffset(27)]
		public ushort MemVddio;

		[FieldOffset(29)]
		public ushort MemVtt;

		[FieldOffset(33)]
		public byte ProcODT;

		[FieldOffset(65)]
		public byte RttNom;

		[FieldOffset(66)]
		public byte RttWr;

		[FieldOffset(67)]
		public byte RttPark;

		[FieldOffset(86)]
		public byte AddrCmdSetup;

		[FieldOffset(87)]
		public byte CsOdtSetup;

		[FieldOffset(88)]
		public byte CkeSetup;

		[FieldOffset(89)]
		public byte ClkDrvStren;

		[FieldOffset(90)]
		public byte AddrCmdDrvStren;

		[FieldOffset(91)]
		public byte CsOdtCmdDrvStren;

		[FieldOffset(92)]
		public byte CkeDrvStren;
	}
}
