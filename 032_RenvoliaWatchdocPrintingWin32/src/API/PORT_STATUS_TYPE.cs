namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Severity of PORT_INFO_3 (PORT_STATUS_TYPE_*, winspool.h)</summary>
	public enum PORT_STATUS_TYPE : uint
	{
		ERROR = 1,
		WARNING = 2,
		INFO = 3,
	}
}
