using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// The CPU layer: detection, the SMU writes (limits, Curve Optimizer, manual clocks and VID),
	/// the CPPC ranking and the telemetry. Everything goes through HardwareBridge, the CPU device
	/// (the SMU mailbox, the PM table, CPUID, fuses and CPPC tags).
	/// </summary>
	public partial class MainForm : Form
	{
		#region Device, detection and topology

		private readonly CpuDevice HardwareBridge = new CpuDevice();
		private readonly object cpuDetectionLock = new object();
		private bool cpuDetected;
		private CpuModel detectedCpuModel;
		/// <summary>The processor's brand string (CPUID), trimmed.</summary>
		private string CpuName = "";
		private int coreCount;
		private int ccdCount;
		private int ccd0CoreCount;
		private int threadCount;
		private int threadsPerCore = 1;
		/// <summary>Per core: the CCD that holds it and its slot there (the SMU addresses cores so).</summary>
		private int[] coreCcdIndex = new int[0];
		private int[] coreSlotIndex = new int[0];
		/// <summary>Per core: the number of its CCD among the enabled CCDs (0 = first).</summary>
		private int[] coreCcdNumber = new int[0];
		/// <summary>All-core clock of each CCD in MHz, applied by ApplyCcdFrequency.</summary>
		private int[] ccdFrequencies = new int[0];
		/// <summary>CPPC tag of each core and the cores ordered best first.</summary>
		private int[] cppcTags = new int[0];
		private int[] cppcRanking = new int[0];
		/// <summary>Per core: the highest boost clock CPPC allows it (Fmax scaled by its tag), MHz.</summary>
		private int[] coreBoostLimits = new int[0];
		/// <summary>Per core: the Curve Optimizer value read back from the SMU.</summary>
		private int[] appliedCo = new int[0];
		private IntPtr WorkAffinity = (IntPtr)1;
		private IntPtr OriginalAffinity;

		/// <summary>The detected processor; reading it waits for (or runs) the detection.</summary>
		private CpuModel DetectedCpu
		{
			get
			{
				this.EnsureCpuDetected();
				return this.detectedCpuModel;
			}
		}

		#endregion

		#region SMU state

		private uint smuMailbox;
		private bool smuReady;
		private string smuVersion = "";
		private uint pmTableVersion;
		/// <summary>Stock limits read at start-up: PPT (W), EDC (A), TDC (A), THM (°C), Fmax (MHz).</summary>
		private int StockPpt;
		private int StockEdc;
		private int StockTdc;
		private int StockTemp;
		private int StockFmax;

		#endregion

		#region Telemetry

		/// <summary>Per-core readings (clock, temperature, power, requested VID) and per-thread loads.</summary>
		private readonly CpuTelemetry telemetry = new CpuTelemetry();
		/// <summary>Package readings: VID, VDDCR, PPT, temperature and the limits.</summary>
		private readonly CpuPackageSensors voltageSource = new CpuPackageSensors();
		private CancellationTokenSource cpuPollingCancel;
		private Task cpuPollingTask;

		#endregion

		#region Start-up

		/// <summary>Start-up task: detects the processor (pool thread; reports nothing to the UI).</summary>
		private void DetectProcessor()
		{
			try
			{
				this.EnsureCpuDetected();
			}
			catch (Exception)
			{
				// EnsureCpuDetected leaves the processor undefined.
			}
		}

		/// <summary>
		/// Reads the brand string and the topology once: CPUID for the name and the threads, the
		/// fuses for the CCDs and their cores. Unknown names give CpuModel.Unsupported.
		/// </summary>
		private void EnsureCpuDetected()
		{
			lock (this.cpuDetectionLock)
			{
				if (this.cpuDetected)
				{
					return;
				}
				this.cpuDetected = true;
				long original = (long)this.OriginalAffinity;
				this.WorkAffinity = (IntPtr)(original != 0 ? original : (Environment.ProcessorCount >= 63 ? long.MaxValue : (1L << Environment.ProcessorCount) - 1));
				StringBuilder brand = new StringBuilder();
				for (uint leaf = 0x80000002u; leaf <= 0x80000004u; leaf++)
				{
					foreach (uint register in this.HardwareBridge.Cpuid(leaf))
					{
						brand.Append(Encoding.ASCII.GetString(BitConverter.GetBytes(register)));
					}
				}
				this.CpuName = brand.ToString().TrimEnd('\0').Trim();
				int threads = (int)(this.HardwareBridge.Cpuid(0x80000008u)[2] & 0xFF) + 1;
				this.threadsPerCore = (int)((this.HardwareBridge.Cpuid(0x8000001Eu)[1] >> 8) & 0xFF) + 1;
				List<int> ccds = new List<int>();
				List<int> slots = new List<int>();
				uint ccdEnable = this.HardwareBridge.ReadSmn(CpuDevice.SmnCcdEnableFuse);
				int enabledCcds = 0;
				int firstCcdCores = 0;
				for (int ccd = 0; ccd < 8; ccd++)
				{
					if ((ccdEnable & (1u << ccd)) == 0)
					{
						continue;
					}
					uint disabled = this.HardwareBridge.ReadSmn(CpuDevice.SmnCoreDisableFuseBase + ((uint)ccd << 25));
					int coresHere = 0;
					for (int slot = 0; slot < 8; slot++)
					{
						if ((disabled & (1u << slot)) == 0)
						{
							ccds.Add(ccd);
							slots.Add(slot);
							coresHere++;
						}
					}
					if (coresHere > 0)
					{
						if (enabledCcds == 0)
						{
							firstCcdCores = coresHere;
						}
						enabledCcds++;
					}
				}
				this.coreCcdIndex = ccds.ToArray();
				int[] enabledOrder = ccds.Distinct().ToArray();
				this.coreCcdNumber = ccds.Select(ccd => Array.IndexOf(enabledOrder, ccd)).ToArray();
				this.coreSlotIndex = slots.ToArray();
				this.coreCount = this.coreCcdIndex.Length;
				this.ccdCount = enabledCcds;
				this.ccd0CoreCount = firstCcdCores;
				this.threadCount = Math.Max(threads, this.coreCount * this.threadsPerCore);
				this.ccdFrequencies = Enumerable.Repeat(this.MaxClockMhz, this.ccdCount).ToArray();
				this.appliedCo = new int[this.coreCount];
				// The per-logical-CPU fields describe the detected processor, not the host.
				this.ProcessorCount = this.threadCount;
				this.CoreFrequencies = new double[this.threadCount];
				this.ProcessorLoads = new int[this.threadCount];
				this.PerCoreShare = 100.0 / Math.Max(1, this.threadCount);
				this.telemetry.Resize(this.coreCount, this.threadCount);
				this.detectedCpuModel = this.coreCount > 0 ? ClassifyProcessor(this.CpuName) : CpuModel.Unsupported;
			}
		}

		/// <summary>Ryzen 5000 desktop parts are Vermeer (G parts Cezanne), Ryzen 7000 desktop parts Raphael.</summary>
		private static CpuModel ClassifyProcessor(string name)
		{
			Match match = Regex.Match(name ?? "", @"AMD Ryzen [3579] (\d)\d{3}(X3D|X|G|GE|)\b");
			if (!match.Success)
			{
				return CpuModel.Unsupported;
			}
			string series = match.Groups[1].Value;
			string suffix = match.Groups[2].Value;
			if (series == "5")
			{
				return suffix.StartsWith("G") ? CpuModel.Cezanne : CpuModel.Vermeer;
			}
			if (series == "7" && !suffix.StartsWith("G"))
			{
				return CpuModel.Raphael;
			}
			return CpuModel.Unsupported;
		}

		/// <summary>Selects the SMU mailbox and checks that it answers the test message.</summary>
		private void InitializeSmu(uint mailbox)
		{
			try
			{
				this.smuMailbox = mailbox;
				uint[] args = new uint[6];
				args[0] = 0x5A5Au + mailbox;
				this.smuReady = this.HardwareBridge.SendSmuCommand(CpuDevice.MsgTestMessage, args) == CpuDevice.SmuOk && args[0] == 0x5A5Bu + mailbox;
			}
			catch (Exception ex)
			{
				this.smuReady = false;
				this.WriteLog("SMU error: " + ex.Message);
			}
			if (!this.smuReady)
			{
				this.WriteLog("The SMU does not respond!");
			}
		}

		private void ReadSmuVersion()
		{
			uint[] args;
			if (this.SendSmu(CpuDevice.MsgGetSmuVersion, out args))
			{
				this.smuVersion = ((args[0] >> 16) & 0xFF) + "." + ((args[0] >> 8) & 0xFF) + "." + (args[0] & 0xFF);
			}
			if (this.SendSmu(CpuDevice.MsgGetTableVersion, out args))
			{
				this.pmTableVersion = args[0];
			}
		}

		/// <summary>Stock PPT, THM and Fmax as the SMU reports them at start-up.</summary>
		private void ReadPowerLimits()
		{
			uint[] args;
			if (this.SendSmu(CpuDevice.MsgGetPptLimit, out args))
			{
				this.StockPpt = (int)(args[0] / 1000);
			}
			if (this.SendSmu(CpuDevice.MsgGetHtcLimit, out args))
			{
				this.StockTemp = (int)args[0];
			}
			if (this.SendSmu(CpuDevice.MsgGetBoostLimitFrequency, out args))
			{
				this.StockFmax = (int)args[0];
			}
		}

		/// <summary>Stock TDC and EDC as the SMU reports them at start-up.</summary>
		private void ReadCurrentLimits()
		{
			uint[] args;
			if (this.SendSmu(CpuDevice.MsgGetTdcLimit, out args))
			{
				this.StockTdc = (int)(args[0] / 1000);
			}
			if (this.SendSmu(CpuDevice.MsgGetEdcLimit, out args))
			{
				this.StockEdc = (int)(args[0] / 1000);
			}
		}

		/// <summary>Reads back the Curve Optimizer value of every core and takes a first PM table.</summary>
		private void ReadHardwareState()
		{
			if (!this.smuReady)
			{
				return;
			}
			for (int core = 0; core < this.coreCount; core++)
			{
				uint[] args = new uint[6];
				args[0] = this.CoreMask(core);
				if (this.HardwareBridge.SendSmuCommand(CpuDevice.MsgGetDldoPsmMargin, args) == CpuDevice.SmuOk)
				{
					this.appliedCo[core] = (short)(args[0] & 0xFFFF);
				}
			}
			this.PollCpu();
		}

		/// <summary>Reads the CPPC tags; false when the firmware gives none (then the CPU tuning is locked).</summary>
		private bool LoadCppcTags()
		{
			uint[] tags;
			try
			{
				tags = this.HardwareBridge.ReadCppcTags();
			}
			catch (Exception)
			{
				return false;
			}
			if (tags == null || tags.Length < this.coreCount || this.coreCount == 0 || tags.Take(this.coreCount).All(tag => tag == 0))
			{
				return false;
			}
			this.cppcTags = tags.Take(this.coreCount).Select(tag => (int)tag).ToArray();
			this.cppcRanking = Enumerable.Range(0, this.coreCount).OrderByDescending(core => this.cppcTags[core]).ThenBy(core => core).ToArray();
			return true;
		}

		private void LoadCpuInfo()
		{
			this.WriteLog("Processor: " + this.CpuName + " (" + this.detectedCpuModel + ")");
			this.WriteLog("Cores: " + this.coreCount + "    Threads: " + this.threadCount + "    CCDs: " + this.ccdCount);
			this.WriteLog("SMU version: " + this.smuVersion + "    PM table: 0x" + this.pmTableVersion.ToString("X6"));
			this.WriteLog("PPT: " + this.StockPpt + "W    TDC: " + this.StockTdc + "A    EDC: " + this.StockEdc + "A    THM: " + this.StockTemp + "°C    Fmax: " + this.StockFmax + "MHz");
			this.WriteLog("Preferred cores (CPPC): " + string.Join(" ", this.cppcRanking.Select(core => "C" + (core + 1)).ToArray()));
		}

		/// <summary>Per-core boost ceilings from the CPPC tags: the best core gets Fmax, the others in proportion.</summary>
		private void LoadCoreLimits()
		{
			this.coreBoostLimits = new int[this.coreCount];
			int best = this.cppcTags.Length > 0 ? this.cppcTags.Max() : 0;
			for (int core = 0; core < this.coreCount && core < this.cppcTags.Length; core++)
			{
				this.coreBoostLimits[core] = best > 0 ? (int)(this.StockFmax * (double)this.cppcTags[core] / best / 25.0) * 25 : this.StockFmax;
			}
			this.WriteLog("Core boost limits (MHz): " + string.Join(" ", this.coreBoostLimits.Select(mhz => mhz.ToString()).ToArray()));
		}

		/// <summary>Core Performance Boost: CPUID 0x80000007, EDX bit 9.</summary>
		private bool DetectBoostSupport()
		{
			return (this.HardwareBridge.Cpuid(0x80000007u)[3] & (1u << 9)) != 0;
		}

		/// <summary>First reading of the sensors, so that the views show values from the start.</summary>
		private void InitializeSensors()
		{
			try
			{
				if (this.coreCount > 0 && this.smuReady)
				{
					this.PollCpu();
				}
			}
			catch (Exception ex)
			{
				this.WriteLog("CPU sensors: " + ex.Message);
			}
		}

		/// <summary>Start-up task (pool thread): sizes the telemetry for the detected processor.</summary>
		private void PrepareTelemetry()
		{
			try
			{
				this.EnsureCpuDetected();
				this.telemetry.Resize(this.coreCount, this.threadCount);
			}
			catch (Exception)
			{
				// The telemetry stays empty; the CPU pages are locked then.
			}
		}

		/// <summary>Starts the loop that reads the PM table every SampleIntervalMs ms.</summary>
		private void StartCpuPolling()
		{
			if (this.cpuPollingTask != null || this.coreCount == 0)
			{
				return;
			}
			this.cpuPollingCancel = new CancellationTokenSource();
			CancellationToken token = this.cpuPollingCancel.Token;
			this.cpuPollingTask = Task.Run(async () =>
			{
				while (!token.IsCancellationRequested && !this.IsDisposed)
				{
					try
					{
						this.PollCpu();
					}
					catch (Exception)
					{
						// A missed reading is taken again on the next round.
					}
					await Task.Delay(Math.Max(10, this.SampleIntervalMs));
				}
			});
		}

		/// <summary>Start-up (pool thread): applies the saved Curve Optimizer values when AMD PBO2 is on.</summary>
		private void ApplySavedCpuSettings()
		{
			if (!this.smuReady || this.coreCount == 0 || !this.PboMode)
			{
				return;
			}
			this.ApplyCurveOptimizer(this.loadedCorrections);
			this.WriteLog("Curve Optimizer applied: " + string.Join(" ", this.appliedCo.Select(value => value.ToString()).ToArray()));
		}

		/// <summary>One telemetry round: the SMU refreshes the PM table, the readings are taken out of it.</summary>
		private void PollCpu()
		{
			uint[] args;
			if (!this.SendSmu(CpuDevice.MsgTransferTableToDram, out args, false))
			{
				return;
			}
			float[] table = this.HardwareBridge.ReadPmTable();
			if (table == null || table.Length < PmTable.HeaderSize)
			{
				return;
			}
			this.telemetry.Update(table);
			this.voltageSource.Update(table);
			for (int t = 0; t < this.telemetry.ThreadLoads.Length && t < this.CoreFrequencies.Length && t < this.ProcessorLoads.Length; t++)
			{
				this.CoreFrequencies[t] = this.telemetry.ThreadClocks[t];
				this.ProcessorLoads[t] = (int)Math.Round(this.telemetry.ThreadLoads[t]);
			}
		}

		#endregion

		#region SMU writes

		/// <summary>Sends one message; false (and a log line when asked) unless the SMU answers OK.</summary>
		private bool SendSmu(uint message, out uint[] args, bool logFailure = true, params uint[] values)
		{
			args = new uint[6];
			Array.Copy(values, args, Math.Min(values.Length, 6));
			if (!this.smuReady)
			{
				return false;
			}
			uint status = this.HardwareBridge.SendSmuCommand(message, args);
			if (status != CpuDevice.SmuOk && logFailure)
			{
				this.WriteLog("SMU command 0x" + message.ToString("X2") + " failed (0x" + status.ToString("X2") + ")");
			}
			return status == CpuDevice.SmuOk;
		}

		private bool SendSmu(uint message, params uint[] values)
		{
			uint[] args;
			return this.SendSmu(message, out args, true, values);
		}

		/// <summary>The SMU's core address: CCD in bits 28-31, CCX in bits 24-27, core in bits 20-23.</summary>
		private uint CoreMask(int ccd, int ccx, int core)
		{
			return ((uint)ccd << 28) | ((uint)ccx << 24) | ((uint)core << 20);
		}

		private uint CoreMask(int core)
		{
			return this.CoreMask(this.coreCcdIndex[core], 0, this.coreSlotIndex[core]);
		}

		/// <summary>PPT limit in W.</summary>
		private void SetPPT(int watts)
		{
			this.SendSmu(CpuDevice.MsgSetPptLimit, (uint)Math.Max(0, watts) * 1000u);
		}

		/// <summary>EDC limit in A.</summary>
		private void SetEDC(int amps)
		{
			this.SendSmu(CpuDevice.MsgSetEdcLimit, (uint)Math.Max(0, amps) * 1000u);
		}

		/// <summary>TDC limit in A.</summary>
		private void SetTDC(int amps)
		{
			this.SendSmu(CpuDevice.MsgSetTdcLimit, (uint)Math.Max(0, amps) * 1000u);
		}

		/// <summary>Thermal (HTC) limit in °C.</summary>
		private void SetTemp(int celsius)
		{
			this.SendSmu(CpuDevice.MsgSetHtcLimit, (uint)Math.Max(0, celsius));
		}

		/// <summary>PBO scalar (1 = 1x, the stock frequency/voltage reduction).</summary>
		private void SetFreqRed(int scalar)
		{
			this.SendSmu(CpuDevice.MsgSetPboScalar, (uint)Math.Max(1, scalar) * 100u);
		}

		/// <summary>Boost clock limit (Fmax) in MHz.</summary>
		private void SetFreqMax(int mhz)
		{
			this.SendSmu(CpuDevice.MsgSetBoostLimitFrequency, (uint)Math.Max(0, mhz));
		}

		/// <summary>Manual mode: every core at the same clock (the per-core clocks are cleared).</summary>
		private void SetAllCoresFrequency(int mhz)
		{
			if (this.SendSmu(CpuDevice.MsgEnableOcMode))
			{
				this.SendSmu(CpuDevice.MsgSetOcFrequencyAllCores, (uint)Math.Max(0, mhz) & 0xFFFFFu);
			}
		}

		/// <summary>Manual mode: one core at its own clock.</summary>
		private void SetCoreFrequency(int ccd, int ccx, int core, int mhz)
		{
			if (this.SendSmu(CpuDevice.MsgEnableOcMode))
			{
				this.SendSmu(CpuDevice.MsgSetOcFrequencyPerCore, this.CoreMask(ccd, ccx, core) | ((uint)Math.Max(0, mhz) & 0xFFFFFu));
			}
		}

		/// <summary>Manual mode: every core of a CCD at ccdFrequencies[ccd].</summary>
		private void ApplyCcdFrequency(int ccd)
		{
			if (!this.SendSmu(CpuDevice.MsgEnableOcMode))
			{
				return;
			}
			for (int core = 0; core < this.coreCount; core++)
			{
				if (this.CcdNumberOf(core) == ccd)
				{
					this.SendSmu(CpuDevice.MsgSetOcFrequencyPerCore, this.CoreMask(core) | ((uint)Math.Max(0, this.ccdFrequencies[ccd]) & 0xFFFFFu));
				}
			}
		}

		/// <summary>Clears the per-core clocks, so every core follows the all-core clock again.</summary>
		private void ResetCoreOffsets()
		{
			for (int core = 0; core < this.coreCount; core++)
			{
				this.SendSmu(CpuDevice.MsgSetOcFrequencyPerCore, this.CoreMask(core));
			}
		}

		/// <summary>Manual mode: fixed core VID in mV (SVI2 code: 1.55 V minus 6.25 mV a step).</summary>
		private void ApplyVid(double millivolts)
		{
			int code = (int)Math.Round((1550.0 - millivolts) / 6.25);
			if (this.SendSmu(CpuDevice.MsgEnableOcMode))
			{
				this.SendSmu(CpuDevice.MsgSetOcVid, (uint)Math.Max(0, Math.Min(255, code)));
			}
		}

		/// <summary>Leaves the manual mode: fixed VID and clocks off, the boost algorithm picks the clocks again.</summary>
		private void RestoreStockClocks()
		{
			this.SendSmu(CpuDevice.MsgDisableOcMode);
		}

		/// <summary>PPT, EDC, TDC, THM and Fmax back to the stock values read at start-up.</summary>
		private void RestoreStockLimits()
		{
			this.SetPPT(this.StockPpt);
			this.SetEDC(this.StockEdc);
			this.SetTDC(this.StockTdc);
			this.SetTemp(this.StockTemp);
			this.SetFreqMax(this.StockFmax);
		}

		/// <summary>Curve Optimizer value (-30..30) of one core.</summary>
		private void SetCoreCurveOptimizer(int core, int value)
		{
			value = Math.Max(-30, Math.Min(30, value));
			if (this.SendSmu(CpuDevice.MsgSetDldoPsmMargin, this.CoreMask(core) | ((uint)value & 0xFFFFu)) && core < this.appliedCo.Length)
			{
				this.appliedCo[core] = value;
			}
		}

		/// <summary>One Curve Optimizer value for all cores.</summary>
		private void SetAllCoreCurveOptimizer(int value)
		{
			value = Math.Max(-30, Math.Min(30, value));
			if (this.SendSmu(CpuDevice.MsgSetAllDldoPsmMargin, (uint)value & 0xFFFFu))
			{
				for (int core = 0; core < this.appliedCo.Length; core++)
				{
					this.appliedCo[core] = value;
				}
			}
		}

		/// <summary>Curve Optimizer values, one a core.</summary>
		private void ApplyCurveOptimizer(int[] values)
		{
			for (int core = 0; core < this.coreCount && core < values.Length; core++)
			{
				this.SetCoreCurveOptimizer(core, values[core]);
			}
		}

		/// <summary>
		/// The Curve Optimizer state of a test step. restore = true puts the cores back to the saved
		/// values (loadedCorrections): mode 1 the one core, other modes all cores. restore = false: mode 1
		/// gives the core its value under test (coSearchValues), mode 4 sets every core to 0 (the
		/// all-core test state), the other modes give every core its value under test.
		/// </summary>
		private void SetCoreState(int mode, int core, bool restore)
		{
			int[] saved = this.loadedCorrections;
			if (mode == 1)
			{
				this.SetCoreCurveOptimizer(core, restore ? saved[core] : this.coSearchValues[core]);
				return;
			}
			if (mode == 4 && !restore)
			{
				this.SetAllCoreCurveOptimizer(0);
				return;
			}
			this.ApplyCurveOptimizer(restore ? saved : this.coSearchValues);
		}

		#endregion

		#region Topology helpers

		/// <summary>Index (0-based among the enabled CCDs) of the CCD that holds a core.</summary>
		private int CcdNumberOf(int core)
		{
			return core < this.coreCcdNumber.Length ? this.coreCcdNumber[core] : 0;
		}

		/// <summary>Mask of a core's logical CPUs (its SMT threads are numbered 2c and 2c+1).</summary>
		private ulong CoreThreadMask(int core)
		{
			ulong mask = 0;
			for (int thread = 0; thread < this.threadsPerCore; thread++)
			{
				mask |= 1UL << (core * this.threadsPerCore + thread);
			}
			return mask;
		}

		/// <summary>
		/// Affinity mask of a core with all its threads, for the load process that is pinned to it
		/// next. The mask is also reported to the device, because the affinity set that follows does
		/// nothing under Mono (the device then places that load on these logical CPUs).
		/// </summary>
		private void BuildAffinityMask(int core, ref ulong mask)
		{
			mask = this.CoreThreadMask(core);
			this.ReportAffinityMask(mask);
		}

		/// <summary>Affinity mask of a core's first thread only (the SMT-off and single-thread tests), reported like BuildAffinityMask.</summary>
		private void BuildSingleThreadMask(int core, ref ulong mask)
		{
			mask = 1UL << (core * this.threadsPerCore);
			this.ReportAffinityMask(mask);
		}

		/// <summary>Tells the device on which logical CPUs the load process runs from now on.</summary>
		private void ReportAffinityMask(ulong mask)
		{
			this.HardwareBridge.ReportLoadAffinity(mask);
		}

		/// <summary>Per CCD: the highest of the per-core values of its cores (the worst core decides).</summary>
		private void ComputeCcdDeviations(double[] coreDeviations, ref double[] ccdDeviations)
		{
			int ccds = Math.Max(1, this.ccdCount);
			if (ccdDeviations == null || ccdDeviations.Length < ccds)
			{
				ccdDeviations = new double[ccds];
			}
			bool[] seen = new bool[ccdDeviations.Length];
			for (int core = 0; core < coreDeviations.Length && core < this.coreCount; core++)
			{
				int ccd = Math.Min(ccdDeviations.Length - 1, this.CcdNumberOf(core));
				if (!seen[ccd] || coreDeviations[core] > ccdDeviations[ccd])
				{
					ccdDeviations[ccd] = coreDeviations[core];
					seen[ccd] = true;
				}
			}
		}

		#endregion
	}
}
