/*
 * Tracks one monitored device and drives its periodic expert-system runs. Detected facts live in
 * an immutable dictionary that is swapped as a whole, while status and monitoring flag are ints
 * changed with Interlocked, so threads read consistent snapshots without locks. After
 * construction, Init must move the host from Starting to Idle. Each Run then claims the tasks
 * whose expiration has passed and flips Idle to Running. It evaluates the matching rule graph
 * through WorkerRunner, checks the results against the previous values and publishes a
 * DeviceSnapshot task in CurrentValues. When I/O fails or results look foreign, it pings, polls
 * until the device answers and decides by MAC or serial whether it is the same device or Lost.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AgentAndBackendCommons.Shared.Alerts;
using AgentAndBackendCommons.Shared.Enums;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.ExpertSystem;
using Renvolia.IO.Compression;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.IOManagers;
using Renvolia.Monitoring.ExpertSystem.Traces;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.Monitoring.ExpertSystem.CoreTypes
{
	/// <summary>
	/// Besides the RulesManager, instances need Clock, WorkerRunner, IoManagerStore, RulesValidity
	/// and a call to Init before Run does any work.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Ip={" + nameof(m_ip) + "}, Status={" + nameof(Status) + "}")]
	public sealed class MonitoredHost : IDisposable
	{

		/// <summary>
		/// Shared logging sink for every host; messages are prefixed with DumpStatus() so lines
		/// from different hosts can be told apart.
		/// </summary>
		private static readonly SiouxSink Sioux = new("ExpSys", "MonitoredHost");

		public Guid Id { get; set; }

		/// <summary>
		/// Written only through Interlocked.Exchange in the Ip setter, so readers see either the
		/// old or the new string.
		/// </summary>
		private string m_ip;

		/// <summary>
		/// Holds a HostStatus as an int so Interlocked.CompareExchange can make transitions such as
		/// Idle to Running and Offline to Idle.
		/// </summary>
		private int m_status;

		public string Ip
		{
			get => m_ip;
			// A value that IPAddress.TryParse rejects is dropped silently and the previous address
			// stays.
			set
			{
				if (IPAddress.TryParse(value, out var _))
				{
					Interlocked.Exchange(ref m_ip, value);
				}
			}
		}

		/// <summary>
		/// Reads result_vendor from the current fact snapshot; returns null when the snapshot or
		/// key is missing or the stored entry is null.
		/// </summary>
		public string Vendor
		{
			get
			{
				var dico = Volatile.Read(ref m_values);
				if (dico == null) return null;
				if (!dico.TryGetValue("result_vendor", out var dVal)) return null;
				return dVal?.Value.ToString();
			}
		}

		/// <summary>
		/// Same lookup as Vendor, against result_model.
		/// </summary>
		public string Model
		{
			get
			{
				var dico = Volatile.Read(ref m_values);
				if (dico == null) return null;
				if (!dico.TryGetValue("result_model", out var dVal)) return null;
				return dVal?.Value.ToString();
			}
		}

		/// <summary>
		/// Same lookup as Vendor, against result_serial.
		/// </summary>
		public string Serial
		{
			get
			{
				var dico = Volatile.Read(ref m_values);
				if (dico == null) return null;
				if (!dico.TryGetValue("result_serial", out var dVal)) return null;
				return dVal?.Value.ToString();
			}
		}

		// ReSharper disable once HeapView.ObjectAllocation.Evident
		public Func<DeviceSnapshot, CancellationToken, Task> PersistHost { get; set; } = (_, _) => Task.CompletedTask;

		// ReSharper disable once HeapView.ObjectAllocation.Evident
		public Func<Guid, Duration, CancellationToken, Task> NotifyReapearance { get; set; } = (_, _, _) => Task.CompletedTask;

		/// <summary>
		/// Reported after each evaluation with the host id and the tasks run, whether or not that
		/// run produced values, unless it throws first.
		/// </summary>
		public IProgress<KeyValuePair<Guid, MonitoringTask[]>> ProgressReporter { get; set; }

		/// <summary>
		/// Volatile read so a status set by the background ping loop or another thread is seen
		/// without locking.
		/// </summary>
		public HostStatus Status => (HostStatus)Volatile.Read(ref m_status);

		/// <summary>
		/// Stamped when a ping is sent, in CheckOnlineAsync and on each pass of the offline loop,
		/// and copied into offline snapshots.
		/// </summary>
		public Instant LastCheck { get; private set; }

		/// <summary>
		/// The pause, stop or active flag held in m_flag; Run returns false unless it is Active.
		/// </summary>
		public MonitoringState State => (MonitoringState)m_flag;

		/// <summary>
		/// Wait between the two same-host checks in RunInternal; Init sets it to 60000 ms when none
		/// is given.
		/// </summary>
		public int CheckHostDelayMs { get; set; }

		/// <summary>
		/// Default validity per task, used by SetExpirationDates when no custom value exists; every
		/// task Run can claim needs an entry or the indexer throws.
		/// </summary>
		public Dictionary<MonitoringTask, Duration> RulesValidity { get; set; }

		/// <summary>
		/// Next due instant per task; Instant.MaxValue marks a task that GetExpiredTasks claimed
		/// and that has not been rescheduled yet.
		/// </summary>
		public ImmutableDictionary<MonitoringTask, Instant> ValuesExpirations => m_valuesExpiration;

		/// <summary>
		/// Rule names per task, set by Init and indexed directly by GetGraph, so every task it
		/// receives, including CheckHost, needs an entry.
		/// </summary>
		public Dictionary<MonitoringTask, string[]> Rules { get; private set; }

		/// <summary>
		/// Backed by an int so it can go through Interlocked; RunInternal clears it when it reruns
		/// Lifecycle.
		/// </summary>
		public bool ReRunLifecycle
		{
			get => Volatile.Read(ref m_rerunLifecycle) != 0;
			set => Interlocked.Exchange(ref m_rerunLifecycle, value ? 1 : 0);
		}

		/// <summary>
		/// Facts added through AddToPdbFacts; they are laid over every run's results, so they win
		/// over detected values with the same key.
		/// </summary>
		public ImmutableDictionary<string, DetectedValue> PrinterDbFacts => m_printerDbFacts;

		/// <summary>
		/// Wraps the current immutable snapshot; a later swap of m_values does not change the
		/// dictionary this wrapper received.
		/// </summary>
		public DetectedHostValues GetValues()
		{
			return new DetectedHostValues(Volatile.Read(ref m_values));
		}

		/// <summary>
		/// Offline gives a minimal snapshot with id, IP and LastCheck, Lost gives null, and any
		/// other status builds a full snapshot, passing true after the first persisted run and null
		/// before it.
		/// </summary>
		public DeviceSnapshot Values
		{
			get  => Status switch
			{
				HostStatus.Offline => new DeviceSnapshot { IsOnline = false, LastCheck = LastCheck, Ip = IPAddress.Parse(Ip), Id = Id },
				HostStatus.Lost => null,
				_ => DeviceSnapshot.FromDictionary(GetValues(), Clock, Ip, m_hasRun ? true : null, KeepTempValues)
			};
		}

		/// <summary>
		/// Ordinal keys like m_values; replaced only through ImmutableHelpers.Publish in
		/// AddToPdbFacts.
		/// </summary>
		private ImmutableDictionary<string, DetectedValue> m_printerDbFacts = ImmutableDictionary.Create<string, DetectedValue>(StringComparer.Ordinal);

		/// <summary>
		/// Invoked with the new results only when a run completes while the host is still Running.
		/// </summary>
		public Action<DetectedHostValues> PublishNewResults { get; set; }

		/// <summary>
		/// Snapshot of the latest run; Run replaces it with its continuation task and
		/// CheckIsSameHostAsync with a pending one, so awaiting it yields the freshest values.
		/// </summary>
		public Task<DeviceSnapshot> CurrentValues
		{
			get => Volatile.Read(ref m_currentValues);
			set => Interlocked.Exchange(ref m_currentValues, value);
		}

		public IClock Clock { get; set; }

		/// <summary>
		/// Evaluates rule graphs and holds the HostContext with the IoManager; RunInternal throws
		/// when it is null.
		/// </summary>
		public MonitoringRunner WorkerRunner
		{
			get => Volatile.Read(ref m_workerRunner);
			set => Interlocked.Exchange(ref m_workerRunner, value);
		}

		public IoManagerStore IoManagerStore { get; set; }

		/// <summary>
		/// Passed to every DeviceSnapshot.FromDictionary call made here.
		/// </summary>
		public bool KeepTempValues { get; set; }

		/// <summary>
		/// When set, the runner is asked to record rule execution and each run writes it out
		/// through WriteGraphViz.
		/// </summary>
		public GraphvizWriter GraphVizWriter
		{
			get => Volatile.Read(ref m_graphVizWriter);
			set => Interlocked.Exchange(ref m_graphVizWriter, value);
		}

		/// <summary>
		/// Set by ChangeIp and cleared by RunInternal once it has installed a new HostContext.
		/// </summary>
		public bool IsIoManagerDirty;

		public bool LogsEnabled { get; set; }

		/// <summary>
		/// Scan results gathered by UpdateScanValues between runs; Run takes and clears them in one
		/// exchange, then merges them into m_values before evaluating rules.
		/// </summary>
		private ImmutableDictionary<string, DetectedValue> m_lastScanValues;

		/// <summary>
		/// Read and replaced through CurrentValues and directly in CheckIsSameHostAsync.
		/// </summary>
		internal Task<DeviceSnapshot> m_currentValues;

		/// <summary>
		/// Linked to the constructor's token when one is given; it cancels rule runs, delays and
		/// the ping loop, and Dispose cancels it.
		/// </summary>
		private readonly CancellationTokenSource m_cts;

		private MonitoringRunner m_workerRunner = null;

		private GraphvizWriter m_graphVizWriter;

		/// <summary>
		/// Starts with every task at the default Instant, the Unix epoch, so without stored
		/// expirations the first Run finds all six tasks due.
		/// </summary>
		private ImmutableDictionary<MonitoringTask, Instant> m_valuesExpiration;

		/// <summary>
		/// 1 or 0 behind ReRunLifecycle.
		/// </summary>
		private int m_rerunLifecycle;

		/// <summary>
		/// Set before the first persist while Running; it only changes the online argument that
		/// Values passes to DeviceSnapshot.
		/// </summary>
		private bool m_hasRun;

		/// <summary>
		/// Current facts keyed by name; never mutated in place, only replaced, so a reader holding
		/// the old dictionary keeps a consistent view.
		/// </summary>
		private ImmutableDictionary<string, DetectedValue> m_values = ImmutableDictionary<string, DetectedValue>.Empty;

		private readonly RulesManager m_rulesManager;

		/// <summary>
		/// Prepares only expirations, the rules manager and the cancellation source; m_status stays
		/// at its zero value until Init or SetStatus changes it.
		/// </summary>
		public MonitoredHost(RulesManager rulesManager, CancellationToken? ct = null)
		{
			m_valuesExpiration = new Dictionary<MonitoringTask, Instant>
			             	                   	{
			             	                   		{ MonitoringTask.Alerts, new Instant() },
			             	                   		{ MonitoringTask.Counters, new Instant() },
			             	                   		{ MonitoringTask.Description, new Instant() },
			             	                   		{ MonitoringTask.Lifecycle, new Instant() },
			             	                   		{ MonitoringTask.Status, new Instant() },
			             	                   		{ MonitoringTask.Supplies, new Instant() }
			             	                   	}.ToImmutableDictionary();
			m_rulesManager = rulesManager;
			m_cts = ct.HasValue ? CancellationTokenSource.CreateLinkedTokenSource(ct.Value) : new CancellationTokenSource();
		}

		public void Init(DetectedHostValues values, Dictionary<MonitoringTask, string[]> rules, IDictionary<MonitoringTask, Instant> rulesExpiration = null, int? checkHostDelayMs = null)
		{
			// Init applies only once, while Starting. Moving to Idle is what lets Run start.
			if (Status != HostStatus.Starting)
				return;
			Rules = rules;
			// The default of 60000 ms is the wait between the two same-host checks in RunInternal.
			CheckHostDelayMs = checkHostDelayMs ?? 60000;
			// Rebuilt with an ordinal comparer, whatever comparer the incoming values use.
			var builder = ImmutableDictionary.Create<string, DetectedValue>(StringComparer.Ordinal).ToBuilder();
			builder.AddRange(values);
			Volatile.Write(ref m_values, builder.ToImmutable());
			// A task whose stored expiration is in the future waits until then; tasks absent from
			// the argument keep the epoch and run on the first pass.
			if (rulesExpiration != null)
				ImmutableHelpers.SetItems(ref m_valuesExpiration, rulesExpiration, default);
			// Gives CurrentValues a completed task before any run, so awaiting it does not meet
			// null.
			Interlocked.Exchange(ref m_currentValues, Task.FromResult(DeviceSnapshot.FromDictionary(new DetectedHostValues(m_values), Clock)));
			// Done last so Run cannot start on a half-initialised host.
			Interlocked.Exchange(ref m_status, (int)HostStatus.Idle);
		}

		/// <summary>
		/// Merges facts into m_printerDbFacts, then copies the whole fact set over m_values so new
		/// facts are visible before the next run. With facts {a:1} and vals {a:2, b:3},
		/// overrideExisting false gives {a:1, b:3}; true gives {a:2, b:3}.
		/// </summary>
		public void AddToPdbFacts(DetectedHostValues vals, bool overrideExisting = true)
		{
			Contract.NotNull(vals, nameof(vals));

			ImmutableHelpers.Publish(ref m_printerDbFacts, m_cts.Token, _ =>
			{

				// Single-fact path: one SetItem, or the unchanged dictionary when the key exists
				// and overriding is off.
				if (vals.Count == 1)
				{
					var first = vals.Items.First();
					if (!overrideExisting && _.ContainsKey(first.Key))
					{
						return _;
					}
					return _.SetItem(first.Key, first.Value);
				}

				var dico = _.ToBuilder();
				foreach (var kvp in vals)
				{
					if (overrideExisting || !dico.ContainsKey(kvp.Key))
						dico[kvp.Key] = kvp.Value;
				}
				return dico.ToImmutable();
			});
			// Every stored fact, not only those just added, is written over m_values, so a fact
			// that was kept still replaces any detected value with the same key.
			ImmutableHelpers.Publish(ref m_values, m_cts.Token, dico =>
			{
				var newDico = ImmutableDictionary.Create<string, DetectedValue>().ToBuilder();
				newDico.AddRange(dico);
				foreach (var kvp in PrinterDbFacts)
				{
					newDico[kvp.Key] = kvp.Value;
				}
				return newDico.ToImmutable();
			});
		}

		/// <summary>
		/// Sets each task's expiration to now so the next Run claims it again; Run relies on this
		/// when it finds the host busy.
		/// </summary>
		public void RerunLater(params MonitoringTask[] tasks)
		{
			Contract.NotNull(tasks, nameof(tasks));

			var now = Clock.GetCurrentInstant();
			var kvps = new List<KeyValuePair<MonitoringTask, Instant>>(tasks.Length);
			foreach (var t in tasks)
			{
				kvps.Add(new KeyValuePair<MonitoringTask, Instant>(t, now));
			}

			ImmutableHelpers.SetItems(ref m_valuesExpiration, kvps, m_cts.Token);
		}

		/// <summary>
		/// Unconditional overwrite, unlike the compare-and-swap transitions in Run and SetOnline.
		/// </summary>
		public void SetStatus(HostStatus status) => Interlocked.Exchange(ref m_status, (int)status);

		/// <summary>The host goes offline when its values, once read, say it does not answer</summary>
		public async Task SetHostStatus(Task<DeviceSnapshot> values)
		{
			// A null snapshot or an online one leaves the status unchanged; the await rethrows if
			// the snapshot task failed.
			if ((await values.ConfigureAwait(false))?.IsOnline == false)
				SetStatus(HostStatus.Offline);
		}

		/// <summary>The alerts last stored for this host stand until its next run reads the device's own</summary>
		public void UpdateErrorsFromDb(List<Alert> alerts)
		{
			// A null list leaves result_alerts unchanged; an empty list stores an empty JSON
			// array.
			if (alerts != null)
				ImmutableHelpers.SetItem(ref m_values, "result_alerts", DetectedValue.MakeSureValue(alerts.ToJsonArray()), default);
		}

		/// <summary>
		/// Moves an Offline or Lost host back to Idle; any other status, Running included, is left
		/// alone.
		/// </summary>
		public void SetOnline()
		{
			var sw = new SpinWait();
			while (true)
			{
				int status = Volatile.Read(ref m_status);
				var st = (HostStatus)status;
				if (st is (not HostStatus.Offline) and (not HostStatus.Lost)) break;
				// Spins and retries when another thread changed the status between the read and
				// the swap.
				if (Interlocked.CompareExchange(ref m_status, (int)HostStatus.Idle, status) == status) break;
				sw.SpinOnce();
			}
		}

		/// <summary>
		/// Claims every task whose expiration is at or before now plus one second and parks it at
		/// Instant.MaxValue, so another caller gets none of them until SetExpirationDates
		/// reschedules them. With now 10:00:00, Counters due 10:00:00.8 is claimed and Supplies due
		/// 10:00:02 is not.
		/// </summary>
		private MonitoringTask[] GetExpiredTasks()
		{
			MonitoringTask[] expired = null;
			ImmutableHelpers.Publish(ref m_valuesExpiration, m_cts.Token, (curr, time) =>
			{
				expired = curr
					.Where(kvp => kvp.Value <= time)
					.Select(kvp => kvp.Key)
					.ToArray();
				// expired is assigned inside the function, so the returned array is what that
				// function last computed.
				return curr.SetItems(expired.Select(t => new KeyValuePair<MonitoringTask, Instant>(t, Instant.MaxValue)));
			}, Clock.GetCurrentInstant() + Duration.FromSeconds(1));
			return expired ?? Array.Empty<MonitoringTask>();
		}

		/// <summary>
		/// Reschedules only tasks parked at Instant.MaxValue; custom validities win over
		/// RulesValidity. With begin 10:00 and a 15-minute validity, Counters becomes due at 10:15,
		/// while tasks holding a real date, such as those RerunLater set to now, are untouched.
		/// </summary>
		private void SetExpirationDates(IDictionary<MonitoringTask, Duration> customValidities = null, Instant? beginDate = null)
		{
			ImmutableHelpers.Publish(ref m_valuesExpiration, m_cts.Token, curr =>
			{
				// Run passes the instant it started, so validity is counted from the start of the
				// run, not its end.
				var now = beginDate ?? Clock.GetCurrentInstant();
				return curr.SetItems(curr
					.Where(kvp => kvp.Value == Instant.MaxValue)
					.Select(kvp =>
					{
						Duration duration;
						if (customValidities == null || !customValidities.TryGetValue(kvp.Key, out duration))
							duration = RulesValidity[kvp.Key];
						var nextDate = now + duration;
						return new KeyValuePair<MonitoringTask, Instant>(kvp.Key, nextDate);
					}));
			});
		}

		/// <summary>
		/// Unions the rule names of all tasks without duplicates and asks the rules manager for a
		/// graph, passing the current facts as JSON, the IP and the PDB fact keys.
		/// </summary>
		private List<ExpertSystemGraphElement> GetGraph(params MonitoringTask[] tasks)
		{
			Contract.NotNull(tasks, nameof(tasks));

			var searchRules = tasks
				.SelectMany(t => Rules[t])
				.Distinct()
				.ToArray();
			var result = m_rulesManager.GetGraph(searchRules, Volatile.Read(ref m_values).ToJsonObject(kvp => kvp.Key, kvp => kvp.Value.Value), Ip,
				new HashSet<string>(PrinterDbFacts.Keys, StringComparer.Ordinal)
				);
			// An empty graph is only logged; Run still evaluates it.
			if (result.Count == 0 && Sioux.IsDebug)
			{
				Sioux.Debug($"{DumpStatus()} RulesManager returned an empty graph for tasks : {string.Join(" | ", tasks)}");
			}
			return result;
		}

		/// <summary>
		/// Returns true only when a run was started; false when the flag is not Active, nothing is
		/// due, or the host is not Idle.
		/// </summary>
		public bool Run()
		{
			if (State != MonitoringState.Active) return false;

			var begin = Clock.GetCurrentInstant();
			var tasks = GetExpiredTasks();
			if (tasks.Length == 0) return false;

			if (Sioux.IsDebug)
				Sioux.Debug($"{DumpStatus()} starting Tasks[{string.Join("|", tasks)}]");

			if (Sioux.IsProfile && tasks.Length == 1)
			{
				Sioux.Profile(
					$"{DumpStatus()} only one task to run at [{begin}] dumping all expiration dates : ");
				foreach (var kvp in m_valuesExpiration)
				{
					Sioux.Profile($"{DumpStatus()} {kvp.Key} : {kvp.Value}");
				}
			}

			// Only Idle may become Running; Offline, Lost, Starting or an ongoing run all take the
			// branch below.
			var previous = Interlocked.CompareExchange(ref m_status, (int)HostStatus.Running, (int)HostStatus.Idle);
			if (previous != (int)HostStatus.Idle)
			{
				// The claimed tasks sit at MaxValue, so they would never be due again unless reset
				// to now here.
				RerunLater(tasks);
				return false;
			}

			// move temporary results to the current state
			var lastScanValues = Interlocked.Exchange(ref m_lastScanValues, null);
			// The exchange leaves null behind, so scan values reported during this run are kept
			// for the next one.
			if (lastScanValues != null)
				ImmutableHelpers.SetItems(ref m_values, lastScanValues, default);

			// The indexer requires an id fact; it is rewritten whenever it differs from Id so the
			// rules see this host's id.
			if (m_values["id"].Value.As<Guid>() != Id)
				ImmutableHelpers.SetItem(ref m_values, "id", DetectedValue.MakeSureValue(Id), default);

			var graph = GetGraph(tasks);
			var sw = Stopwatch.StartNew();
			// The continuation turns the run's outcome into a DeviceSnapshot and is scheduled with
			// m_cts.Token.
			var task = Run(graph, tasks)
			           .ContinueWith(task =>
			                            {
			                                try
			                                {
			                                    sw.Stop();
			                                    // Slow runs are logged at rising levels: over 15 s
			                                    // as debug, over 30 s as info, over 60 s as a
			                                    // warning.
			                                    if (sw.Elapsed > TimeSpan.FromSeconds(60))
			                                    {
			                                        if (Sioux.IsWarning)
			                                            Sioux.Warning(
			                                                $"{DumpStatus()} FREEZE : monitoring for tasks[{string.Join("|", tasks)}] took {sw.ElapsedMilliseconds:N0}ms ({task.Status})");
			                                    }
			                                    else if (sw.Elapsed > TimeSpan.FromSeconds(30))
			                                    {
			                                        if (Sioux.IsInfo)
			                                            Sioux.Info(
			                                                $"{DumpStatus()} FREEZE : monitoring for tasks[{string.Join("|", tasks)}] took {sw.ElapsedMilliseconds:N0}ms ({task.Status})");
			                                    }
			                                    else if (sw.Elapsed > TimeSpan.FromSeconds(15))
			                                    {
			                                        if (Sioux.IsDebug)
			                                            Sioux.Debug(
			                                                $"{DumpStatus()} FREEZE : monitoring for tasks[{string.Join("|", tasks)}] took {sw.ElapsedMilliseconds:N0}ms ({task.Status})");
			                                    }

			                                    switch (task.Status)
			                                    {
			                                        case TaskStatus.Canceled:
			                                            {
			                                                if (Sioux.IsProfile)
			                                                    Sioux.Profile(
			                                                        $"{DumpStatus()} monitoring was canceled after {sw.Elapsed.TotalMilliseconds:N1} ms");
			                                                // Cancellation yields a null snapshot instead of an
			                                                // exception.
			                                                return null;
			                                            }
			                                        case TaskStatus.RanToCompletion:
			                                            {
			                                                var result = new DetectedHostValues(task.Result);
			                                                if (Sioux.IsDebug)
			                                                    Sioux.Debug($"{DumpStatus()} monitoring completed in {sw.Elapsed.TotalMilliseconds:N1} ms");
			                                                // The host Status, not the task status, decides what
			                                                // is returned: a run that found the device offline
			                                                // or not the same host has already moved Status away
			                                                // from Running.
			                                                switch (Status)
			                                                {
			                                                    case HostStatus.Offline:
			                                                        if (Sioux.IsInfo)
			                                                            Sioux.Info($"{DumpStatus()} switched to offline mode");

			                                                        // The identity comes from GetHostIdentity, which
			                                                        // reads serial, MAC, model and vendor from m_values.
			                                                        return new DeviceSnapshot(GetHostIdentity(), false)
			                                                        {
				                                                        Id = Id,
				                                                        Ip = IPAddress.Parse(Ip),
				                                                        LastCheck = LastCheck
			                                                        };
		                                                    case HostStatus.Running:
			                                                    {
				                                                    PublishNewResults?.Invoke(result);
				                                                    return DeviceSnapshot.FromDictionary(result, Clock, Ip, true, KeepTempValues);
			                                                    }

		                                                    default:
			                                                    {
				                                                    if (Sioux.IsInfo)
					                                                    Sioux.Info($"{DumpStatus()} monitoring status is : {Status}, no data will be available...");
				                                                    // Idle, Lost or any other status gives no data.
				                                                    return null;
			                                                    }
			                                                }
			                                            }
			                                        case TaskStatus.Faulted:
			                                            {
			                                                Exception ex = task.Exception.Unwrap();
			                                                if (!Environment.HasShutdownStarted && Sioux.IsWarning)
			                                                    Sioux.Warning(
			                                                     
			                                                        $"{DumpStatus()} failed monitoring [duration : {sw.Elapsed.TotalMilliseconds:N1} ms] for tasks {string.Join("|", tasks)} : {ex.Message}");
			                                                // Rethrows the unwrapped exception with its stack
			                                                // trace kept, so awaiters of CurrentValues see the
			                                                // underlying failure.
			                                                throw ex.PreserveStackTrace();
			                                            }
			                                        default:
			                                            throw new InvalidOperationException($"{DumpStatus()} Unexpected Monitoring Task state {task.Status}");
			                                    }
			                                }
			                                finally
			                                {
			                                    // Compare-and-swap, so an Offline or Lost status set
			                                    // during the run is kept and only a host still
			                                    // Running returns to Idle.
			                                    Interlocked.CompareExchange(ref m_status, (int)HostStatus.Idle, (int)HostStatus.Running);
			                                    // Reschedules the claimed tasks from the start
			                                    // instant on every outcome, faults included.
			                                    SetExpirationDates(beginDate: begin);
			                                }
			                            }, m_cts.Token);

			// The continuation, not the bare run, is published, so awaiting CurrentValues also
			// waits for the status reset and rescheduling.
			Interlocked.Exchange(ref m_currentValues, task);
			return true;
		}

		/// <summary>
		/// Starts a run if one is due and awaits CurrentValues; when nothing started, it returns
		/// the previous snapshot.
		/// </summary>
		public async Task<DeviceSnapshot> RunOnce(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			this.Run();
			var task = this.CurrentValues;
			// Task.Delay with an infinite timeout completes only on cancellation, so this waits
			// for either the run or ct.
			if (await Task.WhenAny(task, Task.Delay(Timeout.Infinite, ct))!=task)
			{
				ct.ThrowIfCancellationRequested();
			}
			return await task;
		}

		/// <summary>
		/// Evaluates the tasks and, on a result, replaces m_values with it plus the PDB facts; a
		/// null result from RunInternal leaves m_values untouched and returns an empty dictionary.
		/// </summary>
		private async Task<ImmutableDictionary<string, DetectedValue>> Run(List<ExpertSystemGraphElement> graph, MonitoringTask[] tasks)
		{
			if (tasks.Length == 0) return Volatile.Read(ref m_values);

			var result = await RunInternal(graph, tasks);

			ImmutableDictionary<string, DetectedValue> values = ImmutableDictionary.Create<string, DetectedValue>(StringComparer.Ordinal);
			if (result != null)
			{
				var builder = values.ToBuilder();
				builder.AddRange(result.Items);
				// PDB facts override detected values with the same key.
				foreach (var kvp in PrinterDbFacts)
				{
					builder[kvp.Key] = kvp.Value;
				}
				values = builder.ToImmutable();
				// Replaced as a whole, not merged, so keys missing from the runner's output
				// disappear from m_values.
				Interlocked.Exchange(ref m_values, values);
			}

			ProgressReporter?.Report(new KeyValuePair<Guid, MonitoringTask[]>(Id, tasks));

			// Skipped when the run moved the host to Offline or Lost.
			if (Status == HostStatus.Running)
			{
				if (Sioux.IsProfile)
					Sioux.Profile(DumpStatus() + " finished running for tasks " + string.Join("|", tasks) +
					              ", serializing host...");
				// Set before Values is read so the persisted snapshot carries the online flag.
				m_hasRun = true;
				var hostValue = Values;
				await PersistHost(hostValue, m_cts.Token);
			}

			return values;
		}

		/// <summary>
		/// Evaluates the graph, adds stats and logs, then validates: unanswered I/O ends with null,
		/// results that disagree with the previous run trigger same-host checks, and Lifecycle
		/// rules may be rerun.
		/// </summary>
		private async Task<DetectedHostValues> RunInternal(List<ExpertSystemGraphElement> graph, MonitoringTask[] tasks)
		{
			// Only a run of Alerts, Supplies or Counters without Lifecycle may trigger a Lifecycle
			// rerun; the rerun includes Lifecycle, so recursion stops after one extra level.
			bool mayRerun = !tasks.Contains(MonitoringTask.Lifecycle) && (tasks.Contains(MonitoringTask.Alerts) || tasks.Contains(MonitoringTask.Supplies) ||
			                                                              tasks.Contains(MonitoringTask.Counters));

			// runner is not null, status has changed from idle
			if (WorkerRunner == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(DumpStatus() + ": cannot run, Instance is null..");
				throw new NullReferenceException("WorkerInstance == null");
			}

			// A new HostContext is built on the first run and after ChangeIp.
			if (IsIoManagerDirty || (WorkerRunner.Context?.IoManager == null))
			{
				if (Sioux.IsDebug)
					Sioux.Debug(DumpStatus() + ": IOManager is null or dirty, getting a new one.");

				DetectedHostValues hostValues = GetValues();

				var ioManager = GetIoManager(hostValues.ProductVendor, hostValues.Vendor, hostValues.Model);
				
				// A stored community fact replaces the IoManager's SNMP community.
				var community = hostValues.Get<string>("community", false);
				if (!string.IsNullOrEmpty(community))
				{
					ioManager.State.SnmpOptions.Community = community;
				}
				
				// The log list exists only when LogsEnabled; the method later drains it into
				// logs.last.
				WorkerRunner.SetContext(new HostContext
				                        	{
				                        		Address = Ip,
				                        		Cancellation = m_cts.Token,
				                        		Host = this,
				                        		Runner = WorkerRunner,
				                        		IoManager = ioManager,
				                        		Logs = LogsEnabled ? new List<(NodaTime.Instant time, string level, string message)>() : null
				                        	});

				IsIoManagerDirty = false;
			}

			var ctx = WorkerRunner.Context;

			// The rules see m_values from before this run; it is replaced only after this method
			// returns, so the checks below compare with the previous run.
			var rEvals = await WorkerRunner.RunGraphAsync(graph, Volatile.Read(ref m_values), m_cts.Token, GraphVizWriter != null);
			var values = new DetectedHostValues(rEvals);

			//add stats
			values["snmp.nbrequests"] = DetectedValue.MakeSureValue(ctx.IoManager.State.NbIOs, Clock.GetCurrentInstant());
			// Reset right after NbIOs is read, so each run reports only its own SNMP requests.
			ctx.IoManager.State.ResetIOCount();
			values["monitoring.tasks.executed"] = DetectedValue.MakeSureValue(tasks);
			
			// add the debug fact to temporary results.
			if (values.TryGetValue("temp.runnervals.calculatedkeys", out var keys))
			{
				// Appends the two stat keys to the calculated-keys list when the runner produced
				// one.
				keys.Value.AsArray(true).AddRange(new[] { "snmp.nbrequests", "monitoring.tasks.executed" });
				values["temp.runnervals.calculatedkeys"] = keys;
			}
			var logs = ctx.Logs;
			if (logs != null)
			{
				// The same list is held by the HostContext, so it is copied and cleared under its
				// lock.
				lock (logs)
				{
					values["logs.last"] = DetectedValue.MakeSureValue(JsonArray.FromValues(logs));
					logs.Clear();
				}
			}

			if (GraphVizWriter != null)
			{
				if (WorkerRunner.RulesExecution != null)
				{
					await GraphVizWriter.WriteGraphViz(string.Join("_", tasks), WorkerRunner.RulesExecution);
				}
				else if (Sioux.IsWarning)
				{
					Sioux.Warning($"{DumpStatus()} should dump rules exec but dictionary is null...");
				}
			}

			// Any failed I/O triggers a ping; no answer sets Offline, starts the ping loop and
			// ends the run with null.
			if (ctx.IoManager.State.NbIoFailed > 0)
			{
				if (!await this.CheckOnlineAsync()) return null;
			}
			bool noFailures = true;
			// Only Alerts, Counters and Supplies are checked, and the first failing check stops
			// the loop with noFailures false.
			foreach (var t in tasks)
			{
				switch (t)
				{
					case MonitoringTask.Alerts:
						noFailures = CheckAlertsResults(Volatile.Read(ref m_values), values);
						break;
					case MonitoringTask.Counters:
						noFailures = CheckCountersResults(Volatile.Read(ref m_values), values);
						break;
					case MonitoringTask.Supplies:
						noFailures = CheckSuppliesResults(Volatile.Read(ref m_values), values);
						break;
				}
				if (!noFailures) break;
			}

			// After a failed check, a second same-host check follows CheckHostDelayMs later, and
			// only when both fail does the host become Lost with a null result.
			if (!noFailures)
			{
				if (await this.CheckIsSameHostAsync()) { }
				else
				{
					await Task.Delay(this.CheckHostDelayMs, m_cts.Token);
					if (await this.CheckIsSameHostAsync()) { }
					else
					{
						if(Sioux.IsInfo)
						   Sioux.Info(DumpStatus() + " stopping monitoring because could not remap to existing device at " + this.Ip);
						Interlocked.Exchange(ref m_status, (int)HostStatus.Lost);
						return null;
					}
				}
			}
			
			// For example, an uptime lower than the stored one makes NeedsRerun true, and the
			// tasks are run again together with Lifecycle.
			if (mayRerun && NeedsRerun(values))
			{
				if (Sioux.IsInfo)
					Sioux.Info(DumpStatus() + " reboot detecting, re-running Lifecycle rules");
				ReRunLifecycle =
					false;
				var newTasks = tasks.Concat(new[] {MonitoringTask.Lifecycle});
				graph = GetGraph(newTasks.ToArray());
				// The rerun evaluates the original tasks plus Lifecycle in one graph, and its
				// values replace this run's.
				values = await RunInternal(graph, newTasks.ToArray());
				if (values == null) return null;
			}

			var now = Clock.GetCurrentInstant();

			// Both stamps share one instant and are added after any rerun.
			values["lastcheck"] = DetectedValue.MakeSureValue(now);
			values["lastseen"] = DetectedValue.MakeSureValue(now);
			return values;
		}

		/// <summary>
		/// True when uptime went down, a supply level rose or its description changed, or the new
		/// values lack counters.values; it needs both old and new values to be non-empty. Example:
		/// stored uptime 5000 and new 120 gives true.
		/// </summary>
		private bool NeedsRerun(DetectedHostValues values)
		{
			if (values == null || values.Count == 0) return false;

			var oldValues = Volatile.Read(ref m_values);
			if (oldValues == null || oldValues.Count == 0) return false;
			
			var oldVal = oldValues.GetValueOrDefault("result_uptime");
			var newVal = values["result_uptime"];
			if (oldVal != null && newVal != null && oldVal.Value > newVal.Value) return true;

			oldVal = oldValues.GetValueOrDefault("result_supplies");
			newVal = values["result_supplies"];
			if (oldVal != null && newVal != null)
			{
				// Supplies are matched by Id; a new supply with no old counterpart is ignored.
				var olds = oldVal.Value.As<List<Supply>>()?.ToDictionary(s => s.Id, StringComparer.Ordinal);
				foreach (var @new in newVal.Value.As<List<Supply>>())
				{
					if (olds.TryGetValue(@new.Id, out var old))
					{
						if (old.Level < @new.Level || old.Description != @new.Description)
							return true;
					}
				}
			}

			// So an Alerts or Supplies run whose output lacks counters.values asks for a Lifecycle
			// rerun.
			if (!values.ContainsKey("counters.values"))
				return true;

			return false;
		}

		/// <summary>
		/// Stamps LastCheck, then pings through the runner context. With no answer the host becomes
		/// Offline and CheckBackOnlineLoop runs in the background, observed through TaskHelpers,
		/// while this returns false.
		/// </summary>
		internal async Task<bool> CheckOnlineAsync()
		{
			
			var ctx = WorkerRunner.Context;

			this.LastCheck = this.Clock.GetCurrentInstant();
			bool isOnline = await ctx.Snmp.Ping(this.m_cts.Token);
			if (!isOnline)
			{
				Interlocked.Exchange(ref m_status, (int)HostStatus.Offline);

				if (Sioux.IsDebug)
					Sioux.Debug($"{DumpStatus()} seems offline starting ping loop");

				TaskHelpers.Observed(CheckBackOnlineLoop());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Pings with growing delays until the device answers, the status leaves Offline, 72 hours
		/// pass or the token is cancelled; the first ping comes one minute after the loop starts.
		/// </summary>
		private async Task CheckBackOnlineLoop()
		{
			var ct = m_cts.Token;
			var instance = WorkerRunner.Context;
			var now = Clock.GetCurrentInstant();

			// short loop for idle state
			var delay = TimeSpan.FromMinutes(1);

			bool hasResponded = false;
			// elapsed is measured from the loop's start and refreshed after each ping, and
			// GetNextPingDelay bases the next wait on it.
			var elapsed = Clock.GetCurrentInstant() - now;
			while (!hasResponded && (Status == HostStatus.Offline) && elapsed < Duration.FromHours(72) && !ct.IsCancellationRequested)
			{
				await Task.Delay(delay, ct);

				hasResponded = await instance.Snmp.Ping(ct);
				if (!hasResponded)
				{
					delay= GetNextPingDelay(elapsed);
					if(Sioux.IsProfile)
						Sioux.Profile($"{this.DumpStatus()} is still offline next try in {delay.TotalSeconds:N0} seconds");
				}
				else
				{
					hasResponded = true;
				}
				this.LastCheck = this.Clock.GetCurrentInstant();
				elapsed = this.Clock.GetCurrentInstant() - now;
			}

			// Cancellation ends the loop with an OperationCanceledException instead of a status
			// change.
			ct.ThrowIfCancellationRequested();

			// Answered while still Offline: the device must prove it is the same host before
			// monitoring resumes.
			if (Status == HostStatus.Offline && hasResponded)
			{

				if (Sioux.IsInfo)
					Sioux.Info($"{DumpStatus()} is back online after {elapsed} and will be quickly inspected");

				if (await this.CheckIsSameHostAsync())
				{
					await this.NotifyReapearance(this.Id, elapsed, ct);

					var instant = this.Clock.GetCurrentInstant();
					// Marks the host as seen and checked now, through the same swap used elsewhere
					// on m_values.
					ImmutableHelpers.SetItems(ref this.m_values, [
						KeyValuePair.Create("lastseen", DetectedValue.MakeSureValue(instant)),
						KeyValuePair.Create("lastcheck", DetectedValue.MakeSureValue(instant)),
						], ct);

					Interlocked.Exchange(ref m_status, (int)HostStatus.Idle);

					if (Sioux.IsInfo)
						Sioux.Info($"{DumpStatus()} is back online and is same host resuming monitoring... (was offline since {elapsed})");
				}
				else
				{
					// A first mismatch gets a second check 60 s later; only a second mismatch
					// marks the host Lost.
					await Task.Delay(60000, ct);
					if (await this.CheckIsSameHostAsync())
					{

						await this.NotifyReapearance(this.Id, elapsed, ct);

						var instant = this.Clock.GetCurrentInstant();
						ImmutableHelpers.SetItems(ref this.m_values, [
							KeyValuePair.Create("lastseen", DetectedValue.MakeSureValue(instant)),
							KeyValuePair.Create("lastcheck", DetectedValue.MakeSureValue(instant)),
							], ct);

						Interlocked.Exchange(ref m_status, (int)HostStatus.Idle);

						if (Sioux.IsInfo)
							Sioux.Info($"{DumpStatus()} is back online and is same host resuming monitoring... (was offline since {elapsed})");
					}
					else
					{
						Interlocked.Exchange(ref m_status, (int)HostStatus.Lost);
						if (Sioux.IsInfo)
							Sioux.Info($"{this.DumpStatus()} a different device is responding, stopping monitoring.");
					}
				}
			}
			else if (hasResponded)
			{
				// The status left Offline while the loop ran, for instance through SetOnline; only
				// the reappearance is reported.
				if (Sioux.IsInfo)
					Sioux.Info($"{this.DumpStatus()} was found by scanning, stopping ping loop");
				await NotifyReapearance(this.Id, elapsed, ct);
			}
			else if (this.Clock.GetCurrentInstant() - now >= Duration.FromHours(72))
			{
				// The loop ran out without an answer, so the host becomes Lost and pinging stops.
				Interlocked.Exchange(ref m_status, (int)HostStatus.Lost);

				if (Sioux.IsInfo)
					Sioux.Info($"{this.DumpStatus()} has been offline since {now} (elapsed {elapsed}), and is considered 'lost'.");
			}
		}

		/// <summary>
		/// Back-off by time offline: under 10 minutes every minute, under 2 hours every 3 minutes,
		/// under 5 hours every 10 minutes, then hourly. Example: 45 minutes offline gives a
		/// 3-minute wait.
		/// </summary>
		private static TimeSpan GetNextPingDelay(Duration elapsedSinceLastSeen)
		{
			if (elapsedSinceLastSeen < Duration.FromMinutes(10))
				return TimeSpan.FromMinutes(1);
			if (elapsedSinceLastSeen < Duration.FromHours(2))
				return TimeSpan.FromMinutes(3);
			if (elapsedSinceLastSeen < Duration.FromHours(5))
				return TimeSpan.FromMinutes(10);

			return TimeSpan.FromMinutes(60);
		}

		/// <summary>
		/// Runs the CheckHost rules and treats the device as the same host when its MAC or serial
		/// equals the stored one.
		/// </summary>
		private async Task<bool> CheckIsSameHostAsync()
		{
			// if values cleared up before, the tcs in current value should not return the latest hostvalues ==> so generate a new one
			TaskCompletionSource<ImmutableDictionary<string, DetectedValue>> tcs = null;
			// A completed CurrentValues is replaced by a pending one so readers wait for this
			// check; it completes with m_values on success and on failure.
			if (m_currentValues?.IsCompleted ?? false)
			{
				tcs = new TaskCompletionSource<ImmutableDictionary<string, DetectedValue>>();
				Interlocked.Exchange(ref m_currentValues, DeviceSnapshot.FromDictionaryAsync(tcs.Task, Clock, KeepTempValues));
			}

			try
			{
			// Needs a CheckHost entry in Rules, which GetGraph indexes directly.
			var graph = GetGraph(MonitoringTask.CheckHost);
			// These results are only compared, never written to m_values.
			var values = await WorkerRunner.RunGraphAsync(graph,
				Volatile.Read(ref m_values), m_cts.Token, GraphVizWriter != null);

			if (GraphVizWriter != null && WorkerRunner.RulesExecution != null)
			{
				await GraphVizWriter.WriteGraphViz("checkSameHost", WorkerRunner.RulesExecution);
			}
			var theseValues = Volatile.Read(ref m_values);
			int tries = 0;
			string newMac = values.TryGetValue("checkpoint.macaddress", out var mac) ? mac.Value.As<string>() : null;
			string oldMac = theseValues.TryGetValue("checkpoint.macaddress", out mac) ? mac.Value.As<string>() : null;
			// Both MACs must be non-empty and equal; two nulls do not count.
			if (oldMac == newMac && !string.IsNullOrEmpty(newMac) && !string.IsNullOrEmpty(oldMac))
				++tries;

			string newSerial = values.TryGetValue("result_serial", out var serial) ? serial.Value.As<string>() : null;
			string oldSerial = theseValues.TryGetValue("result_serial", out serial) ? serial.Value.As<string>() : null;
			if (oldSerial == newSerial && !string.IsNullOrEmpty(newSerial) && !string.IsNullOrEmpty(oldSerial))
				++tries;

			tcs?.SetResult(theseValues);
			// One matching identifier is enough: a new MAC with the same serial still counts as
			// the same host.
			return tries != 0;
			}
			catch
			{
				tcs?.TrySetResult(Volatile.Read(ref m_values));
				throw;
			}
		}

		/// <summary>
		/// Later scans override earlier keys; the merged set is applied at the start of the next
		/// Run.
		/// </summary>
		internal void UpdateScanValues(DetectedHostValues scanValues)
		{
			if (Sioux.IsProfile)
				Sioux.Profile($"{DumpStatus()} updating with new scan values..");

			ImmutableHelpers.Publish(ref m_lastScanValues, dico => dico == null
				? ImmutableDictionary.ToImmutableDictionary(scanValues)
				: dico.SetItems(scanValues));
		}

		/// <summary>
		/// Ip changes only if newIp parses, yet the dirty flag is always set, so the next
		/// RunInternal builds a new HostContext for the current address.
		/// </summary>
		internal void ChangeIp(string newIp)
		{
			if (Sioux.IsInfo)
				Sioux.Info($"Host[{Id}] ({Vendor} {Model} - {Serial}) changed ip from [{Ip}] to [{newIp}]");

			Ip = newIp;
			IsIoManagerDirty = true;
		}

		/// <summary>
		/// Passes only when old and new uptime both exist and the new one is strictly greater: old
		/// 5000 and new 5600 pass, equal or lower fails.
		/// </summary>
		internal bool CheckAlertsResults(ImmutableDictionary<string, DetectedValue> oldValues, DetectedHostValues values)
		{
			if (!oldValues.ContainsKey("result_uptime") || !values.ContainsKey("result_uptime"))
				return false;

			var uptime = oldValues["result_uptime"].Value;
			return values.Items["result_uptime"].Value > uptime;
		}

		/// <summary>
		/// Each old counter must reappear by key, not decrease, and grow by at most 50 since the
		/// previous run: 1000 to 1049 passes, 1051 or 999 fails. Counters that are new in this run
		/// are ignored.
		/// </summary>
		internal bool CheckCountersResults(ImmutableDictionary<string, DetectedValue> oldValues, DetectedHostValues values)
		{
			if (!oldValues.ContainsKey("counters.values") || !values.ContainsKey("counters.values"))
				return false;

			var oldCounters = oldValues["counters.values"].Value.As<List<Counter>>();
			var newCounters = values.Get<List<Counter>>("counters.values", false);

			foreach (var counter in oldCounters)
			{
				var newOne = newCounters.FirstOrDefault(c => c.Key.Equals(counter.Key));
				if (newOne == null
				    || newOne.Value < counter.Value
				    || newOne.Value - counter.Value > 50)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Requires the same number of supplies and, for each old one, a new one with the same
		/// description, type and color; levels are not compared here.
		/// </summary>
		internal bool CheckSuppliesResults(ImmutableDictionary<string, DetectedValue> oldValues, DetectedHostValues values)
		{
			if (!oldValues.ContainsKey("result_supplies") || !values.ContainsKey("result_supplies"))
				return false;

			var oldSupplies = oldValues["result_supplies"].Value.As<List<Supply>>();
			var newSupplies = values.Get<List<Supply>>("result_supplies", false);

			if (oldSupplies.Count != newSupplies.Count) return false;

			foreach (var oldSupply in oldSupplies)
			{
				string desc = oldSupply.Description;
				var type = oldSupply.Type;
				var color = oldSupply.Color;
				if (newSupplies.FirstOrDefault(s => s.Description == desc && s.Type == type && s.Color == color) == null) return false;
			}

			return true;
		}

		/// <summary>
		/// Reuses the store's IoManager for this IP when one exists, otherwise creates one in
		/// Monitoring mode tied to the host's token.
		/// </summary>
		public IoManager GetIoManager(string productVendor, string vendor, string modelName)
		{
			if (!IoManagerStore.TryGetIoManager(IPAddress.Parse(Ip), out IoManager ioManager))
				ioManager = IoManagerStore.GetNewIoManager(IPAddress.Parse(Ip), Id, productVendor, vendor, modelName, IoMode.Monitoring, m_cts.Token);
			return ioManager;
		}

		/// <summary>
		/// Pause, Stop and Resume all go through UpdateFlagAsync, which first waits for any run in
		/// progress.
		/// </summary>
		public Task PauseAsync(CancellationToken ct) => UpdateFlagAsync(MonitoringState.Pause, ct);

		public Task StopAsync(CancellationToken ct) => UpdateFlagAsync(MonitoringState.Stop, ct);

		public Task ResumeAsync(CancellationToken ct) => UpdateFlagAsync(MonitoringState.Active, ct);

		/// <summary>
		/// Sets the flag only; unlike UpdateFlagAsync it neither writes the ignore.monitoring.flag
		/// fact nor persists.
		/// </summary>
		internal void SyncState(MonitoringState state)
		{
			Interlocked.Exchange(ref m_flag, (int)state);
		}

		private int m_flag;

		/// <summary>
		/// Waits for a run in progress, because that run replaces m_values as a whole and would
		/// drop a fact written meanwhile; then it writes the flag fact, sets m_flag and persists.
		/// </summary>
		private async Task UpdateFlagAsync(MonitoringState state, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// wait for current status to complete..
			var status = CurrentValues;
			if (status != null && !status.IsCompleted)
			{
				await status;
				ct.ThrowIfCancellationRequested();
			}

			// forcibly apply the new flag
			ImmutableHelpers.SetItem(ref m_values, "ignore.monitoring.flag", DetectedValue.MakeSureValue(state), ct);

			// Run reads this flag at its next call; the run awaited above finished under the old
			// flag.
			Interlocked.Exchange(ref m_flag, (int)state);

			// persist in db
			await PersistHost(Values, ct);

		}

		/// <summary>
		/// Same wait, write and persist sequence as UpdateFlagAsync, storing subnetId as
		/// iprange.id.
		/// </summary>
		public async Task SetSubnetIdAsync(Guid subnetId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var task = CurrentValues;
			if (task != null)
			{
				if (!task.IsCompleted)
				{
					await task;
					ct.ThrowIfCancellationRequested();
				}
			}

			ImmutableHelpers.SetItem(ref m_values, "iprange.id", DetectedValue.MakeSureValue(subnetId), ct);

			// persist in db
			await PersistHost(Values, ct);
		}

		/// <summary>
		/// Optional identifiers stay null when their fact is missing; ip is read through the
		/// indexer, so that fact must be present.
		/// </summary>
		internal Renvolia.Monitoring.Common.HostIdentity GetHostIdentity()
		{
			var m_dVal = Volatile.Read(ref this.m_values);

			string serialNb = null;
			string macAddress = null;
			string modelId = null;
			string vendor = null;
			string productVendor = null;
			string lastScanVersion = null;
			if (m_dVal.TryGetValue("result_serial", out var val))
				serialNb = val.Value.As<string>();

			if (m_dVal.TryGetValue("checkpoint.macaddress", out val))
				macAddress = val.Value.As<string>();

			if (m_dVal.TryGetValue("result_model", out val))
				modelId = val.Value.As<string>();

			if (m_dVal.TryGetValue("result_vendor", out val))
				vendor = val.Value.As<string>();

			if (m_dVal.TryGetValue("result_oem", out val))
				productVendor = val.Value.As<string>();

			if (m_dVal.TryGetValue("lastscanversion", out val))
				lastScanVersion = val.Value.As<string>();

			return new Renvolia.Monitoring.Common.HostIdentity
			{
				Id = this.Id,
				SerialNb = serialNb,
				MacAddress = macAddress,
				IpAddress = m_dVal["ip"].Value.ToString(),
				ModelId = modelId,
				Vendor = vendor,
				ProductVendor = productVendor,
				LastScanVersion = lastScanVersion,
			};
		}

		/// <summary>
		/// Prefix for every log line written here.
		/// </summary>
		public string DumpStatus()
		{
			return string.Format("Host[IP={0}, id={1}, Status={2}, Flag={3}, Values={4}]", this.Ip, this.Id, this.Status, this.State, m_values.Count);
		}

		/// <summary>
		/// Reads Rules.Count, so Init must have set Rules first.
		/// </summary>
		public string DumpFullStatus()
		{
			return string.Format("Host[{0}]: Ip={1}, Status={2}, Flag={3}, LastChecked={4}, Vendor={5}, Model={6}, Values={7}, Rules={8}", this.Id, this.Ip, this.Status, this.State, this.LastCheck, this.Vendor, this.Model, m_values.Count, Rules.Count);
		}

		/// <summary>
		/// Disposes the context's IoManager and cancels the token, which stops the ping loop and
		/// pending delays.
		/// </summary>
		public void Dispose()
		{
			this.WorkerRunner?.Context?.IoManager?.Dispose();
			m_cts?.SafeCancelAndDispose();
		}
	}
}
