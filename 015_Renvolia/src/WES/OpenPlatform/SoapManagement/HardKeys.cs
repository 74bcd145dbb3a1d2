namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Hard key of the device that an application's URL is attached to (None leaves it out)</summary>
	public enum HardKeys
	{
		None,
		Print,
	}
}
