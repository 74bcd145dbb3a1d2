using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Envelope for all LDAP Message</summary>
	/// <remarks>
	/// <para>
	/// Each LDAP PDU is encapsulated inside the LDAPMessage envelope, which has the form:
	/// 
	/// LDAPMessage ::= SEQUENCE {
	///		messageID       MessageID,
	///		protocolOp      CHOICE {
	///			bindRequest           BindRequest,
	///			bindResponse          BindResponse,
	///			unbindRequest         UnbindRequest,
	///			searchRequest         SearchRequest,
	///			searchResEntry        SearchResultEntry,
	///			searchResDone         SearchResultDone,
	///			searchResRef          SearchResultReference,
	///			modifyRequest         ModifyRequest,
	///			modifyResponse        ModifyResponse,
	///			addRequest            AddRequest,
	///			addResponse           AddResponse,
	///			delRequest            DelRequest,
	///			delResponse           DelResponse,
	///			modDNRequest          ModifyDNRequest,
	///			modDNResponse         ModifyDNResponse,
	///			compareRequest        CompareRequest,
	///			compareResponse       CompareResponse,
	///			abandonRequest        AbandonRequest,
	///			extendedReq           ExtendedRequest,
	///			extendedResp          ExtendedResponse,
	///			...,
	///			intermediateResponse  IntermediateResponse },
	///		controls        [0] Controls OPTIONAL }
	///	</para>
	/// </remarks>
	[DebuggerDisplay("Id={MessageId}, Op={ProtocolOp==null?\"?\":ProtocolOp.OperationName}")]
	public sealed class LdapMessage
	{

		/// <summary>
		/// Maps each operation's application tag to its parser. A duplicate tag would make the
		/// Dictionary initializer throw the first time the type is used.
		/// </summary>
		private static readonly Dictionary<Asn1Tag, Func<Asn1Visitor, ILdapProtocolOperation>> ProtocolChoice = new Dictionary<Asn1Tag, Func<Asn1Visitor, ILdapProtocolOperation>>(Asn1Tag.Comparer.Default)
		{
			{ BindRequest.Tag, c => BindRequest.Parse(c) },
			{ BindResponse.Tag, c => BindResponse.Parse(c) },
			{ UnbindRequest.Tag, c => UnbindRequest.Parse(c) },
			{ SearchRequest.Tag, c => SearchRequest.Parse(c) },
			{ SearchResultDone.Tag, c => SearchResultDone.Parse(c) },
			{ ModifyRequest.Tag, c => ModifyRequest.Parse(c) },
			{ AddRequest.Tag, c => AddRequest.Parse(c) },
			{ DelRequest.Tag, c => DelRequest.Parse(c) },
			{ ModifyDNRequest.Tag, c => ModifyDNRequest.Parse(c) },
			{ CompareRequest.Tag, c => CompareRequest.Parse(c) },
			{ AbandonRequest.Tag, c => AbandonRequest.Parse(c) },
			{ ExtendedRequest.Tag, c => ExtendedRequest.Parse(c) },
		};

		/// <summary>
		/// Context [0], constructed: the optional controls wrapper that follows the operation.
		/// </summary>
		private static readonly Asn1Tag ControlsTag = Asn1Tag.Context(0, constructed: true);

		public static LdapMessage Parse(Asn1Visitor lex)
		{
			// The order matters: the message id, then the operation chosen by its tag, then the
			// controls. Controls are read only when the next element carries the [0] tag.
			return new LdapMessage
			{
				MessageId = lex.ReadInt32(),
				ProtocolOp = lex.Choice(ProtocolChoice),
				Controls = lex.ReadArrayIf(ControlsTag, c => LdapControl.Parse(c)),
			};
		}

		/// <summary>
		/// This is read as a 32-bit integer but stored as long, so a parsed id always fits in int
		/// range.
		/// </summary>
		public long MessageId { get; set; }
		public ILdapProtocolOperation ProtocolOp { get; set; }
		public LdapControl[] Controls { get; set; }

		/// <summary>
		/// Each call encodes into a new writer and returns that writer's buffer.
		/// </summary>
		public Slice Serialize()
		{
			var writer = new Asn1Writer();
			SerializeTo(writer);
			return writer.GetBuffer();
		}

		public void SerializeTo(Asn1Writer writer)
		{
			// This check runs before the outer sequence is opened, so a failing call writes
			// nothing.
			if (this.ProtocolOp == null) throw new InvalidOperationException("Cannot serialize empty LdapMessage: ProtocolOp field is missing");

			var c = writer.BeginSequence();

			writer.WriteInteger(this.MessageId);
			this.ProtocolOp.SerializeTo(writer);
			// Null omits the [0] element entirely. An empty array still writes an empty [0]
			// container.
			if (this.Controls != null)
			{
				var cControls = writer.BeginConstructed(ControlsTag);
				foreach (var control in this.Controls)
				{
					control.SerializeTo(writer);
				}
				writer.EndConstructed(cControls);
			}

			writer.EndSequence(c);
		}
			
	}
}
