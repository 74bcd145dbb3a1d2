/*
 * Provides a thread-safe min-priority queue: every method after construction takes one private
 * lock and delegates to a binary heap, so the entry with the smallest priority comes out first.
 * Single enqueues are counted, and on every 128th one the heap's storage is shrunk if the heap
 * reports needing it; batch enqueues check once per batch. ToArray and enumeration drain a second
 * heap built from the current one, so they list entries in priority order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;

// ReSharper disable once CheckNamespace
namespace Renvolia.Collections
{
	/// <summary>Min Priority Queue, based on a binary heap</summary>
	[DebuggerDisplay("Count={Count}")]
	public class ConcurrentPriorityQueue<TPriority, TValue> : IProducerConsumerCollection<KeyValuePair<TPriority, TValue>> where TPriority : IComparable<TPriority>
	{

		/// <summary>
		/// Guards m_minHeap and m_counter, and is also exposed as ICollection.SyncRoot, so outside
		/// code holding it blocks every queue operation.
		/// </summary>
		private readonly object m_syncLock = new();

		/// <summary>
		/// Counts single enqueues to space out shrink checks, and is reset to zero after a batch
		/// enqueue shrinks the heap.
		/// </summary>
		private long m_counter;

		private readonly MinBinaryHeap<TPriority, TValue> m_minHeap = new();

		public ConcurrentPriorityQueue()
		{ }

		public ConcurrentPriorityQueue(IEnumerable<KeyValuePair<TPriority, TValue>> collection)
		{
			Contract.NotNull(collection, nameof(collection));
			foreach(var kvp in collection)
			{
				m_minHeap.Insert(kvp);
			}
		}

		public void Enqueue(TPriority priority, TValue value)
		{
			Enqueue(new KeyValuePair<TPriority, TValue>(priority, value));
		}

		public void Enqueue(KeyValuePair<TPriority, TValue> item)
		{
			lock (m_syncLock)
			{
				m_minHeap.Insert(item);

				// For example, the 128th and 256th single enqueues ask whether the heap needs
				// shrinking, while the enqueues in between skip the check.
				if (++m_counter % 128 == 0 && m_minHeap.NeedsShrinking)
				{
					m_minHeap.ReduceHeapSize();
				}
			}
		}

		public void Enqueue(IEnumerable<KeyValuePair<TPriority, TValue>> items)
		{
			lock (m_syncLock)
			{
				items.Each(static (item, heap) => heap.Insert(item), m_minHeap);
				if (m_minHeap.NeedsShrinking)
				{
					m_minHeap.ReduceHeapSize();
					m_counter = 0;
				}
			}
		}

		public bool TryDequeue(out KeyValuePair<TPriority, TValue> result)
		{
			// result stays default when the queue is empty, so callers must check the return
			// value.
			result = default(KeyValuePair<TPriority, TValue>);

			lock (m_syncLock)
			{
				if (m_minHeap.Count <= 0)
				{
					return false;
				}
				result = m_minHeap.Remove();
				return true;
			}
		}

		public bool TryPeek(out KeyValuePair<TPriority, TValue> result)
		{
			result = default(KeyValuePair<TPriority, TValue>);
			lock (m_syncLock)
			{
				if (m_minHeap.Count <= 0)
				{
					return false;
				}

				result = m_minHeap.Peek();
				return true;
			}
		}

		public void Clear()
		{
			lock (m_syncLock)
			{
				m_minHeap.Clear();
			}
		}

		public bool IsEmpty => this.Count == 0;

		public int Count
		{
			get
			{
				lock (m_syncLock)
				{
					return m_minHeap.Count;
				}
			}
		}

		public void CopyTo(KeyValuePair<TPriority, TValue>[] array, int index)
		{
			lock (m_syncLock)
			{
				m_minHeap.CopyTo(array, index);
			}
		}

		public KeyValuePair<TPriority, TValue>[] ToArray()
		{
			lock (m_syncLock)
			{
				var heap = new MinBinaryHeap<TPriority, TValue>(m_minHeap);
				// The array is sized from the live heap's count, which cannot change while the
				// lock is held, so the loop removes exactly that many entries.
				var values = new KeyValuePair<TPriority, TValue>[m_minHeap.Count];
				for (int i = 0; i < values.Length; ++i)
				{
					values[i] = heap.Remove();
				}
				return values;
			}
		}

		/// <summary>
		/// Always reports success, because enqueueing never rejects an item.
		/// </summary>
		bool IProducerConsumerCollection<KeyValuePair<TPriority, TValue>>.TryAdd(KeyValuePair<TPriority, TValue> item)
		{
			this.Enqueue(item);
			return true;
		}

		bool IProducerConsumerCollection<KeyValuePair<TPriority, TValue>>.TryTake(out KeyValuePair<TPriority, TValue> item)
		{
			return this.TryDequeue(out item);
		}

		public IEnumerator<KeyValuePair<TPriority, TValue>> GetEnumerator()
		{
			KeyValuePair<TPriority, TValue>[] array = this.ToArray();
			return ((IEnumerable<KeyValuePair<TPriority, TValue>>)array).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		void ICollection.CopyTo(Array array, int index)
		{
			lock (m_syncLock)
			{
				m_minHeap.CopyTo(array, index);
			}
		}

		bool ICollection.IsSynchronized => true;

		object ICollection.SyncRoot => m_syncLock;
	}

}
