/*
 * Holds a ticket with its id and a retry count; the debugger display shows the id and the ticket's
 * source and destination.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService
{
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Source={" + nameof(Ticket) + "." + nameof(PrivilegedWorkerTicket.Source) + "}, Destination={" +
					 nameof(Ticket) + "." + nameof(PrivilegedWorkerTicket.Destination) + "}")]
	internal sealed class PrivilegedWorkerResult
	{
		public Guid Id { get; set; }
		public PrivilegedWorkerTicket Ticket { get; set; }
		public int RetryCount { get; set; }
	}
}
