namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Kind of data of a PRINTER_NOTIFY_INFO_DATA (TABLE_*, winspool.h)</summary>
	public enum PRINTER_NOTIFY_INFO_DATATYPE : ushort
	{
		TABLE_DWORD = 1,
		TABLE_STRING = 2,
	}
}
