using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Java;

namespace Renvolia.WES.Kyocera.HyPAS
{
	/// <summary>
	/// Session handler of a Kyocera HyPAS device, which talks to it through a <see cref="KyoceraDevice"/>
	/// </summary>
	public class KyoceraSessionHandler : WesJavaSessionHandler
	{
		public new HyPASWesInstance WesInstance => (HyPASWesInstance) base.WesInstance;

		protected KyoceraSessionHandler(JobQueue queue, string netPodId, HyPASWesInstance instance)
			: base(queue, netPodId, instance)
		{
		}

		/// <summary>The queue id is passed as the net pod id; a null queue fails the contract check</summary>
		public static KyoceraSessionHandler CreateFromQueue(JobQueue queue, HyPASWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			return new KyoceraSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesKyoceraHyPAS;

		protected override WesJavaDevice CreateJavaDevice()
		{
			return new KyoceraDevice(Queue, WesInstance);
		}

		/// <summary>The code names no format for the accounting log of a Kyocera device</summary>
		public override Task<IEnumerable<HALLogEntry>> ParseAccountingLog(object jsonJob, CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<IEnumerable<HALLogEntry>> ParseAccountingLogAsJson(JsonValue jsonJob, CancellationToken ct)
		{
			throw new NotSupportedException();
		}
	}
}
