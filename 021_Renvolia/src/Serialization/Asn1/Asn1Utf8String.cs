/*
 * Wraps a string as an ASN.1 UTF8String; Asn1String.Auto picks this type when the text has
 * characters outside the PrintableString set.
 */
namespace Renvolia.Serialization.Asn1
{
	using Renvolia.Serialization;

	/// <summary>ASN.1 UTF8String type</summary>
	public sealed class Asn1Utf8String : Asn1String
	{
		public Asn1Utf8String(string value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.Utf8String;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteUtf8String(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("UTF8STRING '{0}'", m_value);
		}
	}

}
