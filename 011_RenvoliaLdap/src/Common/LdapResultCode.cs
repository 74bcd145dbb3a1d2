namespace Renvolia.Ldap.Common
{
	/// <summary>resultCode of an LDAPResult (RFC 4511, 4.1.9)</summary>
	public enum LdapResultCode
	{
		Success = 0,
		OperationsError = 1,
		ProtocolError = 2,
		InvalidCredentials = 49,
		UnwillingToPerform = 53,
	}
}
