/*
 * Holds a JSON number as its literal text and parses that text only when a conversion is asked
 * for. The factories write literals with the invariant culture, so the decimal separator is always
 * a dot. Equality and hashing both go through the double value, so literals that differ in text
 * but not in value match.
 */
using System;
using System.Globalization;

namespace Renvolia.Serialization.Json
{
	/// <summary>A JSON number, kept as its literal text so that no precision is lost</summary>
	public sealed class JsonNumber : JsonValue
	{
		public static readonly JsonNumber Zero = new JsonNumber("0");

		public static readonly JsonNumber One = new JsonNumber("1");

		public static readonly JsonNumber DecimalZero = new JsonNumber("0.0");

		public static readonly JsonNumber DecimalOne = new JsonNumber("1.0");

		private readonly string m_literal;

		/// <summary>
		/// The literal is stored as given, without being checked.
		/// </summary>
		private JsonNumber(string literal)
		{
			m_literal = literal;
		}

		/// <summary>Returns the number of a JSON literal, as read by the parser</summary>
		public static JsonNumber Parse(string literal) => new JsonNumber(literal);

		public static JsonNumber Return(long value) => new JsonNumber(value.ToString(CultureInfo.InvariantCulture));

		public static JsonNumber Return(double value)
		{
			// NaN and the infinities have no JSON literal.
			if (double.IsNaN(value) || double.IsInfinity(value)) throw new JsonSerializationException($"Cannot write {value} as a JSON number");
			// "R" gives text that parses back to the same double.
			return new JsonNumber(value.ToString("R", CultureInfo.InvariantCulture));
		}

		/// <summary>Returns the number for a boxed CLR number</summary>
		public static JsonNumber Return(object value)
		{
			switch (value)
			{
				case double d: return Return(d);
				case float f: return Return((double) f);
				case decimal m: return new JsonNumber(m.ToString(CultureInfo.InvariantCulture));
				// A ulong above long.MaxValue would overflow Convert.ToInt64, so it is written
				// directly.
				case ulong u: return new JsonNumber(u.ToString(CultureInfo.InvariantCulture));
				// Covers the other integral types, which all fit in a long.
				default: return Return(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
		}

		internal static bool IsNumber(object value)
		{
			switch (System.Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
				case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
				case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					// Enums report their underlying integral type code, so they are excluded here.
					return !value.GetType().IsEnum;
				default:
					return false;
			}
		}

		public override JsonType Type => JsonType.Number;

		/// <summary>The number as written in JSON</summary>
		public string Literal => m_literal;

		/// <summary>True if the literal has no fraction nor exponent</summary>
		public bool IsInteger => m_literal.IndexOfAny(new[] { '.', 'e', 'E' }) < 0;

		/// <summary>
		/// Any non-zero value, such as "0.5", is true.
		/// </summary>
		public override bool ToBoolean() => ToDouble() != 0;

		/// <summary>
		/// Throws an OverflowException outside the int range.
		/// </summary>
		public override int ToInt32() => checked((int) ToInt64());

		/// <summary>
		/// Integer literals parse exactly; others go through double and are truncated, so "1.9"
		/// gives 1 and "1e3" gives 1000.
		/// </summary>
		public override long ToInt64() => long.TryParse(m_literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : checked((long) ToDouble());

		public override double ToDouble() => double.Parse(m_literal, NumberStyles.Float, CultureInfo.InvariantCulture);

		public override decimal ToDecimal() => decimal.Parse(m_literal, NumberStyles.Float, CultureInfo.InvariantCulture);

		public override void JsonSerialize(CrystalJsonWriter writer) => writer.WriteRaw(m_literal);

		/// <summary>
		/// The double comparison makes "1" equal to "1.0" and to "1e0".
		/// </summary>
		public override bool Equals(JsonValue other) => other is JsonNumber n && (n.m_literal == m_literal || n.ToDouble() == ToDouble());

		public override int GetHashCode() => ToDouble().GetHashCode();
	}
}
