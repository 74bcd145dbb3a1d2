/*
 * Keeps an in-memory list of request performance trackers and also forwards each one to an
 * MvcPerformanceDumper. Init must run before any tracker is added, because it creates the list,
 * subscribes to the data logger's LevelReset event and starts the dumper's recording. On each
 * reset the list is emptied and the dumper writes out what it has gathered. Adding, resetting and
 * the PrintApi summary take a lock on the manager, so a summary never reads the list while it
 * changes.
 */
using System.Collections.Generic;
using Renvolia.Diagnostics;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance
{
	using System;
	using System.Linq;
	using System.Web.Routing;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;

	public class MvcPerformanceManager
	{
		#region Private Members ...

		private static readonly SiouxSink Sioux = new("MVCPM", "WatchdocContext");

		private List<PerformanceTrackerBase> PerformanceTrackers { get; set; }

		private IClock Clock { get; set; }

		private WatchdocContext Watchdoc { get; set; }

		private MvcPerformanceDumper Dumper { get; set; }

		#endregion

		#region Public Methods ...

		/// <summary>
		/// The clock defaults to the system clock and is shared with the dumper, so both time their
		/// recordings from the same source.
		/// </summary>
		public MvcPerformanceManager(WatchdocContext watchdoc, IClock? clock = null)
		{
			this.Watchdoc = watchdoc;
			this.Clock = clock ?? SystemClock.Instance;
			this.Dumper = new MvcPerformanceDumper(this.Watchdoc, this.Clock);
		}

		public void Init()
		{
			if (Sioux.IsDebug) Sioux.Debug("Initializing MVC Performance Manager");
			this.PerformanceTrackers = new List<PerformanceTrackerBase>();
			this.Watchdoc.DataLogger.LevelReset += this.DataLogger_LevelReset;
			this.Dumper.Init();
		}

		/// <summary>
		/// Runs on each data logger level reset. It empties the tracker list and triggers a dump,
		/// so every PrintApi summary covers only the time since the last reset.
		/// </summary>
		private void DataLogger_LevelReset(object? sender, EventArgs e)
		{
			lock (this)
			{
				if (Sioux.IsProfile) Sioux.Profile("Resetting MVC Performance Trackers");
				this.PerformanceTrackers.Clear();
				// Under the same lock, so the dumper's counters are not swapped while a tracker is
				// added; the dump itself is written by a background task.
				this.Dumper.Dump();
			}
		}

		/// <summary>
		/// Empties the list and the dumper's buffers.
		/// </summary>
		public void Shutdown()
		{
			if (Sioux.IsProfile) Sioux.Profile("Shutting down MVC Performance Manager");
			this.PerformanceTrackers.Clear();
			this.Dumper.Shutdown();
		}

		public void AddPerformanceTracker(PerformanceTrackerBase tracker)
		{
			lock (this)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Adding PerformanceTracker : {tracker}");
				this.PerformanceTrackers.Add(tracker);
				this.Dumper.AddTracker(tracker);
			}
		}

		/// <summary>
		/// Copies the PrintApi trackers under the lock and then aggregates outside it, so a slow
		/// summary does not block new trackers.
		/// </summary>
		public PrintApiPerformanceStats PrintApiPerformances()
		{
			PrintApiPerformanceStats stats = new PrintApiPerformanceStats();

			List<PrintApiPerformanceTracker> trackers;
			lock (this)
			{
				trackers = this.PerformanceTrackers.OfType<PrintApiPerformanceTracker>().ToList();
			}

			// These dictionaries act as sets: only their keys are counted and the stored values
			// are ignored.
			var users = new Dictionary<string,string>();
			var devices = new Dictionary<string,string>();
			var deviceTypes = new Dictionary<string, Dictionary<string, int>>();

			foreach (var tracker in trackers)
			{
				stats.Calls++;
				stats.SizeIn += tracker.RequestContentLength ?? 0;
				stats.SizeOut += tracker.ResponseContentLength ?? 0;

				if (!string.IsNullOrEmpty(tracker.User))
					users[tracker.User] = "";

				if (!string.IsNullOrEmpty(tracker.Device))
					devices[tracker.Device] = "";

				// A tracker counts toward version statistics only when it has both a device type
				// and a version, and each pair's occurrences are tallied.
				if (!string.IsNullOrEmpty(tracker.DeviceType) && !string.IsNullOrEmpty(tracker.DeviceVersion))
				{
					bool @new = false;
					Dictionary<string, int> deviceType;
					int deviceCount = 0;
					if (deviceTypes.TryGetValue(tracker.DeviceType, out deviceType))
					{
						deviceType.TryGetValue(tracker.DeviceVersion, out deviceCount);
					}
					else
					{
						deviceType = new Dictionary<string, int>();
						@new = true;
					}

					deviceCount++;
					deviceType[tracker.DeviceVersion] = deviceCount;
	
					if (@new)
					{
						deviceTypes.Add(tracker.DeviceType, deviceType);
					}
				}

			}

			stats.DistinctUsers = users.Keys.Count;
			stats.DistinctDevices = devices.Keys.Count;

			// Within each device type, the version that is greatest by string ordering counts as
			// current, and calls from every other version add to the outdated count. For example,
			// {"2.0": 4, "1.5": 3} gives 3.
			int outdated = 0;
			foreach (var key in deviceTypes.Keys)
			{
				string maxKey = deviceTypes[key].Keys.Max();
				outdated += deviceTypes[key].Where(kvp => kvp.Key != maxKey).Sum(kvp => kvp.Value);
			}

			stats.OutdatedClients = outdated;

			return stats;
		}

		#endregion
	}

	/// <summary>
	/// Summary of the PrintApi calls recorded since the last reset. SizeIn and SizeOut sum the
	/// content lengths, counting a missing length as 0.
	/// </summary>
	public sealed class PrintApiPerformanceStats
	{
		#region Public Properties ...

		public int Calls { get; set; }

		public long SizeIn { get; set; }

		public long SizeOut { get; set; }

		public int DistinctUsers { get; set; }

		public int DistinctDevices { get; set; }

		public int OutdatedClients { get; set; }

		#endregion
	}
}
