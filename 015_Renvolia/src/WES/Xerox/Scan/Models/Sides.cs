namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the Sides element of a scan job ticket, written by its member name.</summary>
	public enum Sides
	{
		OneSided,
		TwoSidedLongEdge,
		TwoSidedShortEdge
	}
}
