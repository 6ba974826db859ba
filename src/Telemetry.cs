using System;
using System.Collections.Generic;
using System.Threading;

namespace CoreTuning
{
	/// <summary>
	/// GPU telemetry through the AMD display library (AdlNative). The registered adapters are polled
	/// every 500 ms with ADL2_New_QueryPMLogData_Get; the readings are indexed by ADL_PMLOG sensor id
	/// (1 = GFX clock MHz, 8 = edge temperature, 19 = GFX activity %, 23 = ASIC power W).
	/// Gpus holds, per GPU channel (the index into MainForm.ChannelAssignments), the limits and the
	/// curve values of the PowerPlay table the driver runs with.
	/// </summary>
	internal static class Telemetry
	{
		/// <summary>The readings of one adapter; the array is replaced as a whole at each poll.</summary>
		internal sealed class GpuReadings
		{
			public int[] Sensors = new int[AdlNative.PmLogMaxSensors];
		}

		/// <summary>Limits and curve values of one GPU channel, taken from its PowerPlay table.</summary>
		internal sealed class GpuInfo
		{
			public int MinCoreClock;

			public int MaxCoreClock;

			public int MinMemClock;

			public int MaxMemClock;

			/// <summary>Highest power offset, %.</summary>
			public int MaxPowerLimit;

			public int MaxFanSpeed;

			public int MaxVoltage;

			public int MinVoltage;

			/// <summary>The frequency at the top of the voltage/frequency curve with the curve offset applied (capped by MaxCoreClock), MHz.</summary>
			public int CurveMaxFrequency;

			/// <summary>The core VID at that frequency, mV.</summary>
			public int CoreVid;

			/// <summary>The table supports the driver's dump flag (RX 6000 tables).</summary>
			public bool SupportsDump;

		}

		private static readonly object Sync = new object();

		private static readonly List<int> Adapters = new List<int>();

		private static readonly Dictionary<int, GpuReadings> ReadingsByAdapter = new Dictionary<int, GpuReadings>();

		private static IntPtr context = IntPtr.Zero;

		private static Timer pollTimer;

		private static GpuReadings current = new GpuReadings();

		public static readonly GpuInfo[] Gpus = new GpuInfo[] { new GpuInfo(), new GpuInfo(), new GpuInfo(), new GpuInfo(), new GpuInfo(), new GpuInfo() };

		/// <summary>When set, gives the adapter of the GPU the program has selected; Current follows it.</summary>
		public static Func<int> SelectedAdapter;

		/// <summary>The readings of the selected adapter (SelectedAdapter, else the last Select).</summary>
		public static GpuReadings Current
		{
			get
			{
				Func<int> selected = SelectedAdapter;
				if (selected != null)
				{
					lock (Sync)
					{
						GpuReadings readings;
						if (ReadingsByAdapter.TryGetValue(selected(), out readings))
						{
							return readings;
						}
					}
				}
				return current;
			}
		}

		/// <summary>Stops polling, forgets the adapters and opens a new ADL context.</summary>
		public static void Reset()
		{
			lock (Sync)
			{
				if (pollTimer != null)
				{
					pollTimer.Dispose();
					pollTimer = null;
				}
				Adapters.Clear();
				ReadingsByAdapter.Clear();
				current = new GpuReadings();
				try
				{
					if (context != IntPtr.Zero)
					{
						AdlNative.ADL2_Main_Control_Destroy(context);
						context = IntPtr.Zero;
					}
					IntPtr created = IntPtr.Zero;
					if (AdlNative.ADL2_Main_Control_Create(AdlNative.MemoryAllocator, AdlNative.EnumerateConnectedAdapters, ref created) == AdlNative.AdlStatus.Ok)
					{
						context = created;
					}
				}
				catch (DllNotFoundException)
				{
					context = IntPtr.Zero;
				}
				catch (EntryPointNotFoundException)
				{
					context = IntPtr.Zero;
				}
			}
		}

		/// <summary>Adds an ADL adapter index to the polled ones; the first one registered is the selected one.</summary>
		public static void Register(int adapterIndex)
		{
			lock (Sync)
			{
				if (!Adapters.Contains(adapterIndex))
				{
					Adapters.Add(adapterIndex);
					ReadingsByAdapter[adapterIndex] = Adapters.Count == 1 ? current : new GpuReadings();
				}
			}
		}

		/// <summary>Makes Current show the readings of the given adapter.</summary>
		public static void Select(int adapterIndex)
		{
			lock (Sync)
			{
				GpuReadings readings;
				if (ReadingsByAdapter.TryGetValue(adapterIndex, out readings))
				{
					current = readings;
				}
			}
		}

		/// <summary>Reads the sensors once now, then every 500 ms.</summary>
		public static void Start()
		{
			lock (Sync)
			{
				if (pollTimer != null)
				{
					pollTimer.Dispose();
				}
				Poll(null);
				pollTimer = new Timer(Poll, null, 500, 500);
			}
		}

		private static void Poll(object unused)
		{
			int[] adapters;
			IntPtr ctx;
			lock (Sync)
			{
				adapters = Adapters.ToArray();
				ctx = context;
			}
			if (ctx == IntPtr.Zero)
			{
				return;
			}
			foreach (int adapter in adapters)
			{
				int[] values = new int[AdlNative.PmLogMaxSensors];
				AdlNative.PmLogData data = default(AdlNative.PmLogData);
				data.Entries = new AdlNative.MetricEntry[AdlNative.PmLogMaxSensors];
				try
				{
					// While the driver is stopped or restarting the call fails and the readings
					// are all 0 (no data).
					if (AdlNative.ADL2_New_QueryPMLogData_Get(ctx, adapter, ref data) == AdlNative.AdlStatus.Ok && data.Entries != null)
					{
						for (int id = 0; id < values.Length && id < data.Entries.Length; id++)
						{
							// By position the entry is {supported, value}; the field names of
							// MetricEntry are the other way round (Index = supported).
							if (data.Entries[id].Index != 0)
							{
								values[id] = data.Entries[id].Value;
							}
						}
					}
				}
				catch (DllNotFoundException)
				{
				}
				lock (Sync)
				{
					GpuReadings readings;
					if (ReadingsByAdapter.TryGetValue(adapter, out readings))
					{
						readings.Sensors = values;
					}
				}
			}
		}
	}
}
