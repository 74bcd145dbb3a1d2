using System;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PRINTER_DEFAULTS of OpenPrinter (winspool.h)</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct PRINTER_DEFAULTS
	{
		/// <summary>
		/// Sequential layout and field order must follow the native struct, so the fields must not
		/// be reordered.
		/// </summary>
		[MarshalAs(UnmanagedType.LPTStr)] public string pDatatype;
		public IntPtr pDevMode;
		public uint DesiredAccess;
	}
}
