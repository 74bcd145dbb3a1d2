namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>Screen that a ShowScreen request brings up on a Sharp OSA device: an application's, the device's own, or its default screen.</summary>
	public enum SharpOsaScreenType
	{
		APP,
		MFP,
		DEFAULT
	}
}
