namespace Renvolia.Serialization.Asn1
{
	using Renvolia.Serialization;

	/// <summary>ASN.1 Printable String type (restricted subset of ASCII)</summary>
	public sealed class Asn1PrintableString : Asn1String
	{
		/// <summary>
		/// Built lazily on first use. Concurrent first calls may each build a table, but every
		/// build has identical content.
		/// </summary>
		private static bool[] s_printableStringMap;

		public Asn1PrintableString(string value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.PrintableString;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WritePrintableString(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("PRINTABLESTRING '{0}'", m_value);
		}

		/// <summary>Builds the map of allowed ASCII chars for a PrintableString</summary>
		private static bool[] ComputePrintableStringMap()
		{
			// The table covers only the 7-bit range. CouldBePrintableString rejects any char at or
			// above 128 before indexing into it.
			bool[] allowed = new bool[128];
			const string Chars = " '()+-.:=?/,0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
			for (int i = 0; i < Chars.Length; i++)
			{
				char c = Chars[i];
				allowed[c] = true;
			}
			return allowed;
		}

		/// <summary>Checks if a string contains only valid chars for a PrintableString</summary>
		/// <param name="value">String to check</param>
		internal static bool CouldBePrintableString(string value)
		{
			var map = s_printableStringMap ?? (s_printableStringMap = ComputePrintableStringMap());

			foreach (char c in value)
			{
				// The length check keeps non-ASCII chars from indexing past the table. An empty
				// string returns true.
				if (c >= map.Length || !map[c]) return false;
			}
			return true;
		}

	}

}
