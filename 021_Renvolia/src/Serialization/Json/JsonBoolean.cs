/*
 * Represents the JSON literals true and false as two shared instances; the private constructor
 * means no others exist, and conversions to bool, int and long read the stored flag.
 */
using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>The JSON literals true and false</summary>
	public sealed class JsonBoolean : JsonValue
	{
		public static readonly JsonBoolean True = new JsonBoolean(true);

		public static readonly JsonBoolean False = new JsonBoolean(false);

		private JsonBoolean(bool value)
		{
			this.Value = value;
		}

		public bool Value { get; }

		/// <summary>
		/// Returns one of the shared instances instead of allocating, so callers never build a new
		/// value.
		/// </summary>
		public static JsonBoolean Return(bool value) => value ? True : False;

		public override JsonType Type => JsonType.Boolean;

		public override bool ToBoolean() => this.Value;

		public override int ToInt32() => this.Value ? 1 : 0;

		public override long ToInt64() => this.Value ? 1 : 0;

		public override void JsonSerialize(CrystalJsonWriter writer) => writer.WriteValue(this.Value);

		public override bool Equals(JsonValue other) => other is JsonBoolean b && b.Value == this.Value;

		public override int GetHashCode() => this.Value ? 1 : 2;
	}
}
