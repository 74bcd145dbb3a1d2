namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	/// <summary>Holds a cache of asynchronous values</summary>
	/// <typeparam name="TKey">Type of the keys in the cache</typeparam>
	/// <typeparam name="TValue">Type of the values in the cache</typeparam>
	public class AsyncCache<TKey, TValue> : ICollection<KeyValuePair<TKey, Task<TValue>>> where TKey : IEquatable<TKey>
	{

		// Note: we are using a concurrent dictionary with Lazy<Task> slots so that
		//  - only one instance of the factory delegate will be called per key
		//  - the parameter passed to GetOrAdd is guaranteed to be immutable and will not allocate on success
		//    => as usual, we have to use a "wrapper" delegate to pass the key to the underlying factory

		private readonly ConcurrentDictionary<TKey, Lazy<Task<TValue>>> m_cache;

		private readonly Func<TKey, Task<TValue>> m_valueFactory;

		/// <summary>
		/// Stored once so that GetValue does not build a new delegate from the method group on
		/// every call.
		/// </summary>
		private readonly Func<TKey, Lazy<Task<TValue>>> m_creationCallback;

		public AsyncCache(Func<TKey, Task<TValue>> valueFactory, IEqualityComparer<TKey>? comparer = null)
		{
			if (valueFactory == null) throw new ArgumentNullException(nameof(valueFactory));

			m_cache = new ConcurrentDictionary<TKey, Lazy<Task<TValue>>>(comparer);
			m_valueFactory = valueFactory;
			m_creationCallback = ComputeValue;
		}

		public Func<TKey, Task<TValue>> ValueFactory => m_valueFactory;

		private Lazy<Task<TValue>> ComputeValue(TKey key)
		{
			// Lazy's default thread-safe mode runs the factory at most once per slot. GetOrAdd may
			// build extra slots under contention, but only the stored one is ever read. A faulted
			// task stays cached until SetValue, Remove or Clear. If the factory throws instead of
			// returning a task, Lazy caches that exception and rethrows it on every read.
			return new Lazy<Task<TValue>>(() => m_valueFactory(key));
		}

		public Task<TValue> GetValue(TKey key)
		{
			var slot = m_cache.GetOrAdd(key, m_creationCallback);
			if (slot == null) throw new InvalidOperationException("Internal cache error: null slot retrieved from cache");
			return slot.Value;
		}

		public void SetValue(TKey key, TValue value)
		{
			var slot = new Lazy<Task<TValue>>(() => Task.FromResult(value));
			// Replaces any existing slot. Callers that already hold the previous task keep it.
			m_cache[key] = slot;
		}

		public void SetValue(TKey key, Task<TValue> task)
		{
			var slot = new Lazy<Task<TValue>>(() => task);
			m_cache[key] = slot;
		}

		public void Clear()
		{
			m_cache.Clear();
		}

		IEnumerator<KeyValuePair<TKey, Task<TValue>>> IEnumerable<KeyValuePair<TKey, Task<TValue>>>.GetEnumerator()
		{
			// Reading kvp.Value.Value starts the factory for a slot that has not been evaluated
			// yet, so enumerating can trigger work.
			return m_cache.Select(kvp => new KeyValuePair<TKey, Task<TValue>>(kvp.Key, kvp.Value.Value)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<TKey, Task<TValue>>>) this).GetEnumerator();
		}

		void ICollection<KeyValuePair<TKey, Task<TValue>>>.Add(KeyValuePair<TKey, Task<TValue>> item)
		{
			SetValue(item.Key, item.Value);
		}

		bool ICollection<KeyValuePair<TKey, Task<TValue>>>.Contains(KeyValuePair<TKey, Task<TValue>> item)
		{
			// Matches by key only; the task in item is ignored. Remove behaves the same way.
			return m_cache.ContainsKey(item.Key);
		}

		void ICollection<KeyValuePair<TKey, Task<TValue>>>.CopyTo(KeyValuePair<TKey, Task<TValue>>[] array, int arrayIndex)
		{
			foreach (var kvp in m_cache)
			{
				array[arrayIndex++] = new KeyValuePair<TKey, Task<TValue>>(kvp.Key, kvp.Value.Value);
			}
		}

		public int Count => m_cache.Count;

		bool ICollection<KeyValuePair<TKey, Task<TValue>>>.IsReadOnly => false;

		bool ICollection<KeyValuePair<TKey, Task<TValue>>>.Remove(KeyValuePair<TKey, Task<TValue>> item)
		{
			return m_cache.TryRemove(item.Key, out _);
		}

	}

}
