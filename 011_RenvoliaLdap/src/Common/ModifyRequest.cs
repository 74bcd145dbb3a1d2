using System;
using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Request to Modify an LDAP Entry</summary>
	/// <remarks>
	/// <para>
	/// ModifyRequest ::= [APPLICATION 6] SEQUENCE {
	///		object          LDAPDN,
	///		changes         SEQUENCE OF change SEQUENCE {
	///			operation       ENUMERATED {
	///				add     (0),
	///				delete  (1),
	///				replace (2),
	///				...  },
	///			modification    PartialAttribute } }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("ModifyRequest, ...")]
	public sealed partial class ModifyRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Members take 0, 1 and 2 from their declaration order, the same numbers the protocol
		/// gives add, delete and replace. Inserting or reordering members changes those numbers.
		/// </summary>
		public enum OperationEnum
		{
			Add,
			Delete,
			Replace
		}

		public class Change
		{
			public OperationEnum Operation { get; set; }
			public LdapPartialAttribute Modification { get; set; }
		}

		/// <summary>
		/// Application tag 6. It is the key for ModifyRequest.Parse in LdapMessage.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(6, constructed: true);

		public string OperationName { get { return "ModifyRequest"; } }

		public string Object { get; set; }

		public Change[] Changes { get; set; }

	}
}
