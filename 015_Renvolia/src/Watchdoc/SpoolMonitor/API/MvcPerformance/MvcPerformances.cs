/*
 * Groups request trackers by controller and action into response-time buckets and writes them as
 * JSON entries into a daily zip archive. AddTracker fills the Controllers map. Dump hands a copy
 * of that map to a background task and restarts recording through Init. DumpToDisk first deletes
 * archives older than the retention period, then adds one timestamped entry to the current day's
 * archive. The dump types are structs, so each change to an action or bucket is written back into
 * its dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance
{
	public class MvcPerformanceDumper
	{

		#region Private Members ...

		private static readonly SiouxSink Sioux = new("MVCPD", "WatchdocContext");

		#endregion

		#region Public Properties ...

		public IClock Clock { get; set; }

		public WatchdocContext Context { get; set; }

		/// <summary>
		/// These settings are read from configuration on every access, so a change takes effect at
		/// the next add or dump.
		/// </summary>
		public bool Enabled => this.Context.ConfigDsp.GetBoolean("web/mvc-perf-dump/enabled", false);

		public string BasePath => this.Context.ConfigDsp.GetString("web/mvc-perf-dump/path", "%Logs%/MVC");

		public int Retention => this.Context.ConfigDsp.GetInt("web/mvc-perf-dump/retention", 31);

		#endregion

		#region Private Properties ...

		/// <summary>
		/// Set by Init; DumpToDisk subtracts it from the dump time to get the "elapsed" value.
		/// </summary>
		private ZonedDateTime RecordingStart { get; set; }

		private Dictionary<string, DumpController> Controllers { get; set; }

		/// <summary>
		/// Copy of the map being written by the background task; set back to null when that write
		/// ends.
		/// </summary>
		private Dictionary<string, DumpController> Dumping { get; set; }

		private CancellationTokenSource DumpingTokenSource { get; set; }

		private Task DumpingTask { get; set; }

		#endregion

		#region Public Methods ...

		public MvcPerformanceDumper(WatchdocContext watchdoc, IClock? clock = null)
		{
			this.Context = watchdoc;
			this.Clock = clock ?? SystemClock.Instance;
			this.Controllers = new Dictionary<string, DumpController>();
		}

		/// <summary>
		/// Replaces the map instead of clearing it. The copy held in Dumping keeps the old
		/// controller objects, and new trackers go into fresh ones.
		/// </summary>
		public void Init()
		{
			this.Controllers = new Dictionary<string, DumpController>();
			this.RecordingStart = this.Clock.GetCurrentInstant().InUtc();
		}

		/// <summary>
		/// Trackers are ignored while dumping is disabled or when they have no controller name. Any
		/// exception is logged and not rethrown.
		/// </summary>
		public void AddTracker(PerformanceTrackerBase tracker)
		{
			try
			{
				if (!this.Enabled)
					return;

				if (string.IsNullOrEmpty(tracker.Controller))
					return;

				if (!this.Controllers.TryGetValue(tracker.Controller, out var controller))
				{
					controller = new DumpController(tracker.Controller);
				}

				controller.AddTracker(tracker);

				this.Controllers[tracker.Controller] = controller;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Failed to add tracker to MVC Performance Dumper", ex);
			}
		}

		public void Dump()
		{
			try
			{
				if (!this.Enabled)
					return;

				if (Sioux.IsDebug) Sioux.Debug("Preparing to Dump the MVC Performances to disk");

				// A new write starts only when there is no earlier task or it has finished.
				// Otherwise no write starts, but Init below still resets the map, so the data
				// gathered since the last dump is not written.
				if (this.DumpingTask?.IsCompleted ?? true)
				{
					this.Dumping = new Dictionary<string, DumpController>(this.Controllers);

					this.DumpingTokenSource = new CancellationTokenSource();
					// The current RecordingStart is passed in before Init replaces it, so
					// "elapsed" covers the interval being dumped.
					this.DumpingTask = Task.Run(() => DumpToDisk(this.RecordingStart), this.DumpingTokenSource.Token);
				}

				this.Init();
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Failed to dump MVC Performance Dumper to disk", ex);
			}
		}

		/// <summary>
		/// Runs synchronously inside Task.Run and returns a completed task. Its errors are logged
		/// and never reach the caller.
		/// </summary>
		private Task DumpToDisk(ZonedDateTime recordingStart)
		{
			try
			{
				// Get the current datetime so we now when we dump
				var now = this.Clock.GetCurrentInstant().InUtc();

				// Delete old dumps
				DeleteOldDumps(now);

				// When nothing was recorded no entry is written, but old archives are still
				// pruned.
				if ((this.Dumping?.Values.Count ?? 0) > 0)
				{
					// Create the dump object that will be serialized to disk as JSON
					var dump = new MvcPerformanceDumpObject
					{
						Controllers = new(),

						Date = now,
						ElaspedMilliseconds = now.Minus(recordingStart).TotalMilliseconds,
						CpuLoad = SystemLoadManager.GetCpuLoad(1),
						MemoryLoad = SystemLoadManager.GetUsedMemory("SYSTEM")
					};

					foreach (var controller in this.Dumping.Values)
					{
						if (controller == null)
							continue;

						var dumpController = new MvcPerformanceDumpController(controller.Name, controller.Actions.Values.ToList());
						dump.Controllers.Add(dumpController);
					}

					// One archive per UTC day, named by its yyyyMMdd date, so dumps from the same
					// day go into the same zip.
					var archivePath = this.ComputeArchivePath(now);

					FileStream stream = null;
					if (File.Exists(archivePath))
					{
						if (Sioux.IsDebug) Sioux.Debug($"Opening existing Zip Archive '{archivePath}' for MVC Performance Dumping");
						stream = File.Open(archivePath, FileMode.Open, FileAccess.ReadWrite);
					}
					else
					{
						var path = PathEnv.MapPath(this.BasePath);

						if (!Directory.Exists(path))
						{
							if (Sioux.IsDebug) Sioux.Debug($"Creating folder '{path}' for MVC Performance Dumping");
							Directory.CreateDirectory(path);
						}

						if (Sioux.IsDebug) Sioux.Debug($"Creating Zip Archive '{archivePath}' for MVC Performance Dumping");
						stream = File.Create(archivePath);
					}


					// Update mode lets a new entry be added to an archive that already exists.
					using (var archive = new ZipArchive(stream, ZipArchiveMode.Update))
					{
						var filePath = this.ComputeFilePath(now);
						if (Sioux.IsDebug) Sioux.Debug($"Creating Zip Entry '{filePath}' in '{archivePath}'");

						// The entry name includes milliseconds, so several dumps in one day get
						// separate entries.
						var entry = archive.CreateEntry(this.ComputeFilePath(now));
						entry.LastWriteTime = now.ToDateTimeOffset();

						using (var entryStream = entry.Open())
						{
							CrystalJson.SerializeTo(entryStream, dump);
						}
					}

					if (stream != null)
						stream.Close();

					stream?.Dispose();
				}

				this.Dumping?.Clear();
				this.Dumping = null;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Failed to dump MVC Performances to disk...", ex);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Archive names are yyyyMMdd dates, so ordinal name order is date order. With retention
		/// 31, archives named before the date 31 days back are deleted, and the one on that date is
		/// kept because the comparison is strictly less than.
		/// </summary>
		private void DeleteOldDumps(ZonedDateTime now)
		{
			var backPath = PathEnv.MapPath(this.BasePath);
			if (Directory.Exists(backPath))
			{
				var comparer = new FileInfo(this.ComputeArchivePath(now.Minus(Duration.FromDays(this.Retention))));

				var files = Directory.GetFiles(backPath, "*.zip");
				foreach (var file in files)
				{
					var info = new FileInfo(file);

					if (info.Exists && string.Compare(info.Name, comparer.Name, StringComparison.OrdinalIgnoreCase) < 0)
					{
						if (Sioux.IsDebug) Sioux.Debug(string.Format("Deleting file '{0}' because it is older than the number of days in retention [{1}]", file, this.Retention));
						info.Delete();
						continue;
					}
				}
			}
		}

		private string ComputeArchivePath(ZonedDateTime now)
		{
			var fileName = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
			var fullPath = Path.Combine(PathEnv.MapPath(this.BasePath), fileName + ".zip");

			return fullPath;
		}

		private string ComputeFilePath(ZonedDateTime now)
		{
			// FFF drops trailing zero digits, so the millisecond part can be one to three digits
			// long or absent.
			var fileName = now.ToString("yyyyMMdd_HHmmssFFF", CultureInfo.InvariantCulture);
			return $"mvcperfs_{fileName}.json";
		}

		public void Shutdown()
		{
			this.Controllers.Clear();
			this.Dumping?.Clear();
		}

		#endregion

	}

	/// <summary>
	/// Holds one controller's actions, keyed by action name.
	/// </summary>
	public class DumpController
	{
		public string Name { get; set; }
		public Dictionary<string, MvcPerformanceDumpControllerAction> Actions { get; set; }

		public DumpController(string name)
		{
			this.Name = name;
			this.Actions = new Dictionary<string, MvcPerformanceDumpControllerAction>();
		}

		/// <summary>
		/// The action value is a struct, so the copy updated here must be stored back into the map.
		/// Without that store its counts would be lost.
		/// </summary>
		public void AddTracker(PerformanceTrackerBase tracker)
		{
			if (!this.Actions.TryGetValue(tracker.Action, out var actionBucket))
			{
				actionBucket = new MvcPerformanceDumpControllerAction(tracker.Action);
			}

			actionBucket.AddTracker(tracker);

			this.Actions[tracker.Action] = actionBucket;
		}
	}

	/// <summary>
	/// Root object of each JSON entry: dump time, elapsed milliseconds, CPU and memory load, and
	/// the controllers.
	/// </summary>
	public struct MvcPerformanceDumpObject
	{
		[JsonProperty("date")]
		public ZonedDateTime Date { get; set; }

		[JsonProperty("elapsed")]
		public double ElaspedMilliseconds { get; set; }

		[JsonProperty("cpuLoad")]
		public float CpuLoad { get; set; }

		[JsonProperty("memLoad")]
		public long MemoryLoad { get; set; }

		[JsonProperty("controllers")]
		public List<MvcPerformanceDumpController> Controllers { get; set; }
	}

	public struct MvcPerformanceDumpController
	{
		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("actions")]
		public List<MvcPerformanceDumpControllerAction> Actions { get; set; }

		public MvcPerformanceDumpController(string name, List<MvcPerformanceDumpControllerAction> actions)
		{
			this.Name = name;
			this.Actions = actions;
		}
	}

	/// <summary>
	/// Counts of status classes plus per-duration buckets for one action.
	/// </summary>
	public struct MvcPerformanceDumpControllerAction
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("successes")]
		public int Successes { get; set; }

		[JsonProperty("clientErrors")]
		public int ClientErrors { get; set; }

		[JsonProperty("serverErrors")]
		public int ServerErrors { get; set; }

		[JsonProperty("buckets")]
		public Dictionary<string, MvcPerformanceDumpControllerActionBucket> Buckets { get; set; }

		public MvcPerformanceDumpControllerAction(string name)
		{
			this.Name = name;
			this.Successes = 0;
			this.ClientErrors = 0;
			this.ServerErrors = 0;
			this.Buckets = new Dictionary<string, MvcPerformanceDumpControllerActionBucket>();
		}

		/// <summary>
		/// A tracker without ResponseEnd gives a null duration and is skipped entirely, including
		/// the status counts.
		/// </summary>
		public void AddTracker(PerformanceTrackerBase tracker)
		{
			var responseDuration = tracker.ResponseEnd - tracker.RequestStart;
			if (responseDuration == null)
				return;

			var bucketName = GetBucketName(responseDuration.Value);
			if (!this.Buckets.TryGetValue(bucketName, out var bucket))
			{
				bucket = default(MvcPerformanceDumpControllerActionBucket);
			}

			bucket.Count++;
			bucket.TotalSizeIn += tracker.RequestContentLength ?? 0;
			bucket.TotalSizeOut += tracker.ResponseContentLength ?? 0;

			this.Buckets[bucketName] = bucket;

			// Below 400 counts as success, 400 to 499 as client error and 500 to 599 as server
			// error. A null status or one of 600 or more is not counted in any of them.
			if (tracker.StatusCode < 400)
			{
				this.Successes++;
			}
			else if (tracker.StatusCode < 500)
			{
				this.ClientErrors++;
			}
			else if (tracker.StatusCode < 600)
			{
				this.ServerErrors++;
			}
		}

		/// <summary>
		/// Buckets are 100 ms wide. For example, 250 ms gives floor(2.5) = 2, which is "200-300",
		/// and 1000 ms or more is "1000+". A negative duration also falls to "1000+".
		/// </summary>
		private string GetBucketName(Duration elapsed)
		{
			switch (Math.Floor(elapsed.TotalMilliseconds / 100d))
			{
			case 0:
				return "0-100";
			case 1:
				return "100-200";
			case 2:
				return "200-300";
			case 3:
				return "300-400";
			case 4:
				return "400-500";
			case 5:
				return "500-600";
			case 6:
				return "600-700";
			case 7:
				return "700-800";
			case 8:
				return "800-900";
			case 9:
				return "900-1000";
			default:
				return "1000+";
			}
		}
	}

	/// <summary>
	/// Totals for the requests in one duration bucket; a missing content length adds 0.
	/// </summary>
	public struct MvcPerformanceDumpControllerActionBucket
	{
		[JsonProperty("count")]
		public int Count { get; set; }

		[JsonProperty("totalSizeIn")]
		public long TotalSizeIn { get; set; }

		[JsonProperty("totalSizeOut")]
		public long TotalSizeOut { get; set; }
	}
}
