/*
 * Keeps a registry of monitored network devices keyed by Guid and drives their periodic
 * monitoring. Hosts arrive through RegisterHostsAsync or RegisterHostAsync, either from a scan or
 * reloaded from the printer database. A host is first matched by IP; otherwise it is validated,
 * given its rule ids from the database and built by CreateHostInternal. The host map and the
 * callback list are immutable collections replaced through ImmutableHelpers.Publish, so readers
 * always enumerate a snapshot. Unless autoRun is false, the constructor starts LoopForValidity,
 * which calls CheckForValidities on each heartbeat, and Dispose disposes the hosts and then
 * cancels the shared token source.
 */
namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	#region References

	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reactive.Linq;
	using System.Reactive.Subjects;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.ExpertSystem;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Helpers;
	using Renvolia.Monitoring.ExpertSystem.IOManagers;
	using Renvolia.Monitoring.ExpertSystem.PrinterDb;
	using Renvolia.Monitoring.ExpertSystem.Traces;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using NodaTime;
	using AgentAndBackendCommons.Shared.Enums;

	#endregion

	/// <summary>Expert System that monitors all devices on the network</summary>
	public partial class MonitoringExpertSystem : IDisposable
	{

		#region Fields

		/// <summary>
		/// Interval in seconds that the constructor passes to LoopForValidity when autoRun is true.
		/// </summary>
		private const int HEART_BEAT_SEC = 5;

		/// <summary>Duration during which a LOST host is checked and potentially put back as Idle</summary>
		public readonly Duration DumpStatusDuration = Duration.FromMinutes(2 * 60)/*2h*/;

		/// <summary>
		/// Middle path segment between DumpParams.RootPath and the host id in ComputeRootPath.
		/// </summary>
		private const string GraphCategory = "Monitoring";

		private readonly Logger Logger;
		/// <summary>
		/// Linked to the constructor token. Its token is handed to every host, runner, writer and
		/// database call, so cancelling it stops all of them.
		/// </summary>
		private readonly CancellationTokenSource m_cts;

		private string m_version;

		/// <summary>
		/// Replaced wholesale rather than mutated. Writers go through ImmutableHelpers.Publish, so
		/// enumerations such as CheckForValidities work on a consistent snapshot.
		/// </summary>
		private ImmutableDictionary<Guid, MonitoredHost> m_hosts;
		private readonly RulesManager m_rulesManager;
		/// <summary>
		/// Stays null until a callback is supplied by the constructor or AddNewHostCallback.
		/// </summary>
		private ImmutableList<Action<DeviceSnapshot>> m_newHostCallbacks;
		/// <summary>
		/// Null until SetDumpRules is called. While it is null, new hosts get no Graphviz writer.
		/// </summary>
		private DumpParams m_dumpParams;

		#endregion

		#region Public members

		/// <summary>
		/// When set, LoopForValidity skips its delay and runs passes back to back. It is also
		/// copied onto each host created afterwards.
		/// </summary>
		public IProgress<KeyValuePair<Guid, MonitoringTask[]>> ProgressReporter { get; set; }

		/// <summary>
		/// When not null, overrides the host's own default at registration and is passed to host
		/// Init.
		/// </summary>
		public int? CheckHostDelayMs { get; set; }

		/// <summary>Ensemble des hôtes connus par le système, indépendamment du statut</summary>
		public IDictionary<Guid, MonitoredHost> AllHosts => m_hosts;

		/// <summary>
		/// How long a task result stays valid before the host reruns that task. The same dictionary
		/// instance is handed to every created host.
		/// </summary>
		public Dictionary<MonitoringTask, Duration> RulesValidity { get; set; }

		public IClock Clock { get; }

		public IoManagerStore IoManagerStore { get; set; }

		public IPrinterDb PrinterDb { get; }

		public DumpParams DumpParams => m_dumpParams;

		public bool LogsEnabled { get; set; }

		public bool KeepTempValues { get; set; }

		/// <summary>
		/// This hook and the two below are copied into each host's MonitoringRunner at creation, so
		/// reassigning them later leaves existing hosts unchanged.
		/// </summary>
		public Action<HostContext, ExpertSystemRule, JsonValue> RuleExecuting { get; set; }

		public Action<HostContext, ExpertSystemRule, JsonValue, DetectedValue> RuleCompleted { get; set; }

		public Action<HostContext, ExpertSystemRule, JsonValue, Exception> RuleFailed { get; set; }

		#endregion

		#region Constructors...

		/// <summary>
		/// Create the monitoring expert system
		/// </summary>
		/// <param name="ioManagers"></param>
		/// <param name="printerDb"></param>
		/// <param name="rulesManager"></param>
		/// <param name="ct"></param>
		/// <param name="clock"></param>
		/// <param name="logProvider"></param>
		/// <param name="notifyNewDeviceFound">List of callbacks that are called when a new device is first recognized</param>
		/// <param name="autoRun">If True (default), the system will immediately start the monitoring loop. If False, nothing is executed and you have to start the monitoring manually with a call to <see cref="LoopForValidity"/></param>
		/// <param name="keepTemp"></param>
		/// <param name="version"></param>
		public MonitoringExpertSystem(
			[NotNull] IoManagerStore ioManagers,
			[NotNull] IPrinterDb printerDb,
			[NotNull] RulesManager rulesManager,
			CancellationToken ct,
			IClock clock = null,
			ILogProvider logProvider = null,
			IEnumerable<Action<DeviceSnapshot>> notifyNewDeviceFound = null,
			bool autoRun = true,
			bool keepTemp = false,
			string version = null
		)
		{
			// Arguments are checked before anything is built, and an already cancelled token
			// throws here.
			Contract.NotNull(ioManagers, nameof(ioManagers));
			Contract.NotNull(printerDb, nameof(printerDb));
			Contract.NotNull(rulesManager, nameof(rulesManager));
			ct.ThrowIfCancellationRequested();

			this.Logger = (logProvider ?? LogProviders.Default).CreateLogger<MonitoringExpertSystem>();

			m_hosts = ImmutableDictionary.Create<Guid, MonitoredHost>();

			m_rulesManager = rulesManager;
			this.IoManagerStore = ioManagers;
			this.PrinterDb = printerDb;

			// Default periods: for example, Status and Alerts are refreshed every minute, while
			// Description and Lifecycle are refreshed once a day.
			this.RulesValidity = new Dictionary<MonitoringTask, Duration>
			{
				{ MonitoringTask.Alerts, Duration.FromMinutes(1) },
				{ MonitoringTask.Counters, Duration.FromMinutes(5) },
				{ MonitoringTask.Supplies, Duration.FromMinutes(10) },
				{ MonitoringTask.Lifecycle, Duration.FromDays(1) },
				{ MonitoringTask.Description, Duration.FromDays(1) },
				{ MonitoringTask.Status, Duration.FromMinutes(1) }
			};
			this.Clock = clock ?? SystemClock.Instance;
			this.PrinterDb = printerDb;

			this.KeepTempValues = keepTemp;

			m_version = version;

			if (notifyNewDeviceFound != null)
			{
				// Null entries are dropped so that notification never invokes a null delegate.
				m_newHostCallbacks = notifyNewDeviceFound.Where(cb => cb != null).ToImmutableList();
			}

			// Linked so that either the caller's token or Dispose ends the loop and all host work.
			m_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

			if (autoRun)
			{
				// Not awaited: the constructor returns while the loop keeps running in the
				// background.
				LoopForValidity(Duration.FromSeconds(HEART_BEAT_SEC)).Observed();
			}
		}

		/// <summary>
		/// Change the application version, and propagate to all monitored hosts.
		/// </summary>
		///<param name="newVersion">new version</param>
		public void ChangeVersion(string newVersion)
		{
			// Swaps the stored version atomically.
			Interlocked.Exchange(ref m_version, newVersion);
		}


		public async Task ReloadPreviousHostsAsync(bool withDelay = false, bool autoRun = true)
		{
			// Loads every stored host. With autoRun false the hosts are fetched but not
			// registered, and fromScan is false, so registration does not export them back.
			var hosts = await this.PrinterDb.GetAllHostsAsync(m_cts.Token).ConfigureAwait(false);
			if (autoRun)
			{
				await RegisterHostsAsync(hosts.Select(h => new DetectedHostValues(h.ToDictionary())).ToList(), false, withDelay, autoRun: autoRun).ConfigureAwait(false);
			}
		}

		public async Task SerializeHostsAsync()
		{
			// Waits for each host's pending CurrentValues task. Failures are swallowed so that one
			// bad host does not block the export of all hosts' Values.
			var t = m_hosts.Values.ToArray(host => host.CurrentValues);
			try
			{
				await Task.WhenAll(t);
			} catch(Exception e) when(!e.IsFatalError())
			{

			}

			await this.PrinterDb.ImportHostsAsync(m_hosts.Values.Select(h => h.Values), m_cts.Token);
		}

		public void AddNewHostCallback(Action<DeviceSnapshot> callback)
		{
			// The first callback creates the list, and later ones are appended atomically.
			if (m_newHostCallbacks == null)
			{
				Interlocked.Exchange(ref m_newHostCallbacks, ImmutableList.Create(callback));
			}
			else
			{
				ImmutableHelpers.Publish(ref m_newHostCallbacks, lis => lis.Add(callback));
			}
		}


		#endregion

		public async Task LoopForValidity(Duration interval)
		{
			var sw = new Stopwatch();
			// Starting a day back makes the first computed delay negative, so the first pass runs
			// at once.
			var last = Clock.Yesterday();
			while (!m_cts.IsCancellationRequested)
			{
				var now = Clock.GetCurrentInstant();
				if (ReferenceEquals(ProgressReporter, null))
				{
					// The time elapsed since the previous pass started is subtracted from the
					// interval. For example, with a 5 s interval and a pass that began 3 s ago,
					// the wait is 2 s; if that pass took 7 s, the delay is negative and the next
					// pass starts immediately.
					var delay = interval.Minus(now - last);
					if (delay > Duration.Zero)
					{
						await Task.Delay(delay.ToTimeSpan(), m_cts.Token);
					}
				}
				last = now;

				sw.Restart();
				// Awaited, so passes never overlap.
				await CheckForValidities(m_cts.Token);
				Logger.Error($"Time spent in heartbeat : {sw.ElapsedMilliseconds}");
			}
		}

		/// <summary>One pass of the heartbeat: each active host runs its tasks whose validity has expired</summary>
		private async Task CheckForValidities(CancellationToken ct)
		{
			// host.Run() decides whether a host has due work, and only those hosts' CurrentValues
			// tasks are awaited. ToList calls Run once per host right now, and a cancellation
			// stops further hosts from being started.
			var runs = m_hosts.Values.Where(host => !ct.IsCancellationRequested && host.Run()).Select(host => host.CurrentValues).ToList();
			try
			{
				await Task.WhenAll(runs).ConfigureAwait(false);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// A failure is only logged, so the heartbeat loop keeps going.
				Logger.Warning("Monitoring of a host failed", e);
			}
		}

		#region Find host...

		public MonitoredHost GetHostById(Guid id, bool ignoreState = false)
		{
			// Unknown ids return null. Stopped hosts also return null unless ignoreState is true.
			if (!m_hosts.TryGetValue(id, out var host) || (!ignoreState && host.State == MonitoringState.Stop))
			{
				return null;
			}

			return host;
		}

		#endregion

		#region Add a host...

		/// <summary>Add a newly discovered host</summary>
		public async Task RegisterHostsAsync(List<DetectedHostValues> hosts, bool fromScan, bool withDelay = false, bool autoRun = true)
		{
			// Hosts are registered sequentially, and withDelay spaces them 200 ms apart. With
			// fromScan, each newly created host is exported, and the whole set is exported once
			// more after the batch.
			foreach (var host in hosts)
			{
				await RegisterHostAsync(host, fromScan, autoRun);

				if (withDelay)
				{
					await Task.Delay(200, m_cts.Token);
				}
			}
			if (fromScan)
			{
				await SerializeHostsAsync();
			}
		}

		/// <summary>Ajoute un nouvel hôte à gérer (ou le remplace si il existe déjà)</summary>
		public async Task<(MonitoredHost Host, bool Added)> RegisterHostAsync(DetectedHostValues hostValues, bool fromScan, bool autoRun = true)
		{
			// Used only when the values carry no "id" key.
			var id = Guid.NewGuid();

			var added = false;
			// Values lacking vendor, product vendor, model or IP, or lacking both serial number
			// and MAC, return (null, false) and leave the registry untouched.
			if (!CheckIsValid(hostValues))
			{
				return (null, false);
			}
			Logger.Verbose($"Adding an host : {hostValues.Ip}, {hostValues.Vendor}, {hostValues.Model}, {hostValues.SerialNumber}, {hostValues.MacAddress}");

			var rules = GetRulesForHost(hostValues);

			// Matching is by IP alone: an existing host with the same IP is updated in place
			// instead of a new one being added.
			var host = m_hosts.Values.FirstOrDefault(h => h.Ip == hostValues.Ip);
			if (host == null)
			{
				host = CreateHostInternal(hostValues, id, rules);
				if (host != null)
				{
					ImmutableHelpers.Publish(ref m_hosts, dico => dico.SetItem(host.Id, host));

					host.CheckHostDelayMs = this.CheckHostDelayMs ?? host.CheckHostDelayMs;
					host.SetStatus(HostStatus.Idle);

					if (this.ProgressReporter != null)
					{
						host.ProgressReporter = this.ProgressReporter;
					}
					var initId = host.Id;
					Logger.Verbose($"added an host, id : {initId}");

					if (autoRun)
					{
						NotifyHostCallbacksLater(m_newHostCallbacks, host);

						Logger.Verbose($"Check Host id : {host.Id}");
						// The online check is not awaited. When it runs to completion, the status
						// is derived from the current values and, unless that status is Hostname,
						// a Description run is queued. Faulted or cancelled checks do nothing
						// further.
						_ = host.CheckOnlineAsync().ContinueWith(async (p) =>
						{
							if (p.Status == TaskStatus.RanToCompletion)
							{
								Logger.Verbose($"Host {initId} checkHost ended with check..");
								await Task.Run(() => host.SetHostStatus(host.CurrentValues).ConfigureAwait(false)).ConfigureAwait(false);
								Logger.Verbose($"Host {initId} checkHost ended with status {host.Status}..");

								if (host.Status != HostStatus.Hostname)
								{//demander la description sans attendre
									host.RerunLater(MonitoringTask.Description);
								}
							}
						});
					}
					added = true;
				}
			}
			else
			{
				Logger.Verbose($"Dead host found : {host.Id}");
				// For an existing host, each non-null scanned value overwrites the stored one,
				// stamped with the current instant. Recent alerts are reloaded from the database
				// and the IP is refreshed.
				var alerts = this.PrinterDb.GetRecentHostAlerts(host.Id);
				var values = host.GetValues();
				foreach (var kvp in hostValues)
				{
					if (kvp.Value.Value == null)
					{
						continue;
					}
					values[kvp.Key] = DetectedValue.MakeSureValue(kvp.Value.Value, Clock.GetCurrentInstant());
				}
				host.UpdateScanValues(values);
				host.UpdateErrorsFromDb(alerts);
				host.Ip = hostValues.Ip;
				Logger.Verbose($"Host {host.Id} saved on the DB");

				if (autoRun)
				{
					host.RerunLater(MonitoringTask.Description);
				}
			}

			// Only hosts newly created from a scan trigger an immediate export.
			if (host != null && added && fromScan)
			{
				await SerializeHostsAsync();
			}

			return (host, added);
		}

		/// <summary>
		/// Each callback runs on the thread pool with the host's Values. Faults are logged once as
		/// an error and never reach the caller.
		/// </summary>
		private void NotifyHostCallbacksLater(ImmutableList<Action<DeviceSnapshot>> hostCallbacks, MonitoredHost host)
		{
			if (hostCallbacks?.Count > 0)
			{
				Task.WhenAll(hostCallbacks.Select(cb => Task.Run(() => cb(host.Values))))
					.ContinueWith(t => Logger.Error("New host callback failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted)
					.Observed();
			}
		}

		/// <summary>
		/// Either a serial number or a MAC address is enough; the other may be empty.
		/// </summary>
		private static bool CheckIsValid(DetectedHostValues hostValues)
		{
			Contract.NotNull(hostValues, nameof(hostValues));
			if (string.IsNullOrEmpty(hostValues.Vendor))
			{
				return false;
			}
			if (string.IsNullOrEmpty(hostValues.ProductVendor))
			{
				return false;
			}
			if (string.IsNullOrEmpty(hostValues.Model))
			{
				return false;
			}
			if (string.IsNullOrEmpty(hostValues.Ip))
			{
				return false;
			}
			if (string.IsNullOrEmpty(hostValues.SerialNumber) && string.IsNullOrEmpty(hostValues.MacAddress))
			{
				return false;
			}

			return true;
		}

		#endregion

		#region Create host...

		private MonitoredHost CreateHostInternal(DetectedHostValues hostValues, Guid id, Dictionary<MonitoringTask, string[]> rules)
		{
			// Unlike CheckIsValid, these checks test dictionary keys and throw ArgumentException
			// instead of returning false.
			if (!hostValues.ContainsKey("result_vendor"))
			{
				throw new ArgumentException("Cannot add host with no Vendor");
			}
			if (!hostValues.ContainsKey("result_oem"))
			{
				throw new ArgumentException("Cannot add host with no ProductVendor");
			}
			if (!hostValues.ContainsKey("result_model"))
			{
				throw new ArgumentException("Cannot add host with no Model");
			}
			if (!hostValues.ContainsKey("ip"))
			{
				throw new ArgumentException("Cannot add host with no IP address");
			}
			if (!hostValues.ContainsKey("result_serial") && !hostValues.ContainsKey("checkpoint.macaddress"))
			{
				throw new ArgumentException("Cannot monitor host with no Serial Number nor MAC address");
			}
			// A stored id wins over the generated one, so hosts reloaded from the database keep
			// their identity.
			if (!hostValues.ContainsKey("id"))
			{
				hostValues["id"] = DetectedValue.MakeSureValue(id, Clock.GetCurrentInstant());
			}
			else
			{
				id = hostValues.Id;
			}

			var ip = hostValues.Ip;
			MonitoredHost host = null;
			try
			{
				host = new MonitoredHost(m_rulesManager, m_cts.Token)
				{
					Id = id,
					Ip = ip,
					IoManagerStore = IoManagerStore,
					PersistHost = (dev, ct) => { return PrinterDb.AddOrUpdateHostAsync(dev, ct); },
					NotifyReapearance = (hostId, lostFor, ct) => {
						return Task.CompletedTask;
					},
					RulesValidity = this.RulesValidity,
					Clock = this.Clock,
					WorkerRunner = new MonitoringRunner($"Monitor-{ip}-{id.ToString().Substring(0, 8)}", m_rulesManager.GetRule, Clock)
					{
						RuleExecuting = this.RuleExecuting,
						RuleCompleted = this.RuleCompleted,
						RuleFailed = this.RuleFailed,
					},
					GraphVizWriter = DumpParams?.DumpMonitoring == true
						? new GraphvizWriter(ComputeRootPath(id), m_cts.Token, DumpParams.NbFilesPerType, this.Clock)
						: null,
					LogsEnabled = this.LogsEnabled,
					KeepTempValues = this.KeepTempValues,
				};

				// Stored validity instants restore each task's schedule. When none are present,
				// Init receives null instead of an empty dictionary.
				var validities = new Dictionary<MonitoringTask, Instant>();

				if (hostValues.ContainsKey("alerts.validity"))
				{
					validities[MonitoringTask.Alerts] = hostValues.Get<Instant>("alerts.validity", false);
				}
				if (hostValues.ContainsKey("supplies.validity"))
				{
					validities[MonitoringTask.Supplies] = hostValues.Get<Instant>("supplies.validity", false);
				}
				if (hostValues.ContainsKey("lifecycle.validity"))
				{
					validities[MonitoringTask.Lifecycle] = hostValues.Get<Instant>("lifecycle.validity", false);
				}
				if (hostValues.ContainsKey("counters.validty"))
				{
					validities[MonitoringTask.Counters] = hostValues.Get<Instant>("counters.validty", false);
				}

				host.Init(hostValues, rules, validities.Count == 0 ? null : validities, this.CheckHostDelayMs);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// The partially built host is disposed before rethrowing so that its resources are
				// released.
				host?.Dispose();
				throw;
			}

			return host;
		}

		#endregion

		#region Delete host...

		internal Task DeleteHostAsync(Guid hostId, CancellationToken ct)
		{
			MonitoredHost host = null;

			// Removal happens inside Publish, and the removed host is captured. If the id is
			// absent, the dictionary is unchanged and nothing is deleted.
			ImmutableHelpers.Publish(ref m_hosts, ct, (dico) =>
			{
				return dico.TryGetValue(hostId, out host) ? dico.Remove(hostId) : dico;
			});
			if (host != null)
			{
				host.Dispose();
				return PrinterDb.DeleteHostAsync(hostId, ct);
			}

			return Task.CompletedTask;
		}

		#endregion

		#region Refresh...

		private void NotifyHostRecognized(Guid id)
		{
			// Only a host that exists and is not stopped is marked online and queued for a
			// Description run.
			var host = GetHostById(id);
			if (host != null)
			{
				host.SetOnline();
				host.RerunLater(MonitoringTask.Description);
			}
		}

		private Dictionary<MonitoringTask, string[]> GetRulesForHost(
			[NotNull] DetectedHostValues hostValues
		)
		{
			Contract.NotNull(hostValues, nameof(hostValues));

			m_cts.Token.ThrowIfCancellationRequested();

			// Produces lowercase names such as monitoring.alerts and monitoring.checkhost, which
			// are sent to the database lookup.
			var rulesTypeNames = new[]
				{
					MonitoringTask.Alerts,
					MonitoringTask.CheckHost,
					MonitoringTask.Counters,
					MonitoringTask.Description,
					MonitoringTask.Lifecycle,
					MonitoringTask.Status,
					MonitoringTask.Supplies
				}
				.ToList(st => "monitoring." + st.ToString().ToLowerInvariant());

			// get ids of rules
			var dico = this.PrinterDb.GetRulesId(rulesTypeNames, hostValues.ProductVendor, hostValues.Vendor, hostValues.Model, m_cts.Token);
			// Substring(11) strips the 11-character prefix "monitoring." and parses the rest
			// case-insensitively, so monitoring.counters maps to Counters.
			return dico
				.Select(kvp => new KeyValuePair<MonitoringTask, string[]>((MonitoringTask)Enum.Parse(typeof(MonitoringTask), kvp.Key.Substring(11), true), kvp.Value))
				.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
		}
		#endregion

		#region Rules Dump...
		/// <summary>
		/// Stores the parameters, then gives each existing host a new writer, or null when
		/// DumpMonitoring is off. Hosts created later pick the settings up in CreateHostInternal.
		/// Requires a non-null argument.
		/// </summary>
		public void SetDumpRules(DumpParams dumpParams)
		{
			Interlocked.Exchange(ref m_dumpParams, dumpParams);

			foreach (var host in AllHosts.Values)
			{
				var traceWriter = dumpParams.DumpMonitoring
									? new GraphvizWriter(ComputeRootPath(host.Id), m_cts.Token, dumpParams.NbFilesPerType, this.Clock)
									: null;
				host.GraphVizWriter = traceWriter;
			}
		}

		public string ComputeRootPath(Guid hostId)
		{
			// Produces RootPath/Monitoring/<host guid>. DumpParams must already be set.
			return Path.Combine(DumpParams.RootPath, GraphCategory, hostId.ToString());
		}

		#endregion

		public void Dispose()
		{
			// Hosts are disposed before the shared token is cancelled.
			foreach (var host in m_hosts.Values)
			{
				host?.Dispose();
			}
			m_cts.SafeCancelAndDispose();
		}
	}
}
