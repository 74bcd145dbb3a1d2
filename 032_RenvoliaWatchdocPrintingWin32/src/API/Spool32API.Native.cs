/*
 * Declares the raw KERNEL32 and winspool.drv entry points that the Spool32API wrappers call,
 * grouped in a nested static class marked SuppressUnmanagedCodeSecurity. Every import sets
 * SetLastError, so after a false or null result a caller must read Marshal.GetLastWin32Error
 * before any other native call can overwrite it. The query functions take a buffer pointer with
 * its byte size and report the size they need. This lets the wrappers call once with a small or
 * null buffer, expect ERROR_INSUFFICIENT_BUFFER, then call again with a buffer aligned to the
 * reported size. Imports declared to return int give the Win32 error code directly, with zero
 * meaning success.
 */
namespace Renvolia.Watchdoc.Printing.Win32.API
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Text;
	using Renvolia.Memory;
	

	internal static partial class Spool32API
	{
		/// <summary>Native P/INVOKE</summary>
		[SuppressUnmanagedCodeSecurity]
		internal static class SafeNativeMethods
		{
			#region KERNEL32...

			[DllImport("KERNEL32", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern uint GetDiskFreeSpace([MarshalAs(UnmanagedType.LPTStr)]string rootPathName, ref int sectorsPerCluster, ref int bytesPerSector, ref int numberOfFreeClusters, ref int totalNumberOfClusters);

			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

			#endregion

			#region WINSPOOL.DRV...

			/// <summary>
			/// OpenPrinterHandle and TryOpenPortHandle use this overload to force the RAW datatype
			/// and the access rights through PRINTER_DEFAULTS.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPTStr)] string pPrinterName, ref IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

			/// <summary>
			/// Passing IntPtr.Zero here opens without defaults, as GetServerDefaultSpoolDirectory
			/// does with s_clusterName as the name.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPTStr)] string pPrinterName, ref IntPtr phPrinter, IntPtr pDefault);


			/// <summary>
			/// Each handle from OpenPrinter or AddPrinter is closed here once; the wrappers do this
			/// in finally blocks through ClosePrinterHandle.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool ClosePrinter(IntPtr hPrinter);


			/// <summary>
			/// A raw byte pointer lets callers pass stackalloc memory, or null with cbBuf 0 to
			/// learn the size in pcbNeeded; Level selects the layout, which is 2, 5 or 8 in the
			/// wrappers.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static unsafe extern bool GetPrinter(IntPtr hPrinter, int Level, byte* pPrinter, int cbBuf, out int pcbNeeded);


			/// <summary>
			/// The IntPtr buffer lets EnumPrinters pass the shared buffer from
			/// GetEnumPrintersBuffer; pcReturned is the number of entries to read from it.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool EnumPrinters(uint flags, [MarshalAs(UnmanagedType.LPTStr)] string name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

			/// <summary>
			/// The subkey names come back as a Unicode multi-string; a result of ERROR_MORE_DATA or
			/// ERROR_INSUFFICIENT_BUFFER makes EnumPrinterKey retry using pcbSubKey.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static unsafe extern int EnumPrinterKey(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pKeyName, byte* pSubKey, int cbSubKey, out int pcbSubKey);
			/// <summary>
			/// pnEnumValues is the count of PRINTER_ENUM_VALUES entries laid out at the start of
			/// pEnumValues.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static unsafe extern int EnumPrinterDataEx(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pKeyName, byte* pEnumValues, int cbEnumValues, out int pcbEnumValues, out int pnEnumValues);
			/// <summary>
			/// Type is the registry value type; the rendering setters pass 4 together with a 4-byte
			/// uint.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static unsafe extern int SetPrinterDataEx(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pKeyName, [MarshalAs(UnmanagedType.LPTStr)] string pValueName, UInt32 Type, byte* pData, Int32 cbData);
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int DeletePrinterDataEx(IntPtr hPrinter, [MarshalAs(UnmanagedType.LPTStr)] string pKeyName, [MarshalAs(UnmanagedType.LPTStr)] string pValueName);


			/// <summary>
			/// FirstJob and NoJobs select a window of the queue; an IntPtr.Zero buffer with cbBuf 0
			/// only fills pcbNeeded.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool EnumJobs(IntPtr hPrinter, int FirstJob, int NoJobs,
				int Level, IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool GetJob(IntPtr hPrinter, int JobId,
				int Level, IntPtr pJob, int cbBuf, out int pcbNeeded);

			/// <summary>
			/// The wrapper asks for level 1 and reads an ADDJOB_INFO_1 from pData.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern unsafe bool AddJob(IntPtr hPrinter, int Level, byte* pData, int cbBuf, out int pcbNeeded);

			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool ScheduleJob(IntPtr hPrinter, int dwJobId);

			/// <summary>
			/// This overload changes job settings, and the wrapper always sends JOB_CONTROL.NONE
			/// with it.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetJob(IntPtr hPrinter, int JobId,
				int Level, ref JOB_INFO_2 pJob, JOB_CONTROL Command);
			/// <summary>
			/// With level 0 and IntPtr.Zero this sends only the control command.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetJob(IntPtr hPrinter, int JobId,
				int Level, IntPtr pJob, JOB_CONTROL Command);

			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetPrinter(IntPtr hPrinter, int Level, ref PRINTER_INFO_2 pPrinter, uint Command);
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetPrinter(IntPtr hPrinter, Int32 level, ref PRINTER_INFO_5 pPrinter, uint command);
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetPrinter(IntPtr hPrinter, Int32 level, ref PRINTER_INFO_8 pPrinter, uint command);
			/// <summary>
			/// The uint occupies the structure pointer's slot, so a value of 0 means no structure;
			/// it is used with level 0 for PAUSE and PURGE commands.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetPrinter(IntPtr hPrinter, Int32 level, uint value, PRINTER_CONTROL command);


			/// <summary>
			/// This returns IntPtr.Zero on failure; a null pName targets the local spooler.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern IntPtr AddPrinter(String pName, Int32 level, ref PRINTER_INFO_2 pPrinter);


			/// <summary>
			/// CharSet.Auto resolves to the Unicode entry point on Windows NT; pEnvironment is null
			/// in the wrappers.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern unsafe bool GetPrinterDriver(IntPtr hPrinter, string pEnvironment, int level, void* pDriverInfo, int cbBuf, out int pcbNeeded);

			/// <summary>
			/// This takes the NATIVE form that DRIVER_INFO_8.MarshalManagedToNative fills; the
			/// caller runs CleanUpManagedData afterwards.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern bool AddPrinterDriver(string pName, int level, ref DRIVER_INFO_8.NATIVE pDriverInfo);

			[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern bool DeletePrinterDriver(string pName, string pEnvironment, string pDriverName);

			[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
			public static unsafe extern bool EnumPrinterDrivers(string pName, string pEnvironment, int level, byte* pDriverInfo, int cbBuf, out int pcbNeeded, out int pcReturned);

			[DllImport("winspool.drv", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool DeletePrinter(IntPtr hPrinter);


			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public unsafe static extern IntPtr FindFirstPrinterChangeNotification(IntPtr hPrinter, PRINTER_CHANGE fdwFilter, int fdwOptions, PRINTER_NOTIFY_OPTIONS* pPrinterNotifyOptions);
			/// <summary>
			/// The spooler allocates the block returned in ppPrinterNotifyInfo, and it must be
			/// handed back through FreePrinterNotifyInfo.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public unsafe static extern bool FindNextPrinterChangeNotification(IntPtr hChange, out PRINTER_CHANGE pdwChange, PRINTER_NOTIFY_OPTIONS* pPrinterNotifyOptions, out IntPtr ppPrinterNotifyInfo);
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool FreePrinterNotifyInfo(IntPtr pPrinterNotifyInfo);
			/// <summary>
			/// This closes the handle returned by FindFirstPrinterChangeNotification.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool FindClosePrinterChangeNotification(IntPtr hHandle);


			/// <summary>
			/// hXcv is a handle opened on ",XcvPort name"; pdwStatus carries the port monitor's own
			/// error, which QueryXcvData checks before GetLastWin32Error.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern unsafe bool XcvData(IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)] String pszDataName, byte* pInputData, int cbInputData, byte* pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);


			/// <summary>
			/// With a null pOutput the result is the capability value itself, and
			/// GetDeviceHasCapability treats 1 as present.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern uint DeviceCapabilities(string pDevice, string pPort, ushort fwCapability, System.Text.StringBuilder pOutput, IntPtr pDevMode);

			/// <summary>
			/// This returns the error code directly; the rendering getters pass a 4-byte uint as
			/// the whole buffer.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern unsafe int GetPrinterData(IntPtr hPrinter, string pValueName, out uint pType, byte* pData, int nSize, out int pcbNeeded);


			/// <summary>
			/// PORT_INFO_3 carries only a status text and severity, which SetPortStatusMessage
			/// builds with PORT_STATUS.NONE.
			/// </summary>
			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool SetPort(string pName, string pPortName, uint dwLevel, ref PORT_INFO_3 pPortInfo);

			#endregion

		}
	}
}
