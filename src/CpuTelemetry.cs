using System;

namespace CoreTuning
{
	/// <summary>
	/// Offsets of the CPU PM table (floats) that the SMU transfers on request: a 16-entry header,
	/// then one block per core for clock, power, temperature, requested (DLDO target) VID and
	/// effective voltage, then one block per logical CPU for load and effective clock.
	/// </summary>
	internal static class PmTable
	{
		public const int Version = 0;
		public const int PptLimit = 1;
		public const int PptValue = 2;
		public const int TdcLimit = 3;
		public const int TdcValue = 4;
		public const int ThmLimit = 5;
		public const int ThmValue = 6;
		public const int EdcLimit = 7;
		public const int EdcValue = 8;
		public const int FmaxLimit = 9;
		public const int PackageVid = 10;
		public const int Vddcr = 11;
		public const int CoreCount = 12;
		public const int ThreadCount = 13;
		public const int SocPower = 14;
		public const int OcMode = 15;
		public const int HeaderSize = 16;

		public static int CoreClock(int cores, int core) { return HeaderSize + core; }
		public static int CorePower(int cores, int core) { return HeaderSize + cores + core; }
		public static int CoreTemperature(int cores, int core) { return HeaderSize + 2 * cores + core; }
		public static int CoreTargetVid(int cores, int core) { return HeaderSize + 3 * cores + core; }
		public static int CoreVoltage(int cores, int core) { return HeaderSize + 4 * cores + core; }
		public static int ThreadLoad(int cores, int threads, int thread) { return HeaderSize + 5 * cores + thread; }
		public static int ThreadClock(int cores, int threads, int thread) { return HeaderSize + 5 * cores + threads + thread; }
	}

	/// <summary>
	/// Per-core CPU readings taken from the PM table by the CPU polling loop. The arrays keep their
	/// identity; each poll overwrites them in place.
	/// </summary>
	public class CpuTelemetry
	{
		/// <summary>Core clock, MHz.</summary>
		public int[] CoreFrequencies = new int[0];
		/// <summary>Core temperature, °C.</summary>
		public double[] CoreTemperatures = new double[0];
		/// <summary>Core power, W.</summary>
		public double[] CorePowers = new double[0];
		/// <summary>Voltage the core requests (DLDO target VID), V.</summary>
		public double[] CoreVids = new double[0];
		/// <summary>Voltage the core gets (effective voltage), V.</summary>
		public double[] CoreSecondaryValues = new double[0];
		/// <summary>Load of each logical CPU, percent.</summary>
		public double[] ThreadLoads = new double[0];
		/// <summary>Effective clock of each logical CPU, MHz (near 0 when it sleeps).</summary>
		public double[] ThreadClocks = new double[0];
		/// <summary>Time of the last update, UTC.</summary>
		public DateTime Updated;


		/// <summary>Sizes the arrays for the detected processor.</summary>
		public void Resize(int cores, int threads)
		{
			if (this.CoreFrequencies.Length != cores)
			{
				this.CoreFrequencies = new int[cores];
				this.CoreTemperatures = new double[cores];
				this.CorePowers = new double[cores];
				this.CoreVids = new double[cores];
				this.CoreSecondaryValues = new double[cores];
			}
			if (this.ThreadLoads.Length != threads)
			{
				this.ThreadLoads = new double[threads];
				this.ThreadClocks = new double[threads];
			}
		}

		/// <summary>Takes the per-core and per-thread blocks out of a PM table.</summary>
		public void Update(float[] table)
		{
			int cores = (int)table[PmTable.CoreCount];
			int threads = (int)table[PmTable.ThreadCount];
			this.Resize(cores, threads);
			for (int c = 0; c < cores; c++)
			{
				this.CoreFrequencies[c] = (int)Math.Round(table[PmTable.CoreClock(cores, c)]);
				this.CorePowers[c] = Math.Round(table[PmTable.CorePower(cores, c)], 3);
				this.CoreTemperatures[c] = Math.Round(table[PmTable.CoreTemperature(cores, c)], 2);
				this.CoreVids[c] = Math.Round(table[PmTable.CoreTargetVid(cores, c)], 4);
				this.CoreSecondaryValues[c] = Math.Round(table[PmTable.CoreVoltage(cores, c)], 4);
			}
			for (int t = 0; t < threads; t++)
			{
				this.ThreadLoads[t] = Math.Round(table[PmTable.ThreadLoad(cores, threads, t)], 1);
				this.ThreadClocks[t] = Math.Round(table[PmTable.ThreadClock(cores, threads, t)], 1);
			}
			this.Updated = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Package readings of the CPU (SVI2 VID, VDDCR, PPT, Tctl and the limits), taken from the PM
	/// table by the CPU polling loop.
	/// </summary>
	public class CpuPackageSensors
	{
		/// <summary>Package VID requested from the voltage regulator, V.</summary>
		public double Vid;
		/// <summary>Core rail voltage (VDDCR) after the load-line droop, V.</summary>
		public double TargetVoltage;
		/// <summary>Package power (PPT), W.</summary>
		public double Ppt;
		/// <summary>Package temperature (Tctl), °C.</summary>
		public double Temperature;
		public double Tdc;
		public double Edc;
		public double SocPower;
		public int PptLimit;
		public int TdcLimit;
		public int EdcLimit;
		public int ThmLimit;
		public int FmaxLimit;
		public bool ManualMode;
		public uint TableVersion;


		/// <summary>Takes the header of a PM table.</summary>
		public void Update(float[] table)
		{
			this.TableVersion = (uint)table[PmTable.Version];
			this.Vid = Math.Round(table[PmTable.PackageVid], 4);
			this.TargetVoltage = Math.Round(table[PmTable.Vddcr], 4);
			this.Ppt = Math.Round(table[PmTable.PptValue], 2);
			this.Temperature = Math.Round(table[PmTable.ThmValue], 2);
			this.Tdc = Math.Round(table[PmTable.TdcValue], 2);
			this.Edc = Math.Round(table[PmTable.EdcValue], 2);
			this.SocPower = Math.Round(table[PmTable.SocPower], 2);
			this.PptLimit = (int)table[PmTable.PptLimit];
			this.TdcLimit = (int)table[PmTable.TdcLimit];
			this.EdcLimit = (int)table[PmTable.EdcLimit];
			this.ThmLimit = (int)table[PmTable.ThmLimit];
			this.FmaxLimit = (int)table[PmTable.FmaxLimit];
			this.ManualMode = table[PmTable.OcMode] != 0;
		}
	}
}
