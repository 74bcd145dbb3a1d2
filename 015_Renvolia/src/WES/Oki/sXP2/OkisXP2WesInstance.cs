using Renvolia.WES.Oki.sXP2;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Oki.sXP2
{

	/// <summary>Instance type creating session handlers for devices based on the Oki sXP2 platform.</summary>
	public sealed class OkisXP2WesInstance : WesInstance
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Renvolia.WES.Oki.sXP2.OkisXP2WesInstance" /> class.
		/// </summary>
		/// <param name="context">Watchdoc environment information.</param>
		/// <param name="id">Unique Id of the instance.</param>
		public OkisXP2WesInstance(WatchdocContext context, string id) : base(context, id) { }

		/// <summary>
		/// Generates an instance of a <see cref="T:WesDeviceSessionHandler" /> using the specified queue.
		/// </summary>
		/// <param name="queue">Printer queue to use for the session.</param>
		/// <returns>New Okisxp2 session handler based on the specified queue.</returns>
		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			// Each call builds a new handler bound to the given queue and to this instance.
			// Nothing is cached here, so every session gets its own handler.
			return OkisXP2SessionHandler.CreateFromQueue(queue, this);
		}
	}
}
