namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Where the device takes the sender's address of an e-mail</summary>
	public enum FromAddressGetMethods
	{
		LDAPUserName,
	}
}
