namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the DocumentImageMode element of a scan job ticket, written by its member name.</summary>
	public enum DocumentImageMode
	{
		Photo,
		Text,
		PhotoAndText,
		Map,
		NewspaperOrMagazine
	}
}
