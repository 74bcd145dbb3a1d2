/*
 * Canon MEAP configuration for WES Java devices; each queue gets a session handler from
 * CanonSessionHandler.
 */
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;

namespace Renvolia.WES.Canon.Meap
{
	/// <summary>
	/// Configuration d'un périphérique WES JaVa
	/// </summary>
	public sealed class MeapWesInstance : WesJavaInstance
	{
		public MeapWesInstance(WatchdocContext context, string id) 
			: base(context, id)
		{
		}

		/// <summary>
		/// The handler is bound to both the queue and this instance.
		/// </summary>
		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return CanonSessionHandler.CreateFromQueue(queue, this);
		}

	}
}
