namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>How the device authenticates its users</summary>
	public enum UserAuthenticationModes
	{
		Disable,
		MFPLocalAuthentication,
		LDAPAuthentication,
	}
}
