using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renvolia.Collections
{
	/// <summary>Conversions of collections</summary>
	public static class CollectionExtensions
	{

		/// <summary>Array of the results of the selector, one per item (sized once when the count is known)</summary>
		public static TResult[] ToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
		{
			if (items is ICollection<T> collection)
			{
				var result = new TResult[collection.Count];
				int i = 0;
				foreach (var item in collection) result[i++] = selector(item);
				return result;
			}
			return ToList(items, selector).ToArray();
		}

		/// <summary>List of the results of the selector, one per item</summary>
		public static List<TResult> ToList<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
		{
			var result = items is ICollection<T> collection ? new List<TResult>(collection.Count) : new List<TResult>();
			foreach (var item in items) result.Add(selector(item));
			return result;
		}

		/// <summary>Read-only copy of the items</summary>
		public static ReadOnlyCollection<T> ToReadOnlyList<T>(this IEnumerable<T> items)
		{
			return new ReadOnlyCollection<T>(new List<T>(items));
		}

		/// <summary>Number of items, if the sequence knows it without being enumerated</summary>
		public static int? TryGuessCount<T>(this IEnumerable<T> items)
		{
			switch (items)
			{
				case ICollection<T> collection: return collection.Count;
				case IReadOnlyCollection<T> readOnly: return readOnly.Count;
				case System.Collections.ICollection legacy: return legacy.Count;
				default: return null;
			}
		}

		/// <summary>Read-only view of the dictionary (changes to the dictionary show through)</summary>
		public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
		{
			return new ReadOnlyDictionary<TKey, TValue>(dictionary);
		}

		/// <summary>Calls an action on each item, with a state (so that the action needs no closure)</summary>
		public static void Each<T, TState>(this IEnumerable<T> items, Action<T, TState> action, TState state)
		{
			foreach (var item in items) action(item, state);
		}

		/// <summary>Value of <paramref name="key"/>, or <paramref name="defaultValue"/> if the dictionary does not have it</summary>
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
		{
			return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
		}

		/// <summary>Dictionary of the pairs, with keys compared by <paramref name="comparer"/> (the default one if null)</summary>
		public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items, IEqualityComparer<TKey> comparer = null)
		{
			var dictionary = new Dictionary<TKey, TValue>(comparer);
			foreach (var item in items) dictionary.Add(item.Key, item.Value);
			return dictionary;
		}

		/// <summary>Items that are not null</summary>
		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items)
			where T : class
		{
			foreach (var item in items)
			{
				if (item != null) yield return item;
			}
		}

		/// <summary>First item whose key, given by the selector, equals <paramref name="value"/>, or the default if none does</summary>
		public static T FirstEqualOrDefault<T, TKey>(this IEnumerable<T> items, Func<T, TKey> selector, TKey value)
		{
			var comparer = EqualityComparer<TKey>.Default;
			foreach (var item in items)
			{
				if (comparer.Equals(selector(item), value)) return item;
			}
			return default;
		}

	}
}
