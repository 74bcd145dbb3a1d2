using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>The JSON null, or a missing value (a field that is not in an object, an index past the end of an array)</summary>
	public sealed class JsonNull : JsonValue
	{
		/// <summary>The JSON literal null</summary>
		public static readonly JsonNull Null = new JsonNull();

		/// <summary>A value that is not there</summary>
		public static readonly JsonNull Missing = new JsonNull();

		/// <summary>A value that could not be read</summary>
		public static readonly JsonNull Error = new JsonNull();

		private JsonNull()
		{ }

		public override JsonType Type => JsonType.Null;

		public override bool IsNull => true;

		/// <summary>True for <see cref="Missing"/></summary>
		public bool IsMissing => ReferenceEquals(this, Missing);

		public override void JsonSerialize(CrystalJsonWriter writer) => writer.WriteNull();

		public override bool Equals(JsonValue other) => other is JsonNull;

		public override int GetHashCode() => 0;
	}
}
