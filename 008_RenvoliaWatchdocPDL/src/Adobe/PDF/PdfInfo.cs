/*
 * Reads the Author, Creator, Producer and Title entries of a PDF Info dictionary as strings
 * through TryAdaptToString; PdfAnalyser trims these and skips blank ones.
 */
using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Compact wrapper around a PDF /Info dictionary</summary>
	[DebuggerDisplay("Title={Title}, Author={Author}")]
	public sealed class PdfInfo
	{

		public PdfInfo(PdfDict data)
		{
			this.Data = data;
		}

		private PdfDict Data { get; }

		public PdfValue this[string name] => this.Data[name];

		public string? Author => this.Data["Author"].TryAdaptToString();

		public string? Creator => this.Data["Creator"].TryAdaptToString();

		public string? Producer => this.Data["Producer"].TryAdaptToString();

		public string? Title => this.Data["Title"].TryAdaptToString();

	}
}
