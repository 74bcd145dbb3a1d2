namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmDuplex (DMDUP_*, wingdi.h): above SIMPLEX, both sides are printed</summary>
	public enum DevModeDuplex : short
	{
		SIMPLEX = 1,
		VERTICAL = 2,
		HORIZONTAL = 3,
	}
}
