/*
 * Wraps a string as an ASN.1 BMPString, the 16-bit Unicode form; the writer does the encoding, and
 * Explain prints the text quoted.
 */
namespace Renvolia.Serialization.Asn1
{
	using Renvolia.Serialization;

	/// <summary>ASN.1 BMP String (16-bit Unicode)</summary>
	public sealed class Asn1BmpString : Asn1String
	{
		public Asn1BmpString(string value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.BmpString;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteBmpString(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("BMPSTRING '{0}'", m_value);
		}
	}

}
