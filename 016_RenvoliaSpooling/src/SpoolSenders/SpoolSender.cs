/*
 * Base type for spool senders. A subclass names its protocol and status, Init prepares it from a
 * queue config, and SendSpool delivers one ticket while reporting progress through an optional
 * callback. The callback takes a status, progress so far, total size and a message. A static
 * helper pings the printer address.
 */
using Renvolia.Spooling.CoreTypes;
using Renvolia.Watchdoc.Printing;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Spooling.SpoolSenders
{
	[DebuggerDisplay("{ToString(),nq}")]
	public abstract class SpoolSender : IDisposable
	{
		public abstract SendSpoolProtocol Protocol { get; }

		public abstract SenderStatus Status { get; }

		public bool ProfileSending { get; set; }

		public abstract Task Init(SpoolingQueueConfig config, CancellationToken ct);

		public abstract Task SendSpool(SpoolTicket ticket, TimeSpan sendTimeout, CancellationToken ct, Func<SpoolStatus, long, long, string, Task> reportProgress = null, bool isRetry = false);

		/// <summary>
		/// Sends one blocking ICMP ping to PrinterAddress, waiting SendTimeoutMs or 30000 ms when
		/// that is unset. The result is true only for a Success reply.
		/// </summary>
		public static bool CheckIsOnline(SpoolingQueueConfig config)
		{
			var ping = new Ping();
			var pingReply = ping.Send(config.PrinterAddress, config.SendTimeoutMs ?? 30000);
			if (pingReply == null) return false;
			return pingReply.Status == IPStatus.Success;
		}

		public abstract override string ToString();

		/// <summary>
		/// Does nothing by default; senders holding resources override it.
		/// </summary>
		public virtual void Dispose()
		{
		}
	}
}
