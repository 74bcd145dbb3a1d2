namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Diagnostics;
	using Renvolia.Serialization;
	using JetBrains.Annotations;

	/// <summary>ASN.1 Text String type</summary>
	[DebuggerDisplay("Value={" + nameof(m_value) + "}")]
	[PublicAPI]
	public abstract class Asn1String : Asn1Object, IEquatable<Asn1String>
	{
		/// <summary>
		/// Null is tolerated here: ToString maps it to an empty string and GetHashCode maps it to
		/// zero.
		/// </summary>
		protected readonly string m_value;

		protected Asn1String(string value)
		{
			m_value = value;
		}

		/// <summary>Text of the string</summary>
		public string Value => m_value;

		/// <summary>Create a US-ASCII encoded string</summary>
		/// <param name="value">String value</param>
		public static Asn1IA5String IA5(string value) => new Asn1IA5String(value);

		/// <summary>Create a PrintableString (restricted subset of ASCII)</summary>
		/// <param name="value">String value</param>
		public static Asn1PrintableString Printable(string value) => new Asn1PrintableString(value);

		/// <summary>Create a UTF-8 encoded string</summary>
		/// <param name="value">String value</param>
		public static Asn1Utf8String Utf8(string value) => new Asn1Utf8String(value);

		/// <summary>Create a UTF-16 encoded string</summary>
		/// <param name="value">String value</param>
		public static Asn1BmpString Bmp(string value) => new Asn1BmpString(value);

		/// <summary>Create a ASCII (US) or UTF-8 encoded string</summary>
		/// <param name="value">String value</param>
		public static Asn1String Auto(string value)
		{
			//note: unless the string contains characters outside of the PrintableString set, it should fall back to printable string
			if (Asn1PrintableString.CouldBePrintableString(value))
			{
				return new Asn1PrintableString(value);
			}
			else
			{
				// An empty string passes the printable check, so only text with a character
				// outside the PrintableString set reaches this branch.
				return new Asn1Utf8String(value);
			}
		}

		public override string ToString()
		{
			return m_value ?? string.Empty;
		}

		public override int GetHashCode()
		{
			return m_value == null ? 0 : m_value.GetHashCode();
		}

		public override bool Equals(Asn1Object? obj)
		{
			return Equals(obj as Asn1String);
		}

		public bool Equals(Asn1String? other)
		{
			// Equality compares only the text, ordinally, so an IA5 and a UTF-8 string with the
			// same text are equal, consistent with GetHashCode.
			return other != null && m_value == other.m_value;
		}
	}

}
