/*
 * Creates an LprSender with the given send timeout, awaits its initialization from the queue
 * config, then copies ProfileTimeouts into the sender's ProfileSending flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Watchdoc.Printing;

namespace Renvolia.Spooling
{
	public class LprSenderProvider : ISpoolSenderProvider
	{
		public bool ProfileTimeouts { get; set; }

		public async Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct)
		{
			var sender = new LprSender(sendTimeout, null);

			await sender.Init(config, ct);

			sender.ProfileSending = ProfileTimeouts;

			return sender;
		}
	}
}
