using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// Resuming a diagnostic that a restart cut off (MainForm.AffinityRunsAndResume). While a stage runs, its state is
	/// kept in the files LOGS\phoenix (the run: mode, phase, core, the per-core values and the
	/// options) and LOGS\phoenix1..6 (one a test channel, written before the channel's test
	/// starts). All are plain key=value lines. At start-up LoadResumeState reads LOGS\phoenix; a
	/// mode other than 0 makes RunNormalStartup call RunDiagnosticAsync, which goes on from the
	/// saved core and phase. ClearResumeState empties the file when a run ends or is stopped.
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>Background of the window: Dark when no supported CPU was found (the GPU-only mode).</summary>
		private enum BackgroundType
		{
			Light,
			Dark
		}

		/// <summary>The diagnostic to resume at start-up: 1 CO search, 2 Hybrid OC, 5 GPU undervolting, 6 GPU overclocking, 0 none.</summary>
		private int diagnosticMode;

		/// <summary>The keys of LOGS\phoenix read at start-up.</summary>
		private Dictionary<string, string> resumeState = new Dictionary<string, string>();

		/// <summary>Hybrid OC: the offsets saved at the previous step, which a resume goes back to.</summary>
		private string lastSavedCorrections = "";

		private BackgroundType backgroundType
		{
			get { return this.DetectedCpu == CpuModel.Undefined ? BackgroundType.Dark : BackgroundType.Light; }
		}

		#region Writers

		/// <summary>
		/// Writes the state of a CPU stage (kind 1 = CO search, 2 = Hybrid OC) for core to path:
		/// LogFolders[0] gets the whole run, LogFolders[1..6] the settings of one test channel (the
		/// CO search uses channels 0..2 through phoenix1..3, Hybrid OC channels 3..5). With verify set
		/// the file is read back and written again until it holds what was meant, because the next
		/// test may take the system down.
		/// </summary>
		private void Set_and_verify(int kind, int core, string path, bool verify)
		{
			int index = Array.IndexOf(this.LogFolders, path);
			List<string> lines;
			if (index <= 0)
			{
				lines = this.BuildRunState(kind, core, -1);
			}
			else
			{
				int channel = kind == 2 ? index + 2 : index - 1;
				lines = new List<string>();
				lines.Add("mode=" + kind);
				lines.Add("core=" + core);
				lines.Add("channel=" + channel);
				lines.Add("enabled=" + this.ChannelEnabled[channel]);
				lines.Add("fftmin=" + this.ChannelFftMin[channel]);
				lines.Add("fftmax=" + this.ChannelFftMax[channel]);
				lines.Add("duration=" + this.ChannelDurations[channel]);
				lines.Add("code=" + this.ChannelModes[channel]);
				lines.Add("smt=" + this.ChannelSmt[channel]);
				lines.Add("time=" + DateTime.Now.Ticks);
			}
			this.WriteStateFile(path, lines, verify);
		}

		/// <summary>A core (or, in phase 3, the whole phase) is done: a resume goes on with the next core.</summary>
		private void SaveFinishedCore(int phase, int core)
		{
			int saved = this.testMode;
			this.testMode = phase;
			List<string> lines = this.BuildRunState(1, core, core);
			this.testMode = saved;
			this.WriteStateFile(this.LogFolders[0], lines, true);
		}

		/// <summary>The GPU tuning state (mode 5 undervolting, 6 overclocking): vram is true while the VRAM search runs.</summary>
		private void SaveGpuResumeState(bool vram, string path, bool verify)
		{
			List<string> lines = new List<string>();
			lines.Add("mode=" + (this.GpuUndervolting ? 5 : 6));
			lines.Add("vram=" + vram);
			lines.Add("gpu=" + this.SelectedGpu);
			lines.Add("shutdown=" + this.ShutdownWhenDone);
			lines.Add("time=" + DateTime.Now.Ticks);
			this.WriteStateFile(path, lines, verify);
		}

		/// <summary>Empties LOGS\phoenix: nothing is resumed at the next start.</summary>
		private void ClearResumeState()
		{
			try
			{
				File.WriteAllText(this.LogFolders[0], "");
			}
			catch (Exception ex)
			{
				this.WriteLog(ex.Message);
			}
			this.resumeState = new Dictionary<string, string>();
			this.diagnosticMode = 0;
			this.lastSavedCorrections = "";
		}

		private List<string> BuildRunState(int kind, int core, int finishedCore)
		{
			List<string> lines = new List<string>();
			lines.Add("mode=" + kind);
			lines.Add("core=" + core);
			lines.Add("finished=" + finishedCore);
			lines.Add("phase=" + this.testMode);
			lines.Add("step=" + this.stepNumber);
			lines.Add("cores=" + this.coreCount);
			lines.Add("selected=" + this.StateFlagList(this.TestedCores));
			lines.Add("values=" + this.StateList(this.coSearchValues));
			lines.Add("done=" + this.StateFlagList(this.coreCorrections));
			lines.Add("hoc=" + this.StateList(this.adjustVidOffsets));
			lines.Add("start=" + this.StateList(this.coSearchStartValues));
			lines.Add("table=" + this.StateList(this.loadedCorrections));
			lines.Add("offset=" + this.coSearchAllCoreOffset);
			string offsets = this.StateList(this.ccdTargetVids);
			lines.Add("corrections=" + offsets);
			if (kind == 2)
			{
				lines.Add("previous=" + (this.lastSavedCorrections.Length > 0 ? this.lastSavedCorrections : offsets));
				this.lastSavedCorrections = offsets;
			}
			lines.Add("stepdown=" + this.coSearchStepDown);
			lines.Add("cinebench=" + this.coSearchCinebench);
			lines.Add("allcore=" + this.coSearchAllCore);
			lines.Add("skiphoc=" + this.coSearchSkipHoc);
			lines.Add("nohoc=" + this.coSearchNoHoc);
			lines.Add("coresweep=" + this.coSearchCoreSweep);
			lines.Add("targets=" + this.StateList(new int[] { this.valPPT, this.valEDC, this.valTDC, this.valTemp, this.valTemp2, this.valFreqMax }));
			lines.Add("sweep=" + this.DiagHybridStage);
			lines.Add("profile=" + this.DiagProfileStage);
			lines.Add("quick=" + this.QuickMode);
			lines.Add("shutdown=" + this.ShutdownWhenDone);
			lines.Add("channel_enabled=" + this.StateFlagList(this.ChannelEnabled));
			lines.Add("channel_fftmin=" + this.StateList(this.ChannelFftMin));
			lines.Add("channel_fftmax=" + this.StateList(this.ChannelFftMax));
			lines.Add("channel_duration=" + this.StateList(this.ChannelDurations));
			lines.Add("channel_code=" + this.StateList(this.ChannelModes));
			lines.Add("channel_smt=" + this.StateFlagList(this.ChannelSmt));
			lines.Add("time=" + DateTime.Now.Ticks);
			return lines;
		}

		/// <summary>Writes the lines through to the disk; with verify, reads them back and tries again (up to three times) until they match.</summary>
		private void WriteStateFile(string path, List<string> lines, bool verify)
		{
			string text = string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
			for (int attempt = 0; attempt < 3; attempt++)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					byte[] bytes = Encoding.ASCII.GetBytes(text);
					using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						stream.Write(bytes, 0, bytes.Length);
						stream.Flush(true);
					}
					if (!verify || File.ReadAllText(path) == text)
					{
						return;
					}
				}
				catch (Exception ex)
				{
					if (attempt == 2)
					{
						this.WriteLog(ex.Message);
					}
				}
				Thread.Sleep(50);
			}
		}

		private string StateList(int[] values)
		{
			return values == null ? "" : string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray());
		}

		private string StateFlagList(bool[] values)
		{
			return values == null ? "" : string.Join(",", values.Select(value => value ? "1" : "0").ToArray());
		}

		#endregion

		#region Readers

		/// <summary>Start-up (PrepareLogs): reads LOGS\phoenix and sets diagnosticMode to the run that was cut off, or 0.</summary>
		private void LoadResumeState()
		{
			this.resumeState = this.ReadStateFile(this.LogFolders[0]);
			int mode;
			if (this.resumeState.ContainsKey("mode") && int.TryParse(this.resumeState["mode"], out mode) && (mode == 1 || mode == 2 || mode == 5 || mode == 6))
			{
				this.diagnosticMode = mode;
			}
			else
			{
				this.diagnosticMode = 0;
			}
		}

		private Dictionary<string, string> ReadStateFile(string path)
		{
			Dictionary<string, string> state = new Dictionary<string, string>();
			try
			{
				if (File.Exists(path))
				{
					foreach (string line in File.ReadAllLines(path))
					{
						int split = line.IndexOf('=');
						if (split > 0)
						{
							state[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.WriteLog(ex.Message);
			}
			return state;
		}

		/// <summary>
		/// Mode 1: restores the CO search from LOGS\phoenix and gives the core to go on with. A cut
		/// off test counts as failed, by the search's own rules: in phases 1 and 2 the core's CO
		/// rises by 2, in phase 3 every core's, in phase 4 the core's HOC value falls by 20; the
		/// value is then confirmed by the next pass.
		/// </summary>
		private bool TryGetResumeSlot(ref int slot)
		{
			if (!this.RestoreRunState(1))
			{
				return false;
			}
			int core = this.StateInt("core", 0);
			int finished = this.StateInt("finished", -1);
			if (core < 0 || core >= this.coreCount)
			{
				return false;
			}
			if (finished == core)
			{
				if (this.testMode == 3)
				{
					// Phase 3 was finished as a whole: the run goes on with phase 4 from its first core.
					this.testMode = 4;
					this.coreCorrections = new bool[this.coreCount];
					slot = 0;
				}
				else
				{
					slot = core + 1;
				}
				return true;
			}
			slot = core;
			if (this.testMode <= 2)
			{
				if (this.testMode == 2 || this.ChannelTestStarted(1, core))
				{
					this.WriteLog("\n");
					this.SetStatus("CORE#" + (core + 1) + " CO " + this.coSearchValues[core] + " unstable, CO is reduced.");
					this.coSearchValues[core] += 2;
					this.coreCorrections[core] = true;
				}
			}
			else if (this.testMode == 3)
			{
				this.WriteLog("\n");
				this.SetStatus("One or more cores are unstable, CO is reduced.");
				for (int index = 0; index < this.coreCount; index++)
				{
					this.coSearchValues[index] += 2;
					this.coreCorrections[index] = true;
				}
			}
			else if (this.ChannelTestStarted(1, core))
			{
				this.WriteLog("\n");
				this.SetStatus("CORE#" + (core + 1) + " CO " + this.adjustVidOffsets[core] + " unstable, CO is reduced.");
				this.adjustVidOffsets[core] -= 20;
				this.coreCorrections[core] = true;
			}
			return true;
		}

		/// <summary>
		/// Mode 2: restores Hybrid OC from LOGS\phoenix. The step that was cut off counts as failed:
		/// the cores not yet settled go back to the offsets of the previous step and are settled, so
		/// the resumed stage confirms them and ends.
		/// </summary>
		private bool CanResumeSecondStage()
		{
			if (!this.RestoreRunState(2))
			{
				return false;
			}
			int[] previous = this.StateValues("previous");
			if (previous.Length == this.coreCount)
			{
				for (int core = 0; core < this.coreCount; core++)
				{
					if (!this.coreCorrections[core])
					{
						if (previous[core] != this.ccdTargetVids[core])
						{
							this.SetStatus("CORE#" + (core + 1) + " CO " + this.ccdTargetVids[core] + " unstable, CO is reduced.");
						}
						this.ccdTargetVids[core] = previous[core];
						this.coreCorrections[core] = true;
					}
				}
			}
			this.lastSavedCorrections = this.StateList(this.ccdTargetVids);
			return true;
		}

		/// <summary>Modes 5 and 6: vram tells whether the GPU run was cut off in its VRAM search.</summary>
		private bool TryLoadLog(out bool vram, string path)
		{
			Dictionary<string, string> state = this.ReadStateFile(path);
			vram = false;
			int mode;
			if (!state.ContainsKey("mode") || !int.TryParse(state["mode"], out mode) || (mode != 5 && mode != 6) || !state.ContainsKey("vram") || !bool.TryParse(state["vram"], out vram))
			{
				return false;
			}
			int gpu;
			if (state.ContainsKey("gpu") && int.TryParse(state["gpu"], out gpu))
			{
				this.SelectedGpu = gpu;
			}
			bool shutdown;
			if (state.ContainsKey("shutdown") && bool.TryParse(state["shutdown"], out shutdown))
			{
				this.ShutdownWhenDone = shutdown;
			}
			this.GpuUndervolting = mode == 5;
			return true;
		}

		/// <summary>Restores the run of the given kind from the state read at start-up; false when it does not fit this processor.</summary>
		private bool RestoreRunState(int kind)
		{
			if (this.StateInt("mode", 0) != kind || this.StateInt("cores", -1) != this.coreCount || this.coreCount <= 0)
			{
				return false;
			}
			int[] values = this.StateValues("values");
			bool[] done = this.StateFlags("done");
			bool[] selected = this.StateFlags("selected");
			if (values.Length != this.coreCount || done.Length != this.coreCount || selected.Length != this.coreCount)
			{
				return false;
			}
			this.coSearchValues = values;
			this.coreCorrections = done;
			for (int core = 0; core < this.coreCount && core < this.TestedCores.Length; core++)
			{
				this.TestedCores[core] = selected[core];
			}
			this.CopyValues(this.StateValues("hoc"), this.adjustVidOffsets);
			this.CopyValues(this.StateValues("start"), this.coSearchStartValues);
			this.CopyValues(this.StateValues("table"), this.loadedCorrections);
			this.CopyValues(this.StateValues("corrections"), this.ccdTargetVids);
			this.testMode = this.StateInt("phase", 1);
			this.stepNumber = this.StateInt("step", 0);
			this.coSearchAllCoreOffset = this.StateInt("offset", 0);
			this.coSearchStepDown = this.StateInt("stepdown", this.coSearchStepDown);
			this.coSearchCinebench = this.StateBool("cinebench", this.coSearchCinebench);
			this.coSearchAllCore = this.StateBool("allcore", this.coSearchAllCore);
			this.coSearchSkipHoc = this.StateBool("skiphoc", this.coSearchSkipHoc);
			this.coSearchNoHoc = this.StateBool("nohoc", this.coSearchNoHoc);
			this.coSearchCoreSweep = this.StateBool("coresweep", this.coSearchCoreSweep);
			int[] targets = this.StateValues("targets");
			if (targets.Length == 6)
			{
				this.valPPT = targets[0];
				this.valEDC = targets[1];
				this.valTDC = targets[2];
				this.valTemp = targets[3];
				this.valTemp2 = targets[4];
				this.valFreqMax = targets[5];
			}
			this.DiagHybridStage = this.StateBool("sweep", this.DiagHybridStage);
			this.DiagProfileStage = this.StateBool("profile", this.DiagProfileStage);
			this.QuickMode = this.StateBool("quick", this.QuickMode);
			this.ShutdownWhenDone = this.StateBool("shutdown", this.ShutdownWhenDone);
			this.CopyFlags(this.StateFlags("channel_enabled"), this.ChannelEnabled);
			this.CopyValues(this.StateValues("channel_fftmin"), this.ChannelFftMin);
			this.CopyValues(this.StateValues("channel_fftmax"), this.ChannelFftMax);
			this.CopyValues(this.StateValues("channel_duration"), this.ChannelDurations);
			this.CopyValues(this.StateValues("channel_code"), this.ChannelModes);
			this.CopyFlags(this.StateFlags("channel_smt"), this.ChannelSmt);
			this.WriteLog("STEP #" + this.stepNumber + " PHASE: " + this.testMode + "    CORE#" + (this.StateInt("core", 0) + 1));
			return true;
		}

		/// <summary>Phases 1 and 4 write a channel file just before each test: one written after the run file (same kind and core) means a test was running.</summary>
		private bool ChannelTestStarted(int kind, int core)
		{
			DateTime runTime = File.Exists(this.LogFolders[0]) ? File.GetLastWriteTimeUtc(this.LogFolders[0]) : DateTime.MinValue;
			long runTicks = this.StateLong(this.resumeState, "time");
			for (int index = 1; index < this.LogFolders.Length; index++)
			{
				Dictionary<string, string> channel = this.ReadStateFile(this.LogFolders[index]);
				if (this.StateLong(channel, "mode") == kind && this.StateLong(channel, "core") == core && this.StateLong(channel, "time") >= runTicks && File.GetLastWriteTimeUtc(this.LogFolders[index]) >= runTime)
				{
					return true;
				}
			}
			return false;
		}

		private int StateInt(string key, int defaultValue)
		{
			int value;
			return this.resumeState.ContainsKey(key) && int.TryParse(this.resumeState[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		private long StateLong(Dictionary<string, string> state, string key)
		{
			long value;
			return state.ContainsKey(key) && long.TryParse(state[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : -1;
		}

		private bool StateBool(string key, bool defaultValue)
		{
			bool value;
			return this.resumeState.ContainsKey(key) && bool.TryParse(this.resumeState[key], out value) ? value : defaultValue;
		}

		private int[] StateValues(string key)
		{
			if (!this.resumeState.ContainsKey(key) || this.resumeState[key].Length == 0)
			{
				return new int[0];
			}
			List<int> values = new List<int>();
			foreach (string part in this.resumeState[key].Split(','))
			{
				int value;
				if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				{
					return new int[0];
				}
				values.Add(value);
			}
			return values.ToArray();
		}

		private bool[] StateFlags(string key)
		{
			return this.StateValues(key).Select(value => value != 0).ToArray();
		}

		private void CopyValues(int[] source, int[] target)
		{
			Array.Copy(source, target, Math.Min(source.Length, target.Length));
		}

		private void CopyFlags(bool[] source, bool[] target)
		{
			Array.Copy(source, target, Math.Min(source.Length, target.Length));
		}

		#endregion

		#region Messages

		/// <summary>The saved state does not fit: the run is not resumed and the state is dropped.</summary>
		private void ReportRestoreFailed()
		{
			this.WriteLog("The diagnostic process could not be restored!");
			this.ClearResumeState();
			this.RunActive = false;
		}

		private void LogError(Exception ex)
		{
			this.WriteLog("An exception arose while restoring the diagnostic process!");
			this.WriteLog(ex.ToString());
		}

		#endregion
	}
}
