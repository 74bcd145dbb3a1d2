namespace Renvolia.Printing.Ipp
{
	/// <summary>Values of "orientation-requested" (RFC 8011, section 5.2.10)</summary>
	public enum IppOrientation
	{
		Portrait = 3,
		Landscape = 4,
		ReverseLandscape = 5,
		ReversePortrait = 6,
	}
}
