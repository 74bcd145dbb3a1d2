using System;
using System.Linq;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Request to Add an Entry</summary>
	/// <remarks>
	/// <para>An AddRequest is sent from the client to the server to request addition of an entry to the Directory. In order to be successful, the immediate superior of the entry MUST already exist, as must all superiors of the entry back to some user-configured level.</para>
	/// <para>
	/// <pre>
	/// AddRequest ::= [APPLICATION 8] SEQUENCE {
	///		entry           LDAPDN,
	///		attributes      AttributeList }
	///
	///	AttributeList ::= SEQUENCE OF attribute Attribute
	/// </pre>
	/// </para>
	/// </remarks>
	public sealed partial class AddRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Application tag 8. LdapMessage maps it to AddRequest.Parse, so changing the number
		/// changes which parser handles add operations.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(8, constructed: true);

		public string OperationName { get { return "AddRequest"; } }

	}

}
