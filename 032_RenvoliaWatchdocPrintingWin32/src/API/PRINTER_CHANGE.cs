using System;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Filter of FindFirstPrinterChangeNotification (PRINTER_CHANGE_*, winspool.h)</summary>
	[Flags]
	public enum PRINTER_CHANGE : uint
	{
		ALL = 0x7777FFFF,
	}
}
