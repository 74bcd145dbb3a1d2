/*
 * Wraps a string as an ASN.1 IA5String and provides a check that a string fits the 7-bit range.
 */
namespace Renvolia.Serialization.Asn1
{
	using Renvolia.Serialization;

	/// <summary>ASN.1 IA5 String (7-bit ASCII)</summary>
	public sealed class Asn1IA5String : Asn1String
	{
		public Asn1IA5String(string value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.IA5String;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteIA5String(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("IA5STRING '{0}'", m_value);
		}

		internal static bool CouldBeIA5String(string value)
		{
			foreach (char c in value)
			{
				// Any char from 128 upward rejects the string; an empty string passes.
				if (c >= 128) return false;
			}
			return true;
		}

	}

}
