namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>What the device does with a user's print jobs</summary>
	public enum PrintJobModes
	{
		Print,
	}
}
