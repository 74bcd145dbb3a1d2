using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Protocol operation carried by an <see cref="LdapMessage"/></summary>
	public interface ILdapProtocolOperation
	{
		string OperationName { get; }

		void SerializeTo(Asn1Writer writer);
	}
}
