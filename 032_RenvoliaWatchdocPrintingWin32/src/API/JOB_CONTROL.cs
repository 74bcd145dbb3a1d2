namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>Commands of SetJob (JOB_CONTROL_*, winspool.h); NONE only applies the JOB_INFO fields</summary>
	public enum JOB_CONTROL : uint
	{
		NONE = 0,
		PAUSE = 1,
		RESUME = 2,
		CANCEL = 3,
		RESTART = 4,
		DELETE = 5,
	}
}
