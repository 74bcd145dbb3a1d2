namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the OriginalSubType element of a scan job ticket, written by its member name.</summary>
	public enum OriginalSubType
	{
		PrintedOrig,
		PhotocopiedOrig,
		InkjetOrig,
		SolidInkOrig,
		PhotographOrig
	}
}
