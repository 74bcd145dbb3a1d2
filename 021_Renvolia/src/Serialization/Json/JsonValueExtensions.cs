using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Serialization.Json
{
	/// <summary>Helpers that also accept a null reference, and conversions of sequences into JSON</summary>
	public static class JsonValueExtensions
	{
		/// <summary>True for a null reference, the JSON null and a missing value</summary>
		public static bool IsNullOrMissing(this JsonValue value) => value is null || value.IsNull;

		/// <summary>Converts each item into a JSON value</summary>
		public static JsonArray ToJsonArray<T>(this IEnumerable<T> items) => JsonArray.FromValues(items);

		/// <summary>Builds an object with a field for each item</summary>
		public static JsonObject ToJsonObject<TItem, TValue>(this IEnumerable<TItem> items, Func<TItem, string> keySelector, Func<TItem, TValue> valueSelector)
		{
			var obj = new JsonObject();
			foreach (var item in items) obj[keySelector(item)] = JsonValue.FromValue(valueSelector(item));
			return obj;
		}
	}
}
