namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>PORT_STATUS_* of PORT_INFO_3.dwStatus (winspool.h); NONE leaves only the status text</summary>
	public enum PORT_STATUS : uint
	{
		NONE = 0,
	}
}
