namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the CompressionQuality element of a scan job ticket, written by its member name.</summary>
	public enum CompressionQuality
	{
		LowCompression,
		MediumCompression,
		HighCompression
	}
}
