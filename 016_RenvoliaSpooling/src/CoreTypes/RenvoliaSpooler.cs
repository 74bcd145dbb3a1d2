/*
 * Keeps a set of spooling queues keyed by queue id, loads the persisted queues at startup, creates
 * or updates queues on demand, and routes cancel, pause, resume and status calls to the matching
 * queue. The constructor only validates settings and builds shared parts; CreateAsync or Init must
 * run before any persisted queue is present. Every queue shares the Queues dictionary, the
 * NotificationManager and the spooler's cancellation token. Most queues get a callback that
 * persists a config change through the serializer and then copies IPP/IPPS printer URIs into the
 * XML config. Dispose cancels the token, then disposes the notification manager, the serializer if
 * owned, and each queue.
 */
using NodaTime;

namespace Renvolia.Spooling.CoreTypes
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Mathematics.Statistics;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling.Serialization;
	using Renvolia.Spooling.IPP.Transport;
	using Renvolia.Spooling.SpoolSenders;
	using Renvolia.Spooling.FileManagement;
	using Renvolia.Tools;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Telemetry.Models;

	/// <summary>
	/// Without Init the Queues dictionary starts empty; CreateAsync runs the constructor and Init
	/// in order.
	/// </summary>
	public class RenvoliaSpooler : IDisposable
	{
		// ReSharper disable InconsistentNaming
		public const string DUMP_SPL_DIR = "Dump";
		// ReSharper restore InconsistentNaming

		public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

		/// <summary>CancellationTokenSource </summary>
		private readonly CancellationTokenSource m_cts;

		/// <summary>Logger for this class</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPLR", nameof(RenvoliaSpooler));

		/// <summary>
		/// Throws on null context or settings, an empty BasePath or a null SerializerFactory; a
		/// null ConfigProvider or Clock falls back to the global provider or the system clock.
		/// </summary>
		public RenvoliaSpooler(IWatchdocContext context, RenvoliaSpoolerSettings settings)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(settings, nameof(settings));

			if (string.IsNullOrEmpty(settings.BasePath)) throw new InvalidOperationException("Must provide a valid base path for Renvolia Spooler.");
			if (settings.SerializerFactory == null) throw new InvalidOperationException("Must provide a valid ISpoolerSerializer.");

			this.Context = context;
			this.ConfigProvider = settings.ConfigProvider ?? Config.Provider;
			this.Clock = settings.Clock ?? SystemClock.Instance;
			this.BasePath = settings.BasePath;
			this.JobStore = settings.JobStore;
			this.SendersGenerators = settings.SendersGenerator;
			this.ConnectTimeout = settings.ConnectTimeout;
			this.SendTimeout = settings.SendTimeout;
			this.IppFactory = settings.IppFactory;

			var parent = settings.ParentToken;
			// A parent that can never be cancelled gains nothing from linking, so a standalone
			// source is made; otherwise cancelling the parent also cancels every queue's token.
			this.m_cts = parent.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(parent) : new CancellationTokenSource();
			this.NotificationManager = new NotificationManager(this.Clock);
			// The factory is handed this partly built spooler: properties assigned above are
			// readable, but Serializer, OwnsSerializer and ProfileTimeouts are not yet set.
			this.Serializer = settings.SerializerFactory(this) ?? throw new InvalidOperationException("Spooler Serializer factory cannot return a null instance");
			this.OwnsSerializer = settings.OwnsSerializer;
			this.ProfileTimeouts = settings.ProfileTimeouts;
		}

		/// <summary>Factory method to create and initialize a new Spooler from a Settings</summary>
		public static async Task<RenvoliaSpooler> CreateAsync(IWatchdocContext context, RenvoliaSpoolerSettings settings, CancellationToken ct)
		{
			// Checked before construction so a cancelled call creates no token source.
			ct.ThrowIfCancellationRequested();
			var splr = new RenvoliaSpooler(context, settings);
			await splr.Init(ct).ConfigureAwait(false);
			return splr;
		}

		//instance variables and properties

		public IWatchdocContext Context { get; }

		/// <summary>
		/// Ordinal comparison makes ids that differ only by case separate queues.
		/// </summary>
		public ConcurrentDictionary<string, RenvoliaSpoolingQueue> Queues { get; } = new(StringComparer.Ordinal);

		public IppClientFactory IppFactory { get; }

		public JobStore JobStore { get; }

		public NotificationManager NotificationManager { get; }

		public ISpoolerSerialiser Serializer { get; }

		public bool OwnsSerializer { get; }

		// Used for XML Serialized sending methods
		public Dictionary<SendSpoolProtocol, ISpoolSenderProvider> SendersGenerators { get; }

		public IXmlConfigProvider ConfigProvider { get; }

		public IClock Clock { get; }

		public string BasePath { get; }

		public TimeSpan? SendTimeout { get; }

		public TimeSpan? ConnectTimeout { get; }

		public bool ProfileTimeouts { get; }

		//underlying spooler functions

		public Task Init(CancellationToken ct)
		{
			// Calling this again re-reads the store; ids already in Queues are skipped by TryAdd,
			// so existing queues are kept.
			return this.LoadQueues(ct);
		}

		/// <summary>
		/// Queues are built one after another, but their Init tasks run concurrently and are
		/// awaited together at the end.
		/// </summary>
		private async Task LoadQueues(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var queues = await this.Serializer.GetAllQueues(ct).ConfigureAwait(false);

			var tasks = new List<Task>(queues.Count);
			// Each entry pairs the persisted queue info with its own per-queue serializer, which
			// the queue keeps.
			foreach (var (queueInfo, serializer) in queues)
			{
				string queueId = queueInfo.QueueId;
				try
				{
					// An id that is not a valid XML id throws here and is caught below, so only
					// that queue is skipped; the id is later placed inside a config selector.
					KTL.CheckIsValidXmlId(queueId);

					var queue = new RenvoliaSpoolingQueue(
						queueId,
						serializer,
						this.NotificationManager,
						queueInfo.Config,
						this.JobStore,
						this.IppFactory,
						this.m_cts.Token,
						async cfg =>
						{
							// The change is persisted through the serializer first, then mirrored
							// into the XML config. This uses the spooler token, not the ct passed
							// to LoadQueues.
							await this.Serializer.UpdateQueueConfig(queueId, cfg, this.m_cts.Token).ConfigureAwait(false);
							this.UpdateQueueConfig(queueId, cfg);
						},
						profileTimeouts: this.ProfileTimeouts
					);

					// When the id is already present, the queue built above is dropped and never
					// initialized.
					if (this.Queues.TryAdd(queueId, queue))
					{
						// With no @paused attribute the default false applies and the queue starts
						// with status OK.
						var queueCfg = this.ConfigProvider.GetConfigNode($"queues/queue[@id='{queueId}']");
						var dsCfg = queueCfg.GetConfigNode("spool-transformation/dump-spool");

						var dumper = new SpoolDumper(queueId, Path.Combine(this.BasePath, DUMP_SPL_DIR), dsCfg);
						// Init receives the caller's ct while the queue keeps the spooler token;
						// no senders map is passed on this path.
						tasks.Add(queue.Init(dumper, queueCfg.GetBoolean("@paused", false) ? SpoolerQueueStatus.Paused : SpoolerQueueStatus.OK, ct));
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Only synchronous creation errors land here; a failure inside a queue's Init
					// task surfaces later at WhenAll.
					if (Sioux.IsWarning) Sioux.Warning($"Error while creating queue {queueId}: will not create queue", e);
				}

			}

			// If any Init task fails, this throws after all have finished, yet every queue added
			// above stays in Queues.
			await Task.WhenAll(tasks).ConfigureAwait(false);
		}

		public bool TryGetQueue(string queueId, out RenvoliaSpoolingQueue queue)
		{
			// A null or empty id fails the contract instead of returning false.
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			return this.Queues.TryGetValue(queueId, out queue);
		}

		/// <summary>
		/// Copies IPP and IPPS printer URIs from a changed config into the XML config node of the
		/// queue; nothing else is written.
		/// </summary>
		private void UpdateQueueConfig(string queueId, SpoolingQueueConfig config)
		{
			Contract.NotNull(config, nameof(config));

			// We don't want to update the config if the printer uri is missing, in iRez that will result in bad paths
			var ipps = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipps);
			var ipp = config.GetConfigForProtocol<IppConfig>(SendSpoolProtocol.Ipp);
			// Returns when neither protocol has a non-empty URI; e.g. ipp with an empty PrinterUri
			// and ipps null writes nothing.
			if ((ipp == null && ipps == null) || (string.IsNullOrEmpty(ipp?.PrinterUri) && string.IsNullOrEmpty(ipps?.PrinterUri)))
				return;

			var queues = this.ConfigProvider.GetConfigNode("queues");
			var queue = queues.GetConfigNode($"queue[@id='{queueId}']");
			// A missing queue node is only logged; this method never creates it.
			if (!queue.Exists)
			{
				if (Sioux.IsInfo) Sioux.Info($"Queue[{queueId}] cannot update config, queue config not found...");
				return;
			}

			// Each protocol is written independently, so a config with only IPPS set updates only
			// the ipps path.
			if (ipps != null && !string.IsNullOrEmpty(ipps.PrinterUri))
			{
				queue.SetString("queue-config/spool-sending/ipps/printer-uri", ipps.PrinterUri);
			}

			if (ipp != null && !string.IsNullOrEmpty(ipp.PrinterUri))
			{
				queue.SetString("queue-config/spool-sending/ipp/printer-uri", ipp.PrinterUri);
			}
		}

		/// <summary>
		/// Unlike the five-argument overload, this calls UpdateConfig on an existing queue even
		/// when the config is unchanged, and initializes a new queue with no dumper.
		/// </summary>
		public async Task<RenvoliaSpoolingQueue> GetOrCreateQueue(string queueId, SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNull(config, nameof(config));

			if (this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsInfo) Sioux.Info($"Found Queue[{queueId}], updating its config...");
				await queue.UpdateConfig(config, ct).ConfigureAwait(false);
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info($"No queue for {queueId}, creating one...");
				var spoolSerializer = await this.Serializer.GetOrCreateQueueSerializer(queueId, config, ct);

				queue = new RenvoliaSpoolingQueue(queueId, spoolSerializer, this.NotificationManager, config, this.JobStore, this.IppFactory, this.m_cts.Token, async cfg =>
				{
					await this.Serializer.UpdateQueueConfig(queueId, cfg, this.m_cts.Token).ConfigureAwait(false);
					this.UpdateQueueConfig(queueId, cfg);
				}, profileTimeouts: this.ProfileTimeouts);

				var queueCfg = this.ConfigProvider.GetConfigNode($"queues/queue[@id='{queueId}']");
				// Init runs before insertion, so a queue whose Init throws never enters Queues.
				await queue.Init(null, queueCfg.GetBoolean("@paused", false) ? SpoolerQueueStatus.Paused : SpoolerQueueStatus.OK, ct, this.SendersGenerators).ConfigureAwait(false);

				// Another caller may have added the same id while this one was initializing; the
				// stored queue wins and receives this config.
				if (!this.Queues.TryAdd(queueId, queue))
				{
					queue = this.Queues.GetOrAdd(queueId, queue);
					await queue.UpdateConfig(config, ct).ConfigureAwait(false);
				}
			}

			return queue;
		}

		public Task<RenvoliaSpoolingQueue> GetOrCreateQueue(IPrinterQueue queue, CancellationToken ct)
		{
			// Throws when the printer queue yields no spooling config; the dump settings come from
			// the printer queue's own config node.
			var config = queue.ExtractSpoolingQueueConfig();
			if (config == null) throw new InvalidOperationException($"Queue[{queue.Id}] cannot extract spooling queue config...");

			return this.GetOrCreateQueue(queue.Id, config, queue.ConfigNode.GetConfigNode("spool-transformation/dump-spool"), ct, async cfg =>
			{
				await this.Serializer.UpdateQueueConfig(queue.Id, cfg, this.m_cts.Token).ConfigureAwait(false);
				this.UpdateQueueConfig(queue.Id, cfg);
			});
		}

		/// <summary>
		/// updateQueue may be null, in which case the new queue gets no config-change callback.
		/// </summary>
		public async Task<RenvoliaSpoolingQueue> GetOrCreateQueue(
			string queueId,
			SpoolingQueueConfig config,
			ConfigNode dumpSpoolConfig,
			CancellationToken ct,
			Func<SpoolingQueueConfig, Task> updateQueue = null
		)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNull(config, nameof(config));
			// Checked up front so a cancelled call neither logs nor touches the store.
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"GetOrCreateQueue({queueId}, ...)");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				try
				{
					if (Sioux.IsInfo) Sioux.Info($"Initializing new config for queue '{queueId}'...");
					//We create the serializer for the new queue in the store
					var spoolSerializer = await this.Serializer.GetOrCreateQueueSerializer(queueId, config, ct);

					//We then create a RenvoliaSpoolingQueue to manage this queue
					queue = new RenvoliaSpoolingQueue(queueId, spoolSerializer, this.NotificationManager, config, this.JobStore, this.IppFactory, this.m_cts.Token, updateQueue, profileTimeouts: this.ProfileTimeouts);

					var queueCfg = this.ConfigProvider.GetConfigNode($"queues/queue[@id='{queueId}']");

					//This queue has just been created, we need to create its directory to dump the spools also if needed:
					var dumper = new SpoolDumper(queueId, Path.Combine(this.BasePath, DUMP_SPL_DIR), dumpSpoolConfig);
					await queue.Init(dumper, queueCfg.GetBoolean("@paused", false) ? SpoolerQueueStatus.Paused : SpoolerQueueStatus.OK, ct, this.SendersGenerators).ConfigureAwait(false);

					if (!this.Queues.TryAdd(queueId, queue))
					{
						//In case an other thread created the queue in the same moment
						queue = this.Queues.GetOrAdd(queueId, queue); // this will return the queue that was added first
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info($"New queue '{queueId}' has been initialized: Brand={config.Brand}, Address={config.PrinterAddress}, DefaultSendingMethod={config.DefaultProtocol}, Configs={string.Join(", ", config.SpecificConfigs.Select((x) => x.ToString()))}");
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// Errors judged likely bugs are logged with the full exception; others only
					// with type and message, then rethrown in both cases.
					if (e.IsLikelyBug())
					{
						Sioux.Warning($"Error while creating queue '{queueId}'", e);
					}
					else
					{
						Sioux.Warning($"Error while creating queue '{queueId}': [{e.GetType().Name}] {e.Message}");
					}
					throw;
				}
			}
			else
			{
				// We don't want to call UpdateConfig if it is the same, because
				// it will dispose print job senders, which will reorder waiting
				// jobs in the wrong order, and we don't want to call DisposeAll() at each
				// add spool

				try
				{
					// Equals decides the skip, so the config type's equality defines what counts
					// as a change.
					if (!config.Equals(queue.Config)) await queue.UpdateConfig(config, ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (e.IsLikelyBug())
					{
						Sioux.Warning($"Error while updating config of queue '{queueId}'", e);
					}
					else
					{
						Sioux.Warning($"Error while updating config of queue '{queueId}': [{e.GetType().Name}] {e.Message}");
					}
					throw;
				}

			}

			return queue;

		}

		/// <summary>
		/// Unknown ids are ignored; the queue is updated in memory before the store, so if the
		/// queue update throws, the store is left unchanged.
		/// </summary>
		public async Task UpdateConfig(string queueId, SpoolingQueueConfig config, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNull(config, nameof(config));
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"UpdateConfig({queueId}, ...)...");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				// must have been removed
				return;
			}

			try
			{
				await queue.UpdateConfig(config, ct).ConfigureAwait(false);
				// This path persists through the serializer but does not itself call the private
				// UpdateQueueConfig that writes the XML printer URIs.
				await this.Serializer.UpdateQueueConfig(queueId, config, ct).ConfigureAwait(false);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e.IsLikelyBug())
				{
					Sioux.Warning($"Queue[{queueId}] Error while updating config", e);
				}
				else
				{
					Sioux.Warning($"Queue[{queueId}] Error while updating config: [{e.GetType().Name}] {e.Message}");
				}
			}
		}

		public async Task DeleteQueue(string queueId, CancellationToken ct)
		{
			// Removing before disposing keeps other callers from finding a disposed queue in
			// Queues.
			if (this.Queues.TryRemove(queueId, out var queue))
			{
				queue.Dispose();
			}

			// The store is asked to delete the id even when no queue was in memory, so ids only in
			// the store are also removed.
			await this.Serializer.DeleteQueue(queueId, ct);
		}


		public int GetSpoolCount()
		{
			// Sum of each queue's Count as read; e.g. queues holding 3 and 5 spools give 8.
			return this.Queues.Values.Sum((queue) => queue.Count);
		}

		public Task CancelSpool(string queueId, string id, bool deleteFromStore, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"CancelSpool({queueId}, {id})...");

			// Unlike PauseQueue and ResumeQueue, an unknown id here throws
			// InvalidOperationException after logging.
			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not cancel Spool[{id}] because queue '{queueId}' was not found");
				throw new InvalidOperationException("No queue with ID : " + queueId);
			}

			return queue.Cancel(id, deleteFromStore, ct);
		}

		public Task CancelSpools(string queueId, List<(string SpoolId, bool DeleteFromStore)> commands, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"CancelSpools({queueId}, [{commands.Count}]) ...");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not cancel {commands.Count} spools because queue '{queueId}' was not found");
				throw new InvalidOperationException("No queue with ID : " + queueId);
			}

			// The whole batch goes to the queue in one call, each command carrying its own
			// delete-from-store flag.
			return queue.Cancel(commands, ct);
		}

		public Task CancelQueue(string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"CancelQueue({queueId})...");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning("No queue found for " + queueId + ", cannot cancel");
				throw new InvalidOperationException("No queue with ID : " + queueId);
			}

			// CancelAll gets both the spooler token and the caller token.
			return queue.CancelAll(this.m_cts.Token, ct);
		}

		public void PauseQueue(string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"PauseQueue({queueId})");

			// An unknown id is only logged; the call returns without error.
			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"No queue found for {queueId}");
				return;
			}

			queue.Pause();
		}

		public void ResumeQueue(string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile($"ResumeQueue({queueId})...");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"No queue found for {queueId}");
				return;
			}

			queue.Resume();
		}

		/// <summary>Force the status of a queue to OK</summary>
		/// <remarks>Only use this as a last resort, when a printer has been fixed but is stuck in Error mode</remarks>
		public void SetQueueOk(string queueId)
		{
			if (Sioux.IsProfile) Sioux.Profile($"SetQueueOK({queueId})...");

			if (!this.Queues.TryGetValue(queueId, out var queue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"No queue found for {queueId}");
				return;
			}

			// Forces the queue status without checking the printer; an unknown id is only logged.
			queue.SetOk();
		}

		public void PauseAllQueues()
		{
			if (Sioux.IsInfo) Sioux.Info("Pausing ALL queues...");

			// Only queues present while enumerating are paused; a queue created later starts from
			// its own @paused setting.
			foreach (var queue in this.Queues.Values)
			{
				queue.Pause();
			}
		}

		public void ResumeAllQueues()
		{
			if (Sioux.IsInfo) Sioux.Info("Resuming ALL queues...");

			foreach (var queue in this.Queues.Values)
			{
				queue.Resume();
			}
		}

		public SpoolDetailedStatus GetSpoolStatus(string id)
		{
			// Looked up in the shared NotificationManager by spool id alone, without naming a
			// queue.
			return this.NotificationManager.GetCurrentSpoolStatus(id);
		}

		public Task<QueueDetailedStatus> GetStatusesForQueue(string queueId, CancellationToken ct)
		{
			// For an unknown id this returns a null Task, not a completed one, so callers must
			// check before awaiting.
			if (this.Queues.TryGetValue(queueId, out var queue))
			{
				return queue.DumpFullStatus(ct);
			}
			return null;
		}

		public QueueStatus GetLightStatus(string queueId)
		{
			// Returns null for an unknown id instead of throwing.
			if (!this.Queues.TryGetValue(queueId, out var queue))
				return null;

			return queue.DumpLightStatus();
		}

		public async Task<SpoolerFullStatus> DumpFullJsonStatus(CancellationToken ct)
		{
			// Queues are dumped first and jobs afterwards, so the two parts are taken at different
			// moments.
			return new SpoolerFullStatus
			{
				Queues = await this.DumpQueues(ct).ConfigureAwait(false),
				Jobs = this.NotificationManager.DumpFullStatus(),
			};
		}

		public async Task<List<QueueDetailedStatus>> DumpQueues(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var queues = new List<QueueDetailedStatus>(this.Queues.Count);
			// Queues are awaited one at a time, in the dictionary's enumeration order.
			foreach(var item in this.Queues)
			{
				var status = await item.Value.DumpFullStatus(ct).ConfigureAwait(false);
				queues.Add(status);
			}
			return queues;
		}

		public List<SpoolDetailedStatus> DumpJobStatuses()
		{
			return this.NotificationManager.DumpFullStatus();
		}

		public bool CanSendSpool(string spoolFormat, IPrinterQueue queue)
		{
			Contract.NotNullOrEmpty(spoolFormat, nameof(spoolFormat));
			Contract.NotNull(queue, nameof(queue));

			// Only the part after the first slash is used when present: "application/PDF" gives
			// "pdf", while "a/b/c" gives "b".
			var splitted = spoolFormat.Split('/');
			string format = splitted.Length > 1 ? splitted[1].ToLowerInvariant() : splitted[0].ToLowerInvariant();

			// Known formats default to allowed unless the queue config sets false; e.g. a queue
			// with no supported-languages node accepts "pcl5".
			switch (format)
			{
				case "cpca":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/cpca", true);
				case "pdf":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/pdf", true);
				case "emf":
					return false; // EMF is too specific to be checked against any criteria
				case "epson":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/escp2", true);
				case "failsafe":
					return true; //We never reject a failsafe spool
				case "pcl5":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/pcl5", true);
				case "pcl-xl":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/pcl-xl", true);
				case "postscript":
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/postscript", true);
				case "jspf":
					return true; // We can always send jspf spools:
				default:
					return queue.ConfigNode.GetBoolean("queue-config/supported-languages/" + format, false); // If a format is unknown, we disallow it by default
			}
		}

		/// <summary>
		/// Cancelling first lets queue work observe cancellation before the queues are disposed.
		/// </summary>
		public void Dispose()
		{
			if (Sioux.IsProfile) Sioux.Profile("Dispose() called");

			this.m_cts.SafeCancelAndDispose();
			this.NotificationManager.Dispose();

			if (this.OwnsSerializer) this.Serializer.Dispose();
			
			// Each queue's Dispose is wrapped so one failure does not stop the rest; the Queues
			// dictionary itself is not cleared.
			foreach(var item in this.Queues)
			{
				try
				{
					item.Value.Dispose();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
				}
			}
		}
	}
}
