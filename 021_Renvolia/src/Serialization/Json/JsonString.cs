using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>A JSON string</summary>
	public sealed class JsonString : JsonValue
	{
		public static readonly JsonString Empty = new JsonString(string.Empty);

		public JsonString(string value)
		{
			this.Value = value;
		}

		public string Value { get; }

		/// <summary>Returns a JSON string, or the JSON null for a null string</summary>
		public static JsonValue Return(string value) => value == null ? JsonNull.Null : value.Length == 0 ? Empty : new JsonString(value);

		public override JsonType Type => JsonType.String;

		public bool StartsWith(string value) => this.Value.StartsWith(value, StringComparison.Ordinal);

		public override string ToStringOrDefault() => this.Value;

		/// <summary>The text of the string, not quoted</summary>
		public override string ToString() => this.Value;

		public override void JsonSerialize(CrystalJsonWriter writer) => writer.WriteValue(this.Value);

		public override bool Equals(JsonValue other) => other is JsonString s && string.Equals(s.Value, this.Value, StringComparison.Ordinal);

		public override int GetHashCode() => this.Value.GetHashCode();
	}
}
