namespace Renvolia.Watchdoc.Printing.Win32.API
{
	using System;
	using System.Runtime.InteropServices;
	using System.ComponentModel;
	using System.Text;
	using System.Security;
	using System.Security.Permissions;
	using System.Collections.Generic;
	using System.Net;
	using Renvolia.Diagnostics;
	using Renvolia.Win32;
	using Renvolia.Watchdoc.HAL;
	using System.Runtime.ExceptionServices;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using System.Runtime.InteropServices.ComTypes;
	using Renvolia.Tools;
	using Renvolia.Memory;
	using Renvolia.Configuration;
	using Renvolia.Networking;
	using Renvolia.Text;
	using Microsoft.Win32;
	using Renvolia.Threading;
	using System.Collections.Concurrent;

	/// <summary>Windows Spool32 API Wrapper</summary>
	/// <remarks>This API is still limited, and you may have to P/INVOKE other WinAPI to achieve what you need</remarks>
	internal static partial class Spool32API
	{
		/// <summary>The spooler seems to store values by 4K buffers, so we may as well align all our buffers with this as well</summary>
		public const int BufferRoundingSize = 4096;

		private static readonly SiouxSink Sioux = new SiouxSink("WINSPL", "Spool32API");
		/// <summary>
		/// Shared zero-length result of EnumJobs for an empty queue. A null from EnumJobs means the
		/// spooler call failed instead.
		/// </summary>
		private static readonly JOB_DESC_2[] s_noJobs = new JOB_DESC_2[0];

		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_INVALID_PARAMETER = 87;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		public const int ERROR_MORE_DATA = 234;

		internal const ushort   PRINTER_NOTIFY_TYPE = 0x0000;
		internal const ushort   JOB_NOTIFY_TYPE     = 0x0001;

		// PRINTER_NOTIFY_INFO::Flags
		internal const uint     PRINTER_NOTIFY_INFO_DISCARDED         = 0x00000001;

		internal const uint     PRINTER_NOTIFY_OPTIONS_REFRESH        = 0x00000001;

		public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
		public const int STANDARD_RIGHTS_ALL = 0x001F0000;
		public const int READ_CONTROL = 0x00020000;

		public const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
		public const int PRINTER_ACCESS_USE = 0x00000008;
		/// <summary>
		/// 0x000F0000 | 0x4 | 0x8 = 0x000F000C. Callers in this file spell out the same combination
		/// instead of using this constant.
		/// </summary>
		public const int PRINTER_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE;

		/// <summary>Printer Cluster Name</summary>
		private static string s_clusterName = null;

		/// <summary>
		/// Order matters: FindPortRegistryKey returns the first monitor whose Ports subkey holds
		/// the port, so a port listed under two monitors resolves to the earlier one.
		/// </summary>
		private static readonly string[] PortMonitorRegistryKeys = new string[]
			{
				"Standard TCP/IP Port",
				"LPR",
				"LPR Port",
				"HP Standard TCP/IP Port",
				"HP JetDirect Port"
			};

		#region Public Helpers...

		public static bool StatusIsError(this JOB_STATUS status) { return (status & JOB_STATUS.ERROR) != 0; }
		public static bool StatusIsSpooling(this JOB_STATUS status) { return (status & JOB_STATUS.SPOOLING) != 0; }
		public static bool StatusIsDeleted(this JOB_STATUS status) { return (status & JOB_STATUS.DELETED) != 0; }
		public static bool StatusIsPrinted(this JOB_STATUS status) { return (status & JOB_STATUS.PRINTED) != 0; }
		public static bool StatusIsSent(this JOB_STATUS status) { return (status & JOB_STATUS.COMPLETE) != 0; }
		public static bool StatusIsRestarted(this JOB_STATUS status) { return (status & JOB_STATUS.RESTART) != 0; }
		/// <summary>
		/// True for both pending and finished deletion.
		/// </summary>
		public static bool StatusIsDeleting(this JOB_STATUS status) { return (status & (JOB_STATUS.DELETING | JOB_STATUS.DELETED)) != 0; }
		/// <summary>
		/// Also true once a job is printed or complete, so it cannot tell in-progress from
		/// finished.
		/// </summary>
		public static bool StatusIsPrinting(this JOB_STATUS status) { return (status & (JOB_STATUS.PRINTING | JOB_STATUS.PRINTED | JOB_STATUS.COMPLETE)) != 0; }
		public static bool StatusIsProblem(this JOB_STATUS status) { return (status & (JOB_STATUS.ERROR | JOB_STATUS.OFFLINE | JOB_STATUS.PAPEROUT | JOB_STATUS.BLOCKED | JOB_STATUS.USER_INTERVENTION)) != 0; }

		// Printer Status...
		public static bool PrinterIsUnreachable(PRINTER_STATUS status) { return (status & PRINTER_STATUS.OFFLINE) != 0; }
		/// <summary>
		/// PAPERJAM and PAPER_PROBLEM appear both here and in PrinterIsPause, and OFFLINE also
		/// drives PrinterIsUnreachable. These states overlap, so a caller that picks a single state
		/// must choose an order.
		/// </summary>
		public static bool PrinterIsError(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.ERROR) != 0) || ((status & PRINTER_STATUS.NO_TONER) != 0) || ((status & PRINTER_STATUS.PAPERJAM) != 0) || ((status & PRINTER_STATUS.PAPER_PROBLEM) != 0) || ((status & PRINTER_STATUS.OFFLINE) != 0); }
		/// <summary>
		/// Uses NOTAVAILABLE and DOOR_OPEN, not the OFFLINE bit.
		/// </summary>
		public static bool PrinterIsOffline(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.NOTAVAILABLE) != 0) || ((status & PRINTER_STATUS.DOOR_OPEN) != 0); }
		public static bool PrinterIsPause(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.PAUSED) != 0) || ((status & PRINTER_STATUS.MANUAL_FEED) != 0) || ((status & PRINTER_STATUS.PAPERJAM) != 0) || ((status & PRINTER_STATUS.PAPER_PROBLEM) != 0) || ((status & PRINTER_STATUS.USER_INTERVENTION) != 0) || ((status & PRINTER_STATUS.NOTAVAILABLE) != 0) || ((status & PRINTER_STATUS.DOOR_OPEN) != 0); }
		public static bool PrinterIsWarmingUp(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.INITIALIZING) != 0) || ((status & PRINTER_STATUS.WARMINGUP) != 0); }
		public static bool PrinterIsPowerSave(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.POWER_SAVE) != 0); }
		public static bool PrinterIsProcessing(PRINTER_STATUS status) { return ((status & PRINTER_STATUS.BUSY) != 0) || ((status & PRINTER_STATUS.PROCESSING) != 0) || ((status & PRINTER_STATUS.PRINTING) != 0); }

		#endregion

		#region Printer Cluster Name support...

		/// <summary>The printer cluster name, if the API should address another server instead of the local server.</summary>
		/// <remarks>By default null is the local spooler service. Setting this property to another string will target the spooler service on the specified cluster name, computer name, or ip address</remarks>
		public static string ClusterName
		{
			get { return s_clusterName; }
			// Process-wide and read by every call here without locking. Changing it mid-operation
			// can send one step to the old target and the next step to the new one.
			set { s_clusterName = value; }
		}

		#endregion

		#region Printer API Wrappers...

		/// <summary>Gets the PRINTER_INFO_2 for a printer</summary>
		/// <param name="hPrinter">the printer handle</param>
		/// <returns>A new PRINTER_DESC_2 containing the PRINTER_INFO_2 and the DevMode struct</returns>
		public static unsafe PRINTER_DESC_2 GetPrinter(IntPtr hPrinter)
		{
			// The first attempt uses a 32 KB stack buffer, so the common case allocates nothing on
			// the heap. Only when the spooler answers ERROR_INSUFFICIENT_BUFFER is a heap buffer
			// of needed bytes, aligned on BufferRoundingSize, allocated and the call repeated.
			int size = 32768;
			byte* buffer = stackalloc byte[size];
			byte* ptr = buffer;
			IntPtr tmp = IntPtr.Zero;
			try
			{
				int needed;
				if (!SafeNativeMethods.GetPrinter(hPrinter, 2, ptr, size, out needed))
				{
					int err = Marshal.GetLastWin32Error();
					if (err != ERROR_INSUFFICIENT_BUFFER)
						throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_2).1 failure: " + KTL32.GetErrorMessage(err));

					// on alloue le bon buffer...
					size = BitHelpers.Align(needed, BufferRoundingSize);
					tmp = Marshal.AllocHGlobal(size);
					ptr = (byte*)tmp.ToPointer();

					// on relit une deuxieme fois ...
					if (!SafeNativeMethods.GetPrinter(hPrinter, 2, ptr, size, out needed))
					{
						err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_2).2 failed: " + KTL32.GetErrorMessage(err));
					}
				}

				// Parsing happens inside the try, before the finally frees tmp. The returned
				// PRINTER_DESC_2 must not keep pointers into ptr, because the stack buffer dies
				// with this frame and the heap buffer is released.
				return PRINTER_DESC_2.ReadFromPtr(new IntPtr(ptr));
			}
			finally
			{
				if (tmp != IntPtr.Zero)
					Marshal.FreeHGlobal(tmp);
			}
		}

		/// <summary>Gets the PRINTER_INFO_5 for a printer...</summary>
		public static unsafe void GetPrinter(IntPtr hPrinter, out PRINTER_INFO_5 pi5)
		{
			pi5 = new PRINTER_INFO_5();

			int needed, size;
			// Size probe with a null buffer and zero length. Any error other than
			// ERROR_INSUFFICIENT_BUFFER throws.
			if (!SafeNativeMethods.GetPrinter(hPrinter, 5, cbBuf: 0, pPrinter: null, pcbNeeded: out needed))
			{
				int err = Marshal.GetLastWin32Error();
				if (err != ERROR_INSUFFICIENT_BUFFER)
					throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_5).1 failure: " + KTL32.GetErrorMessage(err));
			}

			// on alloue le bon buffer...
			size = BitHelpers.Align(needed, BufferRoundingSize);
			// The stack buffer is sized from the spooler's reply, so there is no heap buffer to
			// free.
			byte* buffer = stackalloc byte[size];

			// on relit une deuxieme fois ...
			if (!SafeNativeMethods.GetPrinter(hPrinter, 5, buffer, needed, out needed))
			{
				int err = Marshal.GetLastWin32Error();
				throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_5).2 failed: " + KTL32.GetErrorMessage(err));
			}

			PRINTER_INFO_5.ReadFromNative(buffer, out pi5);
		}

		/// <summary>Gets the PRINTER_INFO_8 for a printer...</summary>
		public static unsafe void GetPrinter(IntPtr hPrinter, out PRINTER_INFO_8 pi8)
		{
			int needed, size;
			if (!SafeNativeMethods.GetPrinter(hPrinter, 8, cbBuf: 0, pPrinter: null, pcbNeeded: out needed))
			{
				int err = Marshal.GetLastWin32Error();
				if (err != ERROR_INSUFFICIENT_BUFFER)
					throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_8).1 failure: " + KTL32.GetErrorMessage(err));
			}

			// on alloue le bon buffer...
			size = BitHelpers.Align(needed, BufferRoundingSize);
			byte* buffer = stackalloc byte[size];

			// on relit une deuxieme fois ...
			if (!SafeNativeMethods.GetPrinter(hPrinter, 8, buffer, needed, out needed))
			{
				int err = Marshal.GetLastWin32Error();
				throw new Win32Exception(err, "GetPrinter(PRINTER_INFO_8).2 failed: " + KTL32.GetErrorMessage(err));
			}

			PRINTER_INFO_8.ReadFromNative(buffer, out pi8);
		}

		/// <summary>Gets the DRIVER_INFO_6 for a printer...</summary>
		public static unsafe void GetDriver(IntPtr hPrinter, out DRIVER_INFO_6 di6)
		{
			// The first attempt uses a 16 KB stack buffer; a heap buffer is used only when that is
			// too small.
			int size = 16384;
			byte* buffer = stackalloc byte[size];
			byte* ptr = buffer;
			IntPtr tmp = IntPtr.Zero;
			try
			{
				int needed;
				if (!SafeNativeMethods.GetPrinterDriver(hPrinter, null, 6, ptr, size, out needed))
				{
					int err = Marshal.GetLastWin32Error();
					if (err != ERROR_INSUFFICIENT_BUFFER)
						throw new Win32Exception(err, "GetDriver(DRIVER_INFO_6).1 failure: " + KTL32.GetErrorMessage(err));

					// on alloue le bon buffer...
					size = BitHelpers.Align(needed, BufferRoundingSize);
					tmp = Marshal.AllocHGlobal(size);
					ptr = (byte*)tmp.ToPointer();

					// on relit une deuxieme fois ...
					if (!SafeNativeMethods.GetPrinterDriver(hPrinter, null, 6, ptr, size, out needed))
					{
						err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "GetDriver(DRIVER_INFO_6).2 failure: " + KTL32.GetErrorMessage(err));
					}
				}

				DRIVER_INFO_6.ReadFromNative(new IntPtr(ptr), 0, out di6);
			}
			finally
			{
				if (tmp != IntPtr.Zero)
					Marshal.FreeHGlobal(tmp);
			}
		}

		/// <summary>Gets the DRIVER_INFO_8 for a printer</summary>
		public static void GetDriver(string printerName, out DRIVER_INFO_8 di8)
		{
			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				// Full administer and use rights are requested even though this only reads, so the
				// caller needs administer rights. The handle is closed in the finally on every
				// path.
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero, STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				GetDriver(hPrinter, out di8);
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
					ClosePrinterHandle(hPrinter);
			}
		}

		/// <summary>Gets the DRIVER_INFO_8 for a printer...</summary>
		/// <param name="hPrinter">the printer handle</param>
		/// <param name="di8">receives a DRIVER_INFO_8 containing the PRINTER_DRIVER_INFO_8</param>
		public static unsafe void GetDriver(IntPtr hPrinter, out DRIVER_INFO_8 di8)
		{
			int size = 16384;
			byte* buffer = stackalloc byte[size];
			byte* ptr = buffer;
			IntPtr tmp = IntPtr.Zero;
			try
			{
				int needed;
				if (!SafeNativeMethods.GetPrinterDriver(hPrinter, null, 8, ptr, size, out needed))
				{
					int err = Marshal.GetLastWin32Error();
					if (err != ERROR_INSUFFICIENT_BUFFER)
						throw new Win32Exception(err, "GetDriver(DRIVER_INFO_8).1 failure: " + KTL32.GetErrorMessage(err));

					// on alloue le bon buffer...
					size = BitHelpers.Align(needed, BufferRoundingSize);
					tmp = Marshal.AllocHGlobal(size);
					ptr = (byte*)tmp.ToPointer();

					// on relit une deuxieme fois ...
					if (!SafeNativeMethods.GetPrinterDriver(hPrinter, null, 8, ptr, size, out needed))
					{
						err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "GetDriver(DRIVER_INFO_8).2 failure: " + KTL32.GetErrorMessage(err));
					}
				}

				DRIVER_INFO_8.ReadFromNative(ptr, out di8);
			}
			finally
			{
				// le buffer d'entrée peut être libéré
				if (tmp != IntPtr.Zero)
					Marshal.FreeHGlobal(tmp);
			}
		}

		/// <summary>AddPrinterDriver - DRIVER_INFO_8(name)</summary>
		public static void AddPrinterDriver(ref DRIVER_INFO_8 di8)
		{
			try
			{
				DRIVER_INFO_8.NATIVE native;
				di8.MarshalManagedToNative(out native);
				// A null s_clusterName targets the local spooler. CleanUpManagedData runs on every
				// path, including when marshalling or the call throws.
				if (!SafeNativeMethods.AddPrinterDriver(s_clusterName, 8, ref native))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, "AddPrinterDriver(DRIVER_INFO_8) failure: " + KTL32.GetErrorMessage(err));
				}
			}
			finally
			{
				di8.CleanUpManagedData();
			}
		}

		/// <summary>DeletePrinterDriver - DRIVER_INFO_8(name)</summary>
		public static void DeletePrinterDriver(string driverName, string environment = "Windows x64")
		{
			// The default environment is "Windows x64". Drivers for other architectures need their
			// environment string passed explicitly.
			if (!SafeNativeMethods.DeletePrinterDriver(s_clusterName, driverName, environment))
			{
				int err = Marshal.GetLastWin32Error();
				throw new Win32Exception(err, "DeletePrinterDriver('" + driverName + "') failure: " + KTL32.GetErrorMessage(err));
			}
		}

		/// <summary>Gets the DRIVER_INFO_8 for a specific driver</summary>
		/// <param name="driverName">Name of the driver to find</param>
		/// <param name="environment">Name of the environment</param>
		/// <param name="di8">DRIVER_INFO_8 that will be filled if the driver is found</param>
		/// <returns>true if driver exists, false otherwise</returns>
		public static unsafe bool TryGetDriverByName(string driverName, string environment, out DRIVER_INFO_8 di8)
		{
			di8 = default(DRIVER_INFO_8);
			int needed, driverCount;

			const int ERROR_INSUFFICENT_BUFFER = 122;

			// The boolean result of the probe is ignored, and the last error decides. 0 or 122
			// continue, while any other error returns false without throwing, unlike
			// EnumPrinterDrivers6/8.
			SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 8, null, 0, out needed, out driverCount);
			int err = Marshal.GetLastWin32Error();
			if (err == 0 || err == ERROR_INSUFFICENT_BUFFER)
			{ // one of the expected error is that the buffer we gave was too small (and the parameter needed contains the size we need)
				// needed = 0 means no drivers exist for this environment.
				if (needed == 0) return false;

				// on alloue le bon buffer...
				IntPtr buffer = IntPtr.Zero;

				try
				{
					buffer = Marshal.AllocHGlobal(BitHelpers.Align(needed, BufferRoundingSize));
					if (!SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 8, (byte*)buffer.ToPointer(), needed, out needed, out driverCount))
					{
						err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "EnumPrinterDrivers('" + environment + "', DRIVER_INFO_8).2 failure: " + KTL32.GetErrorMessage(err));
					}
					for (int i = 0; i < driverCount; i++)
					{
						DRIVER_INFO_8 info;
						DRIVER_INFO_8.ReadFromNative(buffer, i, out info);
						// The name match is exact and case-sensitive. The first match is returned.
						if (info.Name == driverName)
						{
							di8 = info;
							return true;
						}
					}
					return false;
				}
				finally
				{
					if (buffer != IntPtr.Zero)
					{ // le buffer peut être libéré
						Marshal.FreeHGlobal(buffer);
					}
				}
			}
			return false;
		}

		/// <summary>Retrieve the list of DRIVER_INFO_6 for a specific environment/architecture, or all the environments supported by this machine</summary>
		/// <returns>Array of DRIVER_INFO_6</returns>
		public static unsafe DRIVER_INFO_6[] EnumPrinterDrivers6(string environment = "all")
		{
			int needed;
			int driverCount;

			// The environment "all" asks for every installed architecture.
			SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 6, null, 0, out needed, out driverCount);

			int lastErr = Marshal.GetLastWin32Error();
			// Unlike TryGetDriverByName, an unexpected probe error throws here.
			if (lastErr != 0 && lastErr != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(lastErr, "EnumPrinterDrivers('" + environment + "', DRIVER_INFO_6).1 failure: " + KTL32.GetErrorMessage(lastErr));

			// An empty array, never null.
			if (needed == 0) return Array.Empty<DRIVER_INFO_6>();

			// on alloue le bon buffer...
			IntPtr buffer = IntPtr.Zero;

			try
			{
				buffer = Marshal.AllocHGlobal(BitHelpers.Align(needed, BufferRoundingSize));

				if (!SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 6, (byte*)buffer.ToPointer(), needed, out needed, out driverCount))
				{
					lastErr = Marshal.GetLastWin32Error();
					throw new Win32Exception(lastErr, "EnumPrinterDrivers('" + environment + "', DRIVER_INFO_6).2 failure: " + KTL32.GetErrorMessage(lastErr));
				}

				var l = new DRIVER_INFO_6[driverCount];
				for (int i = 0; i < l.Length; i++)
				{
					// The i-th structure is read from the buffer before the finally frees it.
					DRIVER_INFO_6.ReadFromNative(buffer, i, out l[i]);
				}
				return l;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{ // le buffer peut être libéré
					Marshal.FreeHGlobal(buffer);
				}
			}
		}

		/// <summary>Retrieve the list of DRIVER_INFO_8 for a specific environment/architecture, or all the environments supported by this machine</summary>
		/// <returns>Array of DRIVER_INFO_8</returns>
		public static unsafe DRIVER_INFO_8[] EnumPrinterDrivers8(string environment = "all")
		{
			int needed;
			int driverCount;

			SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 8, null, 0, out needed, out driverCount);

			int lastErr = Marshal.GetLastWin32Error();
			if (lastErr != 0 && lastErr != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(lastErr, "EnumPrinterDrivers('" + environment + "', DRIVER_INFO_8).1 failure: " + KTL32.GetErrorMessage(lastErr));

			if (needed == 0) return Array.Empty<DRIVER_INFO_8>();

			// on alloue le bon buffer...
			IntPtr buffer = IntPtr.Zero;

			try
			{
				buffer = Marshal.AllocHGlobal(BitHelpers.Align(needed, BufferRoundingSize));

				if (!SafeNativeMethods.EnumPrinterDrivers(s_clusterName, environment, 8, (byte*)buffer.ToPointer(), needed, out needed, out driverCount))
				{
					lastErr = Marshal.GetLastWin32Error();
					throw new Win32Exception(lastErr, "EnumPrinterDrivers('" + environment + "', DRIVER_INFO_8).2 failure: " + KTL32.GetErrorMessage(lastErr));
				}

				var l = new DRIVER_INFO_8[driverCount];
				for (int i = 0; i < l.Length; i++)
				{
					DRIVER_INFO_8.ReadFromNative(buffer, i, out l[i]);
				}
				return l;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{ // le buffer peut être libéré
					Marshal.FreeHGlobal(buffer);
				}
			}
		}

		/// <summary>Decodes a pointer to a MULTI-SZ into a an array of strings</summary>
		internal static unsafe string[] DecodeMultiSz(IntPtr pNativeData)
		{
			// A null pointer gives null, while a pointer to an immediate empty string gives an
			// empty array. Callers must handle both.
			if (pNativeData == IntPtr.Zero)
			{
				return null;
			}
			List<string> strings = null;
			char* pTemp = (char*)pNativeData.ToPointer();
			char* pData = pTemp;
			while (true)
			{
				// Walks UTF-16 characters. For example, "ab\0c\0\0" yields {"ab","c"}: each \0
				// closes a string, and a \0 right after the previous terminator (length 1) ends
				// the list.
				if (*(pData++) == '\0')
				{
					if ((int)(pData - pTemp) == 1)
					{
						break;
					}
					// we've built a string, add it to the array.
					string str = new string(pTemp, 0, checked((int)(pData - pTemp - 1L)));
					if (strings == null)
						strings = new List<string>();
					strings.Add(str);
					pTemp = pData;
				}
			}
			return strings?.ToArray() ?? Array.Empty<string>();
		}

		/// <summary>Converts a FILETIME structure into a DATETIME object</summary>
		internal static DateTime DecodeFileTime(ref System.Runtime.InteropServices.ComTypes.FILETIME ft)
		{
			long specific;
			// Casting through uint keeps a low part with its high bit set from being sign-extended
			// over the high part. For example, a low part of -1 gives 0x00000000FFFFFFFF, not all
			// ones.
			specific = (uint)ft.dwHighDateTime;
			specific = (specific << 32) | ((uint)ft.dwLowDateTime);

			// A zero FILETIME means "unset" and maps to DateTime.MinValue. FromFileTime returns
			// local time.
			if (specific != 0L)
			{
				return DateTime.FromFileTime(specific);
			}
			return DateTime.MinValue;
		}

		/// <summary>Converts a Driver or File version number to a .NET version object.</summary>
		/// <remarks>When the low 32 bits are zero and the high 32 bits are at least 0x10000000, the upper word holds (major * 1000 + minor) and the lower word holds (build * 100 + revision).</remarks>
		internal static Version DecodeVersion(UInt64 version)
		{
			// Zero means no version, and null is returned.
			if (version == 0) return null;

			UInt64 MAJOR = version >> 32;
			UInt64 MOD16 = version & 0xFFFFFFFF;
			// Example of the packed form: 0x139404D2_00000000 has MAJOR 0x139404D2 and a zero low
			// part, so AA = 5012 and BB = 1234, giving 5.12.12.34.
			if ((MOD16 == 0) && (MAJOR >= 0x10000000))
			{
				int AA = (int)(MAJOR >> 16);
				int BB = (int)(MAJOR & 0xFFFF);

				int year = (AA / 1000);
				int month = (AA % 1000);
				int rev = BB / 100;
				int sub_rev = BB % 100;

				return new Version(year, month, rev, sub_rev);
			}
			else
			{
				// Otherwise the value is four 16-bit words. For example, 0x0006_0003_2580_0001
				// gives 6.3.9600.1.
				int MSN = (int)(MAJOR >> 16);
				int MN = (int)(MAJOR & 0xFFFF);
				int LSB = (int)(MOD16 >> 16);
				int LN = (int)(MOD16 & 0xFFFF);

				return new Version(MSN, MN, LSB, LN);
			}
		}

		#endregion

		#region SetPrinter/GetJob/SetJob/EnumJobs/AddJob/ScheduleJob...

		/// <summary>SetPrinter - PRINTER_INFO_2(hprinter)</summary>
		[HandleProcessCorruptedStateExceptions]
		public static bool SetPrinter(IntPtr hPrinter, ref PRINTER_INFO_2 PI2)
		{
			try
			{
				// HandleProcessCorruptedStateExceptions on the method lets this catch receive an
				// AccessViolationException raised inside the driver. .NET Framework 4 and later
				// otherwise never deliver it to catch blocks. The exception is logged as Fatal and
				// rethrown as InvalidOperationException.
				return SafeNativeMethods.SetPrinter(hPrinter, 2, ref PI2, 0);
			}
			catch (AccessViolationException e)
			{
				string msg = string.Format("A call to the Windows Spooler triggered an Access Violation Exception! This is a BAD thing, and may be caused by a faulty driver. Attempted to change the settings for printer {0} (Driver: {1}) with handle 0x{2:X}.", PI2.pPrinterName, PI2.pDriverName, hPrinter.ToInt64());
				Sioux.Fatal(msg, e);
				throw new InvalidOperationException(msg, e);
			}
		}

		/// <summary>SetPrinter - PRINTER_INFO_2(hprinter)</summary>
		[HandleProcessCorruptedStateExceptions]
		public static bool SetPrinter(IntPtr hPrinter, uint value, PRINTER_CONTROL command)
		{
			try
			{
				// Level 0 carries no info structure, only a command such as PAUSE or PURGE.
				return SafeNativeMethods.SetPrinter(hPrinter, 0, value, command);
			}
			catch (AccessViolationException e)
			{
				string msg = string.Format("A call to the Windows Spooler triggered an Access Violation Exception! This is a BAD thing, and may be caused by a faulty driver. The command was {0}({1}) on handle 0x{2:X}.", command, value, hPrinter.ToInt64());
				Sioux.Fatal(msg, e);
				throw new InvalidOperationException(msg, e);
			}
		}

		/// <summary>SetPrinter - PRINTER_INFO_5(hprinter)</summary>
		[HandleProcessCorruptedStateExceptions]
		public static bool SetPrinter(IntPtr hPrinter, ref PRINTER_INFO_5 PI5)
		{
			try
			{
				return SafeNativeMethods.SetPrinter(hPrinter, 5, ref PI5, 0);
			}
			catch (AccessViolationException e)
			{
				string msg = string.Format("A call to the Windows Spooler triggered an Access Violation Exception! This is a BAD thing, and may be caused by a faulty driver. Attempted to change the settings for printer {0} (Port: {1}) with handle 0x{2:X}.", PI5.pPrinterName, PI5.pPortName, hPrinter.ToInt64());
				Sioux.Fatal(msg, e);
				throw new InvalidOperationException(msg, e);
			}
		}

		/// <summary>SetPrinter - PRINTER_INFO_8(hprinter)</summary>
		public static bool SetPrinter(IntPtr hPrinter, ref PRINTER_INFO_8 PI8)
		{
			try
			{
				return SafeNativeMethods.SetPrinter(hPrinter, 8, ref PI8, 0);
			}
			catch (AccessViolationException e)
			{
				string msg = string.Format("A call to the Windows Spooler triggered an Access Violation Exception! This is a BAD thing, and may be caused by a faulty driver. Attempted to change the DEVMODE on handle 0x{0:X}.", hPrinter.ToInt64());
				Sioux.Fatal(msg, e);
				throw new InvalidOperationException(msg, e);
			}
		}

		public static JOB_DESC_2 GetJob(IntPtr hPrinter, int JobId)
		{
			IntPtr p = IntPtr.Zero;
			try
			{
				// The buffer from GetJobBytes belongs to this method and is freed in the finally,
				// after JOB_DESC_2 has parsed it.
				p = GetJobBytes(hPrinter, JobId);
				// null means the job was not found.
				if (p == IntPtr.Zero) return null;

				return new JOB_DESC_2(p);
			}
			finally
			{
				if (p != IntPtr.Zero)
					Marshal.FreeHGlobal(p);
			}
		}

		/// <summary>
		/// Returns a buffer from AllocHGlobal that the caller must free with FreeHGlobal. Returns
		/// IntPtr.Zero when the spooler rejects the job id with ERROR_INVALID_PARAMETER.
		/// </summary>
		public static IntPtr GetJobBytes(IntPtr hPrinter, int jobId)
		{
			int needed, size;
			if (!SafeNativeMethods.GetJob(hPrinter, jobId, 2, IntPtr.Zero, 0, out needed))
			{
				int err = Marshal.GetLastWin32Error();
				// An unknown job id counts as "missing", not as an error.
				if (err == ERROR_INVALID_PARAMETER) return IntPtr.Zero; // job not found ?
				if (err != ERROR_INSUFFICIENT_BUFFER)
					throw new Win32Exception(err, string.Format("GetJobBytes(Job[{0}]).1 failed: {1}", jobId, KTL32.GetErrorMessage(err)));
			}

			// on alloue le bon buffer...
			size = BitHelpers.Align(needed, BufferRoundingSize);

			IntPtr buffer = IntPtr.Zero;
			try
			{
				buffer = Marshal.AllocHGlobal(size);

				// on relit une deuxieme fois ...
				if (!SafeNativeMethods.GetJob(hPrinter, jobId, 2, buffer, size, out needed))
				{
					int err = Marshal.GetLastWin32Error();
					if (err == ERROR_INVALID_PARAMETER) return IntPtr.Zero; // job not found ?
					throw new Win32Exception(err, string.Format("GetJobBytes(Job[{0}],{1}).2 failed: {2}", jobId, size, KTL32.GetErrorMessage(err)));
				}

				return buffer;
			}
			catch (Exception)
			{
				// On an exception the buffer is freed here and the exception rethrown. On success,
				// ownership passes to the caller.
				if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
				throw;
			}
		}

		/// <summary>SetJob - JOB_INFO_2(hprinter)</summary>
		public static bool SetJob(IntPtr hPrinter, int jobId, JOB_CONTROL command)
		{
			// Level 0 with a null info pointer sends only the command.
			return SafeNativeMethods.SetJob(hPrinter, jobId, 0, IntPtr.Zero, command);
		}

		/// <summary>SetJob - JOB_INFO_2(hprinter)</summary>
		public static bool SetJob(IntPtr hPrinter, int jobId, ref JOB_INFO_2 ji2)
		{
			// JOB_CONTROL.NONE applies the ji2 fields without any command.
			return SafeNativeMethods.SetJob(hPrinter, jobId, 2, ref ji2, JOB_CONTROL.NONE);
		}

		/// <summary>EnumJobs - JOB_INFO_2</summary>
		/// <param name="hPrinter">the printer handle</param>
		/// <param name="start">index of the first job</param>
		/// <param name="count">number of jobs to enumerate</param>
		public static JOB_DESC_2[] EnumJobs(IntPtr hPrinter, int start, int count)
		{
			IntPtr p = IntPtr.Zero;
			int needed, n, size;
			// This is the size probe, with a null buffer. start and count select a window of jobs
			// in queue order.
			if (!SafeNativeMethods.EnumJobs(hPrinter, start, count, 2, p, 0, out needed, out n))
			{
				int err = Marshal.GetLastWin32Error();
				switch (err)
				{
					case 0: // OK!
					case Spool32API.ERROR_INSUFFICIENT_BUFFER:
						break; // OK
					default:
						// unexpected error!
						if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
						{
							Sioux.Error("EnumJobs().1 failure: " + KTL32.GetErrorMessage(err));
						}
						// null is returned only on spooler failure. The failure is logged unless
						// the process is terminating.
						return null;
				}
			}
			if (needed <= 0) return s_noJobs; // no jobs?

			// on alloue le bon buffer...
			size = BitHelpers.Align(needed, BufferRoundingSize);

			p = Marshal.AllocHGlobal(size);
			try
			{
				//NOTE: Il peut se passer un pb de synchro si le nb de jobs a changé depuis le début (appel #1)!!! Pour palier a ça, on devrait mettre l'appel dans une boucle infinie.
				if (!SafeNativeMethods.EnumJobs(hPrinter, start, count, 2, p, size, out needed, out n))
				{
					int err = Marshal.GetLastWin32Error();
					if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
					{
						Sioux.Error("EnumJobs().2 failed: " + KTL32.GetErrorMessage(err));
					}
					return null;
				}
				// n can be zero even after success, if the jobs left between the two calls.
				if (n <= 0) return s_noJobs;

				var jobs = new JOB_DESC_2[n];
				for (int i = 0; i < jobs.Length; i++)
				{
					// Each job is parsed while p is still allocated; the finally then frees p.
					jobs[i] = JOB_DESC_2.ReadFromNative(p, i);
				}

				return jobs;
			}
			finally
			{
				Marshal.FreeHGlobal(p);
			}
		}

		/// <summary>AddJob - ADDJOB_INFO_1</summary>
		/// <param name="hPrinter">the printer handle</param>
		/// <returns>the ADDJOB_INFO_1 of the new job</returns>
		public static unsafe ADDJOB_INFO_1 AddJob(IntPtr hPrinter)
		{
			const int MAX_PATH = 1024;

			// The first attempt uses 256 stack bytes. On retry the size is aligned on 1024;
			// MAX_PATH serves here only as that alignment unit.
			int size = 256;
			byte* buffer = stackalloc byte[size];
			byte* ptr = buffer;
			IntPtr tmp = IntPtr.Zero;
			try
			{
				int needed;
				if (!SafeNativeMethods.AddJob(hPrinter, 1, ptr, size, out needed))
				{
					int err = Marshal.GetLastWin32Error();
					if (err != ERROR_INSUFFICIENT_BUFFER)
						throw new Win32Exception(err, "AddJob().1 failed: " + KTL32.GetErrorMessage(err));

					// on alloue le bon buffer...
					size = BitHelpers.Align(needed, MAX_PATH);
					tmp = Marshal.AllocHGlobal(size);
					ptr = (byte*)tmp.ToPointer();

					// on relit une deuxieme fois ...
					if (!SafeNativeMethods.AddJob(hPrinter, 1, ptr, size, out needed))
					{
						err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "AddJob().2 failed: " + KTL32.GetErrorMessage(err));
					}
				}

				// Parsed before the finally frees tmp.
				return ADDJOB_INFO_1.ReadFromBuffer(ptr);
			}
			finally
			{
				// libération du buffer
				if (tmp != IntPtr.Zero) Marshal.FreeHGlobal(tmp);
			}
		}

		/// <summary>ScheduleJob</summary>
		public static bool ScheduleJob(IntPtr hPrinter, int jobId)
		{
			return SafeNativeMethods.ScheduleJob(hPrinter, jobId);
		}


		public static bool SetPrinterAttributes(IntPtr hPrinter, uint dwSetFlags, uint dwClearFlags, string strForceDataType)
		{
			// When the forced Datatype parameter has been specified, we use the
			// PRINTER_INFO_2 structure because it allows to add or remove attributes and
			// to change the forced datatype at the same time.
			// Otherwise, we can use the PRINTER_INFO_5 structure
			// which is smaller than the PRINTER_INFO_2 structure.

			if (strForceDataType != null)
			{
				// A non-null strForceDataType takes the level 2 path. "" clears the forced
				// datatype (stored as null), and any other string sets it.
				PRINTER_DESC_2 pi2 = GetPrinter(hPrinter);

				pi2.PI2.pDatatype = !string.IsNullOrEmpty(strForceDataType) ? strForceDataType : null;
				pi2.PI2.Attributes |= dwSetFlags;
				// uint.MaxValue ^ mask is ~mask. The clear is applied after the set, so a bit
				// present in both masks ends up cleared. For example, set 0x1000 with clear 0x1000
				// gives 0 for that bit.
				pi2.PI2.Attributes &= uint.MaxValue ^ dwClearFlags;

				return SetPrinter(hPrinter, ref pi2.PI2);
			}
			else
			{
				// Get the current PRINTER_INFO_5 structure
				PRINTER_INFO_5 pi5;
				// On the level 5 path the datatype is left untouched.
				GetPrinter(hPrinter, out pi5);

				// Update the attributes and settings
				pi5.Attributes |= dwSetFlags;
				pi5.Attributes &= uint.MaxValue ^ dwClearFlags;

				// Apply the changes
				return SetPrinter(hPrinter, ref pi5);
			}
		}

		public static DevMode GetPrinterDefaultDevMode(IntPtr hPrinter)
		{
			PRINTER_INFO_8 pi8;
			GetPrinter(hPrinter, out pi8);
			// null when the printer has no default DEVMODE.
			return pi8.pDevMode == IntPtr.Zero ? null : DevMode.FromPtr(pi8.pDevMode);
		}

		/// <summary>Query the value of a specified string for the given Printer XcV Port</summary>
		public static unsafe string QueryXcvData(IntPtr hPort, string dataName)
		{
			if (hPort == IntPtr.Zero) throw new ArgumentNullException("hPort");
			Contract.NotNull(dataName, "dataName");

			int needed;

			int size = 128;
			byte[] output = new byte[size];
			int outputLength;

			int status;

			bool result;
			fixed (byte* pOutput = output)
			{
				result = SafeNativeMethods.XcvData(hPort, dataName, null, 0, pOutput, size, out needed, out status);
				if (!result || status != 0)
				{
					// XcvData reports failure in two ways: a false return with the last error set,
					// or a true return with a nonzero status. The status code wins whenever it is
					// set.
					int err = status != 0 ? status : Marshal.GetLastWin32Error();

					// ERROR_INVALID_PARAMETER means the port monitor does not know this data name.
					// The method returns null instead of throwing.
					if (err == ERROR_INVALID_PARAMETER)
					{ // XcvDataName is not supported
						return null;
					}
					if (err != ERROR_INSUFFICIENT_BUFFER)
					{
						throw new Win32Exception(err, "SendPortXcvDataCommand failure (1): " + KTL32.GetErrorMessage(err));
					}

					// required bytes = needed
					size = BitHelpers.Align(needed, 1024);
					output = new byte[size];
					fixed (byte* pOutputLarge = output)
					{
						result = SafeNativeMethods.XcvData(hPort, dataName, null, 0, pOutputLarge, size, out needed, out status);
						if (!result || status != 0)
						{
							err = status != 0 ? status : Marshal.GetLastWin32Error();
							if (err == ERROR_INVALID_PARAMETER)
							{ // XcvDataName is not supported
								return null;
							}
							throw new Win32Exception(err, "SendPortXcvDataCommand failure (2): " + KTL32.GetErrorMessage(err));
						}
					}
				}
			}

			// needed is the number of bytes written. When it is zero, the buffer is scanned at
			// even offsets for the first UTF-16 terminator. If no terminator is found, the scan
			// ends at the buffer size and the whole buffer is decoded.
			outputLength = needed;
			// Convert the binary data to a string
			if (outputLength == 0)
			{
				// Find the first double 0 byte
				for (int last = size - 1; outputLength < last; outputLength += 2)
				{
					if (output[outputLength] == 0 && output[outputLength + 1] == 0)
					{
						break;
					}
				}
			}
			else if (outputLength >= 2 && output[outputLength - 2] == 0 && output[outputLength - 1] == 0)
			{ // some drivers return the string followed by an extra \0 terminator
				outputLength -= 2;
			}

			if (outputLength > 0)
			{
				return Encoding.Unicode.GetString(output, 0, outputLength);
			}
			// An empty value comes back as null, never as "".
			return null;
		}

		public static unsafe string GetPrinterData(IntPtr hPrinter, string valueName)
		{
			// The registry type is ignored, and the data is always decoded as a UTF-16 string.
			// GetPrinterData returns its error code directly; it does not set the last error.
			if (hPrinter == IntPtr.Zero) throw new ArgumentNullException("hPrinter");
			Contract.NotNull(valueName, "valueName");

			int needed;

			int size = 256;
			byte[] output = new byte[size];
			int outputLength;

			int status;

			fixed (byte* pOutput = output)
			{
				uint type;
				status = SafeNativeMethods.GetPrinterData(hPrinter, valueName, out type, pOutput, size, out needed);
				if (status != 0)
				{
					if (status == ERROR_INVALID_PARAMETER)
					{ // value is not supported
						return null;
					}
					// Both 122 and 234 mean "retry with needed bytes".
					if (status != ERROR_INSUFFICIENT_BUFFER && status != ERROR_MORE_DATA)
					{
						throw new Win32Exception(status, "GetPrinterData failure (1): " + KTL32.GetErrorMessage(status));
					}

					// l'appel n'a pas renvoyé la longueur demandée
					size = BitHelpers.Align(needed, 1024);
					output = new byte[size];
					fixed (byte* pOutputLarge = output)
					{
						status = SafeNativeMethods.GetPrinterData(hPrinter, valueName, out type, pOutputLarge, size, out needed);
						if (status != 0)
						{
							if (status == ERROR_INVALID_PARAMETER)
							{
								return null;
							}
							throw new Win32Exception(status, "GetPrinterData failure (2): " + KTL32.GetErrorMessage(status));
						}
					}
				}
			}

			outputLength = needed;
			// Convert the binary data to a string
			if (outputLength == 0)
			{
				// Find the first double 0 byte
				for (int last = size - 1; outputLength < last; outputLength += 2)
				{
					if (output[outputLength] == 0 && output[outputLength + 1] == 0)
					{
						break;
					}
				}
			}
			else if (outputLength >= 2 && output[outputLength - 2] == 0 && output[outputLength - 1] == 0)
			{ // some drivers return the string followed by an extra \0 terminator
				outputLength -= 2;
			}

			if (outputLength > 0)
			{
				return Encoding.Unicode.GetString(output, 0, outputLength);
			}
			return null;
		}

		/// <summary>Update the status of a Printer XcvPort</summary>
		/// <param name="portName">Name of the port</param>
		/// <param name="statusMessage">Status message</param>
		/// <param name="severity">Severity of the status</param>
		/// <returns>true if the status was updated</returns>
		public static bool SetPortStatusMessage(string portName, string statusMessage, PORT_STATUS_TYPE severity)
		{
			Contract.NotNull(portName, "portName");

			// dwStatus NONE lets the text in pszStatus be shown. A failure returns false without
			// throwing, and the last error is not read.
			var info = new PORT_INFO_3
			{
				dwStatus = PORT_STATUS.NONE,
				pszStatus = statusMessage,
				dwSeverity = severity
			};

			return SafeNativeMethods.SetPort(s_clusterName, portName, 3, ref info);
		}

		#endregion

		#region Misc...

		/// <summary>Force l'utilisation de NTFS pour le stockage des fichiers spools</summary>
		/// <remarks>Cette méthode nécessite les droits Administrateur sur la machine</remarks>
		public static void DisableServerFilePooling()
		{
			try
			{
				// Opened writable. A missing key is skipped silently. Each of the two keys is
				// written independently, so a failure on the first still attempts the second.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print", true))
				{
					key?.SetValue("DisableServerFilePooling", 1);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to set SYSTEM\\CurrentControlSet\\Control\\Print\\DisableServerFilePooling !", e);
			}

			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print", true))
				{
					key?.SetValue("DisableServerFilePooling", 1);
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to set SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\DisableServerFilePooling !", e);
			}

		}

		/// <summary>Check if the use of NTFS for printer spooling has been disabled on this machine</summary>
		public static bool IsServerFilePoolingEnabled()
		{
			try
			{
				// Only the CurrentControlSet key is consulted, not the SOFTWARE key that
				// DisableServerFilePooling also writes.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print"))
				{
					if (key == null) return true;
					object value = key.GetValue("DisableServerFilePooling");
					if (value == null) return true;
					// A non-DWORD value makes this cast throw. That is caught below and reported
					// as enabled, just like a missing key or value.
					var v = (int)value;
					return v == 0;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to read SYSTEM\\CurrentControlSet\\Control\\Print\\DisableServerFilePooling !", e);
				return true;
			}
		}

		/// <summary>Check if the SpoolerPriority value is defined in the registry</summary>
		public static bool HasSpoolerPriorityKey()
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print"))
				{
					if (key == null) return false;
					object value = key.GetValue("SpoolerPriority");
					// Only the presence of the value is checked, not its content.
					return value != null;
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to read SYSTEM\\CurrentControlSet\\Control\\Print\\SpoolerPriority !", e);
				return false;
			}
		}

		/// <summary>Retourne le chemin du dossier de spool par défaut du serveur</summary>
		public static string GetServerDefaultSpoolDirectory()
		{
			try
			{
				// Query spool path from the spooler :
				IntPtr h = IntPtr.Zero;
				try
				{
					// With a null or cluster name, OpenPrinter opens a server handle rather than a
					// printer, so GetPrinterData reads the server-level DefaultSpoolDirectory. Any
					// failure here falls through to the registry.
					if (SafeNativeMethods.OpenPrinter(s_clusterName, ref h, IntPtr.Zero))
					{
						string defaultSpoolPath = GetPrinterData(h, "DefaultSpoolDirectory");
						if (!string.IsNullOrEmpty(defaultSpoolPath))
						{
							return defaultSpoolPath;
						}
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// ignore
				}
				finally
				{
					if (h != IntPtr.Zero)
					{
						SafeNativeMethods.ClosePrinter(h);
					}
				}

				// Try in HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers
				using (RegistryKey qKeyPrinters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
				{
					if (qKeyPrinters != null)
					{
						var dir = qKeyPrinters.GetValue("DefaultSpoolDirectory") as string;
						if (!string.IsNullOrEmpty(dir))
						{
							return dir;
						}
					}
				}

				// Try in HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers
				// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\DefaultSpoolDirectory exists on NT4 and Windows2000
				using (RegistryKey qKeyPrinters = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers"))
				{
					if (qKeyPrinters != null)
					{
						var dir = qKeyPrinters.GetValue("DefaultSpoolDirectory") as string;
						if (!string.IsNullOrEmpty(dir))
						{
							return dir;
						}
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
			}
			// Last resort...
			return Environment.SystemDirectory + "\\spool\\PRINTERS\\";
		}

		/// <summary>Retourne le chemin du dossier de spool rattaché au printer</summary>
		public static string GetPrinterSpoolPath(string name)
		{
			// Do not use the registry on remote computers!
			//NOTE: Currently only one single shared folder is supported by a cluster.
			string path = Config.GetString("spool/win32/spool-directory", null);
			// A configured spool directory wins over everything, remote printer names included. It
			// is always returned with a trailing backslash.
			if (!string.IsNullOrEmpty(path))
			{
				if (!path.EndsWith("\\", StringComparison.Ordinal)) path += "\\";
				return path;
			}

			// For example, "\\SRV01\Queue" gives host "\\SRV01". The host is accepted only if it
			// equals "\\" + MachineName, or, when a cluster is set, ClusterName itself.
			// ClusterName must therefore carry the leading backslashes to match.
			if (name != null && name.StartsWith("\\\\", StringComparison.Ordinal))
			{ // nom de printer sous la forme de \\hostname\LaserWriter

				// Get the host name part from the remote printer name
				int p = name.IndexOf("\\", 2, StringComparison.Ordinal);
				string host = p < 0 ? name + "\\" : name.Substring(0, p);

				if (s_clusterName == null ? !string.Equals(host, "\\\\" + Environment.MachineName, StringComparison.OrdinalIgnoreCase) : !string.Equals(host, ClusterName, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("Cannot find spool path for remote printer " + name);
				}

				// ...puis on regarde le path du spool :
				path = GetServerDefaultSpoolDirectory();
				if (!path.EndsWith("\\", StringComparison.Ordinal)) path += "\\";
				return path;
			}
			else if (ClusterName != null)
			{
				//NOTE: Since Printers cannot be added to a cluster without a shared folder,
				//		we assume that the spoolfiles are stored in that folder
				// ... then get the path of the spool files
				path = Spool32API.GetServerDefaultSpoolDirectory();
				if (!path.EndsWith("\\", StringComparison.Ordinal)) path += "\\";
				return path;
			}
			else
			{
				// This local default is overwritten first by DefaultSpoolDirectory, then by the
				// printer's own SpoolDirectory value.
				path = Environment.SystemDirectory + "\\spool\\PRINTERS\\";
				// Query the location of printer data files
				RegistryKey key = null;
				try
				{
					key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
					if (key == null)
					{
						// Locate the DefaultSpoolDirectory in the alternate location
						key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers");
						if (key == null)
						{
							// This entry is not accessible, use the system directory...
							Sioux.Warning("Failed to read the DefaultSpoolDirectory value from registry! Using " + path);
							return path;
						}
						else
						{
							string s = (string)key.GetValue("DefaultSpoolDirectory", path);
							if (!string.IsNullOrEmpty(s)) path = s;
						}
					}
					else
					{
						string s = (string)key.GetValue("DefaultSpoolDirectory", path);
						if (!string.IsNullOrEmpty(s)) path = s;
					}

					if (name != null)
					{
						// key may come from either registry location. The printer subkey is looked
						// up under whichever one opened.
						using (RegistryKey key2 = key.OpenSubKey(name))
						{
							if (key2 != null)
							{
								string s = (string)key2.GetValue("SpoolDirectory", "");
								if (!string.IsNullOrEmpty(s)) path = s;
							}
						}
					}
				}
				finally
				{
					if (key != null) key.Close();
				}

				if (string.IsNullOrEmpty(path))
				{
					if (name == null)
						throw new InvalidOperationException("Failed to read the default spool path !!");
					else
						throw new InvalidOperationException("Failed to read the spool path from printer '" + name + "' !!");
				}

				if (path[path.Length - 1] != '\\') path += "\\";
				return path;
			}
		}

		public static void GetDiskSpace(string path, out long free, out long total)
		{
			// free is the space available to the caller, after quotas; total is the size of the
			// disk. On an exception, free = 0 and total = -1 mark the answer as unknown.
			try
			{
				ulong FreeBytesAvailable, TotalNumberOfBytes, TotalNumberOfFreeBytes;
				// GetDiskFreeSpaceEx(return the free space available for the caller)
				SafeNativeMethods.GetDiskFreeSpaceEx(path, out FreeBytesAvailable, out TotalNumberOfBytes, out TotalNumberOfFreeBytes);
				free = (long)FreeBytesAvailable;
				total = (long)TotalNumberOfBytes;
			}
			catch (Exception)
			{
				// La réponse n'est pas valide !
				free = 0;
				total = -1;
			}
		}

		#endregion

		#region Ports...

		private static RegistryKey FindPortRegistryKey(string port)
		{
			// These names have no monitor key, so null is returned without touching the registry.
			if (port is "NUL" or "NULL" or "WUP1:")
			{
				return null;
			}
			const string BASE_PATH = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\";
			foreach (string monitorPath in PortMonitorRegistryKeys)
			{
				try
				{
					// Opened read-only. The caller disposes the returned key. Any exception, such
					// as access denied, moves on to the next monitor.
					RegistryKey key = Registry.LocalMachine.OpenSubKey(BASE_PATH + monitorPath + "\\Ports\\" + port, false);
					if (key != null) return key;
				}
				catch
				{
					// ignore
				}
			}
			return null;
		}

		private static bool RegKeyIsNotNullOrEmpty(object o)
		{
			// Non-string values such as DWORDs count as empty.
			if (o == null) return false;
			var txt = o as string;
			return !string.IsNullOrEmpty(txt);
		}

		public static PortInfo GetWindowsPortInfos(string port)
		{
			IntPtr hPort = IntPtr.Zero;
			try
			{
				int errorCode;
				// The XCV interface is tried first. The registry is read only when XCV gave no
				// usable address.
				if (TryOpenPortHandle(port, out hPort, out errorCode))
				{
					// acquisition des informations sur le port
					string strIp = QueryXcvData(hPort, "IPAddress");
					if (!string.IsNullOrEmpty(strIp) && strIp != "0.0.0.0")
					{
						string strCommunity = QueryXcvData(hPort, "SNMPCommunity");
						// "?" and a single NUL character are placeholder communities and are
						// treated as none.
						if (strCommunity == "?") strCommunity = null;
						else if (strCommunity == "\0") strCommunity = null;

						return new PortInfo { PrinterIP = strIp, SnmpKey = strCommunity, PortType = DevicePortType.IP };
					}
				}
				else if (errorCode != -1 && errorCode != 1801 && errorCode != 3007)
				{ // 1801: ERROR_INVALID_PRINTER_NAME
					// -1, 1801 and 3007 are not logged.
					if (Sioux.IsDebug) Sioux.Debug($"Failed to open handle for port '{port}': (0x{errorCode:X}){(errorCode == -1 ? "unknown error" : KTL32.GetErrorMessage(errorCode))}");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not get XcvData info for Port '" + port + "': " + e.Message);
			}
			finally
			{
				if (hPort != IntPtr.Zero)
				{
					// The port handle is closed before the registry fallback runs.
					ClosePrinterHandle(hPort);
				}
			}

			using (RegistryKey key = FindPortRegistryKey(port))
			{
				if (key == null) return null;

				string ip = null;
				string community = null;
				try
				{
					// Query it from the Registry, for Windows 95/98/2000.
					object value;
					// Values are checked in this order: IPAddress, Server Name,
					// HPNetworkPrinterID, HostName. The first non-empty one wins. A community is
					// read only alongside IPAddress or HostName.
					if (RegKeyIsNotNullOrEmpty(value = key.GetValue("IPAddress")))
					{
						ip = (string)value;
						if (RegKeyIsNotNullOrEmpty(value = key.GetValue("SNMP Community")))
							community = (string)value;
					}
					else if (RegKeyIsNotNullOrEmpty(value = key.GetValue("Server Name")))
					{
						ip = (string)value;
					}
					else if (RegKeyIsNotNullOrEmpty(value = key.GetValue("HPNetworkPrinterID")))
					{
						var hp = (string)value;
						if (hp != null && hp.StartsWith("TCPIP,", StringComparison.Ordinal))
						{
							hp = hp.Substring(6);
							int n = hp.IndexOf(",", StringComparison.Ordinal);
							if (n > 0) ip = hp.Substring(0, n);
						}
					}
					else if (RegKeyIsNotNullOrEmpty(value = key.GetValue("HostName")))
					{ // some port monitors store the address in HostName instead of IPAddress
						ip = (string)value;
						if (RegKeyIsNotNullOrEmpty(value = key.GetValue("SNMP Community")))
							community = (string)value;
					}

					// null when no address was found.
					if (string.IsNullOrEmpty(ip)) return null;

					//HACKHACK: special cases...
					if (string.IsNullOrEmpty(community)) community = null;
					if (community == "?") community = null;

					return new PortInfo { PrinterIP = ip, SnmpKey = community, PortType = DevicePortType.IP };
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Failed to get port '" + port + "' infos: " + ex.Message);
				}
			}
			return null;
		}

		#endregion

		#region EMF...

		/// <summary>Activation du mode non-EMF sur un printer</summary>
		public static void SetEMF(IntPtr hPrinter, bool enabled, string name, bool alt)
		{
			if (hPrinter == IntPtr.Zero)
			{
				throw new ArgumentException("hPrinter cannot be IntPtr.Zero", "hPrinter");
			}

			if (enabled)
			{ // EMF
				// Enabling EMF clears RAW_ONLY. With alt, the level 2 path also clears the forced
				// datatype through "". Without alt, the level 5 path leaves the datatype as it is.
				if (!SetPrinterAttributes(hPrinter, 0, (uint)PRINTER_ATTRIBUTE.RAW_ONLY, alt ? "" : null))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, "Failed to enable EMF mode for printer '" + name + "' : " + KTL32.GetErrorMessage(err));
				}
				Sioux.Warning("EMF enabled for " + name);
			}
			else
			{ // NO EMF
				// Disabling EMF sets RAW_ONLY. With alt, the datatype is also forced to "RAW".
				if (!SetPrinterAttributes(hPrinter, (uint)PRINTER_ATTRIBUTE.RAW_ONLY, 0, alt ? "RAW" : null))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, "Failed to disable EMF mode for printer '" + name + "' : " + KTL32.GetErrorMessage(err));
				}
				Sioux.Info("EMF disabled for printer " + name);
			}
		}

		#endregion

		#region Printer/Port Handles...

		/// <summary>Opens a printer (or port) handle with the given rights</summary>
		/// <param name="printerName">Name of the printer / port</param>
		/// <param name="devMode">DevMode to pass to the driver when opening the Printer. Use IntPtr.Zero to not specify a new DevMode.</param>
		/// <param name="desiredAccess">Access rights required across the whole session</param>
		public static IntPtr OpenPrinterHandle(string printerName, IntPtr devMode, uint desiredAccess)
		{
			Contract.NotNull(printerName, "printerName");
			IntPtr hPrinter = IntPtr.Zero;

			PRINTER_DEFAULTS pd;
			// Every handle opened through this method requests the RAW datatype.
			pd.pDatatype = "RAW"; // force RAW mode...
			pd.pDevMode = devMode; // Forced DevMode - must be changed if the device is using a driver that ignore the default DevMode setting!!
			pd.DesiredAccess = desiredAccess; // Access rights across the whole print session

			// On a cluster, unqualified names are prefixed: "\\CLUS" plus "Queue" gives
			// "\\CLUS\Queue". Names that already start with "\\" are left untouched.
			if (s_clusterName != null && !printerName.StartsWith("\\\\", StringComparison.Ordinal))
			{
				printerName = ClusterName + "\\" + printerName;
			}

			if (!SafeNativeMethods.OpenPrinter(printerName, ref hPrinter, ref pd))
			{
				int err = Marshal.GetLastWin32Error();
				throw new Win32Exception(err, $"OpenPrinter({printerName},{devMode},0x{desiredAccess:X}) error {KTL32.GetErrorMessage(err)}");
			}
			if (hPrinter == IntPtr.Zero)
			{
				// A success that returns a null handle is reported as ArgumentException.
				throw new ArgumentException($"OpenPrinter({printerName},{devMode},0x{desiredAccess:X}) returned NULL pointer!");
			}
			return hPrinter;
		}

		/// <summary>Closes a Printer Handle</summary>
		/// <param name="hPrinter">Printer handle</param>
		public static bool ClosePrinterHandle(IntPtr hPrinter)
		{
			// A zero handle returns false without calling the spooler.
			if (hPrinter == IntPtr.Zero) return false;
			if (!SafeNativeMethods.ClosePrinter(hPrinter))
			{
				if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
				{
					Sioux.Warning("Failed to close Printer Handle 0x" + hPrinter.ToString("X"));
				}
				return false;
			}
			return true;
		}

		/// <summary>Try to open an handle on a Port</summary>
		/// <param name="portName">Name of the port</param>
		/// <param name="hPort">[OUT] Contains the Port handle if the call succeeds, IntPtr.Zero otherwise.</param>
		/// <param name="errorCode">[OUT] Error code if the call failed, unreliable otherwise.</param>
		/// <returns>True if an handler could be opened on the port, False otherwise.</returns>
		/// <remarks>You must close the port handle with a call to ClosePrinter() to insure the port is not left open!</remarks>
		public static bool TryOpenPortHandle(string portName, out IntPtr hPort, out int errorCode)
		{
			Contract.NotNull(portName, "portName");
			hPort = IntPtr.Zero;
			// errorCode stays -1 when OpenPrinter succeeds but hands back a null handle.
			errorCode = -1; // invalid value

			var pd = new PRINTER_DEFAULTS
			{
				pDatatype = "RAW",
				pDevMode = IntPtr.Zero,
				DesiredAccess = 0
			};
			// The XCV name has the form ",XcvPort name" locally, and "\\CLUS\,XcvPort name" when a
			// cluster is set. DesiredAccess is 0.
			portName = ClusterName == null ? ",XcvPort " + portName : ClusterName + "\\,XcvPort " + portName;

			if (!SafeNativeMethods.OpenPrinter(portName, ref hPort, ref pd))
			{
				errorCode = Marshal.GetLastWin32Error();
				return false;
			}
			if (hPort == IntPtr.Zero)
			{ // you've got to be kidding
				return false;
			}
			return true;
		}

		#endregion

		#region PurgePrinter...

		public static bool PurgePrinter(string printer)
		{
			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				// On ouvre un handle complet
				hPrinter = OpenPrinterHandle(
					printer, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				// PURGE deletes every job. A failure returns false with a warning, where
				// DeletePrinter throws.
				if (!SetPrinter(hPrinter, 0, PRINTER_CONTROL.PURGE))
				{
					int n = Marshal.GetLastWin32Error();
					Sioux.Warning("Failed to purge printer " + printer + " : " + KTL32.GetErrorMessage(n));
					return false;
				}
				return true;
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		#endregion

		#region Printer Creation...

		public static void DeletePrinter(string printer)
		{
			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				// On ouvre un handle complet
				hPrinter = OpenPrinterHandle(
					printer, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				// A failure throws, but the handle is still closed in the finally.
				if (!SafeNativeMethods.DeletePrinter(hPrinter))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, "Failed to delete printer '" + printer + "': " + KTL32.GetErrorMessage(err));
				}
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		public static void ClonePrinter([NotNull] string sourcePrinter, [NotNull] string clonedPrinter, bool cloneConfig, bool keepEmf)
		{
			if (Sioux.IsVerbose) Sioux.Verbose("Cloning printer '" + sourcePrinter + "' into '" + clonedPrinter + "' ...");

			// Ouvrir d'abord une source en full (printing,bidi,...)
			IntPtr hOutput = IntPtr.Zero;
			IntPtr hSource = IntPtr.Zero;
			IntPtr pDevModeClone = IntPtr.Zero;
			bool clearDevMode = false;
			try
			{
				// The source is opened with full rights, so administer access is required.
				hSource = OpenPrinterHandle(sourcePrinter, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

				// Get PRINT_INFO_2 ...
				PRINTER_DESC_2 desc = GetPrinter(hSource);
				PRINTER_INFO_2 source = desc.PI2;
				// Working on a copy of PI2. Its DEVMODE pointer is cleared so that only the
				// clone's DEVMODE, set below, can reach AddPrinter.
				source.pDevMode = IntPtr.Zero;

				// Clone the DevMode
				if (desc.HasDevMode)
				{
					// The DEVMODE's device name is set to the clone's name before ToPtr.
					// pDevModeClone is freed in the finally, after AddPrinter and the optional
					// PRINTER_INFO_8 call have used it.
					desc.DevMode.DeviceName = clonedPrinter;
					pDevModeClone = desc.DevMode.ToPtr();
					// some drivers fail when receiving a DEVMODE while creating the printer
					if (desc.PI2.pDriverName.StartsWith("SHARP ", StringComparison.OrdinalIgnoreCase))
					{
						// clearDevMode makes the PRINTER_INFO_8 step after creation apply the
						// DEVMODE instead.
						source.pDevMode = IntPtr.Zero;
						clearDevMode = true;
					}
					else
					{
						source.pDevMode = pDevModeClone;
					}
				}

				// On a cluster, the server part is removed from the printer name
				string printerName = clonedPrinter;
				// For example, with a cluster set, "\\CLUS\Clone" becomes "Clone". AddPrinter
				// receives s_clusterName separately as the server.
				if (!string.IsNullOrEmpty(s_clusterName) && printerName.StartsWith("\\\\", StringComparison.Ordinal))
				{
					int idx = printerName.IndexOf("\\", 2, StringComparison.Ordinal);
					if (idx > 0) printerName = printerName.Substring(idx + 1);
				}

				// Change the Printer Name
				source.pPrinterName = printerName;

				// Change the Printer attributes
				source.Attributes &= ~(uint)PRINTER_ATTRIBUTE.SHARED;   // Clear it, we'll turn it on later if necessary

				// Comment should avoid modifications (it is a system device)
				source.pComment = "Output Device - Do not remove manually";

				// No share name by default
				source.pShareName = null;

				if (!keepEmf)
				{
					source.Attributes |= (uint)PRINTER_ATTRIBUTE.RAW_ONLY; // RAW
				}

				// These three attributes are set on every clone, whatever the source had.
				source.Attributes |= (uint)PRINTER_ATTRIBUTE.HIDDEN;
				source.Attributes |= (uint)PRINTER_ATTRIBUTE.KEEPPRINTEDJOBS;
				source.Attributes |= (uint)PRINTER_ATTRIBUTE.DO_COMPLETE_FIRST;

				// Remove the current printer security descriptor
				source.pSecurityDescriptor = IntPtr.Zero;

				// StartTime and UntilTime are minutes after midnight, valid from 0 to 1439. The
				// configured value is reduced mod 1440, so 1500 becomes 60, which is 01:00.
				if (Config.GetBoolean("spool/addprinter-times-clear", false))
				{
					uint t = (uint)Config.GetLong("spool/addprinter-times-value", 0L);
					t %= 1440;

					Sioux.Info("Forcing StartTime/UntilTime to " + t + " on cloned printer " + printerName);
					source.StartTime = source.UntilTime = t;
				}
				else if (source.StartTime >= 1440 || source.UntilTime >= 1440)
				{
					// Out-of-range times are logged as an error and reset to 0 rather than passed
					// to AddPrinter.
					Sioux.Error("WARNING! Either PRINTER_INFO_2.StartTime and/or .UntilTime are corrupted (StartTime=" + source.StartTime + "; UntilTime=" + source.UntilTime + ") and will be reset on '" + printerName + "'. THIS IS A DRIVER PROBLEM!!!");
					// Set times of day (start ad stop)
					source.StartTime = source.UntilTime = 0;
				}

				// Create Printer
				long ticks = HiPerfTimer.Ticks;
				// A null s_clusterName targets the local server. The returned handle stays open
				// for the correction steps below and is closed in the finally.
				hOutput = SafeNativeMethods.AddPrinter(s_clusterName, 2, ref source);
				if (hOutput == IntPtr.Zero)
				{ // échec!
					int err = Marshal.GetLastWin32Error();

					if (Sioux.IsInfo)
					{
						Sioux.Info("Dumping PRINTER_INFO_2 for " + printerName);
						Sioux.Info("- pServerName = " + source.pServerName);
						Sioux.Info("- pPrinterName = " + source.pPrinterName);
						Sioux.Info("- pPortName = " + source.pPortName);
						Sioux.Info("- pDriverName = " + source.pDriverName);
						Sioux.Info("- pComment = " + source.pComment);
						Sioux.Info("- pLocation = " + source.pLocation);
						Sioux.Info("- pSepFile = " + source.pSepFile);
						Sioux.Info("- pPrintProcessor = " + source.pPrintProcessor);
						Sioux.Info("- pDatatype = " + source.pDatatype);
						Sioux.Info("- pParameters = " + source.pParameters);
						Sioux.Info("- Attributes = " + (PRINTER_ATTRIBUTE)source.Attributes);
						Sioux.Info("- Priority = " + source.Priority);
						Sioux.Info("- DefaultPriority = " + source.DefaultPriority);
						Sioux.Info("- StartTime = " + source.StartTime);
						Sioux.Info("- UntilTime = " + source.UntilTime);
						Sioux.Info("- Status = " + source.Status);
						Sioux.Info("- cJobs = " + source.cJobs);
						Sioux.Info("- AveragePPM = " + source.AveragePPM);
					}

					// This one error code gets a dedicated message and a Fatal log. Every other
					// code throws a plain Win32Exception.
					if (err == 1901)
					{
						// ERROR: 0x76D: without any further details, so that usually event logs will not help when looking for information about the cause.
						InvalidOperationException ex = new InvalidOperationException("Failed to create the new printer '" + clonedPrinter + "' : The driver '"+ source.pDriverName + "' crashed while creating the new device with an unexpected error (0x76D). You must delete the current Windows printer, and recreate it with the last available drivers from your vendor. Then try creating the printer queue again.", new Win32Exception(err, "The driver crashed with the following error: " + KTL32.GetErrorMessage(err)));
						Sioux.Fatal(ex.Message, ex.InnerException);
						throw ex;
					}
					else
					{
						throw new Win32Exception(err, "Failed to create the new printer '" + clonedPrinter + "' : " + KTL32.GetErrorMessage(err));
					}
				}
				ticks = HiPerfTimer.Ticks - ticks;
				// A slow AddPrinter, over 10 seconds, is only logged, never treated as a failure.
				// After this the clone is paused; the PAUSE result is not checked, and the clone
				// stays paused.
				if (HiPerfTimer.GetDuration(ticks).TotalSeconds > 10)
				{
					Sioux.Error("Spool32API.AddPrinter Freeze (" + HiPerfTimer.FormatDurationSec(ticks, 1) + ") while cloning '" + clonedPrinter + "'. This may indicate a problem with the driver...");
				}

				// Pause immediately...
				if (Sioux.IsDebug) Sioux.Debug("Copying configuration from device " + sourcePrinter + " to " + clonedPrinter + " ...");

				// Suspend
				SetPrinter(hOutput, 0, PRINTER_CONTROL.PAUSE);

				// Examine what the driver did to us and correct any bad behaviour
				if (string.Equals("winprint", source.pPrintProcessor, StringComparison.OrdinalIgnoreCase))
				{
					// The print driver installer may have changed our specified print
					// processor; just try to set it back to WinPrint.
					var p = GetPrinter(hOutput);
					// The comparison is ordinal, so a difference in case alone also triggers the
					// reset. This check runs only when the source uses winprint.
					if (p.PI2.pPrintProcessor != source.pPrintProcessor)
					{
						if (Sioux.IsInfo) Sioux.Info("Print Processor for printer '" + clonedPrinter + "' was incorrectly set by driver. Will be forced to '" + source.pPrintProcessor + "' instead.");
						p.PI2.pPrintProcessor = source.pPrintProcessor;
						if (!SetPrinter(hOutput, ref p.PI2))
						{
							int err = Marshal.GetLastWin32Error();
							if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to set the Print Processor of cloned printer '{0}' to '{1}' ({2}). You may need to manually update the configuration of the printer.", clonedPrinter, source.pPrintProcessor, err));
						}
					}
				}

				// Set the DevMode separately for the drivers that did not receive it when the printer was created
				if (clearDevMode && pDevModeClone != IntPtr.Zero)
				{
					// This runs only for a DEVMODE held back at creation. A failure only warns,
					// and the clone is kept.
					var PRINTER_INFO_8 = new PRINTER_INFO_8
					{
						pDevMode = pDevModeClone
					};
					if (!SetPrinter(hOutput, ref PRINTER_INFO_8))
					{
						int err = Marshal.GetLastWin32Error();
						if (Sioux.IsWarning) Sioux.Warning(string.Format("Failed to set the DEVMODE of cloned printer '{0}' ({1}). You may need to manually update the configuration of the printer.", clonedPrinter, err));
					}
				}

				// Synchronize the two printers configuration
				if (cloneConfig)
				{
					// -1 only produces a warning. ClonePrinter never deletes the clone after
					// AddPrinter succeeded, whatever fails later.
					int n = SyncPrinterData(hSource, hOutput);

					if (n < 0)
					{
						if (Sioux.IsWarning) Sioux.Warning("Failed to synchronize configuration between source printer '" + sourcePrinter + "' and its clone '" + clonedPrinter + "'");
					}
				}
			}
			finally
			{
				// If an exception is thrown after AddPrinter, the created printer stays in place;
				// only the memory and the handles are released here.
				if (pDevModeClone != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pDevModeClone);
				}
				if (hSource != IntPtr.Zero)
				{
					ClosePrinterHandle(hSource);
				}
				if (hOutput != IntPtr.Zero)
				{
					ClosePrinterHandle(hOutput);
				}
			}
			Sioux.Info("The printer '" + sourcePrinter + "' has been cloned into '" + clonedPrinter + "' successfully.");
		}

		/// <summary>Copy the name/values configured in the registry for the master printer, and apply them on the "clone" printer.</summary>
		public static int SyncPrinterData(string master, string slave)
		{
			IntPtr hms = IntPtr.Zero, hsl = IntPtr.Zero;
			try
			{
				// Both handles need full rights. If the second open throws, the finally still
				// closes the first.
				hms = OpenPrinterHandle(master, IntPtr.Zero, STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				hsl = OpenPrinterHandle(slave, IntPtr.Zero, STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

				return SyncPrinterData(hms, hsl);
			}
			finally
			{
				if (hms != IntPtr.Zero)
					ClosePrinterHandle(hms);
				if (hsl != IntPtr.Zero)
					ClosePrinterHandle(hsl);
			}
		}

		/// <summary>Copy the name/values configured in the registry for the master printer, and apply them on the "clone" printer.</summary>
		public static int SyncPrinterData(IntPtr hSrcPrinter, IntPtr hDstPrinter)
		{
			if (hSrcPrinter == IntPtr.Zero) throw new ArgumentException("Source handle not initialized!", "hSrcPrinter");
			if (hDstPrinter == IntPtr.Zero) throw new ArgumentException("Destination handle not initialized!", "hDstPrinter");

			try
			{
				var dels = new List<string>(16);
				var mods = new List<string>(16);
				var adds = new List<string>(16);

				// Both maps are keyed by Path with ordinal comparison. A value whose path differs
				// only in case counts as removed on one side and added on the other.
				var msValues = new Dictionary<string, PRINTER_ENUM_VALUES_MANAGED>(128, StringComparer.Ordinal);
				var slValues = new Dictionary<string, PRINTER_ENUM_VALUES_MANAGED>(128, StringComparer.Ordinal);

				// list values on both printers
				EnumPrinterValues(hSrcPrinter, "", "DsSpooler", true, msValues);
				EnumPrinterValues(hDstPrinter, "", "DsSpooler", true, slValues);

				// check for values to add or update
				foreach (var msValue in msValues.Values)
				{
					string key = msValue.Path;
					if (slValues.ContainsKey(key))
					{ // value is common
						if (!msValue.Equals(slValues[key]))
						{
							mods.Add(key);
						}
					}
					else
					{ // value only exist on master, it will have to be added to slave
						adds.Add(key);
					}
				}

				// check for values to delete
				foreach (var slValue in slValues.Values)
				{
					string key = slValue.Path;
					if (!msValues.ContainsKey(key))
					{ // value is not on master, it will have to be removed from slave
						dels.Add(key);
					}
				}

				// apply modifications to the slave

				if (adds.Count > 0)
				{
					// Changes are applied in this order: adds, then modifications, then deletions.
					// An exception stops the sync midway, leaves the earlier changes on the slave,
					// and the method returns -1.
					foreach (string key in adds)
					{
						var value = msValues[key];
						value.Set(hDstPrinter);
					}
				}

				if (mods.Count > 0)
				{
					foreach (string key in mods)
					{
						var value = msValues[key];
						value.Set(hDstPrinter);
					}
				}

				if (dels.Count > 0)
				{
					foreach (string key in dels)
					{
						var value = slValues[key];
						value.Delete(hDstPrinter);
					}
				}

				// Return number of item changed
				return adds.Count + mods.Count + dels.Count;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return (-1);
			}
		}

		#endregion

		#region Printer Sharing...

		/// <summary>Share or unshare a printer on the network</summary>
		/// <param name="printerName">Name of the printer to share</param>
		/// <param name="shareName">Name of the printer as exported (null to stop sharing)</param>
		public static void SharePrinter(string printerName, string shareName)
		{
			IntPtr hPrinter = IntPtr.Zero;

			if (shareName != null)
			{
				Sioux.Verbose("Enabling network sharing on printer '" + printerName + "' as '" + shareName + "' ...");
			}
			else
			{
				Sioux.Verbose("Disabled network sharing on printer '" + printerName + "' ...");
			}

			try
			{
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

				// This is a level 2 read-modify-write. Changes made to the printer between the get
				// and the set are overwritten.
				PRINTER_INFO_2 source = GetPrinter(hPrinter).PI2;

				// Change the share name
				source.pShareName = shareName;

				if (shareName == null)
				{ // turn off
					source.Attributes &= ~(uint)PRINTER_ATTRIBUTE.SHARED;
				}
				else
				{ // turn on
					source.Attributes |= (uint)PRINTER_ATTRIBUTE.SHARED;
				}

				// RAW_ONLY is always set, even when sharing is being turned off.
				source.Attributes |= (uint)PRINTER_ATTRIBUTE.RAW_ONLY;

				// Change printer.
				if (!SetPrinter(hPrinter, ref source))
				{
					int err = Marshal.GetLastWin32Error();
					throw new Win32Exception(err, "Failed to configure the network sharing for printer '" + printerName + "' : " + KTL32.GetErrorMessage(err));
				}

				if (shareName != null)
				{
					Sioux.Info("Printer '" + printerName + "' is now shared as '" + shareName + "'");
				}
				else
				{
					Sioux.Info("Printer '" + printerName + "' is not shared anymore, and cannot be accessed from the network");
				}
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		#endregion

		#region EnumPrinters...

		/// <summary>
		/// This lock guards both the shared buffer pointer and its size. EnumPrinters holds it
		/// across the whole enumeration and parse, and GetEnumPrintersBuffer takes it again, which
		/// works because Monitor is reentrant. Anyone calling GetEnumPrintersBuffer directly must
		/// hold the lock while using the pointer, because a later larger request frees it.
		/// </summary>
		private static readonly object s_enumPrintersLock = new object();
		private static IntPtr s_enumPrintersBufferPtr;
		private static int s_enumPrintersBufferSize;

		public static IntPtr GetEnumPrintersBuffer(int size)
		{
			// Zero is rejected, but negative sizes are not checked.
			if (size == 0) throw new ArgumentException("Buffer size cannot be 0", nameof(size));
			lock (s_enumPrintersLock)
			{
				if (s_enumPrintersBufferPtr != IntPtr.Zero)
				{
					// The buffer is reused when large enough. It never shrinks, except through
					// ReleaseEnumPrintersBuffer.
					if (size <= s_enumPrintersBufferSize)
					{ // buffer is large enough
						return s_enumPrintersBufferPtr;
					}
					if (Sioux.IsProfile)
					{
						Sioux.Profile($"Resizing EnumPrinters buffer from {s_enumPrintersBufferSize:N0} to at least {size:N0}");
					}

					// discard old buffer, and reallocate a new one
					Marshal.FreeHGlobal(s_enumPrintersBufferPtr);
					// Memory pressure is removed by the same amount that was added for this
					// buffer.
					if (s_enumPrintersBufferSize > 0) GC.RemoveMemoryPressure(s_enumPrintersBufferSize);
					s_enumPrintersBufferPtr = IntPtr.Zero;
				}

				// The size is aligned on 256 KB, then 256 KB of spare room is added, so a printer
				// list that grows slightly reuses the same buffer.
				s_enumPrintersBufferSize = BitHelpers.Align(size, 262144) + 262144; // on met 256K de plus pour la prochaine fois

				try
				{
					s_enumPrintersBufferPtr = Marshal.AllocHGlobal(s_enumPrintersBufferSize);
					GC.AddMemoryPressure(s_enumPrintersBufferSize);
					return s_enumPrintersBufferPtr;
				}
				catch (OutOfMemoryException)
				{
					Sioux.Fatal($"Failed to allocate {s_enumPrintersBufferSize} bytes of memory for the EnumPrinters buffer: Out of Memory!!! (WorkingSet = {Environment.WorkingSet} bytes)");
					throw;
				}
				catch (Exception e)
				{
					Sioux.Fatal($"Failed to allocate {s_enumPrintersBufferSize} bytes of memory for the EnumPrinters buffer", e);
					throw;
				}
			}
		}

		public static void ReleaseEnumPrintersBuffer()
		{
			lock (s_enumPrintersLock)
			{
				if (s_enumPrintersBufferPtr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(s_enumPrintersBufferPtr);
					if (s_enumPrintersBufferSize > 0) GC.RemoveMemoryPressure(s_enumPrintersBufferSize);
					s_enumPrintersBufferPtr = IntPtr.Zero;
					s_enumPrintersBufferSize = 0;
				}
			}
		}

		public static PRINTER_DESC_2[] EnumPrinters(bool networked)
		{
			// Local enumeration uses LOCAL. With a cluster, NAME is used with ClusterName as the
			// server.
			uint flags = (uint)(ClusterName == null ? PrinterEnumerationFlags.LOCAL : PrinterEnumerationFlags.NAME);
			if (networked) flags |= (uint)PrinterEnumerationFlags.NETWORK;

			// The probe runs outside the lock. Errors other than 0 or 122 throw.
			bool ok = SafeNativeMethods.EnumPrinters(flags, ClusterName, 2, IntPtr.Zero, 0, out int cbNeeded, out int returned);
			if (!ok)
			{
				int err = Marshal.GetLastWin32Error();
				if (err != 0 && err != ERROR_INSUFFICIENT_BUFFER)
					throw new Win32Exception(err, "EnumPrinters(PRINTER_INFO_2, {}).1 failure: " + KTL32.GetErrorMessage(err));
			}
			if (cbNeeded <= 0) return Array.Empty<PRINTER_DESC_2>();

			lock (s_enumPrintersLock)
			{
				try
				{
					// On alloue le bon buffer
					var buffer = GetEnumPrintersBuffer(cbNeeded);

					// On demande au spooler la liste des printers
					int cbRequired;
					// The whole buffer size is passed, not cbNeeded, so printers added between the
					// probe and this call still fit as long as they stay within the spare space.
					ok = SafeNativeMethods.EnumPrinters(flags, ClusterName, 2, buffer, s_enumPrintersBufferSize, out cbRequired, out returned);
					if (!ok)
					{
						int err = Marshal.GetLastWin32Error();
						throw new Win32Exception(err, "EnumPrinters(PRINTER_INFO_2 {required.1: " + cbNeeded + ", allocated:" + s_enumPrintersBufferSize + ", required.2: " + cbRequired + "}).2 failed: " + KTL32.GetErrorMessage(err));
					}

					if (Sioux.IsProfile) Sioux.Profile("Spool32API.EnumPrinters(L2) returned " + returned + " entries (" + cbRequired + " bytes)");

					var list = new PRINTER_DESC_2[returned];

					for (int i = 0; i < list.Length; i++)
					{
						// Entries are parsed while the lock is held, because the next caller may
						// overwrite or free the shared buffer.
						list[i] = PRINTER_DESC_2.ReadFromPtr(buffer, i);
					}

					return list;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (SiouxTrace.ShouldTraceExceptIfProcessIsTerminating)
					{
						Sioux.Error("Failed to get the list of printers: " + e.Message);
					}
					// Logged, then rethrown.
					throw;
				}
			}
		}

		#endregion

		#region DeviceCapabilities...

		public static bool GetDeviceHasCapability(string printerName, string portName, DeviceCapability capability)
		{
			uint retval = GetDeviceCapabilityValue(printerName, portName, capability);
			// Only exactly 1 counts as true. DeviceCapabilities returns (uint)-1, 0xFFFFFFFF, on
			// failure, which reads as false here but is passed through as is by
			// GetDeviceCapabilityValue.
			return retval == 1;
		}

		public static uint GetDeviceCapabilityValue(string printerName, string portName, DeviceCapability capability)
		{
			// A null output buffer and a null DEVMODE ask for the value under the driver's
			// defaults.
			return SafeNativeMethods.DeviceCapabilities(printerName, portName, (ushort)capability, null, IntPtr.Zero);
		}

		#endregion

		#region Client-Side Rendering...

		public enum EMFDespoolingSetting
		{
			/// <summary>
			/// -1 is only ever returned by the getters, and never written.
			/// </summary>
			NotSupported = -1, // The current driver, or OS, doesn't support this feature
			ClientSideRendering = 0,
			ServerSideRendering = 1
		}

		public enum ForceClientSideRendering
		{
			NotSupported = -1, // The current driver, or OS, doesn't support this feature
			UseServerRenderingOnError = 0,
			FailJobOnError = 1
		}

		/// <summary>Changes the EMFDespoolingSetting</summary>
		/// <param name="printerName">Name of the printer</param>
		/// <param name="value">New setting</param>
		/// <remarks>Sets HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}\PrinterDriverData\EMFDespoolingSetting</remarks>
		public static unsafe void SetDeviceCSRStatus([NotNull] string printerName, EMFDespoolingSetting value)
		{
			Contract.NotNullOrEmpty(printerName, "printerName");
			// NotSupported and any other value outside the two real settings are rejected below.
			if (!Win32Spool.IsCSRSupported)
			{
				throw new InvalidOperationException("This version of Windows does not support Client Side Rendering");
			}
			if (value != EMFDespoolingSetting.ClientSideRendering && value != EMFDespoolingSetting.ServerSideRendering)
			{
				throw new ArgumentOutOfRangeException("value");
			}

			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				// Stored as a 4-byte REG_DWORD under PrinterDriverData: 0 means client-side
				// rendering, 1 means server-side.
				uint v = (uint)((value == EMFDespoolingSetting.ClientSideRendering) ? 0 : 1);
				int result = SafeNativeMethods.SetPrinterDataEx(hPrinter, "PrinterDriverData", "EMFDespoolingSetting", 4 /* REG_DWORD */, (byte*)&v, 4);
				if (result != 0)
				{
					throw new Win32Exception(result, "SetDeviceCSRStatus(" + printerName + ") failure: " + KTL32.GetErrorMessage(result));
				}
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		/// <summary>Returns the EMFDespoolingSetting</summary>
		/// <param name="printerName">Name of the printer</param>
		/// <returns>EMFDespoolingSetting if the setting exists. Otherwise, ClientSideRendering, or NotSupported if this version of Windows does not support it</returns>
		/// <remarks>Gets HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}\PrinterDriverData\EMFDespoolingSetting</remarks>
		public static unsafe EMFDespoolingSetting GetDeviceCSRStatus([NotNull] string printerName)
		{
			Contract.NotNullOrEmpty(printerName, "printerName");
			if (!Win32Spool.IsCSRSupported)
			{
				return EMFDespoolingSetting.NotSupported;
			}

			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				// READ_CONTROL is enough for reading, so no administer rights are needed.
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero, READ_CONTROL);
				uint v;
				int result;
				int needed;
				// The buffer holds exactly 4 bytes. A stored value larger than a DWORD returns an
				// error code that no case below handles, so it throws. Any nonzero DWORD maps to
				// ServerSideRendering.
				result = SafeNativeMethods.GetPrinterData(hPrinter, "EMFDespoolingSetting", out _, (byte*)&v, 4, out needed);
				switch (result)
				{
					case ERROR_INVALID_PARAMETER:
					{ // Driver does not support querying PrinterDriverData values: default to ClientSideRendering
						return EMFDespoolingSetting.ClientSideRendering;
					}
					case 0:
					{ // Value exists, convert it to our enumeration
						return (EMFDespoolingSetting)(v == 0 ? 0 : 1);
					}
					case ERROR_FILE_NOT_FOUND:
					{ // The value is not present: default to ClientSideRendering
						return EMFDespoolingSetting.ClientSideRendering;
					}
				}
				throw new Win32Exception(result, "GetDeviceCSRStatus failure: " + KTL32.GetErrorMessage(result));
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		public static unsafe void SetDeviceCSRForced([NotNull] string printerName, ForceClientSideRendering value)
		{
			Contract.NotNullOrEmpty(printerName, "printerName");
			if (!Win32Spool.IsCSRSupported)
			{
				throw new InvalidOperationException("This version of Windows does not support Client Side Rendering");
			}
			if (value != ForceClientSideRendering.UseServerRenderingOnError && value != ForceClientSideRendering.FailJobOnError)
			{
				throw new ArgumentOutOfRangeException("value");
			}

			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero,
					STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
				// 0 means UseServerRenderingOnError, 1 means FailJobOnError.
				uint v = (uint)((value == ForceClientSideRendering.UseServerRenderingOnError) ? 0 : 1);
				int result = SafeNativeMethods.SetPrinterDataEx(hPrinter,
					"PrinterDriverData",
					"ForceClientSideRendering",
					4 /* REG_DWORD */,
					(byte*)&v,
					4);
				if (result != 0)
				{
					throw new Win32Exception(result, "SetDeviceCSRStatus(" + printerName + ") failure: " + KTL32.GetErrorMessage(result));
				}
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		public static unsafe ForceClientSideRendering GetDeviceCSRForced([NotNull] string printerName)
		{
			Contract.NotNullOrEmpty(printerName, "printerName");
			if (!Win32Spool.IsCSRSupported)
			{
				return ForceClientSideRendering.NotSupported;
			}

			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				hPrinter = OpenPrinterHandle(printerName, IntPtr.Zero, READ_CONTROL);
				uint v;
				int result;
				int needed;
				result = SafeNativeMethods.GetPrinterData(hPrinter, "ForceClientSideRendering", out _, (byte*)&v, 4, out needed);
				switch (result)
				{
					case ERROR_INVALID_PARAMETER:
					{ // Driver does not support querying PrinterDriverData values: default to UseServerRenderingOnError
						return ForceClientSideRendering.UseServerRenderingOnError;
					}
					case 0:
					{ // Value exists, convert it to our enumeration
						return (ForceClientSideRendering)(v == 0 ? 0 : 1);
					}
					case ERROR_FILE_NOT_FOUND:
					{ // The value is not present: default to UseServerRenderingOnError
						return ForceClientSideRendering.UseServerRenderingOnError;
					}
				}
				throw new Win32Exception(result, "GetForceCSRStatus failure: " + KTL32.GetErrorMessage(result));
			}
			finally
			{
				if (hPrinter != IntPtr.Zero)
				{
					ClosePrinterHandle(hPrinter);
				}
			}
		}

		#endregion

		#region DevicePortType...

		/// <summary>
		/// This cache lives for the whole process and is keyed ordinally on the name as given, so
		/// "lpt1:" and "LPT1:" are separate entries. Entries never expire, so a reconfigured port
		/// keeps its old type until restart.
		/// </summary>
		private static readonly Dictionary<string, DevicePortType> s_cachePortTypes = new Dictionary<string, DevicePortType>(StringComparer.Ordinal);

		/// <summary>Return the type of the specified port, based on its name</summary>
		/// <param name="port">Name of the port</param>
		/// <returns>Type of the port, or None if it could not be detected</returns>
		public static DevicePortType GetPortType(string port)
		{
			if (string.IsNullOrEmpty(port)) return DevicePortType.UNKNOWN;

			DevicePortType portType;

			lock (s_cachePortTypes)
			{
				// The lock is not held while GetPortTypeCore runs, since that may open port
				// handles and read the registry. Two threads can therefore compute the same port
				// at once, and the last write wins.
				if (s_cachePortTypes.TryGetValue(port, out portType))
				{
					return portType;
				}
			}
			try
			{
				// Only successful lookups are cached. On an exception the method returns portType
				// as the failed TryGetValue left it, its default value, and the lookup is retried
				// on the next call.
				portType = GetPortTypeCore(port);
				lock (s_cachePortTypes) { s_cachePortTypes[port] = portType; }
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsDebug) Sioux.Debug("Failed to get port type infos for port " + port + ": [" + e.GetType().Name + "] " + e.Message);
			}
			return portType;
		}

		private static DevicePortType GetPortTypeCore(string port)
		{
			if (string.IsNullOrEmpty(port)) return DevicePortType.UNKNOWN;

			// The name is upper-cased here, so every literal below is written in upper case.
			port = port.ToUpperInvariant();

			// Order matters here, because the first matching rule wins. The "NUL" prefix also
			// covers "NULL".
			if (port.StartsWith("NUL", StringComparison.Ordinal))
				return DevicePortType.NULL;
			if (port == "0.0.0.0")
				return DevicePortType.NULL;

			// Command-line drivers which do not need the port argument use "dummy:" as the port name
			if (port == "DUMMY:")
				return DevicePortType.NULL;

			if (port.StartsWith("IP_", StringComparison.Ordinal))
				return DevicePortType.IP;
			if (port.StartsWith("WSD-", StringComparison.Ordinal))
				return DevicePortType.WSD; // Web Service Device
			if (port.StartsWith("USB", StringComparison.Ordinal))
				return DevicePortType.USB;
			if (port.StartsWith("DOT4_", StringComparison.Ordinal))
				return DevicePortType.USB;

			if (port.StartsWith("LPT", StringComparison.Ordinal))
				return DevicePortType.LPT;

			if (port.StartsWith("COM", StringComparison.Ordinal))
				return DevicePortType.SERIAL;

			// PDF printers
			if (port.EndsWith("*.PDF", StringComparison.Ordinal))
				return DevicePortType.PDF;
			// Colon-terminated names that contain PDF, or that start with AWD.
			if (port.EndsWith(":", StringComparison.Ordinal))
			{
				if (port.IndexOf("PDF", StringComparison.Ordinal) >= 0)
					return DevicePortType.PDF;
				if (port.StartsWith("AWD", StringComparison.Ordinal))
					return DevicePortType.WATCHDOC;
			}

			// Windows XPS Documents Port
			if (port == "XPSPORT:") return DevicePortType.PDF;

			if (port.IndexOf("MICROSOFT", StringComparison.Ordinal) >= 0)
				return DevicePortType.WIN32;

			if (port.StartsWith("FILE", StringComparison.Ordinal))
				return DevicePortType.FILE;

			if (port == "PORTPROMPT:")
				return DevicePortType.FILE;
			if (port.StartsWith("C:\\", StringComparison.Ordinal))
				return DevicePortType.FILE;
			if (port.StartsWith("D:\\", StringComparison.Ordinal))
				return DevicePortType.FILE;
			if (port.IndexOf("SNAGIT", StringComparison.Ordinal) >= 0)
				return DevicePortType.PDF;

			if (port == "FOXIT_READER:")
				return DevicePortType.PDF;

			if (port.StartsWith("EASYPDF ", StringComparison.Ordinal))
				return DevicePortType.PDF;

			if (port.StartsWith("ACTIVETOUCH", StringComparison.Ordinal))
				return DevicePortType.PDF;

			if (port.EndsWith("USB", StringComparison.Ordinal))
				return DevicePortType.USB;

			// UNC path
			if (port.StartsWith(@"\\", StringComparison.Ordinal))
				return DevicePortType.WIN32;

			// Fax
			if (port == "MSFAX:") return DevicePortType.FAX;
			if (port == "SHRFAX:") return DevicePortType.FAX;
			if (port == "OLFMODEM") return DevicePortType.FAX;

			if (port.StartsWith("CPW", StringComparison.Ordinal) && port.EndsWith(":", StringComparison.Ordinal))
				return DevicePortType.PDF;
			if (port.StartsWith("PCCLICK-", StringComparison.Ordinal)) return DevicePortType.PDF;
			if (port == "SFX32:") return DevicePortType.FAX;

			if (port == "COM1:" || port == "VSP1:" || port == "LPT1:") return DevicePortType.WIN32;

			if (port.EndsWith(" PORT", StringComparison.Ordinal))
			{
				if (port == "NUANCE IMAGE PRINTER WRITER PORT") return DevicePortType.PDF;
				if (port == "WEBEX DOCUMENT LOADER PORT") return DevicePortType.PDF;
				if (port == "EBEAM PRINTER PORT") return DevicePortType.PDF;
				if (port == "PIXELPLANET PORT") return DevicePortType.PDF;
				if (port == "PRINTIN PORT") return DevicePortType.PDF;
			}

			// "TS" followed by three digits, e.g. "TS001".
			if (port.Length == 5 && port[0] == 'T' && port[1] == 'S' && char.IsDigit(port[2]) && char.IsDigit(port[3]) && char.IsDigit(port[4]))
				return DevicePortType.WIN32;

			// IP Port ?
			int n = port.IndexOf(':');
			if (n > 0)
			{
				if (IPAddressHelpers.IsValidIP(port.Substring(0, n)))
				{
					return DevicePortType.IP;
				}
			}
			else
			{
				// Without a colon, GetWindowsPortInfos opens a handle and may read the registry,
				// which is why GetPortType caches results.
				var info = GetWindowsPortInfos(port);
				if (!string.IsNullOrEmpty(info?.PrinterIP))
				{
					return info.PortType;
				}
			}

			// all other port types cannot be detected automatically
			return DevicePortType.UNKNOWN;
		}

		#endregion

		#region Printer Registry Keys...

		public static unsafe string[] EnumPrinterKey(IntPtr handle, string key)
		{
			// A null key means the root of the printer's data.
			key = key ?? string.Empty;

			int size = 512;
			byte* buffer = stackalloc byte[size];
			byte* pSubKey = buffer;

			IntPtr tmp = IntPtr.Zero;
			try
			{
				int result, needed;
				// EnumPrinterKey returns the error code directly.
				if ((result = SafeNativeMethods.EnumPrinterKey(handle, key, pSubKey, size, out needed)) != 0)
				{ // échec
					switch (result)
					{
						case ERROR_INSUFFICIENT_BUFFER:
						case ERROR_MORE_DATA:
							size = BitHelpers.Align(needed, 1024);
							tmp = Marshal.AllocHGlobal(size);
							pSubKey = (byte*)tmp.ToPointer();
							if ((result = SafeNativeMethods.EnumPrinterKey(handle, key, pSubKey, size, out needed)) != 0)
							{
								throw new Win32Exception(result, "Spool32API.EnumPrinterKey('" + key + "').2 failed: " + KTL32.GetErrorMessage(result));
							}
							break;
						default:
							throw new Win32Exception(result, "Spool32API.EnumPrinterKey('" + key + "').1 failed: " + KTL32.GetErrorMessage(result));
					}
				}

				// On décode la liste de strings dans le buffer
				return EncodingHelper.DecodeMultiString(pSubKey, needed, Encoding.Unicode);
			}
			finally
			{
				if (tmp != IntPtr.Zero)
					Marshal.FreeHGlobal(tmp);
			}
		}

		public static unsafe PRINTER_ENUM_VALUES_MANAGED[] EnumPrinterDataEx(IntPtr handle, string key)
		{
			key = key ?? string.Empty;

			// The first attempt uses a 32 KB stack buffer.
			int size = 32768;
			byte* buffer = stackalloc byte[size];
			byte* pValues = buffer;

			IntPtr tmp = IntPtr.Zero;
			try
			{
				int result, needed;
				int returned;
				if ((result = SafeNativeMethods.EnumPrinterDataEx(handle, key, pValues, size, out needed, out returned)) != 0)
				{ // échec
					switch (result)
					{
						case ERROR_INSUFFICIENT_BUFFER:
						case ERROR_MORE_DATA:
							size = BitHelpers.Align(needed, 32768);
							// For example, needed = 40,000 aligns to 65,536. Anything that aligns
							// above 1 MB throws InvalidOperationException instead of allocating.
							if (size > 1024 * 1024) throw new InvalidOperationException("Length of data for key '" + key + "' is too big (>1MB)");
							tmp = Marshal.AllocHGlobal(size);
							pValues = (byte*)tmp.ToPointer();
							if ((result = SafeNativeMethods.EnumPrinterDataEx(
								handle,
								key,
								pValues,
								size,
								out needed,
								out returned)) != 0)
							{
								throw new Win32Exception(result, "Spool32API.EnumPrinterDataEx('" + key + "').2 failed: " + KTL32.GetErrorMessage(result));
							}
							break;
						default:
							throw new Win32Exception(result, "Spool32API.EnumPrinterDataEx('" + key + "').1 failed: " + KTL32.GetErrorMessage(result));
					}
				}

				// On décode la liste des valeurs dans le buffer
				var values = new PRINTER_ENUM_VALUES_MANAGED[returned];
				for (int i = 0; i < values.Length; i++)
				{
					PRINTER_ENUM_VALUES.ReadFromNative(pValues, i, out PRINTER_ENUM_VALUES value);
					// Each value is tagged with its key, so its Path carries the full location.
					// Values are parsed before the finally frees tmp.
					values[i] = new PRINTER_ENUM_VALUES_MANAGED(key, ref value);
				}
				return values;
			}
			finally
			{
				if (tmp != IntPtr.Zero)
					Marshal.FreeHGlobal(tmp);
			}
		}

		public static int EnumPrinterValues(IntPtr hPrinter, string path, string except, bool recursive, Dictionary<string, PRINTER_ENUM_VALUES_MANAGED> list)
		{
			if (hPrinter == IntPtr.Zero) throw new ArgumentException("handle not initialized!", "hPrinter");
			Contract.NotNull(list, "list");

			path = path ?? string.Empty;

			int n = 0;
			foreach (string key in EnumPrinterKey(hPrinter, path))
			{
				// This is a substring test: with except "DsSpooler", keys named "DsSpooler",
				// "Spooler" or "Ds" are all skipped. A null except disables the filter.
				if (except == null || except.IndexOf(key, StringComparison.Ordinal) < 0)
				{
					// For example, path "PrinterDriverData" and key "Sub" give
					// "PrinterDriverData\Sub".
					string fk = string.IsNullOrEmpty(path) ? key : path + @"\" + key;
					var pv = EnumPrinterDataEx(hPrinter, fk);
					for (int i = 0; i < pv.Length; i++)
					{
						// A later value with the same path overwrites the earlier one. n counts
						// every value read, overwrites included, so it can exceed the dictionary's
						// count.
						list[pv[i].Path] = pv[i];
						n++;
					}

					if (recursive) n += EnumPrinterValues(hPrinter, fk, except, true, list);
				}
			}
			return n;
		}

		#endregion

	}
}
