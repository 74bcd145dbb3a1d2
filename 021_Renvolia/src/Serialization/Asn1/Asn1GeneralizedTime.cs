/*
 * Wraps a timestamp as an ASN.1 GeneralizedTime: Tag identifies the type, SerializeTo hands the
 * encoding to the writer, and Explain prints the value in round-trip format for debugging.
 */
namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Serialization;

	/// <summary>Represents an ASN.1 GeneralizedTime Value Type</summary>
	/// <remarks>Format: yyyyMMddHH[mm[ss]](Z|(+|-)HHmm))</remarks>
	public sealed class Asn1GeneralizedTime : Asn1Time
	{
		public Asn1GeneralizedTime(DateTimeOffset value) : base(value)
		{ }

		public override Asn1Tag Tag => Asn1Tag.GeneralizedTime;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteGeneralizedTime(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("GeneralizedTime {0:O}", m_value);
		}

	}


}
