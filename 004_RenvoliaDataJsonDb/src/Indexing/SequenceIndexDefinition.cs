/*
 * Turns each element into zero or more index values through one of three selector shapes: arrays,
 * collections or arbitrary sequences. The constructor picks the matching private indexer once and
 * assigns it to the base Indexer. With excludeEmpty set, an element whose selector gives null or
 * no items yields null instead of an empty sequence. Otherwise the selector's result is passed
 * through unchanged.
 */
using Renvolia.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Data.JsonDb.Indexing
{

	/// <summary>Index definition that extracts zero or more values from an element</summary>
	public class SequenceIndexDefinition<TElement, TKey, TValue> : IndexDefinition<TElement, TKey, TValue> where TKey : IEquatable<TKey>
	{

		/// <summary>
		/// Only the field matching the constructor that was used gets set; the other two stay null,
		/// which is why each indexer dereferences its own field with !.
		/// </summary>
		private readonly Func<TElement, TValue[]>? m_arrayLambda;
		private readonly Func<TElement, ICollection<TValue>>? m_colllectionLambda;
		private readonly Func<TElement, IEnumerable<TValue>>? m_enumerableLambda;
		private readonly bool m_excludeEmpty;

		public SequenceIndexDefinition(string name, Func<TElement, TValue[]> lambda, IEqualityComparer<TValue>? valueComparer = null, bool excludeEmpty = false)
			: base(name, valueComparer)
		{
			if (lambda == null)
			{
				throw new ArgumentNullException(nameof(lambda));
			}

			m_arrayLambda = lambda;
			m_excludeEmpty = excludeEmpty;

			this.Indexer = excludeEmpty
				? this.NonEmptyArrayIndexer
				: this.ArrayIndexer;
		}

		public SequenceIndexDefinition(string name, Func<TElement, ICollection<TValue>> lambda, IEqualityComparer<TValue>? valueComparer = null, bool excludeEmpty = false)
			: base(name, valueComparer)
		{
			if (lambda == null)
			{
				throw new ArgumentNullException(nameof(lambda));
			}

			m_colllectionLambda = lambda;
			m_excludeEmpty = excludeEmpty;

			this.Indexer = excludeEmpty
				? this.NonEmptyCollectionIndexer
				: this.CollectionIndexer;
		}

		public SequenceIndexDefinition(string name, Func<TElement, IEnumerable<TValue>> lambda, IEqualityComparer<TValue>? valueComparer = null, bool excludeEmpty = false)
			: base(name, valueComparer)
		{
			if (lambda == null)
			{
				throw new ArgumentNullException(nameof(lambda));
			}

			m_enumerableLambda = lambda;
			m_excludeEmpty = excludeEmpty;

			// Without exclusion the sequence lambda already returns an IEnumerable, so it is
			// assigned directly as the indexer with no wrapper.
			this.Indexer = excludeEmpty
				? this.NonEmptyEnumerableIndexer
				: lambda;
		}

		public bool ExcludeEmpty => m_excludeEmpty;

#pragma warning disable 8603 // false warning here due to bad [NotNullOnly] or lack of [MaybeNull] annotation :(

		private IEnumerable<TValue>? ArrayIndexer(TElement element)
		{
			return m_arrayLambda!.Invoke(element);
		}

		private IEnumerable<TValue>? NonEmptyArrayIndexer(TElement element)
		{
			var values = m_arrayLambda!.Invoke(element);
			// For example, a selector that returns an empty array for an element gives null here
			// rather than that empty array.
			return values == null || values.Length == 0 ? null : values;
		}

		private IEnumerable<TValue>? CollectionIndexer(TElement element)
		{
			return m_colllectionLambda!.Invoke(element);
		}

		private IEnumerable<TValue>? NonEmptyCollectionIndexer(TElement element)
		{
			var values = m_colllectionLambda!.Invoke(element);
			return values == null || values.Count == 0 ? null : values;
		}

		private IEnumerable<TValue>? NonEmptyEnumerableIndexer(TElement element)
		{
			var values = m_enumerableLambda!.Invoke(element);
			if (values == null) return null;

			// If we can guess some count, using that will be faster than enumerating
			var count = CollectionExtensions.TryGuessCount(values);
			// When a count is known without enumerating, zero or less gives null and a positive
			// count returns the original sequence untouched.
			if (count != null) return count <= 0 ? null : values;

			// we will have to materialize the sequence into a list
			var tmp = values.ToList();
			// The emptiness test runs on the materialized list, and that list is returned in place
			// of the source, so a one-shot sequence is never enumerated twice.
			return tmp.Count == 0 ? null : tmp;
		}

	}
}
