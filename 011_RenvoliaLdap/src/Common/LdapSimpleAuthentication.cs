using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Simple Authentication Method (clear-text password)</summary>
	/// <remarks>
	/// <para>
	/// AuthenticationChoice ::= CHOICE {
	///		simple                  [0] OCTET STRING,
	///		                        -- 1 and 2 reserved
	///		sasl                    [3] SaslCredentials,
	///		...  }
	/// 
	/// If the client does not want to bind with a password, it MUST use simple authentication with a name of zero length and a password of zero length. This is an anonymous bind request.
	/// 
	/// Clients MUST NOT send a BindRequest with a valid user name and an empty password.
	/// Some LDAP server implementations will treat such a bind as anonymous after verifying the user name,thus allowing unauthenticated clients access to directory without providing a password.The VERIFY_DATA PROTECT_CONTROLS extended operations may operate against an identity associated with a zero length password.
	/// 
	/// Implementers are strongly encouraged to review and utilize the guidelines provided in [LDAP/TLS] and を5, 'Security Considerations', of this document.Under certain circumstances, the name and/or password may need to be protected after or instead of the protections provided by SASL, such as when SASL integrity is not supported, or (at server option) after anonymous authentication.
	/// </para>
	/// </remarks>
	[DebuggerDisplay("Simple")]
	public sealed class LdapSimpleAuthentication : ILdapAuthenticationMethod
	{

		/// <summary>
		/// Context tag 0, primitive: the password is the element's own content with no inner tag.
		/// That is why SerializeTo passes Tag straight to WriteLdapString.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Context(0, constructed: false);

		public static LdapSimpleAuthentication Parse(Asn1Visitor lex)
		{
			// An anonymous bind is an empty name with an empty password. This parser treats it the
			// same as any other password.
			return new LdapSimpleAuthentication
			{
				Password = lex.ReadString()
			};
		}

		public string MethodName { get { return "Simple"; } }

		public string Password { get; set; }

		public void SerializeTo(Asn1Writer writer)
		{
			// There is no BeginConstructed here because the simple choice is a single tagged
			// string, unlike the SASL form.
			writer.WriteLdapString(Tag, this.Password);
		}
	}

}
