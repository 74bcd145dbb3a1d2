namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	/// <summary>Kind of LDAP server the device asks</summary>
	public enum LDAPServerTypes
	{
		WindowsServer,
		OtherServer,
	}
}
