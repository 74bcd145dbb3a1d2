using System;
using System.Diagnostics;

namespace Renvolia.Collections
{
	/// <summary>Keeps the last items pushed, up to a capacity: a new item replaces the oldest one</summary>
	[DebuggerDisplay("Count={Count}, Capacity={Capacity}")]
	public sealed class RingBuffer<T>
	{
		private readonly T[] m_items;
		private int m_start;

		public RingBuffer(int capacity)
		{
			if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be greater than zero");
			m_items = new T[capacity];
		}

		public int Capacity => m_items.Length;

		public int Count { get; private set; }

		/// <summary>Adds an item, forgetting the oldest one if the buffer is full</summary>
		public void Push(T item)
		{
			lock (m_items)
			{
				if (this.Count < m_items.Length)
				{
					m_items[(m_start + this.Count) % m_items.Length] = item;
					this.Count++;
				}
				else
				{
					m_items[m_start] = item;
					m_start = (m_start + 1) % m_items.Length;
				}
			}
		}

		public void Clear()
		{
			lock (m_items)
			{
				Array.Clear(m_items, 0, m_items.Length);
				m_start = 0;
				this.Count = 0;
			}
		}

		/// <summary>Copy of the items, oldest first</summary>
		public T[] ToArray()
		{
			lock (m_items)
			{
				var result = new T[this.Count];
				for (int i = 0; i < result.Length; i++) result[i] = m_items[(m_start + i) % m_items.Length];
				return result;
			}
		}
	}
}
