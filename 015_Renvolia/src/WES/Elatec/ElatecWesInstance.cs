/*
 * WES instance whose session handlers for queues are Elatec ones, each tied back to this instance.
 */
namespace Renvolia.WES.Elatec
{
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;

	public class ElatecWesInstance : WesInstance
	{
		public ElatecWesInstance(WatchdocContext context, string id) : base(context, id)
		{
		}

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return ElatecSessionHandler.CreateFromQueue(queue, this);
		}
	}
}
