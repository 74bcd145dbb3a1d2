/*
 * Extracts exactly one value per element and hands it back as a one-item array through the base
 * Indexer. The constructor chooses the indexer once, based on includeNull.
 */
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;

namespace Renvolia.Data.JsonDb.Indexing
{
	/// <summary>Index definition that extracts a single value from an element</summary>
	public class SingletonIndexDefinition<TElement, TKey, TValue> : IndexDefinition<TElement, TKey, TValue>
		where TKey : IEquatable<TKey>
	{

		private readonly Func<TElement, TValue> m_valueLambda;
		private readonly bool m_includeNull;

		public SingletonIndexDefinition(string name, Func<TElement, TValue> valueLambda, IEqualityComparer<TValue>? valueComparer = null, bool includeNull = false)
			: base(name, valueComparer)
		{
			Contract.NotNull(valueLambda, nameof(valueLambda));

			m_valueLambda = valueLambda;
			m_includeNull = includeNull;

			if (includeNull)
			{
				this.Indexer = this.AllowNullIndexer;
			}
			else
			{
				this.Indexer = this.ExcludeDefaultIndexer;
			}
		}

		public bool IncludeNull => m_includeNull;

#pragma warning disable 8603 // false warning here due to bad [NotNullOnly] or lack of [MaybeNull] annotation :(

		private IEnumerable<TValue>? AllowNullIndexer(TElement element)
		{
			// A null value is still wrapped in the array, so null is passed on as a value.
			return new[] { m_valueLambda.Invoke(element) };
		}

		/// <summary>
		/// The test is against null only, so for a value-type TValue a default such as 0 is still
		/// wrapped and returned. Only a null reference or an empty Nullable yields null.
		/// </summary>
		private IEnumerable<TValue>? ExcludeDefaultIndexer(TElement element)
		{
			var value = m_valueLambda.Invoke(element);
			return value == null ? null : new[] { value };
		}

	}

}
