namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the MediaSizeType element of a scan job ticket, written by its member name.</summary>
	public enum MediaSizeType
	{
		Value
	}
}
