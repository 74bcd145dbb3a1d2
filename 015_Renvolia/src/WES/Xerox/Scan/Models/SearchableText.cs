namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the SearchableText element of a scan job ticket, written by its member name.</summary>
	public enum SearchableText
	{
		SearchableImage,
		ImageOnly
	}
}
