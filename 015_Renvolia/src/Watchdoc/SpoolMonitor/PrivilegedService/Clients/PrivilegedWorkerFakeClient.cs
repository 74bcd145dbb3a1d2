/*
 * Test double for the worker client that does no transport: Init passes the given options, or
 * fresh defaults when null, to OnInit, and SendFileAsync runs OnSendFileAsync on the thread pool
 * and returns its result.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;

	public class PrivilegedWorkerFakeClient : IPrivilegedWorkerClient
	{

		public Action<PrivilegedWorkerClientOptions>? OnInit;

		public Func<PrivilegedWorkerNotificationManager, Stream, PrivilegedWorkerTicket, CancellationToken, PrivilegedWorkResult>? OnSendFileAsync;

		public void Init(PrivilegedWorkerClientOptions? options = null)
		{
			this.OnInit?.Invoke(options ?? new PrivilegedWorkerClientOptions());
		}

		public Task<PrivilegedWorkResult> SendFileAsync(PrivilegedWorkerNotificationManager notificationManager, Stream stream, PrivilegedWorkerTicket ticket, CancellationToken ct)
		{
			return Task.Run(() =>
			{
				// Without a callback the result is a non-retryable failure, because the
				// initializer overrides the CanRetry value of true that the message constructor
				// sets.
				var result = this.OnSendFileAsync?.Invoke(notificationManager, stream, ticket, ct) ?? new PrivilegedWorkResult("No callback specified!")
				{
					IsSuccess = false,
					CanRetry = false
				};

				return result;
			});
		}

	}
}
