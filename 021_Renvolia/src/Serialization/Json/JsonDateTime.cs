/*
 * Keeps a date as its round-trip ISO 8601 text, formatted once in the constructor with the "o"
 * pattern and invariant culture; writing, equality and hashing all use that stored string.
 */
using System;
using System.Globalization;

namespace Renvolia.Serialization.Json
{
	/// <summary>A date, written as an ISO 8601 string</summary>
	public sealed class JsonDateTime : JsonValue
	{
		private readonly string m_text;

		public JsonDateTime(DateTime value)
		{
			m_text = value.ToString("o", CultureInfo.InvariantCulture);
		}

		public JsonDateTime(DateTimeOffset value)
		{
			m_text = value.ToString("o", CultureInfo.InvariantCulture);
		}

		public static JsonDateTime Return(DateTimeOffset value) => new JsonDateTime(value);

		public override JsonType Type => JsonType.DateTime;

		public override string ToStringOrDefault() => m_text;

		public override void JsonSerialize(CrystalJsonWriter writer) => writer.WriteValue(m_text);

		/// <summary>
		/// This compares text, so the same instant with two different offsets gives two texts and
		/// the values are not equal.
		/// </summary>
		public override bool Equals(JsonValue other) => other is JsonDateTime d && d.m_text == m_text;

		public override int GetHashCode() => m_text.GetHashCode();
	}
}
