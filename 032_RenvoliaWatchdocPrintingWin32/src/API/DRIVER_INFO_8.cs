/*
 * Converts a printer driver description between a native sequential record and this managed
 * struct. ReadFromNative copies one native record with Marshal.PtrToStructure and decodes its four
 * double-null-terminated string-list pointers into string arrays. The IntPtr overload first finds
 * the record at a given index in a contiguous native array. MarshalManagedToNative works the other
 * way: it packs the four lists into one HGlobal scratch buffer, points the native fields into it,
 * and stores that buffer in m_scratchBuffer. Because this is a struct, CleanUpManagedData must
 * then be called on that same value once the native record is no longer used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Contains a printer driver's path and file name. The type of driver to install is specified in the Level parameter. This parameter must be 8. Note that an administrator must install all files with no read-only attributes.</summary>
	/// <seealso cref="https://docs.microsoft.com/en-us/windows/win32/printdocs/driver-info-2"/>
	[DebuggerDisplay("Name={" + nameof(Name) + "}, Version={" + nameof(Version) + "}, MgfName={" + nameof(MfgName) + "}")]
	public struct DRIVER_INFO_8
	{

		public uint Version;
		public string? Name;
		public string? Environment;
		public string? DriverPath;
		public string? DataFile;
		public string? ConfigFile;
		public string? HelpFile;
		public string[]? DependentFiles;
		public string? MonitorName;
		public string? DefaultDataType;
		public string[]? PreviousNames;

		/// <summary>
		/// Kept raw as read from native, and decoded on demand by DriverDate.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.FILETIME ftDriverDate;

		private ulong dwlDriverVersion;

		public string? MfgName;
		public string? OEMUrl;
		public string? HardwareID;
		public string? Provider;
		public string? PrintProcessor;
		public string? VendorSetup;
		public string[]? ColorProfiles;
		public string? InfPath;

		public uint PrinterDriverAttributes;
		public string[]? CoreDriverDependencies;

		private System.Runtime.InteropServices.ComTypes.FILETIME ftMinInboxDriverVerDate;
		private ulong dwlMinInboxDriverVerVersion;
		/// <summary>
		/// HGlobal block that holds the packed string lists after MarshalManagedToNative; it is
		/// owned here until CleanUpManagedData frees it.
		/// </summary>
		private IntPtr m_scratchBuffer;

		//read from native driver info structure
		public static unsafe void ReadFromNative(void* ptr, out DRIVER_INFO_8 di8)
		{
			//@@@ WARNING: WE ASSUME UNICODE STRINGS IN THE NATIVE STRINGS!

			NATIVE tmp = Marshal.PtrToStructure<NATIVE>(new IntPtr(ptr));

			di8.Version = tmp.cVersion;
			di8.Name = tmp.pName;
			di8.Environment = tmp.pEnvironment;
			di8.DriverPath = tmp.pDriverPath;
			di8.DataFile = tmp.pDataFile;
			di8.ConfigFile = tmp.pConfigFile;
			di8.HelpFile = tmp.pHelpFile;
			di8.DependentFiles = Spool32API.DecodeMultiSz(tmp.pDependentFiles);
			di8.MonitorName = tmp.pMonitorName;
			di8.DefaultDataType = tmp.pDefaultDataType;
			di8.PreviousNames = Spool32API.DecodeMultiSz(tmp.pszzPreviousNames);
			di8.ftDriverDate = tmp.ftDriverDate;
			di8.dwlDriverVersion = tmp.dwlDriverVersion;
			di8.MfgName = tmp.pszMfgName;
			di8.OEMUrl = tmp.pszOEMUrl;
			di8.HardwareID = tmp.pszHardwareID;
			di8.Provider = tmp.pszProvider;
			di8.PrintProcessor = tmp.pszPrintProcessor;
			di8.VendorSetup = tmp.pszVendorSetup;
			di8.ColorProfiles = Spool32API.DecodeMultiSz(tmp.pszzColorProfiles);
			di8.InfPath = tmp.pszInfPath;
			di8.PrinterDriverAttributes = tmp.dwPrinterDriverAttributes;
			di8.CoreDriverDependencies = Spool32API.DecodeMultiSz(tmp.pszzCoreDriverDependencies);
			di8.ftMinInboxDriverVerDate = tmp.ftMinInboxDriverVerDate;
			di8.dwlMinInboxDriverVerVersion = tmp.dwlMinInboxDriverVerVersion;

			// A value read from native owns no scratch buffer, so CleanUpManagedData does nothing
			// on it.
			di8.m_scratchBuffer = IntPtr.Zero;
		}

		//read from native driver info array (struct array allocated on native heap)
		public static void ReadFromNative(IntPtr ptr, int index, out DRIVER_INFO_8 di8)
		{
			unsafe
			{
				// Byte offset is index times SIZE_OF, so index 3 reads 600 bytes past ptr; the
				// checked multiplication and addition throw OverflowException instead of wrapping
				// to an unrelated address.
				void* sptr = (void*)checked(unchecked((nuint)ptr.ToPointer()) + unchecked((nuint)checked(index * NATIVE.SIZE_OF)));
				ReadFromNative(sptr, out di8);
			}
		}

		/// <summary>native part</summary>
		/// <see cref="https://docs.microsoft.com/en-us/windows/win32/api/winspool/ns-winspool-_driver_info_2a"/>
		/// <see cref="https://docs.microsoft.com/en-us/windows/win32/api/winspool/ns-winspool-_driver_info_2w"/>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct NATIVE
		{
			/// <summary>
			/// Byte stride that the indexed ReadFromNative uses to step between records.
			/// </summary>
			public const int SIZE_OF = 200;
			public uint cVersion;
			/// <summary>
			/// With CharSet.Unicode, LPTStr marshals these as pointers to null-terminated UTF-16
			/// strings.
			/// </summary>
			[MarshalAs(UnmanagedType.LPTStr)] public string? pName;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pEnvironment;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pDriverPath;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pDataFile;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pConfigFile;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pHelpFile;
			/// <summary>
			/// A plain IntPtr because a double-null-terminated list cannot be marshaled as one
			/// string; it is decoded or packed by hand.
			/// </summary>
			public IntPtr pDependentFiles;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pMonitorName;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pDefaultDataType;
			public IntPtr pszzPreviousNames;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftDriverDate;
			public ulong dwlDriverVersion;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszMfgName;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszOEMUrl;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszHardwareID;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszProvider;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszPrintProcessor;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszVendorSetup;
			public IntPtr pszzColorProfiles;
			[MarshalAs(UnmanagedType.LPTStr)] public string? pszInfPath;
			public uint dwPrinterDriverAttributes;
			public IntPtr pszzCoreDriverDependencies;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftMinInboxDriverVerDate;
			public ulong dwlMinInboxDriverVerVersion;
		}

		#region managed structure -> native structure

		internal void MarshalManagedToNative(out NATIVE tmp)
		{
			var scratchBuffer = IntPtr.Zero;

			try
			{
				//calculate the capacity we need for buffer
				int mstringsize1 = ComputeMultiStringCapacity(DependentFiles);
				int mstringsize2 = ComputeMultiStringCapacity(PreviousNames);
				int mstringsize3 = ComputeMultiStringCapacity(ColorProfiles);
				int mstringsize4 = ComputeMultiStringCapacity(CoreDriverDependencies);

				checked
				{
					// The checked block makes an oversized total throw OverflowException before
					// anything is allocated; bufsize converts UTF-16 chars to bytes.
					int mstringsize = mstringsize1 + mstringsize2 + mstringsize3 + mstringsize4;
					int bufsize = 2 * mstringsize;
					scratchBuffer = Marshal.AllocHGlobal(bufsize);

					//copy unicode stuff into scratch buffer
					var algnBuff = scratchBuffer;
					int capacity = bufsize;
					// Each append advances algnBuff and shrinks capacity, so the four lists lie
					// end to end in this order; a null list gets a zero pointer and uses no space.
					tmp.pDependentFiles = MultiStringAppend(ref algnBuff, ref capacity, DependentFiles);
					tmp.pszzPreviousNames = MultiStringAppend(ref algnBuff, ref capacity, PreviousNames);
					tmp.pszzColorProfiles = MultiStringAppend(ref algnBuff, ref capacity, ColorProfiles);
					tmp.pszzCoreDriverDependencies = MultiStringAppend(ref algnBuff, ref capacity, CoreDriverDependencies);
				}

				//now set the rest of fields
				tmp.cVersion = Version;
				// Single strings do not go into the scratch buffer; they stay as managed strings
				// in tmp for the marshaler to convert.
				tmp.pName = Name;
				tmp.pEnvironment = Environment;
				tmp.pDriverPath = DriverPath;
				tmp.pDataFile = DataFile;
				tmp.pConfigFile = ConfigFile;
				tmp.pHelpFile = HelpFile;
				tmp.pMonitorName = MonitorName;
				tmp.pDefaultDataType = DefaultDataType;
				tmp.ftDriverDate = ftDriverDate;
				tmp.dwlDriverVersion = dwlDriverVersion;
				tmp.pszMfgName = MfgName;
				tmp.pszOEMUrl = OEMUrl;
				tmp.pszHardwareID = HardwareID;
				tmp.pszProvider = Provider;
				tmp.pszPrintProcessor = PrintProcessor;
				tmp.pszVendorSetup = VendorSetup;
				tmp.pszInfPath = InfPath;
				tmp.dwPrinterDriverAttributes = PrinterDriverAttributes;
				tmp.ftMinInboxDriverVerDate = ftMinInboxDriverVerDate;
				tmp.dwlMinInboxDriverVerVersion = dwlMinInboxDriverVerVersion;

				//let's swap them into field, taking responsibility for freeing those resources.
				m_scratchBuffer = scratchBuffer;
				scratchBuffer = IntPtr.Zero;
			}
			finally
			{
				// Reached only when an exception occurred after allocation; the list pointers are
				// cleared so that none points into freed memory.
				if (scratchBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(scratchBuffer);
					tmp.pDependentFiles = IntPtr.Zero;
					tmp.pszzPreviousNames = IntPtr.Zero;
					tmp.pszzColorProfiles = IntPtr.Zero;
					tmp.pszzCoreDriverDependencies = IntPtr.Zero;
				}
			}
		}

		internal void CleanUpManagedData()
		{
			var scratchBuffer = m_scratchBuffer;
			if (scratchBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(scratchBuffer);
			}
			// Reset so that a second cleanup call does not free the same block again.
			m_scratchBuffer = IntPtr.Zero;
		}

		private static int ComputeMultiStringCapacity(string[]? array)
		{
			if (array is null) return 0;

			// Example: ["ab","c"] needs 1 + 3 + 2 = 6 chars, which is 12 bytes.
			int size = 1; //for last null char
			foreach (var s in array)
			{
				// An empty entry would write a lone null, which ends the native list early, so it
				// is rejected along with null entries.
				if (string.IsNullOrEmpty(s))
				{
					throw new InvalidOperationException("MultiString array cannot contain null or empty strings");
				}
				// Each string takes its own length plus one null char.
				checked { size += (s.Length + 1); }
			}
			return size;
		}

		private static unsafe IntPtr MultiStringAppend(ref IntPtr buffer, ref int remaning, string[]? array)
		{
			if (array is null) return IntPtr.Zero;

			var head = buffer;
			// The span covers only the bytes left in the buffer, so any write past the space
			// reserved by ComputeMultiStringCapacity throws instead of running on.
			var span = new Span<byte>(buffer.ToPointer(), remaning);

			int p = 0;
			foreach (var s in array)
			{
				// Reinterprets the UTF-16 chars as raw bytes, two per char, with no encoding step.
				var bytes = MemoryMarshal.Cast<char, byte>(s.AsSpan());
				bytes.CopyTo(span.Slice(p));
				p += bytes.Length;
				span[p++] = 0;
				span[p++] = 0;
			}

			// Final two-byte null that ends the list; for ["ab","c"] p ends at 12, which matches
			// the reserved capacity.
			span[p++] = 0;
			span[p++] = 0;
			// Advances the shared cursor so the next list starts right after this one.
			buffer += p;
			remaning -= p;

			return head;
		}

		#endregion

		/// <summary>
		/// Treats a value without a driver name as absent, for example a default value.
		/// </summary>
		public bool IsEmpty => Name is null;
		public Version DriverVersion => Spool32API.DecodeVersion(dwlDriverVersion);
		public DateTime DriverDate => Spool32API.DecodeFileTime(ref ftDriverDate);
		public Version MinInboxDriverVersion => Spool32API.DecodeVersion(dwlMinInboxDriverVerVersion);
		public DateTime MinInboxDriverDate => Spool32API.DecodeFileTime(ref ftMinInboxDriverVerDate);

	}
}
