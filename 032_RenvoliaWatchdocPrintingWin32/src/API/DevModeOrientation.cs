namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmOrientation (DMORIENT_*, wingdi.h)</summary>
	public enum DevModeOrientation : short
	{
		/// <summary>
		/// The numbers must equal DMORIENT_* exactly, because DEVMODE carries them unchanged.
		/// </summary>
		PORTRAIT = 1,
		LANDSCAPE = 2,
	}
}
