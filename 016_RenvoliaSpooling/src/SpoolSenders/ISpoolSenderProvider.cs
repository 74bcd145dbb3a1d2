/*
 * Asynchronously builds a SpoolSender from a protocol, a send timeout and a queue config.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.SpoolSenders
{
    public interface ISpoolSenderProvider
    {
        Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct);

    }
}
