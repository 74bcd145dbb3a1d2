/*
 * Holds the MonitoredValue counters and gauges that the spool monitor logs, grouped into process
 * load averages, job counts per period, periodic server values, spooler API figures and one W.E.S.
 * API figure. Each member is assigned from outside and may be left null. The three job callbacks
 * are the only logic here: each adds one to a document counter and the job's logical page count to
 * the matching page counter, skipping any counter that has not been assigned.
 */
using Renvolia.Memory;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Logging;
using DateTime = System.DateTime;
using DateTimeKind = System.DateTimeKind;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>Contains all statistics values to log</summary>
	public sealed class MonitoredStatistics
	{
		#region Average Load of Processes ...

		/// <summary>
		/// Unlike the other statistics, the four load averages are public fields rather than
		/// properties.
		/// </summary>
		public MonitoredValue StatsWatchdocLoadAverage;

		public MonitoredValue StatsSpoolerLoadAverage;

		public MonitoredValue StatsSqlLoadAverage;

		public MonitoredValue StatsLdapLoadAverage;

		#endregion

		#region Periodic Job Counts ...

		public MonitoredValue StatsDocsSpooled { get; set; }

		public MonitoredValue StatsDocsPrinted { get; set; }

		public MonitoredValue StatsDocsDeleted { get; set; }

		public MonitoredValue StatsPagesSpooled { get; set; }

		public MonitoredValue StatsPagesPrinted { get; set; }

		public MonitoredValue StatsPagesDeleted { get; set; }

		/// <summary>
		/// Example: a spooled 12-page job adds 1 to StatsDocsSpooled and 12 to StatsPagesSpooled;
		/// if either counter is null, only that update is skipped, without error.
		/// </summary>
		public void OnJobSpooled(int logicalPages)
		{
			this.StatsDocsSpooled?.Inc();
			this.StatsPagesSpooled?.Inc(logicalPages);
		}

		public void OnJobPrinted(int logicalPages)
		{
			this.StatsDocsPrinted?.Inc();
			this.StatsPagesPrinted?.Inc(logicalPages);
		}

		public void OnJobDeleted(int logicalPages)
		{
			this.StatsDocsDeleted?.Inc();
			this.StatsPagesDeleted?.Inc(logicalPages);
		}
		#endregion

		#region Periodic values ...

		/// <summary>Amount of memory used by the server</summary>
		public MonitoredValue StatsServerMemory { get; set; }

		/// <summary>Amount of time spent by the Watchdoc Server since startup</summary>
		public MonitoredValue StatsServerUptime { get; set; }

		/// <summary>Amount of SQL Queries</summary>
		public MonitoredValue StatsServerSQLQueries { get; set; }

		public MonitoredValue StatsSpoolDiskFree { get; set; }

		public MonitoredValue StatsStations { get; set; }

		public MonitoredValue StatsFreeMemory { get; set; }

		public MonitoredValue StatsLoadAverage { get; set; }

		public MonitoredValue StatsQueuedJobs { get; set; }
		#endregion

		#region Spooler API ...

		public MonitoredValue StatsPrintApiCalls { get; set; }

		public MonitoredValue StatsPrintApiSizeIn { get; set; }

		public MonitoredValue StatsPrintApiSizeOut { get; set; }

		public MonitoredValue StatsPrintApiDistinctUsers { get; set; }

		public MonitoredValue StatsPrintApiDistinctDevices { get; set; }

		public MonitoredValue StatsPrintApiOutdatedClients { get; set; }
		#endregion

		#region W.E.S. API ...

		public MonitoredValue StatsWesAuth { get; set; }

		#endregion

	}

}
