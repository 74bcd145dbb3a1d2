/*
 * Gathers the dictionary keys and Type values that the document structure code looks up, written
 * without the leading slash, as PdfName.Value holds them.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Keys and type names of the document structure</summary>
	public static class PdfNames
	{
		public const string Encrypt = "Encrypt";
		/// <summary>
		/// In ISO 32000-1, First and N are keys of an object stream: the offset of its first object
		/// and the count of objects.
		/// </summary>
		public const string First = "First";
		public const string Font = "Font";
		public const string FontDescriptor = "FontDescriptor";
		public const string Image = "Image";
		public const string Info = "Info";
		public const string Kids = "Kids";
		public const string Metadata = "Metadata";
		public const string N = "N";
		public const string Page = "Page";
		public const string Pages = "Pages";
		public const string Prev = "Prev";
		public const string Root = "Root";
		public const string Subtype = "Subtype";
		public const string Type = "Type";
		public const string XObject = "XObject";
	}
}
