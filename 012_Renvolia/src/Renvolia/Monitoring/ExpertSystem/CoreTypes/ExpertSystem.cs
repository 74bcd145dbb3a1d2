/*
 * Provides one entry point that builds and runs a monitoring system and a scan system. Both share
 * one IoManagerStore, printer database and clock. The two static factories build the stores,
 * construct the instance and can start reloading previously known hosts from the database. Scan
 * results go host by host into MonitoringSystem.RegisterHostAsync, and the read methods look hosts
 * up in MonitoringSystem.AllHosts. Dispose cancels the shared linked token, disposes both
 * subsystems and the database, and detaches the process-wide unobserved-task handler that the
 * constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using NodaTime;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.PrinterDb;
using Renvolia.Monitoring.ExpertSystem.Traces;
using Renvolia.Runtime;
using Renvolia.Threading.Tasks;
using Renvolia.Diagnostics.Logging;
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Tools;
using JetBrains.Annotations;

namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	public partial class ExpertSystem : IExpertSystem, IDisposable
	{

		#region Properties...

		/// <summary>
		/// Created from the caller's log provider, or from LogProviders.Default when none is given;
		/// it is used only by the unobserved-task handler.
		/// </summary>
		private readonly Logger Logger;

		[CanBeNull]
		public ScanExpertSystem ScanSystem { get; set; }

		[NotNull]
		public MonitoringExpertSystem MonitoringSystem { get; set; }

		[NotNull]
		public IoManagerStore IoManagerStore { get; set; }

		[NotNull]
		public IPrinterDb PrinterDb { get; set; }

		[NotNull]
		public IClock Clock { get; set; }

		[NotNull]
		public DumpParams DumpGraphVizParams { get; set; }

		[CanBeNull]
		public Task<NetworkMap> CurrentScan => m_currentScan;
		[CanBeNull]
		private Task<NetworkMap> m_currentScan;

		/// <summary>
		/// Exposed as read-only views of counters that StartScanningAsync updates with plain
		/// increments and decrements while it walks a scan's results.
		/// </summary>
		public int CurrentScanIpCount => m_currentScanIpCount;
		private int m_currentScanIpCount;

		public int CurrentScanIpScanned => m_currentScanIpScanned;
		private int m_currentScanIpScanned;

		public int CurrentScanRemainingIps => m_currentScanRemainingIps;
		private int m_currentScanRemainingIps;

		[CanBeNull]
		public Task InitTask => m_initTask;
		/// <summary>
		/// Holds the latest reload task started by InitFromPreviousResultsAsync; it stays null
		/// until that method is first called.
		/// </summary>
		private Task m_initTask;

		/// <summary>
		/// Linked to the caller's token, and its token is handed to both subsystems, so cancelling
		/// either the caller's token or this instance stops both.
		/// </summary>
		private readonly CancellationTokenSource m_cts;

		/// <summary>
		/// Kept in a field so that Dispose unsubscribes the same delegate the constructor
		/// subscribed.
		/// </summary>
		private readonly EventHandler<UnobservedTaskExceptionEventArgs> m_unobservedExceptionHandler;

		#endregion

		#region Init...

		/// <summary>Creates a new instance of the expert system, which will use the specified printerDb to store it's state, and the specified ioManagerStore to access printers</summary>
		private ExpertSystem(
			[NotNull] IPrinterDb printerDb,
			[NotNull] IoManagerStore ioManagerStore,
			[NotNull] Renvolia.ExpertSystem.RulesManager rulesManager,
			int nbScanWorkers,
			CancellationToken ct,
			[CanBeNull] IClock clock = null,
			[CanBeNull] ILogProvider logProvider = null,
			[CanBeNull] IEnumerable<Action<DeviceSnapshot>> notifyNewDevice = null,
			[CanBeNull] IProgress<IPAddress> scanProgress = null,
			[CanBeNull] IProgress<KeyValuePair<Guid, MonitoringTask[]>> monitorProgress = null,
			bool keepTempVals = false,
			[CanBeNull] string version = null)
		{
			Logger = (logProvider ?? LogProviders.Default).CreateLogger<ExpertSystem>();
			PrinterDb = printerDb;
			IoManagerStore = ioManagerStore;
			Clock = clock ?? SystemClock.Instance;

			// Disposal goes through Dispose, which cancels this source before disposing it.
			m_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			m_unobservedExceptionHandler = UnobservedExceptionHandler;

			// Receives the caller's rules manager with autoRun set, while the scan system below
			// always uses RulesHelpers.GetDefaultRules().
			MonitoringSystem = new MonitoringExpertSystem(
				ioManagerStore,
				printerDb,
				rulesManager,
				m_cts.Token,
				Clock,
				logProvider,
				notifyNewDevice,
				autoRun: true,
				keepTempVals,
				version
			)
			{
				ProgressReporter = monitorProgress
			};

			ScanSystem = new ScanExpertSystem(
				nbScanWorkers,
				ioManagerStore,
				printerDb,
				RulesHelpers.GetDefaultRules(),
				m_cts.Token,
				Clock
			)
			{
				ProgressReporter = scanProgress
			};

			// Starts as a completed task whose result is null, so CurrentScan returns a task
			// rather than null right after construction.
			m_currentScan = Task.FromResult<NetworkMap>(null);

			// attach the global error handler (this is shared by all instances of this DLL in the same process!)
			// note: both DLLs (DLL and DPS) will share the same scheduler, so only the last one will catch the exception
			TaskScheduler.UnobservedTaskException += m_unobservedExceptionHandler;
		}

		/// <summary>
		/// Returns the reload task and stores it as InitTask; a second call replaces the stored
		/// task without waiting for the earlier one.
		/// </summary>
		public Task InitFromPreviousResultsAsync(bool withDelay = false)
		{
			var job = MonitoringSystem.ReloadPreviousHostsAsync(withDelay);
			Interlocked.Exchange(ref m_initTask, job);
			return job;
		}

		#endregion

		/// <summary>
		/// Static, so it can run before any instance exists: it passes these types to
		/// PlatformHelpers.PreJit and then calls MacAddressHelper.PreLoad.
		/// </summary>
		public static void Warmup()
		{
			PlatformHelpers.PreJit(
				typeof(ExpertSystem),
				typeof(Renvolia.ExpertSystem.ExpertSystemRunner),
				typeof(MonitoredHost),
				typeof(MonitoringRule),
				typeof(HostContext)
			);
			MacAddressHelper.PreLoad();
		}

		/// <summary>Construit et retourne une nouvelle instance du système expert</summary>
		/// <param name="printerDb">Base de données</param>
		/// <param name="rules">Ensemble de règles utilisées par le système expert</param>
		/// <param name="nbScanWorkers">Nombre de processus parralèles utilisés durant les scans</param>
		/// <param name="ioScheduler">Scheduler utilisé pour les requêtes d'IO</param>
		/// <param name="ct">Token de cancellation</param>
		/// <param name="notifyNewDevice">Callback appelé quand une nouvelle imprimante est trouvée</param>
		/// <param name="clock">Horloge (ou null pour "temps réel")</param>
		/// <param name="logProvider">Default log provider used by the DLL</param>
		/// <param name="fakeNetwork">fake network for redirecting snmp requests to local targets</param>
		/// <param name="initNow">if true, the system will automatically attempt to reload its previous state from the DB and start monitoring devices</param>
		public static ExpertSystem GetExpertSystem(
			[NotNull] IPrinterDb printerDb,
			[NotNull] Renvolia.ExpertSystem.RulesManager rules,
			int nbScanWorkers,
			[NotNull] TaskScheduler ioScheduler,
			CancellationToken ct,
			[CanBeNull] Action<DeviceSnapshot> notifyNewDevice = null,
			[CanBeNull] IClock clock = null,
			[CanBeNull] ILogProvider logProvider = null,
			[CanBeNull] FakeNetwork fakeNetwork = null,
			bool initNow = true,
			bool keepTempVals = false,
			string version = null
		)
		{
			// Only printerDb and rules are validated; ioScheduler and the optional arguments are
			// passed on unchecked.
			Contract.NotNull(printerDb, nameof(printerDb));
			Contract.NotNull(rules, nameof(rules));

			ExpertSystem system = null;
			IoStateStore ioStateStore = null;
			IoManagerStore ioManagerStore = null;
			try
			{
				// The order matters: the state store is built on the database, the IO manager
				// store on the state store, and the system on the manager store.
				ioStateStore = new IoStateStore(printerDb);
				ioManagerStore = new IoManagerStore(ioScheduler, ioStateStore, fakeNetwork, clock);
				system = new ExpertSystem(printerDb, ioManagerStore, rules, nbScanWorkers, ct, clock, logProvider, notifyNewDevice != null ? new [] { notifyNewDevice } : null, version: version, keepTempVals: keepTempVals);

				// The reload task is not awaited, so its failures are not caught by this try
				// block.
				if (initNow) system.InitFromPreviousResultsAsync(true);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// The logger is created here because the instance and its logger may not exist
				// yet.
				var logger = LogProviderExtensions.CreateLogger<ExpertSystem>(logProvider ?? LogProviders.Default);
				logger.Warning("Could not start ExpertSystem... ", e);
				// need to kill everything, so that we don't have dangling tasks still working in the background
				printerDb?.Dispose();
				// Every object created so far is disposed, including the caller's printerDb; the
				// null-conditional calls skip anything not yet built when construction fails
				// partway. The exception is then rethrown.
				ioStateStore?.Dispose();
				ioManagerStore?.Dispose();
				system?.Dispose();
				throw;
			}

			return system;
		}

		/// <summary>
		/// Works like GetExpertSystem, but also forwards the scan and monitor progress reporters
		/// and passes the unawaited reload task to Observed().
		/// </summary>
		public static ExpertSystem GetStandaloneExpertSystem(
			[NotNull] IPrinterDb printerDb,
			[NotNull] Renvolia.ExpertSystem.RulesManager rules,
			int nbScanWorkers,
			[NotNull] TaskScheduler ioScheduler,
			CancellationToken ct,
			[CanBeNull] Action<DeviceSnapshot> notifyNewDevice = null,
			[CanBeNull] IClock clock = null,
			[CanBeNull] ILogProvider logProvider = null,
			[CanBeNull] FakeNetwork fakeNetwork = null,
			[CanBeNull] IProgress<IPAddress> scanProgress = null,
			[CanBeNull] IProgress<KeyValuePair<Guid, MonitoringTask[]>> monitorProgress = null,
			bool initNow = true,
			bool keepTempVals = false,
			string version = null)
		{
			Contract.NotNull(rules, nameof(rules));
			Contract.NotNull(printerDb, nameof(printerDb));

			ExpertSystem system = null;
			IoStateStore ioStateStore = null;
			IoManagerStore ioManagerStore = null;
			try
			{
				ioStateStore = new IoStateStore(printerDb);
				ioManagerStore = new IoManagerStore(ioScheduler, ioStateStore, fakeNetwork, clock);
				system = new ExpertSystem(printerDb, ioManagerStore, rules, nbScanWorkers, ct, clock, logProvider, notifyNewDevice != null ? new [] { notifyNewDevice } : null, scanProgress, monitorProgress, keepTempVals, version);

				if (initNow) system.InitFromPreviousResultsAsync(true).Observed();
				return system;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				var logger = (logProvider ?? LogProviders.Default).CreateLogger<ExpertSystem>();
				// Only the exception message is logged here, and only when warning level is
				// enabled.
				if (logger.IsWarning) logger.Warning("Failed to start ExpertSystem! " + e.Message);
				// need to kill everything, so that we don't have dangling tasks still working in the background
				printerDb?.Dispose();
				ioStateStore?.Dispose();
				ioManagerStore?.Dispose();
				system?.Dispose();
				throw;
			}
		}

		/// <summary>Logs the failures of tasks that nobody awaited, and marks them observed</summary>
		private void UnobservedExceptionHandler(object sender, UnobservedTaskExceptionEventArgs e)
		{
			// The event is static, so this sees failed unawaited tasks from the whole process. It
			// logs them and calls SetObserved so the runtime's unobserved-exception escalation
			// does not apply to them.
			if (Logger.IsWarning) Logger.Warning("Unobserved task exception", e.Exception);
			e.SetObserved();
		}

		/// <summary>
		/// Stores the parameters and forwards them to whichever subsystems exist.
		/// </summary>
		public void SetDumpRulesExec(DumpParams dumpParams)
		{
			this.DumpGraphVizParams = dumpParams;
			ScanSystem?.SetDumpRules(dumpParams);
			MonitoringSystem?.SetDumpRules(dumpParams);
		}

		public void AddNewHostCallback(Action<DeviceSnapshot> callback)
		{
			MonitoringSystem.AddNewHostCallback(callback);
		}

		/// <summary>
		/// Waits for the whole subnet scan to finish, then handles hosts one at a time, each
		/// awaited before the next. IPs without a system description are skipped. IPs whose key
		/// parses as an address must also answer a ping. Each remaining host goes to the callback,
		/// or to AddHostDetails when there is none.
		/// </summary>
		public async Task StartScanningAsync([NotNull] Subnet subnet, [CanBeNull] string storeCurrentIpFile = null, [CanBeNull] Func<string, DetectedHostValues, string, Task> callback = null)
		{
			var results = await ScanSystem.ScanSubnetAsync(subnet, storeCurrentIpFile, storeCurrentIpIfOpen: true);

			foreach (var ip in results.Ips)
			{
				var sysDescr = ip.Value.SysDescr;

				// Test if at least, sytem description is retrieved
				if (string.IsNullOrEmpty(sysDescr)) continue;

				// Counted before the ping check, so hosts that fail the ping still count as
				// scanned, but only hosts handed off reduce the remaining count.
				m_currentScanIpScanned++;
				if (IPAddress.TryParse(ip.Key, out var address))
				{
					// Called without await, so each ping blocks this loop; a key that does not
					// parse as an address skips the ping and is handed off directly.
					var pingAnswer = ScanExpertSystem.PingHost(address);
					if (pingAnswer.Status != IPStatus.Success) continue;
				}

				if (callback != null)
					await callback(ip.Key, ip.Value, ip.Value.SubnetId);
				else
					await AddHostDetails(ip.Key, ip.Value, ip.Value.SubnetId);
				m_currentScanRemainingIps--;
			}
		}

		/// <summary>
		/// Wraps the optional callback so that each scanned host is registered for monitoring. The
		/// IP string passed by StartScanningAsync is ignored.
		/// </summary>
		public async Task MapNetworkAsync([NotNull] Subnet subnet, [CanBeNull] Func<DetectedHostValues,string,Task> callback = null, [CanBeNull] string storeCurrentIpFile = null)
		{
			// Start Map
			var registerCallback = new Func<string, DetectedHostValues, string, Task>(async (ip, host, range) =>
			{
				// Register host in monitoring system
				var task = MonitoringSystem.RegisterHostAsync(host, true, true);

				// Callback
				if (callback != null)
				{
					// Registration has already started, so the callback runs while it is in
					// progress; awaiting the registration afterwards surfaces its failure for this
					// host.
					await callback(host, range);
				}

				// Await host registration after callback to avoid suspending scan
				await task;
			});

			await StartScanningAsync(subnet, storeCurrentIpFile, registerCallback);
		}

#region Read/Write

		/// <summary>
		/// Returns the host's last known snapshot, or null when no host has this id.
		/// </summary>
		public DeviceSnapshot GetHostResults(Guid id)
		{
			var host = MonitoringSystem.GetHostById(id, false);
			return host?.Values;
		}

		public Dictionary<Guid, DeviceSnapshot> GetHostsResults(IEnumerable<Guid> ids)
		{
			Contract.NotNull(ids, nameof(ids));
			// Unknown ids map to null; a duplicate id makes ToDictionary throw.
			return ids.ToDictionary(id => id, id => GetHostResults(id));
		}

		public Dictionary<Guid, DeviceSnapshot> GetAllResults()
		{
			// Keyed by each host's Id, with its current Values snapshot.
			return MonitoringSystem.AllHosts.Values.ToDictionary(h => h.Id, h => h.Values);
		}

		public Dictionary<Guid, DetectedHostValues> GetAllDicoResults()
		{
			return MonitoringSystem.AllHosts.Values.ToDictionary(h => h.Id, h => h.GetValues());
		}

		/// <summary>
		/// Returns the host's CurrentValues task, or null rather than a completed task when the id
		/// is unknown.
		/// </summary>
		public Task<DeviceSnapshot> GetHostRefreshedResults(Guid id)
		{
			var host = MonitoringSystem.GetHostById(id, false);
			return host?.CurrentValues;
		}

		public Dictionary<Guid, Task<DeviceSnapshot>> GetAllRefreshedResults()
		{
			return MonitoringSystem.AllHosts.Values.ToDictionary(h => h.Id, h => h.CurrentValues);
		}

		public Dictionary<Guid, Task<DeviceSnapshot>> GetHostsRefreshedResults(IEnumerable<Guid> ids)
		{
			Contract.NotNull(ids, nameof(ids));
			// Pre-sized only when ids is a collection. Unlike GetHostsResults, unknown ids are
			// left out instead of mapped to null, and a repeated known id makes Add throw.
			var results = new Dictionary<Guid, Task<DeviceSnapshot>>((ids as ICollection<Guid>)?.Count ?? 0);
			var hosts = MonitoringSystem.AllHosts;
			foreach (var id in ids)
			{
				if (hosts.TryGetValue(id, out var host))
					results.Add(id, host.CurrentValues);
			}
			return results;
		}

		/// <summary>
		/// Replaces any earlier publish callback on the host; the closure captures hostId so the
		/// callback learns which host published. Returns false when the id is unknown.
		/// </summary>
		public bool TrySetPublishResultCallback(Guid hostId, Action<Guid, DetectedHostValues> callback)
		{
			var host = MonitoringSystem.GetHostById(hostId, false);

			if (host == null)
				return false;
			
			host.PublishNewResults = delegate (DetectedHostValues values) { callback(hostId, values); };

			return true;
		}

		/// <summary>
		/// Pause, stop and resume return a completed task when the host is not found; resume looks
		/// the host up with the second argument set to true, unlike pause and stop.
		/// </summary>
		public Task PauseHostAsync(Guid hostId, CancellationToken ct) => MonitoringSystem.GetHostById(hostId)?.PauseAsync(ct) ?? Task.CompletedTask;

		public Task StopHostAsync(Guid hostId, CancellationToken ct) => MonitoringSystem.GetHostById(hostId)?.StopAsync(ct) ?? Task.CompletedTask;

		public Task ResumeHostAsync(Guid hostId, CancellationToken ct) => MonitoringSystem.GetHostById(hostId, true)?.ResumeAsync(ct) ?? Task.CompletedTask;

		public async Task DeleteHostAsync(Guid hostId, CancellationToken ct)
		{
			await MonitoringSystem.DeleteHostAsync(hostId, ct);
		}

#endregion

		/// <summary>
		/// Cancels first so background work sees cancellation before its owners are disposed. The
		/// finally block disposes the token source and detaches the global handler even when one of
		/// the disposals throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				m_cts.SafeCancel();
				ScanSystem?.Dispose();
				MonitoringSystem?.Dispose();
				PrinterDb?.Dispose();
			}
			finally
			{
				m_cts.SafeCancelAndDisposeDefered();
				TaskScheduler.UnobservedTaskException -= m_unobservedExceptionHandler;
			}
		}

		/// <summary>
		/// Ignores ip and range and registers the host the same way MapNetworkAsync does.
		/// </summary>
		private Task AddHostDetails(string ip, DetectedHostValues host, string range)
		{
			return MonitoringSystem.RegisterHostAsync(host, true, true);
		}

	}

}
