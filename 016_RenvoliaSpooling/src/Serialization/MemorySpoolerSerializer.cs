/*
 * Keeps queue records in process memory, keyed by queue id in a concurrent dictionary, so nothing
 * survives a restart and Init has nothing to check. Each call that returns a queue serializer
 * builds a new MemorySpoolingQueueSerializer with its own empty ticket list. Tickets added through
 * one returned instance are therefore not seen through another.
 */
using Renvolia.Watchdoc.Printing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Spooling.Serialization
{
	public class MemorySpoolerSerializer : ISpoolerSerialiser
	{
		private readonly ConcurrentDictionary<string, QueueInfos> m_queues;

		public MemorySpoolerSerializer()
		{
			this.m_queues = new ConcurrentDictionary<string, QueueInfos>();
		}

		public void Dispose()
		{

		}

		/// <inheritdoc />
		public Task Init(CancellationToken ct)
		{
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public Task<List<(QueueInfos info, ISpoolingQueueSerializer serialiser)>> GetAllQueues(CancellationToken ct)
		{
			// Takes the stored records in dictionary order and pairs each one with a fresh
			// serializer.
			return Task.FromResult(this.m_queues.Values
				.Select(q => (q, (ISpoolingQueueSerializer)new MemorySpoolingQueueSerializer(q.QueueId, q.Config)))
				.ToList()
			);
		}

		/// <inheritdoc />
		public Task UpdateQueueConfig(string id, SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(id, nameof(id));
			Contract.NotNull(config, nameof(config));

			// Adds the record for id or overwrites the existing one.
			this.m_queues[id] = new QueueInfos() { QueueId = id, Config = config };
			return Task.CompletedTask;
		}

		public Task<ISpoolingQueueSerializer> GetOrCreateQueueSerializer(string id, SpoolingQueueConfig config, CancellationToken ct)
		{
			// GetOrAdd keeps an existing record, so a second call with another config leaves the
			// stored record unchanged. The returned serializer still uses the new config.
			this.m_queues.GetOrAdd(id, (j) => new QueueInfos() { Config = config, QueueId = j });

			return Task.FromResult((ISpoolingQueueSerializer)new MemorySpoolingQueueSerializer(id, config));
		}

		public Task DeleteQueue(string queueId, CancellationToken ct)
		{
			// An unknown id is ignored.
			this.m_queues.TryRemove(queueId, out _);
			return Task.CompletedTask;
		}

		public Task ClearAll(CancellationToken ct)
		{
			this.m_queues.Clear();
			return Task.CompletedTask;
		}
	}

}
