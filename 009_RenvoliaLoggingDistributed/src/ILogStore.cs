/*
 * Contract for a collection of log sources addressed by string id: fetch or create, list and
 * remove them, gather every source's metadata, and read one source's buckets over a time range.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;

namespace Renvolia.Logging.Distributed
{
	public interface ILogStore
	{

		Task<ILogSource> GetOrCreateSourceAsync(string id, CancellationToken ct);

		Task<List<string>> ListSources(CancellationToken ct);

		Task RemoveSource(string id, CancellationToken ct);

		Task<List<SourceMetaData>> GetMetaData(CancellationToken ct);

		Task<List<Bucket>> GetBuckets(string id, OffsetDateTime start, OffsetDateTime end, CancellationToken ct);

	}
}
