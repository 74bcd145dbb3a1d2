namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Time;
	using JetBrains.Annotations;

	/// <summary>
	/// Values are grouped under an outer key. Inside each group they are keyed by ExtractKey, so
	/// values with the same extracted key share one entry.
	/// </summary>
	public class PerItemsDynamicCache<TValue>
	{
		// objet contenant, pour chaque clé, un cache des valeurs actuellement valides

		private ConcurrentDictionary<string, DynamicCache<TValue>> m_values;

		public PerItemsDynamicCache([NotNull] TimeSpan lifetime, [NotNull] Func<TValue, string> extractKey, [CanBeNull] ITimeProvider clock = null)
		{
			m_values = new ConcurrentDictionary<string, DynamicCache<TValue>>();
			this.Clock = clock;
			this.ExtractKey = extractKey;
			this.LifeTime = lifetime;
		}

		public TimeSpan LifeTime { get; }

		public ITimeProvider Clock { get; }

		public Func<TValue, string> ExtractKey { get; }

		/// <summary>Add a new value to the list of entities</summary>
		public void AddItem([NotNull] string key, [NotNull] TValue value)
		{
			Contract.NotNullOrEmpty(key, nameof(key));

			// The value passed to GetOrAdd is built on every call. When the key already exists
			// that new cache is discarded and the stored one is used.
			var cache = m_values.GetOrAdd(key, new DynamicCache<TValue>(this.LifeTime, DynamicCacheOptions.None, null, this.Clock));

			cache.Set(this.ExtractKey(value), value);
		}

		[NotNull]
		public List<TValue> GetCurrentValues([NotNull] string key, bool sort)
		{
			Contract.NotNullOrEmpty(key, nameof(key));

			DynamicCache<TValue> cache;
			if (m_values.TryGetValue(key, out cache))
			{
				var items = cache.GetAliveItems();
				// Without sorting, items keep the order GetAliveItems returns. With sorting, they
				// are ordered by Expires descending.
				if (!sort)
				{
					return items.ToList(cv => cv.Value);
				}
				else
				{
					// return all recorded entities (including the last inserted one) with the most recent one first
					return items.OrderByDescending(cv => cv.Expires).ToList(cv => cv.Value);
				}
			}
			else
			{
				// An unknown key yields an empty list, never null.
				return new List<TValue>();
			}
		}

	}

}
