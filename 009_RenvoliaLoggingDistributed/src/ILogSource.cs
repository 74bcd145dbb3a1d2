/*
 * Contract for one named log stream: it exposes date and identifier bounds, serves its metadata,
 * chunks by identifier and per-period buckets, reads and appends logs, and takes a callback
 * registration that returns an IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;

namespace Renvolia.Logging.Distributed
{
	public interface ILogSource
	{

		string Id { get; }

		DateTime MinLogDate { get; }

		int MinLogIdentifier { get; }

		DateTime MaxLogDate { get; }

		int MaxLogIdentifier { get; }

		Task<SourceMetaData> GetMetaDataAsync(CancellationToken ct);

		Task<Chunk> GetChunkAsync(int cid, CancellationToken ct);

		Task<List<Bucket>> GetBucketsAsync(OffsetDateTime start, OffsetDateTime end, CancellationToken ct);

		Task<List<Log>> GetLogsAsync(int from, int limit, CancellationToken ct);

		Task AppendLogAsync(IEnumerable<Log> logs, CancellationToken ct);

		IDisposable Subscribe(Action<ILogSource, int> callback);

	}

}
