/*
 * Keeps each identifier's content as a Slice in a dictionary, together with the instant it was
 * inserted or last updated, with all access guarded by one ReaderWriterLockSlim. Streams for
 * creating, appending or read-write access are ExpandableMemoryStream instances that receive this
 * store and the identifier. UpdateContent replaces the Slice and timestamp of an existing entry.
 * Disk-oriented queries get fixed answers: space and volume checks return true, and file paths are
 * not supported.
 */
#nullable enable
namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Compression;
	using Renvolia.Threading;
	using NodaTime;
	using Renvolia.Threading.Tasks;
	using System.Threading.Tasks;

	/// <summary>Store secured file</summary>
	/// <remarks>Implementation that stores content in memory</remarks>
	[DebuggerDisplay("Count={DataStore.Count}")]
	public sealed class MemorySecuredDataStore : ISecuredDataStore
	{
		/// <summary>
		/// Keys are compared ordinally, so identifiers are case-sensitive; each value pairs the
		/// time of insertion or last update with the content.
		/// </summary>
		public Dictionary<string, (Instant InsertionTime, Slice Content)> DataStore { get; set; }

		/// <summary>
		/// Source of insertion and update times; it defaults to the system clock, and any IClock
		/// can be injected to control the timestamps that DeleteFilesOlderThan compares.
		/// </summary>
		public IClock Clock { get; }

		private System.Threading.ReaderWriterLockSlim Lock { get; } = new System.Threading.ReaderWriterLockSlim();

		public MemorySecuredDataStore(IClock? clock = null)
		{
			this.Clock = clock ?? SystemClock.Instance;
			this.DataStore = new Dictionary<string, (Instant InsertionTime, Slice Content)>(StringComparer.Ordinal);
		}

		/// <inheritdoc />
		public Stream GetAppendStream(string identifier)
		{
			// An upgradable read lock lets the missing-entry path call GetCreateStream, which
			// takes the write lock, while still inside this lock.
			using (ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				if (!this.DataStore.TryGetValue(identifier, out var t))
				{
					return GetCreateStream(identifier);
				}
				var stream = new ExpandableMemoryStream(this, identifier, t.Content);
				stream.Seek(0, SeekOrigin.End);
				return stream;
			}
		}

		/// <inheritdoc />
		public Stream GetReadStream(string identifier)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.DataStore.TryGetValue(identifier, out var t))
				{
					throw new InvalidOperationException("Item doesn't exists");
				}
				// MemoryStream wraps the stored array without copying it, limited to the slice's
				// offset and count.
				return new MemoryStream(t.Content.Array!, t.Content.Offset, t.Content.Count);
			}
		}

		/// <inheritdoc />
		public Stream GetReadWriteStream(string identifier)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.DataStore.TryGetValue(identifier, out var t))
				{
					throw new InvalidOperationException("Item doesn't exists");
				}
				return new ExpandableMemoryStream(this, identifier, t.Content);
			}
		}

		/// <inheritdoc />
		public Task<bool> DeleteAsync(string identifier, CancellationToken ct)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Runs synchronously and, unlike the disk store, reports whether an entry was
				// actually removed.
				return Task.FromResult(this.DataStore.Remove(identifier));
			}
		}

		/// <inheritdoc />
		public bool Delete(string identifier)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				return this.DataStore.Remove(identifier);
			}
		}

		/// <inheritdoc />
		public Stream GetCreateStream(string identifier)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.DataStore.ContainsKey(identifier))
				{
					throw new InvalidOperationException("Item already exists");
				}
				var stream = new ExpandableMemoryStream(this, identifier);
				// The entry is added at once with empty content, so Exists is already true and a
				// second create fails even before anything is written.
				this.DataStore.Add(identifier, (Clock.GetCurrentInstant(), Slice.Empty));
				return stream;
			}
		}

		/// <inheritdoc />
		public void Create(string filePath, string identifier)
		{
			using (ThreadMaster.GetUpgradableReadLock(this.Lock))
			{
				if (this.DataStore.ContainsKey(identifier))
				{
					throw new InvalidOperationException("Item already exists");
				}
				if (!File.Exists(filePath))
				{
					throw new InvalidOperationException(filePath + " does not exists");
				}

				using (var sourceStream = File.OpenRead(filePath))
				{
					// The whole file is read under the upgradable lock, which blocks other
					// upgradable and write users but not plain readers; the write lock is taken
					// only to add the entry.
					var s = Slice.FromStream(sourceStream); //copy the content to memory
					using (ThreadMaster.GetWriteLock(this.Lock))
					{
						this.DataStore.Add(identifier, (InsertionTime: Clock.GetCurrentInstant(), s));
					}
				}
			}
		}

		/// <inheritdoc />
		public void UpdateContent(string identifier, in Slice content)
		{
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Updates for identifiers deleted in the meantime are ignored; an update also
				// resets the timestamp, so age counts from the last write.
				if (this.DataStore.ContainsKey(identifier))
				{
					this.DataStore[identifier] = (Clock.GetCurrentInstant(), content);
				}
			}
		}

		/// <inheritdoc />
		public List<string> GetIdentifiers()
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				return new List<string>(this.DataStore.Keys);
			}
		}

		/// <inheritdoc />
		public List<string> DeleteFilesOlderThan(Instant date)
		{
			var res = new List<string>();
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				// Iterates over a copy of the keys so that entries can be removed inside the loop.
				foreach (var key in new List<string>(this.DataStore.Keys))
				{
					if (this.DataStore[key].InsertionTime < date)
					{
						this.DataStore.Remove(key);
						res.Add(key);
					}
				}
			}
			return res;
		}

		/// <inheritdoc />
		public bool Exists(string identifier)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				return this.DataStore.ContainsKey(identifier);
			}
		}

		/// <inheritdoc />
		public bool CanStoreFile(long fileSize)
		{
			return true;
		}

		/// <inheritdoc />
		public bool IsOnSameVolume(string filePath)
		{
			return true;
		}

		/// <inheritdoc />
		public string GetFilePath(string identifier)
		{
			throw new NotSupportedException("MemorySecuredDataStore does not support file paths");
		}

		/// <inheritdoc />
		public long GetFileSize(string id)
		{
			using (ThreadMaster.GetReadLock(this.Lock))
			{
				if (!this.DataStore.TryGetValue(id, out var t))
				{
					// A missing entry reports size 0.
					return 0;
				}
				return t.Content.Count;
			}
		}
	}
}
