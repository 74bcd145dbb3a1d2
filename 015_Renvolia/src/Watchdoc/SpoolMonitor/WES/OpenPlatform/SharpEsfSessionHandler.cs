/*
 * Provides the session handler used for Sharp eSF queues. It keeps all behaviour of the Lexmark
 * eSF base handler and only changes the reported instance type. Because the constructor is
 * private, instances are created only through CreateFromQueue.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.OpenPlatform
{
	using System;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.ExpertSystem;
	using Renvolia.Security.Cryptography;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.WES;
	using Renvolia.WES.Lexmark.eSF;

	public class SharpEsfSessionHandler : LexmarkSessionHandler
	{
		private SharpEsfSessionHandler(JobQueue queue, string netPodId, EsfWesInstance instance)
			: base(queue, netPodId, instance)
		{
        }

		public override InstanceType Type
		{
			get { return InstanceType.WesSharpESF; }
		}

		public static LexmarkSessionHandler CreateFromQueue([NotNull] JobQueue queue, EsfWesInstance instance)
		{
			Contract.NotNull(queue, "queue");

			// The queue's own Id is passed to the base constructor as the net pod id, so callers
			// supply only the queue and the instance.
			return new SharpEsfSessionHandler(queue, queue.Id, instance);
		}

    }

}
