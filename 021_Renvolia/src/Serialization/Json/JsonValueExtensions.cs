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

		/// <summary>Value of a field converted into <typeparamref name="T"/>, as <see cref="JsonObject.Get{T}(string, bool)"/> reads it, for the callers that name its flag otherwise</summary>
		/// <param name="isMandatory">If true, a missing or null field raises a <see cref="JsonBindingException"/></param>
		/// <param name="allowNull">If false, a missing or null field raises a <see cref="JsonBindingException"/></param>
		/// <param name="checkNotNull">If true, a missing or null field raises a <see cref="JsonBindingException"/></param>
		/// <param name="nonEmpty">If true, a missing, null or empty field raises a <see cref="JsonBindingException"/></param>
		public static T Get<T>(this JsonValue value, string key, bool isMandatory = false, bool allowNull = true, bool checkNotNull = false, bool nonEmpty = false)
		{
			var item = value[key];
			if ((isMandatory || !allowNull || checkNotNull || nonEmpty) && item.IsNull) throw new JsonBindingException($"Required field '{key}' was null or missing");
			var result = item.As<T>();
			if (nonEmpty && result is string s && s.Length == 0) throw new JsonBindingException($"Required field '{key}' was empty");
			return result;
		}

		/// <summary>A field that holds an object, as <see cref="JsonObject.GetObject(string, bool)"/> reads it, for the callers that name its flag otherwise</summary>
		/// <param name="isMandatory">If true, a missing or null field raises a <see cref="JsonBindingException"/></param>
		/// <param name="checkNotNull">If true, a missing or null field raises a <see cref="JsonBindingException"/></param>
		/// <param name="ensureCreated">If true, a missing or null field is added empty (see <see cref="JsonObject.GetOrCreateObject"/>)</param>
		public static JsonObject GetObject(this JsonObject obj, string key, bool isMandatory = false, bool checkNotNull = false, bool ensureCreated = false)
		{
			return ensureCreated ? obj.GetOrCreateObject(key) : obj.GetObject(key, required: isMandatory || checkNotNull);
		}

		/// <summary>This value as a JSON object, as <see cref="JsonValue.AsObject(bool)"/> returns it, for the callers that name its flag otherwise</summary>
		/// <param name="checkNotNull">If true, a null value raises a <see cref="JsonBindingException"/></param>
		/// <param name="readOnly">Tells that the caller only reads the object: it is returned as is, not copied</param>
		public static JsonObject AsObject(this JsonValue value, bool checkNotNull = false, bool readOnly = false) => value.AsObject(required: checkNotNull);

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
