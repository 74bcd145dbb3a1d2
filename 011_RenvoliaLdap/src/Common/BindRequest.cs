/*
 * Reads and writes the body of an LDAP bind request. Parse consumes version, name and
 * authentication in wire order, and picks the authentication parser by the tag of the next
 * element. SerializeTo writes the same three fields back in the same order inside an element
 * carrying the application 0 tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Bind Request</summary>
	/// <remarks>
	/// <para>
	/// BindRequest ::= [APPLICATION 0] SEQUENCE {
	///		version                 INTEGER (1 .. 127),
	///		name                    LDAPDN,
	///		authentication          AuthenticationChoice }
	///
	/// AuthenticationChoice ::= CHOICE {
	///		simple                  [0] OCTET STRING,
	///                              -- 1 and 2 reserved
	///		sasl                    [3] SaslCredentials,
	///		...  }
	///
	/// SaslCredentials ::= SEQUENCE {
	///		mechanism               LDAPString,
	///		credentials             OCTET STRING OPTIONAL }
	/// </para>
	/// </remarks>
	[DebuggerDisplay("BindRequest, Version={Version}, Name={Name}")]
	public sealed class BindRequest : ILdapProtocolRequest
	{

		internal static readonly Asn1Tag Tag = Asn1Tag.Application(0, constructed: true);

		/// <summary>
		/// Only the simple [0] and SASL [3] tags are mapped here, so Choice has no parser in this
		/// table for any other authentication tag.
		/// </summary>
		private static readonly Dictionary<Asn1Tag, Func<Asn1Visitor, ILdapAuthenticationMethod>> AuthenticationChoice = new Dictionary<Asn1Tag, Func<Asn1Visitor, ILdapAuthenticationMethod>>(Asn1Tag.Comparer.Default)
		{
			{ LdapSimpleAuthentication.Tag, c => LdapSimpleAuthentication.Parse(c) },
			{ LdapSaslAuthentication.Tag, c => LdapSaslAuthentication.Parse(c) }
		};

		public static BindRequest Parse(Asn1Visitor lex)
		{
			// Object initializers run in the order they are written, so the reads consume Version,
			// Name, then Authentication exactly as they follow each other on the wire; reordering
			// them would misread the stream.
			return new BindRequest
			{
				Version = lex.ReadInt32(),
				Name = lex.ReadString(),
				Authentication = lex.Choice(AuthenticationChoice)
			};
		}

		public string OperationName { get { return "BindRequest"; } }

		public int Version { get; set; }
		public string Name { get; set; }
		public ILdapAuthenticationMethod Authentication { get; set; }

		public void SerializeTo(Asn1Writer writer)
		{
			// The check runs before BeginConstructed, so an incomplete request throws without
			// writing anything to the writer.
			if (this.Authentication == null) throw new InvalidOperationException("Cannot serialize empty BindRequest message: Authentication field is missing");

			var c = writer.BeginConstructed(Tag);
			writer.WriteInteger(this.Version);
			writer.WriteLdapString(this.Name);
			this.Authentication.SerializeTo(writer);

			writer.EndConstructed(c);
		}

	}

}
