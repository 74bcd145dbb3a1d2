using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>SASL Authentication Method</summary>
	/// <remarks>
	/// <para>
	/// It should be noted that unlike the LDAPv2 protocol, the LDAPv3 authentication response(BindResponse) does not contain a server credentials. This decision was made primarily because there is no known use for mutual authentication mechanisms.
	///
	/// Servers that need to return additional information in the success case should do so by including serverSaslCreds field of the LDAPResult message.Use of the field will be mechanism - dependent.
	///
	/// A mechanism may return a BindResponse with resultCode set to saslBindInProgress(14) to indicate that the server requires the client to send a new BindRequest with the [SASL] protocol[LDAP - SASL] step name field to continue the authentication.This type of response may be used to provide re - authentication rather than simply one interaction.
	/// </para>
	/// <para>
	/// AuthenticationChoice ::= CHOICE {
	///		simple                  [0] OCTET STRING,
	///							  -- 1 and 2 reserved
	///		sasl                    [3] SaslCredentials,
	///		...  }
	///
	/// SaslCredentials ::= SEQUENCE {
	///		mechanism               LDAPString,
	///		credentials             OCTET STRING OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("Sasl {Mechanism}")]
	public sealed class LdapSaslAuthentication : ILdapAuthenticationMethod
	{

		/// <summary>
		/// Context tag 3 is the key BindRequest uses to choose this parser over the simple one.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Context(3, constructed: true);

		public static LdapSaslAuthentication Parse(Asn1Visitor lex)
		{
			// The mechanism comes before the credentials, matching the SaslCredentials field
			// order.
			return new LdapSaslAuthentication
			{
				Mechanism = lex.ReadString(),
				Credentials = lex.ReadOctetString()
			};
		}

		public string MethodName { get { return "Sasl"; } }

		public string Mechanism { get; set; }

		public Slice Credentials { get; set; }

		/// <summary>
		/// Credentials are always written, so an empty slice still produces an octet string element
		/// inside the [3] wrapper.
		/// </summary>
		public void SerializeTo(Asn1Writer writer)
		{
			var c = writer.BeginConstructed(Tag);
			writer.WriteLdapString(this.Mechanism);
			writer.WriteOctetString(this.Credentials);
			writer.EndConstructed(c);
		}

	}
}
