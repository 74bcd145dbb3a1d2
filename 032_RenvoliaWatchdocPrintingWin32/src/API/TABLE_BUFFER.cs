using System;
using System.Runtime.InteropServices;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Data { cbBuf, pBuf } of PRINTER_NOTIFY_INFO_DATA.NotifyData (winspool.h)</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TABLE_BUFFER
	{
		public uint Size;
		public IntPtr Pointer;
	}
}
