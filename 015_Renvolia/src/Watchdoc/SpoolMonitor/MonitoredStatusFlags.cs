namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>
	/// Independent settable flags: nothing here keeps Online, Starting and Stopping consistent with
	/// each other.
	/// </summary>
	public sealed class MonitoredStatusFlags
	{
		public bool Online { get; set; }
		public bool Starting { get; set; }
		public bool Stopping { get; set; }

		public bool SpoolerIsOnline { get; set; }
		public bool StatsIsOnline { get; set; }
		public bool BankIsOnline { get; set; }

		public bool SpoolerIsRestarting { get; set; }

		/// <summary>The queues run: the spooler is online and not restarting</summary>
		public bool AreQueuesOnline => this.SpoolerIsOnline && !this.SpoolerIsRestarting;

		public bool JsonDbIsOnline { get; set; }
		/// <summary>The spooler has requested a machine restart, stored for alert after restart</summary>
		internal bool SpoolerRebootRequested { get; set; }

		public int DurationOffline { get; set; }
	}
}
