/*
 * Top-level telemetry for one server, combining its Watchdoc and hardware models, queue list and
 * spooler, with a liveness check based on LastSeen.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;
	using System.Collections.Generic;

	public sealed class ServerModel
	{
		public ServerModel() { }

		/// <summary>
		/// Nested models and the Queues list are assigned by reference, so the copy shares them
		/// with the source.
		/// </summary>
		public ServerModel(ServerModel source)
		{
			this.Guid = source.Guid;
			this.LastSeen = source.LastSeen;
			this.TotalQueues = source.TotalQueues;
			this.Hardware = source.Hardware;
			this.Watchdoc = source.Watchdoc;
			this.Queues = source.Queues;
			this.Spooler = source.Spooler;
			this.IsMailBox = source.IsMailBox;
		}

		public DateTime LastSeen { get; set; }
		public DateTimeOffset? SystemClock { get; set; }
		public string Guid { get; set; }
		public long TotalQueues { get; set; }
		public WatchdocModel Watchdoc { get; set; }
		public HardwareModel Hardware { get; set; }
		public List<QueueModel> Queues { get; set; }
		public SpoolerModel Spooler { get; set; }
		public bool IsMailBox { get; set; }

		/// <summary>
		/// The comparison is strict: with LastSeen 10:00 and a 5-minute delay, the server is alive
		/// at 10:04 but not at 10:05.
		/// </summary>
		public bool IsAlive(TimeSpan delay) { return DateTime.Now.Subtract(this.LastSeen) < delay; }
	}
}
