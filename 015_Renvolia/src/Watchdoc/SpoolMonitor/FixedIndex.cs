/*
 * Keeps a thread-safe reverse index from each value to the set of ids registered under it, exposed
 * as an ILookup from value to ids. Every write path finds or creates a row for the value and adds
 * the id; the ReIndex variants first clear the whole dictionary and rebuild it in one pass. Reads
 * share a ReaderWriterLockSlim with writes, and each read returns an array, a fresh set, a count
 * or a copied snapshot, so callers never hold a live row. Rows emptied by Remove stay in the
 * dictionary; readers treat an empty row the same as a missing one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.SpoolMonitor
{

	/// <summary>
	/// One Grouping row per distinct value, keyed with ValueComparer; the ids inside a row are
	/// deduplicated with KeyComparer.
	/// </summary>
	public sealed class FixedIndex<TKey, TValue> : ILookup<TValue, TKey>
	{
		private System.Threading.ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim();

		private Dictionary<TValue, Grouping> Index { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

		public IEqualityComparer<TKey> KeyComparer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

		public IEqualityComparer<TValue> ValueComparer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

		/// <summary>
		/// Counts distinct values, including rows left empty by Remove, so it can be larger than
		/// the number of values that Contains reports as present.
		/// </summary>
		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Index.Count; }
		}

		/// <summary>
		/// A null comparer falls back to the type's default equality, so both properties are never
		/// null after construction.
		/// </summary>
		public FixedIndex(IEqualityComparer<TKey> keyComparer, IEqualityComparer<TValue> valueComparer)
		{
			keyComparer ??= EqualityComparer<TKey>.Default;
			valueComparer ??= EqualityComparer<TValue>.Default;
			this.Index = new Dictionary<TValue, Grouping>(valueComparer);
			this.KeyComparer = keyComparer;
			this.ValueComparer = valueComparer;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Grouping CreateRow(TValue key)
		{
			return new Grouping(key, this.KeyComparer);
		}

		/// <summary>
		/// Goes through BulkAdd, which calls ToList on this projection before entering the lock
		/// scope, so the selectors run outside the lock.
		/// </summary>
		public void AddRange<TElement>(IEnumerable<TElement> items, Func<TElement, TKey> idSelector, Func<TElement, TValue> valueSelector)
		{
			BulkAdd(items.Select(item => new KeyValuePair<TKey,TValue>(idSelector(item), valueSelector(item))), clearExisting: false);
		}

		/// <summary>
		/// Rebuilds the index from scratch: null items and null values are skipped, and a repeated
		/// id for the same value is stored once.
		/// </summary>
		public void ReIndex<TElement>(IEnumerable<TElement> items, Func<TElement, TKey> idSelector, Func<TElement, TValue> valueSelector)
		{
			Contract.NotNull(items);
			Contract.NotNull(idSelector);
			Contract.NotNull(valueSelector);
			using (Lock.GetWriteLock())
			{
				this.Index.Clear();
				foreach (var item in items)
				{
					if (item == null) continue;
					var id = idSelector(item);
					var value = valueSelector(item);
					if (value != null)
					{
						if (!this.Index.TryGetValue(value, out var registrations))
						{
							registrations = CreateRow(value);
							this.Index[value] = registrations;
						}
						registrations.Add(id);
					}
				}
			}
		}

		/// <summary>
		/// Clears once and then merges all sequences, so a value seen in two sequences ends up with
		/// the ids from both in one row.
		/// </summary>
		public void ReIndexMultiple<TElement>(IEnumerable<IEnumerable<TElement>> sequences, Func<TElement, TKey> idSelector, Func<TElement, TValue> valueSelector)
		{
			Contract.NotNull(sequences);
			Contract.NotNull(idSelector);
			Contract.NotNull(valueSelector);

			using (Lock.GetWriteLock())
			{
				this.Index.Clear();

				foreach (var sequence in sequences)
				{
					if (sequence == null) continue;

					foreach (var item in sequence)
					{
						if (item == null) continue;
						var id = idSelector(item);
						var value = valueSelector(item);

						if (value != null)
						{
							if (!this.Index.TryGetValue(value, out var registrations))
							{
								registrations = CreateRow(value);
								this.Index[value] = registrations;
							}

							registrations.Add(id);
						}
					}
				}
			}
		}

		/// <summary>
		/// Items whose value fails the predicate are dropped before BulkAdd clears and refills the
		/// index, and the predicate may still be called with a null value.
		/// </summary>
		public void ReIndex<TElement>(IEnumerable<TElement> items, Func<TElement, TKey> idSelector, Func<TElement, TValue> valueSelector, Func<TValue, bool> predicate)
		{
			BulkAdd(items
				.Select(item => new KeyValuePair<TKey, TValue>(idSelector(item), valueSelector(item)))
				.Where(kv => predicate(kv.Value)),
			clearExisting: true);
		}

		/// <summary>
		/// Each item may register its id under several values; a null values sequence adds nothing
		/// and null entries inside it are skipped.
		/// </summary>
		public void ReIndex<TElement>(IEnumerable<TElement> items, Func<TElement, TKey> idSelector, Func<TElement, IEnumerable<TValue>> valuesSelector)
		{
			using (Lock.GetWriteLock())
			{
				this.Index.Clear();
				foreach (var item in items)
				{
					var id = idSelector(item);
					var values = valuesSelector(item);

					if (values != null)
					{
						foreach (var value in values)
						{
							if (value == null) continue;
							if (!this.Index.TryGetValue(value, out var registrations))
							{
								registrations = CreateRow(value);
								this.Index[value] = registrations;
							}
							registrations.Add(id);
						}
					}
				}
			}
		}

		/// <summary>
		/// Combines the multi-sequence and multi-value rebuilds, skipping null sequences, null
		/// items, null value sequences and null values.
		/// </summary>
		public void ReIndexMultiple<TElement>(IEnumerable<IEnumerable<TElement>> sequences, Func<TElement, TKey> idSelector, Func<TElement, IEnumerable<TValue>> valuesSelector)
		{
			Contract.NotNull(sequences);
			Contract.NotNull(idSelector);
			Contract.NotNull(valuesSelector);

			using (Lock.GetWriteLock())
			{
				this.Index.Clear();

				foreach (var sequence in sequences)
				{
					if (sequence == null) continue;

					foreach (var item in sequence)
					{
						if (item == null) continue;
						var id = idSelector(item);
						var values = valuesSelector(item);
						if (values == null) continue;

						foreach (var value in values)
						{
							if (value == null) continue;

							if (!this.Index.TryGetValue(value, out var registrations))
							{
								registrations = CreateRow(value);
								this.Index[value] = registrations;
							}
							registrations.Add(id);
						}
					}
				}
			}
		}

		public void BulkAdd(IEnumerable<KeyValuePair<TKey, TValue>> items, bool clearExisting)
		{
			// An ICollection is used as it is, while any other sequence is materialized here,
			// before the lock scope, so lazy projections are evaluated outside it.
			var list = items as ICollection<KeyValuePair<TKey, TValue>> ?? items.ToList();
			using (Lock.GetWriteLock())
			{
				// With clearExisting false the pairs are merged into the existing rows instead of
				// replacing them.
				if (clearExisting) this.Index.Clear();
				foreach (var item in list)
				{
					if (item.Value == null) continue;
					if (!this.Index.TryGetValue(item.Value, out var registrations))
					{
						registrations = CreateRow(item.Value);
						this.Index[item.Value] = registrations;
					}
					registrations.Add(item.Key);
				}
			}
		}

		public void BulkAdd(IEnumerable<(TKey Id, TValue Value)> items, bool clearExisting)
		{
			var list = items as ICollection<(TKey Id, TValue Value)> ?? items.ToList();
			using (Lock.GetWriteLock())
			{
				if (clearExisting) this.Index.Clear();
				foreach (var (id, value) in list)
				{
					if (value == null) continue;
					if (!this.Index.TryGetValue(value, out var registrations))
					{
						registrations = CreateRow(value);
						this.Index[value] = registrations;
					}
					registrations.Add(id);
				}
			}
		}

		/// <summary>
		/// Returns false when the id was already in the row for this value, as HashSet.Add does;
		/// the row is created even then.
		/// </summary>
		public bool Add(TKey id, TValue value)
		{
			Contract.NotNullAllowStructs(value);

			using (Lock.GetWriteLock())
			{
				if (!this.Index.TryGetValue(value, out var registrations))
				{
					registrations = CreateRow(value);
					this.Index[value] = registrations;
				}
				return registrations.Add(id);
			}
		}

		/// <summary>
		/// Returns false if the value has no row or the id was not in it; an emptied row is kept
		/// rather than removed.
		/// </summary>
		public bool Remove(TKey id, TValue value)
		{
			Contract.NotNullAllowStructs(value);

			using (Lock.GetWriteLock())
			{
				return this.Index.TryGetValue(value, out var registrations)
				       && registrations.Remove(id);
			}
		}

		public void Clear()
		{
			using (Lock.GetWriteLock())
			{
				this.Index.Clear();
			}
		}

		/// <summary>
		/// Drops the whole row for one value together with all of its ids.
		/// </summary>
		public void Clear(TValue value)
		{
			Contract.NotNullAllowStructs(value);
			using (Lock.GetWriteLock())
			{
				this.Index.Remove(value);
			}
		}

		/// <summary>
		/// An empty row left behind by Remove reports false here.
		/// </summary>
		public bool Contains(TValue value)
		{
			Contract.NotNullAllowStructs(value);
			using (Lock.GetReadLock())
			{
				return this.Index.TryGetValue(value, out var registrations)
				       && registrations.Count > 0;
			}
		}

		public bool Contains(TKey id, TValue value)
		{
			Contract.NotNullAllowStructs(value);
			using (Lock.GetReadLock())
			{
				return this.Index.TryGetValue(value, out var registrations)
				       && registrations.Contains(id);
			}
		}

		/// <summary>
		/// Copies the ids into a new array inside the read-lock scope, so later writes do not
		/// change the result; a missing or empty row gives the shared empty array.
		/// </summary>
		public TKey[] Lookup(TValue value)
		{
			Contract.NotNullAllowStructs(value);
			using (Lock.GetReadLock())
			{
				if (!this.Index.TryGetValue(value, out var registrations) || registrations.Count == 0)
					return Array.Empty<TKey>();

				var results = new TKey[registrations.Count];
				registrations.CopyTo(results, 0, results.Length);
				return results;
			}
		}

		/// <summary>
		/// Returns 0 both for a missing value and for an emptied row.
		/// </summary>
		public int LookupCount(TValue value)
		{
			Contract.NotNullAllowStructs(value);
			using (Lock.GetReadLock())
			{
				if (!this.Index.TryGetValue(value, out var registrations))
					return 0;

				return registrations.Count;
			}
		}

		/// <summary>
		/// Ids that appear under several of the values are returned once, compared with
		/// KeyComparer.
		/// </summary>
		public HashSet<TKey> LookupUnion(IEnumerable<TValue> values)
		{
			var results = new HashSet<TKey>(this.KeyComparer);
			using (Lock.GetReadLock())
			{
				foreach (var value in values)
				{
					if (this.Index.TryGetValue(value, out var registrations)
					&& registrations.Count > 0)
					{
						foreach (var id in registrations)
						{
							results.Add(id);
						}
					}
				}
				return results;
			}
		}

		/// <summary>
		/// Stops at the first id for which the handler returns false; the count is the number of
		/// ids accepted before that. For a row of three ids where the second one enumerated is
		/// rejected, the result is 1.
		/// </summary>
		public int Scan(TValue value, Func<TKey, bool> handler)
		{
			Contract.NotNullAllowStructs(value);
			int count = 0;
			using (Lock.GetReadLock())
			{
				if (this.Index.TryGetValue(value, out var registrations))
				{
					foreach (var id in registrations)
					{
						if (!handler(id)) break;
						++count;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Visits every id in the row, so the result equals the row's size; handlers run inside the
		/// read-lock scope.
		/// </summary>
		public int ForEach(TValue value, Action<TKey> handler)
		{
			Contract.NotNullAllowStructs(value);
			int count = 0;
			using (Lock.GetReadLock())
			{
				if (this.Index.TryGetValue(value, out var registrations))
				{
					foreach (var id in registrations)
					{
						handler(id);
						++count;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Yields each row as IGrouping, one at a time while the caller enumerates.
		/// </summary>
		private static IEnumerable<IGrouping<TValue, TKey>> Wrap(Dictionary<TValue, Grouping> data)
		{
			foreach (var kv in data)
			{
				yield return kv.Value;
			}
		}

		/// <summary>
		/// Deep-copies every row while holding the read lock, so enumeration runs on the snapshot
		/// without the lock and does not see later writes; empty rows are included.
		/// </summary>
		public IEnumerator<IGrouping<TValue, TKey>> GetEnumerator()
		{
			Dictionary<TValue, Grouping> snapshot;
			using (Lock.GetReadLock())
			{
				snapshot = this.Index.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
			}
			return Wrap(snapshot).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Routes through Lookup, so an unknown value gives an empty sequence rather than an
		/// exception.
		/// </summary>
		IEnumerable<TKey> ILookup<TValue, TKey>.this[TValue key] => Lookup(key);

		/// <summary>
		/// A row is the id set itself, extended with the value it belongs to as its Key.
		/// </summary>
		[DebuggerDisplay("Key={Key}, Count={Count}")]
		private sealed class Grouping : HashSet<TKey>, IGrouping<TValue, TKey>
		{
			public Grouping(TValue key, IEqualityComparer<TKey> comparer)
				: base(comparer)
			{
				this.Key = key;
			}

			public TValue Key { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; }

		    /// <summary>Retourne une copie (snapshot) de ce groupe</summary>
		    public Grouping Copy()
			{
				// Reuses this row's Comparer, so ids in the copy are matched exactly as in the row
				// it was copied from.
				var copy = new Grouping(this.Key, this.Comparer);
				foreach(var id in this)
				{
					copy.Add(id);
				}
				return copy;
			}
		}
	}

}
