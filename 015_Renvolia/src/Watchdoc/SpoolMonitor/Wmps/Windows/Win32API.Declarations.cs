/*
 * Gathers the native interop for printer administration and driver signature checks. It holds
 * spooler enums and sequential structs that mirror Windows layouts, P/Invoke entry points, two
 * self-releasing SafeHandle types, and two classes that own unmanaged memory for WinVerifyTrust.
 * Every declaration that carries strings marshals them as UTF-16, except OpenPrinterA. Spooler
 * handles come back as raw IntPtr values that nothing here releases, so each one needs its own
 * ClosePrinter.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Windows
{
	using System;
	using System.Drawing.Printing;
	using System.IO;
	using System.Management;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using Microsoft.Win32.SafeHandles;

	/// <summary>
	/// Native declarations of the spooler (winspool.drv), catalog (wintrust.dll) and window (user32.dll)
	/// calls that Win32Api, CATManager and WHQLVerifier make.
	/// </summary>
	public static class Win32API
	{

		/// <summary>
		/// Win32's -1 sentinel handle, which is distinct from the zero that AddPrinter and
		/// SendMessageTimeout return on failure.
		/// </summary>
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		#region Spooler

		[Flags]
		public enum ACCESS_MASK : uint
		{
			/// <summary>
			/// 0x000F000C is STANDARD_RIGHTS_REQUIRED 0xF0000 plus PRINTER_ACCESS_ADMINISTER 0x4
			/// and PRINTER_ACCESS_USE 0x8, for use in PRINTER_DEFAULTS.DesiredAccess.
			/// </summary>
			PRINTER_ALL_ACCESS = 0x000F000C,
		}

		[Flags]
		public enum PRINTER_ATTRIBUTES : uint
		{
			Default = 0x00000000,
			Shared = 0x00000008,
		}

		[Flags]
		public enum DevModeFields : uint
		{
			/// <summary>
			/// These bits tell a driver that dmColor and dmDuplex hold values. To change both, set
			/// COLOR | DUPLEX, which is 0x1800, or the driver may ignore them.
			/// </summary>
			COLOR = 0x00000800,
			DUPLEX = 0x00001000,
		}

		/// <summary>
		/// Sixteen-bit to match dmColor. Monochrome 1 and Color 2 are the DMCOLOR values, and
		/// Unknown 0 is only this enum's default.
		/// </summary>
		public enum DevModeColor : short
		{
			Unknown = 0,
			Monochrome = 1,
			Color = 2,
		}

		/// <summary>
		/// Simplex 1 and Vertical 2 are DMDUP values; a 3 read from a driver casts to an unnamed
		/// member.
		/// </summary>
		public enum DevModeDuplex : short
		{
			Unknown = 0,
			Simplex = 1,
			Vertical = 2,
		}

		[Flags]
		public enum SendMessageTimeoutFlags : uint
		{
			SMTO_NORMAL = 0x0,
		}

		/// <summary>
		/// Public part of DEVMODEW. Two 64-byte names, eighteen shorts, the four-byte dmFields and
		/// thirteen ints make 220 bytes without padding, which is the dmSize value. A driver's
		/// dmDriverExtra private bytes follow it in native memory, so copying this struct from
		/// pDevMode drops them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEVMODE
		{
			/// <summary>
			/// Holds 32 UTF-16 characters inline, terminator included, so a longer name, here or in
			/// dmFormName, is cut to 31 characters.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			public short dmSize;
			public short dmDriverExtra;
			public DevModeFields dmFields;
			public short dmOrientation;
			public short dmPaperSize;
			public short dmPaperLength;
			public short dmPaperWidth;
			public short dmScale;
			public short dmCopies;
			public short dmDefaultSource;
			public short dmPrintQuality;
			public DevModeColor dmColor;
			public DevModeDuplex dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmFormName;
			public short dmLogPixels;
			public int dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;
		}

		/// <summary>
		/// Zero pDatatype and pDevMode leave the printer's own defaults; DesiredAccess carries
		/// rights such as PRINTER_ALL_ACCESS.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public ACCESS_MASK DesiredAccess;
		}

		/// <summary>
		/// Strings marshal as LPWSTR. When read from a GetPrinter buffer, pDevMode points into that
		/// buffer and is valid only while the buffer lives. When passed by ref to AddPrinter or
		/// SetPrinter, the marshaler makes native string copies for the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_2
		{
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public PRINTER_ATTRIBUTES Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_7
		{
			public string pszObjectGUID;
			public uint dwAction;
		}

		/// <summary>
		/// The Enum* calls fill their buffer with pcReturned entries of this kind back to back,
		/// each Marshal.SizeOf wide, with their strings stored after them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTPROCESSOR_INFO_1
		{
			public string pName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct MONITOR_INFO_2
		{
			public string pName;
			public string pEnvironment;
			public string pDLLName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PORT_INFO_2
		{
			public string pPortName;
			public string pMonitorName;
			public string pDescription;
			public uint fPortType;
			public uint Reserved;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DRIVER_INFO_2
		{
			public uint cVersion;
			public string pName;
			public string pEnvironment;
			public string pDriverPath;
			public string pDataFile;
			public string pConfigFile;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DRIVER_INFO_6
		{
			public uint cVersion;
			public string pName;
			public string pEnvironment;
			public string pDriverPath;
			public string pDataFile;
			public string pConfigFile;
			public string pHelpFile;
			/// <summary>
			/// These are multi-strings: each entry is null-terminated and the list ends with an
			/// empty entry. String marshaling cannot read that form, hence IntPtr.
			/// </summary>
			public IntPtr pDependentFiles;
			public string pMonitorName;
			public string pDefaultDataType;
			public IntPtr pszzPreviousNames;
			/// <summary>
			/// dwlDriverVersion packs four 16-bit parts, so 0x000A000000010002 reads as 10.0.1.2.
			/// </summary>
			public System.Runtime.InteropServices.ComTypes.FILETIME ftDriverDate;
			public ulong dwlDriverVersion;
			public string pszMfgName;
			public string pszOEMUrl;
			public string pszHardwareID;
			public string pszProvider;
		}

		/// <summary>PORT_DATA_1 of the Standard TCP/IP port monitor's AddPort</summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PortData
		{
			/// <summary>
			/// Inline UTF-16 arrays, cut to SizeConst-1 characters. With the uints and the 540
			/// reserved bytes, Marshal.SizeOf is 964 bytes, of which the port name alone takes 128.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string sztPortName;
			public uint dwVersion;
			public uint dwProtocol;
			public uint cbSize;
			public uint dwReserved;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)]
			public string sztHostAddress;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
			public string sztSNMPCommunity;
			public uint dwDoubleSpool;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
			public string sztQueue;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string sztIPAddress;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
			public byte[] Reserved;
			public uint dwPortNumber;
			public uint dwSNMPEnabled;
			public uint dwSNMPDevIndex;
		}

		/// <summary>
		/// The Enum* calls share one protocol: a first call with cbBuf 0 fails and sets pcbNeeded;
		/// a second call with a buffer that large fills it and sets pcReturned.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumPrintProcessors(string pName, string pEnvironment, uint level, IntPtr pPrintProcessorInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumMonitors(string pName, uint level, IntPtr pMonitors, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumPorts(string pName, uint level, IntPtr pPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint level, IntPtr pDriverInfo, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumPrinters(uint flags, string pName, uint level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		[DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern int OpenPrinterA(string pPrinterName, ref IntPtr phPrinter, PRINTER_DEFAULTS pDefault);

		/// <summary>
		/// The out handle is a raw IntPtr that ClosePrinter must release.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

		[DllImport("winspool.drv", SetLastError = true)]
		public static extern int ClosePrinter(IntPtr hPrinter);

		/// <summary>
		/// Writes into a caller-pinned buffer sized by the same two-call protocol; level 2 puts a
		/// PRINTER_INFO_2 at the start of the buffer.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
		public static extern unsafe bool GetPrinter(IntPtr hPrinter, uint level, byte* pPrinter, uint cbBuf, out uint pcbNeeded);

		/// <summary>
		/// Both declarations bind XcvDataW: this one writes to a caller buffer, the next to an out
		/// IntPtr. The bool reports whether the call went through, and pdwStatus carries the port
		/// monitor's own result, so both need checking.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool XcvData(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, out IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

		[DllImport("winspool.drv", EntryPoint = "AddMonitorW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int AddMonitor(string pName, uint level, ref MONITOR_INFO_2 pMonitors);

		/// <summary>
		/// Returns the new printer's handle, or zero on failure with the error in
		/// Marshal.GetLastWin32Error; the handle still needs ClosePrinter.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr AddPrinter(string pName, uint level, ref PRINTER_INFO_2 pPrinter);

		[DllImport("winspool.drv", SetLastError = true)]
		public static extern int DeletePrinter(IntPtr hPrinter);

		/// <summary>
		/// There is one overload per record type, and level must match it: 2 here and 7 below.
		/// Command 0 sets information instead of controlling the printer.
		/// </summary>
		[DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetPrinter(IntPtr hPrinter, uint level, ref PRINTER_INFO_2 pPrinter, uint command);

		[DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetPrinter(IntPtr hPrinter, uint level, ref PRINTER_INFO_7 pPrinter, uint command);

		[DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetDefaultPrinter(string pszPrinter);

		/// <summary>
		/// Returns an HRESULT, 0 on success, as does InstallPrinterDriverFromPackage;
		/// pcchDestInfPath gives the buffer size in characters.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern unsafe int UploadPrinterDriverPackage(string pszServer, string pszInfPath, string pszEnvironment, uint dwFlags, IntPtr hwnd, char* pszDestInfPath, ref ulong pcchDestInfPath);

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int InstallPrinterDriverFromPackage(string pszServer, string pszInfPath, string pszDriverName, string pszEnvironment, uint dwFlags);

		[DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern void PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);

		/// <summary>
		/// Zero means failure or timeout; uTimeout is in milliseconds.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out IntPtr lpdwResult);

		#endregion

		#region Catalogs and trust

		/// <summary>
		/// Values that WinVerifyTrust returns; any other code arrives as an unnamed member.
		/// </summary>
		public enum WinVerifyTrustResult : uint
		{
			Success = 0,
			SubjectNotTrusted = 0x800B0004,
			FileNotSigned = 0x800B0100,
			UntrustedRoot = 0x800B0109,
			SignatureOrFileCorrupt = 0x80096010,
		}

		/// <summary>
		/// Verify leaves StateData set; a second call with Close and the same WinTrustData frees
		/// it.
		/// </summary>
		public enum WinTrustDataStateAction : uint
		{
			Verify = 1,
			Close = 2,
		}

		/// <summary>
		/// Being a class, it marshals by reference. It owns FilePath, a CoTaskMem UTF-16 copy of
		/// the path that only the finalizer frees; with hFile left at zero, the path names the
		/// file.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public sealed class WinTrustFileInfo
		{
			/// <summary>
			/// 4 bytes plus three pointers: 16 bytes in a 32-bit process, and 32 with padding in a
			/// 64-bit one.
			/// </summary>
			public uint StructSize = (uint) Marshal.SizeOf(typeof(WinTrustFileInfo));
			public IntPtr FilePath;
			public IntPtr hFile = IntPtr.Zero;
			public IntPtr pgKnownSubject = IntPtr.Zero;

			public WinTrustFileInfo(string filePath)
			{
				this.FilePath = Marshal.StringToCoTaskMemUni(filePath);
			}

			~WinTrustFileInfo()
			{
				Marshal.FreeCoTaskMem(this.FilePath);
			}
		}

		/// <summary>WINTRUST_DATA for a file, with no UI and no revocation check, verified then closed through StateAction</summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public sealed class WinTrustData
		{
			/// <summary>
			/// Twelve fields: 48 bytes in a 32-bit process and 80 in a 64-bit one.
			/// </summary>
			public uint StructSize = (uint) Marshal.SizeOf(typeof(WinTrustData));
			public IntPtr PolicyCallbackData = IntPtr.Zero;
			public IntPtr SIPClientData = IntPtr.Zero;
			public uint UIChoice = 2; // WTD_UI_NONE
			public uint RevocationChecks = 0; // WTD_REVOKE_NONE
			public uint UnionChoice = 1; // WTD_CHOICE_FILE
			public IntPtr FileInfoPtr;
			public WinTrustDataStateAction StateAction = WinTrustDataStateAction.Verify;
			public IntPtr StateData = IntPtr.Zero;
			public string URLReference = null;
			public uint ProvFlags = 0x00000010; // WTD_SAFER_FLAG
			public uint UIContext = 0;

			/// <summary>
			/// Copies fileInfo into a fresh CoTaskMem block, so later changes to fileInfo go
			/// unseen. The FilePath pointer is still shared, so fileInfo must stay reachable while
			/// this object is in use.
			/// </summary>
			public WinTrustData(WinTrustFileInfo fileInfo)
			{
				this.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
				Marshal.StructureToPtr(fileInfo, this.FileInfoPtr, false);
			}

			~WinTrustData()
			{
				Marshal.FreeCoTaskMem(this.FileInfoPtr);
			}
		}

		/// <summary>
		/// pgActionID marshals as a pointer to the GUID, and [In, Out] copies the fields back, so
		/// the StateData set by Verify reaches the Close call.
		/// </summary>
		[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
		public static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, [In, Out] WinTrustData pWVTData);

		/// <summary>
		/// Blobs inside catalog members point into memory that the catalog handle keeps.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_DATA_BLOB
		{
			public int cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			public IntPtr pszObjId;
			public CRYPT_DATA_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ATTRIBUTE_TYPE_VALUE
		{
			public IntPtr pszObjId;
			public CRYPT_DATA_BLOB Value;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SIP_INDIRECT_DATA
		{
			public CRYPT_ATTRIBUTE_TYPE_VALUE Data;
			public CRYPT_ALGORITHM_IDENTIFIER DigestAlgorithm;
			public CRYPT_DATA_BLOB Digest;
		}

		[StructLayout(LayoutKind.Sequential)]
		public unsafe struct CRYPTCATMEMBER
		{
			public uint cbStruct;
			public IntPtr pwszReferenceTag;
			public IntPtr pwszFileName;
			public Guid gSubjectType;
			public uint fdwMemberFlags;
			public SIP_INDIRECT_DATA* pIndirectData;
			public uint dwCertVersion;
			public uint dwReserved;
			public IntPtr hReserved;
			public CRYPT_DATA_BLOB sEncodedIndirectData;
			public CRYPT_DATA_BLOB sEncodedMemberInfo;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPTCATATTRIBUTE
		{
			public uint cbStruct;
			public IntPtr pwszReferenceTag;
			public uint dwAttrTypeAndAction;
			public uint cbValue;
			public IntPtr pbValue;
			public uint dwReserved;
		}

		/// <summary>
		/// Native code holds only a function pointer, so a delegate passed in must stay referenced
		/// until the CDF calls end.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
		public delegate void PFN_CDF_PARSE_ERROR_CALLBACK(uint dwErrorArea, uint dwLocalError, string pwszLine);

		/// <summary>Catalog administrator context, released with CryptCATAdminReleaseContext</summary>
		public sealed class SafeCatAdminHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			/// <summary>
			/// Private, so that the marshaler can create it for an out result; true makes the
			/// instance own and release the handle.
			/// </summary>
			private SafeCatAdminHandle() : base(true)
			{
			}

			/// <summary>
			/// Never called for 0 or -1, which the base class treats as invalid handles.
			/// </summary>
			protected override bool ReleaseHandle() => CryptCATAdminReleaseContext(this.handle, 0);
		}

		/// <summary>Catalog definition file being parsed, closed with CryptCATCDFClose</summary>
		public sealed class SafeCatCdfHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			private SafeCatCdfHandle() : base(true)
			{
			}

			protected override bool ReleaseHandle() => CryptCATCDFClose(this.handle);
		}

		/// <summary>
		/// FileMode and FileShare numbers equal the Win32 creation dispositions and share flags,
		/// except FileMode.Append (6), which has no match; the returned handle closes on dispose.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess, [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// A null pwszHashAlgorithm selects SHA1.
		/// </summary>
		[DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CryptCATAdminAcquireContext2(out SafeCatAdminHandle phCatAdmin, [MarshalAs(UnmanagedType.LPStruct)] Guid pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

		/// <summary>
		/// A null pbHash makes it set pcbHash, to 20 for SHA1 or 32 for SHA256; a buffer that large
		/// then receives the hash.
		/// </summary>
		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern unsafe bool CryptCATAdminCalcHashFromFileHandle2(SafeCatAdminHandle hCatAdmin, SafeFileHandle hFile, ref int pcbHash, byte* pbHash, uint dwFlags);

		[DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeSecureCatalogHandle CryptCATOpen(string pwszFileName, uint fdwOpenFlags = 0, IntPtr hProv = default, uint dwPublicVersion = 0, uint dwEncodingType = 0);

		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern bool CryptCATClose(IntPtr hCatalog);

		/// <summary>
		/// IntPtr.Zero starts the walk, passing the previous member continues it, and an
		/// IntPtr.Zero result ends it.
		/// </summary>
		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern IntPtr CryptCATEnumerateMember(SafeSecureCatalogHandle hCatalog, IntPtr pPrevMember);

		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern IntPtr CryptCATEnumerateAttr(SafeSecureCatalogHandle hCatalog, IntPtr pCatMember, IntPtr pPrevAttr);

		/// <summary>
		/// pfnParseError is an IntPtr, so a delegate goes in through
		/// Marshal.GetFunctionPointerForDelegate, or IntPtr.Zero for none.
		/// </summary>
		[DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeCatCdfHandle CryptCATCDFOpen(string pwszFilePath, IntPtr pfnParseError);

		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern bool CryptCATCDFClose(IntPtr pCDF);

		/// <summary>
		/// Returns the member's tag. Passing that tag back advances the walk, a null result ends
		/// it, and ppMember receives each member.
		/// </summary>
		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern unsafe char* CryptCATCDFEnumMembersByCDFTagEx(SafeCatCdfHandle pCDF, char* pwszPrevCDFTag, IntPtr pfnParseError, CRYPTCATMEMBER** ppMember, bool fContinueOnError, IntPtr pvReserved);

		[DllImport("wintrust.dll", SetLastError = true)]
		public static extern unsafe CRYPTCATATTRIBUTE* CryptCATCDFEnumAttributesWithCDFTag(SafeCatCdfHandle pCDF, char* pwszMemberTag, CRYPTCATMEMBER* pMember, CRYPTCATATTRIBUTE* pPrevAttr, PFN_CDF_PARSE_ERROR_CALLBACK pfnParseError);

		#endregion

	}
}
