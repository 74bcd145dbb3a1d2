using System.Diagnostics;
using System.Linq;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Delete an LDAP Entry</summary>
	/// <remarks>
	/// <para>
	/// A client sends a DelRequest to the server to indicate its desire to delete an entry from the directory. Only leaf entries can be deleted with this operation. That is, the request MUST NOT have any subordinate entries existing in the directory.
	/// 
	/// If the delete succeeds, the server will send a DelResponse to the client to indicate that the entry was deleted.
	/// 
	/// If locking or other forms of concurrency control are supported, the request MAY fail if the affected entry is locked by another entity.
	/// 
	/// DelRequest ::= [APPLICATION 10] LDAPDN
	/// </para>
	/// </remarks>
	[DebuggerDisplay("DelRequest, ...")]
	public sealed partial class DelRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Application tag 10. LdapMessage dispatches on it, so it must match the delRequest number
		/// in the protocol and differ from every other operation's tag.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(10, constructed: false);

		public string OperationName { get { return "DelRequest"; } }

	}

}
