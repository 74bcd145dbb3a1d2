using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.FinishingEdition;
using Renvolia.Payment.Pmv;
using Renvolia.Spooling;
using Renvolia.Text;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Quotas;

namespace Renvolia.WES
{

	/// <summary>
	/// Per-device session state: the signed-in user, their rights and the payment-card fields. All
	/// job operations are delegated to PullPrint, bound to this handler's Queue.
	/// </summary>
	public abstract class WesDeviceSessionHandlerBase : IDisposable
	{
		# region Fields & properties ...

		/// <summary>
		/// The sink is named after WesDeviceSessionHandler, so every derived handler logs under
		/// that one source name.
		/// </summary>
		private static readonly SiouxSink Sioux = new("WES", nameof(WesDeviceSessionHandler));

		protected bool m_disposed;

		public WatchdocContext Context { get; }

		public JobQueue Queue { get; }

		public string QueueId => this.Queue.Id;

		public string UserId { get; protected set; }

		public Renvolia.Authentication.Token UserToken { get; set; }

		/// <summary>
		/// Depends only on the token; UserId and UserRights are not checked.
		/// </summary>
		public bool IsUserConnected => this.UserToken != null;

		public Persona UserRights { get; protected set; }

		public PullPrintManager PullPrint { get; }

		/// <summary>
		/// Null means unknown: not yet queried, or the session was cleared.
		/// </summary>
		public bool? HasJobs { get; protected set; }

		public string UserAgent { get; set; }

		public int? IzlyTransmitterCode { get; protected set; }

		public int? IzlySupportCode { get; protected set; }

		public int? IzlySamDevice { get; protected set; }

		public int? IzlyExtraAmount { get; protected set; }

		public abstract InstanceType Type { get; }

		public abstract bool CanPrintColorDocs { get; }

		public abstract bool CanPrintLargeFormat { get; }

		public abstract string Culture { get; set; }

		public abstract string SortKey { get; }

		public abstract bool WesAccounting { get; }

		public abstract bool QuotaEnabled { get; }

		public abstract bool BillingCodesEnabled { get; }

		#endregion

		protected WesDeviceSessionHandlerBase(JobQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));
			this.Queue = queue;
			// The context always comes from the queue, so a handler stays tied to one queue for
			// its lifetime.
			this.Context = queue.Context;

			// These callbacks route job subscriptions and spool status updates from the manager
			// back to the derived handler.
			this.PullPrint = new PullPrintManager(
				this.Context,
				this.SubscribeJobStatus,
				this.DeleteSubscription,
				this.StoreLatestSpoolStatus
			);
		}

		/// <summary>
		/// Overwrites every field, card fields included, so omitted card arguments reset them to
		/// null.
		/// </summary>
		protected virtual void OpenSession(string userId, Authentication.Token token, Persona rights, bool? hasJobs, int? izlyTransmitterCode = null, int? izlySupportCode = null, int? izlySamDevice = null, int? izlyExtraAmount = null)
		{
			this.UserToken = token;
			this.UserRights = rights;
			this.HasJobs = hasJobs;
			this.UserId = userId;

			this.IzlyTransmitterCode = izlyTransmitterCode;
			this.IzlySupportCode = izlySupportCode;
			this.IzlySamDevice = izlySamDevice;
			this.IzlyExtraAmount = izlyExtraAmount;
		}

		/// <summary>
		/// Clears only local state; any entry in Context.Izly.IzlyManager for this account is left
		/// in place.
		/// </summary>
		protected virtual void ClearSession()
		{
			this.UserId = null;
			this.UserRights = null;
			this.UserToken = null;
			this.HasJobs = null;

			this.IzlyTransmitterCode = null;
			this.IzlySupportCode = null;
			this.IzlySamDevice = null;
			this.IzlyExtraAmount = null;
		}

		/// <summary>
		/// Unlike OpenSession, only non-null arguments overwrite; a null keeps the previous value,
		/// both locally and in the manager entry.
		/// </summary>
		protected virtual void UpdateSession(int? izlyTransmitterCode, int? izlySupportCode, int? izlySamDevice, int? izlyExtraAmount = null)
		{
			// This is used to synchronize the izly.IzlyManager with the local values so that we can do payment when needed ...
			if (this.Context.Izly != null)
			{
				// Without a token or an account, only the local fields below are updated.
				if (this.UserToken != null && this.UserToken.Account != null)
				{ 					
					IzlySessionInfos info;
					// An existing entry is changed in place under the same non-null rule.
					if (this.Context.Izly.IzlyManager.TryGetValue(this.UserToken.Account, out info))
					{
						if (Sioux.IsDebug) Sioux.Debug($"UpdateSession: IzlySession found for user: '{this.UserToken?.Account}'");
						if (izlyTransmitterCode.HasValue) info.TransmitterCode = izlyTransmitterCode;
						if (izlySupportCode.HasValue) info.SupportCode = izlySupportCode;
						if (izlySamDevice.HasValue) info.SamDevice = izlySamDevice;
						if (izlyExtraAmount.HasValue) info.ExtraAmount = izlyExtraAmount;
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug($"UpdateSession: No active IzlySession for user: '{this.UserToken?.Account}'. Creating a new one");
						// A new entry takes the arguments as given, nulls included, and is not
						// marked for disposal.
						this.Context.Izly.IzlyManager.Add(
							this.UserToken.Account,
							new IzlySessionInfos()
							{
								SamDevice = izlySamDevice,
								DisposeNotBefore = null,
								ExtraAmount = izlyExtraAmount,
								ShouldBeDisposed = false,
								SupportCode = izlySupportCode,
								TransmitterCode = izlyTransmitterCode
							}
						);
					}

				}
			}

			// Local copies are updated even when there is no card service or no account.
			if (izlyTransmitterCode.HasValue)
				this.IzlyTransmitterCode = izlyTransmitterCode;
			if (izlySupportCode.HasValue)
				this.IzlySupportCode = izlySupportCode;
			if (izlySamDevice.HasValue)
				this.IzlySamDevice = izlySamDevice;
			if (izlyExtraAmount.HasValue)
				this.IzlyExtraAmount = izlyExtraAmount;
		}

		protected abstract void InitSessionHandler();

		public virtual Persona ComputeUserRights(Authentication.Token token)
		{
			Contract.NotNull(token, nameof(token));
			// Rights come from the queue's "PT_QUEUE_USAGE" security profile chain, evaluated for
			// this queue.
			var chain = this.Queue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			return chain.ComputeUserRights(this.Context, token, this.Queue, null);
		}

		#region URL Params (was from Request.Params)...

		public abstract string GuessCulture();

		/// <summary>
		/// Priority: the forceLang parameter, then the cached Culture (unless empty, "AUTO" or
		/// ignored), then languageCode, then Culture, then the context default. Example: Culture
		/// "AUTO", languageCode "fr-FR", no forceLang gives "fr-FR".
		/// </summary>
		public string GuessCulture(string languageCode, DspWebRequest request, bool ignoreCultureCache = false)
		{
			// populate forceLang :
			string forceLang = request.Params.Get("forceLang");
			// Returned as given, without checking it against the supported cultures.
			if (!string.IsNullOrEmpty(forceLang))
			{
				return forceLang;
			}

			// This "AUTO" test is case-sensitive, while the languageCode test below ignores case.
			if (!ignoreCultureCache && !string.IsNullOrEmpty(this.Culture) && this.Culture != "AUTO")
			{
				return this.Culture;
			}

			string lang;

			if (string.Equals(languageCode, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				// match against a list of supported cultures
				lang = HttpLanguageTag.FindBestMatch(
					request.AcceptLanguage,
					HttpLanguageTag.EnUs,
					HttpLanguageTag.EnGb,
					HttpLanguageTag.FrFr,
					HttpLanguageTag.EsEs,
					HttpLanguageTag.DeDe,
					HttpLanguageTag.ZhCn,
					HttpLanguageTag.PtPt,
					HttpLanguageTag.ItIt,
					HttpLanguageTag.BgBg
				).Value;
			}
			else
			{
				lang = languageCode;
			}

			// default is the culture declared by the catalog or deployment
			if (string.IsNullOrEmpty(lang))
			{
				lang = !string.IsNullOrEmpty(this.Culture) ? this.Culture : this.Context.DefaultCultureCode;
			}

			return lang;
		}
		#endregion

		public abstract bool CheckLicenseValidity();

		protected DspResult MissingParameter(string name, string description = null)
		{
			// Both helpers answer 400 Bad Request with an ArgumentException that carries the
			// parameter name.
			return new DspExceptionResult(new ArgumentException(description ?? "Required parameter is missing", name), default(DspExceptionResult.ErrorFormat), HttpStatusCode.BadRequest, "Missing parameter");
		}

		protected DspResult InvalidParameter(string name, string description = null)
		{
			return new DspExceptionResult(new ArgumentException(description ?? "Specified parameter is invalid", name), default(DspExceptionResult.ErrorFormat), HttpStatusCode.BadRequest, "Invalid parameter");
		}

		#region Jobs methods (called by sioux controller)...

		/// <summary>Check if an user can print a job on this device</summary>
		public bool CanPrintJob(Job job, out string messageKey, bool ignoreRights = false)
		{
			return this.PullPrint.CanPrintJob(job, this.Queue, this.CanPrintColorDocs, this.CanPrintLargeFormat, this.UserRights, out messageKey, ignoreRights);
		}

		/// <summary>Récupère les jobs d'un utilisateur trié selon particularité du device (tri par défaut : date)</summary>
		/// <param name="sortKey">Spécifie le mode de tri utilisé.</param>
		/// <param name="includeNotCompatible">Sépcifie si on inclus ou non les jobs non compatibles dans la liste.</param>
		public ValueTask<(Job[] compatibleJobs, Job[] nonCompatibleJobs)> GetUserJobsSorted(string sortKey, CancellationToken ct, bool includeNotCompatible = false, string culture = null)
		{
			// A null sortKey falls back to the device's own SortKey.
			return this.PullPrint.GetUserJobsSorted(this.Queue, this.UserToken, sortKey ?? this.SortKey, ct, includeNotCompatible, culture);
		}

		/// <summary>Ramène les jobs qu'un utilisateur peut faire imprimer sur ce terminal dans l'ordre de la liste, et éventuellement ceux qui ne sont pas compatibles (ordre de la liste aussi)</summary>
		/// <param name="userToken">Token de l'utilisateur.</param>
		/// <param name="includeNotCompatible">Si 'true' inclut les jobs pas compatibles dans la liste.</param>
		/// <param name="requestTimeoutSecs">Optionnel: timeout application sur l'opération globale. Si 'null', aucun timeout n'est appliqué (attends indéterminéder).</param>
		/// <param name="cnxTimeoutSecs">Optionnel: timeout en secondes sur les connections à CUPS. Si 'null', utilise la valeur par défaut (fixée à 30s).</param>
		/// <param name="culture">Optionel: Spécifie l'encoding dans lequel est codé nom du document si la queue est en passthrough.</param>
		public ValueTask<(List<Job>, List<Job>)> GetUserJobs(Authentication.Token token, bool includeNotCompatible, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string culture = null)
		{
			return this.PullPrint.GetUserJobs(this.Queue, token, includeNotCompatible, culture, ct, requestTimeoutSecs, cnxTimeoutSecs);
		}

		public ValueTask<(List<Job>, List<Job>)> GetAllJobsForUser(Authentication.Token token, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string culture = null)
		{
			// A null culture is replaced by the derived handler's GuessCulture().
			return this.PullPrint.GetAllJobsForUser(this.Queue, token, culture ?? GuessCulture(), ct, requestTimeoutSecs, cnxTimeoutSecs);
		}

		public ValueTask<List<Job>> GetCompatibleJobsForUser(Authentication.Token token, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string culture = null)
		{
			return this.PullPrint.GetCompatibleJobsForUser(this.Queue, token, culture ?? GuessCulture(), ct, requestTimeoutSecs, cnxTimeoutSecs);
		}

		public virtual (List<Job> filtered, int total, int rejected, double averageProbability) FilterUserJobs(List<Job> jobs, Persona rights)
		{
			return this.PullPrint.FilterUserJobs(this.Queue, jobs, rights);
		}

		/// <summary>Recherche un Job par ID.</summary>
		/// <param name="token">Token de l'utilisateur.</param>
		/// <param name="rawJobId">ID du Job à rechercher.</param>
		/// <param name="requestTimeoutSecs">Optionnel: timeout application sur l'opération globale. Si 'null', aucun timeout n'est appliqué (attends indéterminéder).</param>
		/// <param name="cnxTimeoutSecs">Optionnel: timeout en secondes sur les connections à CUPS. Si 'null', utilise la valeur par défaut (fixée à 30s).</param>
		/// <param name="culture">Optionel: Spécifie l'encoding dans lequel est codé nom du document du job si la queue est en passthrough.</param>
		public Task<Job> GetJob(Authentication.Token token, string rawJobId, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null, string culture = null)
		{
			return this.PullPrint.GetJob(this.Queue, token, rawJobId, ct, requestTimeoutSecs, cnxTimeoutSecs, culture ?? GuessCulture());
		}

		/// <summary>Check if the current user has jogs pending on the current queue</summary>
		public ValueTask<bool> UserHasJobs(Authentication.Token userToken, CancellationToken ct, int? requestTimeoutSecs = null, int? cnxTimeoutSecs = null)
		{
			return this.PullPrint.UserHasJobs(this.Queue, userToken, ct, requestTimeoutSecs, cnxTimeoutSecs);
		}

		public Task<List<string>> JobsDelete(IEnumerable<string> list, CancellationToken ct, string culture = null)
		{
			// The async overload takes a culture and a cancellation token; the overload below only
			// calls LocalJobsDelete.
			return this.PullPrint.JobsDelete(this.UserToken, list, culture ?? GuessCulture(), ct);
		}

		/// <summary>
		/// Pour les jobs venant de Renvolia, il fait un CUPS-PURGE côté backend.
		/// Pour les autres, on doit les compter comme supprimés dans le plugin.
		/// </summary>
		public List<string> JobsDelete(IEnumerable<string> list)
		{
			return this.PullPrint.LocalJobsDelete(this.UserToken, list);
		}

		public Task<UnblockingReport> EditPayAndUnblock(List<(string jobId, JobFinishingOptions finishingOptions)> allJobs, bool applySuggestions, CancellationToken ct, Authentication.Token userToken = null, bool ignoreColorRights = false, string culture = null)
		{
			// Uses the supplied token (or the session's own) and the session rights together with the device SortKey.
			return this.PullPrint.EditPayAndUnblock(this.Queue, userToken ?? this.UserToken, this.UserRights, allJobs, applySuggestions, ct, this.SortKey, ignoreColorRights, culture ?? GuessCulture());
		}

		public Task<DspResult> Preview(string rawJobId, string jobKey, int page, CancellationToken ct, string mimeType = null, string quality = null, string purpose = null, int w = 0, int h = 0, string orientation = null, string filters = null)
		{
			// The culture always comes from GuessCulture(); callers cannot supply one.
			return this.PullPrint.Preview(this.Queue, this.UserToken, rawJobId, jobKey, page, GuessCulture(), ct, mimeType, quality, purpose, w, h, orientation, filters);
		}

		public TransactionErrorCode DoPrintPayment(List<Job> jobs, Authentication.Token token, out IPaymentTransaction transaction)
		{
			// The device's UserAgent is passed along with the payment request.
			return this.PullPrint.DoPrintPayment(this.Queue, jobs, token, this.UserAgent, null, null, null, out transaction);
		}

		public IPmvAccount GetUserPMV(ExternalJob jobType, Authentication.Token token, double minimum)
		{
			return this.PullPrint.GetUserPMV(this.Queue, jobType, token, minimum);
		}

		#endregion

		#region Jobs status (subscriptions global manager) ...

		protected abstract void SubscribeJobStatus(string id, IDisposable subscription);

		public abstract void DeleteSubscription(string spoolId);

		public abstract void StoreLatestSpoolStatus(SpoolDetailedStatus status);

		#endregion

		#region IDisposable ...

		/// <summary>
		/// Only the user token and rights are cleared here; m_disposed is not set, so
		/// ThrowIfDisposed depends on derived classes setting it.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// preventive reset
			this.UserToken = null;
			this.UserRights = null;
		}

		public virtual void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~WesDeviceSessionHandlerBase()
		{
			this.Dispose(true);
		}

		protected void ThrowIfDisposed()
		{
			if (this.m_disposed)
			{
				ThrowHelper.ThrowObjectDisposedException(this);
			}
		}

		#endregion
	}

	[DebuggerDisplay("HasErrors={HasErrors}, Jobs={UnblockedJobIds.Count/TotalJobsCount}, Pages={UnblockedPages/TotalPages}, Cost={TotalCost}, Price={TotalPrice}, Payment={PaymentResult}")]
	public class UnblockingReport
	{
		#region Error status ...

		public bool HasErrors { get; set; }

		public string ErrorCode { get; set; }

		public string ErrorMessage { get; set; }

		#endregion

		#region Data ...

		public int TotalJobsCount { get; set; }

		public int TotalPages { get; set; }

		public double TotalPrice { get; set; }

		public double TotalCost { get; set; }

		/// <summary>
		/// The id lists are get-only and never null; JobIdMatching is settable and may be null.
		/// </summary>
		public List<string> UnblockedJobIds { get; } = [];

		public List<string> FailedJobIds { get; } = [];

		public int UnblockedPages { get; set; }

		public double UnblockedPrice { get; set; }

		public double UnblockedCost { get; set; }

		public Dictionary<string, string> JobIdMatching { get; set; } = [];

		public List<string> UnblockedJobFullIds { get; set; } = [];

		#endregion

		#region Transaction

		/// <summary>Details of the pull print transaction, if a payment was involved</summary>
		public IPaymentTransaction PaymentTransaction { get; set; }

		public TransactionErrorCode PaymentResult { get; set; }

		#endregion

		#region Methods ...

		public override string ToString()
		{
			var sb = StringBuilderCache.Acquire();
			sb.Append("Unblocking[Jobs=").Append(this.UnblockedJobIds.Count).Append('/').Append(this.TotalJobsCount).Append(",Pages=").Append(this.UnblockedPages).Append('/').Append(this.TotalPages);
			// Failed jobs appear only when there are some.
			if (this.FailedJobIds.Count > 0) sb.Append(",FailedJobs=").Append(this.FailedJobIds.Count).Append('/').Append(this.TotalJobsCount);
			// The transaction part appears only when a payment transaction is set.
			if (this.PaymentTransaction != null) sb.Append(",Transaction(id=").Append(this.PaymentTransaction.Id).Append(",result=").Append(this.PaymentResult.ToString()).Append(",amount=").Append(this.PaymentTransaction.Amount).Append(')');
			sb.Append(']');
			return StringBuilderCache.GetStringAndRelease(sb);
		}


		/// <summary>
		/// Returns a new report with summed totals. The first non-null error code and message win,
		/// this report before other. PaymentTransaction, PaymentResult and UnblockedJobFullIds keep
		/// their defaults.
		/// </summary>
		public UnblockingReport MergeWith(UnblockingReport other)
		{
			Contract.NotNull(other, nameof(other));

			var matching = this.JobIdMatching;
			if (matching == null)
			{
				// With no dictionary here, the result shares other's dictionary instance.
				matching = other.JobIdMatching;
			}
			else
			{
				// This report's own dictionary is mutated and shared with the result, and other's
				// value wins on duplicate keys. Example: {a→1} merged with {a→2, b→3} gives {a→2,
				// b→3}.
				if (other.JobIdMatching != null)
				{
					foreach (var kvp in other.JobIdMatching)
					{
						matching[kvp.Key] = kvp.Value;
					}
				}
			}


			// do not duplicate error information
			var merge=new UnblockingReport
			{
				HasErrors = this.HasErrors || other.HasErrors,
				ErrorCode = this.ErrorCode ?? other.ErrorCode,
				ErrorMessage = this.ErrorMessage ?? other.ErrorMessage,
				TotalJobsCount = this.TotalJobsCount + other.TotalJobsCount,
				TotalPages = this.TotalPages + other.TotalPages,
				TotalPrice = this.TotalPrice + other.TotalPrice,
				TotalCost = this.TotalCost + other.TotalCost,
				UnblockedPages = this.UnblockedPages + other.UnblockedPages,
				UnblockedPrice = this.UnblockedPrice + other.UnblockedPrice,
				UnblockedCost = this.UnblockedCost + other.UnblockedCost,
				JobIdMatching = matching
			};
			// Ids are concatenated as-is, so an id present in both reports appears twice.
			merge.UnblockedJobIds.AddRange(this.UnblockedJobIds.Concat(other.UnblockedJobIds));
			merge.FailedJobIds.AddRange(this.FailedJobIds.Concat(other.FailedJobIds));
			return merge;
		}

		#endregion
	}
}
