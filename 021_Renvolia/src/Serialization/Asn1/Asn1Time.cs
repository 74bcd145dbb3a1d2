/*
 * Shared base for ASN.1 time values: it holds an immutable DateTimeOffset, compares values by
 * instant, and offers factories for the UTCTime and GeneralizedTime subclasses.
 */
namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Diagnostics;
	using Renvolia.Serialization;

	/// <summary>Represents an ASN.1 Time element</summary>
	[DebuggerDisplay("Value={" + nameof(m_value) + "}")]
	public abstract class Asn1Time : Asn1Object, IEquatable<Asn1Time>
	{
		protected readonly DateTimeOffset m_value;

		protected Asn1Time(DateTimeOffset value)
		{
			m_value = value;
		}

		/// <summary>Timestamp in UTC time</summary>
		public DateTimeOffset Value => m_value;

		public override string ToString()
		{
			return m_value.ToString("O");
		}

		public override int GetHashCode()
		{
			return m_value.GetHashCode();
		}

		public override bool Equals(Asn1Object? obj)
		{
			return Equals(obj as Asn1Time);
		}

		public bool Equals(Asn1Time? other)
		{
			// DateTimeOffset equality compares UTC instants, so 10:00+02:00 equals 08:00Z;
			// GetHashCode follows the same rule.
			return other != null && m_value == other.m_value;
		}

		/// <summary>
		/// A DateTime converts implicitly, taking a zero offset when its Kind is Utc and the local
		/// offset otherwise.
		/// </summary>
		public static Asn1UtcTime Utc(DateTime date) => new Asn1UtcTime(date);

		public static Asn1UtcTime Utc(DateTimeOffset date) => new Asn1UtcTime(date);

		public static Asn1GeneralizedTime Generalized(DateTime date) => new Asn1GeneralizedTime(date);

		public static Asn1GeneralizedTime Generalized(DateTimeOffset date) => new Asn1GeneralizedTime(date);

	}

}
