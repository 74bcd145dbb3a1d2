namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>How the device authenticates a PIN</summary>
	public enum PinAuthenticationModes
	{
		None,
		PIN,
		LdapServer,
	}
}
