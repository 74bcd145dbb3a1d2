using System;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Flags of EnumPrinters (PRINTER_ENUM_*, winspool.h)</summary>
	[Flags]
	public enum PrinterEnumerationFlags : uint
	{
		LOCAL = 0x00000002,
		NAME = 0x00000008,
		NETWORK = 0x00000040,
	}
}
