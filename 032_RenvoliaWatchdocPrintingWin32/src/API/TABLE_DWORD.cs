using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>adwData[2] of PRINTER_NOTIFY_INFO_DATA.NotifyData (winspool.h)</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TABLE_DWORD
	{
		/// <summary>
		/// Two consecutive 32-bit fields matching the native two-DWORD array; keep their order.
		/// </summary>
		public uint Item0;
		public uint Item1;
	}
}
