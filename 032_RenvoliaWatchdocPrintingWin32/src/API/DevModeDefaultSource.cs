namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmDefaultSource, the paper tray (DMBIN_*, wingdi.h)</summary>
	public enum DevModeDefaultSource : short
	{
		UPPER = 1,
		LOWER = 2,
		MIDDLE = 3,
		MANUAL = 4,
		ENVELOPE = 5,
		ENVMANUAL = 6,
		AUTO = 7,
	}
}
