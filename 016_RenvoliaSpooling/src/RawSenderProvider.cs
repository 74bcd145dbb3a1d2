/*
 * Builds an initialized RawSender and copies ProfileTimeouts onto it once Init has finished.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Watchdoc.Printing;
using System.Threading;

namespace Renvolia.Spooling
{

	public class RawSenderProvider: ISpoolSenderProvider
	{

		public bool ProfileTimeouts { get; set; } = false;

		public async Task<SpoolSender> CreateSender(SendSpoolProtocol protocol, TimeSpan sendTimeout, SpoolingQueueConfig config, CancellationToken ct)
		{
			// The protocol argument is not used; sendTimeout and null are passed to the RawSender
			// constructor.
			var sender = new RawSender(sendTimeout, null);
			await sender.Init(config, ct);
			sender.ProfileSending = ProfileTimeouts;
			return sender;
		}

	}

}
