namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>How an imported role file replaces the device's roles</summary>
	public enum ImportMethodNameTypes
	{
		Overwrite,
	}
}
