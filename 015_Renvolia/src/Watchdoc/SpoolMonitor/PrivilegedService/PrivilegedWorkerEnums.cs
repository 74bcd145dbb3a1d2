/*
 * Ticket statuses with explicit values that skip 3, 4, 8 and 9, plus the kinds of manager client.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	public enum PrivilegedWorkerTicketStatus
	{
		Created = 0, Moved = 1, QueueFailed = 2, Retrying = 5, Error = 6, ColdStorage = 7, Queued = 10, Sending = 11, Sent = 12
	}

	public enum PrivilegedWorkerManagerClientTypes
	{
		Http,
		Fake
	}
}
