namespace Renvolia.WES.Xerox.Scan.Models
{
	/// <summary>Value of the DocumentFormat element of a scan job ticket, written by its member name.</summary>
	public enum DocumentFormat
	{
		Pdf,
		PdfA1b,
		Xps,
		XsmTiffV6,
		Tiffv6,
		JfifJpeg
	}
}
