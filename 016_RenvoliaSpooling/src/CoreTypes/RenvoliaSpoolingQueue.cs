using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.HAL.FileAccess;
using Renvolia.Serialization;
using Renvolia.Spooling.FileManagement;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Spooling.Serialization;
using Renvolia.Spooling.SpoolSenders;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Spooling.CoreTypes
{
	public class RenvoliaSpoolingQueue
	{
		public const int DEFAULT_SEND_TIMEOUT_SEC = 30;
		public const int DEFAULT_CONNECT_TIMEOUT_SEC = 3;

		public const int WORKER_NOT_RUNNING = 0;

		public const int WORKER_RUNNING = 1;

		public const int MAX_RETRY_COUNT = 3;

		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SPLR", "RenvoliaSpoolingQueue");

		private static readonly Random WorkerIdGenerator = new Random();

		/// <summary>
		/// WORKER_RUNNING while a worker task exists; read and written under m_workerLock.
		/// </summary>
		private int m_workerStatus;

		/// <summary>
		/// Holds the send order. m_elements is the set of live jobs, and an id in m_queue without
		/// an entry is skipped.
		/// </summary>
		private Queue<string> m_queue;

		private readonly Dictionary<string, SpoolerQueuedElement> m_elements;

		/// <summary>
		/// The job currently being handled, or null. DumpQueuedJobs lists it first.
		/// </summary>
		private string m_currentId;

		private CancellationTokenSource m_cts;

		private readonly ReaderWriterLockSlim m_workerLock = new ReaderWriterLockSlim();

		private SpoolingQueueConfig m_config;

		private ImmutableDictionary<SendSpoolProtocol, SpoolSender> m_spoolSenders;

		private Dictionary<SendSpoolProtocol, ISpoolSenderProvider> m_spoolSenderGenerators;

		/// <summary>
		/// Stored as int so Volatile can read and write SpoolerQueueStatus atomically.
		/// </summary>
		private int m_status;

		private int JobCount;

		public JobStore JobStore { get; }

		public ISpoolingQueueSerializer Serializer { get; }
		internal Action<SpoolerQueueStatus> NotifyStatusChanged { get; set; }

		public NotificationManager NotificationManager { get; }

		public string QueueId { get; }

		public SpoolingQueueConfig Config => Volatile.Read(ref m_config);

		public Func<SpoolingQueueConfig, Task> OnUpdateConfig { get; }

		public TimeSpan DefaultSendTimeout { get; }

		public TimeSpan ConnectionTimeout { get; }

		public SendSpoolProtocol DefaultSendSpoolProtocol { get; private set; }

		public ImmutableDictionary<SendSpoolProtocol, SpoolSender> SpoolSenders => m_spoolSenders;

		public Dictionary<SendSpoolProtocol, ISpoolSenderProvider> SpoolSenderGenerators => m_spoolSenderGenerators;

		public IppClientFactory IppFactory { get; private set; }

		public SpoolDumper SpoolDumper { get; private set; }

		public bool ProfileTimeouts { get; set; }

		public SpoolerQueueStatus Status
		{
			get => (SpoolerQueueStatus)Volatile.Read(ref m_status);
			private set => Volatile.Write(ref m_status, (int)value);
		}

		public string ErrorMessage { get; private set; }

		public int SecondsToWait { get; private set; }

		public int Count => Volatile.Read(ref JobCount);

		public RenvoliaSpoolingQueue(
			string queueId,
			ISpoolingQueueSerializer serializer,
			NotificationManager notificationManager,
			SpoolingQueueConfig config,
			JobStore jobStore,
			IppClientFactory ippFactory,
			CancellationToken ct,
			Func<SpoolingQueueConfig, Task> onUpdateConfig = null,
			bool profileTimeouts = false)
		{

			Diagnostics.Contracts.Contract.NotNull(config, nameof(config));
			Diagnostics.Contracts.Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Diagnostics.Contracts.Contract.NotNull(jobStore, nameof(jobStore));


			this.IppFactory = ippFactory;
			this.QueueId = queueId;
			this.m_config = config;
			// Linked, so cancelling the caller's token also cancels every queued item.
			m_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			m_queue = new Queue<string>();
			m_elements = new Dictionary<string, SpoolerQueuedElement>();
			this.Serializer = serializer;
			// Config values are in milliseconds. Without them the defaults are 30 s to send and 3
			// s to connect.
			this.DefaultSendTimeout = config.SendTimeoutMs != null ? TimeSpan.FromMilliseconds(config.SendTimeoutMs.Value) : TimeSpan.FromSeconds(DEFAULT_SEND_TIMEOUT_SEC);
			this.ConnectionTimeout = config.ConnectionTimeoutMs != null ? TimeSpan.FromMilliseconds(config.ConnectionTimeoutMs.Value) : TimeSpan.FromSeconds(DEFAULT_CONNECT_TIMEOUT_SEC);
			this.NotificationManager = notificationManager;
			this.OnUpdateConfig = onUpdateConfig;
			this.Status = SpoolerQueueStatus.NotInitialized;
			this.IppFactory = IppFactory;
			this.ProfileTimeouts = profileTimeouts;
			this.JobStore = jobStore;

		}

		public void ThrowIfNotInitialized()
		{
			if (Status == SpoolerQueueStatus.NotInitialized)
				throw new InvalidOperationException("SpoolingQueue[" + QueueId + "] Not initialized, please perform init!");

		}

		/// <summary>
		/// Random is not thread-safe, hence the lock. The ids appear only in log messages and may
		/// repeat.
		/// </summary>
		private static int GetNextWorkerId()
		{
			lock (WorkerIdGenerator)
			{
				return WorkerIdGenerator.Next();
			}
		}

		/// <summary>
		/// The sender providers are replaced even when the config is equal and nothing else
		/// changes.
		/// </summary>
		public Task UpdateConfig(SpoolingQueueConfig config, CancellationToken ct, Dictionary<SendSpoolProtocol, ISpoolSenderProvider> sendersGenerators = null)
		{
			Diagnostics.Contracts.Contract.NotNull(config, nameof(config));

			if (Sioux.IsProfile) Sioux.Profile($"Queue[{QueueId}] UpdateConfig called...");
			if (sendersGenerators != null)
			{
				Interlocked.Exchange(ref m_spoolSenderGenerators, sendersGenerators);
			}

			if (Volatile.Read(ref m_config).Equals(config))
			{
				if (Sioux.IsVerbose)
				{
					Sioux.Verbose($"Queue[{QueueId}] UpdateConfig called with same config, doing nothing...");
				}
				return Task.CompletedTask;
			}

			using (var @lock = m_workerLock.GetWriteLock())
			{
				// The status is set to NotInitialized and then to OK in two separate lock
				// sections. Between them, PrintDocument can throw and SpinWorker will not start a
				// worker.
				this.Status = SpoolerQueueStatus.NotInitialized;
				Interlocked.Exchange(ref m_config, config);
				this.DefaultSendSpoolProtocol = config.DefaultProtocol;
			}
			using (var @lock = m_workerLock.GetWriteLock())
			{
				this.Status = SpoolerQueueStatus.OK;
			}

			var id = GetNextWorkerId();
			if (Sioux.IsDebug)
				Sioux.Debug($"Queue[{QueueId}] Update config spinning workerId={id}");
			SpinWorker(id);
			if (Sioux.IsInfo)
				Sioux.Info($"Queue[{QueueId}] Update config successful: Brand={config.Brand}, Address={config.PrinterAddress}, Configs={string.Join(", ", config.SpecificConfigs.Select(x => x.ToString()))}");

			return Task.CompletedTask;
		}

		/// <summary>
		/// Restores jobs whose ids the serializer still holds. Ids missing from JobStore are
		/// removed from the serializer. The queue takes the given status, which decides whether
		/// SpinWorker runs.
		/// </summary>
		public async Task Init(SpoolDumper spoolDumper, SpoolerQueueStatus status, CancellationToken ct, Dictionary<SendSpoolProtocol, ISpoolSenderProvider> sendersGenerators = null)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Queue[{QueueId}] Performing init.");
			}

			if (sendersGenerators != null)
			{
				Interlocked.Exchange(ref m_spoolSenderGenerators, sendersGenerators);
			}

			var jobs = await Serializer.GetAllTickets(ct);
			if (Sioux.IsInfo)
				Sioux.Info($"Queue[{QueueId}] init: found {jobs.Count:N0} tickets in base, resuming previous status...");
			this.SpoolDumper = spoolDumper;
			this.DefaultSendSpoolProtocol = Config.DefaultProtocol;

			var actualJobs = new List<SpoolTicket>();
			foreach (var jobId in jobs)
			{
				var job = await JobStore.GetJob(jobId, QueueId, ct);
				if (job == null)
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Could not retrieve Job[{jobId}] from JobStore, deleting references...");
					}

					await Serializer.RemoveItem(jobId, ct);
				}
				else
				{
					actualJobs.Add(SpoolTicket.FromJob(job));
				}
			}

			using (var @lock = m_workerLock.GetWriteLock())
			{
				foreach (var job in actualJobs)
				{
					m_queue.Enqueue(job.Id);
					m_elements[job.Id] = new SpoolerQueuedElement
					{
						Id = job.Id,
						Item = new SpoolerItem
						{
							SpoolId = job.Id,
							Cancellation = m_cts.Token,
							Status = SpoolStatus.Queued
						}
					};
				}

				// The count is the number of restored jobs, not the number of ids read.
				Volatile.Write(ref JobCount, actualJobs.Count);
				this.Status = status;
			}

            if (jobs.Count > 0)
            {
                var id = GetNextWorkerId();
                if (Sioux.IsDebug)
                    Sioux.Debug($"Queue[{QueueId}] Init spinning workerId={id}");
                SpinWorker(id);
            }
			NotifyStatusChanged?.Invoke(this.Status);
		}

		/// <summary>
		/// Other protocols are tried only when more than one is configured, in the order of
		/// Config.SpecificConfigs. Null means no sender could be created.
		/// </summary>
		private async Task<SpoolSender> GetBestSpoolSender(
			SendSpoolProtocol preferedMethod, string jobId, CancellationToken ct)
		{
			var spoolSender = await GetOrCreateSpoolSender(preferedMethod, ct);

			if (spoolSender == null && Config.SpecificConfigs.Count > 1)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Job[{jobId}] Could not init sender for selected protocol={preferedMethod}");
				foreach (var protocol in Config.SpecificConfigs.Keys)
				{
					if (Sioux.IsDebug)
						Sioux.Debug($"Queue[{QueueId}] trying to init {protocol} sender for Job[{jobId}]");
					if (protocol != preferedMethod)
					{
						spoolSender = await GetOrCreateSpoolSender(protocol, ct);
						if (spoolSender != null)
						{
							if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}] will use sender={protocol} for Job[{jobId}] while {preferedMethod} was initially requested, might have finishing edition impact...");
							break;
						}
					}
				}
			}

			return spoolSender;
		}

		/// <summary>
		/// Created senders are cached in an immutable dictionary replaced by copy-on-write, so
		/// readers holding the previous snapshot are unaffected. A failed creation is not cached
		/// and is retried on the next call.
		/// </summary>
		private async Task<SpoolSender> GetOrCreateSpoolSender(SendSpoolProtocol method, CancellationToken ct)
		{
			var senders = this.SpoolSenders;
			SpoolSender spoolSender = null;
			if (senders != null && senders.TryGetValue(method, out spoolSender))
			{
				return spoolSender;
			}

			try
			{
				spoolSender = await InitSpoolSender(method, ct);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] caught {ex.Message} while trying to init {method} spool sender, if others are available will try to fallback");
				}
				return null;
			}

			if (spoolSender != null)
			{
				var builder = senders?.ToBuilder() ?? ImmutableDictionary.CreateBuilder<SendSpoolProtocol, SpoolSender>();
				builder[method] = spoolSender;
				Interlocked.Exchange(ref m_spoolSenders, builder.ToImmutable());
				return spoolSender;
			}

			return null;
		}

		private async Task<SpoolSender> InitSpoolSender(SendSpoolProtocol protocol, CancellationToken ct)
		{
			ISpoolSenderProvider generator;
			// Protocols without a registered provider use the built-in one. An unknown protocol
			// throws before the try below, and the caller turns that into null.
			if (m_spoolSenderGenerators == null || !m_spoolSenderGenerators.TryGetValue(protocol, out generator))
			{
				generator = this.GetDefaultSender(protocol);
			}

			try
			{
				if (Sioux.IsDebug) Sioux.Debug($"Queue[{QueueId}] starting sender init for {protocol}");
				var sender = await generator.CreateSender(protocol, ConnectionTimeout, Config, ct);
				if (Sioux.IsDebug) Sioux.Debug($"Queue[{QueueId}] successfully retrieved sender for {protocol}, can now process to send spools");
				return sender;
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] could not init {protocol} spool sender", ex);
				return null;
			}
		}

        #region IppCommon.cs

        private ISpoolSenderProvider GetDefaultSender(SendSpoolProtocol method)
		{
			switch (method)
			{
				case SendSpoolProtocol.Ipp:
				case SendSpoolProtocol.HttpIpp:
					// IPP
					return new IppSenderProvider
					{
						ProfileTimeouts = this.ProfileTimeouts,
						Factory = IppFactory
					};
				case SendSpoolProtocol.Lpr:
					// LPR
					return new LprSenderProvider { ProfileTimeouts = this.ProfileTimeouts };
				case SendSpoolProtocol.Raw:
					// RAW
					return new RawSenderProvider { ProfileTimeouts = this.ProfileTimeouts };
				case SendSpoolProtocol.None:
					return new NullSenderProvider();
				default:
					throw new InvalidOperationException($"Unknown sender type {method}");
			}
		}

		#endregion

		public async Task<SpoolingResult> PrintDocument(SpoolTicket ticket, SerializableNWE editions, CancellationToken ct)
		{
			Diagnostics.Contracts.Contract.NotNull(ticket, nameof(ticket));
			ThrowIfNotInitialized();
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Adding Job[{ticket.Id}](was Job[{ticket.OriginalJobId}]) to waiting queue of '{QueueId}'");
			}

			// CheckTicket assigns a GUID to a ticket without an id and fails when no sender can be
			// created. It must run before the id check and before anything is written to the
			// store.
			await CheckTicket(ticket, Config.DefaultProtocol, ct);

			if (string.IsNullOrEmpty(ticket.Id))
				throw new InvalidOperationException("Queue[" + QueueId + "]: Job has no id!");

			// A file on disk becomes a new job in this queue. Otherwise the existing job is moved
			// from its original queue into this one.
			if (ticket.Source == DocumentSource.FileOnDisk)
			{
				ticket = await AddToJobStore(ticket, editions, ct);
			}
			else
			{
				ticket = await UpdateJobFromStore(ticket, editions, ct);
			}

			return PrintDocument(ticket);
		}

		private async Task<SpoolTicket> AddToJobStore(SpoolTicket ticket, SerializableNWE editions, CancellationToken ct)
		{
			await Serializer.AddItem(ticket.Id, ct);
			return SpoolTicket.FromJob(
				await JobStore.AddJobAsync(
					ticket, this.QueueId, editions, ct,
					ChunkedJobStatus.Queued));
		}

		private async Task<SpoolTicket> UpdateJobFromStore(SpoolTicket ticket, SerializableNWE editions, CancellationToken ct)
		{
			await Serializer.AddItem(ticket.Id, ct);
			var job = await JobStore.MutateJob(ticket.Id, ticket.OriginalQueueId, this.QueueId, ticket, editions, ChunkedJobStatus.Queued, ct);

			if (job == null)
				throw new InvalidOperationException("Could not store Job[" + ticket.Id + "](was Job[" + ticket.OriginalJobId + "])");

			return SpoolTicket.FromJob(job);
		}

		private SpoolingResult PrintDocument(SpoolTicket ticket)
		{
			SpoolerItem item = new SpoolerItem
			{
				Cancellation = m_cts.Token,
				SpoolId = ticket.Id,
				Status = SpoolStatus.Queued

			};
			using (var @lock = m_workerLock.GetWriteLock())
			{
				m_queue.Enqueue(ticket.Id);
				m_elements[ticket.Id] =
					new SpoolerQueuedElement()
					{
						Id = ticket.Id,
						Item = item,
						Ticket = Count < 5 ? ticket : null,
						RetryCount = 0
					};
				Interlocked.Increment(ref JobCount);
			}

			NotificationManager.NotifyStatus(this.QueueId, ticket.Id, SpoolStatus.Queued, ticket.TotalSpoolSize, 0, null);

			var res = new SpoolingResult
			{
				LastStatus = NotificationManager.GetLastStatus(ticket.Id, m_cts.Token),
				SpoolId = ticket.Id,
				Subscribe = NotificationManager.GetSubscibeFunc(ticket.Id, m_cts.Token),
				QueueId = this.QueueId,
				Ticket = ticket
			};

			var workerId = GetNextWorkerId();

			if (Sioux.IsInfo)
				Sioux.Info($"Added Job[{ticket.Id}](was Job[{ticket.OriginalJobId}]) to queue '{QueueId}'. It will be handled by worker #{workerId}.");

			// spin the worker
			this.SpinWorker(workerId);

			return res;
		}

		/// <summary>
		/// Starts at most one worker at a time. It returns without starting one when a worker is
		/// running, the queue is empty, or the status is neither OK nor Error, so Paused, Busy and
		/// NotInitialized queues wait for a later call. Every path that can unblock the queue
		/// (enqueue, resume, SetOk, TryResume, UpdateConfig, worker exit) calls this again.
		/// </summary>
		private void SpinWorker(int workerId)
		{
			SpoolerQueuedElement elmt = null;

			using (var readLock = m_workerLock.GetUpgradableReadLock())
			{
				if (m_workerStatus == 1 || m_queue.Count == 0 || (Status != SpoolerQueueStatus.OK && Status != SpoolerQueueStatus.Error))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Queue[{QueueId}, w={workerId}] exiting, workerStatus={m_workerStatus}, Q.cnt={m_queue.Count}, status={Status}");
					}
					// already running, ok or in error and need some Ack
					return;
				}


				using (var @lock = m_workerLock.GetWriteLock())
				{
					// Ids whose element was removed by Cancel are still in m_queue, so they are
					// dequeued and skipped here. If only cancelled ids remain, the queue is
					// drained and no worker starts.
					while (m_queue.Count > 0 && elmt == null)
					{
						var id = m_queue.Dequeue();
						if (m_elements.TryGetValue(id, out elmt))
						{
							m_currentId = id;
						}
					}

					if (elmt == null)
						return;

					// In Error status the next jobs are not sent. The error worker hands each one
					// to ManageError, which stores or drops it.
					if (Status == SpoolerQueueStatus.Error)
					{
						m_workerStatus = WORKER_RUNNING;
						Task.Run(() => ExecuteErrorWorkerInternal(elmt, workerId), m_cts.Token).Observed();
						return;
					}

					// m_workerStatus is set under the write lock before the task is queued, so a
					// concurrent SpinWorker sees the worker as running.
					m_workerStatus = WORKER_RUNNING;
					this.Status = SpoolerQueueStatus.Busy;
					this.ErrorMessage = null;
					Task.Run(() => ExecuteWorkerInternal(elmt, workerId), m_cts.Token).Observed();
				}
			}

		}

		public async Task CheckTicket(SpoolTicket ticket, SendSpoolProtocol method, CancellationToken ct)

		{
			Diagnostics.Contracts.Contract.NotNull(ticket, nameof(ticket));
			var usedMethod = ticket.SendingProtocol ?? method;
			// set guid if had none
			if (String.IsNullOrEmpty(ticket.Id))
			{
				var newId = Guid.NewGuid().ToString();
				if (Sioux.IsWarning)
					Sioux.Warning($"Queue[{this.QueueId}] no id for spoolTicket[{ticket}] setting id:{newId}");
				ticket.Id = newId;
			}

			if (usedMethod == SendSpoolProtocol.Lpr)
			{
				if (String.IsNullOrEmpty(ticket.SrcHostName))
					throw new InvalidOperationException("Cannot print using LPR, srcHostName is null...");
				if (string.IsNullOrEmpty(ticket.UserName))
					throw new InvalidOperationException("Cannot print using LPR, UserName is null...");
			}

			if (ticket.Source == DocumentSource.FileOnDisk)
			{
				if (String.IsNullOrEmpty(ticket.FilePath))
					throw new InvalidOperationException("Cannot print, filesource is FileOnDisk and FilePath is null...");
			}

			SpoolSender spoolSender = await GetBestSpoolSender(usedMethod, ticket.Id, ct);
			if (spoolSender == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] cannot send job {ticket.Id}, no sender available for {usedMethod}...");
				throw new InvalidOperationException($"Cannot print, could not init spool sender...");
			}
		}

		/// <summary>
		/// Runs while the queue is in Error. It takes jobs one after another until the status
		/// changes or the queue is empty. On exit it restarts a normal worker unless the status is
		/// still Error.
		/// </summary>
		private async Task ExecuteErrorWorkerInternal(SpoolerQueuedElement elmt, int workerId)
		{
			try
			{
				while (elmt != null)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Queue[{this.QueueId}, w={workerId}] dequeued id[{elmt.Id}] while queue in error");
					}

					elmt = await FillSpooledQueuedElement(elmt, workerId).ConfigureAwait(false);
					if (elmt == null)
						return;

					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{this.QueueId}, w={workerId}] {elmt.Ticket.Id} could not be sent for printing, queue is in error status");
					}

					await this.ManageError(elmt, new InvalidOperationException("Status is error"), workerId, false).ConfigureAwait(false);
					Interlocked.Decrement(ref JobCount);

					if (this.Status != SpoolerQueueStatus.Error)
						break;

					using (var @lock = m_workerLock.GetWriteLock())
					{
						elmt = null;
						m_currentId = null;
						while (m_queue.Count > 0)
						{
							if (m_elements.TryGetValue(m_queue.Dequeue(), out elmt))
							{
								m_currentId = elmt.Id;
								break;
							}
						}

						if (m_currentId == null)
							elmt = null;
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}, w={workerId}] error caught while managing errors, {ex.GetType()}: {ex.Message}");
				}
			}
			finally
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.QueueId}, w={workerId}] end of worker");
				}

				using (var @lock = m_workerLock.GetWriteLock())
				{
					m_workerStatus = WORKER_NOT_RUNNING;
					m_currentId = null;
				}

				if (this.Status != SpoolerQueueStatus.Error)
					this.SpinWorker(GetNextWorkerId());
			}
		}

		private async Task ExecuteWorkerInternal(SpoolerQueuedElement elmt, int workerId)
		{
			try
			{
				while (elmt != null)
				{
					elmt = await FillSpooledQueuedElement(elmt, workerId).ConfigureAwait(false);
					if (elmt == null)
						return;

					var sendTimeout = (elmt.Ticket.SendTimeoutMilliseconds != null ? TimeSpan.FromMilliseconds(elmt.Ticket.SendTimeoutMilliseconds.Value) : this.DefaultSendTimeout);
					var isRetry = false;
					// Up to MAX_RETRY_COUNT attempts. The pause after attempt rc is rc*rc seconds,
					// so after the first, second and third failure it is 0 s, 1 s and 4 s.
					// Thread.Sleep holds the pool thread for that time.
					for (var rc = 0; rc < MAX_RETRY_COUNT; rc++)
					{
						try
						{

							await SendSpool(elmt, workerId, sendTimeout, isRetry).ConfigureAwait(false);
							this.Status = SpoolerQueueStatus.OK;

							Interlocked.Decrement(ref JobCount);
							elmt = null;

							using (var @lock = m_workerLock.GetWriteLock())
							{
								while (m_queue.Count > 0)
								{
									if (m_elements.TryGetValue(m_queue.Dequeue(), out elmt))
									{
										m_currentId = elmt.Id;
										break;
									}
								}
								if (m_currentId == null)
									elmt = null;
							}

							break;
						}
						catch (Exception ex)
						{
							var rs = await ManageError(elmt, ex, workerId).ConfigureAwait(false);
							// ManageError returns true only for RetrySpool. Any other outcome, or
							// a queue that went into Error, ends the retries for this element.
							if (!rs || this.Status == SpoolerQueueStatus.Error)
							{
								break;
							}
						}

						isRetry = true;
						Thread.Sleep(TimeSpan.FromSeconds(rc * rc));
					}
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsError)
				{
					Sioux.Error($"Queue[{QueueId}, w={workerId}] error caught while printing, {ex.GetType()}: {ex.Message}");
				}
			}
			finally
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.QueueId}, w={workerId}] end of worker");
				}

				using (var @lock = m_workerLock.GetWriteLock())
				{
					m_workerStatus = WORKER_NOT_RUNNING;
					m_currentId = null;
				}

				if (this.Status != SpoolerQueueStatus.Error)
					this.SpinWorker(GetNextWorkerId());
			}
		}

		/// <summary>
		/// With updateStatus false the queue status is left as it is. The error worker relies on
		/// this to keep the queue in Error while it drains.
		/// </summary>
		private async Task<bool> ManageError(SpoolerQueuedElement elmt, Exception error, int workerId, bool updateStatus = true)
		{
			var strOptions = ExtractRetryStatus(error, elmt);
			var retryStatus = strOptions.Item1;
			var queueState = strOptions.Item2;

			if (updateStatus)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{QueueId}] setting status to {queueState}");
				}

				using (var @lock = m_workerLock.GetWriteLock())
				{
					this.Status = queueState;
					if (queueState == SpoolerQueueStatus.Error)
						this.ErrorMessage = error.Message;
				}
			}

			switch (retryStatus)
			{
				case RetryStatus.RetrySpool:
					this.EnqueueFirst(elmt.Id);
					elmt.RetryCount++;
					NotificationManager.NotifyStatus(QueueId, elmt.Id, SpoolStatus.Retrying, elmt.Ticket.TotalSpoolSize, 0, $"retry {elmt.RetryCount}/{MAX_RETRY_COUNT} failed");
					NotifyStatusChanged?.Invoke(Status);
					break;
				case RetryStatus.DropSpool:
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{QueueId}, w={workerId}] Droping spool[{elmt.Id}]");
					}

					NotificationManager.NotifyStatus(QueueId, elmt.Id, SpoolStatus.Error, elmt.Ticket.TotalSpoolSize, 0, error.Message);
					NotifyStatusChanged?.Invoke(Status);
					await JobStore.RemoveJobAsync(elmt.Id, QueueId, m_cts.Token).ConfigureAwait(false);
					return false;
				// A stored job is moved back into the store rather than deleted. Only if storing
				// fails is it removed as a dropped job would be.
				case RetryStatus.StoreJob:
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Queue[{QueueId}, w={workerId}] storing spool {elmt.Id} for the user to decide what to do with it...");
					}

					if (await StoreJob(elmt.Ticket, elmt.Item.Cancellation))
					{
						NotificationManager.NotifyStatus(QueueId, elmt.Id, SpoolStatus.ErrorStored, elmt.Ticket.TotalSpoolSize, 0, error.Message);
						NotifyStatusChanged?.Invoke(Status);
					}
					else
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Queue[" + QueueId + "] could not store job[" + elmt.Id + "], dropping job...");
						}

						NotificationManager.NotifyStatus(QueueId, elmt.Id, SpoolStatus.Error, elmt.Ticket.TotalSpoolSize, 0, error.Message);
						NotifyStatusChanged?.Invoke(Status);
						await JobStore.RemoveJobAsync(elmt.Id, QueueId, m_cts.Token).ConfigureAwait(false);
						return false;
					}

					return false;
			}

			return true;
		}

		/// <summary>
		/// Moves the job from this queue to its original queue, or keeps it here when there is
		/// none, marked Complete. Non-fatal exceptions give false; fatal ones propagate.
		/// </summary>
		private async Task<bool> StoreJob(SpoolTicket job, CancellationToken ct)
		{
			Diagnostics.Contracts.Contract.NotNull(job, nameof(job));

			try
			{
				var queueId = job.OriginalQueueId ?? this.QueueId;
				await JobStore.MutateJob(job.Id, this.QueueId, queueId, job, null, ChunkedJobStatus.Complete, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + QueueId + "] Error while storing job[" + job.Id + "], " + ex.Message);
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds a new queue with id at the head and swaps it in under the write lock. Code that
		/// dequeues also holds that lock, so it never sees a half-built queue.
		/// </summary>
		private void EnqueueFirst(string id)
		{
			using (var @lock = m_workerLock.GetWriteLock())
			{
				var q = new Queue<string>();
				q.Enqueue(id);
				foreach (var entry in m_queue)
				{
					q.Enqueue(entry);
				}

				m_queue = q;
			}
		}

		/// <summary>
		/// Tickets not kept in memory are reloaded from JobStore here. A missing job means it was
		/// cancelled or removed: the count is decremented, m_currentId is moved to the next live
		/// id, and null is returned so the caller stops.
		/// </summary>
		private async Task<SpoolerQueuedElement> FillSpooledQueuedElement(SpoolerQueuedElement elmt, int workerId)
		{
			if (elmt.Ticket == null)
			{
				var job = await this.JobStore.GetJob(elmt.Id, QueueId, m_cts.Token)
					.ConfigureAwait(false);
				if (job != null)
				{
					elmt.Ticket = SpoolTicket.FromJob(job);
				}
			}

			if (elmt.Ticket == null)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{this.QueueId}, w={workerId}] could not retrieve spool ticket for [{elmt.Id}], job probably canceled");
				}

				using (var @lock = m_workerLock.GetWriteLock())
				{
					m_currentId = null;
					while (m_queue.Count > 0)
					{
						if (m_elements.TryGetValue(m_queue.Dequeue(), out elmt))
						{
							m_currentId = elmt.Id;
							break;
						}
					}
					Interlocked.Decrement(ref JobCount);
				}

				return null;
			}

			// Recreates the progress item when absent, using the current token source, so later
			// code can rely on elmt.Item and its Cancellation.
			if (elmt.Item == null)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug($"Queue[{QueueId}, w={workerId}] could not retrieve spooledElement for [{elmt.Id}], component seems out of synch...");
				}

				elmt.Item = new SpoolerItem
				{
					Cancellation = m_cts.Token,
					SpoolId = elmt.Id,
					Status = SpoolStatus.Queued
				};
			}

			NotificationManager.NotifyStatus(this.QueueId, elmt.Id, SpoolStatus.PreparingToSend, elmt.Ticket.TotalSpoolSize, 0, null);

			if (Sioux.IsInfo)
				Sioux.Info($"Job[{elmt.Id}](was Job[{elmt.Ticket.OriginalJobId}]) is ready to send to '{QueueId}' by worker #{workerId}");
			elmt.Item.Status = SpoolStatus.PreparingToSend;
			return elmt;
		}

		private async Task SendSpool(SpoolerQueuedElement elmt, int workerId, TimeSpan sendTimeout, bool isRetry)
		{
			var method = elmt.Ticket.SendingProtocol ?? DefaultSendSpoolProtocol;
			var spoolSender = await GetBestSpoolSender(method, elmt.Id, elmt.Item.Cancellation);
			// check spool sender
			if (spoolSender == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] cannot send Job[{elmt.Id}]: {method} sender not supported.");
				throw new InvalidOperationException($"Cannot retrieve sender for {method}...");
			}

			await SendSpool(spoolSender, elmt, workerId, sendTimeout, isRetry);
		}

		/// <summary>
		/// A sender that is not Ready is initialised once with the current config. If it is still
		/// not ready, the send fails.
		/// </summary>
		private async Task SendSpool(SpoolSender sender, SpoolerQueuedElement elmt, int workerId, TimeSpan sendTimeout, bool isRetry)
		{
			if (sender.Status != SenderStatus.Ready)
			{
				await sender.Init(Config, elmt.Item.Cancellation);
				if (sender.Status != SenderStatus.Ready)
					throw new InvalidOperationException($"Queue[{this.QueueId}] sender {sender} is not ready... cannot send spool");
			}


			if (Sioux.IsInfo)
				Sioux.Info($"Worker #{workerId} {(isRetry ? "is trying again to send" : "is sending ")} Job[{elmt.Ticket.Id}](was Job[{elmt.Ticket.OriginalJobId}]) to '{QueueId}' via {sender}...");

			var sw = Stopwatch.StartNew();

			await sender.SendSpool(elmt.Ticket, sendTimeout, elmt.Item.Cancellation,
				(status, current, total, detail) =>
					{
						if (Sioux.IsProfile) Sioux.Profile($"Progress report for worker #{workerId} on Job[{elmt.Ticket.Id}]: {status}, {current:N0}/{total:N0}, {detail}");
						NotificationManager.NotifyStatus(QueueId, elmt.Id, status, total, current, detail);
						return Task.CompletedTask;
					}, isRetry);

			sw.Stop();

			if (Sioux.IsInfo)
				Sioux.Info($"Worker #{workerId} as successfully sent Job[{elmt.Ticket.Id}](was Job[{elmt.Ticket.OriginalJobId}]) to '{QueueId}' via {sender} after {sw.Elapsed.TotalSeconds:N3} sec");

			// The job is removed from JobStore only after a successful send (and dump, when a
			// dumper is set). A failure before this point leaves it stored.
			if (this.SpoolDumper != null)
				await this.SpoolDumper.DumpSpool(elmt.Ticket);

			await JobStore.RemoveJobAsync(elmt.Id, QueueId, m_cts.Token).ConfigureAwait(false);
			Interlocked.Decrement(ref this.JobCount);
			NotificationManager.NotifyEnd(QueueId, elmt.Id, SpoolStatus.Sent, null);
		}

		#region ExceptionTypes
		/// <summary>
		/// The queue state is always Busy. An InvalidOperationException drops the job unless its
		/// original queue is blocking; any other exception, or a blocking original queue, keeps the
		/// job for the user.
		/// </summary>
		private (RetryStatus, SpoolerQueueStatus) ExtractRetryStatus(Exception error, SpoolerQueuedElement elmt)
		{
			if (error is InvalidOperationException)
			{
				if (!elmt.Ticket.IsOriginalQueueBlocking)
				{
					return (RetryStatus.DropSpool, SpoolerQueueStatus.Busy);
				}

				return (RetryStatus.StoreJob, SpoolerQueueStatus.Busy);
			}
			return (RetryStatus.StoreJob, SpoolerQueueStatus.Busy);
		}

		private bool IsRetriable(Exception error)
		{
			return false;
		}
		#endregion

		/// <summary>
		/// Statuses not listed are ignored. A healthy status first lifts a pause, then clears an
		/// error.
		/// </summary>
		public void ForceStatus(HALDeviceStatus status)
		{
			switch (status)
			{
				case HALDeviceStatus.Ready:
				case HALDeviceStatus.WarmingUp:
				case HALDeviceStatus.PowerSave:
				case HALDeviceStatus.ServiceRequested:
					if (Status == SpoolerQueueStatus.Paused)
						Resume();
					SetOk();
					return;
				case HALDeviceStatus.Disposed:
				case HALDeviceStatus.Error:
				case HALDeviceStatus.Unreachable:
					SetError("Forced");
					return;
				case HALDeviceStatus.Offline:
					Pause();
					return;
			}
		}

		/// <summary>
		/// Unlike ForceStatus, a healthy device status goes through TryResume and its delay instead
		/// of resuming at once. Statuses not listed are ignored.
		/// </summary>
		public async Task SyncStatus(HALDeviceStatus status)
		{
			switch (status)
			{
				case HALDeviceStatus.Ready:
				case HALDeviceStatus.WarmingUp:
				case HALDeviceStatus.PowerSave:
				case HALDeviceStatus.ServiceRequested:
					await TryResume();
					return;
				case HALDeviceStatus.Disposed:
				case HALDeviceStatus.Error:
				case HALDeviceStatus.Unreachable:
					this.SetError("Synched");
					return;
				case HALDeviceStatus.Offline:
					Pause();
					return;
			}
		}

		/// <summary>
		/// A worker already sending is not stopped. Pause only prevents SpinWorker from starting
		/// the next one.
		/// </summary>
		public void Pause()
		{
			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}]: Pause() from {Status}");
			using (var @lock = m_workerLock.GetWriteLock())
			{
				Status = SpoolerQueueStatus.Paused;
				ErrorMessage = null;
			}

			NotifyStatusChanged?.Invoke(SpoolerQueueStatus.Paused);
		}

		public void Resume()
		{
			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}]: Resume() from {Status}");
			var changed = false;
			using (var @lock = m_workerLock.GetWriteLock())
			{
				if (Status == SpoolerQueueStatus.Paused)
				{
					Status = SpoolerQueueStatus.OK;
					changed = true;
				}
				ErrorMessage = null;
			}

			if (changed)
				NotifyStatusChanged?.Invoke(SpoolerQueueStatus.OK);
			var id = GetNextWorkerId();
			if (Sioux.IsDebug)
				Sioux.Debug($"Queue[{QueueId}] Resume spinning workerId={id}");
			SpinWorker(id);
		}

		public void SetError(string errorMessage)
		{
			if (Sioux.IsInfo)
			{
				Sioux.Info($"Queue[{QueueId}]: SetError() from {Status}: {errorMessage}");
			}
			using (var @lock = m_workerLock.GetWriteLock())
			{
				Status = SpoolerQueueStatus.Error;
				ErrorMessage = errorMessage;
			}

			NotifyStatusChanged?.Invoke(SpoolerQueueStatus.Error);
		}

		public void SetOk()
		{
			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}]: SetOk() from {Status}");
			var changed = false;
			using (var @lock = m_workerLock.GetWriteLock())
			{
				if (Status == SpoolerQueueStatus.Error)
				{
					Status = SpoolerQueueStatus.OK;
					changed = true;
				}
				ErrorMessage = null;
			}

			if (changed)
				NotifyStatusChanged?.Invoke(SpoolerQueueStatus.OK);
			var id = GetNextWorkerId();
			if (Sioux.IsDebug)
				Sioux.Debug($"Queue[{QueueId}] SetOk spinning workerId={id}");
			SpinWorker(id);
		}

		/// <summary>
		/// Backoff before leaving Error. The wait is first clamped to 2..300 s, then grown by 2 s
		/// while under 10 s and by 10 s after, e.g. 2, 4, 6, 8, 10, 20, 30 s. The clamp caps each
		/// wait at 300 s.
		/// </summary>
		public async Task TryResume()
		{
			SecondsToWait = Math.Min(Math.Max(SecondsToWait, 2), 5 * 60);

			using (var @lock = m_workerLock.GetReadLock())
			{
				// Already running or OK: nothing to resume and the wait stays unchanged.
				if (Status == SpoolerQueueStatus.OK || Status == SpoolerQueueStatus.Busy)
					return;
			}

			if (Sioux.IsInfo)
				Sioux.Info($"Queue[{QueueId}]: TryResume() will wait {SecondsToWait}secs before resuming");
			await Task.Delay(TimeSpan.FromSeconds(SecondsToWait));
			SecondsToWait = SecondsToWait < 10 ? SecondsToWait + 2 : SecondsToWait + 10;

			var changed = false;
			using (var @lock = m_workerLock.GetWriteLock())
			{
				// Only Error is cleared here. A Paused queue stays paused, and SpinWorker will not
				// start a worker for it.
				if (Status == SpoolerQueueStatus.Error)
				{
					Status = SpoolerQueueStatus.OK;
					changed = true;
				}
				ErrorMessage = null;
			}

			if (changed)
				NotifyStatusChanged?.Invoke(SpoolerQueueStatus.OK);
			var id = GetNextWorkerId();
			if (Sioux.IsDebug)
				Sioux.Debug($"Queue[{QueueId}] TryResume spinning workerId={id}");
			SpinWorker(id);
		}

		/// <summary>
		/// The id stays in m_queue. Removing its element makes the dequeue loops skip it. The count
		/// is decremented even when the id was not queued.
		/// </summary>
		public async Task<bool> Cancel(string id, bool deleteFromStore, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info("Queue[" + QueueId + "]: Cancel(" + (deleteFromStore ? "delete" : "keep") + ") Spool[" + id + "]");
			if (deleteFromStore)
				await JobStore.RemoveJobAsync(id, QueueId, ct);

			using (var @lock = m_workerLock.GetWriteLock())
			{
				m_elements.Remove(id);
				Interlocked.Decrement(ref JobCount);
			}

			this.NotificationManager.NotifyStatus(QueueId, id, SpoolStatus.Error, 0, 0, "Cancelled");

			return true;
		}

		/// <summary>
		/// Elements are removed under one lock, then store deletions and notifications run per
		/// command outside it.
		/// </summary>
		public async Task Cancel(List<(string, bool)> commands, CancellationToken ct)
		{
			if (Sioux.IsInfo) Sioux.Info($"Queue[{QueueId}]: Cancel() {commands.Count} spools: {string.Join(", ", commands.Select(x => $"Spool[{x.Item1}]"))}");
			using (var @lock = m_workerLock.GetWriteLock())
			{
				foreach (var cmd in commands)
				{
					m_elements.Remove(cmd.Item1);
					Interlocked.Decrement(ref JobCount);
				}
			}
			foreach (var cmd in commands)
			{
				if (cmd.Item2)
					await JobStore.RemoveJobAsync(cmd.Item1, QueueId, ct);

				this.NotificationManager.NotifyStatus(QueueId, cmd.Item1, SpoolStatus.Error, 0, 0, "Cancelled");
			}
		}

		/// <summary>
		/// The new token source is built first. The old one is cancelled so that items already
		/// queued, whose Cancellation came from it, see cancellation; later items use the new one.
		/// With no linked token the new source is standalone.
		/// </summary>
		public async Task CancelAll(CancellationToken? newLinkedCt, CancellationToken ct)
		{
			if (Sioux.IsInfo)
				Sioux.Info($"Queue[{QueueId}]: CancelAll() {Count:N0} jobs for this queue");
			var cts = newLinkedCt != null
				? CancellationTokenSource.CreateLinkedTokenSource(newLinkedCt.Value)
				: new CancellationTokenSource();
			await JobStore.CancelJobsForQueue(this.QueueId, ChunkedJobStatus.Queued, ct);
			using (var @lock = m_workerLock.GetWriteLock())
			{
				this.m_queue.Clear();
				this.m_elements.Clear();
				Volatile.Write(ref JobCount, 0);
			}

			m_cts.SafeCancelAndDispose();
			Interlocked.Exchange(ref m_cts, cts);

		}

		public QueueStatus DumpLightStatus()
		{
			SpoolerQueueStatus status;
			string message;
			SpoolingQueueConfig config;
			// Status, message and config are read under one lock so the three agree.
			using (var @lock = m_workerLock.GetReadLock())
			{
				status = Status;
				message = this.ErrorMessage;
				config = Config;
			}

			return new QueueStatus
			{
				Status = status,
				StatusMessage = message,
				QueueId = this.QueueId,
				PrinterHostName = config.PrinterAddress
			};
		}

		public async Task<QueueDetailedStatus> DumpFullStatus(CancellationToken ct)
		{
			SpoolerQueueStatus status;
			string message;
			SpoolingQueueConfig config;
			using (var @lock = m_workerLock.GetReadLock())
			{
				status = Status;
				message = this.ErrorMessage;
				config = Config;
			}

			var jobs = await DumpQueuedJobs(ct).ConfigureAwait(false);
			return new QueueDetailedStatus
			{
				Status = status,
				StatusMessage = message,
				QueueId = QueueId,
				PrinterHostName = config.PrinterAddress,
				QueueJobs = jobs
			};
		}

		/// <summary>
		/// The job being handled is listed first, then the waiting ones in order. Jobs no longer in
		/// JobStore are left out.
		/// </summary>
		public async Task<List<SpoolTicket>> DumpQueuedJobs(CancellationToken ct)
		{
			List<string> ids;
			using (var @lock = m_workerLock.GetReadLock())
			{
				ids = new List<string>(!string.IsNullOrEmpty(m_currentId) ? this.m_queue.Count + 1 : this.m_queue.Count);
				if (!string.IsNullOrEmpty(m_currentId))
					ids.Add(m_currentId);
				ids.AddRange(this.m_queue);
			}

			var tickets = new List<SpoolTicket>(ids.Count);

			foreach (var id in ids)
			{
				var job = await this.JobStore.GetJob(id, this.QueueId, ct);
				if (job != null)
				{
					tickets.Add(SpoolTicket.FromJob(job));
				}
			}

			return tickets;
		}
		/// <summary>
		/// Cancels all item tokens first, then disposes every cached sender.
		/// </summary>
		public void Dispose()
		{
			m_cts.SafeCancelAndDispose();

			var spoolSenders = this.SpoolSenders;
			if (spoolSenders != null)
			{
				foreach (var senders in spoolSenders)
				{
					senders.Value.Dispose();
				}
			}
		}

	}
}
