using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renvolia.Collections
{
	/// <summary>Shared instances and helpers for collections of T</summary>
	public static class CollectionHelper<T>
	{
		/// <summary>Read-only list with no item, shared by every caller</summary>
		public static readonly ReadOnlyCollection<T> EmptyReadOnlyList = new ReadOnlyCollection<T>(Array.Empty<T>());

		/// <summary>Replaces the buffer by a larger one (of at least minSize items) that starts with the same items</summary>
		public static void GrowBuffer(ref T[] buffer, int minSize)
		{
			if (buffer != null && buffer.Length >= minSize) return;
			Array.Resize(ref buffer, minSize);
		}
	}

	/// <summary>Shared selectors for sequences of key/value pairs (the same name as CollectionHelper&lt;T&gt;, for two type arguments)</summary>
	public static class CollectionHelper<TKey, TValue>
	{
		public static readonly Func<KeyValuePair<TKey, TValue>, TKey> KeySelector = kvp => kvp.Key;

		public static readonly Func<KeyValuePair<TKey, TValue>, TValue> ValueSelector = kvp => kvp.Value;
	}
}
