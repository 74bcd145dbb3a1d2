namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the CompressionCompatibility element of a scan job ticket, written by its member name.</summary>
	public enum CompressionCompatibility
	{
		LowCompatibility,
		HighCompatibility
	}
}
