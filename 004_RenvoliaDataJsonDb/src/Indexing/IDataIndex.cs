/*
 * Declares three layered index contracts, each extending the one before. The first adds, removes
 * and tests elements and can be cleared or rebuilt from a sequence. The second also addresses
 * entries by a TKey and exposes its definition. The third also finds keys from an extracted
 * TValue. TKey must implement IEquatable<TKey> from the second level on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using JetBrains.Annotations;

namespace Renvolia.Data.JsonDb.Indexing
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "TypeParameterCanBeVariant", Justification = "These interfaces are designed to be used to Add/Remove items, and so cannot have a variant type parameter by design")]
	public interface IDataIndex<in TElement> : System.IDisposable
	{
		bool AddOrUpdate(TElement element);

		bool Remove(TElement element);

		bool ContainsElement(TElement element);

		void Clear();

		Task RebuildAsync([NotNull] IEnumerable<TElement> source);

	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "TypeParameterCanBeVariant", Justification = "These interfaces are designed to be used to Add/Remove items, and so cannot have a variant type parameter by design")]
	public interface IDataIndex<TElement, TKey> : IDataIndex<TElement>
		where TKey : IEquatable<TKey>
	{

		bool ContainsKey([NotNull] TKey key);

		bool RemoveKey([NotNull] TKey key);

		/// <summary>
		/// The definition's ElementType, KeyType and ValueType are what IndexHelper reads to build
		/// a matching store.
		/// </summary>
		IIndexDefinition<TElement, TKey> Definition { [NotNull] get; }

	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "TypeParameterCanBeVariant", Justification = "These interfaces are designed to be used to Add/Remove items, and so cannot have a variant type parameter by design")]
	public interface IDataIndex<TElement, TKey, in TValue> : IDataIndex<TElement, TKey>
		where TKey : IEquatable<TKey>
	{

		bool ContainsValue([NotNull, ItemNotNull] TValue value);

		int LookupCount([NotNull, ItemNotNull] TValue value);

		/// <summary>
		/// TryLookup hands back every matching key as an array, while TryLookupFirst gives a single
		/// key and LookupCount only a number.
		/// </summary>
		bool TryLookup([NotNull, ItemNotNull] TValue value, out TKey[] keys);

		bool TryLookupFirst([NotNull, ItemNotNull] TValue value, out TKey result);

	}

}
