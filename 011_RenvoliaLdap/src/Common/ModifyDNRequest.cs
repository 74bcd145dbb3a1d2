using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Request to Modify a DN</summary>
	/// <remarks>
	/// <para>
	/// ModifyDNRequest ::= [APPLICATION 12] SEQUENCE {
	///		entry           LDAPDN,
	///		newrdn          RelativeLDAPDN,
	///		deleteoldrdn    BOOLEAN,
	///		newSuperior     [0] LDAPDN OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("ModifyDNRequest, ...")]
	public sealed partial class ModifyDNRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Application tag 12. LdapMessage dispatches modify-DN operations on it.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(12, constructed: true);

		public string OperationName { get { return "ModifyDNRequest"; } }

	}

}
