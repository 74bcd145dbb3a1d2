using System;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PRINTER_ATTRIBUTE_* flags of PRINTER_INFO_2.Attributes (winspool.h)</summary>
	[Flags]
	public enum PRINTER_ATTRIBUTE : uint
	{
		/// <summary>
		/// Only some attribute bits are named; other bits still pass through.
		/// </summary>
		SHARED = 0x00000008,
		NETWORK = 0x00000010,
		HIDDEN = 0x00000020,
		KEEPPRINTEDJOBS = 0x00000100,
		DO_COMPLETE_FIRST = 0x00000200,
		RAW_ONLY = 0x00001000,
	}
}
