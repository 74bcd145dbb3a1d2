using System;
using Renvolia.Serialization.Asn1;

namespace Renvolia.Ldap.Common
{
	/// <summary>Partial Attribute (a value of one attribute that may be part of an LDAP entry)</summary>
	/// <remarks>
	/// <para>
	/// Entry ::= SEQUENCE {
	///		objectName      LDAPDN,
	///		attributes      PartialAttributeList }              
	/// 
	/// PartialAttributeList ::= SEQUENCE OF partialAttribute PartialAttribute
	/// 
	/// PartialAttribute ::= SEQUENCE {
	///		type            AttributeDescription,
	///		vals            SET OF value AttributeValue }
	/// </para>
	/// </remarks>
	public sealed class LdapPartialAttribute
	{
		public string Type { get; set; }
		/// <summary>
		/// Values are kept as raw bytes, not decoded strings. As a SET OF, their order carries no
		/// meaning.
		/// </summary>
		public Slice[] Vals { get; set; }
	}

}
