/*
 * Builds Indexed<TElement,TKey,TValue> instances that pair an index definition with a selector
 * turning each element into its key, plus an optional key comparer. The first two factories
 * construct the type directly, and one of them wraps a value selector in a
 * SingletonIndexDefinition. The other two know the definition's element, key and value types only
 * at run time. They close the open generic Indexed<,,> with MakeGenericType, invoke its
 * constructor through Activator.CreateInstance and cast the result to the requested interface.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Data.JsonDb.Indexing
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "TypeParameterCanBeVariant", Justification = "These interfaces are designed to be used to Add/Remove items, and so cannot have a variant type parameter by design")]
	public static class IndexHelper
	{

		public static Indexed<TElement, TKey, TValue> CreateIndex<TElement, TKey, TValue>(IndexDefinition<TElement, TKey, TValue> indexDefinition, Func<TElement, TKey> keySelector, IEqualityComparer<TKey>? keyComparer = null)
			where TKey : IEquatable<TKey>
		{
			return new Indexed<TElement, TKey, TValue>(indexDefinition, keySelector, keyComparer);
		}

		public static Indexed<TElement, TKey, TValue> CreateIndex<TElement, TKey, TValue>(string name, Func<TElement, TKey> keySelector, IEqualityComparer<TKey>? keyComparer, Func<TElement, TValue> valueSelector, IEqualityComparer<TValue>? valueComparer)
			where TKey : IEquatable<TKey>
		{
			// Nulls from valueSelector are left out of the index because includeNull keeps its
			// default of false.
			return new Indexed<TElement, TKey, TValue>(
				new SingletonIndexDefinition<TElement, TKey, TValue>(name, valueSelector, valueComparer),
				keySelector,
				keyComparer
			);
		}

		/// <summary>
		/// The parameterless TIndex is created only to read its runtime types. If those types
		/// disagree with TElement and TKey here, the constructor lookup or the cast throws at run
		/// time.
		/// </summary>
		public static IDataIndex<TElement> GetOrCreateIndex<TIndex, TElement, TKey>(Func<TElement, TKey> keySelector, IEqualityComparer<TKey>? keyComparer = null)
			where TKey : IEquatable<TKey>
			where TIndex : IIndexDefinition<TElement, TKey>, new()
		{
			var definition = new TIndex();

			return (IDataIndex<TElement>) Activator.CreateInstance(
				typeof(Indexed<,,>).MakeGenericType(new [] { definition.ElementType, definition.KeyType, definition.ValueType }),
				new object[] { definition, keySelector, keyComparer }
			);
		}

		/// <summary>
		/// Follows the same reflection path as GetOrCreateIndex, but starts from an existing
		/// definition and returns the keyed interface.
		/// </summary>
		internal static IDataIndex<TElement, TKey> CreateStoreFromDefinition<TElement, TKey>(IIndexDefinition<TElement, TKey> definition, Func<TElement, TKey> keySelector, IEqualityComparer<TKey>? keyComparer)
			where TKey : IEquatable<TKey>
		{
			return (IDataIndex<TElement, TKey>)Activator.CreateInstance(
				typeof(Indexed<,,>).MakeGenericType(new[] { definition.ElementType, definition.KeyType, definition.ValueType }),
				new object[] { definition, keySelector, keyComparer }
			);
		}

	}

}
