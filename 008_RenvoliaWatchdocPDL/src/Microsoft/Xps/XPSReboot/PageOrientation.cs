namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	/// <summary>Options of the PageOrientation feature of a print ticket, named as the Print Schema keywords (psk:)</summary>
	public enum PageOrientation
	{
		Unknown = 0,
		Landscape,
		Portrait,
		ReverseLandscape,
		ReversePortrait,
	}
}
