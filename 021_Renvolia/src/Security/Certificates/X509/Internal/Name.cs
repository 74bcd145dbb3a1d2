namespace Renvolia.Security.Certificates.X509.Internal
{
	using Renvolia.Serialization.Asn1;

	/// <summary>
	/// Base for X.501 names; subclasses produce the RDNSequence encoding outlined in the comment
	/// below.
	/// </summary>
	public abstract class Name : IAsn1Bindable
	{
		protected Name()
		{
		}

		/*
		    Name ::= CHOICE { -- only one possibility for now --
			rdnSequence  RDNSequence }

			RDNSequence ::= SEQUENCE OF RelativeDistinguishedName

			RelativeDistinguishedName ::=
			SET OF AttributeTypeAndValue

			AttributeTypeAndValue ::= SEQUENCE {
						type   AttributeType,
						value  AttributeValue }
		 */

		public abstract Asn1Object ToAsn1Object();
	}

}
