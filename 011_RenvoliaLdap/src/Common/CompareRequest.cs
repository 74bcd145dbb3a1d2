using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Request to Perform a Compare Operation</summary>
	/// <remarks>
	/// <para>
	/// CompareRequest ::= [APPLICATION 14] SEQUENCE {
	///		entry           LDAPDN,
	///		ava             AttributeValueAssertion }
	/// 
	/// AttributeValueAssertion ::= SEQUENCE {
	///		attributeDesc   AttributeDescription,
	///		assertionValue  AssertionValue }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("CompareRequest, ...")]
	public sealed partial class CompareRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Application tag 14. LdapMessage dispatches compare operations to CompareRequest.Parse
		/// under this key.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(14, constructed: true);

		public string OperationName { get { return "CompareRequest"; } }

	}

}
