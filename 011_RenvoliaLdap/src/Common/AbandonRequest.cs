using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Request to Cancel an LDAP Operation</summary>
	/// <remarks>
	/// <para> A client may abort an outstanding LDAP operation with an Abandon Operation. On receipt of an AbandonRequest, a server may (but is not required to) abort the operation identified by the messageID parameter of the request.</para>
	/// <para>Because of the asynchronous nature of this service, a client can never be certain that an abandon has succeeded. For example, if a client sends an Abandon Operation, it is possible that the operation has completed and the server has sent the response to the client. If this is the case, the Abandon Operation fails silently. Therefore, clients should not use this service as a means of limiting the time spent waiting for a response.</para>
	/// <para>Only the Search operation may generate multiple responses. Therefore, if a server abandons a search prior to completion, it sends no response to the client. Otherwise, the server sends a response containing a (possibly null) error indication.</para>
	/// <para>If either a controls field of the request message is not specified or the controls field contains no LDAPControl records with the criticality field TRUE, the server may elect not to perform the operation.</para>
	/// <para>
	/// AbandonRequest ::= [APPLICATION 16] MessageID
	///		-- indicates a particular operation to abandon
	///		-- which is referenced by its messageID
	/// Source: http://www.faqs.org/rfcs/rfc4511.html
	/// </para>
	/// </remarks>
	public sealed partial class AbandonRequest : ILdapProtocolRequest
	{

		/// <summary>
		/// Application tag 16 is the key LdapMessage uses to send an incoming abandon operation to
		/// AbandonRequest.Parse. It must differ from every other operation's tag, or the dispatch
		/// table throws when it is first built.
		/// </summary>
		internal static readonly Asn1Tag Tag = Asn1Tag.Application(16, constructed: false);

		/// <summary>
		/// This is a label for display, as in LdapMessage's debugger view of the envelope.
		/// </summary>
		public string OperationName { get { return "AbandonRequest"; } }

	}

}
