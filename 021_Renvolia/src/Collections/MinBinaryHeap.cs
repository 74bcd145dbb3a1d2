using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Collections
{
	/// <summary>Binary heap of values by priority, the smallest priority first (not thread-safe, see <see cref="ConcurrentPriorityQueue{TPriority,TValue}"/>)</summary>
	[DebuggerDisplay("Count={Count}, Capacity={m_items.Length}")]
	public sealed class MinBinaryHeap<TPriority, TValue>
		where TPriority : IComparable<TPriority>
	{
		private const int MinCapacity = 16;

		private KeyValuePair<TPriority, TValue>[] m_items;

		public MinBinaryHeap()
		{
			m_items = new KeyValuePair<TPriority, TValue>[MinCapacity];
		}

		/// <summary>Copy of another heap</summary>
		public MinBinaryHeap(MinBinaryHeap<TPriority, TValue> heap)
		{
			m_items = (KeyValuePair<TPriority, TValue>[]) heap.m_items.Clone();
			this.Count = heap.Count;
		}

		public int Count { get; private set; }

		/// <summary>True if the heap uses less than a quarter of its capacity</summary>
		public bool NeedsShrinking => m_items.Length > MinCapacity && this.Count < m_items.Length / 4;

		public void Insert(KeyValuePair<TPriority, TValue> item)
		{
			if (this.Count == m_items.Length) Array.Resize(ref m_items, m_items.Length * 2);
			int i = this.Count++;
			m_items[i] = item;
			// sift up
			while (i > 0)
			{
				int parent = (i - 1) >> 1;
				if (m_items[parent].Key.CompareTo(m_items[i].Key) <= 0) break;
				Swap(i, parent);
				i = parent;
			}
		}

		/// <summary>The item of smallest priority</summary>
		public KeyValuePair<TPriority, TValue> Peek()
		{
			if (this.Count == 0) throw new InvalidOperationException("The heap is empty");
			return m_items[0];
		}

		/// <summary>Removes and returns the item of smallest priority</summary>
		public KeyValuePair<TPriority, TValue> Remove()
		{
			var result = Peek();
			int last = --this.Count;
			m_items[0] = m_items[last];
			m_items[last] = default;
			// sift down
			int i = 0;
			while (true)
			{
				int left = 2 * i + 1;
				if (left >= this.Count) break;
				int smallest = left + 1 < this.Count && m_items[left + 1].Key.CompareTo(m_items[left].Key) < 0 ? left + 1 : left;
				if (m_items[i].Key.CompareTo(m_items[smallest].Key) <= 0) break;
				Swap(i, smallest);
				i = smallest;
			}
			return result;
		}

		public void Clear()
		{
			m_items = new KeyValuePair<TPriority, TValue>[MinCapacity];
			this.Count = 0;
		}

		/// <summary>Halves the capacity while the items fill at most a quarter of it</summary>
		public void ReduceHeapSize()
		{
			int capacity = m_items.Length;
			while (capacity > MinCapacity && this.Count <= capacity / 4) capacity /= 2;
			if (capacity != m_items.Length) Array.Resize(ref m_items, capacity);
		}

		/// <summary>Copies the items, in heap order (not sorted)</summary>
		public void CopyTo(KeyValuePair<TPriority, TValue>[] array, int index)
		{
			Array.Copy(m_items, 0, array, index, this.Count);
		}

		/// <summary>Copies the items, in heap order (not sorted)</summary>
		public void CopyTo(Array array, int index)
		{
			Array.Copy(m_items, 0, array, index, this.Count);
		}

		private void Swap(int a, int b)
		{
			var tmp = m_items[a];
			m_items[a] = m_items[b];
			m_items[b] = tmp;
		}
	}
}
