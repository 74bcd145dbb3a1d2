// ReSharper disable ReplaceWithPrimaryConstructorParameter

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	using System;
	using System.Buffers;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing.Printing;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Principal;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Microsoft.Win32;
	using static Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows.Win32API;

	public partial class Win32Api : IWin32Api
	{
		/// <summary>
		/// Logging sink for this class; each log call below is guarded by the matching
		/// IsError/IsInfo/IsDebug/IsWarning check, so the message strings are only built when that
		/// level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PnP", "Win32Api");

		/// <summary>
		/// Win32 error codes compared against Marshal.GetLastWin32Error() or a status value;
		/// ERROR_INSUFFICIENT_BUFFER is the expected result of each sizing call with an empty
		/// buffer.
		/// </summary>
		private const int ERROR_INSUFFICIENT_BUFFER = 122;
		private const int ERROR_INVALID_PRINTER_NAME = 1801;
		private const int ERROR_IO_PENDING = 997;
		private const int EPT_S_NOT_REGISTERED = 1753;

		/// <summary>
		/// Access right used as DesiredAccess when AddLocalPort and AddTcpIpPort open an XcvMonitor
		/// handle.
		/// </summary>
		private const int SERVER_ACCESS_ADMINISTER = 0x00000001;

		/// <summary>
		/// Flags for UploadPrinterDriverPackage; InstallDriverPackage passes UPDP_UPLOAD_ALWAYS.
		/// </summary>
		private const int UPDP_SILENT_UPLOAD = 0x00000001;
		private const int UPDP_UPLOAD_ALWAYS = 0x00000002;
		private const int UPDP_CHECK_DRIVERSTORE = 0x00000004;

		/// <summary>
		/// Stays null, which the spooler functions take as the local machine; every enumeration,
		/// AddMonitor, AddPrinter and driver call in this class passes it.
		/// </summary>
		private string ServerName { get; }

		/// <summary>
		/// Shared byte pool that GetPrinter rents its PRINTER_INFO_2 buffer from.
		/// </summary>
		private MemoryPool<byte> Pool { get; } = MemoryPool<byte>.Shared;

		public Win32Api()
		{
			this.ServerName = null;
		}

		/// <summary>
		/// Uses the two-call pattern: a sizing call with no buffer, then a call with a buffer of
		/// the reported size. The structures are read one after another from the native block and
		/// returned as a managed array.
		/// </summary>
		public PRINTPROCESSOR_INFO_1[] EnumPrintProcessors()
		{
			// First call should fail.
			uint cbRequired = 0;
			// win32Error starts as ERROR_INSUFFICIENT_BUFFER so the expected failure of the sizing
			// call leads straight into the allocating branch without reading the last error.
			uint cReturned = 0;
			int win32Error = ERROR_INSUFFICIENT_BUFFER;
			// Empty strings are passed for both the server and environment arguments, with info
			// level 1.
			if (Win32API.EnumPrintProcessors("", "", 1, IntPtr.Zero, 0, ref cbRequired, ref cReturned))
			{
				// The call should fail. If not, this method should report the error.
				win32Error = Marshal.GetLastWin32Error();
			}

			// Check the last Win32 error is we need to do this logic again.
			// With a buffer large enough this logic shouldn't be necessary
			if (win32Error == ERROR_INSUFFICIENT_BUFFER)
			{
				// cbRequired now holds the byte count reported by the sizing call; it is also
				// passed as the buffer size in the second call.
				IntPtr pAddr = Marshal.AllocHGlobal((int)cbRequired);
				// Call EnumPrintProcessors_1 now as we know we have enough memory,
				// we reserved.
				if (Win32API.EnumPrintProcessors("", "", 1, pAddr, cbRequired, ref cbRequired, ref cReturned))
				{
					// cReturned is only meaningful after the successful second call, so the array
					// is sized here rather than after the first call.
					PRINTPROCESSOR_INFO_1[] pInfo = new PRINTPROCESSOR_INFO_1[cReturned];

					// Win32 returned an array of structures. We need to copy that array
					// and put every item in that array in our return list.
					long lOffset = pAddr.ToInt64();
					// Get the type by reflection. We need that to marshal the structure.
					Type type = typeof(PRINTPROCESSOR_INFO_1);
					// Structures lie back to back in the native block, so item i starts at pAddr +
					// i * increment; with an increment of 16, the third item (i = 2) starts 32
					// bytes in.
					int increment = Marshal.SizeOf(type);

					// loop now
					for (int i = 0; i < cReturned; i++)
					{
						// PtrToStructure converts the native strings the structure points to into
						// managed strings while the block is still allocated, which is why the
						// free comes only after the loop.
						pInfo[i] = (PRINTPROCESSOR_INFO_1)Marshal.PtrToStructure(new IntPtr(lOffset), type);
						// increment the offset so we can read the next item.
						lOffset += increment;
					}

					// We don't need the native buffer anymore so free the memory that was 
					// consumed.
					Marshal.FreeHGlobal(pAddr);

					return pInfo;
				}
				else
				{
					// Second call failed: its own error code replaces the preset one, so the
					// exception reports the real cause.
					win32Error = Marshal.GetLastWin32Error();
				}
			}

			// Reached when the sizing call reported anything other than insufficient buffer, or
			// when the filled call failed.
			if (Sioux.IsError)
			{
				Sioux.Error($"EnumPrintProcessors - Win32Error : {win32Error}");
			}
			throw new Win32Exception(win32Error);
		}

		/// <summary>
		/// Lists port monitors at info level 2 with the same size-then-fill sequence, converting
		/// each MONITOR_INFO_2 from the native block before freeing it.
		/// </summary>
		public MONITOR_INFO_2[] EnumMonitors()
		{
			uint pcbNeeded = 0;
			uint pcMonitorsReturned = 0;

			if (Win32API.EnumMonitors(this.ServerName, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcMonitorsReturned))
			{
				return null; // If this method doesn't fail, there is no port
			}

			// Only ERROR_INSUFFICIENT_BUFFER leads to the second call; any other code is logged
			// and thrown below.
			int ErrorCode = Marshal.GetLastWin32Error();
			if (ErrorCode == ERROR_INSUFFICIENT_BUFFER)
			{
				IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);
				if (Win32API.EnumMonitors(this.ServerName, 2, pAddr, pcbNeeded, ref pcbNeeded, ref pcMonitorsReturned))
				{
					// Item i is read at pAddr + i * SizeOf(MONITOR_INFO_2).
					MONITOR_INFO_2[] monitors = new MONITOR_INFO_2[pcMonitorsReturned];
					long offset = pAddr.ToInt64();
					Type type = typeof(MONITOR_INFO_2);
					int increment = Marshal.SizeOf(type);
					for (uint i = 0; i < pcMonitorsReturned; i++)
					{
						monitors[i] = (MONITOR_INFO_2)Marshal.PtrToStructure(new IntPtr(offset), type);
						offset += increment;
					}
					Marshal.FreeHGlobal(pAddr);
					return monitors;
				}
				// Takes the error from the failed second call, replacing the insufficient-buffer
				// code.
				ErrorCode = Marshal.GetLastWin32Error();
			}
			if (Sioux.IsError) Sioux.Error($"EnumMonitors - Win32Error : {ErrorCode}");
			throw new Win32Exception(ErrorCode);
		}

		/// <summary>
		/// Maps the filter onto spooler enumeration flags and keeps only the printer names. For
		/// example, Local alone gives 2, Local|Network gives 2 | 4 = 6, and All also gives 6.
		/// </summary>
		public List<string> EnumPrinters(PrinterTypeFilter filter)
		{
			// PRINTER_ENUM_LOCAL (2) and PRINTER_ENUM_CONNECTIONS (4); All is 0, so it is tested by equality.
			uint flags = filter == PrinterTypeFilter.All ? 2u | 4u : (filter.HasFlag(PrinterTypeFilter.Local) ? 2u : 0u) | (filter.HasFlag(PrinterTypeFilter.Network) ? 4u : 0u);
			// The PRINTER_INFO_2 array comes back fully converted to managed values, so no native
			// memory outlives this projection.
			return EnumPrinters2(flags).Select(p => p.pPrinterName).ToList();
		}

		/// <summary>
		/// Returns the local printers whose port list contains portName. The comparison is per
		/// entry, trimmed and case-insensitive: "LPT1:, LPT2:" matches "lpt2:". Printers with a
		/// null port name are skipped.
		/// </summary>
		public List<string> EnumPortPrinters(string portName)
		{
			// A printer pooled on several ports lists them separated by commas.
			return EnumPrinters2(2u)
				.Where(p => p.pPortName != null && p.pPortName.Split(',').Any(port => string.Equals(port.Trim(), portName, StringComparison.OrdinalIgnoreCase)))
				.Select(p => p.pPrinterName)
				.ToList();
		}

		/// <summary>
		/// Shared by EnumPrinters and EnumPortPrinters. It returns an empty array when the sizing
		/// call itself succeeds, and throws on any other error. It frees the native block in the
		/// finally, whether conversion succeeded or threw.
		/// </summary>
		private PRINTER_INFO_2[] EnumPrinters2(uint flags)
		{
			uint pcbNeeded = 0;
			uint pcReturned = 0;
			if (Win32API.EnumPrinters(flags, this.ServerName, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
			{
				return Array.Empty<PRINTER_INFO_2>(); // nothing to list
			}

			// Unlike the other enumerations, a sizing failure other than insufficient buffer is
			// thrown here without being logged.
			int ErrorCode = Marshal.GetLastWin32Error();
			if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
			{
				throw new Win32Exception(ErrorCode);
			}

			IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);
			try
			{
				// pcbNeeded is passed both as the buffer size and as the out size; a second
				// failure, for example when printers were added between the calls, is logged and
				// thrown.
				if (!Win32API.EnumPrinters(flags, this.ServerName, 2, pAddr, pcbNeeded, ref pcbNeeded, ref pcReturned))
				{
					ErrorCode = Marshal.GetLastWin32Error();
					if (Sioux.IsError) Sioux.Error($"EnumPrinters - Win32Error : {ErrorCode}");
					throw new Win32Exception(ErrorCode);
				}
				// Each PRINTER_INFO_2 is converted with the generic PtrToStructure, which copies
				// its strings into managed memory before the finally frees the block.
				var printers = new PRINTER_INFO_2[pcReturned];
				var offset = pAddr.ToInt64();
				int increment = Marshal.SizeOf(typeof(PRINTER_INFO_2));
				for (int i = 0; i < pcReturned; i++)
				{
					printers[i] = Marshal.PtrToStructure<PRINTER_INFO_2>(new IntPtr(offset));
					offset += increment;
				}
				return printers;
			}
			finally
			{
				// Runs on success and on every exception after the allocation, so the block is
				// never left allocated.
				Marshal.FreeHGlobal(pAddr);
			}
		}

		/// <summary>
		/// Returns null when no printer has this name.
		/// </summary>
		public unsafe IPrinterInfo GetPrinter(string name)
		{
			// Opening with PRINTER_ALL_ACCESS needs administrative rights on the printer; an
			// access-denied failure is thrown as a Win32Exception, not mapped to null.
			var pConstraints = new PRINTER_DEFAULTS { DesiredAccess = ACCESS_MASK.PRINTER_ALL_ACCESS };
			// A success result with a zero handle is treated like a failure, and the last error
			// decides between returning null and throwing.
			if (!OpenPrinter(name, out var hPrinter, ref pConstraints) || hPrinter == IntPtr.Zero)
			{
				int ErrorCode = Marshal.GetLastWin32Error();
				if (ErrorCode == ERROR_INVALID_PRINTER_NAME) return null;
				throw new Win32Exception(ErrorCode);
			}
			try
			{
				// Sizing call with a null buffer: its return value is ignored, and only
				// ERROR_INSUFFICIENT_BUFFER is accepted as the outcome.
				Win32API.GetPrinter(hPrinter, 2, null, 0, out uint pcbNeeded);
				int ErrorCode = Marshal.GetLastWin32Error();
				if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
				{
					throw new Win32Exception(ErrorCode);
				}
				// The pool may hand back a larger block than requested, so pcbNeeded, not the
				// rented length, is passed as the buffer size and to FromBuffer.
				using (var buffer = this.Pool.Rent((int)pcbNeeded))
				fixed (byte* ptr = buffer.Memory.Span)
				{
					// The span stays pinned by the fixed statement for both this call and
					// FromBuffer, and the rented block is only returned to the pool when the using
					// scope ends.
					if (!Win32API.GetPrinter(hPrinter, 2, ptr, pcbNeeded, out pcbNeeded))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
					// Win32PrinterInfo.FromBuffer receives the pinned pointer and the byte count
					// the second call reported.
					return Win32PrinterInfo.FromBuffer(ptr, (int)pcbNeeded);
				}
			}
			finally
			{
				// The printer handle is closed on every path after a successful open, including
				// when FromBuffer or either GetPrinter call throws.
				ClosePrinter(hPrinter);
			}
		}

		/// <summary>
		/// The port monitor DLL ships in the application's lib folder.
		/// </summary>
		public string GetInstallablePortMonitorDllLocation()
		{
			// %lib% is resolved by PathEnv.MapPath; both AddMonitor and
			// GetInstallablePortMonitorVersion rely on this path.
			return Path.Combine(PathEnv.MapPath("%lib%"), "PortMonitor.dll");
		}

		/// <summary>
		/// Adds a port through the Local Port XcvMonitor by sending the port name as a
		/// null-terminated UTF-16 buffer with the AddPort command. It returns 0 on success and
		/// throws with the status code otherwise.
		/// </summary>
		public int AddLocalPort(string portName)
		{
			// Administer access on the XcvMonitor handle is needed for the AddPort command.
			var pConstraints = new PRINTER_DEFAULTS { pDevMode = IntPtr.Zero, DesiredAccess = (ACCESS_MASK)SERVER_ACCESS_ADMINISTER };
			var hPrinter = IntPtr.Zero;
			// OpenPrinterA reports failure as 0, and the handle itself comes back through
			// hPrinter.
			var pConstraintsHandle = OpenPrinterA(",XcvMonitor Local Port", ref hPrinter, pConstraints);
			if (pConstraintsHandle == 0)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			// The buffer must carry its own terminator; a name that already ends in \0 is not
			// given a second one.
			if (!portName.EndsWith("\0", StringComparison.Ordinal))
			{
				portName += '\0';
			}
			// Two bytes per UTF-16 char including the terminator: "LPT9:" becomes 6 chars, so 12
			// bytes.
			var size = (uint)(portName.Length * 2);
			var buffer = Marshal.AllocHGlobal((int)size);
			Marshal.Copy(portName.ToCharArray(), 0, buffer, portName.Length);

			uint pcbNeeded;
			uint pdwStatus;
			// The return value of XcvData is not checked; success is judged only from pdwStatus
			// below.
			XcvData(hPrinter, "AddPort", buffer, size, IntPtr.Zero, 0, out pcbNeeded, out pdwStatus);
			// The handle and buffer are released before the status is inspected, so the throw
			// below leaves nothing open.
			ClosePrinter(hPrinter);
			Marshal.FreeHGlobal(buffer);

			if (pdwStatus != 0)
			{
				throw new Win32Exception((int)pdwStatus);
			}

			return (int)pdwStatus;
		}

		/// <summary>
		/// Creates a Standard TCP/IP port through its XcvMonitor. The port name doubles as the IP
		/// address and host address, and the port uses RAW on 9100 with SNMP. The native structure
		/// buffer and the handle are each released in their own finally.
		/// </summary>
		public void AddTcpIpPort(string portName)
		{
			// The terminator is appended before the name is copied into sztPortName, sztIPAddress
			// and sztHostAddress.
			if (!portName.EndsWith("\0", StringComparison.Ordinal))
			{
				portName += '\0';
			}

			var pConstraints = new PRINTER_DEFAULTS { pDevMode = IntPtr.Zero, DesiredAccess = (ACCESS_MASK)SERVER_ACCESS_ADMINISTER };
			var hPrinter = IntPtr.Zero;
			var result = OpenPrinterA(",XcvMonitor Standard TCP/IP Port", ref hPrinter, pConstraints);
			if (result == 0)
			{
				throw new InvalidOperationException("Failed to open Standard TCP/IP port: Win32API.OpenPrinterA(\",XcvMonitor Standard TCP/IP Port\", ref hPrinter, def); returned false.");
			}

			try
			{
				//hPrinter should contain the "printerHandle"
				var portData = new PortData
				{
					dwVersion = 1,
					dwProtocol = 1, // RAW protocol
					dwPortNumber = 9100, // Standard RAW port
					dwReserved = 0,
					sztPortName = portName,
					sztIPAddress = portName,
					sztSNMPCommunity = "public",
					dwSNMPEnabled = 1, // Enabled
					dwSNMPDevIndex = 1, // Printer SNMP index usually 1
					sztHostAddress = portName
				};

				// cbSize must carry the marshalled size of PortData, so it is filled in only after
				// Marshal.SizeOf has measured the structure.
				uint portSize = (uint)Marshal.SizeOf(portData);
				portData.cbSize = portSize;

				var portBuffer = Marshal.AllocHGlobal((int)portSize);
				// Marshals the structure, strings included, into the unmanaged block that XcvDataW
				// reads.
				Marshal.StructureToPtr(portData, portBuffer, true);

				try
				{
					// Step 4: Call XcvData once AddPort to add the new port
					if (!XcvDataW(hPrinter, "AddPort", portBuffer, portSize, out _, 0, out _, out var err))
					{
						// err is the status the monitor wrote back; it is included in the message
						// instead of a Win32Exception.
						throw new InvalidOperationException("Could not add port (error code " + err + ")!");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(portBuffer);
				}
			}
			finally
			{
				ClosePrinter(hPrinter);
			}
		}

		/// <summary>
		/// Lists ports at info level 2 with the size-then-fill sequence. A sizing call that
		/// unexpectedly succeeds is reported as an exception, not an empty result.
		/// </summary>
		public PORT_INFO_2[] EnumPorts()
		{
			uint pcbNeeded = 0;
			uint pcReturned = 0;
			if (Win32API.EnumPorts(this.ServerName, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
			{
				throw new System.Exception("EnumPorts should fail!");
			}

			int ErrorCode = Marshal.GetLastWin32Error();
			if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
			{
				throw new Win32Exception(ErrorCode);
			}

			IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

			if (Win32API.EnumPorts(this.ServerName, 2, pAddr, pcbNeeded, ref pcbNeeded, ref pcReturned))
			{
				// tmpAddr walks the block one PORT_INFO_2 at a time, while pAddr keeps the start
				// for FreeHGlobal.
				IntPtr tmpAddr = pAddr;
				var ports = new PORT_INFO_2[pcReturned];
				for (int i = 0; i < pcReturned; i++)
				{
					ports[i] = (PORT_INFO_2)Marshal.PtrToStructure(tmpAddr, typeof(PORT_INFO_2));
					tmpAddr = (IntPtr)(tmpAddr.ToInt64() + Marshal.SizeOf(typeof(PORT_INFO_2)));
				}
				Marshal.FreeHGlobal(pAddr);
				return ports;
			}

			if (Sioux.IsError) Sioux.Error($"EnumPorts - Win32Error : {ErrorCode}");
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Enumerates installed drivers at level 2 for the default environment (null) using the
		/// same size-then-fill sequence as the other enumerations.
		/// </summary>
		public DRIVER_INFO_2[] EnumPrinterDrivers()
		{
			uint pcbNeeded = 0;
			uint pcReturned = 0;
			// A success here means nothing needed sizing and is thrown as an exception.
			if (Win32API.EnumPrinterDrivers(this.ServerName, null, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
			{
				throw new System.Exception("EnumPrinters should fail!");
			}


			int ErrorCode = Marshal.GetLastWin32Error();
			if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
			{
				throw new Win32Exception(ErrorCode);
			}

			IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

			if (Win32API.EnumPrinterDrivers(this.ServerName, null, 2, pAddr, pcbNeeded, ref pcbNeeded, ref pcReturned))
			{
				// Item i is read at pAddr + i * SizeOf(DRIVER_INFO_2); the block is freed once
				// every item has been converted.
				DRIVER_INFO_2[] ret = new DRIVER_INFO_2[pcReturned];
				var offset = pAddr.ToInt64();
				Type type = typeof(DRIVER_INFO_2);
				int increment = Marshal.SizeOf(type);
				for (var i = 0; i < pcReturned; i++)
				{
					ret[i] = (DRIVER_INFO_2)Marshal.PtrToStructure(new IntPtr(offset), type);
					offset += increment;
				}
				Marshal.FreeHGlobal(pAddr);

				return ret;
			}

			if (Sioux.IsError) Sioux.Error($"EnumPrintDrivers - Win32Error : {ErrorCode}");
			throw new Win32Exception(ErrorCode);
		}

		/// <summary>
		/// Same sequence as EnumPrinterDrivers, but at info level 6, returning DRIVER_INFO_6
		/// structures.
		/// </summary>
		public DRIVER_INFO_6[] EnumPrinterDrivers6()
		{
			//Details: http://msdn.microsoft.com/en-us/library/windows/desktop/dd162730(v=vs.85).aspx

			uint pcbNeeded = 0;
			// pcReturned is filled by the second call and sizes the result array.
			uint pcReturned = 0;
			if (Win32API.EnumPrinterDrivers(this.ServerName, null, 6, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
			{
				throw new System.Exception("EnumPrinters6 should fail!");
			}


			// Any code other than insufficient buffer from the sizing call ends the method here
			// without logging.
			int ErrorCode = Marshal.GetLastWin32Error();
			if (ErrorCode != ERROR_INSUFFICIENT_BUFFER)
			{
				throw new Win32Exception(ErrorCode);
			}

			IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

			if (Win32API.EnumPrinterDrivers(this.ServerName, null, 6, pAddr, pcbNeeded, ref pcbNeeded, ref pcReturned))
			{
				// Structures are converted at offsets of SizeOf(DRIVER_INFO_6) from the start of
				// the block.
				var result = new DRIVER_INFO_6[pcReturned];
				var offset = pAddr.ToInt64();
				var type = typeof(DRIVER_INFO_6);
				var increment = Marshal.SizeOf(type);
				for (int i = 0; i < pcReturned; i++)
				{
					result[i] = (DRIVER_INFO_6)Marshal.PtrToStructure(new IntPtr(offset), type);
					offset += increment;
				}
				Marshal.FreeHGlobal(pAddr);

				return result;
			}

			if (Sioux.IsError) Sioux.Error($"EnumPrintDrivers6 - Win32Error : {ErrorCode}");
			throw new Win32Exception(ErrorCode);
		}

		/// <summary>
		/// Uploads a driver package to the driver store, then installs the named driver from the
		/// path the upload returns. Each step throws InvalidOperationException on failure, wrapping
		/// a Win32Exception built from the returned code.
		/// </summary>
		public unsafe void InstallDriverPackage(string driverName, string infPath, string environment)
		{
			IntPtr ptrZero = IntPtr.Zero;

			if(Sioux.IsInfo) Sioux.Info("Uploading Printer Driver Package '"+driverName + "' (env " + environment + ") from '"+infPath+"' ...");

			// Fixed 2048-char stack buffer receives the uploaded path; buffLenFromWin32Api carries
			// its capacity in and the written length out.
			Span<char> buffer = stackalloc char[2048];
			int verificationResult;
			ulong buffLenFromWin32Api = 2048;
			fixed (char* p = &buffer.GetPinnableReference())
			{
				verificationResult = UploadPrinterDriverPackage(this.ServerName, infPath, environment, UPDP_UPLOAD_ALWAYS, ptrZero, p, ref buffLenFromWin32Api);
			}
			// The function reports errors through its return value, not the last Win32 error, so
			// the code is taken from verificationResult.
			if (verificationResult != 0)
			{
				throw new InvalidOperationException($"Failed to UploadPrinterDriverPackage(driverName='{driverName}', infPath='{infPath}', env='{environment}'): Result code: {verificationResult}", new Win32Exception(verificationResult));
			}
			if (buffLenFromWin32Api == 0)
			{
				throw new InvalidOperationException("Failed to UploadPrinterDriverPackage(driverName='" + driverName + "', infPath='" + infPath + "', env='" + environment + "'): empty buffer returned!");
			}
			// A reported length above 2048 would slice past the stack buffer, so it is rejected
			// before Slice.
			if (buffLenFromWin32Api > 2048)
			{
				throw new InvalidOperationException($"Failed to UploadPrinterDriverPackage(driverName='{driverName}', infPath='{infPath}', env='{environment}'): buffLen {buffLenFromWin32Api} is greater than allocated capacity {2048} !");
			}

			// Win32API returns size + '\0'
			int driverPathLength = checked((int) buffLenFromWin32Api - 1);
			// The reported length includes the terminator: a 40-char path comes back as 41, and
			// the slice keeps 40 chars.
			var driverPath = buffer.Slice(0, driverPathLength).ToString();
			if (string.IsNullOrWhiteSpace(driverPath))
			{
				throw new InvalidOperationException("Failed to UploadPrinterDriverPackage(driverName='" + driverName + "', infPath='" + infPath + "', env='" + environment + "'): empty path returned!");
			}

			if(Sioux.IsInfo) Sioux.Info("Installing Printer Driver Package '"+driverName + "' (env " + environment + ") uploaded to '"+driverPath+"'...");
			// Installs from the uploaded driver-store path, not from infPath, with flags 0.
			int installResult = InstallPrinterDriverFromPackage(this.ServerName, driverPath, driverName, environment, 0);
			if (installResult != 0)
			{
				throw new InvalidOperationException($"Failed to InstallPrinterDriverFromPackage(driverName='{driverName}', infPath='{infPath}', env='{environment}') with target '{driverPath}'. Result code: {installResult}", new Win32Exception(installResult));
			}
			if(Sioux.IsInfo) Sioux.Info("Installed Printer Driver Package '"+driverName + "' (env " + environment + ") from '"+driverPath+"'...");
		}

		/// <summary>
		/// Installs the port monitor from the lib folder. Returns false without throwing when the
		/// DLL is missing or AddMonitor fails. A failed copy into System32 is only logged, and
		/// installation is still attempted.
		/// </summary>
		public bool AddMonitor()
		{
			string portMonitorLocation = this.GetInstallablePortMonitorDllLocation();
			if (!File.Exists(portMonitorLocation))
			{
				if (Sioux.IsError) Sioux.Error("Unable to find PortMonitor.dll located at " + portMonitorLocation);
				return false;
			}

			// local starts as the source path so the copy-failure log has a value even if
			// Path.Combine throws.
			var local = portMonitorLocation;

			// Copy PortMonitor.dll to System32 folder.
			var file = new FileInfo(portMonitorLocation);

			try
			{
				// The copy is skipped when a file of the same name is already in System32, so an
				// older copy there is not replaced.
				local = Path.Combine(@"C:\Windows\System32", file.Name);
				if (!File.Exists(local))
				{
					if (Sioux.IsDebug) Sioux.Debug("Copying [" + portMonitorLocation + "] to [" + local + "]");
					File.Copy(portMonitorLocation, local);
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error("Unable to copy [" + portMonitorLocation + "] to [" + local + "] : " + e.Message);
			}

			// pDLLName carries only the file name, so the call relies on the copy in System32, not
			// on the lib path.
			var monitorInfo = new MONITOR_INFO_2
			{
				pName = "Watchdoc Universal Print Port",
				pEnvironment = null,
				pDLLName = file.Name
			};
			try
			{
				if (Sioux.IsDebug) Sioux.Debug("Trying to install the PrintMonitor [" + monitorInfo.pName + " - " + monitorInfo.pEnvironment + " - " + monitorInfo.pDLLName + "]");
				// A zero result is a failure; the last Win32 error is wrapped only to format the
				// log message.
				var res = Win32API.AddMonitor(this.ServerName, 2, ref monitorInfo);
				if (res == 0)
				{
					var w32Exception = new Win32Exception(Marshal.GetLastWin32Error());

					if (Sioux.IsError) Sioux.Error($"Adding the PortMonitor failed : {w32Exception.Message} [{w32Exception.NativeErrorCode} - {w32Exception.ErrorCode}]");
					return false; // Unable to install port monitor
				}
				return true;
			}
			catch (Exception e)
			{
				// Reached only if the call above threw rather than returned 0; the same AddMonitor
				// call is attempted once more, and any second exception also yields false.
				if (Sioux.IsError) Sioux.Error("Adding the PortMonitor failed : " + e.Message);
				try
				{
					if (Sioux.IsDebug) Sioux.Debug("Trying Step #2");
					var res = Win32API.AddMonitor(this.ServerName, 2, ref monitorInfo);
					if (res == 0)
					{
						var Err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
						if (Sioux.IsError) Sioux.Error("Adding the PortMonitor failed : " + Err);
						return false; // Unable to install port monitor
					}
					return true;
				}
				catch (Exception ex)
				{
					if (Sioux.IsError) Sioux.Error("Adding the PortMonitor failed : " + ex.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// Hands the work to PrintUIEntryW with no window or instance handles and returns without
		/// checking any result.
		/// </summary>
		public void PrintTestPage(string printerName)
		{
			// The printer name is quoted after /n so names containing spaces stay a single
			// argument.
			string cmd = $"/k /n\"{printerName}\"";
			PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);
		}

		/// <summary>
		/// Creates a printer and optionally publishes it. Returns null on success or a readable
		/// error message otherwise; failures are reported as messages, never thrown.
		/// </summary>
		public string AddPrinter(string name, string printProcessor, string port, string driver, string location, string comment, bool isShared, bool isPublished)
		{
			// A shared printer is given its own name as share name; an unshared one gets no share
			// name.
			var info2 = new PRINTER_INFO_2
			{
				pPrinterName = name,
				pPrintProcessor = printProcessor,
				pPortName = port,
				pDriverName = driver,
				pLocation = location,
				pComment = comment,
				Attributes = isShared ? PRINTER_ATTRIBUTES.Shared : PRINTER_ATTRIBUTES.Default,
				pShareName = isShared ? name : null
			};
			var handle = IntPtr.Zero;
			string errorMessage = null;
			try
			{
				// A zero handle means the printer was not created; the message built from the last
				// error is returned at once.
				handle = Win32API.AddPrinter(this.ServerName, 2, ref info2);
				if (handle == IntPtr.Zero)
				{
					int ErrorCode = Marshal.GetLastWin32Error();
					errorMessage = $"{new Win32Exception(ErrorCode).Message} (Error Code: {ErrorCode})";
					// This RPC error code gets extra guidance about sharing and server settings,
					// with the Windows message kept in quotes.
					if (ErrorCode == EPT_S_NOT_REGISTERED)
					{
						errorMessage = "There is an error linked with printer sharing and incompatible server settings. A server reboot may resolve the issue, otherwise try to look for solutions for the following Windows error: \"" + errorMessage + "\"";
					}
					if (Sioux.IsError) Sioux.Error("Adding the Printer failed: '" + errorMessage + "'");
					return errorMessage;
				}

			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("An unexpected exception occured while adding the Printer: '" + ex.Message + "'");
				// Any exception thrown by the call is turned into its message, matching the
				// method's return-a-message convention.
				return ex.Message;
			}
			finally
			{
				// A message set here when ClosePrinter fails is only returned if the try block
				// finished without returning; after an early return, the value already chosen is
				// kept.
				if (handle != IntPtr.Zero)
				{
					int ret = ClosePrinter(handle);
					if (ret == 0)
					{
						int ErrorCode = Marshal.GetLastWin32Error();
						errorMessage = $"{new Win32Exception(ErrorCode).Message} (Error code: {ErrorCode})";
						if (ErrorCode == EPT_S_NOT_REGISTERED)
						{
							errorMessage = "There is an error linked with printer sharing and incompatible server settings. A server reboot may resolve the issue, otherwise try to look for solutions for the following Windows error: \"" + errorMessage + "\"";
						}
					}
				}

			}

			// Publishing needs a shared printer; otherwise a message is returned even though the
			// printer was created.
			if (isPublished)
			{
				if (!isShared)
				{
					return "Could not publish the printer because it is not shared.";
				}
				else
				{
					var pConstraints = new PRINTER_DEFAULTS
					{
						DesiredAccess = ACCESS_MASK.PRINTER_ALL_ACCESS
					};
					IntPtr printerHandle;
					// If the printer cannot be reopened, publishing is silently skipped and the
					// earlier errorMessage is returned.
					if (OpenPrinter(name, out printerHandle, ref pConstraints) && printerHandle != IntPtr.Zero)
						try
						{
							var info = new PRINTER_INFO_7
							{
								dwAction = 1, pszObjectGUID = null
							};
							// Level 7 with command 0 applies the PRINTER_INFO_7 action.
							var result = Win32API.SetPrinter(printerHandle, 7, ref info, 0);
							if (!result)
							{
								//Publish failed
								var ErrorCode = Marshal.GetLastWin32Error();
								// ERROR_IO_PENDING means the action is still in progress, so it is
								// only logged as a warning and treated as success.
								if (ErrorCode != ERROR_IO_PENDING)
								{
									errorMessage = $"{new Win32Exception(ErrorCode).Message} (Error Code: {ErrorCode})";
									if (Sioux.IsError) Sioux.Error("Publish the Printer failed : " + errorMessage);
									return errorMessage;
								}
								if (Sioux.IsWarning) Sioux.Warning($"Got overlap while publishing printer. The action will be taken later... Win32Error is: {new Win32Exception(ErrorCode).Message} (Error Code: {ErrorCode})");
							}
						}
						finally
						{
							ClosePrinter(printerHandle);
						}
				}

			}
			// Null here means creation, closing and any publishing all succeeded.
			return errorMessage;

		}

		/// <summary>
		/// Returns the assembly version of the port monitor DLL in the lib folder, or null when the
		/// file is absent.
		/// </summary>
		public Version GetInstallablePortMonitorVersion()
		{
			var portMonitorLocation = this.GetInstallablePortMonitorDllLocation();
			if (!File.Exists(portMonitorLocation))
			{
				if (Sioux.IsError) Sioux.Error("Unable to find PortMonitor.dll located at " + portMonitorLocation);
				return null;
			}

			// GetAssemblyName reads only assembly metadata, so the DLL must be a .NET assembly; a
			// native DLL makes it throw.
			var info = AssemblyName.GetAssemblyName(portMonitorLocation);
			return info.Version;
		}

		/// <summary>
		/// Returns true only when DeletePrinter reported success; every other path, including a
		/// failed open, logs and throws.
		/// </summary>
		public bool DeletePrinter(string name)
		{
			var pConstraints = new PRINTER_DEFAULTS { DesiredAccess = ACCESS_MASK.PRINTER_ALL_ACCESS };
			var result = 0; // false

			if (OpenPrinter(name, out var hPrinter, ref pConstraints) && hPrinter != IntPtr.Zero)
			{
				try
				{
					// Purge the pending jobs before deleting the printer
					PRINTER_INFO_2 info2 = default;
					// The purge result is not checked, so a failed purge does not stop the
					// deletion attempt.
					Win32API.SetPrinter(hPrinter, 0, ref info2, 3);

					result = Win32API.DeletePrinter(hPrinter); // removes printer from spooler's cache
				}
				finally
				{
					ClosePrinter(hPrinter);
				}
				// The handle is already closed at this point, whether deletion succeeded or not.
				if (result > 0)
					return true;
			}

			if (Sioux.IsError) Sioux.Error($"DeletePrinter - Win32Error : {result}");
			throw new Win32Exception(result);
		}

		/// <summary>
		/// Returns the SetDefaultPrinter result. Running programs are only notified when the change
		/// succeeded and the caller asked for it.
		/// </summary>
		public bool SetDefaultPrinter(string printerName, bool notifyRunningPrograms)
		{
			var result = Win32API.SetDefaultPrinter(printerName);
			if (result && notifyRunningPrograms)
			{
				// Sends the notification with SMTO_NORMAL and waits at most 1000 ms, ignoring the
				// result.
				SendMessageTimeout(new IntPtr(65535), 26, IntPtr.Zero, IntPtr.Zero, SendMessageTimeoutFlags.SMTO_NORMAL, 1000, out _);
			}
			return result;
		}

		/// <summary>
		/// Reads the printer's QueueInstanceId and ChangeID straight from the spooler's registry
		/// key. A missing key yields (Guid.Empty, 0) and is only logged.
		/// </summary>
		public (Guid UniqueId, uint QueueVersion) GetPrinterRegValues(string name)
		{
			//http://msdn.microsoft.com/en-us/library/windows/desktop/dd162844(v=vs.85).aspx

			//HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\'Printer_Name'        User Type        REG_SZ      QueueInstanceId
			//HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\'Printer_Name'        User Type        REG_DWORD   ChangeId

			uint changeId = 0;
			// Guid.Empty stays as the result when the key or the QueueInstanceId value is missing
			// or empty.
			var queueInstanceId = Guid.Empty;
			var printerReg = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\{name}", writable: false);
			if (printerReg != null)
			{
				// A missing ChangeID defaults to 0, and Convert.ToUInt32 turns the registry value
				// into the queue version.
				changeId = Convert.ToUInt32(printerReg.GetValue("ChangeID", defaultValue: 0, options: RegistryValueOptions.None));
				var queueInstanceIdString = printerReg.GetValue("QueueInstanceId", defaultValue: "", options: RegistryValueOptions.None).ToString();
				if (!string.IsNullOrEmpty(queueInstanceIdString))
				{
					// Guid.Parse accepts the braced form stored in the registry but throws
					// FormatException on a malformed value.
					queueInstanceId = Guid.Parse(queueInstanceIdString);
				}
				printerReg.Close();
				if (Sioux.IsDebug) Sioux.Debug($"Found ChangeID {changeId} for Printer '{name}'");
			}
			else
			{
				if (Sioux.IsError) Sioux.Error("Unable to find the Printer Registry '" + name + "' in order to retrieve it's unique ChangeId");
			}
			return (queueInstanceId, changeId);
		}

		/// <summary>
		/// Scans every printer key under the spooler's Printers registry key and returns the Name
		/// value of the first one whose QueueInstanceId matches. Returns an empty string when none
		/// does or the key is missing.
		/// </summary>
		public string GetPrinterNameByQueueInstanceId(Guid queueInstanceId)
		{
			// Empty string, not null, marks "not found", both here and for a matching key without
			// a Name value.
			string res = string.Empty;
			var printersRegistry = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers", writable: false);
			if (printersRegistry != null)
			{
				if (Sioux.IsDebug) Sioux.Debug($"There is {printersRegistry.SubKeyCount} subkeys within the {printersRegistry.Name} key");

				foreach (var key in printersRegistry.GetSubKeyNames())
				{
					var printerRegistry = printersRegistry.OpenSubKey(key, writable: false);
					if (printerRegistry != null)
					{
						var id = printerRegistry.GetValue("QueueInstanceId", defaultValue: "", options: RegistryValueOptions.None);
						if (id != null)
						{
							// Guid.ToString() gives the form without braces, so braces are trimmed
							// from the stored value before the case-insensitive comparison:
							// "{ABC...}" is compared as "abc...".
							string currentPrinterId = id.ToString().TrimStart('{').TrimEnd('}');
							if (currentPrinterId.Equals(queueInstanceId.ToString(), StringComparison.InvariantCultureIgnoreCase))
							{
								res = (string)printerRegistry.GetValue("Name", defaultValue: string.Empty, options: RegistryValueOptions.None);
							}
						}
						// Each subkey is closed before moving on, and the loop stops at the first
						// match with a non-empty name.
						printerRegistry.Close();
						if (!string.IsNullOrEmpty(res))
						{
							break;
						}
					}
				}
				printersRegistry.Close();
			}
			else
			{
				if (Sioux.IsError) Sioux.Error("Unable to find the Printers Registry 'SYSTEM\\CurrentControlSet\\Control\\Print\\Printers' in order to find a printer by its ChangeId");
			}
			return res;
		}

		public string GetDefaultPrinterName()
		{
			// A new PrinterSettings refers to the default printer, so its PrinterName is the
			// current default.
			var oPrint = new PrinterSettings();
			return oPrint.PrinterName;
		}

		/// <summary>
		/// Writes the printer's PRINTER_INFO_2 back at level 2 with the pDevMode pointer taken from
		/// the Win32PrinterInfo. The finally always frees that DEVMODE block, even when opening or
		/// setting fails, so the printer info must not be used again after this call.
		/// </summary>
		public void SetPrinter(string printerName, IPrinterInfo printer)
		{
			Contract.NotNullOrEmpty(printerName, "printerName");
			Contract.NotNull(printer, "printer");

			// Only Win32PrinterInfo is accepted, since its Info2 and native pDevMode are what
			// SetPrinter sends.
			var toFree = printer as Win32PrinterInfo;
			if (toFree == null)
			{
				throw new ArgumentException("Unexpected printer type", nameof(printer));
			}

			var devModePointer = toFree.pDevMode;

			var printerPtr = IntPtr.Zero;

			try
			{
				// Get the Printer
				var defaultPrinter = new PRINTER_DEFAULTS
				{
					DesiredAccess = ACCESS_MASK.PRINTER_ALL_ACCESS
				};

				// Unlike GetPrinter, an invalid name is not mapped to null here; every open
				// failure throws.
				if (!OpenPrinter(printerName, out printerPtr, ref defaultPrinter))
				{
					var ErrorCode = Marshal.GetLastWin32Error();
					throw new Win32Exception(ErrorCode);
				}

				// Info2 is copied into a local so pDevMode can be replaced without touching the
				// printer info object's own structure.
				var info2 = toFree.Info2;
				info2.pDevMode = devModePointer;

				if (!Win32API.SetPrinter(printerPtr, 2, ref info2, 0))
				{
					var ErrorCode = Marshal.GetLastWin32Error();
					throw new Win32Exception(ErrorCode);
				}
			}
			finally
			{
				// printerPtr stays IntPtr.Zero if OpenPrinter never set it, so ClosePrinter is
				// only called on a real handle.
				if (printerPtr != IntPtr.Zero)
				{
					ClosePrinter(printerPtr);
				}
				if (devModePointer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(devModePointer);
				}
			}
		}

		/// <summary>
		/// Reads the printer, changes only the settings whose argument is not null, and writes it
		/// back with SetPrinter. true maps to Color or Vertical, false to Monochrome or Simplex.
		/// </summary>
		public void SetColorAndDuplex(string printerName, bool? isColor, bool? isDuplex)
		{
			var printerInfo = this.GetPrinter(printerName);

			if (printerInfo != null)
			{
				if (isColor != null)
				{
					printerInfo.ColorMode = isColor.Value ? DevModeColor.Color : DevModeColor.Monochrome;
				}
				if (isDuplex != null)
				{
					printerInfo.DuplexMode = isDuplex.Value ? DevModeDuplex.Vertical : DevModeDuplex.Simplex;
				}
			}

			// Runs even when GetPrinter returned null for an unknown name, so null is then handed
			// to SetPrinter.
			this.SetPrinter(printerName, printerInfo);
		}
	}
}
