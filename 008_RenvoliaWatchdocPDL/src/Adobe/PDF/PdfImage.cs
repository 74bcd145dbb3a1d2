namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{

	/// <summary>See 8.9.5, "Image Dictionaries"</summary>
	public class PdfImage: PdfXObject
	{
		/// <summary>Create a new Image dictionary</summary>
		public PdfImage(PdfDocument document, PdfDict data, PdfStream stream)
            : base(document, data, stream, "Image")
		{ }

		/// <summary>The width of the image, in samples (Required)</summary>
		public int? Width => this.Data.GetInt32("Width");

		/// <summary>The height of the image, in samples (Required)</summary>
		public int? Height => this.Data.GetInt32("Height");

        /// <summary>A flag indicating whether image interpolation shall be performed by a conforming reader (Optional).</summary>
		public bool? Interpolate => this.Data.GetBoolean("Interpolate")?.Value;

        /// <summary>The number of bits used to represent each colour component. Only a single value may be specified;
		/// the number of bits shall be the same for all colour components. The value shall be 1, 2, 4, 8, or 16 (Required
		/// except for image masks).</summary>
		public int? BitsPerComponent => this.Data.GetInt32("BitsPerComponent");

		/// <summary>(PDF 1.1) The name of a colour rendering intent to be used in rendering the image (see 8.6.5.8, "Colour Rendering
		/// Intents") (Optional).</summary>
		public string? Intent => this.Data.GetName("Intent")?.Value;

		/// <summary>The colour space in which image samples shall be interpreted, which shall be in the parent page or
		/// form resource dictionary's ColorSpace subdictionary (PDF 1.1). It can be any type of colour space except
		/// Pattern. (Required except for image masks and JPXDecode filter)</summary>
		public PdfArray? ColorSpaces => this.Data.GetArray("ColorSpace");

	}

}
