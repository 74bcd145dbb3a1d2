namespace Renvolia.Scheduling.TaskStore
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Scheduling.Core;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;

	/// <summary>Task store that simply store tasks in memory</summary>
	public sealed class MemoryTaskStore : ITaskStore, IDisposable
	{
		private readonly Dictionary<string, JsonObject> m_store;
		private bool m_disposed;
		private readonly object m_lock = new object();

		public MemoryTaskStore()
		{
			// Ordinal comparison makes ids case-sensitive.
			m_store = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
		}

		/// <summary>
		/// The dictionary is kept as given, not copied, so its comparer decides how ids match.
		/// Dispose clears it, which empties the caller's dictionary too.
		/// </summary>
		public MemoryTaskStore(Dictionary<string, JsonObject> store)
		{
			Contract.NotNull(store, nameof(store));
			m_store = store;
		}

		/// <summary>Read the stored JSON for a specific task</summary>
		/// <param name="id">Id of the task</param>
		/// <param name="ct">CancellationToken for this operation</param>
		/// <returns>JSON representing the task</returns>
		public Task<JsonObject> GetTaskAsync(string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			ThrowIfDisposed();

			if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation<JsonObject>(ct);
			lock (m_lock)
			{
				m_store.TryGetValue(id, out var doc);
				return Task.FromResult(doc);
			}
		}

		/// <summary>Update the stored state of a task</summary>
		/// <param name="id">Id of the task</param>
		/// <param name="task">Task state (will be dumped to JSON)</param>
		/// <param name="ct">CancellationToken for this operation</param>
		/// <returns>True once the task is stored.</returns>
		public Task<bool> SetTaskAsync(string id, JsonObject task, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			Contract.NotNull(task, nameof(task));
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation<bool>(ct);
				m_store[id] = task;
				return Task.FromResult(true);
			}
		}

		/// <summary>Delete all data related to a task</summary>
		/// <param name="id">Id of the task</param>
		/// <param name="deleteHistory">If true, previous versions of the state will also be deleted.</param>
		/// <param name="ct">CancellationToken for this operation</param>
		public Task DeleteTaskAsync(string id, bool deleteHistory, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation(ct);
				// Deleting an unknown id throws rather than being ignored. Only the current state
				// is kept, so deleteHistory changes nothing here.
				if (!m_store.Remove(id)) throw new ArgumentException("id does not exists", nameof(id));
			}
			return Task.CompletedTask;
		}

		/// <summary>Enumerate all known tasks, and their current state</summary>
		/// <param name="ct">CancellationToken for this operation</param>
		/// <returns>Dictionary of all tasks, indexed by task id</returns>
		/// <remarks>One should avoid calling this method on a system that has lots of tasks stored, as it can have dramatic consequences on performance and resource usage.</remarks>
		public Task<IDictionary<string, JsonObject>> ListTasksAsync(CancellationToken ct)
		{
			ThrowIfDisposed();
			lock (m_lock)
			{
				if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation<IDictionary<string, JsonObject>>(ct);
				// Callers get a new dictionary, so they can enumerate it or change it without
				// holding the lock. The values themselves are not cloned by this copy.
				return Task.FromResult((IDictionary<string, JsonObject>)new Dictionary<string, JsonObject>(m_store, StringComparer.Ordinal));
			}
		}

		public Task FlushAsync(CancellationToken ct)
		{
			ThrowIfDisposed();
			if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation(ct);
			// no-op because memory store is always up-to-date
			return Task.CompletedTask;
		}

		private void ThrowIfDisposed()
		{
			if (m_disposed) throw new ObjectDisposedException(this.GetType().Name);
		}

		public void Dispose()
		{
			if (!m_disposed)
			{
				// The flag is set before clearing, so every later call that checks it throws
				// ObjectDisposedException. Calling Dispose again does nothing more.
				m_disposed = true;
				m_store.Clear();
			}
			GC.SuppressFinalize(this);
		}

		public Task<int> CountAsync(CancellationToken ct)
		{
			if (ct.IsCancellationRequested) return TaskHelpers.FromCancellation<int>(ct);
			return Task.FromResult(m_store.Count);
		}

		public Task<IList<string>> ListIdsAsync(CancellationToken ct)
		{
			lock (m_lock)
			{
				return ct.IsCancellationRequested
					? Task.FromCanceled<IList<string>>(ct)
					: Task.FromResult((IList<string>) m_store.Keys.ToList());
			}
		}

		public async Task<TaskMetadata> GetTaskMetadataAsync(string id, CancellationToken ct)
		{
			var data = await GetTaskAsync(id, ct).ConfigureAwait(false);
			// An unknown id yields default metadata instead of an exception.
			return data is not null ? new TaskMetadata(data) : default;
		}

		public Task<bool> SetTaskMetadataAsync(string id, TaskMetadata data, CancellationToken ct)
		{
			return SetTaskAsync(id, data.Properties, ct);
		}

		public async Task<IDictionary<string, TaskMetadata>> ListTaskMetadataAsync(CancellationToken ct)
		{
			var all = await ListTasksAsync(ct).ConfigureAwait(false);

			if (all == null)
			{
				return new Dictionary<string, TaskMetadata>(StringComparer.Ordinal);
			}

			return all
				.Select(kvp => new KeyValuePair<string, TaskMetadata>(kvp.Key, new TaskMetadata(kvp.Value)))
				.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
		}

		// Only the current state is kept, so there is no history: null, as the scheduler reads it.
		public Task<IList<HistoryElement>> GetGlobalHistoryAsync(CancellationToken ct) => Task.FromResult<IList<HistoryElement>>(null);

		public Task<IList<JsonObject>> GetTaskHistoryAsync(string id, CancellationToken ct) => Task.FromResult<IList<JsonObject>>(null);

		public Task<IList<TaskMetadata>> GetTaskHistoryMetadataAsync(string id, CancellationToken ct) => Task.FromResult<IList<TaskMetadata>>(null);

	}

}
