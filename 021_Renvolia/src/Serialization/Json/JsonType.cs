namespace Renvolia.Serialization.Json
{
	/// <summary>Kind of a JSON value</summary>
	public enum JsonType
	{
		Null = 0,
		Boolean,
		Number,
		String,
		Array,
		Object,
		/// <summary>Date, written as an ISO 8601 string</summary>
		DateTime,
		/// <summary>Literal text written as is</summary>
		RawValue,
	}
}
