/*
 * Creates a Brother session handler for each job queue it is given, passing itself so the handler
 * is bound to this instance.
 */
namespace Renvolia.WES.Brother
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Configuration;
	using Renvolia.Monitoring;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Instances;

	public class BrotherWesInstance : WesInstance
	{
		public BrotherWesInstance(WatchdocContext context, string id) : base(context, id)
		{
		}

		public override WesDeviceSessionHandler CreateSessionHandler(Watchdoc.Queues.JobQueue queue)
		{
			return BrotherSessionHandler.CreateFromQueue(queue, this);
		}
	}
}
