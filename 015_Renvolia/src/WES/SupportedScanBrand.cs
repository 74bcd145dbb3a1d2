namespace Renvolia.WES
{
	/// <summary>Maker whose scan settings and constraints the simulator plays</summary>
	public enum SupportedScanBrand
	{
		Km,
		Lexmark,
		Sharp,
		Xerox,
	}
}
