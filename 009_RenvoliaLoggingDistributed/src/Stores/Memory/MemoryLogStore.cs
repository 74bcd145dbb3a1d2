/*
 * Keeps log sources in a list in insertion order and answers each store query by scanning it for
 * the first source whose Id equals the requested one; AddSource is the only way sources are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Renvolia.Logging.Distributed.Stores.Memory;

namespace Renvolia.Logging.Distributed.Stores.Memory
{
	public class MemoryLogStore : ILogStore
	{
		public const int CHUNKSIZE = 1000;

		private List<ILogSource> m_sources { get; } = new List<ILogSource>();

		public void AddSource(ILogSource source)
		{
			m_sources.Add(source);
		}

		public async Task<Renvolia.Logging.Distributed.Chunk> GetChunkAsync(string source, int cid, CancellationToken ct)
		{
			// With exactly one source the source argument is not compared; that source's chunk is
			// returned with Source set to the source's Id.
			if (m_sources.Count == 1)
			{
				var chunk = await m_sources[0].GetChunkAsync(cid, ct);
				if (chunk != null)
				{
					chunk.Source = m_sources[0].Id;
				}
				return chunk;
			}
			throw new NotImplementedException("Mode source multiple non implémentée");
		}

		/// <summary>
		/// Returns the first source with a matching Id, or a completed task holding null; nothing
		/// is created here.
		/// </summary>
		public Task<ILogSource> GetOrCreateSourceAsync(string id, CancellationToken ct)
		{
			foreach (var src in m_sources)
			{
				if (src.Id == id)
				{
					return Task.FromResult(src);
				}
			}
			return Task.FromResult<ILogSource>(null);
		}

		public Task<List<string>> ListSources(CancellationToken ct)
		{
			return Task.FromResult(m_sources.Select(src => src.Id).ToList());
		}

		public Task RemoveSource(string id, CancellationToken ct)
		{
			// Removes only the first match; an unknown id leaves the list unchanged.
			for (int i = 0; i < m_sources.Count; i++)
			{
				if (m_sources[i].Id == id)
				{
					m_sources.RemoveAt(i);
					break;
				}
			}
			return Task.CompletedTask;
		}

		public async Task<List<SourceMetaData>> GetMetaData(CancellationToken ct)
		{
			var res = new List<SourceMetaData>();
			// Sources are awaited one after another, so results follow list order.
			foreach (var src in this.m_sources)
			{
				res.Add(await src.GetMetaDataAsync(ct));
			}
			return res;
		}

		public async Task<List<Bucket>> GetBuckets(string sourceId, OffsetDateTime start, OffsetDateTime end, CancellationToken ct)
		{
			foreach (var src in m_sources)
			{
				if (src.Id == sourceId)
				{
					return await src.GetBucketsAsync(start, end, ct);
				}
			}
			// An unknown source id throws instead of giving an empty list.
			throw new InvalidOperationException("Source " + sourceId + " not found");
		}
	}
}
