/*
 * Builds an IPP sender whose secure flag is set only for the Ipps protocol, initializes it from
 * the queue config, then copies the timeout-profiling flag onto it.
 */
namespace Renvolia.Spooling.SpoolSenders
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Spooling.IPP.Transport;
	using Renvolia.Watchdoc.Printing;

	public sealed class IppSenderProvider : ISpoolSenderProvider
	{
		public bool ProfileTimeouts { get; set; }
		public IppClientFactory Factory { get; set; }

		public async Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct)
		{
			var sender = new IppSender(protocol == SendSpoolProtocol.Ipps, sendTimeout, this.Factory);
			await sender.Init(config, ct);
			sender.ProfileSending = this.ProfileTimeouts;
			return sender;
		}
	}

}
