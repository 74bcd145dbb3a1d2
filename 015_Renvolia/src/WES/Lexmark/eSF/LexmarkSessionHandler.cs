using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Java;

namespace Renvolia.WES.Lexmark.eSF
{
	/// <summary>
	/// Session handler of a Lexmark eSF device (and of the devices that share its embedded platform), which talks to it through a <see cref="LexmarkDevice"/>
	/// </summary>
	public class LexmarkSessionHandler : WesJavaSessionHandler
	{
		public new EsfWesInstance WesInstance => (EsfWesInstance) base.WesInstance;

		protected LexmarkSessionHandler(JobQueue queue, string netPodId, EsfWesInstance instance)
			: base(queue, netPodId, instance)
		{
		}

		/// <summary>The queue id is passed as the net pod id; a null queue fails the contract check</summary>
		public static LexmarkSessionHandler CreateFromQueue(JobQueue queue, EsfWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			return new LexmarkSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesLexmarkESF;

		protected override WesJavaDevice CreateJavaDevice()
		{
			return new LexmarkDevice(Queue, WesInstance);
		}

		/// <summary>The code names no format for the accounting log of a Lexmark device</summary>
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
