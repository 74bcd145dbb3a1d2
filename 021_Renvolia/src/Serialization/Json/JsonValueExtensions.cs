namespace Renvolia.Serialization.Json
{
	/// <summary>Helpers that also accept a null reference</summary>
	public static class JsonValueExtensions
	{
		/// <summary>True for a null reference, the JSON null and a missing value</summary>
		public static bool IsNullOrMissing(this JsonValue value) => value is null || value.IsNull;
	}
}
