using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Extended Operation</summary>
	/// <remarks>
	/// <para>The extended operation allows additional operations to be defined for services not otherwise available in the protocol.</para>
	/// <para>
	/// ExtendedRequest ::= [APPLICATION 23] SEQUENCE {
	///		requestName      [0] LDAPOID,
	///		requestValue     [1] OCTET STRING OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("ExtendedRequest, ...")]
	public partial class ExtendedRequest : ILdapProtocolRequest
	{

		internal static readonly Asn1Tag Tag = Asn1Tag.Application(23, constructed: true);

		/// <summary>
		/// Virtual so that a derived request for a specific extended operation can report its own
		/// name.
		/// </summary>
		public virtual string OperationName { get { return "ExtendedRequest"; } }

	}

}
