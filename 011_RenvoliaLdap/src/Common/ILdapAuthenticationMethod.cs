using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Authentication choice of a <see cref="BindRequest"/> (simple or SASL)</summary>
	public interface ILdapAuthenticationMethod
	{
		void SerializeTo(Asn1Writer writer);
	}
}
