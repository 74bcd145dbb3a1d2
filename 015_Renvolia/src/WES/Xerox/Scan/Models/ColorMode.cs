namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the ColorMode element of a scan job ticket, written by its member name.</summary>
	public enum ColorMode
	{
		BlackAndWhite,
		Auto,
		FullColor,
		GrayScale
	}
}
