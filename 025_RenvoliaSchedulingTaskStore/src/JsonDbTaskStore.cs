namespace Renvolia.Scheduling.TaskStore
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics;
	using Renvolia.Scheduling.Core;
	using Renvolia.Serialization.Json;
	using Renvolia.Data.JsonDb;
	using Renvolia.Tools;

	/// <summary>Task Store using a Renvolia.JsonDb database</summary>
	public sealed class JsonDbTaskStore : ITaskStore, IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", "JsonDbTaskStore");

		/// <summary>Returns true if the local history must be stored, false otherwise</summary>
		public bool StoreTaskHistory { get; set; }

		/// <summary>Returns the maximum number of entries in the local history</summary>
		public int NbTaskHistory { get; set; }

		/// <summary>Returns true if the global history must be stored, false otherwise</summary>
		public bool StoreGlobalHistory { get; set; }

		/// <summary>Returns the maximum number of entries in the global history</summary>
		public int NbGlobalHistory { get; set; }

		/// <summary> Database hosting the tasks </summary>
		public JsonDatabase Database { get; private set; }

		/// <summary>Creates an empty database using the default data folder</summary>
		public JsonDbTaskStore()
			: this(storeTaskHistory: true, nbTaskHistory: 20, storeGlobalHistory: true, nbGlobalHistory: 1000, path: null, inMemory: false, resolver: null)
		{ }

		/// <summary>Initializes the Scheduler Store using a JsonDb database</summary>
		/// <param name="storeTaskHistory">If true, all executions of a task will be logged (Ex: 20 executions of task A). The number of entries must be specified in <paramref name="nbTaskHistory"/></param>
		/// <param name="nbTaskHistory">Number of local entries (if local history is enabled in <paramref name="storeTaskHistory"/>)</param>
		/// <param name="storeGlobalHistory">If true, all executions of all tasks will be logged (Ex: 2 executions of task A and 1 execution of task B can lead to A,A,B). The number of entries must be specified in <paramref name="nbGlobalHistory"/></param>
		/// <param name="nbGlobalHistory">Number of global entries (if global history is enabled in <paramref name="storeGlobalHistory"/>)</param>
		/// <param name="path">File that will contain the tasks (if empty, defaults to %data%)</param>
		/// <param name="inMemory">If true, data will be stored in memory (no file IO). If false, data will be stored on disk</param>
		/// <param name="resolver">Optional Type resolver used to serialize/deserialize task data, or <see langword="null"/> if we can only deal with <see cref="JsonValue"/> instances.</param>
		public JsonDbTaskStore(bool storeTaskHistory, int nbTaskHistory, bool storeGlobalHistory, int nbGlobalHistory, string path, bool inMemory = false, CrystalJsonTypeResolver resolver = null)
		{
			if (string.IsNullOrEmpty(path))
			{ // null or empty ? we will take the %data% folder
				path = "%data%";
			}

			// The path is mapped even when inMemory is true. In that case it is not used, because
			// the memory configuration ignores it.
			path = PathEnv.MapPath(path);

			this.StoreGlobalHistory = storeGlobalHistory;
			this.StoreTaskHistory = storeTaskHistory;
			this.NbTaskHistory = nbTaskHistory;
			this.NbGlobalHistory = nbGlobalHistory;

			JsonDbConfiguration configuration = inMemory
				? JsonDbMemoryConfiguration.Empty()
				: JsonDbDiskConfiguration.FromPath(path, false);
			configuration.DefaultResolver = resolver;
			// Enums are stored by name, so reordering enum members does not change how stored
			// statuses read back.
			configuration.JsonSettings = CrystalJsonSettings.JsonCompact.WithEnumAsStrings();

			JsonDatabase db = null;
			try
			{
				// Use a transient instance because we don't know how long a SIoC instance will live, so we are the one managing it directly
				db = new JsonDatabase(name: "Tasks", configuration: configuration);
				db.Open();
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				// Disposes a database that was created but failed to open, so its resources are
				// not leaked. The bare throw keeps the original stack trace.
				db?.Dispose();
				throw;
			}

			this.Database = db;
		}

		public Task ClearAll(bool everythingWillBeLostForever, CancellationToken ct)
		{
			return this.Database.DeleteEverythingAsync(everythingWillBeLostForever, ct);
		}

		/// <summary>Return all the details of a specified task</summary>
		/// <param name="id">Id of the task whose details are searched</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the WorkItem data if found, otherwise <see langword="null"/></returns>
		public async Task<JsonObject> GetTaskAsync(string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			ct.ThrowIfCancellationRequested();

			var task = String.Format(Tokens.TaskLastExec, id);

			try
			{
				return await this.Database.GetAsync<JsonObject>(task, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				// A corrupt database is wiped entirely, including every task, the id list and all
				// histories. The caller then sees the task as missing.
				await this.Database.DeleteEverythingAsync(true, ct).ConfigureAwait(false);
				return null;
			}
		}

		/// <summary>Return all the details of a specified task</summary>
		/// <param name="id">Id of the task whose details are searched</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the WorkItem data if found, otherwise <see langword="null"/></returns>
		public async Task<TaskMetadata> GetTaskMetadataAsync(string id, CancellationToken ct)
		{
			var obj = await this.GetTaskAsync(id, ct).ConfigureAwait(false);
			return obj != null ? new TaskMetadata(obj) : default;
		}

		/// <summary>Set the details of a specified task</summary>
		/// <param name="id">Id of the task whose details will be set</param>
		/// <param name="data">Data of the task</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Returns true once the task is stored</returns>
		public Task<bool> SetTaskAsync(string id, JsonObject data, CancellationToken ct)
		{
			Contract.NotNull(data, nameof(data));

			return this.SetTaskMetadataAsync(id, new TaskMetadata(data), ct);
		}

		/// <summary>Set the details of a specified task</summary>
		/// <param name="id">Id of the task whose details will be set</param>
		/// <param name="data">Data of the task</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Returns true once the task is stored</returns>
		public async Task<bool> SetTaskMetadataAsync(string id, TaskMetadata data, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			ct.ThrowIfCancellationRequested();

			var task = String.Format(Tokens.TaskLastExec, id);

			bool exists;
			try
			{
				exists = await this.Database.ExistsAsync(task, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				// After the wipe the task counts as new, so it is re-added to the id list below
				// and no history is written for this run.
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				exists = false;
			}

			if (!exists)
			{
				if (Sioux.IsInfo) Sioux.Info($"Adding the task {id} in the tasks.json file.");

				try
				{
					await this.Database.ListAddAsync(Tokens.Tasks, id, ct).ConfigureAwait(false);
				}
				catch (JsonDbException)
				{
					await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				}
			}

			// History is recorded only for a task that was already stored. The first call for an
			// id only registers it, and so does a call right after a corruption wipe, since exists
			// is then false.
			if (exists && this.StoreGlobalHistory)
			{
				var elt = new HistoryElement
				{
					Duration = data.ExecDuration,
					ExecTime = data.ExecInstant,
					Id = data.Id,
					Status = data.ExecStatus
				};

				await ComputeGlobalHistoryAsync(elt, ct).ConfigureAwait(false);
			}

			// A null HistorizeData counts as true. A per-task MaxNbEntryStored can only lower the
			// cap, since ComputeTaskHistory takes the minimum with NbTaskHistory.
			if (exists && this.StoreTaskHistory && (data.HistorizeData ?? true))
			{
				int max = NbTaskHistory;
				if (data.MaxNbEntryStored != null)
				{
					max = data.MaxNbEntryStored.Value;
				}

				await ComputeTaskHistory(id, max, ct).ConfigureAwait(false);
			}

			// This write must stay after both history steps, because ComputeTaskHistory archives
			// the LastExec value already stored, which is the previous run. Moving it earlier
			// would archive the current run and lose the previous one.
			await this.Database.SetAsync(task, data.Properties, ct).ConfigureAwait(false);

			return true;
		}

		/// <summary>Delete the details (and optionally the history) of a task</summary>
		/// <param name="id">Id of the task whose data must be deleted</param>
		/// <param name="deleteHistory">If true, delete the local history of the task, otherwise keep it</param>
		/// <param name="ct">Token used to stop the task</param>
		public async Task DeleteTaskAsync(string id, bool deleteHistory, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			var task = String.Format(Tokens.TaskLastExec, id);

			try
			{
				await this.Database.DeleteAsync(task, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				await Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
			}

			try
			{
				await this.Database.ListRemoveAsync(Tokens.Tasks, id, ct: ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				await Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
			}

			if (deleteHistory)
			{
				var hist = string.Format(Tokens.TaskHistory, id);
				try
				{
					await this.Database.DeleteAsync(hist, ct).ConfigureAwait(false);
				}
				catch (JsonDbException)
				{
					await this.Database.DeleteEverythingAsync(true, ct);
				}
			}
		}

		public async Task<int> CountAsync(CancellationToken ct)
		{
			var lst = await this.ListIdsAsync(ct).ConfigureAwait(false);
			// Both a missing list and a wipe after corruption yield null here, and both count as
			// zero.
			return lst?.Count ?? 0;
		}

		/// <summary>Returns the list of all the tasks stored</summary>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the list of the ids of the installed tasks</returns>
		public async Task<IList<string>> ListIdsAsync(CancellationToken ct)
		{
			try
			{
				// This literal matches Tokens.Tasks, the key that SetTaskMetadataAsync appends ids
				// to.
				return await this.Database.GetAsync<IList<string>>("Tasks", ct);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				return null;
			}
		}

		/// <summary>Returns all the tasks in the store</summary>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing a dictionary of task name => task data</returns>
		public async Task<IDictionary<string, JsonObject>> ListTasksAsync(CancellationToken ct)
		{
			var tasks = await ListIdsAsync(ct).ConfigureAwait(false);
			if (tasks == null)
			{
				return null;
			}

			// Duplicate ids are tolerated and only logged. Iterating the distinct list keeps
			// store.Add from throwing on a repeated key.
			List<string> tasksWithoutDuplicates = tasks.Distinct().ToList();
			if (tasks.Count != tasksWithoutDuplicates.Count)
			{
				if (Sioux.IsWarning) Sioux.Warning("The same task is declared multiple times in the tasks.json file !");
			}

			ct.ThrowIfCancellationRequested();
			// Capacity uses the raw count, which may include duplicates. This only over-allocates.
			var store = new Dictionary<string, JsonObject>(tasks.Count, StringComparer.Ordinal);
			foreach (var id in tasksWithoutDuplicates)
			{
				var obj = await GetTaskAsync(id, ct).ConfigureAwait(false);
				if (obj != null)
				{
					store.Add(id, obj);
				}
				else
				{
					// An id listed in Tasks without a LastExec entry is purged from the list along
					// with its history. Only tasks that still have data are returned.
					await DeleteTaskAsync(id, true, ct).ConfigureAwait(false);
				}
			}
			return store;
		}

		public async Task<IDictionary<string, TaskMetadata>> ListTaskMetadataAsync(CancellationToken ct)
		{
			var tasks = await this.ListTasksAsync(ct).ConfigureAwait(false);
			if (tasks == null)
			{
				// Unlike ListTasksAsync, this returns an empty dictionary rather than null.
				return new Dictionary<string, TaskMetadata>(StringComparer.Ordinal);
			}

			ct.ThrowIfCancellationRequested();
			return tasks.Select((kvp) => new KeyValuePair<string, TaskMetadata>(kvp.Key, new TaskMetadata(kvp.Value))).ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);
		}

		/// <summary>Returns the global history (all tasks are logged in the same history)</summary>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the list of <see cref="HistoryElement"/> in the global history</returns>
		public async Task<IList<HistoryElement>> GetGlobalHistoryAsync(CancellationToken ct)
		{
			try
			{
				return await this.Database.GetAsync<IList<HistoryElement>>(Tokens.History, ct);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				return null;
			}
		}

		/// <summary>Returns the local history (isolated history for each task)</summary>
		/// <param name="id">Id of the task whose details are searched</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the list of <see cref="WorkItem"/> executed for the task in the local history</returns>
		public async Task<IList<JsonObject>> GetTaskHistoryAsync(string id, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			var hist = string.Format(Tokens.TaskHistory, id);

			try
			{
				return await this.Database.GetAsync<IList<JsonObject>>(hist, ct);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				return null;
			}
		}

		/// <summary>Returns the local history (isolated history for each task)</summary>
		/// <param name="id">Id of the task whose details are searched</param>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task containing the list of <see cref="WorkItem"/> executed for the task in the local history</returns>
		public async Task<IList<TaskMetadata>> GetTaskHistoryMetadataAsync(string id, CancellationToken ct)
		{
			var list = await GetTaskHistoryAsync(id, ct).ConfigureAwait(false);
			if (list == null)
			{
				return null;
			}
			ct.ThrowIfCancellationRequested();
			return list.Select((t) => new TaskMetadata(t)).ToList();
		}

		/// <summary>This method reverts the memory cache by the file cache (python et al)</summary>
		/// <param name="ct">Token used to stop the task</param>
		/// <returns>Task returned once the memory cache has been updated by the file cache</returns>
		/// <remarks>Used when nobody should write in the disk</remarks>
		public Task FlushAsync(CancellationToken ct)
		{
			// NOOP on a file cache
			return Task.CompletedTask;
		}

		public void Dispose()
		{
			this.Database?.Dispose();
			// Clearing the reference makes a second Dispose a no-op.
			this.Database = null;
		}

		private async Task ComputeTaskHistory(string id, int specificMax, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			ct.ThrowIfCancellationRequested();

			// Callers must check StoreTaskHistory before calling, because this method refuses to
			// run when it is off.
			if (!this.StoreTaskHistory)
				throw new InvalidOperationException();

			var hist = String.Format(Tokens.TaskHistory, id);

			// We can't store more than NbTaskHistory. If specificMax is set it could also be lower
			int maxKeptTasks = Math.Min(specificMax, this.NbTaskHistory);

			List<JsonObject> list;
			try
			{
				list = await this.Database.GetAsync<List<JsonObject>>(hist, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				return;
			}

			list = list ?? new List<JsonObject>();
			// A cap of zero discards every stored entry.
			if (maxKeptTasks == 0)
			{
				list.Clear();
			}

			if (list.Count > 0)
			{ // We need some free space for the entry
				// Trims down to one below the cap so the entry appended below fits. With
				// maxKeptTasks 20 and 20 stored entries, the oldest is removed, leaving 19, and
				// the append brings it back to 20.
				while (list.Count >= maxKeptTasks)
					list.RemoveAt(0);
			}

			var task = String.Format(Tokens.TaskLastExec, id);
			JsonObject lastExec;
			try
			{
				lastExec = await this.Database.GetAsync<JsonObject>(task, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				return;
			}

			// With no previous LastExec, nothing is appended and the trimmed list is not written
			// back.
			if (lastExec != null)
			{ // Store the current execution
				list.Add(lastExec);
				await this.Database.SetAsync(hist, list, ct).ConfigureAwait(false);
			}
		}

		private async Task ComputeGlobalHistoryAsync(HistoryElement elmt, CancellationToken ct)
		{
			int count;
			try
			{
				count = await this.Database.ListLengthAsync(Tokens.History, ct).ConfigureAwait(false);
			}
			catch (JsonDbException)
			{
				await this.Database.DeleteEverythingAsync(true, ct); // Delete the DB if corrupted
				// The database was just wiped, so the list is treated as empty and nothing is
				// trimmed.
				count = 0;
			}

			// Removes the oldest entries from the front before appending. With 1005 stored and
			// NbGlobalHistory 1000, remove is 5, so indices 0 to 4 go.
			var remove = count - this.NbGlobalHistory;
			if (remove > 0)
			{
				await this.Database.ListRemoveRangeAsync(Tokens.History, 0, remove, ct).ConfigureAwait(false);
			}

			await this.Database.ListAddAsync(Tokens.History, elmt, ct).ConfigureAwait(false);
		}

		private static class Tokens
		{
			public const string History = nameof(History);
			/// <summary>
			/// Format with a task id, for example "Tasks:abc:LastExec". TaskHistory follows the
			/// same pattern.
			/// </summary>
			public const string TaskLastExec = "Tasks:{0}:LastExec";
			public const string TaskHistory = "Tasks:{0}:History";
			public const string TasksMask = "Tasks:*";
			public const string Tasks = nameof(Tasks);
		}

	}
}
