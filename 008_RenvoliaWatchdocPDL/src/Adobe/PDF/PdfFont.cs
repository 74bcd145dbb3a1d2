/*
 * Wraps a font dictionary, with its subtype read from the Subtype name, or null when that name is
 * absent.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Font dictionary</summary>
	public sealed class PdfFont : PdfObject
	{
		public PdfFont(PdfDocument document, PdfDict data)
			: base(document, data, PdfNames.Font, data.GetName(PdfNames.Subtype)?.Value)
		{ }
	}
}
