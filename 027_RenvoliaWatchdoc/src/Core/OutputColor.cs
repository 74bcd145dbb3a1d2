namespace Renvolia.Watchdoc.Core
{
	/// <summary>Options of the PageOutputColor feature of a print ticket, named as the Print Schema keywords (psk:)</summary>
	public enum OutputColor
	{
		Color,
		Grayscale,
		Monochrome,
	}
}
