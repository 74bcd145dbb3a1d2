using System;

namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmFields: the members of a DEVMODE that are set (DM_*, wingdi.h)</summary>
	[Flags]
	public enum DevModeFields : uint
	{
		ORIENTATION = 0x00000001,
		PAPERSIZE = 0x00000002,
		PAPERLENGTH = 0x00000004,
		PAPERWIDTH = 0x00000008,
		COPIES = 0x00000100,
		DEFAULTSOURCE = 0x00000200,
		PRINTQUALITY = 0x00000400,
		COLOR = 0x00000800,
		DUPLEX = 0x00001000,
		YRESOLUTION = 0x00002000,
		FORMNAME = 0x00010000,
		BITSPERPEL = 0x00040000,
		MEDIATYPE = 0x02000000,
	}
}
