namespace Renvolia.Watchdoc.Printing.Win32.API
{
	/// <summary>DEVMODE.dmPaperSize (DMPAPER_*, wingdi.h)</summary>
	public enum DevModePaperSize : short
	{
		LETTER = 1,
		LETTERSMALL = 2,
		TABLOID = 3,
		LEDGER = 4,
		LEGAL = 5,
		STATEMENT = 6,
		EXECUTIVE = 7,
		A3 = 8,
		A4 = 9,
		A4SMALL = 10,
		A5 = 11,
		/// <summary>
		/// The codes are not contiguous, so none may be renumbered.
		/// </summary>
		A2 = 66,
	}
}
