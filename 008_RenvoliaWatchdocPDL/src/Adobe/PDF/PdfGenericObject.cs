/*
 * Fallback PdfObject and PdfXObject wrappers that only forward the document, dictionary, type or
 * subtype and stream to their base classes.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	internal class PdfGenericObject : PdfObject
	{
		public PdfGenericObject(PdfDocument document, PdfDict data, string type)
			: base(document, data, type, null)
		{ }
	}

	internal class PdfGenericXObject : PdfXObject
	{
		public PdfGenericXObject(PdfDocument document, PdfDict data, PdfStream stream, string subType)
			: base(document, data, stream, subType)
		{ }
	}
}
