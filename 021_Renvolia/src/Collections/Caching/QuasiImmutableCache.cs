namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;

	/// <summary>Cache that is read often and written rarely: readers use the current snapshot without lock, writers replace it with an updated copy</summary>
	[DebuggerDisplay("Count={Count}")]
	public sealed class QuasiImmutableCache<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		private Dictionary<TKey, TValue> m_items;
		private readonly Func<TKey, TValue>? m_factory;
		private readonly IEqualityComparer<TValue> m_valueComparer;
		private readonly object m_lock = new object();

		/// <param name="keyComparer">Comparer of the keys (default if null)</param>
		public QuasiImmutableCache(IEqualityComparer<TKey>? keyComparer)
			: this(null, keyComparer)
		{ }

		/// <param name="factory">Creates the value of a key that is not in the cache yet (see <see cref="GetOrAdd(TKey)"/>)</param>
		/// <param name="keyComparer">Comparer of the keys (default if null)</param>
		/// <param name="valueComparer">Comparer of the values, that spares a copy when a key is set to the value it already has (default if null)</param>
		public QuasiImmutableCache(Func<TKey, TValue>? factory, IEqualityComparer<TKey>? keyComparer = null, IEqualityComparer<TValue>? valueComparer = null)
		{
			m_factory = factory;
			m_items = new Dictionary<TKey, TValue>(keyComparer ?? EqualityComparer<TKey>.Default);
			m_valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
		}

		public int Count => Volatile.Read(ref m_items).Count;

		public bool ContainsKey(TKey key) => Volatile.Read(ref m_items).ContainsKey(key);

		public bool TryGetValue(TKey key, out TValue value) => Volatile.Read(ref m_items).TryGetValue(key, out value);

		/// <summary>Returns the value of a key, created by the factory given to the constructor if it is not in the cache yet</summary>
		public TValue GetOrAdd(TKey key)
		{
			if (m_factory == null) throw new InvalidOperationException("This cache has no factory for missing values");
			return GetOrAdd(key, m_factory);
		}

		/// <summary>Returns the value of a key, created by <paramref name="factory"/> if it is not in the cache yet</summary>
		/// <remarks>The factory may run more than once for the same key, when two threads miss it at the same time; the first value stored wins.</remarks>
		public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
		{
			if (Volatile.Read(ref m_items).TryGetValue(key, out var value)) return value;
			value = factory(key);
			lock (m_lock)
			{
				if (m_items.TryGetValue(key, out var existing)) return existing;
				var items = new Dictionary<TKey, TValue>(m_items, m_items.Comparer) { [key] = value };
				Volatile.Write(ref m_items, items);
			}
			return value;
		}

		/// <summary>Adds or replaces the value of a key</summary>
		public void SetItem(TKey key, TValue value)
		{
			lock (m_lock)
			{
				if (m_items.TryGetValue(key, out var existing) && m_valueComparer.Equals(existing, value)) return;
				var items = new Dictionary<TKey, TValue>(m_items, m_items.Comparer) { [key] = value };
				Volatile.Write(ref m_items, items);
			}
		}

		/// <summary>Adds or replaces the values of several keys, in one copy</summary>
		public void SetItems(IEnumerable<KeyValuePair<TKey, TValue>> items)
		{
			lock (m_lock)
			{
				var copy = new Dictionary<TKey, TValue>(m_items, m_items.Comparer);
				foreach (var kv in items) copy[kv.Key] = kv.Value;
				Volatile.Write(ref m_items, copy);
			}
		}

		/// <summary>Removes a key</summary>
		/// <returns>False if the key was not in the cache</returns>
		public bool Remove(TKey key)
		{
			lock (m_lock)
			{
				if (!m_items.ContainsKey(key)) return false;
				var items = new Dictionary<TKey, TValue>(m_items, m_items.Comparer);
				items.Remove(key);
				Volatile.Write(ref m_items, items);
				return true;
			}
		}

		/// <summary>Enumerates a snapshot of the cache</summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => Volatile.Read(ref m_items).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

}
