using System;
using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Information associated with an LDAP operation</summary>
	/// <remarks>
	/// <para>
	/// Controls provide a general mechanism for associating additional information with a request or response in an extensible fashion.
	/// 
	/// Controls MAY be sent by a client (with a request) or by a server (responses). 
	/// Controls are used to extend the information associated with a request or with an individual response, not with a complete set of responses. 
	/// There are two kinds of controls(General and Response). 
	/// General Controls are sent by the client on a request, and are indicated by the client sending a requestControl tag on the messages.
	/// Response Controls are sent by the server on a response, and are indicated by the server sending a responseControl tag on the messages.
	/// </para>
	/// <para>
	/// Controls ::= SEQUENCE OF control    Control
	///
	/// Control ::= SEQUENCE {
	///		controlType             LDAPOID,
	///		criticality             BOOLEAN DEFAULT FALSE,
	///		controlValue            OCTET STRING OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("Type={ControlType}, Criticality={Criticality}")]
	public class LdapControl
	{

		public static LdapControl Parse(Asn1Visitor lex)
		{
			// A missing criticality becomes false, which is the protocol default.
			return new LdapControl()
			{
				ControlType = lex.ReadString(),
				Criticality = lex.ReadBooleanOptional() ?? default,
				ControlValue = lex.ReadOctetStringOptional()
			};
		}

		public string ControlType { get; set; }
		public bool Criticality { get; set; }
		public Slice ControlValue { get; set; }

		public void SerializeTo(Asn1Writer writer)
		{
			var c = writer.BeginSequence();

			writer.WriteLdapOid(this.ControlType);

			// Criticality is written when it is true, and also when a value follows, in which case
			// FALSE is written out as well. An empty ControlValue is never written, so an empty
			// value and an absent value encode the same way.
			if (this.Criticality || this.ControlValue.Count > 0)
			{
				writer.WriteBoolean(this.Criticality);
				if (this.ControlValue.Count > 0)
				{
					writer.WriteOctetString(this.ControlValue);
				}
			}

			writer.EndSequence(c);
		}

	}
}
