/*
 * A sender that accepts every spool without sending anything, plus a provider that creates and
 * initializes one whatever protocol is requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling.SpoolSenders
{
	public class NullSenderProvider : ISpoolSenderProvider
	{
		/// <summary>
		/// The protocol and timeout are ignored. Init completes at once, so the sender is returned
		/// ready.
		/// </summary>
		public async Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct)
		{
			var sender = new NullSender();
			await sender.Init(config, ct);
			return sender;
		}
	}

	public class NullSender : SpoolSender
	{
		public override SendSpoolProtocol Protocol => SendSpoolProtocol.None;

		/// <summary>
		/// Always Ready, since nothing is ever sent.
		/// </summary>
		public override SenderStatus Status => SenderStatus.Ready;

		public override Task Init(SpoolingQueueConfig config, CancellationToken ct)
		{
			return Task.CompletedTask;
		}

		private static readonly SiouxSink Sioux = new SiouxSink("SPLSender", "NullSender");

		/// <summary>
		/// Invokes the callback twice, PreparingToSend then Sending with 0 of the total. It returns
		/// a completed task without awaiting what the callback returns, and never reports full
		/// progress.
		/// </summary>
		public override Task SendSpool(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress = null, bool isRetry = false)
		{
			if (Sioux.IsDebug) Sioux.Debug("NullSender called for spool[" + ticket.Id + "], will not print");
			//do nothing
			reportProgress?.Invoke(SpoolStatus.PreparingToSend, 0, ticket.TotalSpoolSize, "preparing");
			reportProgress?.Invoke(SpoolStatus.Sending, 0, ticket.TotalSpoolSize, "sending");
			return Task.CompletedTask;
		}

		public override void Dispose()
		{
			//do nothing
		}

		public override string ToString()
		{
			return "NULL[]";
		}
	}
}
