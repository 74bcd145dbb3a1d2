namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Cache that keeps the most recently used entries whose total cost (ex: their size in bytes) stays within a capacity</summary>
	[DebuggerDisplay("Count={Count}, Cost={TotalCost}, MaxCapacity={MaxCapacity}")]
	public sealed class CostAwareLRUCache<TKey, TValue> : ICache<TKey, TValue>
	{
		private sealed class Entry
		{
			public TKey Key = default!;
			public TValue Value = default!;
			public long Cost;
		}

		private readonly Dictionary<TKey, LinkedListNode<Entry>> m_items;
		/// <summary>Most recently used first</summary>
		private readonly LinkedList<Entry> m_order = new LinkedList<Entry>();
		private readonly Func<TValue, long> m_calculateCost;
		private readonly bool m_clampToMax;

		/// <param name="calculateCost">Cost of a value</param>
		/// <param name="maxCapacity">Maximum total cost of the entries</param>
		/// <param name="clampToMax">If true, a value that costs more than <paramref name="maxCapacity"/> is not cached (instead of emptying the cache)</param>
		/// <param name="comparer">Comparer of the keys</param>
		public CostAwareLRUCache(Func<TValue, long> calculateCost, long maxCapacity, bool clampToMax = false, IEqualityComparer<TKey>? comparer = null)
		{
			Contract.NotNull(calculateCost);
			if (maxCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(maxCapacity), maxCapacity, "Capacity must be greater than zero");
			m_calculateCost = calculateCost;
			this.MaxCapacity = maxCapacity;
			m_clampToMax = clampToMax;
			m_items = new Dictionary<TKey, LinkedListNode<Entry>>(comparer ?? EqualityComparer<TKey>.Default);
		}

		/// <param name="maxCapacity">Maximum total cost of the entries</param>
		/// <param name="calculateCost">Cost of a value</param>
		public CostAwareLRUCache(long maxCapacity, Func<TValue, long> calculateCost)
			: this(calculateCost, maxCapacity)
		{ }

		public long MaxCapacity { get; }

		/// <summary>Total cost of the entries</summary>
		public long TotalCost { get; private set; }

		public int Count
		{
			get { lock (m_items) return m_items.Count; }
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			lock (m_items)
			{
				if (m_items.TryGetValue(key, out var node))
				{
					m_order.Remove(node);
					m_order.AddFirst(node);
					value = node.Value.Value;
					return true;
				}
			}
			value = default!;
			return false;
		}

		public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
		{
			if (TryGetValue(key, out var value)) return value;
			value = factory(key);
			Set(key, value);
			return value;
		}

		/// <summary>Gets or sets the value of a key (a missing key gives a <see cref="KeyNotFoundException"/>)</summary>
		public TValue this[TKey key]
		{
			get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();
			set => Set(key, value);
		}

		private void Set(TKey key, TValue value)
		{
			long cost = m_calculateCost(value);
			lock (m_items)
			{
				if (m_items.TryGetValue(key, out var old))
				{
					m_order.Remove(old);
					m_items.Remove(key);
					this.TotalCost -= old.Value.Cost;
				}
				if (cost > this.MaxCapacity && m_clampToMax) return;

				var node = m_order.AddFirst(new Entry { Key = key, Value = value, Cost = cost });
				m_items[key] = node;
				this.TotalCost += cost;

				// forget the least recently used entries, but never the one just added
				while (this.TotalCost > this.MaxCapacity && m_order.Last != node)
				{
					var last = m_order.Last!;
					m_order.RemoveLast();
					m_items.Remove(last.Value.Key);
					this.TotalCost -= last.Value.Cost;
				}
			}
		}
	}
}
