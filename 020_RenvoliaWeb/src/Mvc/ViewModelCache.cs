/*
 * Caches values by type and string key. Each type T gets its own dictionary, created on the first
 * write, while reads for a type never written return the default without creating anything. Keys
 * are compared ordinally.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Renvolia.Web.Mvc
{
	using Renvolia.Serialization;

	/// <summary>Cache some view models</summary>
	/// <remarks>Partial page, Filters, etc...</remarks>
	[PublicAPI]
	public class ViewModelCache
	{

		/// <summary>
		/// Maps each type to its Cache&lt;T&gt;, stored as object; created on first use.
		/// </summary>
		private Dictionary<Type, object> m_types;

		private Cache<T> GetCache<T>(bool createIfMissing)
		{
			var types = m_types ?? (m_types = new Dictionary<Type, object>(TypeEqualityComparer.Default));

			object cache;
			if (types.TryGetValue(typeof(T), out cache))
			{
				// The cast holds because each cache is stored under its own type.
				return (Cache<T>)cache;
			}

			if (createIfMissing)
			{
				var c = new Cache<T>();
				types[c.Type] = c;
				return c;
			}

			return null;
		}

		private class Cache<T>
		{
			private readonly Dictionary<string, T> m_items = new Dictionary<string, T>(StringComparer.Ordinal);

			public Type Type
			{
				get { return typeof(T); }
			}

			public T GetOrAdd(string key, T value)
			{
				T model;
				// An existing entry wins, and the new value is discarded.
				if (m_items.TryGetValue(key, out model)) return model;

				m_items[key] = value;
				return value;

			}

			public T GetOrAdd(string key, Func<T> generator)
			{
				T model;
				// The generator runs only on a miss; if it throws, nothing is stored.
				if (!m_items.TryGetValue(key, out model))
				{
					model = generator();
					m_items[key] = model;
				}
				return model;
			}

			public void Add(string key, T value)
			{
				// Overwrites any value already under the key.
				m_items[key] = value;
			}

			public T GetOrDefault(string key, T defaultValue)
			{
				T item;
				if (!m_items.TryGetValue(key, out item))
				{
					return defaultValue;
				}
				return item;
			}

			public void Clear()
			{
				m_items.Clear();
			}
		}

		public T GetOrAdd<T>(string key, Func<T> generator)
		{
			return GetCache<T>(true).GetOrAdd(key, generator);
		}

		public T GetOrAdd<T>(string key, T value)
		{
			return GetCache<T>(true).GetOrAdd(key, value);
		}

		public void Add<T>(string key, T value)
		{
			GetCache<T>(true).Add(key, value);
		}

		public T GetOrDefault<T>(string key, T defaultValue = default(T))
		{
			var cache = GetCache<T>(false);
			return cache == null ? defaultValue : cache.GetOrDefault(key, defaultValue);
		}

		public void ClearAll()
		{
			// Drops the per-type caches themselves, not only their entries.
			if (m_types != null) m_types.Clear();
		}

		public void Clear<T>()
		{
			var cache = GetCache<T>(false);
			if (cache != null) cache.Clear();
		}

	}

	public static class ViewModelCacheExtensions
	{

		/// <summary>
		/// With a null cache the generator runs on every call and nothing is kept.
		/// </summary>
		public static T Fetch<T>(this ViewModelCache cache, string key, Func<T> generator)
		{
			if (cache != null)
				return cache.GetOrAdd(key, generator);

			return generator();
		}

	}

}
