namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the InputOrientation element of a scan job ticket, written by its member name.</summary>
	public enum InputOrientation
	{
		Portrait,
		Landscape,
		HeadToTop,
		HeadToFeed
	}
}
