/*
 * Opens and closes the "Queues" JSON database for the watchdoc context. The storage comes from the
 * cluster manager's setting: disk, SQL or memory. The services that depend on the database are
 * stored both on context properties and in the provider. StartJsonDatabase calls StopJsonDatabase
 * first, so a restart detaches and disposes the previous database before opening a new one. Two
 * periodic callbacks forward to the scheduler and to statistics. Static helpers turn percentages
 * and sizes into fixed-width status text.
 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios', 'maccatalyst', 'tvos'

using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Collections;
using Renvolia.Injection;
using Renvolia.Logging;
using Renvolia.Monitoring;
using Renvolia.Networking;
using Renvolia.Printing;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using NodaTime;
using NodaTime.Text;
using Renvolia.Watchdoc.SpoolMonitor.Configuration;
using Renvolia.Watchdoc.SpoolMonitor.Distributed;
using Renvolia.Watchdoc.SpoolMonitor.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : HAL.IWatchdocContext
	{

		internal void StartJsonDatabase(CancellationToken ct)
		{
			// Restart
			StopJsonDatabase();

			// Every case that breaks assigns config. The cases that return leave the database
			// stopped, because StopJsonDatabase has already run.
			JsonDbConfiguration config;
			switch (this.ClusterManager!.Storage)
			{
				case Watchdoc.Configuration.ClusterStorage.DISK:
				{
					// The data folder comes from the "%data%" path variable, so the disk store
					// follows wherever PathEnv maps it.
					string dbPath = PathEnv.MapPath("%data%");
					Sioux.Info($"Queues JsonDatabase will be stored on the local file system under {dbPath}");
					config = JsonDbDiskConfiguration.FromPath(dbPath);
					break;
				}
				case Watchdoc.Configuration.ClusterStorage.SQL:
				{
					var sql = this.ClusterManager.GetSqlProxy();
					// Without an SQL proxy the method returns after the earlier stop. No database
					// or dependent service is registered until a later successful start.
					if (sql == null)
					{
						if (Sioux.IsError) Sioux.Error("Cannot start the Queues JsonDatabase because the cluster storage is set to SQL but the ClusterManager doesn't have a proper SqlProxy");
						return;
					}
					Sioux.Info($"Queues JsonDatabase will use the SQL server at {sql.SecuredConnectionString}");
					// The cluster manager's cache, fuse and back-online settings are passed along
					// with the clock. So are three notification callbacks, which the configuration
					// receives for its cache, error and back-online transitions.
					config = JsonDbSqlConfiguration.UsingProvider(
						sql.Type.Family.ToString(),
						sql.ConnectionString,
						this.ClusterManager.CacheEnabled,
						this.ClusterManager.FuseDuration,
						this.ClusterManager.CacheNotificationInterval,
						this.ClusterManager.ErrorNotificationInterval,
						this.ClusterManager.DelayBeforeBackOnline,
						this.ClusterManager.NbSuccessBeforeSwitch,
						this.Clock,
						this.Notifications.SendJsonDbGoesToCache,
						this.Notifications.SendJsonDbErrorEvent,
						this.Notifications.SendJsonDbBackOnline
					);
					break;
				}
				// TEST and MEMORY share the empty in-memory configuration, so nothing is kept
				// across restarts.
				case Watchdoc.Configuration.ClusterStorage.TEST:
				case Watchdoc.Configuration.ClusterStorage.MEMORY:
				{
					Sioux.Info("Queues JsonDatabase will use the memory. All data will be reset every-time the service is restarted!");
					config = JsonDbMemoryConfiguration.Empty();
					break;
				}
				default:
				{
					// An unknown storage mode is logged as fatal and start is abandoned with no
					// database open.
					Sioux.Fatal($"Unsupported Queues JsonDatabase cluster storage mode '{this.ClusterManager.Storage.ToString()}'. Please fix the configuration!");
					return;
				}
			}

			// start the db
			var db = new JsonDatabase("Queues", config);
			db.Open();
			Sioux.Verbose("Queues JsonDatabase has been started");

			// Run a ping async
			_ = Task.Run(async () =>
			{
				var (online, message) = await db.CheckConnectionAsync(ct);
				StatusFlags.JsonDbIsOnline = online;
				if (!online && Sioux.IsWarning) Sioux.Warning($"Could not reach json database: {message}, interserver features might not work");
			});

			//store the instances
			this.JsonDbQueues = db;
			// Each dependent service is stored on the context and also swapped into the provider
			// with Replace, so anything resolving through the provider gets the instance bound to
			// this database.
			var userSettings = new UserSettingsManager(db);
			this.UserSettings = userSettings;
			this.Provider.Replace(userSettings);
			IppClientFactory?.Init(jsDb: db);

			var dwaActive = new Renvolia.WES.DistributedWesActiveSessionManager(db);
			this.WesActiveSessionManager = dwaActive;
			this.Provider.Replace(dwaActive);

			// The queue installer service receives the whole context rather than the database and
			// is not put in the provider.
			var queueInstallerService = new QueueInstallerService(this);
			this.QueueInstallerService = queueInstallerService;

			var queueNameCounter = new NameCounter(db, "Queues");
			this.QueueNameCounter = queueNameCounter;
			this.Provider.Replace(queueNameCounter);

			// The usage manager takes the user settings built above, so it must be created after
			// them.
			var queueUsage = new QueueUsageManager(this, db, userSettings, this.Clock);
			this.QueueUsageManager = queueUsage;
			this.Provider.Replace(queueUsage);
		}

		/// <summary>
		/// Calling this when nothing was started is harmless: only the online flag is cleared.
		/// Properties and provider entries are nulled before Dispose. Non-fatal exceptions are
		/// downgraded to a warning, so a failing dispose does not stop a restart.
		/// </summary>
		internal void StopJsonDatabase()
		{
			try
			{
				StatusFlags.JsonDbIsOnline = false;

				JsonDatabase? jsonDb = this.JsonDbQueues;
				if (jsonDb != null)
				{
					this.JsonDbQueues = null;

					this.UserSettings = null;
					this.Provider.Replace<UserSettingsManager?>(null);

					this.WesActiveSessionManager = null;
					this.Provider.Replace<Renvolia.WES.DistributedWesActiveSessionManager?>(null);

					this.QueueNameCounter = null;
					this.Provider.Replace<NameCounter?>(null);

					jsonDb.Dispose();
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to properly stop Queues JsonDB: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		public void PeriodicCheckSchedulerForZombies(object? state)
		{
			// The scheduler is read once into a local so the null check and the call use the same
			// instance. The state argument is ignored.
			var scheduler = this.Scheduler;
			scheduler?.CheckForZombies();
		}

		public void PeriodicStatCollectorRefreshCache(object? state)
		{
			// Statistics is assumed to be set whenever this timer fires.
			this.Statistics!.RefreshCache();
		}

		/// <summary>
		/// -1 or NaN gives "  n/a". Otherwise the value is printed with one decimal in invariant
		/// culture, padded to width 4 and suffixed with "%", e.g. 12.34 becomes "12.3%".
		/// </summary>
		private static string FormatStatusPercent(float value)
		{
			if (value == -1f || float.IsNaN(value))
				return "  n/a";

			return KTL.Pad(value.ToString("F1", CultureInfo.InvariantCulture), 4) + "%";
		}

		/// <summary>
		/// The value maps to a five-character bar with fine steps below 10 and coarser 2.5- and
		/// 5-point steps above. For example, 33.0 is above 32.5 and at most 35.0, so it gives "@@#
		/// ". NaN fails every comparison and falls through to the full bar.
		/// </summary>
		private static string FormatStatusPercentBar(float value, bool withValue)
		{
			string suffix = withValue ? " " + FormatStatusPercent(value) : string.Empty;

			if (value == -1f) return "_____" + suffix;
			if (value <= 0) return "     " + suffix;
			if (value <= 0.5) return ".    " + suffix;
			if (value <= 1.0) return ":    " + suffix;
			if (value <= 1.5) return "]    " + suffix;
			if (value <= 2.0) return ">    " + suffix;
			if (value <= 2.5) return "+    " + suffix;
			if (value <= 3.0) return "*    " + suffix;
			if (value <= 4.0) return "#    " + suffix;
			if (value <= 5.0) return "%    " + suffix;
			if (value <= 6.0) return "@    " + suffix;
			if (value <= 7.0) return "@.   " + suffix;
			if (value <= 8.0) return "@:   " + suffix;
			if (value <= 9.0) return "@>   " + suffix;
			if (value <= 10.0) return "@+   " + suffix;
			if (value <= 12.5) return "@*   " + suffix;
			if (value <= 15.0) return "@#   " + suffix;
			if (value <= 17.5) return "@%   " + suffix;
			if (value <= 20.0) return "@@   " + suffix;
			if (value <= 22.5) return "@@.  " + suffix;
			if (value <= 25.0) return "@@:  " + suffix;
			if (value <= 27.5) return "@@>  " + suffix;
			if (value <= 30.0) return "@@+  " + suffix;
			if (value <= 32.5) return "@@*  " + suffix;
			if (value <= 35.0) return "@@#  " + suffix;
			if (value <= 37.5) return "@@%  " + suffix;
			if (value <= 40.0) return "@@@  " + suffix;
			if (value <= 42.5) return "@@@. " + suffix;
			if (value <= 45.0) return "@@@: " + suffix;
			if (value <= 47.5) return "@@@> " + suffix;
			if (value <= 50.0) return "@@@+ " + suffix;
			if (value <= 52.5) return "@@@* " + suffix;
			if (value <= 55.0) return "@@@# " + suffix;
			if (value <= 57.5) return "@@@% " + suffix;
			if (value <= 60.0) return "@@@@ " + suffix;
			if (value <= 65.0) return "@@@@." + suffix;
			if (value <= 70.0) return "@@@@:" + suffix;
			if (value <= 75.0) return "@@@@>" + suffix;
			if (value <= 80.0) return "@@@@+" + suffix;
			if (value <= 85.0) return "@@@@*" + suffix;
			if (value <= 90.0) return "@@@@#" + suffix;
			if (value <= 95.0) return "@@@@%" + suffix;
			return "@@@@@" + suffix;
		}

		/// <summary>
		/// The size is formatted by KTL.FormatSize, then padded to width 7 so columns line up.
		/// </summary>
		private static string FormatStatusSize(long size)
		{
			return KTL.Pad(KTL.FormatSize(size), 7);
		}
	}
}
