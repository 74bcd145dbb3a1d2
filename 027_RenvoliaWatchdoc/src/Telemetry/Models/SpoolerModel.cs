/*
 * Describes a spooler server's host, port, secure flag and queue count, and lists each spooler
 * queue by id, host name and status.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System.Collections.Generic;

	public sealed class SpoolerModel
	{
		public string SrvHostName { get; set; }
		public int SrvPort { get; set; }
		public bool Secure { get; set; }
		public int NbQueues { get; set; }
		public List<SpoolerQueueModel> Queues { get; set; }
	}

	public sealed class SpoolerQueueModel
	{
		public string QueueId { get; set; }
		public string QueueHostName { get; set; }
		public SpoolerQueueStatus Status { get; set; }
	}
}
