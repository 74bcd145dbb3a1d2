using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvolia.Threading
{
	/// <summary>
	/// Maps each key to its own ReaderWriterLockSlim, created on first request and removed once its
	/// last holder releases it, so the table only holds keys currently in use.
	/// </summary>
	public class ReaderWriterLockTable<T>
	{
		// note: this is VERY naive implementation !

		[DebuggerDisplay("Key={Key}, RefCount={RefCount}, State={Lock.IsWriteLockHeld?\"W\":Lock.IsUpgradeableReadLockHeld?\"U\":Lock.IsReadLockHeld?\"R\":\"-\"}")]
		private class LockEntry : IDisposable
		{
			public readonly T Key;
			public int RefCount;
			public readonly System.Threading.ReaderWriterLockSlim Lock = new System.Threading.ReaderWriterLockSlim();

			public LockEntry(T key, int refCount)
			{
				this.Key = key;
				this.RefCount = refCount;
			}

			public void Acquire()
			{
				if (this.RefCount == -1) throw new ObjectDisposedException(null);
				System.Threading.Interlocked.Increment(ref this.RefCount);
			}

			public bool Release()
			{
				if (this.RefCount == -1) throw new ObjectDisposedException(null);
				return System.Threading.Interlocked.Decrement(ref this.RefCount) == 0;
			}

			public void Dispose()
			{
				// A count of -1 marks a disposed entry, which makes any later Acquire or Release
				// throw.
				this.RefCount = -1;
				this.Lock.Dispose();
			}

		}

		private readonly Dictionary<T, LockEntry> m_locks;
		private readonly object m_globalLock = new object();

		public ReaderWriterLockTable(IEqualityComparer<T> comparer = null)
		{
			m_locks = new Dictionary<T, LockEntry>(comparer);
		}

		private static System.Threading.ReaderWriterLockSlim CreateNewLock(T key)
		{
			return new System.Threading.ReaderWriterLockSlim();
		}

		/// <summary>
		/// The count is taken under the global lock before the caller blocks on the per-key lock. A
		/// concurrent release therefore cannot drop the count to zero and dispose the entry in
		/// between.
		/// </summary>
		private LockEntry GetOrCreateLock(T key)
		{
			lock (m_globalLock)
			{
				LockEntry entry;
				if (!m_locks.TryGetValue(key, out entry))
				{
					// The first holder starts the count at 1. Acquire is only used for entries
					// that already exist.
					entry = new LockEntry(key, 1);
					m_locks[key] = entry;
				}
				else
				{
					entry.Acquire();
				}
				return entry;
			}
		}

		private void ReleaseLock(LockEntry entry)
		{
			lock (m_globalLock)
			{
				// Removal happens under the same global lock as lookup, so no thread can obtain an
				// entry whose count has reached zero.
				if (entry.Release())
				{
					m_locks.Remove(entry.Key);
					entry.Dispose();
				}
			}
		}

		private struct ReadLockDisposable : IDisposable
		{
			private readonly ReaderWriterLockTable<T> m_table;
			private readonly LockEntry m_entry;

			public ReadLockDisposable(ReaderWriterLockTable<T> table, LockEntry entry)
			{
				m_table = table;
				m_entry = entry;
			}

			public void Dispose()
			{
				System.Diagnostics.Debug.Assert(m_entry.RefCount >= 1);
				// The per-key lock is exited before the reference is released. In the reverse
				// order the entry could be disposed while this thread still holds its lock.
				m_entry.Lock.ExitReadLock();
				m_table.ReleaseLock(m_entry);
			}
		}

		/// <summary>Acquires a read lock on  specific entry of the table</summary>
		/// <param name="key">Key of the entry to lock in read mode.</param>
		/// <returns>Handle that must be disposed to release the lock.</returns>
		public IDisposable GetReadLock(T key)
		{
			var entry = this.GetOrCreateLock(key);
			// The blocking wait happens outside the global lock, so waiting on one key never
			// stalls requests for other keys.
			entry.Lock.EnterReadLock();
			return new ReadLockDisposable(this, entry);
		}

		private struct UpgradeableReadLockDisposable : IDisposable
		{
			private readonly ReaderWriterLockTable<T> m_table;
			private readonly LockEntry m_entry;

			public UpgradeableReadLockDisposable(ReaderWriterLockTable<T> table, LockEntry entry)
			{
				m_table = table;
				m_entry = entry;
			}

			public void Dispose()
			{
				System.Diagnostics.Debug.Assert(m_entry.RefCount >= 1);
				m_entry.Lock.ExitUpgradeableReadLock();
				m_table.ReleaseLock(m_entry);
			}
		}

		/// <summary>Acquires an upgradeable read lock on a specific entry of the table</summary>
		/// <param name="key">Key of the entry to lock in read mode.</param>
		/// <returns>Handle that must be disposed to release the lock.</returns>
		public IDisposable GetUpgradableReadLock(T key)
		{
			var entry = GetOrCreateLock(key);
			entry.Lock.EnterUpgradeableReadLock();
			return new UpgradeableReadLockDisposable(this, entry);
		}

		private struct WriteLockDisposable : IDisposable
		{
			private readonly ReaderWriterLockTable<T> m_table;
			private readonly LockEntry m_entry;

			public WriteLockDisposable(ReaderWriterLockTable<T> table, LockEntry entry)
			{
				m_table = table;
				m_entry = entry;
			}

			public void Dispose()
			{
				System.Diagnostics.Debug.Assert(m_entry.RefCount >= 1);
				m_entry.Lock.ExitWriteLock();
				m_table.ReleaseLock(m_entry);
			}
		}

		/// <summary>Acquires a write lock on a specific entry of the table</summary>
		/// <param name="key">Key of the entry to lock in write mode.</param>
		/// <returns>Handle that must be disposed to release the lock.</returns>
		public IDisposable GetWriteLock(T key)
		{
			var entry = GetOrCreateLock(key);
			entry.Lock.EnterWriteLock();
			return new WriteLockDisposable(this, entry);
		}

	}

}
