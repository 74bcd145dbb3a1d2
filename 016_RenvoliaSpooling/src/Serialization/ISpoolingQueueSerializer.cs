/*
 * Stores one queue's ticket ids under its Id: it can list them all, add or remove one by ticketId,
 * or clear them all.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Spooling.Serialization
{
    public interface ISpoolingQueueSerializer
    {
        string Id { get; }

        Task<IList<string>> GetAllTickets(CancellationToken ct);
        Task AddItem(string ticketId, CancellationToken ct);
        Task RemoveItem(string ticketId, CancellationToken ct);
        Task RemoveEverythingAsync(CancellationToken ct);
    }
}
