/*
 * Stores XML queue configurations per server with ETags: read one or all, update with a version
 * and ETag, remove queues, or list them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.Ticketing
{
	using System.Data.Common;
	using System.Threading;

	public interface IQueueConfigStore
	{
		/// <summary>
		/// Both reads return ValueTask, which must be awaited only once.
		/// </summary>
		ValueTask<(string ServerId, string ETag, string Config)> GetQueueConfig(string queueId, string etag, CancellationToken ct);
		/// <summary>
		/// since defaults to null; a Time comes back alongside the queues.
		/// </summary>
		ValueTask<(DateTime Time, List<(string Id, string ServerId, string ETag, string Config)> Queues)> GetAllQueuesConfig(CancellationToken ct, string serverExcluded, DateTime? since = null);

		Task<bool> UpdateQueueConfig(
			string queueId,
			string serverId,
			long version,
			string etag,
			string xmlConfig,
			bool forceUpdate,
			CancellationToken ct);

		Task RemoveQueues(
			string serverId,
			IEnumerable<string> queueIds,
			CancellationToken ct);

		Task<List<string>> ListServerQueues(string serverId, CancellationToken ct);
		Task<List<string>> ListQueues(CancellationToken ct);
	}
}
