/*
 * Session handler for Elatec readers, built per queue through CreateFromQueue with the queue id as
 * its net pod id. It cannot initiate logins or limit features.
 */
namespace Renvolia.WES.Elatec
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;

	public class ElatecSessionHandler : WesDeviceSessionHandler
	{
		protected ElatecSessionHandler(JobQueue queue, string netPodId, ElatecWesInstance instance) : base(queue, netPodId, instance)
		{
		}

		public static ElatecSessionHandler CreateFromQueue(JobQueue queue, ElatecWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));

			return new ElatecSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesElatec;

		public override bool CanInitiateLogin { get; } = false;

		public override bool CanLimitFeatures { get; } = false;

		public override bool IsDeviceConnected
		{
			get
			{
				// Connected means at least one action was recorded, since DateTime.MinValue counts
				// as never used.
				if (this.LastAction == DateTime.MinValue) return false;

				// Elatec is either connected or not ...
				return true;
			}
		}
	}
}
