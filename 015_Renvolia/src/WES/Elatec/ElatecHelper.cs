/*
 * Resolves the Elatec session handler for a card reader from its IP. The context maps the IP to a
 * queue, the queue supplies its device session handler, and that handler must be an Elatec one.
 * Each failed step logs, where logging is enabled, and throws InvalidOperationException, so
 * callers never get null back.
 */
namespace Renvolia.WES.Elatec
{
	using System;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;

	public static class ElatecHelper
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "ElatecHelper");

		public static ElatecSessionHandler GetSessionHandler(WatchdocContext context, string deviceIp)
		{
			Contract.NotNull(context, nameof(context));
			if (Sioux.IsProfile) Sioux.Profile("Trying to find Queue for ELATEC Device at " + (deviceIp ?? "<null>") + "...");

			var q = context.GetQueueByNetPodId(deviceIp, false);
			if (q == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: No corresponding Queue could be found for ip='" + deviceIp + "'.");
				throw new InvalidOperationException("Invalid Configuration: No corresponding Queue could be found for ip='" + deviceIp + "'.");
			}
			if (Sioux.IsProfile) Sioux.Profile("Found Queue " + q.Id + " for ELATEC Device at " + deviceIp);
	
			var sessionHandler = q.DeviceSessionHandler;

			if (sessionHandler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find or create a session handler for queue " + q.Id);
				throw new InvalidOperationException("Invalid Configuration: Could not create OpenPlatform session handler for this device");
			}

			// A handler of another type fails the cast and ends in the "not in Elatec mode" error
			// rather than being returned as null.
			var sh = sessionHandler as ElatecSessionHandler;

			if (sh == null)
			{
				throw new InvalidOperationException("Invalid Configuration: Queue is not in Elatec mode!");
			}

			return sh;
		}
	}
}
