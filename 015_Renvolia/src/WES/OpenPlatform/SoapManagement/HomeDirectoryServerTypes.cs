namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Server that gives a user's home directory</summary>
	public enum HomeDirectoryServerTypes
	{
		AuthenticationServer,
	}
}
