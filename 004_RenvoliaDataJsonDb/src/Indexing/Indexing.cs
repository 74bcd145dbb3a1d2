namespace Renvolia.Data.JsonDb.Indexing
{
	using System;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	/// <summary>Collection of foreign-key indexes, indexing a set of elements from that collection.</summary>
	[PublicAPI]
	public class IndexCollection<TElement, TKey> : IDisposable
		where TElement : class
		where TKey : IEquatable<TKey>
	{
		/// <summary>Delegate that returns this element's unique key</summary>
		public Func<TElement, TKey> KeySelector { get; set; }

		/// <summary>Comparer for the unique key</summary>
		public IEqualityComparer<TKey> KeyComparer { get; set; }

		/// <summary>Delegate that retrieves a packed element from its unique key, if it exists</summary>
		public Func<TKey, TElement> ElementSelector { get; set; }

		/// <summary>
		/// Index names are case-sensitive. Every Register overload uses Add, so a duplicate name
		/// throws ArgumentException.
		/// </summary>
		private readonly Dictionary<string, IDataIndex<TElement, TKey>> m_indexes = new Dictionary<string, IDataIndex<TElement, TKey>>(StringComparer.Ordinal);

		/// <summary>Create a new collection of indexes</summary>
		/// <param name="keySelector">Function that returns the key identifying an element in the collection</param>
		/// <param name="elementSelector">Function that returns an element from its key</param>
		/// <param name="keyComparer">Comparer used to compare element keys</param>
		public IndexCollection(Func<TElement, TKey> keySelector, Func<TKey, TElement> elementSelector, IEqualityComparer<TKey> keyComparer = null)
		{
			this.KeySelector = keySelector;
			// A null comparer is stored as null and handed on to each index store.
			this.KeyComparer = keyComparer;
			this.ElementSelector = elementSelector;
		}

		/// <summary>Register a new index, creating the store or connecting to an existing one, with the same identity as the previous time the application ran</summary>
		public IDataIndex<TElement, TKey> Register(IIndexDefinition<TElement, TKey> index)
		{
			Contract.NotNull(index, nameof(index));
			var store = IndexHelper.CreateStoreFromDefinition(index, this.KeySelector, this.KeyComparer);
			m_indexes.Add(index.Name, store);
			return store;
		}

		/// <summary>Register a new index, creating the store or connecting to an existing one, with the same identity as the previous time the application ran</summary>
		public Indexed<TElement, TKey, TValue> Register<TValue>(IndexDefinition<TElement, TKey, TValue> index)
		{
			Contract.NotNull(index, nameof(index));
			var store = new Indexed<TElement, TKey, TValue>(index, this.KeySelector, this.KeyComparer);
			m_indexes.Add(index.Name, store);
			return store;
		}

		/// <summary>Register a set of new indexes, creating the store or connecting to an existing one, with the same identity as the previous time the application ran</summary>
		public void Register(params IIndexDefinition<TElement, TKey>[] indexes)
		{
			Register(indexes.AsEnumerable());
		}

		/// <summary>Register a set of new indexes, creating the store or connecting to an existing one, with the same identity as the previous time the application ran</summary>
		public void Register(IEnumerable<IIndexDefinition<TElement, TKey>> indexes)
		{
			Contract.NotNull(indexes, nameof(indexes));

			foreach (var index in indexes)
			{
				var store = IndexHelper.CreateStoreFromDefinition(index, this.KeySelector, this.KeyComparer);
				// If a later definition has a duplicate name, the indexes added before it in this
				// batch stay registered.
				m_indexes.Add(index.Name, store);
			}
		}

		/// <summary>Create a new Foreign-Key Index, indexed by <typeparamref name="TValue"/>, and map to this collection of elements</summary>
		public Indexed<TElement, TKey, TValue> Register<TValue>(string name, [NotNull] Func<TElement, TValue> valueSelector, IEqualityComparer<TValue> valueComparer = null)
		{
			var index = IndexHelper.CreateIndex(name, this.KeySelector, this.KeyComparer, valueSelector, valueComparer);
			m_indexes.Add(name, index);
			return index;
		}

		/// <summary>Add or Update an element that was insert/updated from the collection</summary>
		/// <param name="element">Element that was inserted or updated</param>
		public void AddOrUpdate(TElement element)
		{
			// Indexes are updated one after another. If one throws, the indexes after it are left
			// without this change.
			foreach (var index in m_indexes.Values)
			{
				index.AddOrUpdate(element);
			}
		}

		/// <summary>Remove an element that was removed from the collection</summary>
		/// <param name="element">Element that was deleted</param>
		public void Remove(TElement element)
		{
			foreach (var index in m_indexes.Values)
			{
				index.Remove(element);
			}
		}

		/// <summary>Rebuild all the indexes by dumping their entire content and rescanning all the elements from this collection.</summary>
		public Task RebuildAsync(Func<IEnumerable<TElement>> source)
		{
			// The source delegate is invoked once per index, so each rebuild gets its own
			// enumeration. With no registered indexes the returned task is already complete.
			return Task.WhenAll(m_indexes.Values.ToArray((index) => index.RebuildAsync(source())));
		}

		[NotNull]
		internal Indexed<TElement, TKey, TValue> RetrieveIndex<TValue>(string indexName, bool mustExist)
		{
			if (!m_indexes.TryGetValue(indexName, out var ds))
			{
				if (mustExist) throw new ArgumentException("The specified Index was not found", nameof(indexName));
				return null;
			}
			// TValue must match the value type the index was registered with; a name that exists
			// under another value type throws here rather than returning null.
			if (!(ds is Indexed<TElement, TKey, TValue> di)) throw new InvalidOperationException("Invalid index type in collection");
			return di;
		}

		/// <summary>Return the values of all the elements that match the specified value in the index</summary>
		/// <typeparam name="TValue">Type of the value to match</typeparam>
		/// <param name="indexName">Name of the index that should match the value</param>
		/// <param name="value">Value to match</param>
		/// <returns>Array containing all the elements from this collection with a corresponding index entry, or an empty array if there are no match</returns>
		public TElement[] Lookup<TValue>(string indexName, TValue value)
		{
			// Passing mustExist as true makes an unknown index name throw ArgumentException
			// instead of returning null.
			var index = RetrieveIndex<TValue>(indexName, mustExist: true);
			return index.Lookup(value, this.ElementSelector);
		}

		/// <summary>Return the value of the first element that match the specified value in the index, or the default value</summary>
		/// <typeparam name="TValue">Type of the value to match</typeparam>
		/// <param name="indexName">Name of the index that should match the value</param>
		/// <param name="value">Value to match</param>
		/// <param name="defaultValue">Default value if no match is found</param>
		/// <returns>Element from this collection with a corresponding index entry, otherwise the default value if there are no match</returns>
		public TElement LookupFirst<TValue>(string indexName, TValue value, TElement defaultValue = default(TElement))
		{
			var index = RetrieveIndex<TValue>(indexName, mustExist: true);
			return index.LookupFirst(value, this.ElementSelector, defaultValue);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (var index in m_indexes.Values)
				{
					index.Dispose();
				}
				// Clearing the indexes after disposing them makes a second Dispose call a no-op.
				m_indexes.Clear();
			}
		}

	}

	/// <summary>
	/// Defines a Foreign-Key index on a persistent collection of elements of type <typeparamref name="TElement"/>,
	/// indexed over values of type <typeparamref name="TValue"/>, covering the access pattern of doing lookups 
	/// by the index key to find the matching element keys.
	/// </summary>
	[PublicAPI]
	[DebuggerDisplay("Name={Name}")]
	public abstract class IndexDefinition<TElement, TKey, TValue> : IIndexDefinition<TElement, TKey>, IIndexDefinition
		where TKey : IEquatable<TKey>
	{

		public string Name { get; private set; }

		public Func<TElement, IEnumerable<TValue>> Indexer { get; protected set; }

		public IEqualityComparer<TValue> ValueComparer { get; protected set; }

		public Type ElementType
		{
			get { return typeof(TElement); }
		}

		public Type KeyType
		{
			get { return typeof(TKey); }
		}

		public Type ValueType
		{
			get { return typeof(TValue); }
		}

		protected IndexDefinition(string name, IEqualityComparer<TValue> valueComparer = null)
		{
			this.Name = name;
			// A null comparer falls back to the default equality of TValue.
			this.ValueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
		}

		public TValue GetValue(TElement item)
		{
			// Yields default(TValue) both when the indexer returns null and when it returns no
			// values.
			return GetValuesOrEmpty(item).FirstOrDefault();
		}

		public IList<TValue> GetValues(TElement item)
		{
			var values = Indexer(item);
			// Unlike GetValuesOrEmpty, this passes a null from the indexer through as null instead
			// of an empty list.
			return values != null ? values.ToList() : null;
		}

		/// <summary>Return the values of an element, ensuring that the returned value is always non-null</summary>
		private IEnumerable<TValue> GetValuesOrEmpty(TElement item)
		{
			return Indexer(item) ?? Enumerable.Empty<TValue>();
		}

		/// <summary>Maps a sequence of elements by transforming them into index entries <c>{ Key, IEnumerable&lt;Value&gt; }</c>, supporting multiple values per entry</summary>
		/// <param name="source">Source sequence of elements of type <typeparamref name="TElement"/> </param>
		/// <returns>Sequence of pairs with { k = element key, v = { list of indexed values }</returns>
		public virtual IEnumerable<KeyValuePair<TKey, IEnumerable<TValue>>> Map(IEnumerable<TElement> source, Func<TElement, TKey> keySelector, IEqualityComparer<TKey> keyComparer)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));

			// To maintain the referential integrity between the index and the elements, we will map each element to a pair Element => { IndexedValue[0], IndexedValue[1], ..., IndexedValue[n] }

			var kvs = new Dictionary<TKey, IEnumerable<TValue>>(source.TryGuessCount().GetValueOrDefault(), keyComparer);

			var indexer = this.Indexer;
			// Keys must be unique under keyComparer, or Add throws. An element whose indexer
			// returns null is skipped, but one returning an empty sequence is kept with no values.
			// The sequence is stored as returned, so it is enumerated again by Flatten.
			foreach (var item in source)
			{
				var key = keySelector(item);
				var values = indexer(item);
				if (values != null)
				{
					kvs.Add(key, values);
				}
			}
			return kvs;
		}

		/// <summary>Transforms a sequence of elements that have been mapped, so that nested indexed values are transformed into records containing the matching element</summary>
		/// <param name="source">Sequence of { Element, { Values } } generated by Map(..)</param>
		/// <returns>Flatened sequence where each value is expanded into the actual element key. If the original element contained 42 values, it will be repeated 42 times, once for each indexed value.</returns>
		public virtual IEnumerable<KeyValuePair<TKey, TValue>> Flatten(IEnumerable<KeyValuePair<TKey, IEnumerable<TValue>>> source)
		{
			// Each element yields one pair per indexed value. For example, key k1 with values { a,
			// b, c } gives (k1,a), (k1,b), (k1,c), and an element with no values yields nothing.
			return source.SelectMany(CollectionHelper<TKey, IEnumerable<TValue>>.ValueSelector, (kvp, value) => new KeyValuePair<TKey, TValue>(kvp.Key, value));
		}

		/// <summary>Reduce a sequence of flattened elements into groups identified by their indexed value</summary>
		/// <param name="source">Flattened sequence of index entries <c>{ IndexedValue[i], Key }</c></param>
		/// <returns>Sequence of elements grouped by the same value. Note that this will exclude empty values, so the orginal number of elements will be smaller or equal</returns>
		public virtual IEnumerable<IGrouping<TValue, TKey>> Reduce(IEnumerable<KeyValuePair<TKey, TValue>> source)
		{
			// Groups are formed by indexed value under ValueComparer and hold element keys. For
			// example, (k1,a), (k2,a), (k1,b) reduce to a: { k1, k2 } and b: { k1 }.
			return source.GroupBy(CollectionHelper<TKey, TValue>.ValueSelector, CollectionHelper<TKey, TValue>.KeySelector, this.ValueComparer);
		}

	}

}
