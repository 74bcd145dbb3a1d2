/*
 * Scans a subnet over SNMP for printers with a pool of workers, and can resume a scan from
 * progress saved in a store folder. MapNetworkAsync and StartScanningAsync each claim the scanner
 * by swapping its status from Idle to Scanning. Each then loads or creates a seed, a starting
 * shard and a NetworkMap, splits the subnet into randomized per-worker iterators for each shard,
 * and starts one ScanWorker per worker. Each worker pulls addresses through its own closure from
 * BuildGetNext, which walks on through later shards and reports every shard it runs dry to
 * ScanStatus with a callback that persists the progress. ScanWorker.FirstScan pings, finds an SNMP
 * community that answers, probes MIBs and the MAC vendor and decides whether the host is a
 * printer; PerformFullDetection then runs the step2 and step3 rule graphs that GetRulesForStep
 * picks and caches. PendingScan holds the task that ends with the netmap, and its continuation
 * deletes the store folder and sets the status back to Idle.
 */
using Renvolia.ExpertSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Mathematics;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.Models;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.ManagementMib;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Traces;
using Renvolia.Networking.Snmp;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	/// <summary>
	/// Holds the state shared by a scan and its workers: the status word, the address counters, a
	/// cancellation source linked to the caller's token, the rule graph cache and the current
	/// workers. Dispose cancels that source, disposes the IoManagerStore passed to the constructor
	/// and completes the status stream, so the store must not be used elsewhere after this object
	/// is disposed.
	/// </summary>
	public class ScanExpertSystem : IDisposable
	{
		/// <summary>
		/// Logging sink for the scanner and its workers; calls are guarded by a level check such as
		/// IsInfo, so a message is only built when that level is on.
		/// </summary>
		public static readonly SiouxSink Sioux = new SiouxSink("ExpSys", nameof(ScanExpertSystem));

		/// <summary>
		/// Subfolder under DumpParams.RootPath where GetGraphVizPath puts the Graphviz dumps of
		/// each host.
		/// </summary>
		public static readonly string GraphCategory = "Scan";

		/// <summary>
		/// Each workers will be given a shard of this size to map to the network
		/// If the netmap is not to big, this size can be augmented by the final number of instanciated workers
		/// </summary>
		public const int DEFAULT_SHARD_SIZE = 762;

		/// <summary>
		/// Upper bound only: a scan uses min(MaxIoWorkers, subnet.AddressCount) workers, so a
		/// subnet of 4 addresses with a maximum of 16 gets 4 workers.
		/// </summary>
		public int MaxIoWorkers { get; set; }

		/// <summary>
		/// Replaced with a new list at each scan start; DumpFullStatus reads whichever list is
		/// current.
		/// </summary>
		public List<ScanWorker> Workers { get; set; }

		/// <summary>
		/// Set atomically once a scan's workers are started; the task it replaces is marked
		/// observed so its faults are not left unobserved.
		/// </summary>
		private Task<NetworkMap> m_pendingScan;

		public Task<NetworkMap> PendingScan => m_pendingScan;

		/// <summary>
		/// Counters reset at each scan start. Every address that a GetNext closure hands out
		/// decrements the remaining count and increments the scanned count, with Interlocked
		/// because all workers do this at once.
		/// </summary>
		private int m_currentScanIpCount;
		private int m_currentScanRemainingIps;
		private int m_currentScanIpScanned;

		public int CurrentScanIpCount => m_currentScanIpCount;

		public int CurrentScanRemainingIps => m_currentScanRemainingIps;

		public int CurrentScanIpScanned => m_currentScanIpScanned;

		/// <summary>
		/// Swapped by SetDumpRules; a worker gets the reference current when it is created, so a
		/// later swap only reaches workers created afterwards.
		/// </summary>
		private DumpParams m_dumpParams;
		public DumpParams DumpParams => m_dumpParams;

		/// <summary>
		/// Gets each address as a worker is about to scan it, from many worker threads at once.
		/// </summary>
		public IProgress<IPAddress> ProgressReporter { get; set; }
		public bool LogEnabled { get; set; }

		/// <summary>
		/// Lookup of a vendor name to a printer verdict: true means a printer, false means not a
		/// printer, and null gives no verdict, so IsPrinter goes on to its next test. Keys use the
		/// default case-sensitive comparer and are matched against the names from
		/// SnmpOids.GetEnterpriseName and MacAddressHelper.GetCanonicalVendorId.
		/// </summary>
		private static Dictionary<string, bool?> GetPrinterVendorsMap()
		{
			return new Dictionary<string, bool?>
			       {
				       { "brother", true },
				       { "digi", false },
				       { "dlink", false },
				       { "hp", null },
				       { "oce", true },
				       { "ricoh", true },
				       { "sharp", true },
				       { "toshiba", true },
				       { "microsoft", false },
				       { "other", null },
				       { "lexmark", true },
				       { "novell", false },
				       { "3com", false },
				       { "unix", null },
				       { "ibm", null },
				       { "kyocera", null },
				       { "cisco", false },
				       { "km", true },
				       { "canon", true },
				       { "tally", null },
				       { "oki", true },
				       { "jci", false },
				       { "tektronix", true },
				       { "datacard", true },
				       { "xerox", true },
				       { "sco", false },
				       { "intermec", true },
				       { "zebra", true },
				       { "printronix", true },
				       { "pantum", true },
				       { "epson", true },
				       { "olivetti", true },
				       { "seine", true },
				       { "raritan", false },
				       { "pwg", true },
				       { "akcp", false },
				       { "riso", true },
				       { "apc", false },
				       { "efi", false },
				       { "apple", false },
				       { "tallygenicom", null },
				       { "samsung", null },
				       { "dell", null },
			       };
		}

		/// <summary>
		/// Built once for the type and read by IsPrinter from every worker.
		/// </summary>
		public static Dictionary<string, bool?> PrinterVendors { get; } = GetPrinterVendorsMap();

		/// <summary>
		/// Time after which a full status dump will be sent to log
		/// </summary>
		private static readonly Duration DumpStatusDelay = Duration.FromMinutes(60);

		/// <summary>
		/// When false, the GetNext closures never log the full status, however long the scan runs.
		/// </summary>
		private readonly bool m_dumpStatus;

		#region .ctors...

		/// <summary>
		/// Contracts reject a null store, printer db or rules manager. maxWorkers is not checked
		/// here.
		/// </summary>
		public ScanExpertSystem(int maxWorkers, IoManagerStore ioManagerStore, IPrinterDb printerDb, RulesManager rulesManager,
			CancellationToken ct, IClock clock = null, bool dumpScanStatus = true)
		{
			Contract.NotNull(ioManagerStore, nameof(ioManagerStore));
			Contract.NotNull(printerDb, nameof(printerDb));
			Contract.NotNull(rulesManager, nameof(rulesManager));

			MaxIoWorkers         = maxWorkers;
			IoManagerStore       = ioManagerStore;
			PrinterDb            = printerDb;
			// Any IClock may be given; it drives every timestamp, the scan duration logs and the
			// hourly status dump.
			Clock                = clock ?? SystemClock.Instance;
			// Linked to the caller's token, so cancelling either the caller's token or this source
			// (through Dispose) stops the running scans.
			m_cts                = CancellationTokenSource.CreateLinkedTokenSource(ct);
			m_rulesManager       = rulesManager;
			m_status             = (int) ScannerStatus.Idle;
			m_subjectStatus      = new Subject<ScannerStatus>();
			// A Subject does not replay values, and nothing can subscribe yet, so this first Idle
			// reaches no observer.
			m_subjectStatus.OnNext(this.Status);
			this.StatusObservable   = m_subjectStatus.AsObservable();
			this.RulesGraphsCache   = new();
			m_dumpStatus            = dumpScanStatus;
		}

		public IPrinterDb PrinterDb { get; }

		public IoManagerStore IoManagerStore { get; }

		public IClock Clock { get; set; }

		#endregion

		/// <summary>
		/// Starts a fast mapping scan and returns once the workers are running, not when the scan
		/// ends; await PendingScan for the finished netmap. Workers run PerformFirstScan in
		/// FastScan mode and only pass each host judged a printer to dealWithResult, together with
		/// the subnet id stored in its values; there is no full detection here. Throws
		/// InvalidOperationException if another scan still holds the scanner.
		/// </summary>
		public async Task MapNetworkAsync(
			Subnet subnet,
			Func<DetectedHostValues, string, Task> dealWithResult = null,
			string storeDir = null)
		{
			// Only one scan may run at a time. The swap from Idle to Scanning is atomic, so two
			// callers cannot both start, and the status goes back to Idle in the completion
			// continuation, or at once if loading the saved progress fails.
			if (Interlocked.CompareExchange(ref m_status, (int) ScannerStatus.Scanning, (int) ScannerStatus.Idle) !=
			    (int) ScannerStatus.Idle)
			{
				throw new InvalidOperationException("Cannot start scanning while scan is still pending");
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Will map network for subnet {subnet} ({subnet.AddressCount:N0} addresses)");
			}

			// Publishes Scanning only after the swap succeeded, so a refused caller never changes
			// the visible status.
			m_subjectStatus.OnNext(this.Status);

			string subnetIdStr = subnet.GetSubnetId().ToString();
			ScanProgress progress;
			try
			{
				// Null when storeDir is null or its saved files are missing, which leads to a
				// fresh scan below.
				progress = await LoadScanProgressAsync(storeDir, subnetIdStr, m_cts.Token);
			}
			catch
			{
				Interlocked.Exchange(ref m_status, (int) ScannerStatus.Idle);
				m_subjectStatus.OnNext(this.Status);
				throw;
			}

			// We don't want each scan worker to have its own shard to work with...
			// We want each worker to have one, and only one task at a time, so we don't have to deal
			// with concurrently access on Dictionaries, and we also have to persist states regularly
			// So we need a more complex system, with sequentially ordered shards, and randomization inside those shards
			// For this it makes more sense to regenerate batches after each of them until we've completely walked through the network

			int nbWorkers = Math.Min(MaxIoWorkers, subnet.AddressCount);

			NetworkMap netmap;
			int seed;
			int currentShardId;
			// Null when no storeDir is given; it is then passed to NetworkMap unchanged.
			string netmapPath = storeDir == null ? null : Path.Combine(storeDir, subnetIdStr, NETMAP_FILE_NAME);

			if (progress != null)
			{
				// If ScanStatus contains attributes, it means that a previous persisted scan has been found
				// but perhaps the number of thread will have chenged, for mapping purposes it does not matter,
				// so it can be ignored.

				seed           = progress.Seed;
				// Resuming with the saved seed makes GetRandomizedEnumerables produce the same
				// address order, and starting BuildGetNext at the saved shard skips the shards
				// that were already done.
				currentShardId = progress.CurrentShardId;
				netmap         = progress.Netmap;
				if (Sioux.IsInfo) Sioux.Info($"Reloading scan progress from previous scan, starting with shard n°{currentShardId}");
			}
			else
			{
				var r = new Random();
				// A fresh random seed for a new scan; it is saved with each persisted shard so a
				// resume repeats the same order.
				seed = r.Next();
				if (Sioux.IsProfile) Sioux.Profile($"Using seed {seed} for network scan");
				currentShardId = 0;
				netmap         = new NetworkMap(netmapPath, true);
			}

			// Indexed as iterators[shard][workerId] by BuildGetNext, which walks shard indexes
			// from the start shard up to iterators.Count - 1. This method passes
			// DEFAULT_SHARD_SIZE as the shard size.
			var iterators = subnet.GetRandomizedEnumerables(nbWorkers, DEFAULT_SHARD_SIZE, seed);

			// ScanStatus gets the worker count, a callback that saves the seed and the shared
			// netmap with the shard id it is given, and the shard to start from. Workers report to
			// it through WorkerHasFinishedAsync each time a shard runs dry.
			var currentStatus = new ScanStatus(nbWorkers, shardId => PersistCurrentStatus(
				new ScanProgress
				{
					CurrentShardId = shardId,
					Netmap         = netmap,
					Seed           = seed
				}, storeDir, subnetIdStr, m_cts.Token),
				currentShardId);

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Will use {nbWorkers} workers to compute the NetMap");
			}

			// All three counters start from the subnet size, so a 256-address subnet shows 256
			// total, 256 remaining and 0 scanned.
			Interlocked.Exchange(ref m_currentScanIpCount, subnet.AddressCount);
			Interlocked.Exchange(ref m_currentScanRemainingIps, subnet.AddressCount);
			Interlocked.Exchange(ref m_currentScanIpScanned, 0);

			var workers = new List<ScanWorker>();
			for (int i = 0; i < nbWorkers; i++)
			{
				// Copied because a for loop shares one variable across its iterations, and the
				// lambdas below must each capture their own worker id.
				int wId = i;

				// Workers share the netmap, the IoManagerStore and the rule lookup, but each gets
				// its own MonitoringRunner named after the subnet and its id, plus its own GetNext
				// closure.
				workers.Add(new ScanWorker
				{
					Clock             = this.Clock,
					DumpParams        = this.DumpParams,
					LogEnabled        = this.LogEnabled,
					Netmap            = netmap,
					GetRulesForStep   = this.GetRulesForStep,
					Id                = wId,
					Runner            = new MonitoringRunner(
						"NetMap-" + subnet.GetSubnetId() + "-" + wId,
						r => m_rulesManager.GetRule(r),
						this.Clock),
					IoManagerStore    = this.IoManagerStore,
					GetNextAsync      = BuildGetNext(iterators, wId, currentShardId,
						(workerId, shardId) => currentStatus.WorkerHasFinishedAsync(workerId, shardId)),
				});
			}

			this.Workers = workers;

			// Stays null without a callback; PerformFirstScan then only marks the action Finished
			// for each printer found.
			Func<DetectedHostValues, ScanWorker, CancellationToken, Task> notifyFound = null;
			if (dealWithResult != null)
			{
				notifyFound = (values, worker, ct) =>
				{
					if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
					return dealWithResult(values, values.SubnetId);
				};
			}

			var begin = this.Clock.GetCurrentInstant();

			// One Task.Run per worker, all awaited together. The continuation marks a fault as
			// observed and still returns the netmap, so PendingScan gives the map even when some
			// workers failed.
			var task = Task
			           .WhenAll(workers.Select(w =>
				           Task.Run(() => w.PerformFirstScan(notifyFound, IoMode.FastScan, m_cts.Token), m_cts.Token)))
			           .ContinueWith((t) =>
			           {
				           if (t.IsFaulted) t.Observed();

				           // Deletes the whole store folder, not only this subnet's subfolder, so
				           // the next scan with that folder starts fresh.
				           if (storeDir != null && Directory.Exists(storeDir))
				           {
					           Directory.Delete(storeDir, true);
				           }

				           Interlocked.Exchange(ref m_status, (int) ScannerStatus.Idle);
				           m_subjectStatus.OnNext(this.Status);

				           if (Sioux.IsInfo)
				           {
					           Sioux.Info("Scan finished on " + subnet.AddressCount + " ip(s) in " + (this.Clock.GetCurrentInstant() - begin));
				           }

				           return netmap;
			           }, m_cts.Token);

			// Publishes the new pending task; the previous one is only marked observed, never
			// awaited.
			var previousTask = Interlocked.Exchange(ref m_pendingScan, task);
			previousTask?.Observed();
		}

		/// <summary>
		/// Calls scanning machinery as in classic mode on the specified ip on a single scanning thread
		/// </summary>
		/// <param name="host">Ip to scan</param>
		/// <param name="scanMode">Scanning mode to use (probably None), as we want maximum speed scan no wait before identifying machine</param>
		/// <param name="ct">Cancellation token to handle cancelling while scanning</param>
		/// <returns>Dictionary of scanning values</returns>
		public async Task<DetectedHostValues> ScanHostAsync(IPAddress host, IoMode scanMode, CancellationToken ct)
		{
			// A throwaway worker with id 1 and no netmap, so the Netmap?. calls in FirstScan do
			// nothing. GetNextAsync throws because this path never walks a subnet.
			// ProcessScannedHost is null, so no callback fires after detection.
			var worker = new ScanWorker
			{
			               Id              = 1,
			               DumpParams      = this.DumpParams,
			               Clock           = this.Clock,
			               GetRulesForStep = this.GetRulesForStep,
			               Runner          = new MonitoringRunner(
				               "ScanHost-" + host,
				               s => m_rulesManager.GetRule(s),
				               this.Clock),
			               ProcessScannedHost = null,
			               IoManagerStore     = this.IoManagerStore,
			               GetNextAsync = () => throw new InvalidOperationException("Should not be called when dealing with a single host"),
							LogEnabled = this.LogEnabled
			};

			var ret = await worker.ScanHostAsync(host, scanMode, ct);
			// FirstScan gives null for a host that does not answer or is not judged a printer;
			// PerformFullDetection then returns null too, so callers must handle a null result.
			ret = await worker.PerformFullDetection(ret, ct);
			return ret;
		}

		/// <summary>
		/// Starts a full scan the same way as MapNetworkAsync and returns once the workers are
		/// started; await PendingScan for the netmap. Each printer found goes through
		/// PerformFullDetection, which calls dealWithResult with the ip, the final values and the
		/// range id. If finishing fails, onFinish first gets the error message and then gets null
		/// from the finally block; on success it only gets null.
		/// </summary>
		public async Task StartScanningAsync(Subnet subnet, Func<string, DetectedHostValues, string, Task> dealWithResult, string storeDir = null, bool alwaysCallResult = false, Func<string, Task> onFinish = null)
		{
			if (Interlocked.CompareExchange(ref m_status, (int) ScannerStatus.Scanning, (int) ScannerStatus.Idle) !=
			    (int) ScannerStatus.Idle)
			{
				throw new InvalidOperationException("Cannot start scanning while scan is still pending");
			}

			m_subjectStatus.OnNext(this.Status);

			if (Sioux.IsInfo) Sioux.Info($"Initializing full scan on {subnet.AddressCount} addresses in {subnet}");
			var scanProgressSubnetId = subnet.GetSubnetId().ToString();
			ScanProgress scanProgress;
			try
			{
				scanProgress = await LoadScanProgressAsync(storeDir, scanProgressSubnetId, m_cts.Token);
			}
			catch
			{
				Interlocked.Exchange(ref m_status, (int) ScannerStatus.Idle);
				m_subjectStatus.OnNext(this.Status);
				throw;
			}

			if (Sioux.IsDebug)
				Sioux.Debug($"StartScanningAsync LoadScanProgressAsync done.");

			// We don't want each scan worker to have its own shard to work with...
			// We want each worker to have one, and only one task at a time, so we don't have to deal
			// with concurrently access on Dictionaries, and we also have to persist states regularly
			// So we need a more complex system, with sequentially ordered shards, and randomization inside those shards
			// For this it makes more sense to regenerate batches after each of them until we've completely walked through the network

			int nbWorkers = Math.Min(MaxIoWorkers, subnet.AddressCount);

			NetworkMap netmap;
			int        seed;
			string     netmapPath = storeDir == null ? null : Path.Combine(storeDir, scanProgressSubnetId, NETMAP_FILE_NAME);
			int        currentShardId;
			int        shardSize;
			if (scanProgress != null)
			{
				// If ScanStatus contains attributes, it means that a previous persisted scan has been found
				// but perhaps the number of thread will have chenged, for mapping purposes it does not matter,
				// so it can be ignored.

				seed           = scanProgress.Seed;
				currentShardId = scanProgress.CurrentShardId;
				netmap         = scanProgress.Netmap;
				// The shard size is at least the worker count, so each worker can get an address
				// from every shard: 16 workers give 762, 1000 workers give 1000.
				shardSize = DEFAULT_SHARD_SIZE < nbWorkers ? nbWorkers : DEFAULT_SHARD_SIZE;

				if (Sioux.IsInfo) Sioux.Info($"Resuming scan on {subnet} from previous attempt, starting from shard {currentShardId}");
			}
			else
			{
				var r = new Random();
				seed           = r.Next();
				currentShardId = 0;
				netmap         = new NetworkMap(netmapPath, true);
				shardSize      = DEFAULT_SHARD_SIZE < nbWorkers ? nbWorkers : DEFAULT_SHARD_SIZE;
			}

			if (Sioux.IsInfo) Sioux.Info($"Will use {nbWorkers} workers to scan {subnet}");

			var iterators = subnet.GetRandomizedEnumerables(nbWorkers, shardSize, seed);

			// Captures the seed and the shared netmap; each call saves them under the shard id
			// that ScanStatus passes in.
			Func<int, Task> persistScanStatus = shardId =>
				PersistCurrentStatus(new ScanProgress
				{
					CurrentShardId = shardId,
					Netmap         = netmap,
					Seed           = seed
				}, storeDir, scanProgressSubnetId, m_cts.Token);

			var currentStatus = new ScanStatus(nbWorkers, persistScanStatus, currentShardId);

			Interlocked.Exchange(ref m_currentScanIpCount, subnet.AddressCount);
			Interlocked.Exchange(ref m_currentScanRemainingIps, subnet.AddressCount);
			Interlocked.Exchange(ref m_currentScanIpScanned, 0);

			// A new empty queue for each full scan.
			FirstScanResults = new ConcurrentQueue<IDictionary<string, object>>();
			var workers      = new List<ScanWorker>();
			var begin = this.Clock.GetCurrentInstant();

			for (int i = 0; i < nbWorkers; i++)
			{
				int wId = i;

				var scanWorker = new ScanWorker
				{
					Id                 = wId,
					DumpParams         = this.DumpParams,
					Netmap             = netmap,
					Clock              = this.Clock,
					GetRulesForStep    = this.GetRulesForStep,
					Runner          = new MonitoringRunner(
						"Scan-" + subnet.GetSubnetId() + "-" + wId,
						s => m_rulesManager.GetRule(s),
						this.Clock),
					ProcessScannedHost = dealWithResult,
					IoManagerStore     = this.IoManagerStore,
					GetNextAsync       = BuildGetNext(iterators, wId, currentShardId,
						(workerId, shardId) => currentStatus.WorkerHasFinishedAsync(workerId, shardId)),
					LogEnabled         = this.LogEnabled
				};

				workers.Add(scanWorker);
			}

			this.Workers = workers;

			if (Sioux.IsDebug) Sioux.Debug($"Created {nbWorkers} Scan Workers");

			// Select is lazy: the Task.Run calls happen when Task.WhenAll enumerates the sequence,
			// which it does once.
			var tasks = workers
			           .Select(w => Task.Run(() =>
			           {
				           if (Sioux.IsProfile) Sioux.Profile($"Scan worker {w.Id} starting...");
				           // Each host that FirstScan accepts goes straight into full detection on
				           // the same worker.
				           return w.PerformFirstScan(
					           (host, worker, ct) => worker.PerformFullDetection(host, ct),
					           IoMode.FullScan, m_cts.Token);
			           }, m_cts.Token));

			if (Sioux.IsInfo) Sioux.Info($"Started {nbWorkers} Scan Workers for subnet of size {subnet.AddressCount:N0}");

			var task = Task
			           .WhenAll(tasks)
			           .ContinueWith((t) =>
			           {
				           m_cts.Token.ThrowIfCancellationRequested();
				           try
				           {
					           if (t.IsFaulted) t.Observed();
					           if (storeDir != null && Directory.Exists(storeDir))
					           {
						           Directory.Delete(storeDir, true);
					           }

					           if (Sioux.IsInfo) Sioux.Info($"Scan finished on {subnet.AddressCount:N0} ip(s) in {this.Clock.GetCurrentInstant() - begin}");

					           return netmap;
				           }
				           catch (Exception ex)
				           {
					           if (Sioux.IsError) Sioux.Error("Error while finishing scan...", ex);
					           onFinish?.Invoke(ex.Message);
					           throw;
				           }
				           finally
				           {
					           if (Sioux.IsDebug) Sioux.Debug($"StartScanningAsync releasing m_status");
					           // The status goes back to Idle and observers are told before
					           // onFinish runs, so onFinish may start a new scan.
					           Interlocked.Exchange(ref m_status, (int) ScannerStatus.Idle);
					           m_subjectStatus.OnNext(this.Status);
					           onFinish?.Invoke(null);
				           }
			           }, m_cts.Token);

			var old = Interlocked.Exchange(ref m_pendingScan, task);
			old?.Observed();
		}

		/// <summary>
		/// Returns null unless rootFolder is set and both netmap.bin and status.json exist under
		/// rootFolder/subnetId. The binary netmap load is started first and awaited after the JSON
		/// status is read, then attached to the progress. subnetId is checked before rootFolder, so
		/// an empty subnetId throws even when nothing would be loaded.
		/// </summary>
		public async Task<ScanProgress> LoadScanProgressAsync(string rootFolder, string subnetId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(subnetId, nameof(subnetId));
			ct.ThrowIfCancellationRequested();

			if (string.IsNullOrEmpty(rootFolder)) return null;

			string scanCluster = Path.Combine(rootFolder, subnetId);
			if (!Directory.Exists(scanCluster)) return null;
			string netmapPath = Path.Combine(scanCluster, NETMAP_FILE_NAME);
			string statusPath = Path.Combine(scanCluster, STATUS_FILE_NAME);
			if (!File.Exists(netmapPath)) return null;
			if (!File.Exists(statusPath)) return null;

			var taskNetMap = NetworkMap.FromBinaryFileAsync(netmapPath, ct);

			var progress = CrystalJson.LoadFrom<ScanProgress>(statusPath);
			progress.Netmap = await taskNetMap;
			return progress;
		}

		/// <summary>
		/// Does nothing when rootFolder is empty; that check comes first, so a null progress or
		/// subnetId is accepted in that case. Otherwise the netmap is persisted through NetworkMap
		/// and only the shard id and seed go to status.json. Any failure is logged and rethrown to
		/// the ScanStatus callback.
		/// </summary>
		public async Task PersistCurrentStatus(ScanProgress progress, string rootFolder, string subnetId, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(rootFolder))
			{
				return;
			}
			
			Contract.NotNullOrEmpty(subnetId, nameof(subnetId));
			Contract.NotNull(progress, nameof(progress));

			ct.ThrowIfCancellationRequested();

			try
			{
				string scanCluster = Path.Combine(rootFolder, subnetId);
				PrinterDbInitializer.EnsureFolderIsEmpty(scanCluster);

				progress.Netmap.Persist(ct);

				string statusPath = Path.Combine(scanCluster, STATUS_FILE_NAME);
				using (FileStream f = File.OpenWrite(statusPath))
				{
					using (var s = new StreamWriter(f))
					{
						// Netmap is left out of the JSON; LoadScanProgressAsync fills it from
						// netmap.bin.
						await s.WriteAsync(CrystalJson.Serialize(
							new { progress.CurrentShardId, progress.Seed }, CrystalJsonSettings.JsonCompact));
					}
				}

				// Netmap is binary so it's lazily persisted, wait for it
				await progress.Netmap.PersistingTask;
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Error while persisting scan state...", ex);
				throw;
			}
		}

		// BACKGROUND:
		// We want to walk the whole subnet evenly (we don't want to hit AO,WX and perhaps other ips OID end with many 0)
		// Moreover, for persistance purposes we want to be able to split a subnet on fixed size shards and iterate through those shards
		// so we can dump status and resume partial scannings
		//
		// Thus, we need N x S enumerators to walk a N subnets on S shards
		//
		// We want to avoid N booleans to tell which ShardIterator is usable,
		// because it implies concurrent race conditions and/or unnecessary busy waiting

		public Func<Task<KeyValuePair<IPAddress, IpRange>>> BuildGetNext(
			Dictionary<int, List<CyclicGroupIterator<KeyValuePair<IPAddress, IpRange>>>> iterators,
			int workerId, int fromShard,
			Func<int, int, Task> shardOverCallback)
		{
			// The returned closure owns currentShard, the enumerator and its own lastStatusDump.
			// Each worker awaits its closure one call at a time, so these need no locking; only
			// the counters and ProgressReporter are shared. A pair with a null key means every
			// shard is exhausted for this worker.
			int currentShard = fromShard;
			var enumerator = iterators[currentShard][workerId].GetEnumerator();
			var lastStatusDump = this.Clock.GetCurrentInstant();

			return async () =>
			       {
				       if (enumerator == null) throw new InvalidOperationException("Enumeration has already completed");

				       // Example with 3 shards and worker 2 starting at shard 1: it reads
				       // iterators[1][2] until that runs dry, reports (2, 1), moves to
				       // iterators[2][2], and once that is empty too ++currentShard reaches 3,
				       // which ends the loop.
				       if (enumerator.MoveNext())
				       {
					       var val = enumerator.Current;
					       ProgressReporter?.Report(val.Key);
					       Interlocked.Decrement(ref m_currentScanRemainingIps);
					       Interlocked.Increment(ref m_currentScanIpScanned);
					       return val;
				       }

				       // Fires once for each call that finds the current shard exhausted, with
				       // that shard's id; shards that the loop below passes without finding an
				       // address are not reported.
				       await shardOverCallback(workerId, currentShard);

				       while (++currentShard < iterators.Count)
				       {
					       enumerator.Dispose();
					       enumerator = iterators[currentShard][workerId].GetEnumerator();
					       if (enumerator.MoveNext())
					       {
						       var val = enumerator.Current;
						       ProgressReporter?.Report(val.Key);
						       Interlocked.Decrement(ref m_currentScanRemainingIps);
						       Interlocked.Increment(ref m_currentScanIpScanned);
						       return val;
					       }
				       }

				       // Nothing has been found so far, we can assume all shards have been consumend by others, so dump status :)

				       if (m_dumpStatus)
				       {
					       // The lock is on the scanner, so workers that finish together log one
					       // at a time. Because lastStatusDump belongs to this closure, a worker
					       // that runs out more than 60 minutes after its closure was built logs
					       // the full status.
					       lock (this)
					       {
						       if (this.Clock.GetCurrentInstant() >= lastStatusDump + DumpStatusDelay)
						       {
							       DumpFullStatus();
							       lastStatusDump = this.Clock.GetCurrentInstant();
						       }
					       }
				       }

				       enumerator.Dispose();
				       // The default pair has a null key, which is the signal that ends
				       // PerformFirstScan's loop.
				       return new KeyValuePair<IPAddress, IpRange>();
			       };
		}

		#region Rules Graphs

		/// <summary>
		/// Builds a cache key from the step plus each of result_oem, result_vendor and result_model
		/// present, in that order: "scanning.step2" with vendor V and model M becomes
		/// "scanning.step2|V|M". A missing key gives a graph built from the first host's values and
		/// ip, which later hosts with the same key then reuse. When two workers miss at once, both
		/// build; TryAdd keeps the first, and the other returns its own graph.
		/// </summary>
		private List<ExpertSystemGraphElement> GetRulesForStep(string step, DetectedHostValues values,
				CancellationToken ct)
		{
			Contract.NotNullOrEmpty(step, nameof(step));
			ct.ThrowIfCancellationRequested();

			string key    = step;
			string pv     = null;
			string vendor = null;
			string model  = null;

			if (values != null && values.ContainsKey("result_oem"))
			{
				pv =  values.ProductVendor;
				key += "|" + pv;
			}

			if (values != null && values.ContainsKey("result_vendor"))
			{
				vendor =  values.Vendor;
				key    += "|" + vendor;
			}

			if (values != null && values.ContainsKey("result_model"))
			{
				model = values.Model;
				key   += "|" + model;
			}

			if (!this.RulesGraphsCache.TryGetValue(key, out List<ExpertSystemGraphElement> graph))
			{
				var rules = this.PrinterDb.GetRulesId(step, pv, vendor, model, ct);
				// With null values, an empty JsonObject and a null ip are passed to GetGraph.
				graph = m_rulesManager.GetGraph(rules, values?.Items.ToJsonObject(kvp => kvp.Key, kvp => kvp.Value.Value) ?? new JsonObject(), values?.Ip);
				this.RulesGraphsCache.TryAdd(key, graph);
			}
			return graph;

		}

		#endregion

		/// <summary>
		/// Sets the parameters used to dump debug traces
		/// </summary>
		public void SetDumpRules(DumpParams dumpParams)
		{
			// Atomic swap; workers already created keep the params they were given.
			Interlocked.Exchange(ref m_dumpParams, dumpParams);
		}


		/// <summary>
		/// Logs only at Info level, from any thread. Workers may be replaced by a new scan while
		/// this runs.
		/// </summary>
		public void DumpFullStatus()
		{
			if(Sioux.IsInfo) Sioux.Info($"ScanSystem : Status = {Status}");
			if(Sioux.IsInfo) Sioux.Info($"CurrentScan : {CurrentScanIpScanned} Ip Scanned | {CurrentScanRemainingIps} Remaining Ips / {CurrentScanIpCount} Total Ips using {Workers?.Count} Workers ");
			if (Workers != null)
			{
				if(Sioux.IsInfo) Sioux.Info("Dumping Workers status : ");
				foreach (var worker in Workers)
				{
					if(Sioux.IsInfo) Sioux.Info("- " + worker.DumpFullStatus());
				}
			}
		}

		/// <summary>
		/// Cancels first so running workers see the token before the IoManagerStore they use is
		/// disposed.
		/// </summary>
		public void Dispose()
		{
			m_cts.SafeCancelAndDispose();
			this.IoManagerStore.Dispose();
			m_subjectStatus.OnCompleted();

		}

		#region Status...

		/// <summary>
		/// Kept as an int holding a ScannerStatus so Interlocked.CompareExchange can claim the
		/// scanner atomically.
		/// </summary>
		private int m_status;

		public ScannerStatus Status => (ScannerStatus) m_status;

		#endregion

		private readonly CancellationTokenSource m_cts;
		private readonly RulesManager m_rulesManager;

		public ConcurrentQueue<IDictionary<string, object>> FirstScanResults { get; private set; }

		/// <summary>
		/// Keyed as in GetRulesForStep; nothing here removes entries, so graphs are kept for the
		/// scanner's whole lifetime.
		/// </summary>
		public ConcurrentDictionary<string, List<ExpertSystemGraphElement>> RulesGraphsCache { get; }

		#region StatusObservable

		/// <summary>
		/// Source for the PrinterStatus observable
		/// </summary>
		private readonly Subject<ScannerStatus> m_subjectStatus;

		/// <summary>
		/// Emits Scanning when a scan claims the scanner, and Idle when the scan ends or loading
		/// its progress fails; it completes on Dispose. Values can come from worker threads, and
		/// late subscribers only see later changes.
		/// </summary>
		public IObservable<ScannerStatus> StatusObservable { get; }

		#endregion

		/// <summary>
		/// State and logic of one scanning thread, filled in through an object initializer with no
		/// checks. The dump fields are written with Interlocked and read with Volatile, so
		/// DumpFullStatus on another thread sees recent values.
		/// </summary>
		[DebuggerDisplay("Id={" + nameof(Id) + "}, CurrentIP={" + nameof(m_currentIp) + "}")]
		public sealed class ScanWorker
		{
			/// <summary>
			/// Rebuilt on each PerformFullDetection when step2 or step3 dumping is on, otherwise
			/// null.
			/// </summary>
			private GraphvizWriter m_graphVizWriter;

			#region Attributes

			public int Id { get; set; }

			public IClock Clock { get; set; }

			public MonitoringRunner Runner { get; set; }

			public DumpParams DumpParams { get; set; }

			public bool LogEnabled { get; set; }

			public Func<string, DetectedHostValues, CancellationToken, List<ExpertSystemGraphElement>> GetRulesForStep { get; set; }

			/// <summary>
			/// Called with the ip, the final values and the range id at the end of a successful
			/// full detection, only when a model was found.
			/// </summary>
			public Func<string, DetectedHostValues, string, Task> ProcessScannedHost { get; set; }

			public NetworkMap Netmap { get; set; }

			public IoManagerStore IoManagerStore { get; set; }

			/// <summary>
			/// Returns a pair with a null key when the worker has nothing left to scan.
			/// </summary>
			public Func<Task<KeyValuePair<IPAddress, IpRange>>> GetNextAsync { get; set; }
			#endregion

			#region Dump Status

			private string m_currentIp;

			public string CurrentIp
			{
				get => Volatile.Read(ref m_currentIp);
				set => Interlocked.Exchange(ref m_currentIp, value);
			}

			private int m_currentAction;

			public ScanWorkerAction CurrentAction
			{
				get => (ScanWorkerAction) Volatile.Read(ref m_currentAction);
				set => Interlocked.Exchange(ref m_currentAction, (int) value);
			}

			private int m_workerStatus;

			public ScanWorkerStatus Status
			{
				get => (ScanWorkerStatus) Volatile.Read(ref m_workerStatus);
				set => Interlocked.Exchange(ref m_workerStatus, (int) value);
			}

			#endregion

			#region Implementations...

			/// <summary>
			/// Pulls addresses until a null key and scans each. A host that FirstScan rejects is
			/// simply skipped. Exceptions from GetNextAsync or dealWithResult set the status to
			/// Error and fault this worker's task, which stops only this worker; FirstScan itself
			/// swallows non-fatal errors.
			/// </summary>
			public async Task PerformFirstScan(Func<DetectedHostValues, ScanWorker, CancellationToken, Task> dealWithResult,
				IoMode scanMode, CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();

				try
				{
					Status = ScanWorkerStatus.Scanning;
					var item = await GetNextAsync();

					while (item.Key != null)
					{
						ct.ThrowIfCancellationRequested();

						CurrentIp = item.Key.ToString();
						// A new IoManager for each address, in the mode chosen by the caller.
						var ioManager = this.IoManagerStore.GetNewIoManager(item.Key, null, null, null, null, scanMode, ct);
						var f = await FirstScan(item.Key, item.Value, ioManager, ct);

						if (f != null)
						{
							if (dealWithResult != null)
							{
								await dealWithResult(f, this, ct);
								CurrentAction = ScanWorkerAction.Finished;
							}
							else
							{
								CurrentAction = ScanWorkerAction.Finished;
							}
						}

						item = await GetNextAsync();
					}

					Status = ScanWorkerStatus.Finished;
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Status = ScanWorkerStatus.Error;
					throw;
				}
			}

			// Occurs on a CancelableActionThread
			public async Task<DetectedHostValues> ScanHostAsync(IPAddress ip, IoMode scanMode, CancellationToken ct)
			{
				var ioManager = this.IoManagerStore.GetNewIoManager(ip, null, null, null, null, scanMode, ct);
				return await FirstScan(ip, new IpRange(Guid.NewGuid().ToString(), ip, new RangeOptions()), ioManager, ct);
			}

			/// <summary>
			/// Runs the checks in order and returns null as soon as one fails: ping, SNMP
			/// community, MIB and MAC probes, printer test. The netmap records each stage the host
			/// passes. Non-fatal errors are logged at Profile level, set the action to Error and
			/// also give null.
			/// </summary>
			private async Task<DetectedHostValues> FirstScan(IPAddress ip, IpRange range, IoManager ioManager, CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();

				try
				{
					CurrentAction = ScanWorkerAction.SearchingHost;
					var ping = await ioManager.Snmp.Ping(ct);
					if (!ping)
					{
						return null;
					}

					Netmap?.PingOk(ip);
					CurrentAction = ScanWorkerAction.CheckingIsPrinter;

					var dicoValues = new DetectedHostValues
					                 {
						                 { "ip", DetectedValue.MakeSureValue(ip, this.Clock.GetCurrentInstant()) },
						                 { "ping", DetectedValue.MakeSureValue(true, this.Clock.GetCurrentInstant()) },
					                 };

					// With no custom keys the set is empty, SupportsSnmp then tries nothing and
					// returns false, and the host is dropped.
					var communities = range.CustomSnmpKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					var snmp = await SupportsSnmp(ioManager, communities, ct);

					if (!snmp)
					{
						return null;
					}

					Netmap?.SnmpOk(ip);

					// SupportsSnmp has written the community that answered into the state, so this
					// records the working one.
					dicoValues["community"] = DetectedValue.MakeSureValue(ioManager.State.SnmpOptions.Community, this.Clock.GetCurrentInstant());
					dicoValues["snmp"]      = DetectedValue.MakeSureValue(true, this.Clock.GetCurrentInstant());

					// RunFirstStep only returns the keys snmp.host, snmp.print and
					// checkpoint.macaddress, which differ from those already added, so Add does
					// not hit a duplicate.
					var list = await RunFirstStep(ioManager, ct);
					foreach (var pair in list)
					{
						dicoValues.Add(pair.Key, pair.Value);
					}

					string macAddress = dicoValues.MacAddress;

					if (!string.IsNullOrEmpty(macAddress))
					{
						var vendor = MacAddressHelper.GetCanonicalVendorId(MacAddressHelper.GetMacAddressVendor(macAddress));

						if (!string.IsNullOrEmpty(vendor))
						{
							// Only set when a canonical vendor id is found; IsPrinter checks it
							// last.
							dicoValues["temp.macvendor"] = DetectedValue.MakeSureValue(vendor, default);
						}
					}

					// Any of these keys may be missing when its probe faulted.
					var isPrinter = await IsPrinter(dicoValues, ioManager, ct);

					if (!isPrinter)
					{
						return null;
					}

					Netmap?.PrinterFound(ip);
					var nowDate = this.Clock.GetCurrentInstant();
					dicoValues["isprinter"]     = DetectedValue.MakeSureValue(true, default);
					dicoValues["id"]            = DetectedValue.MakeSureValue(ip.ToString(), default);
					dicoValues["lastseen"]      = DetectedValue.MakeSureValue(nowDate, default);
					dicoValues["lastcheck"]     = DetectedValue.MakeSureValue(nowDate, default);
					dicoValues["iprange.id"]    = DetectedValue.MakeSureValue(range.Id, default);
					dicoValues["temp.iprange"]  = DetectedValue.MakeSureValue(range, default);

					return dicoValues;
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (Sioux.IsProfile && !Environment.HasShutdownStarted) Sioux.Profile($"{nameof(FirstScan)} failed on host[{ip}], {ex.Message}");
					CurrentAction = ScanWorkerAction.Error;
					return null;
				}
			}

			/// <summary>
			/// Tries the communities in set order; the first one whose GetNext from Oid.Base is
			/// valid is stored in State.SnmpOptions.Community. A connection flagged as a failed
			/// ghost image stops the search with false. Other non-fatal errors move on to the next
			/// community, except IOException, ObjectDisposedException and
			/// InvalidOperationException, which are rethrown to FirstScan.
			/// </summary>
			private async Task<bool> SupportsSnmp(IoManager ioManager, HashSet<string> communities, CancellationToken ct)
			{
				foreach (var community in communities)
				{
					ct.ThrowIfCancellationRequested();
					try
					{
						var snmpConnection = SnmpIoManager.CreateSnmpConnection(ioManager.State, community);
						if (snmpConnection is SnmpConnection sc && sc.IsFailedGhostImage()) return false;
						if ((await snmpConnection.GetNextAsync(Oid.Base, ct)).IsValid)
						{
							ioManager.State.SnmpOptions.Community = community;
							return true;
						}
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						//Propagate first exception if exists
						if (ex is IOException) throw;
						if (ex is ObjectDisposedException || ex is InvalidOperationException) throw;
					}
				}
				return false;
			}

			/// <summary>
			/// Runs the three probes in parallel. A faulted probe yields a null value and is
			/// dropped, so its key is absent from the result. If ct is cancelled, the continuations
			/// are cancelled and Task.WhenAll throws.
			/// </summary>
			private async Task<Dictionary<string, DetectedValue>> RunFirstStep(IoManager ioManager, CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();

				var items = await Task.WhenAll(
					Task.Run(() => SupportsHostMib(ioManager, ct), ct).ContinueWith(task =>
					{
						if (task.IsFaulted)
						{
							task.Observed();
							return new KeyValuePair<string, DetectedValue>("snmp.host", null);
						}
						return new KeyValuePair<string, DetectedValue>("snmp.host", DetectedValue.MakeSureValue(task.Result, this.Clock.GetCurrentInstant()));
					}, ct),
					Task.Run(() => SupportsPrintMib(ioManager, ct), ct).ContinueWith(task =>
					{
						if (task.IsFaulted)
						{
							task.Observed();
							return new KeyValuePair<string, DetectedValue>("snmp.print", null);
						}
						return new KeyValuePair<string, DetectedValue>("snmp.print", DetectedValue.MakeSureValue(task.Result, this.Clock.GetCurrentInstant()));
					}, ct),
					Task.Run(() => GetMacAddress(ioManager, ct), ct).ContinueWith(task =>
					{
						if (task.IsFaulted)
						{
							task.Observed();
							return new KeyValuePair<string, DetectedValue>("checkpoint.macaddress", null);
						}
						return new KeyValuePair<string, DetectedValue>("checkpoint.macaddress", DetectedValue.MakeSureValue(task.Result, this.Clock.GetCurrentInstant()));
					}, ct)
				);
				return items.Where(kvp => kvp.Value != null).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
			}

			public async Task<bool> SupportsPrintMib(IoManager ioManager, CancellationToken ct)
			{
				var printTree = Oid.FromOid("1.3.6.1.2.1.43");
				var oid = await ioManager.Snmp.GetNext(printTree, ct);
				// GetNext from the tree root returns the next OID the agent has. The MIB counts as
				// supported only if that OID still lies inside the tree; an agent with nothing
				// there returns an OID past it, which gives false.
				return oid.IsValid ? oid[0].Oid.IsChildOf(printTree) : false;
			}

			public async Task<bool> SupportsHostMib(IoManager ioManager, CancellationToken ct)
			{
				var hostTree = Oid.FromOid("1.3.6.1.2.1.25");
				var oid = await ioManager.Snmp.GetNext(hostTree, ct);
				return oid.IsValid ? oid[0].Oid.IsChildOf(hostTree) : false;
			}

			public async Task<string> GetMacAddress(IoManager ioManager, CancellationToken ct)
			{
				// Walks the interface table with this worker's default encoding table;
				// BravevoHelpers picks the MAC address from the rows.
				List<Interfaces> ifaces = await ioManager.Snmp.WalkTableAsync<Interfaces>(
					KnownOids.Interfaces.InterfacesEntries, Interfaces.GetPropertyFromPdu, ct, this.DefaultEncodingTable);

				string macAddress = BravevoHelpers.GetMacAddress(ifaces);

				return macAddress;
			}

			/// <summary>
			/// Tests in order, and the first one that decides wins: print MIB support means a
			/// printer; then the enterprise name from the first child of KnownOids.System.ObjectOid
			/// is looked up in PrinterVendors; then host MIB device types; then the MAC vendor. A
			/// false verdict from the enterprise name returns false before the host MIB is checked.
			/// A null verdict falls through to the next test.
			/// </summary>
			public async Task<bool> IsPrinter(DetectedHostValues dico, IoManager ioManager, CancellationToken ct)
			{
				//Assume that, if PrintMIB was supported, the host is a printer
				if (dico.Get<bool>("snmp.print"))
				{
					return true;
				}

				var oidProbe = await ioManager.Snmp.GetFirstChild(KnownOids.System.ObjectOid, ct);
				var printerVendors = ScanExpertSystem.PrinterVendors;
				if (oidProbe != null && oidProbe.IsValid && !oidProbe.IsEmpty)
				{
					string pvendor = SnmpOids.GetEnterpriseName(oidProbe[0].OidData);

					if (pvendor != null && printerVendors.ContainsKey(pvendor))
					{
						if (printerVendors[pvendor] != null)
						{
							return (bool) printerVendors[pvendor];
						}
					}
				}

				if (dico.Get<bool>("snmp.host"))
				{
					var list = await ioManager.Snmp.Walk(KnownOids.Host.DeviceTypeRoot, ct);

					if (list.Count > 0)
					{
						// Any device type entry whose last OID component equals 5 makes the host a
						// printer.
						if (list.Any(packet => packet[0].OidData.Last == 5))
						{
							return true;
						}
					}
				}

				var vendor = dico.Get<string>("temp.macvendor");
				if (!string.IsNullOrEmpty(vendor) && printerVendors.ContainsKey(vendor))
				{
					if (printerVendors[vendor] != null)
					{
						return (bool) printerVendors[vendor];
					}
				}

				return false;
			}

			/// <summary>
			/// Public field shared by this worker's GetMacAddress calls.
			/// </summary>
			public EncodingTable DefaultEncodingTable = new EncodingTable();

			/// <summary>
			/// Returns null for a null host. Otherwise it reuses the store's IoManager for the ip,
			/// or creates a FullScan one with the community found in the first scan, and runs the
			/// step2 graph. Without result_model it returns the step2 values and skips step3 and
			/// ProcessScannedHost. Otherwise it runs step3 when there are rules for it, removes id,
			/// sets both dates and calls ProcessScannedHost. On a non-fatal error it logs the stage
			/// reached and returns the latest values without the callback.
			/// </summary>
			public async Task<DetectedHostValues> PerformFullDetection(DetectedHostValues host, CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();

				ScanWorkerAction firstAction;

				if (host == null)
				{
					return null;
				}

				DetectedHostValues res = host;

				try
				{
					CurrentAction = ScanWorkerAction.MappingPrinter;
					var ipString = host.Ip;

					if (Sioux.IsInfo) Sioux.Info($"Worker[{this.Id}] performing full detection on {ipString}");

					// A malformed ip string throws here and is caught below like any other
					// failure.
					var ip = IPAddress.Parse(ipString);
					this.m_graphVizWriter = null;
					if (this.DumpParams != null)
					{

						var graphVizPath = GetGraphVizPath(ipString);
						if (this.DumpParams.DumpStep2 || this.DumpParams.DumpStep3)
						{
							this.m_graphVizWriter = new GraphvizWriter(graphVizPath, ct, nbFilesPerType: DumpParams.NbFilesPerType, this.Clock);
						}
					}

					string subnetId = host.Get<string>("iprange.id");

					if (!this.IoManagerStore.TryGetIoManager(ip, out IoManager ioManager))
					{
						ioManager = this.IoManagerStore.GetNewIoManager(ip, null, null, null, null, IoMode.FullScan, ct);
						ioManager.State.SnmpOptions.Community = host.Get<string>("community");
					}

					// Removes any temp.io.state entry from the host before its items are passed to
					// the step2 run.
					host.Remove("temp.io.state");

					var lines = GetRulesForStep("scanning.step2", host, ct);

					var nowSW = HiPerfTimer.Ticks;

					//Run ScanStep2 first
					var ctx = new HostContext()
					{
						Address = CurrentIp,
						Cancellation = ct,
						Host    = null,
						Runner  = Runner,
						IoManager = ioManager,
						//these will be instantiated only if LogEnabled is true
						Logs = this.LogEnabled ? new List<(Instant Timestamp, string Level, string Text)>() : null,
						Encodings = new EncodingTable()
					};
					// SetContext is only called here, so step3 runs with this same context.
					this.Runner.SetContext(ctx);

					var items = await this.Runner.RunGraphAsync(lines, host.Items, ct, this.DumpParams != null && this.DumpParams.DumpStep2);
					res = new DetectedHostValues(items);

					// Over 10,000 ms logs a warning; a run of 12,500 ms is reported as 12,500.0
					// ms.
					var cost = HiPerfTimer.ToMilliseconds(HiPerfTimer.Ticks - nowSW);
					if (cost > 10 * 1000 && Sioux.IsWarning) Sioux.Warning($"Worker[{this.Id}] FREEZE! on {this.CurrentIp} ScanStep2 took {cost:N1} ms");

					var logs = ctx.Logs;
					// When logging is on, the collected lines move into logs.scan as a JSON array
					// and the list is cleared, under a lock on the list.
					if (logs != null) lock (logs)
					{
						res["logs.scan"] = DetectedValue.MakeSureValue(JsonArray.FromValues(logs), default);
						logs.Clear();
					}

					if (this.DumpParams != null && this.DumpParams.DumpStep2 && this.Runner.RulesExecution != null)
					{
						// The writer exists here because DumpStep2 being set made the block above
						// create it.
						await m_graphVizWriter.WriteGraphViz("step2", Runner.RulesExecution);
					}

					// Without a model name, step3 cannot be chosen, and the host is not passed to
					// ProcessScannedHost.
					if (!res.ContainsKey("result_model"))
					{
						if (Sioux.IsDebug) Sioux.Debug($"worker[" + this.Id + "] could not determine model name for host at " + ipString);
						return res;
					}

					lines = GetRulesForStep("scanning.step3", res, ct);
					if (lines != null && lines.Count > 0)
					{
						nowSW = HiPerfTimer.Ticks;
						//Run ScanStep3 only if needed
						items = await this.Runner.RunGraphAsync(lines, res.Items, ct, this.DumpParams != null && this.DumpParams.DumpStep3);

						res = new DetectedHostValues(items);
						cost = HiPerfTimer.ToMilliseconds(HiPerfTimer.Ticks - nowSW);
						if (cost > 10 * 1000 && Sioux.IsWarning) Sioux.Warning($"Worker[{this.Id}] FREEZE! on {this.CurrentIp} ScanStep2 took {cost:N1} ms");
						if (m_graphVizWriter != null && this.DumpParams != null && this.DumpParams.DumpStep3 && this.Runner.RulesExecution != null)
						{
							await m_graphVizWriter.WriteGraphViz("step3", Runner.RulesExecution);
						}
					}

					// Removes the id that FirstScan set from the ip.
					res.Remove("id");

					//Add last dates
					var nowDate = Clock.GetCurrentInstant();
					res["lastcheck"] = DetectedValue.MakeSureValue(nowDate, default);
					res["lastseen"]  = DetectedValue.MakeSureValue(nowDate, default);

					if (ProcessScannedHost != null)
					{
						await ProcessScannedHost(ipString, res, subnetId);
					}

					if (Sioux.IsInfo) Sioux.Info($"Worker[{this.Id}] new host[{ipString}] ready to monitor.");

					return res;
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					firstAction   = CurrentAction;
					CurrentAction = ScanWorkerAction.Error;
					if (Sioux.IsInfo) Sioux.Warning($"Error while scanning {host.Ip} at step {firstAction}: [{ex.GetType().Name}] {ex.Message}");
					return res;
				}
			}

			/// <summary>
			/// Yields RootPath, then "Scan", then the ip string, as the folder for that host's
			/// graph dumps.
			/// </summary>
			private string GetGraphVizPath(string id)
			{
				return Path.Combine(DumpParams.RootPath, GraphCategory, id);
			}

			#endregion

			public ScanWorker()
			{
			}

			#region Helpers...

			/// <summary>
			/// One status line for this worker, read by the scanner's DumpFullStatus.
			/// </summary>
			public string DumpFullStatus()
			{
				return $"Worker[Id={Id},Status={Status}] Currently performing {CurrentAction} on {CurrentIp}";
			}

			#endregion

			/// <summary>
			/// Set as a worker moves through each host, so a status dump shows the stage it is at.
			/// </summary>
			public enum ScanWorkerAction
			{
				Idle,
				SearchingHost,
				CheckingIsPrinter,
				MappingPrinter,
				Error,
				Finished
			}

			/// <summary>
			/// Overall state of a worker: Scanning while its loop runs, then Finished, or Error
			/// when an exception ends the loop.
			/// </summary>
			public enum ScanWorkerStatus
			{
				Idle,
				Scanning,
				Error,
				Finished
			}
		}

		#region Private Members

		/// <summary>
		/// Default file name used to store the ip map
		/// </summary>
		public const string NETMAP_FILE_NAME = "netmap.bin";

		/// <summary>
		/// Persisted to the mapping directory after each shard completion, pointing to the next n things to be done
		/// </summary>
		public const string STATUS_FILE_NAME = "status.json";

		#endregion

		/// <summary>
		/// Scans the subnet as StartScanningAsync does and waits for its end: gives the netmap and the
		/// values of each printer found, by its ip. The progress is stored in storeDir only when
		/// storeCurrentIpIfOpen is set.
		/// </summary>
		public async Task<(NetworkMap Netmap, ConcurrentDictionary<string, DetectedHostValues> Ips)> ScanSubnetAsync(Subnet subnet, string storeDir = null, bool storeCurrentIpIfOpen = false)
		{
			// Results are stored by ip, so a later result for the same ip replaces the earlier
			// one. The callback writes to a concurrent dictionary because workers call it in
			// parallel.
			var ips = new ConcurrentDictionary<string, DetectedHostValues>();
			await StartScanningAsync(subnet, (ip, values, rangeId) => { ips[ip] = values; return Task.CompletedTask; }, storeCurrentIpIfOpen ? storeDir : null);
			// StartScanningAsync returns once workers start; awaiting PendingScan waits for the
			// scan to end and for every callback to have run.
			return (await PendingScan, ips);
		}

		/// <summary>Sends one ping to the address and gives its reply</summary>
		public static PingReply PingHost(IPAddress address, int timeoutMs = 1000)
		{
			// Blocks the calling thread for up to timeoutMs; the Ping is disposed once the reply
			// comes back.
			using (var ping = new Ping()) return ping.Send(address, timeoutMs);
		}
	}
}
