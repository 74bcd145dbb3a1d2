using System;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	// ReSharper disable once InconsistentNaming

	/// <summary>Exception thrown when the PDF data is malformed</summary>
	public sealed class PdfParsingException : System.FormatException
	{
		/// <summary>Creates a new PDF parsing exception, with the specified error message</summary>
		/// <param name="message">Error message</param>
		public PdfParsingException(string message)
			: base(message)
		{ }

		/// <summary>Creates a new PDF parsing exception, caused by another exception</summary>
		/// <param name="message">Error message</param>
		/// <param name="innerException">Exception at the origin of this one.</param>
		public PdfParsingException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}

}
