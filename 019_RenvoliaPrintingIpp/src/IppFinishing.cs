namespace Renvolia.Printing.Ipp
{
	/// <summary>Values of "finishings" (RFC 8011, section 5.2.6)</summary>
	public enum IppFinishing
	{
		None = 3,
		Staple = 4,
		Punch = 5,
		Cover = 6,
		Bind = 7,
		SaddleStitch = 8,
		EdgeStitch = 9,
	}
}
