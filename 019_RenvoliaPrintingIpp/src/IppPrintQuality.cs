namespace Renvolia.Printing.Ipp
{
	/// <summary>Values of "print-quality" (RFC 8011, section 5.2.13)</summary>
	public enum IppPrintQuality
	{
		Draft = 3,
		Normal = 4,
		High = 5,
	}
}
