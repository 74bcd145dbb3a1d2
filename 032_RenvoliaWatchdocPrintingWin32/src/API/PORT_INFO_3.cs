/*
 * Native port status record exchanged with the spooler, laid out sequentially with a UTF-16 status
 * string pointer; SizeOfPortInfo3 holds its marshaled size, computed once when the type is
 * initialized.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PORT_INFO_3 struct</summary>
	/// <see href="https://docs.microsoft.com/en-us/windows/win32/printdocs/port-info-3"/>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	[DebuggerDisplay("dwStatus={" + nameof(dwStatus) + "} pszStatus=\"{" + nameof(pszStatus) + "}\"")]
	internal struct PORT_INFO_3
	{
		public PORT_STATUS dwStatus;
		[MarshalAs(UnmanagedType.LPWStr)] public string? pszStatus; //LPWSTR
		public PORT_STATUS_TYPE dwSeverity;

		public static readonly int SizeOfPortInfo3 = Marshal.SizeOf(typeof(PORT_INFO_3));
	}
}
