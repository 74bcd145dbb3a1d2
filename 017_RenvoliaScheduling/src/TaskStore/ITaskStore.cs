using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Scheduling.Core;
using Renvolia.Serialization.Json;

namespace Renvolia.Scheduling.TaskStore
{
	public interface ITaskStore : IDisposable
	{
		Task<JsonObject> GetTaskAsync(string id, CancellationToken ct);

		/// <summary>
		/// EventScheduler treats a result whose Properties is null as no record and skips the run.
		/// </summary>
		Task<TaskMetadata> GetTaskMetadataAsync(string id, CancellationToken ct);

		/// <returns>True iff successfull</returns>
		Task<bool> SetTaskAsync(string id, JsonObject data, CancellationToken ct);

		/// <returns>True iff successfull</returns>
		Task<bool> SetTaskMetadataAsync(string id, TaskMetadata data, CancellationToken ct);

		/// <summary>
		/// EventScheduler passes false, keeping the history of deleted tasks.
		/// </summary>
		Task DeleteTaskAsync(string id, bool deleteHistory, CancellationToken ct);


		/// <returns>count of tasks</returns>
		Task<int> CountAsync(CancellationToken ct);


		Task<IList<string>> ListIdsAsync(CancellationToken ct);

		Task<IDictionary<string, JsonObject>> ListTasksAsync(CancellationToken ct);

		/// <summary>
		/// Read once in StartAsync. Entries built from it carry no delegates until
		/// ScheduleTaskAsync supplies them.
		/// </summary>
		Task<IDictionary<string, TaskMetadata>> ListTaskMetadataAsync(CancellationToken ct);


		/// <summary>List the tasks which currently are not working properly or have properties to report</summary>
		/// <returns>List of History elements for each task</returns>
		Task<IList<HistoryElement>> GetGlobalHistoryAsync(CancellationToken ct);


		/// <summary>List the history of a given task</summary>
		/// <returns>List of the history objects, oldest to newest</returns>
		Task<IList<JsonObject>> GetTaskHistoryAsync(string id, CancellationToken ct);
		Task<IList<TaskMetadata>> GetTaskHistoryMetadataAsync(string id, CancellationToken ct);

		/// <summary>Called when the scheduler stops, so that we can write back in-memory data to disk/db</summary>
		Task FlushAsync(CancellationToken ct);
	}
}
