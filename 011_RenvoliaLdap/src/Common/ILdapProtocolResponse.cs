namespace Renvolia.Ldap.Common
{
	/// <summary>Operation sent by the server to a client, with its result</summary>
	public interface ILdapProtocolResponse : ILdapProtocolOperation
	{
	}
}
