/*
 * Persists spooling queues through setup, listing, config updates, creation, deletion and a full
 * wipe, all async with cancellation, and the serializer can be disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.Serialization
{
    public interface ISpoolerSerialiser : IDisposable
    {
        Task Init(CancellationToken ct);
        /// <summary>
        /// Each tuple pairs a queue's QueueInfos with the serializer that holds that queue's
        /// tickets.
        /// </summary>
        Task<List<(QueueInfos info, ISpoolingQueueSerializer serialiser)>> GetAllQueues(CancellationToken ct);
        Task UpdateQueueConfig(string id, SpoolingQueueConfig config, CancellationToken ct);
        Task<ISpoolingQueueSerializer> GetOrCreateQueueSerializer(string id, SpoolingQueueConfig config, CancellationToken ct);
        Task DeleteQueue(string id, CancellationToken ct);
        Task ClearAll(CancellationToken ct);
    }
}
