namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DMRES_* values of DEVMODE.dmPrintQuality, when it holds no resolution in dpi (wingdi.h)</summary>
	public enum DevModeQuality : short
	{
		DRAFT = -1,
		LOW = -2,
		MEDIUM = -3,
		HIGH = -4,
	}
}
