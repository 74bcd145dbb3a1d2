namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Table of exclusive locks, one per key, taken asynchronously or by blocking. A lock is not re-entrant; a key's entry lives only while someone holds or waits for it.</summary>
	/// <typeparam name="TKey">Type of the keys</typeparam>
	public sealed class AsyncLockTable<TKey>
	{
		private readonly Dictionary<TKey, Entry> m_entries;

		public AsyncLockTable(IEqualityComparer<TKey>? comparer = null)
		{
			m_entries = new Dictionary<TKey, Entry>(comparer ?? EqualityComparer<TKey>.Default);
		}

		/// <summary>Waits until the lock of <paramref name="key"/> is free and takes it; disposing the result releases it</summary>
		public async Task<IDisposable> EnterLock(TKey key, CancellationToken ct)
		{
			var entry = Acquire(key);
			try
			{
				await entry.Semaphore.WaitAsync(ct).ConfigureAwait(false);
			}
			catch
			{
				Release(key, entry, false);
				throw;
			}
			return new Releaser(this, new[] { key }, new[] { entry });
		}

		/// <summary>Takes the locks of every key, in the order given (callers sort them, so that two calls cannot wait on each other); disposing the result releases them all</summary>
		public async Task<IDisposable> EnterLocks(TKey[] keys, CancellationToken ct)
		{
			var entries = new Entry[keys.Length];
			int taken = 0;
			try
			{
				for (; taken < keys.Length; taken++)
				{
					entries[taken] = Acquire(keys[taken]);
					await entries[taken].Semaphore.WaitAsync(ct).ConfigureAwait(false);
				}
			}
			catch
			{
				if (taken < keys.Length && entries[taken] != null) Release(keys[taken], entries[taken], false);
				for (int i = 0; i < taken; i++) Release(keys[i], entries[i], true);
				throw;
			}
			return new Releaser(this, keys, entries);
		}

		/// <summary>Blocks until the lock of <paramref name="key"/> is free and takes it; disposing the result releases it</summary>
		public IDisposable EnterLockByBlocking(TKey key)
		{
			var entry = Acquire(key);
			entry.Semaphore.Wait();
			return new Releaser(this, new[] { key }, new[] { entry });
		}

		private Entry Acquire(TKey key)
		{
			lock (m_entries)
			{
				if (!m_entries.TryGetValue(key, out var entry))
				{
					entry = new Entry();
					m_entries.Add(key, entry);
				}
				entry.Users++;
				return entry;
			}
		}

		private void Release(TKey key, Entry entry, bool held)
		{
			lock (m_entries)
			{
				if (--entry.Users == 0) m_entries.Remove(key);
			}
			if (held) entry.Semaphore.Release();
		}

		private sealed class Entry
		{
			public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
			public int Users;
		}

		private sealed class Releaser : IDisposable
		{
			private AsyncLockTable<TKey>? m_table;
			private readonly TKey[] m_keys;
			private readonly Entry[] m_entries;

			public Releaser(AsyncLockTable<TKey> table, TKey[] keys, Entry[] entries)
			{
				m_table = table;
				m_keys = keys;
				m_entries = entries;
			}

			public void Dispose()
			{
				var table = Interlocked.Exchange(ref m_table, null);
				if (table == null) return;
				for (int i = m_keys.Length - 1; i >= 0; i--) table.Release(m_keys[i], m_entries[i], true);
			}
		}

	}
}
