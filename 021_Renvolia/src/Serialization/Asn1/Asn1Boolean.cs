/*
 * Represents an ASN.1 BOOLEAN through two shared instances; Return picks one of them, and
 * SerializeTo hands the flag to Asn1Writer.WriteBoolean.
 */
namespace Renvolia.Serialization.Asn1
{
	using System.Diagnostics;

	[DebuggerDisplay("Value={m_value}")]
	public sealed class Asn1Boolean : Asn1Object
	{
		public static readonly Asn1Boolean False = new Asn1Boolean(false);

		public static readonly Asn1Boolean True = new Asn1Boolean(true);

		private readonly bool m_value;

		/// <summary>
		/// Private so that True and False are the only instances, which lets Return avoid
		/// allocating.
		/// </summary>
		private Asn1Boolean(bool value)
		{
			m_value = value;
		}

		public static Asn1Boolean Return(bool value)
		{
			return value ? Asn1Boolean.True : Asn1Boolean.False;
		}

		public override Asn1Tag Tag => Asn1Tag.Bool;

		public bool Value => m_value;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteBoolean(m_value);
		}

		public override void Explain(Renvolia.Serialization.DebugStatementWriter writer)
		{
			writer.WriteLine(m_value ? "BOOL true" : "BOOL false");
		}

		public override string ToString()
		{
			return m_value ? "True" : "False";
		}

		public override int GetHashCode()
		{
			// Hash 1 or 0 matches Equals, which compares only the flag.
			return m_value ? 1 : 0;
		}

		public override bool Equals(Asn1Object obj)
		{
			return Equals(obj as Asn1Boolean);
		}

		public bool Equals(Asn1Boolean other)
		{
			if (other == null) return false;
			return m_value == other.m_value;
		}

	}
}
