/*
 * Keeps JsonDb documents as byte arrays in an ordinal-keyed dictionary guarded by a reader-writer
 * lock, so several readers can run at once while puts and deletes are exclusive. Each synchronous
 * key operation checks for disposal, takes the lock, checks cancellation and then touches the
 * dictionary. The async methods only run the matching synchronous call and wrap its result in an
 * already completed task. Dispose clears the dictionary and sets it to null, which is how later
 * calls detect disposal.
 */
namespace Renvolia.Data.JsonDb
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Monads.Patterns;
	using Renvolia.Threading;

	[DebuggerDisplay("Name={" + nameof(Name) + "}")]
	public sealed class JsonDbInMemoryStore : IJsonDataStorage, IDisposable, IAsyncDisposable
	{

		/// <summary>Task that is used to represent value <see langword="null"/></summary>
		private static readonly Task<Slice> NullBuffer = Task.FromResult(default(Slice));

		public string Name { get; }

		private readonly ReaderWriterLockSlim m_lock = new();

		/// <summary>
		/// Every async method here finishes its work before returning, so callers always get
		/// completed or cancelled tasks.
		/// </summary>
		public bool AlwaysCompleteImmediately => true;

		public string Type => "memory";

		public JsonDbMemoryConfiguration Configuration { get; }

		/// <summary>Dictionary that holds the actual items</summary>
		private Dictionary<string, byte[]>? m_items = new(StringComparer.Ordinal);

		/// <summary>
		/// The factory turns a prefix into an ordinal StartsWith predicate, and m_matchCache,
		/// created with capacity 32, is passed in to hold those predicates.
		/// </summary>
		private readonly PatternCache<string, string, string> m_prefixCache;
		private readonly ICache<string, Func<string, bool>> m_matchCache = new MemoryCache<string, Func<string, bool>>(capacity: 32, comparer: StringComparer.Ordinal);

		public string Uri => "memory://";

		public JsonDbInMemoryStore(string name, JsonDbMemoryConfiguration configuration)
		{
			Contract.NotNull(name);
			Contract.NotNull(configuration);
			this.Name = name;
			this.Configuration = configuration;

			m_prefixCache = new PatternCache<string, string, string>(
				(prefix, _, __) => (value) => value.StartsWith(prefix, StringComparison.Ordinal),
				m_matchCache,
				null,
				null);
		}

		public void Open(CancellationToken ct)
		{
			// nothing to do
		}

		public (bool Success, string? Error) CheckConnection()
		{
			return (true, default);
		}

		public void Flush(CancellationToken ct)
		{
			//no-op
		}

		public void DeleteEverything(CancellationToken ct)
		{
			ThrowIfDisposed();

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				m_items.Clear();
			}
		}

		public bool Exists([NotNull] string key, CancellationToken ct)
		{
			ThrowIfDisposed();

			using (ThreadMaster.GetReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				return m_items.ContainsKey(key);
			}
		}

		public Slice Get([NotNull] string key, CancellationToken ct)
		{
			byte[]? res;
			ThrowIfDisposed();

			using (ThreadMaster.GetReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				// A missing key leaves res null; the conversion to a Slice happens after the lock
				// is released.
				m_items.TryGetValue(key, out res);
			}
			return res.AsSlice();
		}

		public bool Put([NotNull] string key, Slice data, CancellationToken ct)
		{
			bool replaced;
			ThrowIfDisposed();

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				// Checked before the assignment so the result reports whether an existing value
				// was overwritten (true) rather than a new key added (false).
				replaced = m_items.ContainsKey(key);
				m_items[key] = data.GetBytesOrEmpty();
			}

			return replaced;
		}

		public bool Delete(string key, CancellationToken ct)
		{
			ThrowIfDisposed();

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				return m_items.Remove(key);
			}
		}

		public Slice DeleteAndReturn([NotNull] string key, CancellationToken ct)
		{
			byte[]? prev;
			ThrowIfDisposed();

			// A cheap probe under the shared read lock avoids taking the exclusive lock when the
			// key is absent.
			using (ThreadMaster.GetReadLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				m_items.TryGetValue(key, out prev);
			}

			if (prev == null) return Slice.Nil;

			using (ThreadMaster.GetWriteLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				// Looked up again under the write lock because another thread may have removed the
				// key between releasing the read lock and taking this one.
				if (!m_items.TryGetValue(key, out prev)) return Slice.Nil;
				m_items.Remove(key);
			}
			return prev.AsSlice();
		}

		public List<string> List(string pattern, CancellationToken ct)
		{
			if (!pattern.EndsWith(":*", StringComparison.Ordinal)) throw new NotSupportedException("Only 'xxxx:*' is supported");
			// Only the trailing '*' is removed, so the colon stays in the prefix: "User:*" becomes
			// "User:", and keys "User:1", "User:2:Profile" and "Group:1" yield "1" and
			// "2:Profile".
			pattern = pattern.Substring(0, pattern.Length - 1);
			var matcher = m_prefixCache.ToPattern(pattern);

			List<string> items;
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				ct.ThrowIfCancellationRequested();
				items = m_items.Keys.Where((x) => x.StartsWith(pattern, StringComparison.Ordinal)).Select((x) => x.Substring(pattern.Length)).ToList();
			}
			// Sorting happens outside the lock, and the order ignores case even though matching is
			// case-sensitive.
			items.Sort(StringComparer.OrdinalIgnoreCase);
			return items;
		}

		public Task OpenAsync(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return Task.CompletedTask;
		}

		public Task<(bool Success, string? Error)> CheckConnectionAsync(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<(bool, string?)>(ct);
			return Task.FromResult<(bool, string?)>((true, null));
		}

		public Task FlushAsync(CancellationToken ct)
		{
			return Task.CompletedTask;
		}

		public Task DeleteEverythingAsync(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
			DeleteEverything(ct);
			return Task.CompletedTask;
		}

		public Task<bool> ExistsAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return Task.FromResult(Exists(key, ct));
		}

		public Task<Slice> GetAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<Slice>(ct);
			return Task.FromResult(Get(key, ct));
		}

		public Task<bool> PutAsync(string key, Slice data, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return Task.FromResult(Put(key, data, ct));
		}

		public Task<bool> DeleteAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<bool>(ct);
			return Task.FromResult(Delete(key, ct));
		}

		public Task<Slice> DeleteAndReturnAsync(string key, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<Slice>(ct);
			return Task.FromResult(DeleteAndReturn(key, ct));
		}

		public Task<List<string>> ListAsync(string pattern, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return Task.FromCanceled<List<string>>(ct);
			return Task.FromResult(List(pattern, ct));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ThrowIfDisposed()
		{
			// m_items is set to null only by Dispose, so it doubles as the disposal flag.
			if (m_items == null) ThrowHelper.ThrowObjectDisposedException(this.GetType());
		}

		public void Dispose()
		{
			if (m_items != null)
			{
				// Flush does nothing here; the entries are cleared under the write lock so that no
				// reader is inside the dictionary while it is emptied, and a second Dispose skips
				// this block.
				Flush(CancellationToken.None);
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					m_items.Clear();
				}
			}
			m_items = null;
		}

		/// <summary>
		/// Disposal is synchronous, so a default, already completed ValueTask is returned.
		/// </summary>
		ValueTask IAsyncDisposable.DisposeAsync()
		{
			Dispose();
			return default;
		}
	}

}
