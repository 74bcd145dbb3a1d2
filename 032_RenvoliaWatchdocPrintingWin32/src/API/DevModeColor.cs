namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmColor (DMCOLOR_*, wingdi.h)</summary>
	public enum DevModeColor : short
	{
		/// <summary>
		/// The short base matches dmColor; the numbers go to native code as they are.
		/// </summary>
		MONOCHROME = 1,
		COLOR = 2,
	}
}
