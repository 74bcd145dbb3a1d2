/*
 * Holds a queued spool job: the element pairs an id with its SpoolTicket, a SpoolerItem carrying
 * status and cancellation token, and a retry count.
 */
using System.Diagnostics;

namespace Renvolia.Spooling.CoreTypes
{

	[DebuggerDisplay("Id={Id}, Queue={Ticket.QueueId}, User={Ticket.UserName}, Title={Ticket.Title}")]
	internal sealed class SpoolerQueuedElement
	{
		public string Id { get; set; }
		public SpoolTicket Ticket { get; set; }
		public SpoolerItem Item { get; set; }
		public int RetryCount { get; set; }
	}

	[DebuggerDisplay("Id={SpoolId}, Status={Status}")]
	internal sealed class SpoolerItem
	{
		public string SpoolId { get; set; }
		public SpoolStatus Status { get; set; }
		public System.Threading.CancellationToken Cancellation { get; set; }
	}
}
