namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System;
	using System.Diagnostics;

	/// <summary>External object</summary>
	/// <remarks>
	/// A graphics object whose contents are defined by a self-contained content stream, separate from the content stream
	/// in which it is used.
	/// </remarks>
	[DebuggerDisplay("Type={Type}, SubType={SubType}")]
	public abstract class PdfXObject : PdfObject
	{

		/// <summary>
		/// Type is fixed to XObject and subclasses supply the subtype, for example Image. The
		/// stream holds the object's own content.
		/// </summary>
		public PdfXObject(PdfDocument document, PdfDict data, PdfStream stream, string subType)
			: base(document, data, "XObject", subType)
		{
			this.Stream = stream;
		}

		public PdfStream Stream { get; }

	}
}
