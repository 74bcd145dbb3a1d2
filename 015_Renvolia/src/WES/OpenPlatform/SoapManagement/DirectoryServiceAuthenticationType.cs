namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>How the device binds to the directory service</summary>
	public enum DirectoryServiceAuthenticationType
	{
		Auto,
		SimpleBind,
	}
}
