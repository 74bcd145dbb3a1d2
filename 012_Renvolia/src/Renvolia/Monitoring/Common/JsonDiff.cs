/*
 * Computes per-record changes between two keyed sets of values by turning each value into a
 * JsonObject and comparing them field by field. The generic Compute converts both dictionaries and
 * passes them to a private overload that loops over the updated records. Each record comes out as
 * new (returned whole), unchanged (dropped) or changed (only the differing fields plus "Id"). Diff
 * recurses into nested objects, and the JsonValueEquals family does deep equality for arrays and
 * scalars.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Monitoring.Common
{
	public static class JsonDiff
	{

		/// <summary>Compute the JSON diff</summary>
		/// <typeparam name="T">Type of the values originally stored</typeparam>
		/// <param name="originalValues">Map of <typeparamref name="T"/> that represent the "current" state of the database</param>
		/// <param name="updatedValues">User provided values</param>
		/// <param name="keepFields">Modified fields to be maintain even if same value</param>
		public static List<JsonObject> Compute<T>(IDictionary<Guid, T> originalValues, IDictionary<Guid, T> updatedValues, IEnumerable<string>? keepFields = null)
		{
			Contract.NotNull(originalValues);
			Contract.NotNull(updatedValues);
			// keepFields is turned into a list once here, so each record does not enumerate the
			// caller's sequence again.
			return Compute(originalValues.ToDictionary(kvp => kvp.Key, kvp => JsonObject.FromObject(kvp.Value)), updatedValues.ToDictionary(kvp => kvp.Key, kvp => JsonObject.FromObject(kvp.Value)), keepFields?.ToList());
		}

		private static List<JsonObject> Compute(Dictionary<Guid, JsonObject> originalValues, Dictionary<Guid, JsonObject> updatedValues, [AllowNull] List<string>? keepFields)
		{
			Contract.NotNull(originalValues);
			Contract.NotNull(updatedValues);

			var diff = new List<JsonObject>();

			foreach (var updated in updatedValues)
			{
				var edited = Compute(originalValues, updated, keepFields);

				if (edited != null) diff.Add(edited);
			}

			return diff;
		}

		/// <summary>
		/// Returns null only when the record exists and nothing differs. Any keepFields entry
		/// present in the updated value makes the diff non-empty, so such a record is always
		/// returned.
		/// </summary>
		private static JsonObject? Compute(Dictionary<Guid, JsonObject> originalValues, KeyValuePair<Guid, JsonObject> updated, [AllowNull] List<string>? keepFields)
		{
			var id = updated.Key;
			var updatedValue = updated.Value!;

			if (originalValues.TryGetValue(id, out var originalValue) && originalValue is not null)
			{
				var diff = originalValue.Diff(updatedValue);

				if (keepFields != null)
				{
					foreach(var field in keepFields)
					{
						if (updatedValue.Has(field))
						{
							diff[field] = updatedValue[field];
						}
					}
				}
				if (diff.Count > 0)
				{
					diff["Id"] = id;
					return diff;
				}
				else
				{
					return null; // Nothing changed
				}
			}
			else
			{ // Create

				// A missing or null original counts as a creation, so the full updated object is
				// returned without adding an "Id" field here.
				return updatedValue;
			}
		}

		/// <summary>
		/// Only keys of updated are walked, so keys removed in updated are not reported. Example:
		/// original {a:1,b:2} and updated {a:1,c:3} give {c:3}.
		/// </summary>
		private static JsonObject Diff(this JsonObject original, JsonObject updated)
		{
			Contract.NotNull(original);
			Contract.NotNull(updated);

			var res = new JsonObject();

			foreach (var kvp in updated)
			{
				var key = kvp.Key;
				var newValue = kvp.Value;

				// An original key that holds null is treated as absent, so the new value is always
				// written.
				if (original.TryGetValue(key, out var oldValue) && oldValue is not null)
				{
					// if both are objects, recurse

					switch (oldValue, newValue)
					{
						// Two nested objects yield a nested partial diff, kept only if non-empty.
						// An object replaced by a non-object falls to the default branch and is
						// written whole.
						case (JsonObject oldObj, JsonObject newObj):
						{
							var childDiff = Diff(oldObj, newObj);
							if (childDiff.Count > 0) res.Add(key, childDiff);
							break;
						}
						default:
						{
							if (!JsonValueEquals(oldValue, newValue))
							{
								res.Add(key, newValue);
							}
							break;
						}
					}
				}
				else
				{ // key does not exist
					res.Add(key, newValue); 
				}
			}

			return res;
		}

		public static JsonValue ToJsonValue<TKey, TValue>(this KeyValuePair<TKey, TValue> updated)
		{
			return JsonArray.Create(
				JsonValue.FromValue(updated.Key),
				JsonValue.FromValue(updated.Value)
			);
		}

		public static bool JsonValueEquals(JsonValue original, JsonValue updated)
		{
			// Same reference means equal, which skips the deeper walk.
			if (original == updated) return true;
			
			switch (original, updated)
			{
				case (JsonObject originalObj, JsonObject updatedObj):
				{
					return JsonObjectEquals(originalObj, updatedObj);
				}
				case (JsonArray originalArray, JsonArray updatedArray):
				{
					return JsonArrayEquals(originalArray, updatedArray);
				}
				default:
				{
					return original.Equals(updated);
				}
			}
		}

		public static bool JsonObjectEquals(JsonObject original, JsonObject updated)
		{
			if(original == updated) return true;
			// Equal counts plus every original key being found in updated means both objects have
			// the same key set.
			if (original.Count != updated.Count) return false;

			foreach(var kvp in original)
			{
				if (!updated.TryGetValue(kvp.Key, out var otherItem)) return false;
				if (!JsonValueEquals(kvp.Value, otherItem)) return false;
			}

			return true;
		}

		public static bool JsonArrayEquals(JsonArray original, JsonArray updated)
		{
			Contract.NotNull(original);
			Contract.NotNull(updated);

			if (original == updated) return true;
			if (original.Count != updated.Count) return false;

			// Arrays are compared in order, so [1,2] and [2,1] are not equal.
			for (int i = 0; i < original.Count; ++i)
			{
				var otherItem = original[i];
				var item = updated[i];

				if (!JsonValueEquals(otherItem, item)) return false;
			}

			return true;
		}
	}
}
