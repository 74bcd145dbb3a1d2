namespace Renvolia.Watchdoc.PDL
{

	/// <summary>Operating system family of the job's origin</summary>
	public enum OsClass
	{
		/// <summary>
		/// Values are explicit, and Unknown = 0 is the default.
		/// </summary>
		Unknown = 0,
		Win32 = 1,
		Win9X = 2,
		WinNT4 = 3,
		WinNT5 = 4,
		WinNT6 = 5,
		MacOS9 = 6,
		MacOSX = 7,
		Linux = 8,
		Other = 9,
	}

}
