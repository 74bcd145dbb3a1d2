/*
 * Wraps a timestamp as an ASN.1 UTCTime: the writer does the encoding, and Explain prints the full
 * value in round-trip format for debugging.
 */
namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Serialization;

	/// <summary>ASN.1 UTCTime Value Type</summary>
	/// <remarks>Format: MMddHH[mm[ss]](Z|(+|-)HHmm))</remarks>
	public sealed class Asn1UtcTime : Asn1Time
	{
		public Asn1UtcTime(DateTimeOffset value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.UtcTime;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteUtcTime(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("UTCTime {0:O}", m_value);
		}

	}


}
