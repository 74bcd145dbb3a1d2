namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System.Diagnostics;

	/// <summary>Dictionary of the document whose Type gives it a meaning (page, font, image, ...)</summary>
	[DebuggerDisplay("Type={Type}, SubType={SubType}")]
	public abstract class PdfObject
	{
		protected PdfObject(PdfDocument document, PdfDict data, string type, string subType)
		{
			this.Document = document;
			this.Data = data;
			this.Type = type;
			this.SubType = subType;
		}

		/// <summary>Document that holds the object, which loads the values it refers to</summary>
		public PdfDocument Document { get; }

		public PdfDict Data { get; }

		public string Type { get; }

		public string SubType { get; }
	}
}
