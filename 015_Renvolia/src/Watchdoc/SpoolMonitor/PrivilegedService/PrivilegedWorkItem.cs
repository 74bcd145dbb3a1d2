/*
 * Handle returned for an enqueued ticket: its id, a task for its latest known status, and a
 * function that subscribes to its status updates.
 */
using System;
using System.Threading.Tasks;

#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
public sealed class PrivilegedWorkItem
{
	public Task<PrivilegedWorkerDetailedStatus> LastStatus { get; set; }
	public Guid TicketId { get; set; }
	public Func<Func<PrivilegedWorkerDetailedStatus, Task>, Action<Exception>, Action, Func<PrivilegedWorkerDetailedStatus, bool>, IDisposable> Subscribe { get; set; }
}
