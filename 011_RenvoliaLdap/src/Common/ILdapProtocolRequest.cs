namespace Renvolia.Ldap.Common
{
	/// <summary>Operation sent by a client to the server</summary>
	public interface ILdapProtocolRequest : ILdapProtocolOperation
	{
	}
}
