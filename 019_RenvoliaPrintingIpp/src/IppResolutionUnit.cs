namespace Renvolia.Printing.Ipp
{
	/// <summary>Units of a resolution value (RFC 8010, section 3.9)</summary>
	public enum IppResolutionUnit : byte
	{
		/// <summary>Dots per inch</summary>
		Dpi = 3,
	}
}
