using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using Renvolia.Time;
using System.CodeDom;

namespace Renvolia.Data.JsonDb.Indexing
{

	[DebuggerDisplay("Index={Definition.Name}, Values={ValuesToKeys.Count}, Keys={KeysToValues.Count}, LastModified={Modified}")]
	public partial class Indexed<TElement, TKey, TValue> : IDataIndex<TElement, TKey, TValue>
		where TKey : IEquatable<TKey>
	{

		private bool m_rebuildInProgress;

		/// <summary>
		/// Guards both maps and the Created and Modified dates. Every read takes the read lock, and
		/// every swap or mutation takes the write lock.
		/// </summary>
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		/// <summary>
		/// Also serves as the disposed flag. Once cancelled, ThrowIfDisposed throws, and the
		/// rebuild stages receive its token.
		/// </summary>
		private readonly CancellationTokenSource m_abortCancellationSource = new CancellationTokenSource();

		#region Construction...

		public Indexed(IndexDefinition<TElement, TKey, TValue> index, Func<TElement, TKey> keySelector, IEqualityComparer<TKey>? keyComparer = null)
		{
			Contract.NotNull(index);
			this.Definition = index;
			this.KeySelector = keySelector;

			// Rebuild and LoadFrom create their replacement maps with these same comparers, so
			// lookups match no matter how the maps were filled.
			this.KeyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
			this.KeysToValues = new Dictionary<TKey, IList<TValue>>(this.KeyComparer);
			this.ValuesToKeys = new Dictionary<TValue, IList<TKey>>(index.ValueComparer);
		}

		/// <summary>Name of the index</summary>
		public string Name => this.Definition.Name;

		/// <summary>Definition of the index</summary>
		public IndexDefinition<TElement, TKey, TValue> Definition { get; private set; }

		/// <inheritdoc />
		IIndexDefinition<TElement, TKey> IDataIndex<TElement, TKey>.Definition => this.Definition;

		/// <summary>Map of Value -> Primary Key[]</summary>
		internal Dictionary<TValue, IList<TKey>> ValuesToKeys { get; private set; }

		/// <summary>Map of Primary Key -> Values[]</summary>
		internal Dictionary<TKey, IList<TValue>> KeysToValues { get; private set; }

		/// <summary>Last modification date</summary>
		public DateTime Modified { get; private set; }

		/// <summary>Creation date</summary>
		public DateTime Created { get; private set; }

		/// <summary>Last time the index was persisted on disk</summary>
		public DateTime LastStored { get; private set; }

		/// <inheritdoc />
		public Func<TElement, TKey> KeySelector { get; set; }

		/// <inheritdoc />
		public IEqualityComparer<TKey> KeyComparer { get; set; }

		#endregion

		#region Lookups...

		/// <summary>Checks if a value exists in the index</summary>
		public bool ContainsValue(TValue value)
		{
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// A value whose key list is empty counts as absent, the same as a missing value.
				return this.ValuesToKeys.TryGetValue(value, out var keys) && keys != null && keys.Count > 0;
			}
		}

		/// <summary>Checks if a key exists in the index</summary>
		public bool ContainsKey(TKey key)
		{
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// A key mapped to an empty value list still counts as present. Only a missing key
				// or a null entry counts as absent.
				return this.KeysToValues.TryGetValue(key, out var values) && values != null;
			}
		}

		/// <summary>Checks if an element exists in the index </summary>
		public bool ContainsElement(TElement element)
		{
			ThrowIfDisposed();
			// The key is selected before the lock is taken, so the selector never runs while the
			// lock is held.
			var key = this.KeySelector(element);
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return this.KeysToValues.TryGetValue(key, out var values) && values != null;
			}
		}

		/// <summary>Count the number of keys that map to the given value</summary>
		public int LookupCount(TValue value)
		{
			ThrowIfDisposed();
			using(ThreadMaster.GetReadLock(m_lock))
			{
				return this.ValuesToKeys.TryGetValue(value, out var keys) && keys != null ? keys.Count : 0;
			}
		}

		/// <summary>Return the list of keys for a given value.</summary>
		public bool TryLookup(TValue value, out TKey[] keys)
		{
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (this.ValuesToKeys.TryGetValue(value, out var list) && list != null && list.Count > 0)
				{
					// Returns a copy, so callers never hold the internal list after the read lock
					// is released.
					keys = list.ToArray();
					return true;
				}

				keys = null;
				return false;
			}
		}

		/// <summary>Returns the first key associated with that value</summary>
		public bool TryLookupFirst(TValue value, out TKey result)
		{
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (this.ValuesToKeys.TryGetValue(value, out var list) && list != null && list.Count > 0)
				{
					result = list[0];
					return true;
				}

				result = default;
				return false;
			}
		}

		/// <summary>Return the list of keys for a given value.</summary>
		[Pure]
		public TKey[] Lookup(TValue value)
		{
			// Returns an empty array, never null, when nothing matches. Resolve returns null
			// instead.
			return TryLookup(value, out var keys) ? keys : [ ];
		}

		/// <summary>Return the first key corresponding to the specified value, or a default value if no keys was found.</summary>
		public TKey LookupFirst(TValue value, TKey missingKey = default!)
		{
			ThrowIfDisposed();
			return TryLookupFirst(value, out var key) ? key : missingKey;
		}

		/// <summary>Return the list of keys for a given value.</summary>
		public bool TryLookup(TValue value, Func<TKey, TElement> elementSelector, out TElement[] elements)
		{
			Contract.NotNull(elementSelector);
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (this.ValuesToKeys.TryGetValue(value, out var keys) && keys != null && keys.Count > 0)
				{
					// The selector runs while the read lock is still held. It must not write to
					// this index.
					elements = keys.Count == 1 ? [ elementSelector(keys[0]) ] : keys.Select(elementSelector).ToArray();
					return true;
				}
				elements = null;
				return false;
			}
		}

		/// <summary>Return the list of keys for a given value.</summary>
		[Pure]
		public TElement[] Lookup(TValue value, Func<TKey, TElement> elementSelector)
		{
			Contract.NotNull(elementSelector);
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return this.ValuesToKeys.TryGetValue(value, out var keys) && keys != null && keys.Count > 0
					? keys.Count == 1
						? [ elementSelector(keys[0])]
						: keys.Select(elementSelector).ToArray()
					: [ ];
			}
		}

		/// <summary>Return the first key corresponding to the specified value, or a default value if no keys was found.</summary>
		public TElement LookupFirst(TValue value, Func<TKey, TElement> elementSelector, TElement defaultValue = default)
		{
			Contract.NotNull(elementSelector);
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return this.ValuesToKeys.TryGetValue(value, out var keys) && keys != null && keys.Count > 0 ? elementSelector(keys[0]) : defaultValue;
			}
		}

		/// <summary>Returns the list of values associated with a given key</summary>
		public bool TryResolve(TKey key, out TValue[] values)
		{
			ThrowIfDisposed();
			using (ThreadMaster.GetReadLock(m_lock))
			{
				if (this.KeysToValues.TryGetValue(key, out var array) && array != null)
				{
					// A known key with no values returns true and an empty array. An unknown key
					// returns false.
					values = array.Count == 0 ? [ ] : array.ToArray();
					return true;
				}
				values = null;
				return false;
			}
		}

		/// <summary>Returns the list of values associated with a given key</summary>
		[Pure]
		public TValue[] Resolve(TKey key)
		{
			// Returns null for an unknown key and an empty array for a key with no values.
			return TryResolve(key, out var values) ? values : null;
		}

		/// <summary>Returns the list of values associated with a given key, or a default value if the key does not exist</summary>
		public TValue ResolveFirstOrDefault(TKey key, TValue defaultValue = default)
		{
			// defaultValue covers both an unknown key and a key with no values.
			return TryResolve(key, out var values) && values.Length > 0 ? values[0] : defaultValue;
		}

		/// <summary>Resolve the values of an element belonging to this index</summary>
		public bool TryResolveElement(TElement element, out TValue[] values)
		{
			ThrowIfDisposed();
			var key = this.KeySelector(element);
			return TryResolve(key, out values);
		}

		/// <summary>Resolve the values of an element belonging to this index</summary>
		[Pure]
		public TValue[] ResolveElement(TElement element)
		{
			return TryResolveElement(element, out var values) ? values : null;
		}

		#endregion

		/// <summary>Rebuild the whole index from the specified source</summary>
		public async Task RebuildAsync(IEnumerable<TElement> source)
		{
			ThrowIfDisposed();

			// Cleared in the finally block, so a failed or cancelled rebuild never leaves it set.
			m_rebuildInProgress = true;
			try
			{
				var mapped = await TaskHelpers.Run(() => BuildMap(source), m_abortCancellationSource.Token).ConfigureAwait(false);

				// Reduce needs the mapped output, so it must run after Map. The two dictionaries
				// below depend only on earlier results, so they are built at the same time.
				var reduced = await TaskHelpers.Run(() => ReduceMap(mapped), m_abortCancellationSource.Token).ConfigureAwait(false);

				var tElements = TaskHelpers.Run(() => ComputeElementsMap(mapped), m_abortCancellationSource.Token);
				var tValues = TaskHelpers.Run(() => ComputeValuesMap(reduced), m_abortCancellationSource.Token);
				await Task.WhenAll(tElements, tValues).ConfigureAwait(false);

				var elements = tElements.Result;
				var values = tValues.Result;

				// The new maps are built without any lock. Readers keep seeing the old maps until
				// this single swap under the write lock.
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					// Dispose may have run during the awaits. Without this check, a disposed and
					// cleared index would be refilled.
					ThrowIfDisposed();
					this.KeysToValues = elements;
					this.ValuesToKeys = values;
					// A rebuild replaces the whole content, so Created is reset along with
					// Modified.
					this.Created = this.Modified = GlobalTime.Default.Now;
				}
			}
			finally
			{
				m_rebuildInProgress = false;
			}
		}

		/// <summary>Enumerates all the known keys in this index</summary>
		public IEnumerable<TKey> GetKeys()
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// ToList takes a snapshot under the lock. A lazy sequence would be read after the
				// lock is released.
				return this.KeysToValues.Keys.ToList();
			}
		}

		/// <summary>Enumerates all the known values in this index</summary>
		public IEnumerable<TValue> GetValues()
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return this.ValuesToKeys.Keys.ToList();
			}
		}

		/// <summary>Enumerates all the known values in this index, and the number of associated keys</summary>
		public IList<KeyValuePair<TValue, int>> GetValuesAndCount(bool discardEmpty = false)
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				// With discardEmpty, values whose key list is empty are left out.
				var grps = discardEmpty ? this.ValuesToKeys.Where(grp => grp.Value.Count > 0) : this.ValuesToKeys;
				return grps.Select(grp => new KeyValuePair<TValue, int>(grp.Key, grp.Value.Count)).ToList();
			}
		}

		#region Insert...

		// single element: add, or update

		/// <summary>Add or Update an element with this index</summary>
		/// <param name="element">Element to insert or update</param>
		/// <returns>True if the element was replaced</returns>
		public bool AddOrUpdate(TElement element)
		{
			Contract.NotNullAllowStructs(element);
			ThrowIfDisposed();

			// Key and values are computed before any lock is taken, because GetValues may run
			// arbitrary code.
			var key = this.KeySelector(element);
			var values = this.Definition.GetValues(element);

			// The upgradable lock keeps the entry from changing between reading oldValues and the
			// write below.
			using (ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				this.KeysToValues.TryGetValue(key, out var oldValues);

				using (ThreadMaster.GetWriteLock(m_lock))
				{
					UpdateElement_NeedsLocking(key, oldValues, values, batch: false);
					this.Modified = GlobalTime.Default.Now;
				}

				// True only when the key already had a non-null value list.
				return oldValues != null;
			}
		}

		/// <summary>Add or Update several elements in a single batch operation</summary>
		/// <param name="elements">Collection of elements to insert or update. The operation will be more performant if <paramref name="elements"/> has been sorted by their Key.</param>
		/// <returns>Number of elements that were added or updated</returns>
		/// <remarks>When the operation is interrupted by an exception, the index may be left in a dirty state, where some values will still be mapped to the old keys! If this occurs, the index should be either dropped or rebuilt!</remarks>
		public int AddOrUpdateBatch(IEnumerable<TElement> elements)
		{
			Contract.NotNull(elements);
			ThrowIfDisposed();

			// Projecting and materializing before the write lock keeps the selectors out of the
			// lock and enumerates the source once.
			var maps = elements.Select(element =>
			{
				var key = this.KeySelector(element);
				var values = this.Definition.GetValues(element);
				return new KeyValuePair<TKey, IList<TValue>>(key, values);
			}).ToList();

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				foreach (var map in maps)
				{
					this.KeysToValues.TryGetValue(map.Key, out var oldValues);
					// If a key appears twice in the batch, the later element wins. Each pass reads
					// the values stored by the pass before it.
					UpdateElement_NeedsLocking(map.Key, oldValues, map.Value, batch: false);
				}
				this.Modified = GlobalTime.Default.Now;
			}
			// Counts every input element, including repeated keys.
			return maps.Count;
		}

		#endregion

		#region Remove...

		public bool Remove(TElement element)
		{
			Contract.NotNullAllowStructs(element);
			ThrowIfDisposed();

			var key = this.KeySelector(element);
			return RemoveKey(key);
		}

		public bool RemoveKey(TKey key)
		{
			ThrowIfDisposed();

			using (ThreadMaster.GetUpgradableReadLock(m_lock))
			{
				// if we can't find the element or value, this is a no-op
				if (!this.KeysToValues.TryGetValue(key, out var oldValues))
					return false;

				// need write lock
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					// Passing null as the new values removes the key from KeysToValues.
					UpdateElement_NeedsLocking(key, oldValues, null, batch: false);
					this.Modified = GlobalTime.Default.Now;
				}

				return true;
			}
		}

		/// <summary>Remove all entries inside the index</summary>
		public void Clear()
		{
			ThrowIfDisposed();

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				this.KeysToValues.Clear();
				this.ValuesToKeys.Clear();

				this.Modified = GlobalTime.Default.Now;
			}
		}

		#endregion

		protected virtual IList<KeyValuePair<TKey, IEnumerable<TValue>>> BuildMap(IEnumerable<TElement> source)
		{
			return this.Definition.Map(source, this.KeySelector, this.KeyComparer).ToList();
		}

		protected virtual IList<IGrouping<TValue, TKey>> ReduceMap(IList<KeyValuePair<TKey, IEnumerable<TValue>>> map)
		{
			return this.Definition.Reduce(this.Definition.Flatten(map)).ToList();
		}

		protected virtual Dictionary<TKey, IList<TValue>> ComputeElementsMap(IList<KeyValuePair<TKey, IEnumerable<TValue>>> mapped)
		{
			return mapped.ToDictionary(
				kvp => kvp.Key,
				kvp => kvp.Value != null ? (IList<TValue>) kvp.Value.ToList() : null!,
				this.KeyComparer
			);
		}

		protected virtual Dictionary<TValue, IList<TKey>> ComputeValuesMap(IList<IGrouping<TValue, TKey>> reduced)
		{
			return reduced.ToDictionary(
				grouping => grouping.Key,
				grouping => grouping.ToList() as IList<TKey>,
				this.Definition.ValueComparer
			);
		}

		/// <summary>
		/// Appends the key without checking whether it is already there.
		/// </summary>
		private void InsertKey(TValue value, TKey key, bool batch)
		{
			// => we have to update the value => key mappings
			if (ValuesToKeys.TryGetValue(value, out var keys))
			{ // easy
				keys.Add(key);
			}
			else
			{ //new
				keys = new List<TKey>();
				keys.Add(key);
				ValuesToKeys[value] = keys;
			}
		}

		/// <summary>
		/// The caller must hold the write lock. Old mappings are removed before new ones are added.
		/// Example: old [a, b], new [b, c]. The key leaves a and b (a is dropped once its list is
		/// empty), then joins b and c, and KeysToValues[key] becomes [b, c].
		/// </summary>
		private void UpdateElement_NeedsLocking(TKey key, IList<TValue>? oldValues, IList<TValue>? newValues, bool batch)
		{
			ThrowIfDisposed();

			// remove all maps from Value -> Key, for this key
			if (oldValues != null && oldValues.Count > 0)
			{ // there was previous values for this key
				foreach (var oldValue in oldValues)
				{
					if (ValuesToKeys.TryGetValue(oldValue, out var keys))
					{ // found old keys for this value
						keys.Remove(key);
						// With batch set, empty key lists are kept. Every call here passes false,
						// so they are removed.
						if (!batch && keys.Count == 0)
						{ // cleanup value since it has no more keys
							ValuesToKeys.Remove(oldValue);
						}
					}
				}
			}

			// new values
			if (newValues != null && newValues.Count > 0)
			{
				if (newValues.Count == 1)
				{ // avoid the double loop
					InsertKey(newValues[0], key, batch);
				}
				else
				{
					foreach (var newValue in newValues)
					{
						InsertKey(newValue, key, batch);
					}
				}
			}

			// update key mapping
			if (newValues != null)
			{
				// The caller's list is stored as is, not copied. An empty list keeps the key
				// present. Only null removes it.
				KeysToValues[key] = newValues;
			}
			else if (oldValues != null)
			{
				KeysToValues.Remove(key);
			}
		}

		protected void ThrowIfDisposed()
		{
			// Disposal is signalled by cancelling the abort source.
			if (m_abortCancellationSource.IsCancellationRequested)
			{
				throw new ObjectDisposedException(null, "Index has already been disposed");
			}
		}

		#region IDisposable Pattern

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Cancelling first makes an in-flight rebuild throw at its recheck instead of
				// installing its maps after this clear.
				CancellationTokenSourceExtensions.SafeCancel(m_abortCancellationSource);
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					KeysToValues.Clear();
					ValuesToKeys.Clear();
					// MinValue marks the dates as unset.
					Created = Modified = DateTime.MinValue;
				}
			}
		}

		#endregion

	}
}
