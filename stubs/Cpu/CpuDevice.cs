// STAND-IN for the CPU as a device: the SMU mailbox, the PM table (sensors), the CPPC tags, CPUID
// and the fuse registers of a supported AMD Ryzen processor. The real program reaches these through
// a kernel driver; here a simulated processor answers, configured by cpu.ini beside the exe (name,
// cores, CCDs, per-core stability limits; the key list is at the top of that file). The program's
// own code (src/MainForm.Cpu.cs, src/CpuTelemetry.cs) sends the messages and interprets the results.
//
// The simulated CPU keeps what the program applies (limits, Curve Optimizer, fixed VID and clocks)
// and the load that the program stand-ins report (cpu_load_<program>.ini), derives clocks,
// voltages, power and temperatures from them, and writes the result to cpu_state.ini beside the
// exe, where the program stand-ins read it to decide whether the loaded cores are stable.
//
// When a loaded core goes past its stability limit, it adds the record Windows adds for a hardware
// error on that core to the System event log, once per failure: source Microsoft-Windows-WHEA-Logger,
// event 18, naming the loaded logical processor by its APIC ID. It writes through
// System.Diagnostics.EventLog, which under Mono keeps the record in the files of
// MONO_EVENTLOG_TYPE=local:<folder> and does nothing when that variable is not set.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CoreTuning
{
	public class CpuDevice
	{
		// SMU mailbox answers.
		public const uint SmuOk = 0x01;
		public const uint SmuFailed = 0xFF;
		public const uint SmuUnknownCommand = 0xFE;
		public const uint SmuRejectedPrerequisite = 0xFD;

		// SMU messages (ids as in the Vermeer RSMU list).
		public const uint MsgTestMessage = 0x01;
		public const uint MsgGetSmuVersion = 0x02;
		public const uint MsgTransferTableToDram = 0x05;
		public const uint MsgGetTableVersion = 0x08;
		public const uint MsgSetDldoPsmMargin = 0x0A;
		public const uint MsgSetAllDldoPsmMargin = 0x0B;
		public const uint MsgGetDldoPsmMargin = 0x48;
		public const uint MsgSetPptLimit = 0x53;
		public const uint MsgSetTdcLimit = 0x54;
		public const uint MsgSetEdcLimit = 0x55;
		public const uint MsgSetHtcLimit = 0x56;
		public const uint MsgSetPboScalar = 0x58;
		public const uint MsgEnableOcMode = 0x5A;
		public const uint MsgDisableOcMode = 0x5B;
		public const uint MsgSetOcFrequencyAllCores = 0x5C;
		public const uint MsgSetOcFrequencyPerCore = 0x5D;
		public const uint MsgSetOcVid = 0x61;
		public const uint MsgSetBoostLimitFrequency = 0x70;
		// Read-back of the limits (ids of this stand-in).
		public const uint MsgGetPptLimit = 0x6A;
		public const uint MsgGetTdcLimit = 0x6B;
		public const uint MsgGetEdcLimit = 0x6C;
		public const uint MsgGetHtcLimit = 0x6D;
		public const uint MsgGetBoostLimitFrequency = 0x6E;

		// Fuse registers reached through SMN reads.
		public const uint SmnCcdEnableFuse = 0x5D218;
		public const uint SmnCoreDisableFuseBase = 0x30081800;

		// PM table layout (floats): header, then per-core and per-thread blocks.
		public const int PmHeaderSize = 16;

		private const int SlotsPerCcd = 8;

		private readonly object sync = new object();
		private readonly string folder;
		private Dictionary<string, string> config;
		private bool sensorsOpen;

		private int cores;
		private int ccds;
		private int threadsPerCore;
		private int[] fmaxAtRef;
		private int[] coLimit;
		private int[] cppc;

		// Applied state.
		private bool manualMode;
		private int pptW, tdcA, edcA, thmC, fmaxMhz, pboScalar = 1;
		private int vidMv;
		private int allCoreMhz;
		private int[] perCoreMhz;
		private int[] co;
		private ulong pinMask;
		private long pinTimeMs;

		// Last simulation results.
		private double[] coreMhz, coreVolt, coreTarget, corePower, coreTemp, coreFmaxNow, coreLoad;
		private double[] threadLoad, threadClock;
		private bool[] failing;
		private double packageVid, vddcr, packagePower, packageTemp, tdcNow, edcNow;
		private readonly List<string> workerLines = new List<string>();
		private string lastStateBody = "";
		private long lastStateWriteMs;

		public CpuDevice()
		{
			this.folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		/// <summary>Opens the sensor interface (flag 1) of the device; true when the PM table can be read.</summary>
		public bool Initialize(uint flags)
		{
			lock (this.sync)
			{
				this.EnsureLoaded();
				if ((flags & 1u) != 0)
				{
					this.sensorsOpen = true;
				}
				this.Simulate(true);
				return this.sensorsOpen;
			}
		}

		/// <summary>CPUID: brand string (0x80000002-4), core performance boost (0x80000007), threads (0x80000008, 0x8000001E).</summary>
		public uint[] Cpuid(uint leaf)
		{
			lock (this.sync)
			{
				this.EnsureLoaded();
				uint[] regs = new uint[4];
				if (leaf >= 0x80000002u && leaf <= 0x80000004u)
				{
					byte[] brand = new byte[48];
					byte[] text = Encoding.ASCII.GetBytes(this.Get("name", ""));
					Array.Copy(text, brand, Math.Min(47, text.Length));
					int offset = (int)(leaf - 0x80000002u) * 16;
					for (int i = 0; i < 4; i++)
					{
						regs[i] = BitConverter.ToUInt32(brand, offset + i * 4);
					}
				}
				else if (leaf == 0x80000007u)
				{
					regs[3] = this.GetInt("stock_fmax_mhz", 0) > this.GetInt("base_mhz", 0) ? 1u << 9 : 0u;
				}
				else if (leaf == 0x80000008u)
				{
					regs[2] = (uint)(this.cores * this.threadsPerCore - 1);
				}
				else if (leaf == 0x8000001Eu)
				{
					regs[1] = (uint)(this.threadsPerCore - 1) << 8;
				}
				return regs;
			}
		}

		/// <summary>SMN read of the fuse registers: the CCD enable mask and the per-CCD core disable masks.</summary>
		public uint ReadSmn(uint address)
		{
			lock (this.sync)
			{
				this.EnsureLoaded();
				if (address == SmnCcdEnableFuse)
				{
					return (1u << this.ccds) - 1u;
				}
				for (int ccd = 0; ccd < this.ccds; ccd++)
				{
					if (address == SmnCoreDisableFuseBase + ((uint)ccd << 25))
					{
						int enabled = this.CoresOfCcd(ccd);
						return (0xFFu << enabled) & 0xFFu;
					}
				}
				return 0xFFFFFFFFu;
			}
		}

		/// <summary>CPPC highest-performance tags, one per core (higher = preferred core).</summary>
		public uint[] ReadCppcTags()
		{
			lock (this.sync)
			{
				this.EnsureLoaded();
				return this.cppc.Select(tag => (uint)Math.Max(0, tag)).ToArray();
			}
		}

		/// <summary>
		/// Stand-in for the OS scheduler: Process.ProcessorAffinity does nothing under Mono, so the
		/// program's affinity-mask builder reports here the mask it gives to the load process. The
		/// threads of the loads started before this call are placed on these logical CPUs.
		/// </summary>
		public void ReportLoadAffinity(ulong mask)
		{
			lock (this.sync)
			{
				this.pinMask = mask;
				this.pinTimeMs = NowMs();
			}
		}

		/// <summary>The SMU mailbox: sends one message with its arguments; results come back in args.</summary>
		public uint SendSmuCommand(uint message, uint[] args)
		{
			lock (this.sync)
			{
				this.EnsureLoaded();
				if (args == null || args.Length < 6)
				{
					return SmuFailed;
				}
				uint status = this.Execute(message, args);
				if (status == SmuOk && IsWrite(message))
				{
					this.Simulate(true);
				}
				return status;
			}
		}

		private static bool IsWrite(uint message)
		{
			switch (message)
			{
				case MsgTestMessage:
				case MsgGetSmuVersion:
				case MsgGetTableVersion:
				case MsgGetDldoPsmMargin:
				case MsgTransferTableToDram:
				case MsgGetPptLimit:
				case MsgGetTdcLimit:
				case MsgGetEdcLimit:
				case MsgGetHtcLimit:
				case MsgGetBoostLimitFrequency:
					return false;
			}
			return true;
		}

		/// <summary>The PM table as last transferred by MsgTransferTableToDram (null while the sensors are closed).</summary>
		public float[] ReadPmTable()
		{
			lock (this.sync)
			{
				if (!this.sensorsOpen)
				{
					return null;
				}
				int threads = this.cores * this.threadsPerCore;
				float[] table = new float[PmHeaderSize + 5 * this.cores + 2 * threads];
				table[0] = this.GetInt("pm_table_version", 0);
				table[1] = this.pptW;
				table[2] = (float)this.packagePower;
				table[3] = this.tdcA;
				table[4] = (float)this.tdcNow;
				table[5] = this.thmC;
				table[6] = (float)this.packageTemp;
				table[7] = this.edcA;
				table[8] = (float)this.edcNow;
				table[9] = this.fmaxMhz;
				table[10] = (float)(this.packageVid / 1000.0);
				table[11] = (float)(this.vddcr / 1000.0);
				table[12] = this.cores;
				table[13] = threads;
				table[14] = this.GetInt("soc_w", 0);
				table[15] = this.manualMode ? 1f : 0f;
				for (int c = 0; c < this.cores; c++)
				{
					table[PmHeaderSize + c] = (float)this.coreMhz[c];
					table[PmHeaderSize + this.cores + c] = (float)this.corePower[c];
					table[PmHeaderSize + 2 * this.cores + c] = (float)this.coreTemp[c];
					table[PmHeaderSize + 3 * this.cores + c] = (float)(this.coreTarget[c] / 1000.0);
					table[PmHeaderSize + 4 * this.cores + c] = (float)(this.coreVolt[c] / 1000.0);
				}
				for (int t = 0; t < threads; t++)
				{
					table[PmHeaderSize + 5 * this.cores + t] = (float)this.threadLoad[t];
					table[PmHeaderSize + 5 * this.cores + threads + t] = (float)this.threadClock[t];
				}
				return table;
			}
		}

		private uint Execute(uint message, uint[] args)
		{
			switch (message)
			{
				case MsgTestMessage:
					args[0] = args[0] + 1;
					return SmuOk;
				case MsgGetSmuVersion:
					{
						string[] parts = this.Get("smu_version", "0.0.0").Split('.');
						uint version = 0;
						for (int i = 0; i < 3; i++)
						{
							version = (version << 8) | (i < parts.Length ? uint.Parse(parts[i], CultureInfo.InvariantCulture) & 0xFF : 0);
						}
						args[0] = version;
						return SmuOk;
					}
				case MsgGetTableVersion:
					args[0] = (uint)this.GetInt("pm_table_version", 0);
					return SmuOk;
				case MsgTransferTableToDram:
					this.Simulate(false);
					return this.sensorsOpen ? SmuOk : SmuRejectedPrerequisite;
				case MsgGetPptLimit:
					args[0] = (uint)this.pptW * 1000u;
					return SmuOk;
				case MsgGetTdcLimit:
					args[0] = (uint)this.tdcA * 1000u;
					return SmuOk;
				case MsgGetEdcLimit:
					args[0] = (uint)this.edcA * 1000u;
					return SmuOk;
				case MsgGetHtcLimit:
					args[0] = (uint)this.thmC;
					return SmuOk;
				case MsgGetBoostLimitFrequency:
					args[0] = (uint)this.fmaxMhz;
					return SmuOk;
				case MsgSetPptLimit:
					this.pptW = (int)(args[0] / 1000);
					return SmuOk;
				case MsgSetTdcLimit:
					this.tdcA = (int)(args[0] / 1000);
					return SmuOk;
				case MsgSetEdcLimit:
					this.edcA = (int)(args[0] / 1000);
					return SmuOk;
				case MsgSetHtcLimit:
					this.thmC = (int)args[0];
					return SmuOk;
				case MsgSetPboScalar:
					this.pboScalar = Math.Max(1, (int)(args[0] / 100));
					return SmuOk;
				case MsgSetBoostLimitFrequency:
					this.fmaxMhz = (int)args[0];
					return SmuOk;
				case MsgEnableOcMode:
					if (!this.manualMode)
					{
						this.manualMode = true;
						this.allCoreMhz = (int)Math.Round(this.coreMhz.Max());
					}
					return SmuOk;
				case MsgDisableOcMode:
					this.manualMode = false;
					this.allCoreMhz = 0;
					this.vidMv = 0;
					for (int c = 0; c < this.cores; c++)
					{
						this.perCoreMhz[c] = 0;
					}
					return SmuOk;
				case MsgSetOcFrequencyAllCores:
					if (!this.manualMode)
					{
						return SmuRejectedPrerequisite;
					}
					this.allCoreMhz = (int)(args[0] & 0xFFFFF);
					for (int c = 0; c < this.cores; c++)
					{
						this.perCoreMhz[c] = 0;
					}
					return SmuOk;
				case MsgSetOcFrequencyPerCore:
					{
						if (!this.manualMode && (args[0] & 0xFFFFF) != 0)
						{
							return SmuRejectedPrerequisite;
						}
						int core = this.CoreOfMask(args[0]);
						if (core < 0)
						{
							return SmuFailed;
						}
						this.perCoreMhz[core] = (int)(args[0] & 0xFFFFF);
						return SmuOk;
					}
				case MsgSetOcVid:
					if (!this.manualMode)
					{
						return SmuRejectedPrerequisite;
					}
					// SVI2 code: 1.55 V minus 6.25 mV per step.
					this.vidMv = (int)Math.Round(1550.0 - 6.25 * (args[0] & 0xFF));
					return SmuOk;
				case MsgSetDldoPsmMargin:
					{
						int core = this.CoreOfMask(args[0]);
						if (core < 0)
						{
							return SmuFailed;
						}
						this.co[core] = Math.Max(-30, Math.Min(30, (int)(short)(args[0] & 0xFFFF)));
						return SmuOk;
					}
				case MsgSetAllDldoPsmMargin:
					for (int c = 0; c < this.cores; c++)
					{
						this.co[c] = Math.Max(-30, Math.Min(30, (int)(short)(args[0] & 0xFFFF)));
					}
					return SmuOk;
				case MsgGetDldoPsmMargin:
					{
						int core = this.CoreOfMask(args[0]);
						if (core < 0)
						{
							return SmuFailed;
						}
						args[0] = (uint)(ushort)(short)this.co[core];
						return SmuOk;
					}
			}
			return SmuUnknownCommand;
		}

		/// <summary>Core mask in bits 20-31: CCD in bits 28-31, CCX in bits 24-27, core slot in bits 20-23.</summary>
		private int CoreOfMask(uint value)
		{
			int ccd = (int)(value >> 28) & 0xF;
			int slot = (int)(value >> 20) & 0xF;
			if (ccd >= this.ccds || slot >= this.CoresOfCcd(ccd))
			{
				return -1;
			}
			int core = slot;
			for (int i = 0; i < ccd; i++)
			{
				core += this.CoresOfCcd(i);
			}
			return core;
		}

		private int CoresOfCcd(int ccd)
		{
			int perCcd = this.cores / this.ccds;
			return ccd < this.cores % this.ccds ? perCcd + 1 : perCcd;
		}

		private void EnsureLoaded()
		{
			if (this.config != null)
			{
				return;
			}
			this.config = ReadKeyValues(Path.Combine(this.folder, "cpu.ini"));
			this.cores = Math.Max(1, this.GetInt("cores", 1));
			this.ccds = Math.Max(1, Math.Min(this.cores, this.GetInt("ccds", 1)));
			this.threadsPerCore = this.GetInt("smt", 0) != 0 ? 2 : 1;
			this.fmaxAtRef = new int[this.cores];
			this.coLimit = new int[this.cores];
			this.cppc = new int[this.cores];
			for (int c = 0; c < this.cores; c++)
			{
				this.fmaxAtRef[c] = this.GetInt("core" + c + ".fmax", this.GetInt("base_mhz", 3000));
				this.coLimit[c] = this.GetInt("core" + c + ".co_limit", 0);
				this.cppc[c] = this.GetInt("core" + c + ".cppc", 0);
			}
			this.pptW = this.GetInt("stock_ppt_w", 0);
			this.tdcA = this.GetInt("stock_tdc_a", 0);
			this.edcA = this.GetInt("stock_edc_a", 0);
			this.thmC = this.GetInt("stock_thm_c", 0);
			this.fmaxMhz = this.GetInt("stock_fmax_mhz", 0);
			this.perCoreMhz = new int[this.cores];
			this.co = new int[this.cores];
			int threads = this.cores * this.threadsPerCore;
			this.coreMhz = new double[this.cores];
			this.coreVolt = new double[this.cores];
			this.coreTarget = new double[this.cores];
			this.corePower = new double[this.cores];
			this.coreTemp = new double[this.cores];
			this.coreFmaxNow = new double[this.cores];
			this.coreLoad = new double[this.cores];
			this.failing = new bool[this.cores];
			this.threadLoad = new double[threads];
			this.threadClock = new double[threads];
			this.LoadAppliedState();
			this.Simulate(false);
		}

		/// <summary>The processor keeps what was applied while the machine runs: a restarted program finds it in cpu_state.ini.</summary>
		private void LoadAppliedState()
		{
			Dictionary<string, string> state = ReadKeyValues(Path.Combine(this.folder, "cpu_state.ini"));
			string name;
			if (!state.TryGetValue("name", out name) || name != this.Get("name", "") || GetInt(state, "cores", 0) != this.cores)
			{
				return;
			}
			this.manualMode = state.ContainsKey("mode") && state["mode"] == "manual";
			this.pptW = GetInt(state, "ppt_w", this.pptW);
			this.tdcA = GetInt(state, "tdc_a", this.tdcA);
			this.edcA = GetInt(state, "edc_a", this.edcA);
			this.thmC = GetInt(state, "thm_c", this.thmC);
			this.fmaxMhz = GetInt(state, "fmax_mhz", this.fmaxMhz);
			this.pboScalar = GetInt(state, "pbo_scalar", this.pboScalar);
			this.vidMv = GetInt(state, "vid_mv", 0);
			this.allCoreMhz = GetInt(state, "all_core_mhz", 0);
			for (int c = 0; c < this.cores; c++)
			{
				this.co[c] = GetInt(state, "core" + c + ".co", 0);
				this.perCoreMhz[c] = GetInt(state, "core" + c + ".set_mhz", 0);
			}
		}

		/// <summary>
		/// Recomputes the readings from the applied state and the present load, and writes
		/// cpu_state.ini when something changed (always when force is set).
		/// </summary>
		private void Simulate(bool force)
		{
			double refMv = this.GetDouble("ref_mv", 1250);
			double mhzPerMv = this.GetDouble("mhz_per_mv", 2.5);
			double coStep = this.GetDouble("co_mv_per_step", 3);
			double vidMax = this.GetDouble("boost_vid_max_mv", 1450) + 10.0 * (this.pboScalar - 1);
			double droop = this.GetDouble("loadline_mv_per_a", 0.4);
			double cdyn = this.GetDouble("cdyn", 0.0014);
			double leak = this.GetDouble("leak_w", 0.4);
			double soc = this.GetDouble("soc_w", 18);
			double ambient = this.GetDouble("ambient_c", 30);
			double pkgPerW = this.GetDouble("package_c_per_w", 0.33);
			double corePerW = this.GetDouble("core_c_per_w", 1.6);
			int idleMhz = this.GetInt("idle_mhz", 3600);
			int baseMhz = this.GetInt("base_mhz", 3000);
			int sleepMhz = this.GetInt("sleep_mhz", 20);
			int threads = this.cores * this.threadsPerCore;

			double[] intensity = this.PlaceLoads(threads);
			for (int c = 0; c < this.cores; c++)
			{
				double load = 0;
				for (int s = 0; s < this.threadsPerCore; s++)
				{
					load = Math.Max(load, this.threadLoad[c * this.threadsPerCore + s]);
				}
				this.coreLoad[c] = load;
			}

			// Requested voltage of the fused curve (with its margin and the CO) at a clock, mV.
			Func<int, double, double> requested = (c, mhz) => refMv + (mhz - this.fmaxAtRef[c]) / mhzPerMv - this.coLimit[c] * coStep + this.co[c] * coStep;
			double[] wanted = new double[this.cores];
			for (int c = 0; c < this.cores; c++)
			{
				if (this.manualMode)
				{
					wanted[c] = this.perCoreMhz[c] > 0 ? this.perCoreMhz[c] : this.allCoreMhz;
				}
				else if (this.coreLoad[c] > 0)
				{
					double atVidMax = this.fmaxAtRef[c] + (vidMax - refMv + this.coLimit[c] * coStep - this.co[c] * coStep) * mhzPerMv;
					// Each core boosts up to its CPPC share of Fmax (the best core reaches Fmax).
					double ceiling = this.fmaxMhz > 0 ? this.fmaxMhz * (double)this.cppc[c] / Math.Max(1, this.cppc.Max()) : atVidMax;
					wanted[c] = Math.Floor(Math.Min(ceiling, atVidMax) / 25.0) * 25.0;
				}
				else
				{
					wanted[c] = Math.Min(idleMhz, this.fmaxMhz > 0 ? this.fmaxMhz : idleMhz);
				}
			}

			// The boost algorithm lowers the loaded cores in 25 MHz steps until PPT, TDC, EDC and
			// THM are met; fixed (manual) clocks ignore the limits.
			for (int reduction = 0; ; reduction += 25)
			{
				double sumCorePower = 0;
				double maxRequest = 0;
				for (int c = 0; c < this.cores; c++)
				{
					double mhz = wanted[c];
					if (!this.manualMode && this.coreLoad[c] > 0)
					{
						mhz = Math.Max(baseMhz / 2, wanted[c] - reduction);
					}
					this.coreMhz[c] = mhz;
					// The SMU never requests more than the boost VID limit; a fixed clock may need more.
					this.coreTarget[c] = this.manualMode ? requested(c, mhz) : Math.Min(vidMax, requested(c, mhz));
					maxRequest = Math.Max(maxRequest, this.coreTarget[c]);
				}
				double current = 0;
				for (int pass = 0; pass < 2; pass++)
				{
					if (this.manualMode && this.vidMv > 0)
					{
						this.packageVid = this.vidMv;
						this.vddcr = this.vidMv - droop * current;
					}
					else
					{
						// Automatic VID: the SMU asks for the highest core request plus the droop.
						this.vddcr = maxRequest;
						this.packageVid = maxRequest + droop * current;
					}
					sumCorePower = 0;
					for (int c = 0; c < this.cores; c++)
					{
						this.coreVolt[c] = this.manualMode ? this.vddcr : Math.Min(this.coreTarget[c], this.vddcr);
						double volts = this.coreVolt[c] / 1000.0;
						double activity = 0.03 + 0.97 * this.coreLoad[c] / 100.0 * intensity[c];
						this.corePower[c] = leak * volts + cdyn * volts * volts * this.coreMhz[c] * activity;
						sumCorePower += this.corePower[c];
					}
					current = sumCorePower / Math.Max(0.5, this.vddcr / 1000.0);
				}
				this.packagePower = sumCorePower + soc;
				this.tdcNow = current;
				this.edcNow = current * 1.15;
				this.packageTemp = ambient + pkgPerW * this.packagePower;
				double hottest = 0;
				for (int c = 0; c < this.cores; c++)
				{
					this.coreTemp[c] = this.packageTemp + corePerW * this.corePower[c];
					hottest = Math.Max(hottest, this.coreTemp[c]);
				}
				bool withinLimits = (this.pptW <= 0 || this.packagePower <= this.pptW) && (this.tdcA <= 0 || this.tdcNow <= this.tdcA) && (this.edcA <= 0 || this.edcNow <= this.edcA) && (this.thmC <= 0 || hottest <= this.thmC);
				if (this.manualMode || withinLimits || reduction > 4000)
				{
					break;
				}
			}

			// Highest stable clock at the voltage each core gets now (true need = curve without the margin).
			for (int c = 0; c < this.cores; c++)
			{
				this.coreFmaxNow[c] = Math.Floor(this.fmaxAtRef[c] + (this.coreVolt[c] - refMv) * mhzPerMv + 1e-6);
			}
			for (int t = 0; t < threads; t++)
			{
				int c = t / this.threadsPerCore;
				this.threadClock[t] = this.threadLoad[t] > 0 ? this.coreMhz[c] * this.threadLoad[t] / 100.0 : sleepMhz;
			}
			this.WriteState(force);
		}

		/// <summary>Reads the cpu_load_*.ini files and places the busy threads on logical CPUs; returns the work intensity per core.</summary>
		private double[] PlaceLoads(int threads)
		{
			double[] intensity = new double[this.cores];
			for (int t = 0; t < threads; t++)
			{
				this.threadLoad[t] = 0;
			}
			this.workerLines.Clear();
			string[] files;
			try
			{
				files = Directory.GetFiles(this.folder, "cpu_load_*.ini");
			}
			catch (Exception)
			{
				return intensity;
			}
			// Default order: one thread per core on the CPPC-preferred cores first, then the siblings.
			int[] byPreference = Enumerable.Range(0, this.cores).OrderByDescending(c => this.cppc[c]).ThenBy(c => c).ToArray();
			List<int> defaultSlots = new List<int>();
			for (int s = 0; s < this.threadsPerCore; s++)
			{
				defaultSlots.AddRange(byPreference.Select(c => c * this.threadsPerCore + s));
			}
			foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal))
			{
				Dictionary<string, string> load = ReadKeyValues(file);
				int pid = GetInt(load, "pid", 0);
				if (pid <= 0 || !ProcessAlive(pid))
				{
					continue;
				}
				string program = Path.GetFileNameWithoutExtension(file).Substring("cpu_load_".Length);
				bool[] busy;
				string workers;
				if (load.TryGetValue("workers", out workers) && workers.Length > 0)
				{
					busy = workers.Split(',').Select(w => w.Trim() == "1").ToArray();
				}
				else
				{
					busy = Enumerable.Repeat(true, Math.Max(0, GetInt(load, "threads", 0))).ToArray();
				}
				double work;
				if (!load.ContainsKey("intensity") || !double.TryParse(load["intensity"], NumberStyles.Float, CultureInfo.InvariantCulture, out work))
				{
					work = 1.0;
				}
				long started = GetLong(load, "started_ms", 0);
				List<int> slots = defaultSlots;
				if (this.pinMask != 0 && this.pinTimeMs >= started)
				{
					slots = Enumerable.Range(0, Math.Min(64, threads)).Where(t => (this.pinMask & (1UL << t)) != 0).ToList();
					if (slots.Count == 0)
					{
						slots = defaultSlots;
					}
				}
				for (int k = 0; k < busy.Length; k++)
				{
					int t = slots[k % slots.Count];
					this.workerLines.Add(program + ".worker" + k + "=" + t);
					if (busy[k])
					{
						this.threadLoad[t] = Math.Min(100.0, this.threadLoad[t] + 100.0);
						int c = t / this.threadsPerCore;
						intensity[c] = Math.Max(intensity[c], work);
					}
				}
			}
			return intensity;
		}

		private void WriteState(bool force)
		{
			StringBuilder text = new StringBuilder();
			text.AppendLine("# Written by the CPU stand-in (stubs/Cpu/CpuDevice.cs); keys: see cpu.ini.");
			text.AppendLine("name=" + this.Get("name", ""));
			text.AppendLine("cores=" + this.cores);
			text.AppendLine("threads=" + this.cores * this.threadsPerCore);
			text.AppendLine("ccds=" + this.ccds);
			text.AppendLine("cores_per_ccd=" + this.CoresOfCcd(0));
			text.AppendLine("mode=" + (this.manualMode ? "manual" : "pbo"));
			text.AppendLine("ppt_w=" + this.pptW);
			text.AppendLine("edc_a=" + this.edcA);
			text.AppendLine("tdc_a=" + this.tdcA);
			text.AppendLine("thm_c=" + this.thmC);
			text.AppendLine("fmax_mhz=" + this.fmaxMhz);
			text.AppendLine("pbo_scalar=" + this.pboScalar);
			text.AppendLine("vid_mv=" + this.vidMv);
			text.AppendLine("all_core_mhz=" + this.allCoreMhz);
			text.AppendLine("vddcr_mv=" + Math.Round(this.vddcr));
			text.AppendLine("package_power_w=" + Math.Round(this.packagePower, 1).ToString(CultureInfo.InvariantCulture));
			text.AppendLine("package_temp_c=" + Math.Round(this.packageTemp, 1).ToString(CultureInfo.InvariantCulture));
			for (int c = 0; c < this.cores; c++)
			{
				bool stable = this.coreLoad[c] <= 0 || this.coreMhz[c] <= this.coreFmaxNow[c];
				if (!stable && !this.failing[c])
				{
					this.RecordHardwareError(c);
				}
				this.failing[c] = !stable;
				text.AppendLine("core" + c + ".co=" + this.co[c]);
				text.AppendLine("core" + c + ".co_limit=" + this.coLimit[c]);
				text.AppendLine("core" + c + ".set_mhz=" + this.perCoreMhz[c]);
				text.AppendLine("core" + c + ".mhz=" + Math.Round(this.coreMhz[c]));
				text.AppendLine("core" + c + ".fmax_mhz=" + Math.Round(this.coreFmaxNow[c]));
				text.AppendLine("core" + c + ".load=" + Math.Round(this.coreLoad[c]));
				text.AppendLine("core" + c + ".stable=" + (stable ? 1 : 0));
			}
			for (int t = 0; t < this.threadLoad.Length; t++)
			{
				text.AppendLine("thread" + t + ".load=" + Math.Round(this.threadLoad[t]));
			}
			foreach (string line in this.workerLines)
			{
				text.AppendLine(line);
			}
			string body = text.ToString();
			long now = NowMs();
			if (!force && body == this.lastStateBody && now - this.lastStateWriteMs < 1000)
			{
				return;
			}
			this.lastStateBody = body;
			this.lastStateWriteMs = now;
			string path = Path.Combine(this.folder, "cpu_state.ini");
			string temporary = path + ".tmp";
			try
			{
				File.WriteAllText(temporary, body + "updated=" + now + "\n");
				if (File.Exists(path))
				{
					File.Replace(temporary, path, null);
				}
				else
				{
					File.Move(temporary, path);
				}
			}
			catch (Exception)
			{
				// The next change writes the file again.
			}
		}

		/// <summary>
		/// The WHEA-Logger event 18 Windows writes for a failing core. APIC IDs: 8 core slots per CCD,
		/// one ID per thread of a core; the record names the core's loaded thread.
		/// </summary>
		private void RecordHardwareError(int core)
		{
			const string source = "Microsoft-Windows-WHEA-Logger";
			int ccd = 0, slot = core;
			while (slot >= this.CoresOfCcd(ccd))
			{
				slot -= this.CoresOfCcd(ccd);
				ccd++;
			}
			int sibling = Enumerable.Range(0, this.threadsPerCore).First(s => this.threadLoad[core * this.threadsPerCore + s] > 0);
			if (!EventLog.SourceExists(source))
			{
				EventLog.CreateEventSource(source, "System");
			}
			EventLog.WriteEntry(source, "A fatal hardware error has occurred.\r\n\r\nReported by component: Processor Core\r\nError Source: Machine Check Exception\r\nProcessor APIC ID: "
				+ ((ccd * SlotsPerCcd + slot) * this.threadsPerCore + sibling), EventLogEntryType.Error, 18);
		}

		private static bool ProcessAlive(int pid)
		{
			string stat = "/proc/" + pid + "/stat";
			if (Directory.Exists("/proc/self"))
			{
				try
				{
					string text = File.ReadAllText(stat);
					int close = text.LastIndexOf(')');
					return close > 0 && close + 2 < text.Length && text[close + 2] != 'Z' && text[close + 2] != 'X';
				}
				catch (Exception)
				{
					return false;
				}
			}
			try
			{
				return !Process.GetProcessById(pid).HasExited;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static long NowMs()
		{
			return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}

		private static Dictionary<string, string> ReadKeyValues(string path)
		{
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (Exception)
			{
				return values;
			}
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				int equals = line.IndexOf('=');
				if (line.Length == 0 || line[0] == '#' || line[0] == ';' || equals <= 0)
				{
					continue;
				}
				values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
			return values;
		}

		private string Get(string key, string fallback)
		{
			string value;
			return this.config.TryGetValue(key, out value) ? value : fallback;
		}

		private int GetInt(string key, int fallback)
		{
			return GetInt(this.config, key, fallback);
		}

		private double GetDouble(string key, double fallback)
		{
			double value;
			return double.TryParse(this.Get(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		private static int GetInt(Dictionary<string, string> values, string key, int fallback)
		{
			string text;
			int value;
			return values.TryGetValue(key, out text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		private static long GetLong(Dictionary<string, string> values, string key, long fallback)
		{
			string text;
			long value;
			return values.TryGetValue(key, out text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}
	}
}
