namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Commands of SetPrinter (PRINTER_CONTROL_*, winspool.h)</summary>
	public enum PRINTER_CONTROL : uint
	{
		PAUSE = 1,
		RESUME = 2,
		PURGE = 3,
		SET_STATUS = 4,
	}
}
