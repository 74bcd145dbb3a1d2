/*
 * Wraps a font descriptor dictionary as an object of type FontDescriptor that has no subtype.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Font descriptor dictionary</summary>
	public sealed class PdfFontDescriptor : PdfObject
	{
		public PdfFontDescriptor(PdfDocument document, PdfDict data)
			: base(document, data, PdfNames.FontDescriptor, null)
		{ }
	}
}
