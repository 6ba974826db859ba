/*
 * Declares P/Invoke bindings to the native atiadlxx.dll display library: its status codes, the
 * structures it fills, and cdecl entry points for setup, adapter enumeration, performance-log
 * queries and frame metrics. Two styles of call are exposed: the ADL_ functions act on state set
 * up by ADL_Main_Control_Create, and the ADL2_ functions take the context handle that
 * ADL2_Main_Control_Create returns. That handle stays valid until ADL2_Main_Control_Destroy
 * releases it. Both create calls take an AllocationCallback, which the two static delegate fields
 * bind to Marshal.AllocHGlobal.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CoreTuning;

internal static class AdlNative
{
	/// <summary>
	/// Signature of the memory callback given to the create functions: it takes a byte count and
	/// returns an unmanaged pointer, matching Marshal.AllocHGlobal(int).
	/// </summary>
	public delegate nint AllocationCallback(int size);

	public delegate nint AllocationHandler(int size);

	/// <summary>
	/// Every native call returns one of these: 0 for success, positive values for success with a
	/// condition attached, and negative values for errors.
	/// </summary>
	internal enum AdlStatus
	{
		OkWait = 4,
		OkRestart = 3,
		OkModeChange = 2,
		OkWarning = 1,
		Ok = 0,
		Error = -1,
		NotInitialized = -2,
		InvalidParameter = -3,
		InvalidParameterSize = -4,
		InvalidAdapterIndex = -5,
		InvalidControllerIndex = -6,
		InvalidDisplayIndex = -7,
		NotSupported = -8,
		NullPointer = -9,
		DisabledAdapter = -10,
		InvalidCallback = -11,
		ResourceConflict = -12,
		SetIncomplete = -20,
		NoXDisplay = -21
	}

	/// <summary>
	/// Marshalled with the default sequential layout, so field order must match the native record.
	/// Each ByValTStr field is an inline buffer of 256 characters rather than a pointer, so
	/// SizeConst is part of the layout too.
	/// </summary>
	internal struct AdapterInfo
	{
		public int Size;

		public int AdapterIndex;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Udid;

		public int BusNumber;

		public int DeviceNumber;

		public int FunctionNumber;

		public int VendorId;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string AdapterName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string DisplayName;

		public int Present;

		public int Exist;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string DriverPath;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string DriverPathExt;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string PnpString;

		public int OSDisplayIndex;
	}

	/// <summary>
	/// Filled in place through the out parameter of ADL_Graphics_Versions_Get as three fixed
	/// 256-character strings.
	/// </summary>
	internal struct GraphicsVersionInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string DriverVersion;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string CatalystVersion;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string CatalystWebLink;
	}

	internal struct MetricEntry
	{
		public int Index;

		public int Value;
	}

	/// <summary>
	/// Marshalled as a count followed by an inline array of exactly 256 entries, the same figure as
	/// PmLogMaxSensors. The query fills it through ref.
	/// </summary>
	internal struct PmLogData
	{
		public int Count;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		public MetricEntry[] Entries;
	}

	public const int Option1 = 1;

	public const int Option2 = 1;

	public const int Option3 = 2;

	public const int Option4 = 1;

	public const int Option5 = 2;

	public const int Option6 = 4;

	public const int Option7 = 8;

	public const int Option8 = 0;

	public const int Option9 = 40;

	public const int Option10 = 32;

	public const int Option11 = 40;

	public const int Option12 = 8;

	public const int Option13 = 8;

	public const int Option14 = 1024;

	public const int Option15 = 256;

	public const int Option16 = 0;

	public const int EnumerateConnectedAdapters = 1;

	public const int AmdVendorId = 4098;

	internal const int PmLogMaxSensors = 256;

	internal const string LibraryName = "atiadlxx.dll";

	/// <summary>
	/// Each delegate is kept in a static field so it stays reachable for as long as native code may
	/// call back into it.
	/// </summary>
	public static AllocationHandler HandleAllocator = Marshal.AllocHGlobal;

	public static AllocationCallback MemoryAllocator = Marshal.AllocHGlobal;

	/// <summary>
	/// The non-ADL2 calls below act on the library-wide state this call creates, and
	/// ADL_Main_Control_Destroy releases that state.
	/// </summary>
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Main_Control_Create(AllocationCallback callback, int enumConnectedAdapters);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Main_Control_Destroy();

	/// <summary>
	/// info points to an unmanaged buffer owned by the caller. inputSize gives its length in bytes
	/// and must cover every AdapterInfo record the call writes.
	/// </summary>
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Adapter_AdapterInfo_Get(nint info, int inputSize);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Adapter_NumberOfAdapters_Get(ref int numAdapters);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Adapter_ID_Get(int adapterIndex, out int adapterId);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Display_AdapterID_Get(int adapterIndex, out int adapterId);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Adapter_Active_Get(int adapterIndex, out int status);

	/// <summary>
	/// context receives the handle that every ADL2_ import below takes as its first argument.
	/// </summary>
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Main_Control_Create(AllocationCallback callback, int enumConnectedAdapters, ref nint context);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Main_Control_Destroy(nint context);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_New_QueryPMLogData_Get(nint context, int adapterIndex, ref PmLogData data);

	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL_Graphics_Versions_Get(out GraphicsVersionInfo versionInfo);

	/// <summary>
	/// Only the four frame-metrics imports limit the DLL search to System32. The other imports use
	/// the default search order.
	/// </summary>
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Adapter_FrameMetrics_Caps(nint context, int adapterIndex, ref int supported);

	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Adapter_FrameMetrics_Get(nint context, int adapterIndex, int displayIndex, ref float fps);

	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Adapter_FrameMetrics_Start(nint context, int adapterIndex, int displayIndex);

	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	[DllImport("atiadlxx.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern AdlStatus ADL2_Adapter_FrameMetrics_Stop(nint context, int adapterIndex, int displayIndex);
}
