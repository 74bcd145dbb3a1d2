using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Scheduling;
using Task = System.Threading.Tasks.Task;
using static Renvolia.Oem;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.Watchdoc.Queues
{
	public abstract class JobQueue : PrinterQueue
	{
		/// <summary>
		/// Read by the Backup* properties when they do not defer to the group; this class never
		/// assigns it.
		/// </summary>
		protected Renvolia.Configuration.ConfigNode m_configBackup;

		private string m_cacheJobPool;
		private List<string> m_cacheRedirectionLocalSources;
		private List<string> m_cacheRedirectionFallbackIds;
		private IppPrinterAttributes m_cacheDefaultPrinterIppAttributes;

		#region Debug

		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "JobQueue");

		#endregion

		#region Construction

		protected JobQueue([NotNull] WatchdocContext context)
			: base(context)
		{ }

		#endregion

		#region Abstracts

		/// <summary>Queue des jobs partagé par cette instance</summary>
		public abstract JobPrinter Shared
		{
			get;
		}

		/// <summary>Queue des jobs blacgardés par cette instance (ou le même objet que Shared, si le driver gère lui même le partage)</summary>
		public abstract JobPrinter Shadow
		{
			get;
		}

		/// <summary>Accès à l'imprimante SPL (download I/O)</summary>
		public abstract CustomSplrPrinter CustomOutput
		{
			get;
		}

		public abstract bool UseWesAccounting
		{
			get;
		}

		/// <summary>
		/// Jobs come in through the shared printer and go out through the shadow one.
		/// </summary>
		public override IPrinter Input => this.Shared;

		public override IPrinter Output => this.Shadow;

		/// <summary>Liste des jobs en attente sur cette queue</summary>
		public abstract int ListJobs(Renvolia.Authentication.Token token, List<Watchdoc.Jobs.Job> list, bool admin, Func<Watchdoc.Jobs.Job, bool> filter = null, JobQueue targetQueue = null);

		/// <summary>Liste des jobs en attente sur cette queue</summary>
		public abstract Watchdoc.Jobs.Job[] Jobs(bool shared, bool shadow);

		/// <summary>Replace un job en file d'attente sur la queue</summary>
		public abstract Watchdoc.Jobs.Job Respawn([NotNull] IHALArchive archive, bool unblocked);

		/// <summary>Création d'un nouveau past-job</summary>
		public abstract Task<Watchdoc.Jobs.Job> CreateNewJob(string id, DateTime spooledDate, string remoteJobSource, string remoteJobId, string userId, string title, long? spoolSize, FinishingEdition.DesiredJobConfiguration jobConfig, CancellationToken ct);

		/// <summary>Enregistre un nouveau chunk de données pour le Job spécifié</summary>
		/// <param name="job">Job ciblé</param>
		/// <param name="offset">Nouveau total de bytes uploadés pour le job</param>
		/// <param name="data">Buffer à sauvegarder.</param>
		/// <param name="ct"></param>
		/// <returns>Nouveau total de données uploadé</returns>
		public abstract Task<long> UploadChunk(IJob job, long offset, Slice data, CancellationToken ct);

		/// <summary>Retourne le total de bytes uploadé pour un job</summary>
		/// <param name="job">Job à interroger</param>
		/// <param name="ct"></param>
		/// <returns>Status du job, Total de données uploadées.</returns>
		public abstract Task<(Renvolia.Spooling.CoreTypes.ChunkedJobStatus Status, long OctetsUploaded)> GetChunkedJobStatus(IJob job, CancellationToken ct);

		/// <summary>Marque un job comme complété</summary>
		/// <param name="job">Job à marquer</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public abstract Task<long> MarkComplete(IJob job, CancellationToken ct);

		/// <summary>Marquer un job comme terminé</summary>
		/// <param name="job">Job à marquer</param>
		/// <param name="ct"></param>
		/// <returns></returns>
		public abstract Task MarkFailed(IJob job, CancellationToken ct);

		/// <summary>Complète les attributs IPP propres à l'implémentation de la queue</summary>
		protected abstract void FillIppAttributesCore(IppPrinterAttributes attributes);

		/// <summary>Traitement spécifique à l'implémentation lors de la suppression d'un job</summary>
		protected abstract void OnJobDeletedCore(Watchdoc.Jobs.Job job);

		#endregion

		/// <summary>Vide les données cachées</summary>
		public override void ResetInternalCache(bool deep = false)
		{
			// All four caches are dropped together, so the next access re-reads configuration.
			m_cacheJobPool = null;
			m_cacheRedirectionFallbackIds = null;
			m_cacheRedirectionLocalSources = null;
			m_cacheDefaultPrinterIppAttributes = null;
			base.ResetInternalCache(deep);
		}

		/// <summary>Gère la synchronisation du métafichier de l'imprimante avec le driver</summary>
		protected bool IsAutoSyncMeta => this.Context.IsSyncPrinterMeta && m_config.GetBoolean("queue-config/win32/synch-auto-meta", true);

		/// <summary>Vérifie que le token peut voir le job</summary>
		public virtual bool CheckJobAccess(Renvolia.Authentication.Token token, Renvolia.Watchdoc.Jobs.Job job, string self, string others)
		{
			Contract.NotNull(token, nameof(token));
			Contract.NotNull(job, nameof(job));

			try
			{
				bool granted;

				// Maintenance tokens see every job, before the job token is even checked.
				if (token.Domain == "$MAINTENANCE")
				{ //HACK: pas très propre ...
					granted = true;
				}
				else
				{

					if (job.Token == null)
					{ // WTF!?
						// This is thrown inside the try, so it is logged before being rethrown to
						// the caller.
						throw new ArgumentException("job.Token");
					}
					else if (token.IsAnonymous)
					{ // user "anonymous"

						// Anonymous tokens are matched in this order: same station, then password,
						// then the queue-wide allow-anonymous-jobsview setting.
						if (token.Station != null)
						{
							granted = (job.Token.Station == token.Station);
						}
						else if (token.Password != null)
						{
							// An empty password only matches jobs whose own Password is null. A
							// non-empty one must equal the password in the job's token.
							if (token.Password.Length == 0)
								granted = (job.Password == null);
							else
								granted = (job.Token.Password == token.Password);
						}
						else
						{
							// si on a une session anonyme, on revere le job que si la queue est configurée pour afficher!
							granted = Context.ConfigQueues.GetBoolean("allow-anonymous-jobsview", false);
						}
					}
					else
					{ // user authentifié

						// A job token without Account is refused to any authenticated user.
						if (job.Token.Account == null)
						{ // le job est au mauvais format : domain\\\user !
							if (Sioux.IsVerbose) Sioux.Verbose($"Login failure for job {job} for user {job.Domain}\\{job.User}");
							granted = false;
						}
						else if (string.Equals(job.Token.Account, token.Account, StringComparison.OrdinalIgnoreCase))
						{ // simple security
							// The same account, compared case-insensitively, uses the
							// security/{self} rules; a null self selects the bare security node.
							granted = MatchSimpleSecurityRules(m_config.SelectSingleNode("security/" + (self ?? "")), job, token);
						}
						else
						{ // dual security
							// Any other account goes through the dual rules under
							// security/{others}.
							granted = MatchDualSecurityRules(m_config.SelectSingleNode("security/" + (others ?? "")), job, token);
						}
					}
				}
				if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Job access check {self}/{others} {(granted ? "SUCCEEDED" : "FAILED")} on {job} for {token}", !granted);
				return granted;
			}
			catch (Exception x)
			{
				// Every failure is logged and rethrown, so callers see the exception rather than a
				// denial.
				Sioux.Error($"CheckJobsAccess({token}; {job}; {self}; {others}) Error : {x.Message}", x);
				throw;
			}
		}

		/// <summary>Détermine si un job peut etre visible par un token</summary>
		/// <param name="token">Token d'accès</param>
		/// <param name="job">Job visé</param>
		/// <returns>True si l'accès est autorisé, sinon False</returns>
		public virtual bool IsJobVisible(Renvolia.Authentication.Token token, Watchdoc.Jobs.Job job)
		{
			// Access is denied without a token, before analysis, or when the job has no token. job
			// must not be null, since the audit line dereferences it.
			bool allowed = false;

			if (token != null && job.IsAnalyzed && job.Token != null)
			{

				// juste un peu de cache ...
				string permId = $"VIEW_{job.JobId}_{job.Key}";

				// The result is cached on the token per job id and key, so later calls with the
				// same token skip CheckJobAccess for this job. The queue id is not part of this
				// key.
				if (!token.TryGetPermission(permId, out allowed))
				{
					allowed = CheckJobAccess(token, job, "jobs_self", "jobs_others");
					token.SetPermission(permId, allowed);
				}
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Visibility {(allowed ? "GRANTED" : "DENIED")} for {job.Token?.Account} with user:{token?.Account} for Job[{job.JobId}] '{job.LoggedTitle}' on queue '{m_id}'", !allowed);
			return allowed;
		}

		/// <summary>Indique si un job peut être imprimé sur cette file</summary>
		public virtual bool IsJobPrintable(Renvolia.Authentication.Token token, Watchdoc.Jobs.Job job)
		{
			bool allowed = false;

			if (this.CanPrint && token != null && job.IsAnalyzed)
			{
				// A job from another queue is printable here only if its queue can redirect to
				// this one.
				if (job.Queue == this || job.Queue.CanTransfertTo(this))
				{
					// Service admins skip the per-job rules but still need CanPrint and a
					// reachable queue.
					if (token.Instance == "$admin")
					{ // admin du service
						allowed = true;
					}
					else if (job.Token != null)
					{
						// This key includes this queue's id because the answer depends on the
						// queue the job would print on.
						string permId = $"UNBLOCK_{Id}_{job.JobId}_{job.Key}";
						if (!token.TryGetPermission(permId, out allowed))
						{
							allowed = CheckJobAccess(token, job, "unblock_self", "unblock_others");
							token.SetPermission(permId, allowed);
						}
					}
				}
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Printing {(allowed ? "GRANTED" : "DENIED")} for {job.Token?.Account} with user:{token?.Account} for Job[{job.JobId}] '{job.LoggedTitle}' on queue '{m_id}'", !allowed);
			return allowed;
		}

		/// <summary>Indique si un job peut être supprimé</summary>
		public virtual bool IsJobDeletable(Renvolia.Authentication.Token token, Watchdoc.Jobs.Job job)
		{
			bool allowed = false;

			if (token != null && job.IsAnalyzed)
			{
				if (token.Instance == "$admin")
				{ // admin du service
					allowed = true;
				}
				else if (job.Token != null)
				{
					string permId = $"DELETE_{job.JobId}_{job.Key}";

					if (!token.TryGetPermission(permId, out allowed))
					{
						allowed = CheckJobAccess(token, job, "delete_self", "delete_others");
						token.SetPermission(permId, allowed);
					}
				}
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Deleting {(allowed ? "GRANTED" : "DENIED")} for {job.Token?.Account} with user:{token?.Account} for Job[{job.JobId}] '{job.LoggedTitle}' on queue '{m_id}'", !allowed);
			return allowed;
		}

		/// <summary>Indique si un job peut être archivé</summary>
		public virtual bool IsJobArchivable(Renvolia.Authentication.Token token, Watchdoc.Jobs.Job job)
		{
			bool allowed = false;

			if (this.Context.Archives?.IsActive == true && this.IsBackupEnabled && token != null && job.IsAnalyzed)
			{
				// Maintenance tokens bypass the rules, but only while archives are active and
				// backup is enabled on this queue.
				if (token.Domain == "$MAINTENANCE")
				{ //HACK: pas très propre ...
					allowed = true;
				}
				else if (token.Instance == "$admin")
				{ // admin du service
					// Unlike the other checks, service admins also need the $ROLE_ARCHIVES role to
					// archive.
					allowed = this.Context.Filters.RolesCheck(token, "$ROLE_ARCHIVES", true);
				}
				else if (job.Token != null)
				{
					string permId = $"ARCHIVE_{job.JobId}_{job.Key}";

					if (!token.TryGetPermission(permId, out allowed))
					{
						allowed = CheckJobAccess(token, job, "archive_self", "archive_others");
						token.SetPermission(permId, allowed);
					}
				}
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Archiving {(allowed ? "GRANTED" : "DENIED")} for {job.Token?.Account} with user:{token?.Account} for Job[{job.JobId}] '{job.LoggedTitle}' on queue '{m_id}'", !allowed);
			return allowed;
		}

		/// <summary>Check if a job can be redirected to another queue</summary>
		/// <param name="token"></param>
		/// <param name="job"></param>
		/// <returns></returns>
		public virtual bool IsJobTransferable(Renvolia.Authentication.Token token, Renvolia.Watchdoc.Jobs.Job job)
		{
			bool allowed = false;

			if (this.CanTransfert && token != null && job.IsAnalyzed)
			{
				if (token.Instance == "$admin")
				{ // admin du service
					allowed = true;
				}
				else if (job.Token != null)
				{
					string permId = $"TRANSFERT_{job.JobId}_{job.Key}";

					if (!token.TryGetPermission(permId, out allowed))
					{
						allowed = CheckJobAccess(token, job, "transfert_self", "transfert_others");
						token.SetPermission(permId, allowed);
					}
				}
			}

			if (Sioux.IsAudit && this.Context.IsDebugSecurity) Sioux.Audit($"Redirecting {(allowed ? "GRANTED" : "DENIED")} for {job.Token?.Account} with user:{token?.Account} for Job[{job.JobId}] '{job.LoggedTitle}' on queue '{m_id}'", !allowed);
			return allowed;
		}

		/// <summary>Pool de tickets associés à cette queue</summary>
		public string JobTicketPool
		{
			// An empty string is cached as well, so the setting is read once until the cache is
			// reset.
			get { return m_cacheJobPool ?? ComputeJobTicketPool(); }
		}

		/// <summary>Indique si cette queue est associée à un pool de tickets</summary>
		public bool HasJobTicketPool => this.JobTicketPool.Length != 0;

		/// <summary>
		/// NoInlining keeps the one-time configuration read out of callers of the cached getter.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string ComputeJobTicketPool()
			=> m_cacheJobPool = m_config.GetString("job-ticket-pool", string.Empty);

		internal HashSet<string> GetAggregatedRedirectionSourceIds(bool expand = false)
		{
			// Group sources are added before local ones; duplicates collapse through the ordinal
			// set.
			var sources = new HashSet<string>(StringComparer.Ordinal);
			if (this.UseGroupRedirectionSources)
			{
				var group = this.Group;
				if (group != null)
				{
					AppendRedirectionSourceIds(sources, group.GetRedirectionSourceIds(), expand);
				}
			}
			AppendRedirectionSourceIds(sources, this.GetLocalRedirectionSourceIds(), expand);
			return sources;
		}

		/// <summary>Liste des queues sources de redirections</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal List<string> GetLocalRedirectionSourceIds()
			=> m_cacheRedirectionLocalSources ?? (m_cacheRedirectionLocalSources = ComputeRedirectionLocalSourceIds());

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private List<string> ComputeRedirectionLocalSourceIds()
			=> m_config.SelectNodes("redirect/sources/source").Cast<System.Xml.XmlNode>().ToList(n => n.InnerText);

		/// <summary>Liste des queues à utiliser en cas d'échec de la premiere cible</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal List<string> GetRedirectionFallbackIds()
			=> m_cacheRedirectionFallbackIds ?? (m_cacheRedirectionFallbackIds = ComputeRedirectionFallbackIds());

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private List<string> ComputeRedirectionFallbackIds()
			=> m_config.SelectNodes("redirect/fallbacks/fallback").Cast<System.Xml.XmlNode>().ToList(x => x.InnerText);

		/// <summary>Liste des file sources possibles pour cette queue</summary>
		/// <param name="ignoreDisabled">If true, queues that are currently disabled should be ignored</param>
		/// <returns></returns>
		public List<JobQueue> GetAllRedirectionSources(bool ignoreDisabled = false)
		{
			string[] ids = this.Context.IndexRedirectionSources.Lookup(this.Id);
			List<JobQueue> list = new List<JobQueue>(ids.Length);
			foreach(var id in ids)
			{
				// Ids that no longer resolve to a JobQueue are skipped; disabled queues are kept
				// unless ignoreDisabled is set.
				var queue = this.Context.GetQueue(id, false) as JobQueue;
				if (queue != null && (queue.IsEnabled || !ignoreDisabled))
				{
					list.Add(queue);
				}
			}
			return list;
		}

		/// <summary>Liste des file cibles possibles pour cette queue</summary>
		/// <param name="ignoreDisabled">If true, queues that are currently disabled should be ignored</param>
		/// <returns></returns>
		public List<JobQueue> GetAllRedirectionTargets(bool ignoreDisabled = false)
		{
			string[] ids = this.Context.IndexRedirectionTargets.Lookup(this.Id);
			List<JobQueue> list = new List<JobQueue>(ids.Length);
			foreach (var id in ids)
			{
				var queue = this.Context.GetQueue(id, false) as JobQueue;
				if (queue != null && (queue.IsEnabled || !ignoreDisabled))
				{
					list.Add(queue);
				}
			}
			return list;
		}

		public (List<JobQueue> Queues, List<string> JobPoolIds) ComputeRedirectionInputs()
		{
			var sources = this.GetAggregatedRedirectionSourceIds(false);
			if (sources.Count == 0)
			{
				return (null, null);
			}

			var queues = new List<JobQueue>(sources.Count);
			var uniques = new HashSet<JobQueue>();
			var jobPoolIds = new List<string>();
			var jobPoolsUniques = new HashSet<string>(StringComparer.Ordinal);

			foreach (string entry in sources)
			{
				if (string.IsNullOrEmpty(entry))
				{
					continue;
				}

				switch (entry[0])
				{
					case '#':
					{ // "#pool"
						if (!jobPoolsUniques.Add(entry)) continue;

						var pool = this.Context.GetJobPool(entry.Substring(1), false);
						bool isUsable = true;
						if (pool != null)
						{ // only for the nodes that hosts the pool

							// - accepted modes:
							//   - OFF: nothing
							//   - SHARED/PRINT/STICKY: not possible
							//   - PEER2PEER: one to one communication is ok

							switch (pool.RemoteQueueMode)
							{
								case "OFF":
									break; // ignore

								// Only peer-to-peer pools are returned as pool sources; other
								// modes are logged and dropped.
								case "PEER2PEER":
									jobPoolIds.Add(entry);
									break;

								default:
									if (Sioux.IsProfile) Sioux.Profile($"Ignoring JobPool {entry} as a source for queue {this.Id} because its RemoteQueueMode '{pool.RemoteQueueMode}' is not supported.");
									break;
							}
						}
						else
						{ // for all other nodes in the cluster
							if (Sioux.IsProfile) Sioux.Profile($"Ignoring JobPool {entry} as a source for queue {this.Id} because it does not exists locally.");
						}

						if (!isUsable)
						{ // the pool exists, but is not ready to use (disabled, under migration/restore, etc...)
							continue;
						}

						// check all the local queues that are using this pool
						foreach (var queue in this.Context.GetQueuesByTicketPool(entry.Substring(1)))
						{
							// ignore this queue!
							if (queue == this) continue;
							if (uniques.Add(queue))
							{
								queues.Add(queue);
							}
						}

						break;
					}

					case '@':
					{ // "@group"
						var group = this.Context.GetGroup(entry.Substring(1), false);
						if (group == null) continue;
						foreach (var child in group.GetMembers().OfType<JobQueue>())
						{
							// ignore this queue (!)
							if (child == this)
							{ // We are backfeeding ourself !
								continue;
							}
							// A queue reachable through several entries is listed once, in
							// first-seen order. Sources "@G" and "Q1", with Q1 a member of G,
							// yield Q1 once.
							if (uniques.Add(child))
							{
								queues.Add(child);
							}
						}
						break;
					}

					default:
					{ // "queue-id"
						var queue = this.Context.GetQueue(entry, false) as JobQueue;
						if (queue != null && queue != this && uniques.Add(queue))
						{
							queues.Add(queue);
						}

						break;
					}
				}
			}

			return (queues.Count > 0 ? queues : null, jobPoolIds.Count > 0 ? jobPoolIds : null);
		}


		/// <summary>Retourne la première queue de repli disponible pour les redirections</summary>
		public JobQueue TransfertPrimaryTarget
		{
			get
			{
				// Fallbacks are tried in configured order, and only physical queues count. The
				// first Ready, Busy, ChangingSettings or Unknown queue wins at once, and Error,
				// Initialising and Disabled queues are skipped. A queue in any other status is
				// only kept as a spare.
				var ids = GetRedirectionFallbackIds();

				JobQueue candidate = null;
				JobQueue maybe = null;
				for (int i = 0; i < ids.Count; ++i)
				{
					var queue = this.Context.GetQueue(ids[i], false) as PhysicalQueue;
					if (queue != null)
					{
						switch (queue.Status)
						{
							case HALDeviceStatus.Error:
							case HALDeviceStatus.Initialising:
							case HALDeviceStatus.Disabled:
								// No!
								continue;

							case HALDeviceStatus.ChangingSettings:
							case HALDeviceStatus.Ready:
							case HALDeviceStatus.Busy:
							case HALDeviceStatus.Unknown:
								// Yes!
								return queue;
						}
						// maybe holds the first spare and candidate the second, so maybe ??
						// candidate is the first spare. With A in Error, B in another status and C
						// Ready, C is returned; without C, B is. The result is null when nothing
						// qualifies.
						if (null == maybe)
						{
							maybe = queue;
						}
						else if (candidate == null)
						{
							candidate = queue;
						}
					}
				}
				return maybe ?? candidate;
			}
		}

		/// <summary>Indique si cette queue peut rediriger ses jobs vers d'autres queues</summary>
		public bool CanTransfert => this.Context.IndexRedirectionTargets.Contains(this.Id);

		/// <summary>Indique si les jobs de cette queue peuvent être redirigés vers la queue cible</summary>
		public virtual bool CanTransfertTo(IPrinterQueue target)
		{
			Contract.NotNull(target, nameof(target));
			// Only JobQueue targets can receive redirected jobs.
			if (!(target is JobQueue)) return false;
			return this.Context.IndexRedirectionSources.Contains(this.Id, target.Id);
		}

		/// <summary>Indique si un job peut être marqué comme forcé sur cette queue</summary>
		public bool IsTransfertForced
		{
			get
			{
				if (!this.CanTransfert) return false;
				if (m_config.GetBoolean("redirect/force-redirect", false)) return true;
				// The failure redirect only applies while this queue is in error.
				if (m_config.GetBoolean("redirect/failure-redirect", false) && this.IsError) return true; // shared job only
				return false;
			}
		}

		/// <summary>Retourne la liste des queues qui peuvent récupérer les jobs en attente sur cette queue</summary>
		/// <param name="target">Imprimante cible</param>
		/// <param name="includeNotCompatible">Inclure les queues qui ne sont pas compatibles avec cette imprimante ? Dans l'interface, elles seront grisées.</param>
		public static IReadOnlyDictionary<string, QueueRedirectionCompatibility> GetQueueRedirectionCompatibilityList(PrinterQueue target, bool includeNotCompatible)
		{
			// L'idée est
			//  - si une queue est disabled (ou supprimée), elle n'est pas visible (par défaut)
			//  - si le modèle est le même, elle est visible
			//  - si le driver est le même elle reste visible
			//  - si elle n'est pas compatible, on la grise si includeNotCompatible est activé uniquement.

			string driver = target.Driver;
			string model = target.Model;
			string ownId = target.Id;

			// Dictionary de #IdQueue=>Etat.
			var result = new Dictionary<string, QueueRedirectionCompatibility>();

			foreach (JobQueue queue in target.Context.EnumPrinterQueues<JobQueue>(true))
			{
				// Disabled queues are left out completely, even with includeNotCompatible.
				if (queue.IsEnabled)
				{
					string id = queue.Id;

					if (id == ownId)
					{ // la queue elle-même !
						result[id] = QueueRedirectionCompatibility.CompatibleSameModel;
						continue;
					}

					// CanTransfertTo is false for a target that is not a JobQueue, so such a
					// target only gets Match for itself.
					if (queue.CanTransfertTo(target))
					{
						// The same model or the same driver is enough for Match; a redirectable
						// queue with neither is Conflict.
						if (queue.Model == model || queue.Driver == driver)
						{ // driver/même model => compatible !
							result[id] = QueueRedirectionCompatibility.CompatibleSameModel;
						}
						else
						{ // pas le même modèle ou driver => risque de problèmes
							result[id] = QueueRedirectionCompatibility.CompatibleWarningFinishing;
						}
					}
					else
					{ // pas compatible
						if (includeNotCompatible)
						{ // mais affichée en grisée
							result[id] = QueueRedirectionCompatibility.NotCompatible;
						}

						continue;
					}
				}
			}

			return result.AsReadOnly();
		}

		/// <summary>Indique si les paramètres d'archivage du groupe sont utilisés</summary>
		public bool BackupUseGroup
		{
			get { return m_configBackup.GetBoolean("use-group", false); }
		}

		/// <summary>Indique si l'archivage est activé sur cette queue</summary>
		public bool IsBackupEnabled
		{
			get
			{
				// With use-group set but no group, every Backup flag reads false and every timeout
				// reads zero.
				if (!this.BackupUseGroup)
				{
					return m_configBackup.GetBoolean("backup-enabled", false);
				}
				else
				{
					return this.Group?.IsBackupEnabled ?? false;
				}
			}
		}

		/// <summary>Indique si les jobs sont automatiquement temporaires sur cette queue</summary>
		public bool IsBackupTempoEnabled
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return m_configBackup.GetBoolean("temporary-enabled", false);
				}
				else
				{
					return this.Group?.IsBackupTempoEnabled ?? false;
				}
			}
		}

		/// <summary>Indique si les jobs sont automatiquement sticky sur cette queue</summary>
		public bool IsBackupStickyEnabled
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return m_configBackup.GetBoolean("sticky-enabled", false);
				}
				else
				{
					return this.Group?.IsBackupStickyEnabled ?? false;
				}
			}
		}

		/// <summary>Indique si le mode FastReprint doit être actif</summary>
		public bool IsBackupFastReprintEnabled
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return m_configBackup.GetBoolean("fastreprint-enabled", false);
				}
				else
				{
					return this.Group?.IsBackupFastReprintEnabled ?? false;
				}
			}
		}

		/// <summary>Indique si le mode BackupAudit doit être actif</summary>
		public bool IsBackupAuditEnabled
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return m_configBackup.GetBoolean("audit-enabled", false);
				}
				else
				{
					return this.Group?.IsBackupAuditEnabled ?? false;
				}
			}
		}

		/// <summary>Durée de rétention des jobs archivés</summary>
		public TimeSpan BackupTimeout
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return ConfigNode.GetDuration("backup/backup-expiration", TimeSpan.Zero);
				}
				else
				{
					return this.Group?.BackupTimeout ?? TimeSpan.Zero;
				}
			}
		}

		/// <summary>Durée de rétention des jobs archivés sticky</summary>
		public TimeSpan BackupStickyTimeout
		{
			get
			{
				if (!this.BackupUseGroup)
				{
					return ConfigNode.GetDuration("backup/backup-expiration-sticky", TimeSpan.Zero);
				}
				else
				{
					return this.Group?.BackupStickyTimeout ?? TimeSpan.Zero;
				}
			}
		}

		private JobExpirationAction LocalJobExpirationAction
		{
			get
			{
				// An empty or missing timeout-action defers both the action and the delay to the
				// group. An unparsable one falls back to Delete.
				string action = m_config.GetString("timeout-action", null);
				if (!string.IsNullOrEmpty(action))
				{
					return Watchdoc.Jobs.Job.ToExpirationAction(action, JobExpirationAction.Delete);
				}
				else
				{
					return JobExpirationAction.None;
				}
			}
		}

		/// <summary>Durée de vie d'un job avant expiration</summary>
		public TimeSpan DefaultJobExpirationDelay
		{
			get
			{
				var action = this.LocalJobExpirationAction;
				// Delay and action always come from the same level. With no local action and no
				// group, this gives 4 hours with action None.
				return action != JobExpirationAction.None
					? m_config.GetDuration("timeout-delay", TimeSpan.FromHours(4))
					: this.Group?.DefaultJobExpirationDelay ?? TimeSpan.FromHours(4);
			}
		}

		/// <summary>Action à effectuer automatiquement lorsqu'un job expire</summary>
		public JobExpirationAction DefaultJobExpirationAction
		{
			get
			{
				var action = this.LocalJobExpirationAction;
				return action != JobExpirationAction.None
					? action
					: this.Group?.DefaultJobExpirationAction ?? JobExpirationAction.None;
			}
		}

		/// <summary>Fills an IPP attributes block filled with the document settings and the attribuets in the filter</summary>
		public void FillIppAttributes(IppPrinterAttributes attributes, IppAttributeFilter filter)
		{
			// The static part is built once and reused until ResetInternalCache.
			var defaults = m_cacheDefaultPrinterIppAttributes ?? (m_cacheDefaultPrinterIppAttributes = ComputeDefaultPrinterIppAttributes());

			defaults.ApplyTo(attributes);

			if (filter.ShouldInclude("queued-job-count"))
			{
				attributes.QueuedJobCount = this.JobsBlocked;
			}

			attributes.PrinterUpTime = IppInteger.ToTime(this.Context.ServiceUptime);
			attributes.PrinterCurrentTime = this.Context.Clock.GetCurrentInstant().ToDateTimeOffset();

			var changed = this.ItemLastModified;
			// MinValue and MaxValue mean no known change date, so the cached build time is kept.
			if (changed != DateTime.MinValue && changed != DateTime.MaxValue)
			{
				attributes.PrinterConfigChangeDateTime = changed;
				attributes.PrinterConfigChangeTime = IppInteger.ToTime(this.Context.ElapsedSinceStartup(changed));
			}
		}

		private IppPrinterAttributes ComputeDefaultPrinterIppAttributes()
		{
			// this part is immutable unless the printer requests a reset of the caches (config changed or w/e)

			var da = new IppPrinterAttributes();
			da.PrinterName = this.Name;
			da.PrinterUuid = new Uri("uuid:" + this.ItemGUID);
			da.PrinterDeviceId = this.Id;
			da.PrinterLocation = this.Location;

			// we have some settings that are shared by all IPP printers
			var type = IppPrinterType.BlackAndWhite | IppPrinterType.Small;

			// Bits are accumulated: a colour, duplex, A4-only, non-MFP, non-universal queue gets
			// BlackAndWhite | Small | Color | Duplex.
			type |= this.IsUniversalQueue ? IppPrinterType.Remote : 0;
			if (this.IsColorCapable)
			{
				da.ColorSupported = true;
				type |= IppPrinterType.Color;
			}

			if (this.IsDuplexCapable)
			{
				da.SidesSupported = new [] { "one-sided", "two-sided-long-edge", "two-sided-short-edge" };
				type |= IppPrinterType.Duplex;
			}
			else
			{
				da.SidesSupported = new[] { "one-sided" };
			}

			if (this.IsLargeCapable)
			{
				type |= IppPrinterType.Medium;
				da.MediaReady = new[] { IppMediaFormats.IsoA4.Value, IppMediaFormats.IsoA3.Value, IppMediaFormats.NaLetter.Value };
			}
			else
			{
				da.MediaReady = new[] { IppMediaFormats.IsoA4.Value, IppMediaFormats.NaLetter.Value };
			}

			if (this.IsMfp)
			{
				type |= IppPrinterType.Mfp;
			}

			da.PrinterType = type;

			da.CopiesDefault = 1;
			da.CopiesSupported = IppRangeOfInteger.Return(1, 9999);

			var em = this.Context.Notifications;
			da.PrinterIcons = new [] {
				new Uri(em.ComputeUrlWebPath(em.UrlWebClient, "image.asp", "queue=" + Uri.EscapeDataString(this.Id) + "&size=48")),
				new Uri(em.ComputeUrlWebPath(em.UrlWebClient, "image.asp", "queue=" + Uri.EscapeDataString(this.Id) + "&size=128")),
				new Uri(em.ComputeUrlWebPath(em.UrlWebClient, "image.asp", "queue=" + Uri.EscapeDataString(this.Id) + "&size=256"))
			};

			// change time
			da.PrinterConfigChangeDateTime = this.Context.Clock.GetCurrentInstant().ToDateTimeOffset();

			// Called last so the implementation can overwrite any default set above.
			FillIppAttributesCore(da);

			return da;
		}

		#region Internal Events

		/// <summary>Ajoute un nouveau job à la queue</summary>
		/// <param name="job">Job à ajouter</param>
		/// <remarks>
		/// Cette méthode gère le time-out du job
		/// </remarks>
		public void OnJobAdded(Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsProfile) Sioux.Profile($"Adding new job to '{this.Name}': {job}");
			if (!job.IsUnblocked)
			{ // seuls les jobs qui restent en attente peuvent expirer
				// The alarm is armed only for a positive delay; with a zero delay, jobs never
				// expire.
				var action = DefaultJobExpirationDelay;
				if (action.TotalSeconds > 0)
				{
					var date = job.Date;
					// A future date is clamped to now. A job dated 10:00, added at 09:00 with a 4
					// hour delay, expires at 13:00, not 14:00.
					if (date > DateTime.Now)
					{
						date = DateTime.Now;
					}
					date = date.Add(action);

					// attacher le job à un time-out
					int seq = 1;
					// Without a scheduler no alarm is set, and Expiration stays unset.
					if (Context.Scheduler != null) // Can be null in testing, but it works !
					{
						// seq 1 marks the first expiry round; each Renew passes seq + 1.
						job.Alarm = Context.Scheduler.AddAlarm(date, OnJobExpired, job, this, null, seq);
						job.Expiration = job.Alarm.Date;
						// OnJobExpired reads DefaultJobExpirationAction again when the alarm
						// fires, so a configuration change in between wins over the action stored
						// here.
						job.ExpirationAction = DefaultJobExpirationAction;
					}
				}
			}
			if (Sioux.IsInfo) Sioux.Info($"Added {job}");
		}

		/// <summary>Déclenche lorsqu'u job expire</summary>
		/// <param name="sender">Ne peut être null</param>
		/// <param name="e">Ne peut être null</param>
		public void OnJobExpired(object sender, AlarmEventArgs e)
		{
			var alarm = e.Alarm;
			if (alarm == null) return;
			// Done alarms are skipped, which covers a job deleted by hand just as its timeout
			// fires.
			if (alarm.Done) return; // on ignore les alarmes déjà executées (cas d'un race entre une suppression forcée du job par l'admin et le timeout

			if (this != alarm.Queue) throw new ArgumentException("PrinterQueue is not the same!? (alarm.Queue)", "e");

			var job = alarm.Job;
			if (job == null) throw new ArgumentException("The alarm has a null job", "e");

			// Param must be the boxed int seq given to AddAlarm, or the cast throws.
			int seq = (int)alarm.Param;
			var action = DefaultJobExpirationAction;

			if (Sioux.IsInfo) Sioux.Info($"Timeout (#{seq}) reached for Job[{job.JobId}] spooled at {job.Date.ToDateTimeString()} on queue '{m_id}': {action}");

			switch (action)
			{
				case JobExpirationAction.Delete:
				{ // on supprime simplement le job
					job.Delete(JobDeletionReason.AgedJob);
					break;
				}

				case JobExpirationAction.Archive:
				{ // on archive puis on efface le job
					bool doSticky = IsBackupStickyEnabled;
					DateTime backupexpiry = DateTime.MaxValue;
					// A zero timeout keeps MaxValue, so the archive never expires; 30 days gives
					// now plus 30 days.
					TimeSpan timeout = doSticky ? this.BackupStickyTimeout : this.BackupTimeout;
					if (timeout > TimeSpan.Zero)
					{
						backupexpiry = DateTime.Now.Add(timeout);
					}
					job.Archive(null, job.Token, job.Token, doSticky, false, backupexpiry);
					break;
				}

				case JobExpirationAction.Unblock:
				{ // on débloque d'office le job, en oubliant son unblock cost
					// The unblock cost is dropped, so an expired job is released without payment.
					job.UnblockCost = 0.0;
					// The task is not awaited; the callback returns before the unblock completes.
					var task = job.Unblock(true, false, null, CancellationToken.None);
					break;
				}

				case JobExpirationAction.Renew:
				{ // on repousse l'alarm d'un autre intervalle
					// A delay that has since become zero stops renewal, leaving the previous
					// Expiration on the job.
					var interval = DefaultJobExpirationDelay;
					if (interval.TotalSeconds > 0)
					{
						job.Alarm = Context.Scheduler.AddAlarm(interval, OnJobExpired, job, this, null, seq + 1);
						job.Expiration = job.Alarm.Date;
					}
					break;
				}

				default:
				{
					Sioux.Warning($"Invalid expiration action '{action}' for Job[{job.JobId}] on queue '{m_id}'. No action will take place!");
					break;
				}
			}
		}

		public void OnJobAnalyzing([NotNull] Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsInfo) Sioux.Info($"Analyzing {job}");
		}

		/// <summary>Evenement déclenché lorsqu'un nouveau job est déclenché</summary>
		/// <param name="job">Job spooler</param>
		/// <param name="doAsync">Si true, déclencher l'evenement de façon asynchrone</param>
		public void OnJobSpooled([NotNull] Watchdoc.Jobs.Job job, bool doAsync)
		{
			Contract.NotNull(job, nameof(job));
			// Runs inline when async is not asked for, when there is no scheduler, or when the
			// scheduler runs synchronously.
			if (!doAsync || this.Context.Scheduler == null || this.Context.Scheduler.SynchronousMode)
			{ // direct execution (probably in a separate thread)
				OnJobSpooledAsync(job);
			}
			else
			{ // scheduled for execution on the thread pool
				Threading.ThreadMaster.UnsafeQueueUserWorkItem(
					OnJobSpooledAsync,
					job,
					"JobQueue[" + m_id + "]_Job[" + job.JobId + "]_OnJobSpoolAsync"
				);
			}
		}

		/// <summary>Evalue un paramètre de filtre, qui peut être soit une constante soit une variable (ex: @datasource(nom))</summary>
		private string ComputeEventParameter([NotNull] Watchdoc.Jobs.Job job, string value)
		{
			string function;
			string arg;
			// "@datasource(Costs)" splits into "@datasource" and "Costs"; a missing closing
			// parenthesis is tolerated. Function names are compared case-insensitively.
			int p = value.IndexOf('(');
			if (p < 0)
			{
				function = value;
				arg = string.Empty;
			}
			else
			{
				function = value.Substring(0, p);
				arg = value.Substring(p + 1);
				// on retire la parenthèse fermante
				if (arg.EndsWith(")", StringComparison.Ordinal)) arg = arg.Substring(0, arg.Length - 1);
			}

			switch (function.ToLowerInvariant())
			{
				case "@alias":
				{
					var dir = this.Context.Directories[arg];
					if (dir == null)
					{
						if (Sioux.IsWarning) Sioux.Warning("User Directory '" + arg + "' in event function '" + value + "' on Queue " + job.QueueId + "  does not exist on this server");
						return null;
					}

					string id;
					UserDirectory aliasDirectory;
					string casing;
					if (!dir.IsUserAlias(job.User, null, LoginOptions.None, out aliasDirectory, out id, out casing))
					{
						if (Sioux.IsDebug) Sioux.Warning("No match found for user '" + job.User + "' in Directory '" + dir.Id + "', in event function '" + value + "' on queue " + job.QueueId);
						return null;
					}
					return id;
				}

				case "@datasource":
				{
					var ds = this.Context.DataSources.GetDataSource(arg);
					if (ds == null)
					{
						if (Sioux.IsWarning) Sioux.Warning("Data Source '" + arg + "' in event function '" + value + "' on queue " + job.QueueId + " does not exist");
						return null;
					}

					var dslistable = ds.CanFilterCodesPerUser ? ds as IListableDataSource : null;
					if (dslistable == null)
					{
						if (Sioux.IsWarning) Sioux.Warning("Data Source '" + arg + "' in event function '" + value + "' on queue " + job.QueueId + " cannot filter by users");
						return null;
					}
					int cnt;
					// Only the first code the data source lists for the job's token is used.
					var list = dslistable.ListCodes(new DataSourceSearchOptions { MaxItems = 1 }, job.Token, 0, 1, out cnt);
					var code = list != null ? list.FirstOrDefault() : null;
					if (code == null)
					{
						if (Sioux.IsDebug) Sioux.Warning("No match found for user '" + job.User + "' in Data Source '" + ds.Id + "', in event function '" + value + "' on queue " + job.QueueId);
						return null;
					}

					return code.Value;
				}

				default:
				{
					if (Sioux.IsWarning) Sioux.Warning("Unsupported function '" + function + "' in event on queue " + job.QueueId);
					return null;
				}
			}
		}

		/// <summary>Evaluate all the Job events that match the given job</summary>
		/// <param name="job">Job</param>
		/// <param name="jobtype">Current transaction destination (if set to blocked)</param>
		/// <param name="shouldDeleteJob">If set to true, job will be deleted</param>
		/// <param name="shouldArchiveJob">If set to true, job will be archived</param>
		/// <param name="destQueue">Virtual destination queue</param>
		/// <param name="mustExitNow">If set to true, do not perform any more operation</param>
		/// <param name="continueNext">If set to true, continue to process events (further, in group, global)</param>
		public void EvaluateJobEvents(Watchdoc.Jobs.Job job, ref QueueType jobtype, ref bool shouldDeleteJob, ref bool shouldArchiveJob, ref JobQueue destQueue, ref bool mustExitNow, ref bool continueNext)
		{
			// Conditions run in five lists, in this order: server onspooled-before, group
			// onspooled-before, queue onspooled, group onspooled, server onspooled. A match that
			// leaves continueNext false stops its own list and every later one.
			var nodes = Server.Settings.ConfigNode.SelectNodes("events/onspooled-before/cond");
			// This first list runs whatever continueNext holds on entry; each later list runs only
			// while continueNext is true.
			if (nodes.Count > 0)
			{
				foreach (System.Xml.XmlNode node in nodes)
				{
					// A condition that does not match, or that names an unknown filter, leaves
					// continueNext true, and evaluation moves to the next condition.
					if (EvaluateJobEvent(node, job, ref jobtype, ref shouldDeleteJob, ref shouldArchiveJob, ref destQueue, out mustExitNow, out continueNext))
					{
						if (mustExitNow) return;
						if (continueNext) continue;
						break;
					}
					// on essaye le suivant
					continueNext = true;
				}
			}

			if (continueNext && this.Group != null)
			{ // we want to evaluate the group events. They should come last

				nodes = Renvolia.Configuration.Config.SelectNodes(this.Group.XPath + "/events/onspooled-before/cond");
				if (nodes.Count > 0)
				{
					foreach (System.Xml.XmlNode node in nodes)
					{
						if (EvaluateJobEvent(node, job, ref jobtype, ref shouldDeleteJob, ref shouldArchiveJob, ref destQueue, out mustExitNow, out continueNext))
						{
							if (mustExitNow) return;
							if (continueNext) continue;
							break;
						}
						// on essaye le suivant
						continueNext = true;
					}
				}
			}

			if (continueNext)
			{
				nodes = m_config.SelectNodes("events/onspooled/cond");
				foreach (System.Xml.XmlNode node in nodes)
				{
					if (EvaluateJobEvent(node, job, ref jobtype, ref shouldDeleteJob, ref shouldArchiveJob, ref destQueue, out mustExitNow, out continueNext))
					{
						if (mustExitNow) return;
						if (continueNext) continue;
						break;
					}
					// on essaye le suivant
					continueNext = true;
				}
			}

			if (continueNext && this.Group != null)
			{ // we want to evaluate the group events. They should come last

				nodes = Renvolia.Configuration.Config.SelectNodes(this.Group.XPath + "/events/onspooled/cond");
				foreach (System.Xml.XmlNode node in nodes)
				{
					if (EvaluateJobEvent(node, job, ref jobtype, ref shouldDeleteJob, ref shouldArchiveJob, ref destQueue, out mustExitNow, out continueNext))
					{
						if (mustExitNow) return;
						if (continueNext) continue;
						break;
					}
					// on essaye le suivant
					continueNext = true;
				}
			}

			if (continueNext)
			{
				nodes = Server.Settings.ConfigNode.SelectNodes("events/onspooled/cond");

				if (nodes.Count > 0)
				{
					foreach (System.Xml.XmlNode node in nodes)
					{
						if (EvaluateJobEvent(node, job, ref jobtype, ref shouldDeleteJob, ref shouldArchiveJob, ref destQueue, out mustExitNow, out continueNext))
						{
							if (mustExitNow) return;
							if (continueNext) continue;
							// Returning here has the same effect as break, since this is the last
							// list.
							return;
						}
						// on essaye le suivant
						continueNext = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns true when the condition's filter matched, whatever the action. continueNext
		/// comes back false unless the action only has side effects. An unknown action name still
		/// counts as a match and stops the chain.
		/// </summary>
		private bool EvaluateJobEvent(System.Xml.XmlNode nodeEvent, Watchdoc.Jobs.Job job, ref QueueType jobtype, ref bool shouldDeleteJob, ref bool shouldArchiveJob, ref JobQueue destQueue, out bool mustExitNow, out bool continueNext)
		{
			string filterid = Renvolia.Tools.KTL.GetAttribute(nodeEvent, "filter", string.Empty);
			string action = Renvolia.Tools.KTL.GetAttribute(nodeEvent, "action", string.Empty);
			string param = Renvolia.Tools.KTL.GetAttribute(nodeEvent, "param", string.Empty);

			// Outputs are reset first, so a non-matching condition always reports continueNext
			// true and mustExitNow false.
			mustExitNow = false;
			continueNext = true;

			// si le filtre n'existe pas => next!
			if (!this.Context.Filters.Exists(filterid) && !FilterManager.IsSystemFilter(filterid))
				return false;

			// si le filtre marche, on rentre dans la condition!
			if (this.Context.Filters.Match(filterid, job.Token, job))
			{
				continueNext = false; // une condition qui marche c'est fini, on ne continue pas!

				// setpriorité/setcode/setjobtype/obfuscatetitle/sendevent n'ont que des effets de bords et ne mettent pas à jour le filtre.
				// ça permet de chainer avec d'autres derrière et de contourner la limitation de ne pouvoir mettre qu'une seule action.
				bool doLastFilter = true;

				// A parameter starting with '@' is evaluated per job. When that evaluation fails,
				// param becomes null and the action runs with a null parameter.
				if (!string.IsNullOrEmpty(param) && param[0] == '@')
				{
					param = ComputeEventParameter(job, param);
				}

				// This is recorded on every match, whereas LastFilterId is only set by actions
				// that leave doLastFilter true.
				job.LastEvaluatedFilterId = filterid;

				// suivant l'action:
				switch(action.ToUpperInvariant())
				{
					case "BLOCK":
					{ // On laisse le job en queue bloquée!
						jobtype = QueueType.BlackHole; // Indiquer qu'on a un job avec juste un filtre
						break;
					}

					case "PASSTHROUGH":
					{ // Print the job directly on the destination if possible
						jobtype = QueueType.PassThrough;
						break;
					}

					case "UNBLOCK":
					{ // On débloque d'office
						jobtype = QueueType.Auto;
						break;
					}

					case "REDIRECTBLOCK":
					{ // on redirige le job sur une queue blocked
						// An unknown, non-JobQueue or disabled target keeps the job blocked on
						// this queue rather than dropping it.
						var target = this.Context.GetQueue(param, false) as JobQueue;
						if (target == null)
						{
							Sioux.Warning($"Destination queue '{param}' for filter '{filterid}' is not a JobQueue device!");
							jobtype = QueueType.BlackHole;
						}
						else if (!target.IsEnabled)
						{
							Sioux.Warning($"Destination queue '{param}' for filter '{filterid}' is not enabled!");
							jobtype = QueueType.BlackHole;
						}
						else
						{
							jobtype = QueueType.BlackHole;
							destQueue = target;
						}
						break;
					}

					case "REDIRECTUNBLOCK":
					{ // on redirige le job sur une queue non-bloquée!
						// Invalid targets and virtual queues both fall back to blocking here; a
						// virtual queue cannot take an unblocked job.
						var target = this.Context.GetQueue(param, false) as JobQueue;
						if (target == null)
						{
							jobtype = QueueType.BlackHole;
						}
						else if (!target.IsEnabled)
						{
							jobtype = QueueType.BlackHole;
						}
						else if (target.IsVirtualQueue)
						{
							Sioux.Warning($"Filter want to unblock Job[{job.JobId}] onto Virtual Queue '{target.Id}' which is not supported! It will be blocked instead. Please update the configuration!");
							jobtype = QueueType.BlackHole;
						}
						else
						{
							jobtype = QueueType.Auto;
							destQueue = target;
						}
						break;
					}

					case "DELETE":
					{ // on supprime le job!
						shouldDeleteJob = true;
						break;
					}

					case "ARCHIVE":
					{ // on archive + on delete!
						// ARCHIVE also sets the delete flag, so the job is deleted after
						// archiving. If archiving is off on the queue, the job is still deleted.
						jobtype = QueueType.Backup;
						shouldArchiveJob = true;
						shouldDeleteJob = true;
						break;
					}

					case "ARCHIVECONTINUE":
					{ // on archive!
						shouldArchiveJob = true;
						continueNext = true; // on continue la suite après l'archivage!
						break;
					}

					case "DONTARCHIVE":
					{ // ignore l'archivage si le job est en fin d'events
						shouldArchiveJob = false;
						// Only a Backup type is undone; a block or unblock chosen by an earlier
						// action is kept.
						if (jobtype == QueueType.Backup)
							jobtype = this.m_type;
						continueNext = true;
						break;
					}

					#region Manipulation

					case "FORCEMONO":
					{ // on force une transfo en N&B si le job le permet
						continueNext = true; // because this action can be preceeded by other actions

						// With no destination queue (a virtual source queue that was not
						// redirected), editorCaps is null. The capability check is then skipped
						// and the transformation is applied.
						var editorCaps = destQueue ?.FinishingEditor.Capabilities;
						// Forced transformations need job.Document because they also update it for
						// the preview. The suggested variants do not check it.
						if (job.Document == null)
						{
							Sioux.Warning($"Job[{job.JobId}] cannot force transformation, job.document is null...");
							this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force mono", $"could not force mono, job.document is null");
						}
						else if (editorCaps != null && !editorCaps.CanForceMono(job.Document, job.SpoolFormat))
						{
							Sioux.Warning($"Job[{job.JobId}] should force mono but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force mono", $"could not force mono, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							job.SpoolTransformationTicket.ColorMode = FinishingEdition.TargetColorMode.ForceMono;
							job.ColorTransformation = FinishingEdition.FinishingModificationType.Forced;
							job.Document.BlackForced = true;
						}
						break;
					}

					case "SUGGESTMONO":
					{ // on transforme le job en N&B si possible
						continueNext = true; // because this action can be preceeded by other actions

						var editorCaps = destQueue ?.FinishingEditor.Capabilities;
						if (editorCaps != null && !editorCaps.CanForceMono(job.Document, job.SpoolFormat))
						{
							Sioux.Warning($"Job[{job.JobId}] should suggest mono but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest mono", $"could not suggest mono, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							// The ticket is only changed for colour jobs, but the job is marked as
							// suggested either way.
							if (job.IsColor)
							{
								job.SpoolTransformationTicket.ColorMode = FinishingEdition.TargetColorMode.SuggestMono;
							}
							job.ColorTransformation = FinishingEdition.FinishingModificationType.Suggested;

						}
						break;
					}

					case "FORCEDUPLEX":
					{ // on force une transfo recto/verso si possible
						continueNext = true; // because this action can be preceeded by other actions
						var editorCaps = destQueue ?.FinishingEditor.Capabilities;
						if (job.Document == null)
						{
							Sioux.Warning($"Job[{job.JobId}] cannot force transformation, job.document is null...");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force duplex", $"could not force duplex, job.document is null");
                        }
                        else if (
							editorCaps != null &&
							!editorCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, job.PageFormat.IsLandscape ? FinishingEdition.PlexingMode.DuplexShortEdge : FinishingEdition.PlexingMode.DuplexLongEdge)
						   )
						{
							Sioux.Warning($"Job[{job.JobId}] should force duplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force duplex", $"could not force duplex, spool format is {job.SpoolFormat}");
						}
						else if (job.LogicalPages > 1)
						{
							// Reached only for jobs with more than one logical page; a single-page
							// job is left unchanged with no warning.
							job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.ForceDuplex;
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Forced;
							// pour le preview
							job.Document.PostTransfoDuplex = true;
						}
						break;
					}

					case "SUGGESTDUPLEX":
					{ // on change le mode recto/verso si possible
						continueNext = true; // because this action can be preceeded by other actions
						var editorCaps = destQueue ?.FinishingEditor.Capabilities;
						// The plexing mode passed to the check follows the page orientation.
						// Landscape pages are checked for landscape duplex, all others for
						// portrait.
						if (editorCaps != null &&
							!editorCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, job.PageFormat.IsLandscape ? FinishingEdition.PlexingMode.DuplexShortEdge : FinishingEdition.PlexingMode.DuplexLongEdge))
						{
							Sioux.Warning($"Job[{job.JobId}] should suggest duplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest duplex", $"could not suggest duplex, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							if (!job.IsDuplex && job.LogicalPages > 1)
							{
								job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.SuggestDuplex;
							}
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Suggested;
						}
						break;
					}

					case "FORCESIMPLEX":
					{ // on force une transfo recto si possible
						continueNext = true; // because this action can be preceeded by other actions

						var editorCaps = destQueue?.FinishingEditor.Capabilities;

						if (job.Document == null)
						{
							Sioux.Warning($"Job[{job.JobId}] cannot force transformation, job.document is null...");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force simplex", $"could not force simplex, job.document is null");
                        }
                        else if (editorCaps != null && !editorCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, FinishingEdition.PlexingMode.Simplex))
						{
							Sioux.Warning($"Job[{job.JobId}] should force simplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force simplex", $"could not force simplex, spool format is {job.SpoolFormat}");
                        }
                        else if (job.LogicalPages > 1)
						{
							job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.ForceSimplex;
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Forced;
							// pour le preview
							job.Document.PostTransfoDuplex = false;
						}
						break;
					}

					case "SUGGESTSIMPLEX":
					{ // on change le mode recto/verso si possible
						continueNext = true; // because this action can be preceeded by other actions

						var edCaps = destQueue?.FinishingEditor.Capabilities;

						if (edCaps != null && !edCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, FinishingEdition.PlexingMode.Simplex))
						{
							Sioux.Warning($"Job[{job.JobId}] should suggest simplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest simplex", $"could not suggest simplex, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							if (job.IsDuplex && job.LogicalPages > 1)
							{
								job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.SuggestSimplex;
							}

							continueNext = true;
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Suggested;
						}
						break;
					}

					case "SUGGESTCHANGECOPIES":
					{
						continueNext = true; // because this action can be preceeded by other actions
						var edCaps = destQueue ?.FinishingEditor.Capabilities;
						// Any integer that parses is accepted as the copies count; no range is
						// checked here.
						if (!int.TryParse(param, out var copies))
						{
							if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot parse copies count '{param}' of filter[{filterid}]");
						}
						else if (edCaps != null && !edCaps.CanChangeCopies(job.Document, job.SpoolFormat, copies))
						{
							Sioux.Warning($"Job[{job.JobId}] should suggest change copies but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest change copies", $"could not suggest change copies, spool format is {job.SpoolFormat}");
                        } else
						{
							job.SpoolTransformationTicket.CopiesMode = new FinishingEdition.CopiesMode
							{
								Mode = FinishingEdition.NbCopiesMode.SuggestNbCopies,
								NbCopies = copies
							};
						}
						break;
					}

					case "FORCENBCOPIES":
					{
						continueNext = true; // because this action can be preceeded by other actions
						var edCaps = destQueue ?.FinishingEditor.Capabilities;
						if (!int.TryParse(param, out var copies))
						{
							if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.Id}] cannot parse copies count '{param}' of filter[{filterid}]");
						}
						else if (edCaps != null && !edCaps.CanChangeCopies(job.Document, job.SpoolFormat, copies))
						{
							Sioux.Warning($"Job[{job.JobId}] should force change copies but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not force change copies", $"could not force change copies, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							job.SpoolTransformationTicket.CopiesMode = new FinishingEdition.CopiesMode
							{
								Mode = FinishingEdition.NbCopiesMode.ForceNbCopies,
								NbCopies = copies
							};
						}
						break;
					}

                    #endregion

					case "SETPRIORITY":
					{ // on change la priorité du job
						// Anything ToInt32 turns below zero, including its -1 fallback, is
						// rejected. A value above Int16.MaxValue (32767) passes this check, and
						// Convert.ToInt16 then throws OverflowException.
						int priority = param.ToInt32(-1);
						if (priority >= 0)
							job.Priority = Convert.ToInt16(param);
						else
							Sioux.Warning("Invalid Job Priority value '" + param + "' in queue '" + m_id + "' events");
						// Side-effect actions do not become the job's last filter and let the
						// chain continue, so they can be stacked before a deciding action.
						doLastFilter = false;
						continueNext = true;
						break;
					}

					case "SETCODE":
					{ // on change le code du job
						job.Code = param;
						doLastFilter = false;
						continueNext = true;
						break;
					}

					case "SETJOBTYPE":
					{ // on change le type du job
						job.Type = param;
						doLastFilter = false;
						continueNext = true;
						break;
					}

					case "OBFUSCATETITLE":
					{ // on cache le titre du job
						job.OriginalTitle = job.Title;
						job.Title = job.ComputeObfuscatedTitle();
						doLastFilter = false;
						continueNext = true;
						break;
					}

					case "SENDEVENT":
					{ // on envoi un event MQ
						if (!string.IsNullOrEmpty(param))
						{
							this.Context.Notifications.SendJobCustomEvent(param, job);
						}
						else
						{
							Sioux.Warning("No event id was specified for event filter " + filterid + " on queue '" + m_id + "'!");
						}

						doLastFilter = false;
						continueNext = true;
						break;
					}

					case "CONVERTTOMONO":
					{ // on transforme le job en mono since it's cheaper
						continueNext = true; // because this action can be preceeded by other actions

						var edCaps = destQueue ?.FinishingEditor.Capabilities;

						if (edCaps != null && !edCaps.CanForceMono(job.Document, job.SpoolFormat))
						{
							Sioux.Warning($"Job[{job.JobId}] should convert to mono but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest mono", $"could not suggest mono, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							if (job.IsColor)
							{
								// Unlike SUGGESTMONO, this asks for ForceMono on colour jobs while
								// still flagging the change as suggested.
								job.SpoolTransformationTicket.ColorMode = FinishingEdition.TargetColorMode.ForceMono;
							}
							job.ColorTransformation = FinishingEdition.FinishingModificationType.Suggested;

						}
						break;
					}

					case "CONVERTTOSIMPLEX":
					{ // on convertit le job en simplex
						continueNext = true; // because this action can be preceeded by other actions
						var edCaps = destQueue ?.FinishingEditor.Capabilities;
						if (edCaps != null && !edCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, FinishingEdition.PlexingMode.Simplex))
						{
							Sioux.Warning($"Job[{job.JobId}] should convert to simplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest simplex", $"could not suggest simplex, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							if (job.IsDuplex && job.LogicalPages > 1)
							{
								job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.ConvertToSimplex;
							}
							continueNext = true;
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Suggested;
						}
						break;
					}

					case "CONVERTTODUPLEX":
					{ // on convertit le job en recto/verso
						continueNext = true; // because this action can be preceeded by other actions
						var edCaps = destQueue ?.FinishingEditor.Capabilities;
						if (edCaps != null && !edCaps.CanChangeDuplexMode(job.Document, job.SpoolFormat, job.PageFormat.IsLandscape ? FinishingEdition.PlexingMode.DuplexShortEdge : FinishingEdition.PlexingMode.DuplexLongEdge))
						{
							Sioux.Warning($"Job[{job.JobId}] should convert to duplex but spool transformation cannot apply (spool format is {job.SpoolFormat})");
                            this.Context.Statistics.FailureSafeAddDocument(job, FailureCode.JobError, FailureType.Transformation, "Cound not suggest duplex", $"could not suggest duplex, spool format is {job.SpoolFormat}");
                        }
                        else
						{
							if (!job.IsDuplex && job.LogicalPages > 1)
							{
								job.SpoolTransformationTicket.DuplexMode = FinishingEdition.DuplexMode.ConvertToDuplex;
							}
							job.DuplexTransformation = FinishingEdition.FinishingModificationType.Suggested;
						}
						break;
					}
				}

				// LastFilterId is set for every matching action except the side-effect ones.
				if (doLastFilter)
				{
					job.LastFilterId = filterid;
				}
				return true;
			}
			return false;
		}

		/// <summary>Execute les taches ayant suivi l'enregistrement d'un job (archivage, sécurité, etc...)</summary>
		/// <param name="state">Doit être un Watchdoc.Jobs.Job</param>
		protected virtual void OnJobSpooledAsync(object state)
		{
			// Runs once per spooled job, possibly on a pool thread. The steps run in this order:
			// statistics roles, queue type, events, access rights, preview, passthrough,
			// archiving, deletion. The job then either auto-unblocks with payment or gets the
			// blocked-job notifications.
			var job = state as Watchdoc.Jobs.Job;
			if (job == null) throw new ArgumentException("Null or invalid Job object!", "state");

			// A disabled queue or an already unblocked job gets no events, rights checks or
			// archiving.
			if (DisabledReason != Renvolia.Watchdoc.HAL.QueueDisabledReason.None)
				return;

			if (job.IsUnblocked)
				return;

			if (Sioux.IsInfo) Sioux.Info($"Spooled {job}");

			// A virtual queue has no target of its own, so targetqueue stays null unless an event
			// redirects the job.
			JobQueue targetqueue = !this.IsVirtualQueue ? this : null;

			if (!job.IsResidual)
			{ // we don't collect analyze stats for resisual jobs! (they were already in the stats)
				Context.PerfCounters.OnJobSpooled(job.LogicalPages);
			}

			// Residual jobs were already counted and given roles, so both steps are skipped for
			// them.
			if (!job.IsResidual && Context.Statistics.IsReady)
			{ // pas de roles pour un job residual !
				if (job.StatId > 0)
				{ // on ajoute les roles du job

					DateTime date;
					date = DateTime.Now;
					try
					{
						Context.Statistics.DocumentAddRoles(job.StatId, job.Token);
					}
					catch (Exception x)
					{
						if (Sioux.IsDebug) Sioux.Warning($"Failed to insert roles for {job}: [{x.GetType().Name}] {x.Message}");
					}
					DateTime end = DateTime.Now;

					var d = end.Subtract(date);
					// This is only a warning: a call taking 3 seconds is logged as a freeze, but
					// the job carries on.
					if (d.TotalSeconds > 2)
					{
						Sioux.Warning("DocumentAddRoles() SQL/LDAP freeze (" + DateTime.Now.Subtract(date).FormatDuration() + ") on queue '" + m_id + "' ! Check SQL or LDAP server!");
					}
				}
			}

			var queueType = m_type;
			// Dynamic resolves to original-queue-type, then to the group's type. Group must be
			// non-null for a Dynamic queue without that setting.
			if (queueType == QueueType.Dynamic)
			{ // les archives créées avant v7.0 sont "dynamic" (idiot, mais il faut le gérer!, vu que ce sont les jobs du client sharedspool qui ne doivent pas attendre)
				queueType = m_config.GetEnum<QueueType>("original-queue-type", QueueType.Default);
				if (queueType == QueueType.Default)
				{
					queueType = this.Group.Type;
				}
			}

			bool mustExitNow = false;
			bool continueNext = true;
			bool shouldDeleteJob = false;
			bool shouldArchiveJob = false;
			EvaluateJobEvents(job, ref queueType, ref shouldDeleteJob, ref shouldArchiveJob, ref targetqueue, ref mustExitNow, ref continueNext);
			if (mustExitNow)
				return;

			// Rights are only checked when no condition ended the chain. A matching BLOCK,
			// UNBLOCK, DELETE or ARCHIVE skips them.
			if (continueNext)
			{
				var profiles = this.GetSecurityProfileChain(ProfileManager.TemplateQueueUsage);
				var persona = profiles.ComputeUserRights(this.Context, job.Token, this, null);

				// Checks run in this order: access, print, colour, large format. The first denial
				// deletes the job and records the profile that denied it. Colour and large format
				// only count when this queue has that capability.
				if (!persona.HasRight(Rights.Access, false))
				{ // l'utilisateur n'a pas le droit de voir cette queue de façon générale
					if (Sioux.IsInfo) Sioux.Info($"Device access DENIED ({persona}) for {job}");
					shouldDeleteJob = true;
					job.LastAclProfile = persona.GetRight(Rights.Access).ProfileId;
					continueNext = false;
				}
				else if (!persona.HasRight(Rights.Print, true))
				{ // l'utilisateur n'a pas le droit d'imprimer!
					if (Sioux.IsInfo) Sioux.Info($"Printing DENIED ({persona}) for {job}");
					shouldDeleteJob = true;
					// permet d'afficher le nom du profil qui bloque l'accès au job dans la page html
					job.LastAclProfile = persona.GetRight(Rights.Print).ProfileId;
					continueNext = false;
				}
                else if (job.IsColor && IsColorCapable && !persona.HasRight(Rights.Color, true))
                {// l'utilisateur n'a pas le droit d'imprimer en couleur!
                    if (Sioux.IsInfo) Sioux.Info($"Color printing DENIED ({persona}) for {job}");
                    shouldDeleteJob = true;
                    job.LastAclProfile = persona.GetRight(Rights.Color).ProfileId;
                    continueNext = false;
                }
                else if (job.IsLargeFormat && IsLargeCapable && !persona.HasRight(Rights.LargeFormat, true))
                {// l'utilisateur n'a pas le droit d'imprimer en grand format!
                    if (Sioux.IsInfo) Sioux.Info($"Large format printing DENIED ({persona}) for {job}");
                    shouldDeleteJob = true;
                    job.LastAclProfile = persona.GetRight(Rights.LargeFormat).ProfileId;
                    continueNext = false;
                }
            }

			// Schedule a preview if the job is blocked
			if (!shouldDeleteJob && queueType == QueueType.BlackHole && job.IsPreviewable)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Scheduling preview for Job[{job.JobId}] on queue '{m_id}'");
				job.ScheduleForPreview();
			}

			// Passthrough returns before archiving and before the delete flag is read.
			if (queueType == QueueType.PassThrough)
			{
				// Unblock it!
				job.UnblockCost = 0.0;
				Context.Scheduler.DoAsync(job, Operation.DoAccountingUnblockJob, null);
				return;
			}

			if (IsBackupEnabled)
			{
				// Residual jobs are archived again only for a Backup type or an explicit archive
				// request.
				if (!job.IsResidual || queueType == QueueType.Backup || shouldArchiveJob)
				{ // resisudal jobs are already archived, unless explicitly requested
					// Temporary archiving needs both tempo and fast reprint. Sticky needs both
					// sticky and audit, or an explicit ARCHIVE or ARCHIVECONTINUE.
					bool doTempo = IsBackupTempoEnabled && IsBackupFastReprintEnabled;
					bool doSticky = (IsBackupStickyEnabled && IsBackupAuditEnabled) || shouldArchiveJob;

					if (doTempo || doSticky)
					{
						DateTime expirationDate = DateTime.MaxValue;
						// Temporary wins when both apply. A zero delay keeps MaxValue, meaning no
						// expiry; a 7-day delay makes the archive expire 7 days from now.
						TimeSpan expirationDelay = doTempo ? this.BackupTimeout : this.BackupStickyTimeout;
						if (expirationDelay > TimeSpan.Zero)
						{
							expirationDate = DateTime.Now.Add(expirationDelay);
						}

						if (Sioux.IsDebug) Sioux.Debug($"Autoarchiving Job[{job.JobId}]" + (expirationDelay > TimeSpan.Zero ? $" until {expirationDate}" : string.Empty));
						try
						{
							// Sticky archives get no owner token. An archiving failure is logged,
							// and the job continues through the rest of this method.
							job.Archive(null, job.Token, doSticky ? null : job.Token, doSticky, doSticky, expirationDate);
						}
						catch (Exception x) when (!x.IsFatalError())
						{
							if (x.IsLikelyBug())
							{
								Sioux.Warning($"Failed to auto-archive Job[{job.JobId}]", x);
							}
							else
							{
								Sioux.Warning($"Failed to auto-archive Job[{job.JobId}]: [{x.GetType().Name}] {x.Message}");
							}
						}
					}
				}

				// attention si on archive on supprime le job!
				if (queueType == QueueType.Backup && shouldDeleteJob)
				{
					// Archive-then-delete uses SelfDeleted, which records SelfDeleted status and
					// sends no deletion event.
					job.Delete(JobDeletionReason.SelfDeleted, job.Token);
					return;
				}
			}
			else if (shouldArchiveJob)
			{
				Sioux.Warning($"Could not archive Job[{job.JobId}] because archiving is disabled on queue {m_id}");
				// Without archiving, a Backup type falls back to keeping the job blocked.
				if (queueType == QueueType.Backup) queueType = QueueType.BlackHole;
			}

			if (shouldDeleteJob)
			{
				// Security deletions send the generic deleted event from OnJobDeleted.
				job.Delete(JobDeletionReason.WatchdocSecurity, null);
				return;
			}

			else if (queueType == QueueType.Auto)
			{ // auto-unblock
				// do accounting payment
				double cost = job.Cost(job.Token, targetqueue);
				// A zero or negative cost skips all payment handling and unblocks directly.
				if (cost > 0)
				{
					// Anonymous tokens have no account to charge, so a paid auto-unblock is
					// refused.
					if (job.Token.IsAnonymous)
					{
						Sioux.Warning("Not allowed to auto-unblock anonymous jobs on queue " + m_id);
						job.LastFailureType = FailureType.Security;
						job.ParseError.AddMessage(false, JobParseErrorCode.JobDelete, "Failed to find the owner of Job[" + job.JobId + "] on queue '" + m_id + "': " + job.User + " from " + job.StationDNS, null, -1, "ACCOUNTING");
						OnJobError(job, FailureCode.JobError);
						// Every accounting failure in this branch deletes the job only when
						// accounting-error-delete is set. Otherwise the job is left on the queue
						// after the error is reported.
						if (m_config.GetBoolean("accounting-error-delete", false))
						{
							job.Delete(JobDeletionReason.WatchdocSecurity);
						}
						return;
					}

					try
					{
						List<PmvCode> pmvs;
						if (!targetqueue.SelectPmvCode(job.Token, job, out pmvs))
						{
							Sioux.Error(string.Format("No pmv found for job {0} of user {1} on queue '{2}' ! Job will be discarded.", job, job.Token, m_id));
							job.LastFailureType = FailureType.System;
							job.ParseError.AddMessage(false, JobParseErrorCode.PrintJobDrop, "No PMV or quota available to pay for Job[" + job.JobId + "] '" + job.LoggedTitle + "'", null, -1, "ACCOUNTING");
							job.State = JobState.Error; // tiens c'est une issue possible ppour le status 'Error'. Permet de distinguer les jobs en erreur car le driver plante de ceux qui n'ont pas de compte ...
							OnJobError(job, FailureCode.JobError);
							if (m_config.GetBoolean("accounting-error-delete", false))
							{
								job.Delete(JobDeletionReason.WatchdocSecurity);
							}
							return;
						}

						IPmvAccount pmv = null;
						// Exactly two codes means a split payment across both accounts. When the
						// bank is disabled, pmv stays null and the job fails below as if the PMV
						// database were unavailable.
						if (pmvs != null && pmvs.Count == 2)
						{
							if (Context.Bank.IsEnabled)
							{
								// double payment!
								lock (Context.PmvUserLocks[job.Token.Account.ToUpperInvariant()])
								{ // on les two PMV comme un!
									pmv = Context.Quotas.CreateDoublePmv(job.Token, pmvs[0], pmvs[1]);
								}
							}
						}
						else
						{
							// When no code can cover the cost now, payment is left to the
							// scheduled unblock operation. That operation receives the cost
							// through UnblockCost and no transaction.
							var pmvcode = GetFirstUsablePmvCode(job.Token, pmvs, cost);
							if (pmvcode == null)
							{ // Pas assez d'argent tout de suite pour débloquer le job, on délègue au scheduler
								job.UnblockCost = cost;
								if (targetqueue != null && targetqueue != this)
								{
									job.TargetQueue = targetqueue;
								}
								Context.Scheduler.DoAsync(job, Operation.DoAccountingUnblockJob, null);
								return;
							}
							if (Context.Bank.IsEnabled)
							{
								// single payment!
								lock (Context.PmvUserLocks[job.Token.Account.ToUpperInvariant()])
								{ // on recherche ou crée la PMV Utilisateur et réservation
									// cherche la pmv de l'utilisateur
									pmv = Context.Quotas.GetUserAccount(job.Token, pmvcode.Id);
									if (pmv == null)
									{ // demande la création d'un compte pour le premier domaine ayant des PMVs
										// ici PmvCode est forcément un PmvCode de "root"
										// => cela permet de forcer le nom du PMV à "Default" dans le cas d'un PMV utilisateur
										//    afin de backward compatibliity avec les tools/BdDOS qui se baseraient sur le nom
										//    des PMVs.
										pmv = Context.Quotas.CreateUserAccount(job.Token, pmvcode);
									}
								}
							}
						}

						if (pmv == null)
						{ // Impossible d'obtenir un compte pour payer le job
							job.LastFailureType = FailureType.System;
							job.ParseError.AddMessage(true, JobParseErrorCode.PrintJobDrop, "PMV database is unavailable", null, -1, "ACCOUNTING");
							OnJobError(job, FailureCode.SystemError);
							job.State = JobState.Error;
							if (m_config.GetBoolean("accounting-error-delete", false))
							{
								job.Delete(JobDeletionReason.WatchdocSecurity);
							}
							return;
						}

						if (pmv.IsLocked)
						{ // erreur du compte
							Sioux.Warning("Unable to pay for Job[" + job.JobId + "] on queue '" + m_id + "' with the PMV " + pmv.Name + " because it is currently locked. Job will be discarded!");
							job.LastFailureType = FailureType.System;
							job.ParseError.AddMessage(false, JobParseErrorCode.PrintJobDrop, "PMV '" + pmv.Name + "' is locked for " + job.Token.FullName, null, -1, "ACCOUNTING");
							job.State = JobState.Error;
							OnPaymentError(job, job.Token, pmv, TransactionErrorCode.AccountLocked);
							if (m_config.GetBoolean("accounting-error-delete", false))
							{
								job.Delete(JobDeletionReason.WatchdocSecurity);
							}
							return;
						}

						// Both halves' balances are captured before the debit. A shadow
						// transaction is then written below only for a half whose value actually
						// moved.
						var dp = pmv as DoublePmv;
						bool wasDouble = dp != null;
						double firstValueBefore = 0.0, secondValueBefore = 0.0;
						if (wasDouble)
						{
							firstValueBefore = (double)dp.First.Value;
							secondValueBefore = (double)dp.Second.Value;
						}

						// The debit is simulated first, so a rejected payment leaves the account
						// untouched. No statistics transaction is started until the simulation
						// passes.
						TransactionErrorCode simulationCode = pmv.SimulateDebit(cost);
						if (simulationCode != 0)
						{ // la simulation a rejeté le paiement
							Sioux.Warning(string.Format("Automatic unblocking impossible for job {0} because the payment with PMV {1} has been declined: {2}", job, pmv, simulationCode));
							job.LastFailureType = FailureType.System;
							job.ParseError.AddMessage(false, JobParseErrorCode.PrintJobDrop, string.Format("Payment rejected on PMV '{0}' ({1})", pmv.Name, simulationCode), null, -1, "ACCOUNTING");
							job.State = JobState.Error;
							OnPaymentError(job, job.Token, pmv, simulationCode);
							if (m_config.GetBoolean("accounting-error-delete", false))
							{
								job.Delete(JobDeletionReason.WatchdocSecurity);
							}
							return;
						}

						IPaymentTransaction trans = null;
						if (this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
						{
							// The after-balance depends on the account kind. With a value of 10
							// and a cost of 2.5, an accounting PMV is recorded at 12.5 and any
							// other at 7.5.
							trans = this.Context.Statistics.TransactionStart(job.Domain, job.User, job.Token.FullName, "PMV" + pmv.Code, job.Token.Account, cost, pmv.Value, (pmv.IsAccounting ? pmv.Value + cost : pmv.Value - cost), "PRINTING", TransactionOperationCode.Payment, "127.0.0.1", Misc.UserAgent);
						}

						// Critical states are sampled before the debit. The warnings below
						// therefore fire only when this payment crosses the threshold, not on
						// every job of an account already below it.
						bool wasCritical = pmv.IsCritical;
						IPmvAccount groupPmv = pmv.HasMaster ? pmv.Master : null;
						bool wasGroupCritical = groupPmv != null && pmv.Master.IsCritical;

						TransactionResult transaction = pmv.DebitWithResult(cost, false);
						if (transaction.ErrorCode != TransactionErrorCode.Success)
						{ // le débit a été rejeté
							Sioux.Error(string.Format("Automatic payment for job {0} on PMV {1} has FAILED: {2}", job, pmv, transaction.ErrorCode));
							if (trans != null)
							{
								trans.Abort(transaction.ErrorCode.ToString());
							}
							job.LastFailureType = FailureType.System;
							job.ParseError.AddMessage(false, JobParseErrorCode.PrintJobDrop, string.Format("Automatic payment failed on PMV '{0}' ({1})", pmv.Name, transaction.ErrorCode), null, -1, "ACCOUNTING");
							job.State = JobState.Error;
							OnPaymentError(job, job.Token, pmv, transaction.ErrorCode);
							if (m_config.GetBoolean("accounting-error-delete", false))
							{
								job.Delete(JobDeletionReason.WatchdocSecurity);
							}
							return;
						}

						// Without statistics no transaction was started, so the debit stands with
						// nothing committed or attached to the job.
						if (this.Context.Statistics.IsReady && trans != null)
						{
							trans.Commit();
							job.SetPaymentTransaction(trans);
							if (Sioux.IsDebug) Sioux.Debug(string.Format("Payment Transaction #{0} has been comitted", trans));
						}

						// Each half gets its own transaction for the amount it lost, so a half
						// going from 5.0 to 3.5 is recorded as 1.5. When both halves moved, the
						// job keeps the second transaction.
						if (wasDouble && this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
						{ // rajoute deux transactions shadow
							if (firstValueBefore != (double)dp.First.Value)
							{
								trans = this.Context.Statistics.TransactionPerform(job.Token, "PMV" + dp.First.Code, job.Token.Domain + "\\" + job.Token.Name, firstValueBefore - (double)dp.First.Value, firstValueBefore, (double)dp.First.Value, "PRINTING", TransactionOperationCode.Payment, job.Token.IP, Misc.UserAgent, null);
							}
							if (secondValueBefore != (double)dp.Second.Value)
							{
								trans = this.Context.Statistics.TransactionPerform(job.Token, "PMV" + dp.Second.Code, job.Token.Domain + "\\" + job.Token.Name, secondValueBefore - (double)dp.Second.Value, secondValueBefore, (double)dp.Second.Value, "PRINTING", TransactionOperationCode.Payment, job.Token.IP, Misc.UserAgent, null);
							}
							job.SetPaymentTransaction(trans);

						}

						if (pmv.IsCritical && !wasCritical)
						{ // on doit notifier l'user que le compte pmv est passé en dessous du seuil critique
							try
							{
								OnPaymentWarning(job, job.Token, pmv);
							}
							catch (Exception whocares) when (!whocares.IsFatalError())
							{
								Sioux.Warning($"Failed to notify user of pmv warning: [{whocares.GetType().Name}] {whocares.Message}");
							}
						}

						// notifier aussi le "master"?
						groupPmv = pmv.HasMaster ? pmv.Master : null;
						if (groupPmv != null && groupPmv.IsCritical && !wasGroupCritical)
						{
							try
							{
								var usertoken = this.Context.Quotas.GetUserAccountToken(groupPmv) ?? job.Token;
								OnPaymentWarning(job, usertoken, groupPmv);
							}
							catch (Exception whocares) when (!whocares.IsFatalError())
							{
								Sioux.Warning($"Failed to notify role administrator of group pmv warning: [{whocares.GetType().Name}] {whocares.Message}");
							}
						}

						job.UnblockCost = cost;

						if (targetqueue != null && targetqueue != this)
						{
							job.TargetQueue = targetqueue;
						}

						Context.Scheduler.DoAsync(job, Operation.DoAccountingUnblockJob, transaction);
					}
					catch (Exception x) when (!x.IsFatalError())
					{ // huho! Internal error!
						Sioux.Error($"The automatic unblocking for {job} has failed", x);
						job.LastFailureType = FailureType.SpoolerError;
						job.ParseError.AddMessage(false, JobParseErrorCode.Internal, "Internal error: [" + x.GetType().Name + "] " + x.Message, null, -1, "SYSTEM");
						OnJobError(job, FailureCode.SystemError);
						if (m_config.GetBoolean("accounting-error-delete", false))
						{
							job.Delete(JobDeletionReason.WatchdocSecurity);
						}
						return;
					}
				}
				else
				{ // pas de cout, on peut juste simplement débloquer le job, pofff!
					job.UnblockCost = 0;

					if (targetqueue != null && targetqueue != this)
					{
						job.TargetQueue = targetqueue;
					}

					Context.Scheduler.DoAsync(job, Operation.DoAccountingUnblockJob, null);
				}
				return;
			}

			// Reached only by jobs that stay blocked; auto-unblocked and deleted jobs returned
			// earlier.
			if (this.Context.ClusterEnabled && this.Context.ClusterManager.JobTicketManager != null)
			{ // tickets pour la DemoBox
				try
				{
					this.Context.ClusterManager.JobTicketManager.NotifyNewJob(job.Token.Account, this.Id, job.JobId);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to register Job[{job.JobId}] with JobTicket Manager: [{e.GetType().Name}] {e.Message}");
				}
			}

			try
			{
				// Any failure to send the spooled event is swallowed without logging.
				this.Context.Notifications.SendJobSpooledEvent(job);
			}
			catch (Exception ugh) when (!ugh.IsFatalError())
			{ }
		}

		/// <summary>Déclenche lorsqu'u job commence à être imprimé</summary>
		public void OnJobPrinting([NotNull] Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsInfo) Sioux.Info($"Started printing {job}");
			try
			{
				job.UpdateHistoryStatus(DocumentStatusCode.Printing, null, false, false, false);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Interal error in UpdateHistoryStatus() for {job}", ex);
			}
			try
			{
				this.Context.Notifications.SendJobPrintingEvent(job);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Error while performing OnJobPrinting event on Job[{job.JobId}] on queue '{m_id}': [{ex.GetType()}] {ex.Message}");
			}
		}

		/// <summary>Déclenche lorsqu'un job à terminé son impression</summary>
		public void OnJobPrinted([NotNull] Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsInfo) Sioux.Info($"Done printing {job}");
			try
			{ // update du statut du job dans les stats
				job.UpdateHistoryStatus(DocumentStatusCode.Printed, null, true, true, false);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Interal error in UpdateHistoryStatus(Printed) for {job}", ex);
			}

			// ne pas trop se fier aux perf counters !
			Context.PerfCounters.OnJobPrinted(job.LogicalPages);

			try
			{
				if (!job.IsAnalyzed)
				{ // eek!, pas vu ca avant?!
					if (!job.IsUnblocked)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Job printed without being analyzed! {job}");
					}
					else
					{ // job auto-débloqué
						if (Sioux.IsDebug) Sioux.Debug("Job[" + job.JobId + "] printed without being analyzed on '" + job.Printer.Name + "' (" + job.QueueId + ")");
					}
				}
				else if (job.QueueId != job.OriginalQueueId && !this.Context.GetQueue(job.OriginalQueueId, false).IsVirtualQueue)
				{ // Redirect
					// A job printed on a queue other than its original one counts as redirected,
					// unless the original queue was virtual.
					this.Context.Notifications.SendJobRedirectedEvent(job);
				}
				else
				{
					this.Context.Notifications.SendJobPrintedEvent(job);
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Error while performing OnJobPrinted event on {job}", ex);
			}
			if (Sioux.IsInfo)
				Sioux.Info($"Printed {job}");
		}

		/// <summary>Déclenche lorsqu'un job est supprimé</summary>
		public void OnJobDeleted([NotNull] Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsInfo) Sioux.Info($"Deleted [{job.DeletionReason}] {job}");

			// Implementation cleanup runs first, before tickets and statistics.
			OnJobDeletedCore(job);

			if (this.Context.ClusterEnabled && this.Context.ClusterManager.JobTicketManager != null)
			{ // suppression des tickets
				try
				{
					// ?? binds looser than +, so a job without a token falls back to the whole
					// "Domain\User" string.
					this.Context.ClusterManager.JobTicketManager.NotifyRemoveJobs(job.Token?.Account ?? job.Domain + "\\" + job.User, this.Id, job.JobId);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to remove Job[{job.JobId}] from JobTicket Manager: [{e.GetType().Name}] {e.Message}");
				}
			}

			var chrono = Stopwatch.StartNew();

			if (job.DeletionReason == JobDeletionReason.ResidualJob)
			{ // les jobs résiduels ne doivent pas passer par stats...
				// Residual jobs only lose their statistics row; there is no history update and no
				// perf counter.
				if (job.StatId > 0)
				{
					Context.Statistics.DocumentRemoveOperation(job.StatId);
				}
			}
			else
			{
				// An empty job deleted before printing leaves no trace: its statistics row is
				// removed and no event is sent.
				if (job.Size == 0 && job.Sheets == 0 && !job.IsUnblocked && this.Context.IsAutoDeleteEmpty)
				{ // supprimé avant l'envoi sur l'imprimante et le job était vide
					if (Sioux.IsDebug) Sioux.Debug("Empty Job[" + job.JobId + "] deletion");

					// on supprime les stats si c'est le cas avant l'appel à UpdateHistoryStatus
					if (job.StatId > 0)
					{
						this.Context.Statistics.DocumentRemoveOperation(job.StatId);
					}
					return;
				}

				Context.PerfCounters.OnJobDeleted(job.LogicalPages);

				// préparer le statut du job dans l'historique suivant la raison de sa suppression
				DocumentStatusCode dsc = job.IsUnblocked ? DocumentStatusCode.Deleted : DocumentStatusCode.Abandonned;
				// The default status is Deleted for an unblocked job and Abandonned for one still
				// blocked; the reasons below override it.
				switch (job.DeletionReason)
				{
					case JobDeletionReason.AgedJob: dsc = DocumentStatusCode.AgeDeleted; break;
					case JobDeletionReason.AbandonnedOvercost: dsc = DocumentStatusCode.AbandonnedOvercost; break;
					case JobDeletionReason.OverQuota: dsc = DocumentStatusCode.OverQuota; break;
					case JobDeletionReason.SelfDeleted: dsc = DocumentStatusCode.SelfDeleted; break;
				}

				try
				{ // update job statistic status
					// Archived jobs keep their history status.
					if (job.DeletionReason != JobDeletionReason.Archived)
					{
						job.UpdateHistoryStatus(dsc, null, false, false, true);
					}
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Error($"Interal error in UpdateHistoryStatus({dsc}) for {job}", ex);
				}
			}

			chrono.Stop();
			// The stopwatch covers the statistics work above; going over 2 seconds only logs a
			// warning.
			if (chrono.Elapsed.TotalSeconds > 2 && Sioux.IsWarning)
			{
				Sioux.Warning($"DocumentRemoveOperation() SQL freeze ({chrono.Elapsed.FormatDuration()}) while deleting Job[{job.JobId}] on queue '{m_id}' ! Check the status of the database server.");
			}

			try
			{
				switch (job.DeletionReason)
				{
					// Both quota-related reasons send the over-quota event.
					case JobDeletionReason.AbandonnedOvercost: this.Context.Notifications.SendJobOverQuotaEvent(job); break;
					case JobDeletionReason.OverQuota: this.Context.Notifications.SendJobOverQuotaEvent(job); break;
					case JobDeletionReason.AgedJob: this.Context.Notifications.SendJobTimeoutEvent(job); break;

					// no event, or even silence please! => didn't exist before event system (v7)
					case JobDeletionReason.Printed: break;
					case JobDeletionReason.ResidualJob: break;
					case JobDeletionReason.SelfDeleted: break;
					default: this.Context.Notifications.SendJobDeletedEvent(job); break;
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Error while performing OnJobDeleted event on Job[{job.JobId}] on queue '{m_id}': [{ex.GetType()}] {ex.Message}");
			}

			if (Sioux.IsInfo) Sioux.Info($"Deleted {job}");
		}

		/// <summary>Déclenche lorsqu'un job est arrête sur erreur</summary>
		public void OnJobError([NotNull] Watchdoc.Jobs.Job job, FailureCode code)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsInfo) Sioux.Info($"Printing error {job}");

			try
			{
				job.UpdateHistoryStatus(DocumentStatusCode.Error, null, false, false, true);
				job.NotifyFailure(code, job.LastFailureType, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/code/" + job.ParseErrorCode.ToString()), job.ParseErrorReason);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Internal error in UpdateHistoryStatus() for {job}", ex);
			}

			try
			{
				this.Context.Notifications.SendJobErrorEvent(job);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Error while performing OnJobError event on Job[{job.JobId}] on queue '{m_id}': [{ex.GetType()}] {ex.Message}");
			}
		}

		/// <summary>Déclenche lorsqu'un job est arrête sur erreur</summary>
		public void OnJobAnalyseError([NotNull] Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			if (Sioux.IsDebug) Sioux.Debug($"Analysis error {job}");

			// on enregistre le job comme étant en erreur dans les stats
			try
			{
				job.UpdateHistoryStatus(DocumentStatusCode.Error, null, false, false, false);
				// Residual jobs are recorded as errors but raise no failure notification.
				if (!job.IsResidual)
				{
					job.NotifyFailure(FailureCode.JobError, FailureType.SpoolerError, WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("parse/code/" + job.ParseErrorCode.ToString()), job.ParseErrorReason);
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Interal error in UpdateHistoryStatus(Failed) for {job}", ex);
			}

			try
			{
				this.Context.Notifications.SendJobParsingErrorEvent(job);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Error($"Error while performing OnJobAnalyseError event on Job[{job.JobId}]: [{ex.GetType()}] {ex.Message}");
			}
		}

		#endregion
	}
}
