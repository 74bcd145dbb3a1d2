namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using Renvolia.Time;

	/// <summary>Cache of values by string keys, that expire after a lifetime measured on a clock (see <see cref="DynamicCacheOptions"/>)</summary>
	[DebuggerDisplay("Count={Count}, Lifetime={Lifetime}, Options={Options}")]
	public class DynamicCache<TValue> : IDisposable
	{
		private sealed class Entry
		{
			public TValue Value;
			public DateTime Created;
			public DateTime Expires;
			public TimeSpan Lifetime;
			public bool Accessed;
		}

		private readonly Dictionary<string, Entry> m_items;
		private ITimeProvider m_clock;
		private DateTime m_lastScrape;

		/// <param name="lifetime">Lifetime of the items set without one</param>
		/// <param name="options">How the items expire</param>
		/// <param name="comparer">Comparer of the keys (ordinal if null)</param>
		/// <param name="time">Clock (GlobalTime.Default if null)</param>
		public DynamicCache(TimeSpan lifetime, DynamicCacheOptions options = DynamicCacheOptions.None, IEqualityComparer<string> comparer = null, ITimeProvider time = null)
		{
			this.Lifetime = lifetime;
			this.Options = options;
			m_items = new Dictionary<string, Entry>(comparer ?? StringComparer.Ordinal);
			m_clock = time;
		}

		public TimeSpan Lifetime { get; }

		public DynamicCacheOptions Options { get; }

		/// <summary>Value that the reads return for a missing or expired key</summary>
		public TValue NullValue { get; set; }

		private ITimeProvider Clock => m_clock ?? GlobalTime.Default;

		/// <summary>Replaces the clock (null for GlobalTime.Default), for instance to make time pass faster in a test</summary>
		public void SetTimeProvider(ITimeProvider provider)
		{
			m_clock = provider;
		}

		/// <summary>Number of items, expired ones that were not scraped yet included</summary>
		public int Count
		{
			get { lock (m_items) return m_items.Count; }
		}

		/// <summary>Keys of all the items, expired ones included</summary>
		public ICollection<string> Keys
		{
			get { lock (m_items) return m_items.Keys.ToList(); }
		}

		/// <summary>The items that have not expired</summary>
		public IEnumerable<DynamicCacheItem<TValue>> Items => GetAliveItems();

		/// <summary>Reads (as TryGetValue) or sets (with the default lifetime) the value of a key</summary>
		public TValue this[string key]
		{
			get { return TryGetValue(key, out var value) ? value : this.NullValue; }
			set { Set(key, value); }
		}

		private static DateTime ExpiresAt(DateTime now, TimeSpan lifetime)
		{
			return lifetime == TimeSpan.MaxValue || now.Ticks + lifetime.Ticks >= DateTime.MaxValue.Ticks ? DateTime.MaxValue : now.Add(lifetime);
		}

		/// <summary>Sets the value of a key, for the default lifetime</summary>
		public void Set(string key, TValue value)
		{
			Set(key, value, this.Lifetime);
		}

		/// <summary>Sets the value of a key, for the given lifetime (default(TimeSpan) for the default one, TimeSpan.MaxValue for ever)</summary>
		public void Set(string key, TValue value, TimeSpan lifetime)
		{
			if (lifetime == default(TimeSpan)) lifetime = this.Lifetime;
			var now = this.Clock.Now;
			lock (m_items)
			{
				m_items[key] = new Entry { Value = value, Created = now, Expires = ExpiresAt(now, lifetime), Lifetime = lifetime };
				if ((this.Options & DynamicCacheOptions.AutoScrape) != 0 && now - m_lastScrape >= this.Lifetime) ScrapeLocked(now);
			}
		}

		/// <summary>Gets the value of a key that has not expired (reading it renews it if the options say so)</summary>
		public bool Check(string key, out TValue value)
		{
			var now = this.Clock.Now;
			lock (m_items)
			{
				if (m_items.TryGetValue(key, out var entry) && entry.Expires > now)
				{
					bool slide = (this.Options & (DynamicCacheOptions.SlidingExpiration | DynamicCacheOptions.ExtendLifetimeWithSlidingExpiration)) != 0
						|| ((this.Options & DynamicCacheOptions.ExpireSlidingFirstAccess) != 0 && !entry.Accessed);
					if (slide) entry.Expires = ExpiresAt(now, (this.Options & DynamicCacheOptions.ExtendLifetimeWithSlidingExpiration) != 0 ? entry.Lifetime : this.Lifetime);
					entry.Accessed = true;
					value = entry.Value;
					return true;
				}
			}
			value = this.NullValue;
			return false;
		}

		public bool TryGetValue(string key, out TValue value) => Check(key, out value);

		/// <summary>Value of a key that has not expired, or NullValue</summary>
		public TValue Get(string key) => Check(key, out var value) ? value : this.NullValue;

		/// <summary>Same as Get</summary>
		public TValue GetAndCheck(string key) => Get(key);

		/// <summary>Value of a key even if it has expired (it is not renewed), or NullValue if there is none</summary>
		public TValue Peek(string key)
		{
			lock (m_items)
			{
				return m_items.TryGetValue(key, out var entry) ? entry.Value : this.NullValue;
			}
		}

		/// <summary>Time left before the value of the key expires (zero if it has expired or there is none)</summary>
		public TimeSpan GetRemainingLifeTime(string key)
		{
			var now = this.Clock.Now;
			lock (m_items)
			{
				if (!m_items.TryGetValue(key, out var entry) || entry.Expires <= now) return TimeSpan.Zero;
				return entry.Expires == DateTime.MaxValue ? TimeSpan.MaxValue : entry.Expires - now;
			}
		}

		/// <summary>Returns true if the key has a value that has not expired (it is not renewed)</summary>
		public bool IsValid(string key)
		{
			var now = this.Clock.Now;
			lock (m_items)
			{
				return m_items.TryGetValue(key, out var entry) && entry.Expires > now;
			}
		}

		public bool ContainsKey(string key) => IsValid(key);

		/// <summary>Makes the value of a key expire now; with DataRetention, Peek still reads it until it is scraped</summary>
		public void Expire(string key)
		{
			var now = this.Clock.Now;
			lock (m_items)
			{
				if (!m_items.TryGetValue(key, out var entry)) return;
				if ((this.Options & DynamicCacheOptions.DataRetention) != 0) entry.Expires = now;
				else m_items.Remove(key);
			}
		}

		public bool Remove(string key)
		{
			lock (m_items) return m_items.Remove(key);
		}

		/// <summary>Removes the items (expired or not) that match, and returns how many were</summary>
		public int RemoveWhere(Func<string, TValue, bool> predicate)
		{
			lock (m_items)
			{
				var keys = m_items.Where(kv => predicate(kv.Key, kv.Value.Value)).Select(kv => kv.Key).ToList();
				foreach (var key in keys) m_items.Remove(key);
				return keys.Count;
			}
		}

		public void Clear()
		{
			lock (m_items) m_items.Clear();
		}

		/// <summary>Removes the expired items, and returns how many were</summary>
		public int Scrape()
		{
			var now = this.Clock.Now;
			lock (m_items) return ScrapeLocked(now);
		}

		private int ScrapeLocked(DateTime now)
		{
			m_lastScrape = now;
			var keys = m_items.Where(kv => kv.Value.Expires <= now).Select(kv => kv.Key).ToList();
			foreach (var key in keys) m_items.Remove(key);
			return keys.Count;
		}

		/// <summary>Keys of the items that have expired but were not scraped yet</summary>
		public List<string> GetExpiredKeys()
		{
			var now = this.Clock.Now;
			lock (m_items) return m_items.Where(kv => kv.Value.Expires <= now).Select(kv => kv.Key).ToList();
		}

		/// <summary>The items that have not expired, set since the given date if one is given</summary>
		public List<DynamicCacheItem<TValue>> GetAliveItems(DateTime? setSince = null)
		{
			var now = this.Clock.Now;
			lock (m_items)
			{
				return m_items
					.Where(kv => kv.Value.Expires > now && (setSince == null || kv.Value.Created >= setSince.Value))
					.Select(kv => new DynamicCacheItem<TValue>(kv.Key, kv.Value.Value, kv.Value.Created, kv.Value.Expires))
					.ToList();
			}
		}

		public void Dispose()
		{
			Clear();
		}

	}

}
