/*
 * Client contract: an Init whose options default to null, and an async send of a ticket's stream
 * that yields a PrivilegedWorkResult.
 */
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients
{
	using System.IO;
	using System.Threading;

	public interface IPrivilegedWorkerClient
	{
		void Init(PrivilegedWorkerClientOptions options = null);
		Task<PrivilegedWorkResult> SendFileAsync(PrivilegedWorkerNotificationManager notificationManager, Stream stream, PrivilegedWorkerTicket ticket, CancellationToken ct);
	}
}
