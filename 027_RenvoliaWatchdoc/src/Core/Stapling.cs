namespace Renvolia.Watchdoc.Core
{
	/// <summary>Options of the stapling features (JobStapleAllDocuments, DocumentStaple) of a print ticket, named as the Print Schema keywords (psk:)</summary>
	public enum Stapling
	{
		None = 0,
		NoStapling,
		SaddleStitch,
		StapleBottomLeft,
		StapleBottomRight,
		StapleDualBottom,
		StapleDualLeft,
		StapleDualRight,
		StapleDualTop,
		StapleTopLeft,
		StapleTopRight,
	}
}
