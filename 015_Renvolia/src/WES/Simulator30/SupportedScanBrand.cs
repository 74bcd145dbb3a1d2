namespace Renvolia.WES.Simulator30
{
	/// <summary>Makers whose scan applications the simulator plays, chosen by the queue's brand.</summary>
	public enum SupportedScanBrand
	{
		Km,
		Lexmark,
		Sharp,
		Xerox
	}
}
