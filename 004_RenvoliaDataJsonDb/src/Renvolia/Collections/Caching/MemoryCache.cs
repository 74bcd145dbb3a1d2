/*
 * A least-recently-used cache. A dictionary maps each key to its node in a linked list ordered
 * from most to least recently used, and a lock on the dictionary guards both. Reads move the hit
 * node to the front, and adds evict the tail once the count reaches capacity.
 */
namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>In-memory cache that holds at most <c>capacity</c> entries, and forgets the least recently used one to make room</summary>
	public sealed class MemoryCache<TKey, TValue> : ICache<TKey, TValue>
	{
		private readonly int m_capacity;
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> m_items;
		private readonly LinkedList<KeyValuePair<TKey, TValue>> m_lru = new LinkedList<KeyValuePair<TKey, TValue>>();

		public MemoryCache(int capacity, IEqualityComparer<TKey>? comparer = null)
		{
			Contract.Positive(capacity);
			m_capacity = capacity;
			m_items = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(comparer ?? EqualityComparer<TKey>.Default);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			lock (m_items)
			{
				if (m_items.TryGetValue(key, out var node))
				{
					// Moving a hit to the front keeps the list's tail as the least recently used
					// entry, which GetOrAdd evicts.
					m_lru.Remove(node);
					m_lru.AddFirst(node);
					value = node.Value.Value;
					return true;
				}
			}
			value = default;
			return false;
		}

		public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
		{
			if (TryGetValue(key, out var value)) return value;
			// The factory runs outside the lock, so two callers may build values for the same key;
			// the re-check below keeps the first value stored and returns it.
			value = factory(key);
			lock (m_items)
			{
				if (m_items.TryGetValue(key, out var node)) return node.Value.Value;
				// With capacity 2 holding A then B (B at the front), adding C removes A from the
				// tail before C goes in at the front.
				if (m_items.Count >= m_capacity)
				{
					m_items.Remove(m_lru.Last.Value.Key);
					m_lru.RemoveLast();
				}
				m_items.Add(key, m_lru.AddFirst(new KeyValuePair<TKey, TValue>(key, value)));
			}
			return value;
		}
	}
}
