namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Application of the device whose environment settings are read or written</summary>
	public enum ApplicationNames
	{
		EWB,
	}
}
