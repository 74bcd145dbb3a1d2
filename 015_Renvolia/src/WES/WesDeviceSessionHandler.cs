/*
 * Manages one WES device queue session on the server: it logs users in from the device, opens and
 * clears the session, prices jobs and tracks quotas, lists and releases print jobs, registers
 * cards to accounts and records accounting entries sent by the device. A login runs through Login
 * and TryLoginUser, then the rights check and BeginNewSessionAsync, which calls OpenSession to
 * pick pricing schemes and load quota accounts. It then adds quota, Izly balance and billing-code
 * details to the result. UserToken, the accounts, the schemes and LastAction are shared session
 * state: OpenSession sets them and ClearSession resets them. Jobs are released through
 * PayAndUnblock and UnblockJobs, which store spool status subscriptions in JobStatusSubscriptions
 * until DeleteSubscription or Dispose releases them. Card registration goes through
 * TryGetUserFromPUK and DoSelfReg, and the current card number is kept in the JSON store under a
 * key derived from the queue id.
 */
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.Globalization.Wml;
using Renvolia.Payment.Pmv;
using Renvolia.Payment.Pmv.Sql;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Spooling;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Tools;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.SpoolMonitor.API.CapMonetique;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Telemetry.Models;
using Renvolia.Watchdoc.Ticketing;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.WES.JavaScript;
using Renvolia.WES.Models;
using Renvolia.WES.Scan;
using NodaTime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

#nullable enable
#pragma warning disable CS8632

namespace Renvolia.WES
{

	/// <summary>
	/// Abstract base for per-device WES session handlers; derived classes supply device
	/// connectivity (IsDeviceConnected, CanInitiateLogin, CanLimitFeatures) and may override
	/// session, logging and nonce behaviour.
	/// </summary>
	public abstract class WesDeviceSessionHandler : WesDeviceSessionHandlerBase
	{
		/// <summary>
		/// One log sink shared by every handler instance; each call is guarded by its level check
		/// so messages are only built when that level is active.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "WesDeviceSessionHandler");
		/// <summary>
		/// Separator used by DeletePages to split a page list such as "0|2|5" into zero-based page
		/// indices.
		/// </summary>
		private static readonly char[] PageListSeparator = ['|'];
		/// <summary>
		/// Created on first read of WesScanHandler and cached for the handler's lifetime; Dispose
		/// releases it.
		/// </summary>
		private WesScanHandler? m_scanHandler;
		/// <summary>
		/// Created on first read of Logger, then reused.
		/// </summary>
		private WesLogger? m_logger;
		/// <summary>
		/// Incremented atomically by GenerateNonceToken and compared in DecryptNonceToken, so with
		/// backup security enabled only the most recently issued nonce carries a valid counter.
		/// </summary>
		private int m_backupSecurityCounter;

		public string NetPodId { get; }

		/// <summary>
		/// Assigned in InitSessionHandler; the null! initializer only satisfies nullable analysis
		/// until then.
		/// </summary>
		public DynamicCache<bool> PendingAccountingRequests { get; private set; } = null!;

		/// <summary>
		/// When true, DoSelfReg converts a raw card number through the instance card format before
		/// registering it; derived handlers can turn this off to register the number as received.
		/// </summary>
		protected virtual bool ApplyFormat { get; } = true;

		/// <summary>
		/// The base constructor receives the queue before the null checks below run.
		/// InitSessionHandler is called last because it reads WesInstance and Queue, so those must
		/// already be set.
		/// </summary>
		protected WesDeviceSessionHandler(JobQueue queue, string netPodId, WesInstance instance)
			: base(queue)
		{
			Contract.NotNull(queue);
			Contract.NotNull(instance);
			Contract.NotNull(netPodId);

			// Virtual queues are rejected outright; a handler only exists for a queue backed by a
			// device.
			if (queue.IsVirtualQueue)
			{
				throw new InvalidOperationException("Virtual Queues cannot have a Wes Device Session Handler!");
			}

			this.NetPodId = netPodId;
			this.WesInstance = instance;

			// Keeps spool detailed statuses for one hour, keyed by string and aged by each
			// status's Date.
			this.LatestSpoolStatuses = new TempStatusStorer<SpoolDetailedStatus, string>(
				Duration.FromHours(1),
				SystemClock.Instance,
				s => s.Date
			);

			// register for updates about the job status
			this.JobStatusSubscriptions = new ConcurrentDictionary<string, IDisposable>();

			// InitSessionHandler is virtual, so an override in a derived class runs here, before
			// that derived class's own constructor body.
			InitSessionHandler();
		}

		/// <summary>
		/// The finalizer passes true, so the subscription and scan-handler cleanup in Dispose also
		/// runs when the handler is finalized and was never explicitly disposed.
		/// </summary>
		~WesDeviceSessionHandler()
		{
			Dispose(true);
		}

		#region Attributes...

		/// <summary> Device JQuery version </summary>
		public JQueryVersion JQueryVersion => Queue.JQueryVersion ?? WesInstance.JQueryVersion;

		/// <summary>
		/// Filled by StoreLatestSpoolStatus, which UnblockJobs hands to each job's Unblock call as
		/// a status callback.
		/// </summary>
		public TempStatusStorer<SpoolDetailedStatus, string> LatestSpoolStatuses { get; }

		/// <summary>
		/// Maps a spooler id to the status subscription returned when a job is unblocked; entries
		/// are disposed by DeleteSubscription, SubscribeJobStatus replacement or Dispose.
		/// </summary>
		public ConcurrentDictionary<string, IDisposable> JobStatusSubscriptions { get; }

		/// <summary>
		/// The checks run in priority order: no recorded action at all gives Unknown, then a
		/// disconnected device wins over any user state, then a logged-in user gives UserConnected.
		/// </summary>
		public virtual WesDeviceSessionState State
		{
			get
			{
				// LastAction is still DateTime.MinValue only when neither the queue's stored
				// action date nor any later activity ever set it.
				if (this.LastAction == DateTime.MinValue) return WesDeviceSessionState.Unknown;
				if (!IsDeviceConnected) return WesDeviceSessionState.Disconnected;
				if (IsUserConnected) return WesDeviceSessionState.UserConnected;
				return WesDeviceSessionState.NoUser;
			}
		}
		/// <summary>Adresse IP du device</summary>
		public string? IpAddress { get; private set; }

		public DateTime LastAction { get; protected set; }

		public virtual string? LastErrorMessage { get; private set; }

		/// <summary>
		/// A value set on the queue overrides the instance setting; the instance value applies only
		/// when the queue's is null.
		/// </summary>
		public override bool CanPrintColorDocs => Queue.CanPrintColorDocuments ?? WesInstance.CanPrintColorDocuments;

		public override bool CanPrintLargeFormat => Queue.CanPrintLargeDocuments ?? WesInstance.CanPrintLargeDocuments;

		public abstract bool IsDeviceConnected { get; }
		public abstract bool CanInitiateLogin { get; }
		public abstract bool CanLimitFeatures { get; }

		#endregion

		#region Session...

		public override string? Culture { get; set; }
		public override string SortKey { get; }

		public override bool WesAccounting => this.WesInstance.WesAccounting;

		public IPmvAccount? CopyAccount { get; protected set; }

		public IPmvAccount? PrintAccount { get; protected set; }

		public PricingScheme? CopyScheme { get; protected set; }

		public PricingScheme? PrintScheme { get; protected set; }

		public PricingScheme? ScanScheme { get; protected set; }

		public PricingScheme? FaxScheme { get; protected set; }

		public IWesDeviceSessionController? Controller { get; protected set; }

		public bool CodeHasBeenSetToDevice { get; set; }

		/// <summary>
		/// Read from the instance configuration on every access, defaulting to false when the node
		/// is absent.
		/// </summary>
		public override bool BillingCodesEnabled => this.WesInstance.ConfigNode.GetBoolean("billingcode/@enabled", false);

		public virtual bool CanChangeBillingCode => true;

		/// <summary>
		/// Set during Login from the computed billing code; it stays false when billing codes are
		/// disabled or the computation failed.
		/// </summary>
		public bool CodeMandatory { get; private set; }

		/// <summary>
		/// Replaced only when the instance has a codes source, both here and in
		/// RefreshCodesDataSource; otherwise it keeps its previous value.
		/// </summary>
		public DataSourceWrapper? DataSourceWrapper { get; protected set; } = null!;

		public DataSourceSearchOptions? CodesOptions { get; protected set; } = null!;

		public bool SelfRegEnabled { get; protected set; }

		public string? ScreenResolution { get; set; } = null!;

		public override bool QuotaEnabled => this.WesInstance.QuotaEnabled;

		public WesInstance WesInstance { get; }

		/// <summary>
		/// Returns null while WES scanning is disabled on the instance; otherwise the handler is
		/// built once from the context, queue and instance and then reused.
		/// </summary>
		public WesScanHandler? WesScanHandler
		{
			get { return this.WesInstance.IsWesScanEnabled ? (this.m_scanHandler ??= WesScanHandler.GetScanHandler(this.Context, this.Queue, this.WesInstance)) : null; }
		}

		#endregion

		/// <summary>
		/// Picks the secure or unsecure HTTP endpoint according to the UI SSL flag; null when the
		/// context has no HTTP server or no endpoint of that kind.
		/// </summary>
		public IDspServerEndPoint? WebEndPoint => this.UseSSL4Web ? SecureEndPoint : UnsecureEndPoint;

		/// <summary>
		/// Same choice as WebEndPoint, driven by the service SSL flag.
		/// </summary>
		public IDspServerEndPoint? ServiceEndPoint => this.UseSSL4Svc ? SecureEndPoint : UnsecureEndPoint;

		/// <summary>
		/// First endpoint flagged secure on the context's HTTP server, or null when there is none.
		/// </summary>
		public IDspServerEndPoint? SecureEndPoint => this.Context.HttpServer?.EndPoints.FirstOrDefault(ep => ep.Secure);
		public IDspServerEndPoint? UnsecureEndPoint => this.Context.HttpServer?.EndPoints.FirstOrDefault(ep => !ep.Secure);

		public bool UseSSL4Web { get; protected set; }

		public bool UseSSL4Svc { get; protected set; }

		/// <summary>
		/// Set in InitSessionHandler from the endpoint's public port, or a fixed default when no
		/// endpoint exists; used by the URL generators.
		/// </summary>
		public int SecurePort { get; private set; }

		public int UnsecurePort { get; private set; }

		public bool IsSpoolTransformationEnabled => Queue.IsSpoolTransformationEnabled;

		/// <summary>
		/// Built on first use from the context and queue, then reused.
		/// </summary>
		public WesLogger Logger => this.m_logger ??= new WesLogger(this.Context, this.Queue);

		/// <summary>
		/// Built from PrintAccount; each read refreshes the account, so the values are current at
		/// call time.
		/// </summary>
		public WesQuota? PrintQuota => GetQuota("print");

		/// <summary>
		/// Built from CopyAccount; this is the quota that AddQuotaInfos and Login report to the
		/// device.
		/// </summary>
		public WesQuota? Quota => GetQuota("copy");

		/// <summary>
		/// Builds a WesQuota snapshot from the copy or print account. It uses the master account
		/// when there is one, refreshes it, and on a refresh failure reloads the user's accounts
		/// and tries once more; retry is false on that second call, so it recurses at most once.
		/// </summary>
		private WesQuota? GetQuota(string type, bool retry = true)
		{
			if (!QuotaEnabled) return null;

			// Only "copy" and "print" are accepted; any other type throws NotSupportedException
			// before any account is touched.
			var acc = type switch
			{
				"copy" => CopyAccount,
				"print" => PrintAccount,
				_ => throw new NotSupportedException("Unknown quota type '" + type + "'")
			};
			// A linked master account carries the shared balance, so the quota is read from it
			// instead of the user's own account.
			if (acc?.HasMaster == true) acc = acc.Master;

			// A null account means no quota account is attached for this job type, so no quota is
			// reported.
			if (acc == null)
			{ // no PMV
				return null;
			}
			double? quotaLimite;
			double? totalAlloue;
			string quotaMode;

			try
			{
				// Refresh reloads the account state; an InvalidOperationException here triggers a
				// single reload of the user's quota accounts.
				acc.Refresh();
			}
			catch (InvalidOperationException e)
			{
				if (retry)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Error while refreshing quota {acc.Id} for user '{this.UserToken?.Account ?? "???"}' on queue {this.QueueId}. Trying to recalculate quota information for this user.", e);
					// InitializeUserQuotas throws when no user is connected or when the account
					// lookup fails; that exception leaves GetQuota instead of being turned into
					// null.
					InitializeUserQuotas();
					return GetQuota(type, retry: false);
				}
				if (Sioux.IsError) Sioux.Error($"Error while refreshing quota {acc.Id} for user '{this.UserToken?.Account ?? "???"}' on queue {this.QueueId}.", e);
				return null;
			}

			// Accounting accounts count usage upward ("ADD"): the limit is the allotted quota plus
			// the copy account margin, or null when the account has no quota.
			if (acc.IsAccounting)
			{
				quotaMode = "ADD";
				totalAlloue = acc.Quota;
				quotaLimite = acc.HasQuota ? acc.Quota + (this.CopyAccount?.Margin ?? 0.0) : default(double?);
			}
			else
			{
				// Other accounts count downward from the balance ("SUB"): the limit is the negated
				// margin, e.g. a margin of 5 lets the balance reach -5.
				quotaMode = "SUB";
				totalAlloue = 0;
				quotaLimite = -acc.Margin;
			}
			// Remaining is reported as null when it is within 1 of double.MaxValue, which is how
			// an effectively unlimited balance reaches the device.
			return new WesQuota()
			{
				Remaining = double.MaxValue - acc.Remaining < 1 ? default(double?) : acc.Remaining,
				Amount    = acc.Value,
				Locked    = acc.IsLocked,
				Limit     = quotaLimite,
				Total     = totalAlloue,
				Mode      = quotaMode
			};
		}

		/// <summary>
		/// Maps a queue type and instance type to the license category name checked by
		/// CheckLicenseValidity; a virtual queue type takes precedence over any instance type.
		/// </summary>
		public static string GetWESLicenseCategory(QueueType queueType, InstanceType instanceType)
		{
			string currentLicenseCategory;
			if (queueType == QueueType.Virtual)
			{
				// For example, QueueType.Virtual with any instance type yields the VirtualQueue
				// category name.
				currentLicenseCategory = InstanceType.VirtualQueue.ToString();
			}
			else if (instanceType == InstanceType.Pdf4U)
			{
				currentLicenseCategory = InstanceType.Pdf.ToString();
			}
			else if (instanceType == InstanceType.StudentPoint)
			{
				currentLicenseCategory = InstanceType.StudentPointSHSB.ToString();
			}
			else if (instanceType == InstanceType.Smartphone)
			{
				// Smartphone instances share the Remote license category; the other remapped types
				// likewise reuse another category.
				currentLicenseCategory = InstanceType.Remote.ToString();
			}
			else
			{
				// Any instance type not listed above is licensed under its own enum name.
				currentLicenseCategory = instanceType.ToString();
			}
			return currentLicenseCategory;
		}

		/// <summary>
		/// Read from configuration on each access; NotifyUserOnSelfReg returns immediately when
		/// this is false.
		/// </summary>
		public bool NotifyUserOnSelfRegistration => this.WesInstance.ConfigNode.GetBoolean("auth/card/selfreg-notification", false);

		public string? NonceToken { get; set; } = null;

		#region Session Handling...

		/// <summary>
		/// Loads per-session settings from the instance and queue configuration; the constructor
		/// calls it once, and OnInstanceUpdate refreshes part of the same settings later.
		/// </summary>
		protected override void InitSessionHandler()
		{
			// Pending accounting requests are cached for a day with case-insensitive keys; a
			// missing key reads as false through NullValue.
			this.PendingAccountingRequests = new DynamicCache<bool>(TimeSpan.FromDays(1), DynamicCacheOptions.DataRetention, StringComparer.OrdinalIgnoreCase, null) { NullValue = false };

			var instance = this.WesInstance;

			// Self-registration is on for every mode except "NONE" in any case; a null mode also
			// counts as enabled, since it never equals "NONE".
			this.SelfRegEnabled = !String.Equals(instance.SelfRegMode, "NONE", StringComparison.OrdinalIgnoreCase);

			// The codes data source is wrapped only when the instance defines one; CodesOptions is
			// always refreshed.
			var ds = instance.GetCodesSource();
			if (ds != null) this.DataSourceWrapper = new DataSourceWrapper(ds);
			this.CodesOptions = instance.GetCodesOptions();

			// Starts from the last action date stored on the queue, so State reports the recorded
			// activity instead of Unknown for a device that was seen before.
			this.LastAction = this.Queue.NetPodLastKnownActionDate;

			// if netpod overrides are enabled, use the override setting instead of the one from the instance
			// else use the instance value
			this.UseSSL4Svc = instance.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false)
				? instance.ConfigNode.GetBoolean("netpod/wes/use-ssl", true)
				// fallback on instance only for the use value, not for the port : the hal service port is a netpod parameter
				: instance.ConfigNode.GetBoolean("device/ssl/use-ssl", false);

			// Both SSL flags follow the same rule: when the netpod override attribute is set, the
			// netpod value is used; otherwise the instance device setting applies.
			this.UseSSL4Web = instance.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl-ui", false)
				? instance.ConfigNode.GetBoolean("netpod/wes/use-ssl-ui", false)
				// fallback on instance value
				: instance.ConfigNode.GetBoolean("device/ssl/web-ui", false);

			// screen resolution
			this.ScreenResolution = Queue.ConfigNode.GetString("netpod/wes/screenResolution", null);

			// ports
			this.SecurePort = this.SecureEndPoint?.PublicPort ?? 5753;
			// Fixed port numbers are used only when the HTTP server has no endpoint of that kind.
			this.UnsecurePort = this.UnsecureEndPoint?.PublicPort ?? 5754;
		}

		/// <summary>
		/// Returns the session Culture unless it is empty or the instance forces "AUTO"; in either
		/// case the context default culture is used instead.
		/// </summary>
		public override string? GuessCulture()
		{
			var forceCultureCode = this.WesInstance.LanguageCode;

			var culture = this.Culture;
			// if neither the WES culture nor the instance force culture are set, we attempt to guess from the headers
			if (string.IsNullOrEmpty(culture) || string.Equals(forceCultureCode, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				culture = this.Context.DefaultCultureCode;
			}

			Contract.Ensures(culture != null);
			return culture;
		}

		/// <summary>
		/// Resolves the UI culture from a request in this order: the forceLang request parameter,
		/// the cached session Culture (unless ignoreCultureCache or it is empty or "AUTO"), the
		/// instance language code, and finally the session or context default culture.
		/// </summary>
		public string? GuessCulture(DspWebRequest request, bool ignoreCultureCache = false)
		{
			var forceCultureCode = request.Params.Get("forceLang");
			if (!string.IsNullOrEmpty(forceCultureCode)) return forceCultureCode;

			var culture = this.Culture;
			// The cached Culture is compared to "AUTO" case-sensitively here, unlike the instance
			// code check below.
			if (!ignoreCultureCache && !string.IsNullOrEmpty(culture) && culture != "AUTO")
			{
				return culture;
			}

			forceCultureCode = this.WesInstance.LanguageCode;
			if (string.Equals(forceCultureCode, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				// With the instance set to AUTO, the best match of the request's Accept-Language
				// header among the nine listed tags is used.
				culture = HttpLanguageTag.FindBestMatch(request.AcceptLanguage,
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
				culture = forceCultureCode;
			}

			// An empty result, from no Accept-Language match or an empty instance code, falls back
			// to the session culture, then to the context default.
			if (string.IsNullOrEmpty(culture))
			{
				culture = !string.IsNullOrEmpty(this.Culture) ? this.Culture : this.Context.DefaultCultureCode;
			}

			Contract.Ensures(culture != null);
			return culture;
		}

		/// <summary>
		/// Starts a new user session: it logs when a previous token was never cleared, lets the
		/// base store the token and rights, and binds the codes data source to the user. It then
		/// selects the copy, scan, fax and print pricing schemes and loads the quota accounts when
		/// quotas are enabled.
		/// </summary>
		protected override void OpenSession(string userId, Token token, Persona rights, bool? hasJobs, int? izlyTransmitterCode = default, int? izlySupportCode = default, int? izlySamDevice = default, int? izlyExtraAmount = default)
		{
			if (Sioux.IsInfo && this.UserToken != null)
			{
				Sioux.Info($"Unclosed previous DSP session owned by {this.UserToken} on {this.Queue.Id}, last activity {this.LastAction}, will be overwritten with {token}");
			}

			base.OpenSession(userId, token, rights, hasJobs, izlyTransmitterCode, izlySupportCode, izlySamDevice, izlyExtraAmount);
			// The data source wrapper scopes code lookups to the new user; it is skipped when the
			// instance has no codes source.
			this.DataSourceWrapper?.SetUser(token);

			// Any session change counts as device activity for State and LastAction.
			this.LastAction = DateTime.Now;

			// On peu utiliser les pricing scheme applicables
			var job = new ExternalJob(this.Queue, HALLogEntry.CopyJob(false, false, "A4"), token);
			// Each scheme is chosen for the user and a synthetic A4 job of its kind; GetPriceInfo
			// reads these four properties later to report prices.
			this.CopyScheme = this.Queue.SelectPricingScheme(token, job);

			job = new ExternalJob(this.Queue, HALLogEntry.ScanJob(false, false, "A4"), token);
			this.ScanScheme = this.Queue.SelectPricingScheme(token, job);

			job = new ExternalJob(this.Queue, HALLogEntry.FaxJob(false, false, "A4"), token);
			this.FaxScheme = this.Queue.SelectPricingScheme(token, job);

			job = new ExternalJob(this.Queue, HALLogEntry.PrintJob(false, false, "A4"), token);
			this.PrintScheme = this.Queue.SelectPricingScheme(token, job);

			// When quotas are enabled, a failure to load the user's accounts throws here and
			// propagates out of OpenSession and BeginNewSessionAsync.
			if (this.QuotaEnabled)
				InitializeUserQuotas();
		}

		/// <summary>
		/// Logs off the authentication token, lets the base clear the session, then drops all
		/// per-user pricing schemes and accounts so the next user starts clean.
		/// </summary>
		protected override void ClearSession()
		{
			// Logoff runs before base.ClearSession, using the key of the token still held at that
			// moment; a null token passes a null key.
			this.Context.Authentication.Logoff(this.UserToken?.Key);
			base.ClearSession();

			this.LastAction = DateTime.Now;

			this.CopyAccount = null;
			this.PrintAccount = null;
			this.CopyScheme = null;
			this.FaxScheme = null;
			this.ScanScheme = null;
			this.PrintScheme = null;
		}

		#endregion

		#region Users...

		/// <summary>
		/// Builds rights for a queue token (domain "$QUEUES", as made by CreateLocalAdminToken):
		/// every right in the PT_QUEUE_USAGE template is set, with only Admin and Access granted.
		/// Standard user tokens and a missing template both throw InvalidOperationException.
		/// </summary>
		public virtual Persona ComputeAdminRights(Token token)
		{
			Contract.NotNull(token);
			if (token.Domain != "$QUEUES") throw new InvalidOperationException("Cannot compute admin rights for a standard user token");

			// The non-throwing lookup checks first that the template exists, so a missing template
			// is logged with the queue id before the exception.
			var template = this.Context.Profiles.GetTemplate("PT_QUEUE_USAGE", false);
			if (template == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not retrieve template[PT_QUEUE_USAGE] on device " + this.QueueId);
				throw new InvalidOperationException("Could not retrieve template for queue[" + this.QueueId + "]");
			}
			var rights = new Persona(this.Context.Profiles.GetTemplate("PT_QUEUE_USAGE"), token, this.Queue, null);

			// on donne tous les droits d'administrateur pour le moment...
			foreach (var right in template.Rights)
			{
				// Every template right is written explicitly, so any right other than Admin and
				// Access ends up denied rather than inherited.
				rights.SetRight(right.Key, null, right.Key == Rights.Admin || right.Key == Rights.Access, null, null);
			}

			return rights;
		}

		/// <summary>
		/// Authenticates a device user and opens the session. It returns (result, null) on success,
		/// (null, error) on a refusal, and (result with user, SecondAuthenticationRequired) when
		/// card login needs a second step. An empty login, or a missing password in loginpwd or
		/// loginpin mode, throws ArgumentNullException.
		/// </summary>
		public async Task<(WesLoginResult? mpLoginResult,WesError? error)> Login(LoginMode mode, string login, string? password, string? domain, string? hostAddress, CancellationToken ct, bool needsToCheckJobsPresence = true, bool sanitizeLogin = false)
		{
			if (String.IsNullOrEmpty(login))
				throw new ArgumentNullException(nameof(login), "Login is missing");
			if (mode == LoginMode.loginpwd || mode == LoginMode.loginpin)
			{
				if (password == null)
					throw new ArgumentNullException(nameof(password), "Password is missing");
			}

			var currentCardFormat = this.WesInstance.CardFormat;
			var isIzlyCard = false;
			int? izlyEmetteur = null;
			int? izlySupport = null;
			// The Izly SAM device number comes from the queue configuration and is null when it is
			// not configured.
			var izlySamDevice = this.Queue.ConfigNode.GetInt("izly/transmitter-number");
			// For card logins with a configured card format, the raw badge value is converted to
			// the card id used by the directories, and any Izly transmitter and support codes are
			// extracted.
			if (mode == LoginMode.card && !String.IsNullOrEmpty(currentCardFormat))
			{
				var (cardNumberPart, izlyTransmitterCode, izlySupportCode) = AuthManager.ConvertCardNumberToCardId(login, currentCardFormat);

				// A card is handled as Izly only when the context has Izly support, the format is
				// "izly" and the raw value is exactly 32 characters; the codes are then
				// hex-decoded to integers.
				if (this.Context.Izly != null && currentCardFormat == "izly" && login.Length == 32)
				{
					if (!string.IsNullOrEmpty(izlyTransmitterCode))
						izlyEmetteur = (int)KTL.HexDecode(izlyTransmitterCode);

					if (!string.IsNullOrEmpty(izlySupportCode))
						izlySupport = (int)KTL.HexDecode(izlySupportCode);

					isIzlyCard = true;
				}

				// From here on login holds the converted card id, which is what TryLoginUser, the
				// session and the stored current card use.
				login = cardNumberPart;
			}
			var loginResult = await TryLoginUser(mode, login, password, domain, hostAddress, ct);

			string? message;
			// Failure handling runs in order: an error recorded on the token becomes a server
			// error; an unknown card with self-registration enabled asks the device to register
			// it; "login_failed" becomes invalid credentials; any other code is passed through as
			// a login error.
			if (!loginResult.IsSuccess(out var token, out message))
			{
				if (token?.ErrorOccured ?? false)
				{
					if (Sioux.IsWarning) Sioux.Warning("Error while performing login for '" + login + "' on queue " + this.QueueId, token.Error);
					var error = WesError.ServerError(token.Error);
					return (null, error);
				}

				// card unknown ? redirect to self reg page
				if (mode == LoginMode.card && this.SelfRegEnabled)
				{
					if (Sioux.IsInfo) Sioux.Info("Unknown card '" + login + "' on device " + this.QueueId + ", SelfReg is needed");
					// The converted card id is returned with the error so the self-registration
					// page can link that card.
					var err = WesError.SelfRegistrationRequired(null, login);
					return (null, err);
				}

				if (Sioux.IsInfo) Sioux.Info("Login attempt with bad credentials for "+login+" on device "+this.QueueId);
				if (loginResult.Code == "login_failed")
				{
					var wesError = WesError.InvalidUserCredentials(null);
					return (null, wesError);
				}
				else
				{
					var wesError = WesError.LoginError(loginResult.Code, null);
					return (null, wesError);
				}
			}

			// account disabled ?
			if (token.AccountDisabled)
			{
				// A disabled account is refused even though identification succeeded, and the
				// refusal is recorded as an authentication issue for the queue.
				if (Sioux.IsInfo) Sioux.Warning("User '" + token.Account + "' successfully identified on device " + this.QueueId + ", but with a DISABLED account!");
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Account Disabled", "User '" + token.Account + "' could not login, account disabled", token.Account);
				var wesError = WesError.AccountDisabled();
				return (null, wesError);
			}

			// account expired ?
			if (token.AccountExpired)
			{
				// Expired accounts are handled like disabled ones: recorded and refused before
				// rights are computed.
				if (Sioux.IsInfo) Sioux.Warning("User '" + token.Account + "' successfully identified on device " + this.QueueId + ", but with an EXPIRED account!");
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Account Expired", "User '" + token.Account + "' could not login, account expired", token.Account);
				var wesError = WesError.AccountExpired();
				return (null, wesError);
			}

			if (Sioux.IsInfo) Sioux.Info($"User '{token.Account}' connected via {mode} on device {this.QueueId}");

			// Rights are computed only after the account checks, and the Access right is required
			// before any session is opened.
			var currentRights = ComputeUserRights(token);

			// missing access right ?
			if (!currentRights.HasRight(Rights.Access))
			{
				if (Sioux.IsWarning) Sioux.Warning("User '" + token.Account + "' was denied ACCESS to device " + this.QueueId);
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Access denied", "User '" + token.Name + "' could not login, access to the device is denied", token.Account);
				var wesError = WesError.AccessDenied("Not allowed to access this device");
				return (null, wesError);
			}

			// Optional maximum length for the full name shown on the device; null when not
			// configured.
			var fullNameMaxLen = this.WesInstance.ConfigNode.GetInt("misc/fullname-max-len");

			bool hasRight;
			// check for second auth
			var filters = this.WesInstance.SecondAuthenticationFilters;
			// Second authentication applies only to card logins. With no filter list, every card
			// user needs it; with filters, only a token that matches at least one role filter
			// does. In that case the session is not opened and the user details go back with the
			// error.
			if (mode == LoginMode.card && this.WesInstance.SecondAuthenticationEnabled)
			{
				hasRight = true;
				if (filters != null)
				{
					hasRight = false;
					foreach (var filter in filters)
					{
						// The first matching filter is enough, so the loop stops as soon as one
						// role check succeeds.
						hasRight |= this.Context.Filters.CheckRole(token, filter);
						if (hasRight) { break; }
					}
				}
				if (hasRight)
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] User[" + token.Account + "] second authentification needed redirecting user to second auth..");
					WesLoginResult loginOkAndNeedsSecondAuth = new WesLoginResult() { User = new WesDetailedUser(token, sanitizeLogin, fullNameMaxLen) };
					var wesError = WesError.SecondAuthenticationRequired();
					return (loginOkAndNeedsSecondAuth, wesError);
				}
			}

			// check jobs
			bool? hasJobs;
			// Job presence is checked only on request; otherwise hasJobs stays null and the result
			// reports false through GetValueOrDefault.
			if (needsToCheckJobsPresence)
				hasJobs = await UserHasJobs(token, ct, 1, 1);
			else
				hasJobs = null;

			// When UnblockAllAtLogin is set, hasJobs is forced to false because all jobs are
			// released further down; the Izly codes are stored on the session so
			// GetIzlyUserBalance can read them.
			await this.BeginNewSessionAsync(login, token, currentRights, this.WesInstance.UnblockAllAtLogin ? false : hasJobs, ct, izlyEmetteur, izlySupport, izlySamDevice);

			// If card, store the current card number
			if (mode == LoginMode.card)
			{
				// The card id is stored in the JSON store under "<QueueId>:CurrentCard" so
				// UnregisterCurrentCard can find it later.
				await this.StoreCurrentCardNumberAsync(login, Context.Clock.GetCurrentInstant(), ct);
			}

			var user = new WesDetailedUser(token, currentRights, sanitizeLogin, fullNameMaxLen);
			int? izlyAmount = null;

			// The Izly balance is fetched only for Izly cards while Izly support is present; it is
			// an integer amount in hundredths of the currency unit.
			if (this.Context.Izly != null & isIzlyCard)
			{
				var balance = await GetIzlyUserBalance(token.Account, ct);
				izlyAmount = balance;
			}
			else if (isIzlyCard && Sioux.IsDebug) Sioux.Debug("Izly workflow have been skipped for user: '" + user.Login + "'.");

			// Fills user.Quota from the copy account and, when quotas are enabled, adds the
			// per-type prices.
			this.AddQuotaInfos(user);

			if (izlyAmount.HasValue && izlyAmount > 0) //1€,8€
			{
				if (user.Quota is null)
				{
					if (Sioux.IsDebug) Sioux.Debug("User: '" + user.Domain + "/" + user.Login + "' quota is undefined.");
				}
				else
				{
					double izlyAmountAsDouble = izlyAmount.Value / 100d; //0.01€,0.08€
					double quotaAmount;
					double? quotaAmountRem;

					// A negative quota is a debt. For example, an amount of -2.35 gives 235 needed
					// from Izly. When the Izly balance is lower, nothing is debited; otherwise the
					// debt is settled first and the quota is re-read.
					if (user.Quota.Amount < 0)
					{
						if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account is in debit of: {user.Quota.Amount}.");

						var amountNeededForRegularization = Math.Abs((int)KTL.Round2Dec(user.Quota.Amount * 100));

						if (izlyAmount < amountNeededForRegularization)
						{
							if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' Izly available balance is not enough to rebalance the quota. Izly Balance: {izlyAmountAsDouble}. Current Quota: {user.Quota.Amount}.");
						}
						else
						{
							// Both the SAM device and the support code are read with .Value, so
							// this branch relies on both having been set.
							var quotaRebalanceRes = await this.HandleQuotaCreditWithIzly(token, user, izlySamDevice!.Value, izlySupport!.Value, ct);

							izlyAmount -= quotaRebalanceRes.IzlyAmountUsed;
							// The session's Izly amount is reduced by what the settlement used, so
							// later reads see the balance that is left.
							UpdateSession(null, null, null, izlyAmount.Value);

							//Attention : si le quota_avant -9 et izlyAmount 8 , amountNeededForRegularisation est de 900. On rajoute donc seulement 8 centimes pour atteindre -0,01
							user.Quota = this.GetQuota("copy");
						}
					}

					// The remaining Izly balance is added only to the quota snapshot sent to the
					// device. For example, an amount of 1.20 with 500 left gives 6.20. A null
					// Remaining stays null after the addition.
					var remainingIzlyAmount = izlyAmount.Value / 100d;

					quotaAmount = user.Quota.Amount + remainingIzlyAmount;

					quotaAmountRem = user.Quota.Remaining + remainingIzlyAmount;

					if (Sioux.IsDebug) Sioux.Debug($"Adding Izly amount: '{izlyAmountAsDouble}' to user: '{user.Domain}/{user.Login}'. QB: '{user.Quota.Amount}' QA: '{quotaAmount}' RB: {user.Quota.Remaining} RA: {quotaAmountRem}");
					user.Quota.Amount = quotaAmount;
					user.Quota.Remaining = quotaAmountRem;
				}
			}

			var wesLoginResult = new WesLoginResult
			{
				HasJobs = hasJobs.GetValueOrDefault(),
				User = user,
			};

			// A billing-code failure blocks login only when "billingcode/bcmandatory" is true;
			// otherwise it is logged and the login goes on without codes.
			if (this.WesInstance.CodeEnabled)
			{
				WesBillingCode? wesBillingCode = null;
				try
				{
					wesBillingCode = await this.ComputeBillingCode(token, ct);
					CodeMandatory = wesBillingCode?.BillingCodeMandatory ?? false;
				}
				catch (Exception ex)
				{
					if (Sioux.IsWarning) Sioux.Warning("Could not retrieve analytical code for user '"+token.Account+"' on device "+this.QueueId+" because of " + ex.Message);
					if (this.WesInstance.ConfigNode.GetBoolean("billingcode/bcmandatory", false))
					{
						var error = WesError.ConfigError(ex.Message);
						return (null, error);
					}
				}
				if (wesBillingCode != null)
				{
					wesLoginResult.CodeList = wesBillingCode.CodeList;
					wesLoginResult.BillingCode = token.Code;
					wesLoginResult.BillingCodeFormat = wesBillingCode.BillingCodeFormat;
					// A None select mode is sent as null, so the device shows no code selection.
					wesLoginResult.BillingCodeSelectMode = wesBillingCode.BillingCodeSelectMode == BillingCodeSelectionMode.None ? null : wesBillingCode.BillingCodeSelectMode.ToString();
					wesLoginResult.BillingCodeMandatory = wesBillingCode.BillingCodeMandatory;
				}
			}

			// With UnblockAllAtLogin, PayAndUnblockAll runs in the background so the device gets
			// its login reply first, and HasJobs is reported as false.
			if (
				this.WesInstance.UnblockAllAtLogin)
			{
				// let the mp reply to login while the unblock all occurs
				_ = Task.Run(async () => {
					// The background task still observes the login's cancellation token; only its
					// scheduling uses CancellationToken.None.
					var res = await PayAndUnblockAll(ct);
					if (Sioux.IsInfo && res != null)
					{
						Sioux.Info($"print all at login, report : {res}");
					}
				}, CancellationToken.None);
				wesLoginResult.HasJobs = false;
			}

			return (wesLoginResult, null);
		}

		/// <summary>
		/// Opens the session through OpenSession, counts a WES authentication in the performance
		/// counters, then tells the queue usage manager, when there is one, that the user used this
		/// queue.
		/// </summary>
		public virtual async Task BeginNewSessionAsync(string userId, Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct)
		{
			Contract.Requires(userId != null && userToken != null);

			if (Sioux.IsProfile) Sioux.Profile("BeginNewSession called for user " + userId + " on queue " + this.QueueId);

			this.OpenSession(userId, userToken, userRights, hasJobs);

			Context.PerfCounters.StatsWesAuth?.Inc();

			// A missing usage manager yields a completed task, so the await is a no-op.
			await (this.Context.QueueUsageManager?.QueueUsed(userToken, this.QueueId, null, ct) ?? Task.CompletedTask);
		}

		/// <summary>
		/// Opens the session first, then stores the Izly codes and any extra amount on it, so the
		/// values attach to the new session rather than the previous one.
		/// </summary>
		public virtual async Task BeginNewSessionAsync(string userId, Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct, int? izlyTransmitterCode, int? izlySupportCode, int? izlySamDevice, int? izlyExtraAmount = default)
		{
			await this.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct);
			UpdateSession(izlyTransmitterCode, izlySupportCode, izlySamDevice, izlyExtraAmount);
		}

		/// <summary>
		/// Ends the user session: any Izly session is only marked for disposal, no earlier than one
		/// minute from now, then the session is cleared and the stored current card number is
		/// deleted.
		/// </summary>
		public virtual async Task EndCurrentSessionAsync(CancellationToken ct)
		{
			if (this.Context.Izly != null && this.UserToken != null)
			{
				if (this.Context.Izly.IzlyManager.TryGetValue(this.UserToken.Account, out var izlySessionInfos))
				{
					if (Sioux.IsDebug) Sioux.Debug("EndCurrentSessionAsync: IzlySession found for user: '" + this.UserToken?.Account + "'");

					// The Izly session is not removed at once; ShouldBeDisposed together with
					// DisposeNotBefore leave it available for one more minute.
					izlySessionInfos.ShouldBeDisposed = true;
					izlySessionInfos.DisposeNotBefore = this.Context.Clock.GetCurrentInstant().Plus(Duration.FromMinutes(1));
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("EndCurrentSessionAsync: Failed to find an IzlySession for user: '" + this.UserToken?.Account + "'");
				}
			}

			ClearSession();

			// Clear current card on logoff.
			await this.ClearCurrentCardNumber(ct);
		}

		#endregion

		#region Self registration and login...

		/// <summary>
		/// Authenticates without opening a session and reports the outcome as a UserLoginResult
		/// code: "malformed_pin_code", "malformed_puk_code", "login_failed", "missing_pincode",
		/// "config_error", "invalid_input" or "database_unavailable". The token is registered only
		/// on success. Most failures are also recorded as authentication issues for the queue.
		/// </summary>
		public async Task<UserLoginResult> TryLoginUser(LoginMode mode, string login, string? password, string? domain, string? hostAddress, CancellationToken ct)
		{
			Contract.NotNull(login);

			ThrowIfDisposed();
			if (mode == LoginMode.loginpwd && password == null) throw new ArgumentNullException(nameof(password));
			ct.ThrowIfCancellationRequested();

			var token = Token.Create(this.Culture);

			// PIN logins must parse as a number, e.g. "1234" passes and "12a4" fails; this check
			// runs before any directory is contacted.
			if (mode == LoginMode.pin && !double.TryParse(login, out _))
			{
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, (mode == LoginMode.pin ? "PIN" : "PUK") + " Login failed", "The " + (mode == LoginMode.pin ? "PIN" : "PUK") + " code '" + login+ "' cannot be processed, this mode only allows digital characters");
				return UserLoginResult.Failed(token, "malformed_pin_code");
			}
			// A PUK code is first resolved to a user in the keyboard domain; login and domain are
			// then replaced by that user and directory, and the rest of the method authenticates
			// that account.
			if (mode == LoginMode.puk)
			{
				// getting user from puk code
				if (!this.TryGetUserFromPUK( domain: this.WesInstance.KeyboardDomain, value: login, out var aliasedLogin, out var aliasedDir, out var error))
				{
					if (error != null)
					{
						// A malformed code is recognised by an ArgumentException whose ParamName
						// is "pukCode" and whose message contains "Malformed PUK Code"; any other
						// error marks the token as failed.
						if(error is ArgumentException { ParamName: "pukCode" } apex && apex.Message.Contains("Malformed PUK Code"))
						{
							this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "PUK Login failed", "No match for PUK code '" + login + "'");
							return UserLoginResult.Failed(token, "malformed_puk_code");
						}
						else
						{
							this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "PUK Login failed", "Internal error occurred while trying to get user from PUK code. [" + error.GetType().Name + "] " + error.Message);
							token.Failed(error);
							return UserLoginResult.Failed(token, "login_failed");
						}
					}

					if (Sioux.IsWarning) Sioux.Warning("Could not get user from puk '" + login + "' on device " + this.QueueId);
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "PUK Login failed", "No match for PUK code '" + login + "'");
					return UserLoginResult.Failed(token, "login_failed");
				}
				login = aliasedLogin;
				domain = aliasedDir.Id;
			}
			// fix domain


			if (string.IsNullOrEmpty(domain))
				domain = mode == LoginMode.card ? this.WesInstance.CardDomain : this.WesInstance.KeyboardDomain;

			// The token records the queue so later accounting and rights checks can see where the
			// login happened.
			token.Queue = this.Queue.Id;

			if (hostAddress != null)
			{
				// The device address is recorded as both the DNS name and the IP of the token.
				token.DNS = token.IP = hostAddress;
			}

			try
			{
				// login
				var passwordToCheck = (mode == LoginMode.loginpin || mode == LoginMode.loginprintpass) ? null : password;
				// For loginpin and loginprintpass the directory login runs without a password
				// check, because the code is validated separately below; otherwise the password is
				// checked when one is given.
				if (!this.Context.Authentication.Login(token, passwordToCheck != null ? LoginOptions.CheckPassword : LoginOptions.None, login, domain, passwordToCheck))
				{
					var msg = ((mode == LoginMode.card)?"CARD":"KEYB") + " Login failed";
					if (token.ErrorOccured)
					{
						Sioux.Error("User login error for " + domain + "\\" + login + " on device " + this.QueueId);

						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, msg, token.Error != null ? token.Error.Message : "An error occurred while trying to login the user '" + login + "' in the directory '" + domain + "'");
					}
					else if (mode == LoginMode.card || this.WesInstance.KeyboardMode != "PUK" || !this.WesInstance.AuthPUKEnabled)
					{
						// A failed login with no token error is logged and recorded unless the
						// login is a keyboard login on an instance in PUK keyboard mode with PUK
						// authentication enabled.
						Sioux.Warning("User login failed for " + domain + "\\" + login + " on device " + this.QueueId);

						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, msg, domain + "\\" + login);
					}
					return UserLoginResult.Failed(token, "login_failed");
				}

				// check password code
				if (mode == LoginMode.loginpin)
				{
					// The PIN code is checked against the authenticated token; only Valid
					// continues, and each other result maps to its own failure code.
					var result = await this.Context.Directories.ValidatePinCodeAsync(token, password, false, ct);
					switch (result)
					{
						case CodeValidationResult.Valid:
						{
							break;
						}
						case CodeValidationResult.MissingCode:
						{
							return UserLoginResult.Failed(token, "missing_pincode");
						}
						case CodeValidationResult.ConfigError:
						{
							return UserLoginResult.Failed(token, "config_error");
						}
						case CodeValidationResult.MissingInput:
						{
							return UserLoginResult.Failed(token, "invalid_input");
						}
						case CodeValidationResult.DatabaseUnavailable:
						{
							return UserLoginResult.Failed(token, "database_unavailable");
						}
						default:
						{
							return UserLoginResult.Failed(token, "login_failed");
						}
					}
				}
				// Print pass codes use the same mapping as PIN codes, including "missing_pincode"
				// for a missing code.
				if(mode == LoginMode.loginprintpass)
				{
					var result = await this.Context.Directories.ValidatePrintPassAsync(token, password, false, ct);
					switch (result)
					{
						case CodeValidationResult.Valid:
						{
							break;
						}
						case CodeValidationResult.MissingCode:
						{
							return UserLoginResult.Failed(token, "missing_pincode");
						}
						case CodeValidationResult.ConfigError:
						{
							return UserLoginResult.Failed(token, "config_error");
						}
						case CodeValidationResult.MissingInput:
						{
							return UserLoginResult.Failed(token, "invalid_input");
						}
						case CodeValidationResult.DatabaseUnavailable:
						{
							return UserLoginResult.Failed(token, "database_unavailable");
						}
						default:
						{
							return UserLoginResult.Failed(token, "login_failed");
						}
					}
				}
			}
			catch (Exception ex) when(!ex.IsFatalError())
			{
				// Non-fatal exceptions never escape: a SecurityException with an inner exception
				// is logged as a driver error, one without an inner exception as a queue-level
				// login failure, and any other exception as a driver error; all return
				// "login_failed".
				var msg = ((mode == LoginMode.card) ? "CARD" : "KEYB") + " Login failed";
				if (ex is SecurityException)
				{
					if (ex.InnerException != null)
					{
						Sioux.Error("User login error for " + domain + "\\" + login + " on device " + this.QueueId, ex.InnerException);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, msg, "Internal error: "+ex.Message);
					}
					else
					{
						Sioux.Warning("User login failed for " + domain + "\\" + login + " on device " + this.QueueId + ": "+ex.Message);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, msg, ex.Message);
					}
				}
				else
				{
					Sioux.Error("User login error for " + domain + "\\" + login + " on device " + this.QueueId, ex);
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, msg, "Internal error: " + ex.Message);
				}
				return UserLoginResult.Failed(token, "login_failed");
			}

			// ok!
			this.Context.Authentication.RegisterToken(token);

			// Reached only when the directory login and any code check succeeded, after the token
			// was registered with authentication.
			return UserLoginResult.Ok(token);
		}

		/// <summary>
		/// Self-registration using a PIN code for the target account.
		/// </summary>
		public Task<(bool Success,string Message)> SelfRegLoginPIN(string cardId, string login, string pinCode, CancellationToken ct)
			=> SelfRegLoginCode("PIN", cardId, login, pinCode, ct);

		/// <summary>
		/// Self-registration using a print pass code for the target account.
		/// </summary>
		public Task<(bool Success,string Message)> SelfRegLoginPrintPass(string cardId, string login, string printPass, CancellationToken ct)
			=> SelfRegLoginCode("PRINTPASS", cardId, login, printPass, ct);

		public async Task<(bool Success,string Message)> SelfRegLoginCode(string codeType, string cardId, string login, string code, CancellationToken ct)
		{
			if (string.IsNullOrEmpty(codeType) || string.IsNullOrEmpty(login) || string.IsNullOrEmpty(code))
			{
				return (false, string.Empty);
			}

			var now = DateTime.Now;

			// get entry authority
			var queueDirectory = this.Context.Directories[this.WesInstance.CardDomain];
			// The card domain's directory is the registration source; without it the configuration
			// is incomplete and nothing is registered.
			if (queueDirectory is null)
			{

				var queueDirectoryErrorMessage = "Invalid configuration, source directory is missing";
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Invalid configuration, source directory is missing");
				if (Sioux.IsError) Sioux.Error(queueDirectoryErrorMessage);
				return (false, queueDirectoryErrorMessage);
			}

			if (string.IsNullOrEmpty(queueDirectory.AliasedDirectory))
			{
				var queueAliasedDirErrorMessage = "Invalid configuration, target directory is missing for source directory '" + queueDirectory.Id+ "'";
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", queueAliasedDirErrorMessage);
				if (Sioux.IsError) Sioux.Error(queueAliasedDirErrorMessage);
				return (false, queueAliasedDirErrorMessage);
			}
			// determine alias dir where we have rign to login
			var aliasDirToLoginOn = queueDirectory.AliasedDirectory;

			var loginSplitAt = login.IndexOf('\\');
			if (loginSplitAt >= 0)
			{
				aliasDirToLoginOn = login.Substring(0, loginSplitAt).ToUpperInvariant();
				login = login[(loginSplitAt + 1)..];
			}

			// check login
			var token = Token.Create(this.Culture);
			try
			{

				// No password is checked here; the PIN or print pass code below is what proves
				// ownership of the account.
				if (!this.Context.Authentication.Login(token, LoginOptions.None, login, aliasDirToLoginOn, null))
				{
					if (Sioux.IsError) Sioux.Error("Self registration error: login or password is invalid");
					if (token.ErrorOccured)
					{
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", token.Error?.Message ?? "Failed to link card '" + cardId + "'. An error occurred while trying to login the user '" + login + "' in the directory '" + queueDirectory.AliasedDirectory + "'");
					}
					else
					{
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Self registration error", "Failed to link card '" + cardId + "'. Login or password is invalid in the directory '" + queueDirectory.AliasedDirectory + "'");
					}
					var msg = "Login failed";
					return (false, msg);
				}

				if (codeType == "PIN")
				{
					// check pin
					var result = await this.Context.Directories.ValidatePinCodeAsync(token, code, false, ct);
					// The failure message is the enum name of the validation result, e.g.
					// "MissingCode".
					if (result != CodeValidationResult.Valid)
					{
						return (false, result.ToString());
					}
				}
				else if (codeType == "PRINTPASS")
				{
					// check print pass code
					var result = await this.Context.Directories.ValidatePrintPassAsync(token, code, false, ct);
					if (result != CodeValidationResult.Valid)
					{
						return (false, result.ToString());
					}
				}
				else
				{
					if (Sioux.IsError) Sioux.Error("Self registration error: invalid code type " + codeType);
				}
			}
			catch (Exception ex)
			{
				if (ex is SecurityException)
				{
					if (ex.InnerException != null)
					{
						string msg = "A system error occurred, please try later.";
						if (Sioux.IsError) Sioux.Error(msg, ex);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "'. Internal error: '" + ex.Message + "'");
						return (false, msg);
					}
					else
					{
						var msg = "User Not found.";
						if (Sioux.IsError) Sioux.Error(msg);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "' because '" + ex.Message + "'");
						return (false, msg);
					}
				}
				else
				{
					var msg = "A system error occurred, please try later.";
					if (Sioux.IsError) Sioux.Error(msg, ex);
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "'. Internal error: '" + ex.Message + "'");
					return (false, msg);
				}
			}

			// The card is bound to the name and domain that the directory returned in the token,
			// not to the text that was typed.
			if (!DoSelfReg(queueDirectory, cardId, token.Name, token.Domain, null, null, this.Queue, out var msg2))
			{
				if (Sioux.IsError) Sioux.Error(msg2);
				return (false, msg2);
			}

			// Notification runs only after a successful registration; its own failures are logged
			// and never affect the result.
			this.NotifyUserOnSelfReg(login, queueDirectory.AliasedDirectory, cardId, now, token);

			// ok, successful
			return (true, null)!;
		}

		/// <summary>
		/// The self-registration function will attempt to register the user inputed card in the specified
		/// authority. It does so by first verifying that the logon and password are valid as well with the
		/// platform. Then the card ID, the login and the password are passed to the authority's selfreg
		/// function along with the name of the directory.
		/// </summary>
		/// <param name="cardId"></param>
		/// <param name="login"></param>
		/// <param name="password"></param>
		/// <param name="errMsg"></param>
		/// <returns></returns>
		public bool SelfReg(string cardId, string login, string password, [NotNullWhen(false)] out string? errMsg)
		{
			// errMsg starts as empty and is replaced on each failure path; success returns true
			// with errMsg still empty.
			errMsg = string.Empty;
			if (String.IsNullOrEmpty(login) || String.IsNullOrEmpty(password))
			{
				errMsg = String.IsNullOrEmpty(login) ? "Login is required" : "Password is required";
				return false;
			}

			var now = DateTime.Now;

			// get Authority from queue
			var queueDirectory = this.Context.Directories[this.WesInstance.CardDomain];
			if (queueDirectory is null)
			{
				errMsg = "Invalid configuration, source directory is missing";
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", errMsg);
				if (Sioux.IsError) Sioux.Error("SelfReg of card '" + cardId + "' failed for '" + login + "' on " + this.QueueId + ": CARD directory '" + this.WesInstance.CardDomain + "' is unknown");
				return false;
			}

			if (string.IsNullOrEmpty(queueDirectory.AliasedDirectory))
			{
				errMsg = "Invalid configuration, target directory is missing for source directory '" + queueDirectory.Id + "'";
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", errMsg);
				if (Sioux.IsError) Sioux.Error(errMsg);
				if (Sioux.IsError) Sioux.Error("SelfReg of card '" + cardId + "' failed for '" + login + "' on " + this.QueueId + ": TARGET directory '" + queueDirectory.AliasedDirectory + "' is unknown");
				return false;
			}

			// Get the authority for logon the user.
			var aliasDir = queueDirectory.AliasedDirectory;
			Token? token;
			var offset = login.IndexOf('\\');
			if (offset >= 0)
			{
				aliasDir = login.Substring(0, offset).ToUpperInvariant();
				login = login[(offset + 1)..]; // remove from login
			}

			token = Token.Create(this.Culture);

			try
			{
				// Logon directly as the credentials to logon is not the same as user's card
				if (!this.Context.Authentication.Login(token, LoginOptions.CheckPassword, login, aliasDir, password))
				{
					// A refused login sets a message for the device and records the issue, as a
					// driver error when the token carries an error and as a queue error otherwise.
					if (Sioux.IsError) Sioux.Error("Self registration error: login or password is invalid");
					if (token.ErrorOccured)
					{
						errMsg = "A logical error occurred while link the card to the specified account";
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", token.Error?.Message ?? "Failed to link card '" + cardId + "'. An error occurred while trying to login the user '" + login + "' in the directory '" + queueDirectory.AliasedDirectory + "' on device " + this.QueueId);
					}
					else
					{
						errMsg = "The target account was not found";
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Self registration error", "Failed to link card '" + cardId + "'. Login or password is invalid in the directory '" + queueDirectory.AliasedDirectory + "'");
					}
					return false;
				}
			}
			catch (Exception e)
			{
				if (e is SecurityException)
				{
					if (e.InnerException != null)
					{
						errMsg = "An error occurred while link the card to the specified account";
						if (Sioux.IsError) Sioux.Error("Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "' on device " + this.QueueId, e.InnerException);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "'. Internal error: '" + e.Message + "'");
						return false;
					}
					else
					{
						errMsg = "The target account was not found";
						if (Sioux.IsError) Sioux.Error("Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "' on device " + this.QueueId + ": [" + e.GetType().Name + "] " + e.Message);
						this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "' because '" + e.Message + "'");
						return false;
					}
				}
				else
				{
					errMsg = "A system error occurred while link the card to the specified account";
					if (Sioux.IsError) Sioux.Error("Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "' on device " + this.QueueId, e);
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Failed to link card '" + cardId + "' in the directory '" + queueDirectory.AliasedDirectory + "'. Internal error: '" + e.Message + "'");
					return false;
				}
			}

			// perform self registration
			if (!DoSelfReg(queueDirectory, cardId, token.Name, token.Domain, null, null, this.Queue, out errMsg))
			{
				// DoSelfReg sets errMsg on failure; non-fatal exceptions other than
				// ArgumentException are rethrown by DoSelfReg and leave this method.
				if (Sioux.IsError) Sioux.Error(errMsg);
				return false;
			}

			this.NotifyUserOnSelfReg(login, queueDirectory.AliasedDirectory, cardId, now, token);

			// ok
			return true;
		}

		/// <summary>
		/// Links a card to the user found by a PUK code in the card domain. aliasUser and
		/// aliasDirId report who was found even when a later step fails. Registration also requires
		/// the card directory to allow self-registration.
		/// </summary>
		public bool SelfReg(string cardId, string pukCode, out string aliasUser, out string aliasDirId)
		{
			var now = DateTime.Now;

			// get Authority from queue
			var cardDomain = this.WesInstance.CardDomain;
			var queueDirectory = this.Context.Directories[cardDomain];
			if (queueDirectory is null)
			{
				if (Sioux.IsError) Sioux.Error("Invalid configuration, source directory is missing on device " + this.QueueId);
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Invalid configuration, source directory is missing");
				aliasUser = null!;
				aliasDirId = null!;
				return false;
			}

			// use PUK code to look-up for user
			if (!this.TryGetUserFromPUK(cardDomain, pukCode, out aliasUser, out var aliasDir, out var error))
			{
				// aliasDirId is null when no directory was resolved by the lookup.
				aliasDirId = aliasDir?.Id!;
				if (error != null)
				{
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "Failed to link card '" + cardId + "'. Internal error: '" + error.Message + "'");
					return false;
				}
				else
				{
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Queue, "Self registration error", "Failed to link card '" + cardId + "'. No match for PUK code '" + pukCode + "' on device " + this.QueueId + ".");
					// Only the no-match case reports an error to the device; directory errors are
					// recorded as driver issues without changing the device message.
					NotifyDeviceError("PUK code is invalid");
				}
				return false;
			}
			aliasDirId = aliasDir.Id;
			// The PUK lookup can succeed while the card directory still forbids self-registration,
			// so this is checked separately before registering.
			if (!queueDirectory.CanSelfRegUsers)
			{
				if (Sioux.IsError) Sioux.Error("Directory " + queueDirectory.Id + " can't do selfReg. Please check your configuration on device " + this.QueueId + ".");
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(this.Queue, FailureCode.SystemError, FailureType.Driver, "Self registration error", "The directory '" + queueDirectory.Id + "' can't do selfReg. Please check your configuration");
				return false;
			}

			if (!this.DoSelfReg(queueDirectory, cardId, aliasUser, aliasDirId, null, null, this.Queue, out var errMsg))
			{
				if (Sioux.IsError) Sioux.Error(errMsg);
				return false;
			}

			// No token is passed, so NotifyUserOnSelfReg logs the user in itself when it needs an
			// e-mail address.
			this.NotifyUserOnSelfReg(aliasUser, queueDirectory.AliasedDirectory, cardId, now);

			// ok, successful
			return true;
		}
		/// <summary>
		/// get a user from a PUK code in the given domain
		/// </summary>
		/// <param name="domain"></param>
		/// <param name="value"></param>
		/// <param name="aliasedUser"></param>
		/// <param name="aliasedDir"></param>
		/// <param name="error"></param>
		/// <returns></returns>
		public bool TryGetUserFromPUK(string domain, string value, [MaybeNullWhen(false)] out string aliasedUser, [MaybeNullWhen(false)] out UserDirectory aliasedDir, out Exception? error)
		{
			// Finds the user that owns a PUK code. The search runs in the domain's aliased
			// directory, or in the domain itself when it has no alias and can search PUK codes. It
			// returns false with error null only when nothing matched, and false with an error for
			// configuration or search failures.
			aliasedUser = string.Empty;
			aliasedDir = null;
			error = null;

			var userDirectory = this.Context.Directories[domain];
			if (userDirectory is null)
			{
				var msg = "Invalid configuration, source directory is missing";
				if (Sioux.IsError) Sioux.Error(msg);
				error = new InvalidOperationException(msg);
				return false;
			}
			// Without an aliased directory, the domain itself must support PUK searches, otherwise
			// the call fails with a configuration error.
			if (userDirectory.AliasedDirectory == null)
			{
				if(!userDirectory.CanSearchPukCodes)
				{
					var msg = "Target directory for '" + userDirectory.Id + "' is missing. Instance directory can't search user by PUK code on device " + this.QueueId + ".";
					if (Sioux.IsAudit) Sioux.Audit(msg, false);
					error = new InvalidOperationException(msg);
					return false;
				}
				aliasedDir = userDirectory;
			}
			else
			{
				// With an aliased directory, that directory must exist locally and support PUK
				// searches.
				aliasedDir = this.Context.Directories[userDirectory.AliasedDirectory];
				if (aliasedDir is null)
				{
					var msg = "Invalid configuration, target directory for directory '" + userDirectory.Id + "' is missing on device " + this.QueueId;
					if (Sioux.IsError) Sioux.Error(msg);
					error = new InvalidOperationException(msg); 
					return false;
				}
				if (!aliasedDir.CanSearchPukCodes)
				{
					var msg = "The directory '" + aliasedDir.Id + "' doesn't allow searching by PUK code on device " + this.QueueId + ".";
					if (Sioux.IsError) Sioux.Error(msg);
					error = new InvalidOperationException(msg);
					aliasedDir = null;
					return false;
				}
			}

			try
			{
				// look for the user
				var user = aliasedDir.SearchByPukCodes(value, out var foundSourceDirId);

				// An empty result is a plain no-match: false with no error, which callers report
				// as an invalid code.
				if (string.IsNullOrEmpty(user))
				{
					if (Sioux.IsWarning) Sioux.Warning("No match for PUK code '" + value + "' on " + this.Queue.Id);
					return false;
				}

				// The search may report the user in a different source directory; the result
				// switches to that directory, which must also be known locally.
				if (foundSourceDirId != null && aliasedDir.Id != foundSourceDirId)
				{

					aliasedDir = this.Context.Directories[foundSourceDirId];
					if (aliasedDir is null)
					{
						aliasedUser = null;
						error = new InvalidOperationException("PUK code belong to user " + foundSourceDirId + "\\" + user + " was found, but this directory is not known locally.");
						return false;
					}
				}
				aliasedUser = user;
				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning("PUK code search failed for " + value + " on " + this.Queue.Id + ": [" + e.GetType().Name + "] " + e.Message);
				aliasedUser = null;
				aliasedDir = null;
				error = e;
				return false;
			}
		}

		/// <summary>
		/// Effectue l'enregistrement d'une nouvelle carte auprès d'un utilisateur
		/// </summary>
		public bool DoSelfReg(UserDirectory directory, string cardId, string aliasUser, string? aliasDomain, string? aliasPassword, string? aliasCode, PrinterQueue registeringQueue, [NotNullWhen(false)] out string? errorMsg)
		{
			// Registers cardId to aliasUser in the given directory through its self-registration
			// authority, then marks the device successful and stores the card as current. errorMsg
			// is null on success. An ArgumentException returns false with a message, and other
			// non-fatal exceptions are recorded, then rethrown.
			Contract.NotNull(cardId);

			var origCardId = cardId;
			var convertedCard = false;
			var currentCardFormat = this.WesInstance.CardFormat;

			// The card number is converted only when a card format is configured and ApplyFormat
			// is true; both branches register the converted id.
			if (!string.IsNullOrWhiteSpace(currentCardFormat) && this.ApplyFormat)
			{
				var (cardId2, izlyTransmitterCode, izlySupportCode) = AuthManager.ConvertCardNumberToCardId(cardId, WesInstance.CardFormat);
				if (this.Context.Izly != null && this.WesInstance.CardFormat == "izly" && cardId.Length == 32)
				{
					convertedCard = true;
					cardId = cardId2;
				}
				else
				{
					cardId = cardId2;
				}
			}

			errorMsg = null;

			// Only directories whose authority supports self-registration can store a card link;
			// others fail with a message.
			if (directory.Authority is not ISelfRegistrableAuthority authority)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[queueId=" + this.QueueId + ",instanceId=" + this.WesInstance.Id + "] could not cast directory[" + directory.Id + "]'s authauroty to selfRegistrableAuthority, probably wrong directory type...");
				errorMsg = "Directory " + directory.Id + " cannot perform SelfReg...";
				return false;
			}

			// Logins are stored lower-cased, so the same account always produces the same entry.
			aliasUser = aliasUser.ToLowerInvariant();

			if (aliasDomain != null && !String.Equals(aliasDomain, directory.AliasedDirectory, StringComparison.OrdinalIgnoreCase))
			{
				aliasUser = aliasDomain.ToUpperInvariant() + "\\" + aliasUser.ToLowerInvariant();
			}

			try
			{
				// The entry is added with DateTime.MaxValue as its date argument, renewDate and
				// checkRequested both false, and the registering queue's id.
				authority.AddSelfRegistrationEntry(directory, cardId, aliasUser, aliasPassword, aliasCode, registeringQueue.Id, DateTime.MaxValue, renewDate: false, checkRequested: false);
			}
			catch (ArgumentException ex)
			{
				// An ArgumentException on the alias user or login parameter is reported as the
				// user already having an active card; other argument errors keep the exception
				// message.
				if (String.Equals(ex.ParamName, nameof(aliasUser), StringComparison.OrdinalIgnoreCase) || String.Equals(ex.ParamName, "login", StringComparison.OrdinalIgnoreCase))
				{
					errorMsg = "Failed to link card '" + cardId + "'. The user '" +  aliasUser + "' already has an active card in the directory '" + directory.Id + "'.";
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(registeringQueue, FailureCode.SystemError, FailureType.Queue, "Self registration error", errorMsg, directory.Id + "\\" +  aliasUser);
				}
				else
				{
					errorMsg = "Failed to link card '" + cardId + "' to the user '" +  aliasUser + "' in the directory '" + directory.Id + "' because '" + ex.Message + "'";
					this.Context.Statistics.FailureSafeAddAuthenticationIssue(registeringQueue, FailureCode.SystemError, FailureType.Driver, "Self registration error", errorMsg, directory.Id + "\\" + aliasUser);
				}
				NotifyDeviceError(ex.Message);
				return false;
			}
			catch (Exception ex) when(!ex.IsFatalError())
			{
				NotifyDeviceError(ex.Message);
				errorMsg = "Failed to link card '" + cardId + "' to the user '" + aliasUser + "' in the directory '" + directory.Id + "'. Internal error: '" + ex.Message + "'";
				this.Context.Statistics.FailureSafeAddAuthenticationIssue(registeringQueue, FailureCode.SystemError, FailureType.Driver, "Self registration error", errorMsg, directory.Id + "\\" + aliasUser);
				// The device error and the statistic are recorded before the exception is rethrown
				// to the caller.
				throw;
			}

			// A success clears the device error and stores the converted card id as the current
			// card.
			if (Sioux.IsAudit) Sioux.Audit("Successfully registered card '" + cardId + "' with user " + directory.Id + "\\" + aliasUser, false);
			NotifyDeviceSuccess();
			this.StoreCurrentCardNumber(cardId, this.Context.Clock.GetCurrentInstant());

			if (convertedCard)
				cardId = origCardId;

			return true;
		}

		/// <summary>
		/// Removes the current card's registration from the connected user. It requires a connected
		/// user, reads the card number stored at login or registration, checks that the number is
		/// among the user's self-registration entries, then removes it and resets the user's
		/// directory cache so the change is seen at once.
		/// </summary>
		public async Task<bool> UnregisterCurrentCard(CancellationToken ct)
		{
			if (this.UserToken == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot unregister current card, no user is currently connected...");
				return false;
			}

			// Get info from storage
			var (cardNumber, date) = await GetCurrentCardNumber(ct);

			// The stored card number can be null when nothing was stored; it then matches no entry
			// and the method returns false.
			if (Sioux.IsInfo) Sioux.Info($"Trying to unregister current card with id={cardNumber} from currentUser={this.UserToken}");

			// Get the directory object from the jsondb / xml
			var directory = this.Context.Directories.GetDirectory(this.WesInstance.CardDomain, false);
			// The card domain directory must exist and have a self-registrable authority,
			// otherwise nothing is removed.
			if (directory?.Authority is not ISelfRegistrableAuthority authority)
			{
				if (Sioux.IsWarning) Sioux.Warning("Cannot unregister current card, card domain " + this.WesInstance.CardDomain + " not found, or not a card directory");
				return false;
			}

			// Check that the card id is linked to the user.
			var entries = authority.ListSelfRegistrationEntries(directory, this.UserToken.Name);
			// Each entry's "crdCARDID" value is compared exactly with the stored number; the loop
			// stops at the first match.
			var found = false;
			foreach (var entry in entries)
			{
				var id = entry.Get<string>("crdCARDID");
				if (id == cardNumber)
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Cannot unregister card with id={cardNumber}, not found for user={this.UserToken}");
				return false;
			}

			// Unregister it
			authority.RemoveSelfRegistrationEntry(directory, cardNumber);

			// Request instant refresh of user entry
			directory.ResetUserCache(this.UserToken.Name);

			// True only after the entry was removed and the cache reset.
			return true;
		}

		/// <summary>
		/// Stores the card id and instant under "&lt;QueueId&gt;:CurrentCard"; a missing JSON store
		/// makes this a completed no-op.
		/// </summary>
		public Task StoreCurrentCardNumberAsync(string cardNumber, Instant date, CancellationToken ct)
		{
			return this.Context.JsonDbQueues?.SetAsync(this.QueueId + ":CurrentCard", new { CardId = cardNumber, Date = date }, ct) ?? Task.CompletedTask;
		}

		/// <summary>
		/// Synchronous variant of StoreCurrentCardNumberAsync; DoSelfReg uses it.
		/// </summary>
		public void StoreCurrentCardNumber(string cardNumber, Instant date)
		{
			this.Context.JsonDbQueues?.Set(this.QueueId + ":CurrentCard", new { CardId = cardNumber, Date = date });
		}

		/// <summary>
		/// Deletes the "&lt;QueueId&gt;:CurrentCard" entry; a completed task when there is no JSON
		/// store.
		/// </summary>
		public Task ClearCurrentCardNumber(CancellationToken ct)
		{
			return this.Context.JsonDbQueues?.DeleteAsync(this.QueueId + ":CurrentCard", ct) ?? Task.CompletedTask;
		}

		/// <summary>
		/// Returns (null, null) when there is no store or no entry; otherwise the stored card id
		/// and instant.
		/// </summary>
		public async Task<(string? CardNumber, Instant? Date)> GetCurrentCardNumber(CancellationToken ct)
		{
			var current = await (this.Context.JsonDbQueues?.GetAsync<JsonObject?>(this.QueueId + ":CurrentCard", ct) ?? Task.FromResult<JsonObject?>(null));
			if (current is null) return (null, null);

			return (current.Get<string>("CardId"), current.Get<Instant>("Date"));
		}

		#endregion Self registration and login...

		/// <summary>
		/// Returns the token used for anonymous access. When the instance names an anonymous
		/// account, it tries a real login for that account, split as "DOMAIN\account" when a
		/// backslash is present, from the queue's IP. Otherwise, or on failure, it builds a local
		/// anonymous token carrying the given password.
		/// </summary>
		public async Task<Token> GetAnonymousTokenForThisQueue(string? password, CancellationToken ct)
		{
			Token? token;
			string? domain;

			var anonymousAccount = this.WesInstance.AnonymousAccount;
			if (!string.IsNullOrEmpty(anonymousAccount))
			{
				domain = null;

				var slashIndex = anonymousAccount.IndexOf('\\');
				if (slashIndex >= 0)
				{
					domain = anonymousAccount.Substring(0, slashIndex);
					anonymousAccount = anonymousAccount[(slashIndex + 1)..];
				}

				// With no backslash the domain stays null, so TryLoginUser falls back on the
				// keyboard domain.
				var loginResult = await this.TryLoginUser(LoginMode.login, anonymousAccount!, null, domain, this.Queue.IpAddress, ct);
				string? message;

				if (loginResult.IsSuccess(out token, out message))
				{
					return token;
				}
			}

			// Create local anonymous token
			token = Token.Create(this.Culture);

			// GetUserJobsSorted returns no jobs for an anonymous token without a password, so the
			// password stored here decides whether the anonymous user can list jobs.
			token.Queue = this.Queue.Id;
			token.IsAnonymous = true;
			token.IsAdmin = false;
			token.Password = password;

			token.Account = "NULL://ANONYMOUS";
			token.Domain = "";
			token.Name = "anonymous";

			token.FullName = "Anonymous";
			token.EMail = string.Empty;

			return token;
		}

		/// <summary>
		/// Builds an unregistered token in the "$QUEUES" domain named after this queue; IsAdmin
		/// stays false because its rights come from ComputeAdminRights.
		/// </summary>
		public Token CreateLocalAdminToken()
		{
			var token = Token.Create(this.Culture);

			token.Queue = this.Queue.Id;
			token.IsAnonymous = false;
			token.IsAdmin = false;

			token.Domain = "$QUEUES";
			token.Name = this.Queue.Id;

			token.Account = "$QUEUES\\" + Queue.Id;

			token.FullName = this.Queue.Name;

			return token;
		}

		/// <summary>
		/// True when the token passes the "$ROLE_ADMINQUEUES" role check.
		/// </summary>
		public bool CheckAdminQueue(Token token)
		{
			return this.Context.Filters.RolesCheck(token, "$ROLE_ADMINQUEUES", true);
		}

		/// <summary>
		/// Resolves the user's home folder: the token's own HomeFolder first, otherwise the
		/// instance base path with $LOGIN, $DOMAIN and $FULLNAME replaced, then optional DNS
		/// resolution of the UNC path. Null when neither source gives a value.
		/// </summary>
		public string? GetUserHomeFolder(Token token)
		{
			string? home = null;

			// if token contains a custom home folder path, use that instead
			if (!string.IsNullOrEmpty(token.HomeFolder))
			{
				home = token.HomeFolder;
			}

			// otherwise, fallback on the instance config
			if (string.IsNullOrEmpty(home) && !string.IsNullOrEmpty(WesInstance.HomeBasePath))
			{
				home = WesInstance.HomeBasePath.Replace("$LOGIN", token.Name).Replace("$DOMAIN", token.Domain).Replace("$FULLNAME", token.FullName);
			}

			// resolve the home folder UNC path when needed
			if (!string.IsNullOrEmpty(home) && WesInstance.ResolveDnsForHomeFolder)
			{
				home = Context.Dns.ResolveDnsInUnc(home);
			}
			return home;
		}

		/// <summary>
		/// Delegates to PullPrint for this queue; the culture defaults to GuessCulture(), and the
		/// second tuple element from PullPrint is discarded.
		/// </summary>
		public async Task<List<Job>> GetUserJobs(Token token, Persona? rights, bool includeNotCompatible, CancellationToken ct, string? culture = default)
		{
			var (jobs, _) = await PullPrint.GetUserJobs(this.Queue, token, includeNotCompatible, culture ?? GuessCulture()!, ct);
			return jobs;
		}
		#region WES Jobs

		/// <summary>
		/// Sort and paginate the jobs
		/// Depending on the instance parameter tickets are merged with IsTicket as a detail or listed as separate
		/// </summary>
		/// <param name="sortKey"></param>
		/// <param name="from"></param>
		/// <param name="count"></param>
		/// <param name="useRights"></param>
		/// <param name="ct"></param>
		/// <returns>Job[] : A page of jobs (sorted and paginated) and int the total count of jobs ava</returns>
		public async ValueTask<(Job[] jobs, int total)> GetUserJobsSorted(string sortKey, int from, int count, CancellationToken ct, bool useRights = true, string? culture = default)
		{
			// Returns one sorted page of the connected user's jobs with the total count. There is
			// an empty page when no user is connected, when an anonymous token has no password, or
			// when the user has no jobs. An empty sortKey falls back on the instance sort key.
			ct.ThrowIfCancellationRequested();

			// A null Queue indicates a disposed handler and is reported as
			// ObjectDisposedException.
			if (this.Queue == null) throw Contract.ObjectDisposedException(this);

			var token = this.UserToken;
			if (!this.IsUserConnected || token == null)
			{
				//we want an empty list
				return (Array.Empty<Job>(), 0);
			}
			if (String.IsNullOrEmpty(sortKey)) sortKey = this.WesInstance.SortKey;

			if (token.IsAnonymous && String.IsNullOrEmpty(token.Password))
			{ // no password ? This means that the client has to perform a login before being able to list jobs
				return (Array.Empty<Job>(), 0);
			}

			// Incompatible jobs are excluded (false), and the culture falls back on
			// GuessCulture().
			var (jobs, _) = await this.PullPrint.GetUserJobs(this.Queue, this.UserToken, false, (culture ?? GuessCulture())!, ct);
			if (jobs is not { Count: > 0 })
			{ // no jobs ? return empty list!
				return (Array.Empty<Job>(), 0);
			}

			ct.ThrowIfCancellationRequested();
			// Cancellation is checked again after the possibly slow job fetch, so sorting is
			// skipped for a cancelled request.
			var page = Watchdoc.SpoolMonitor.Crystal.CrystalJob.SortAndPaginateJobsBy(jobs, sortKey, from, count, token);

			return page;
		}
		#endregion WES Jobs

		#region Unblocking / Printing

		/// <summary>
		/// Releases each job to the device and collects the outcome in one report. Spool
		/// transformations are reset or merged per job, the status subscription returned by Unblock
		/// is registered, and a failure on one job is recorded without stopping the others.
		/// ErrorCode and ErrorMessage keep the values of the last failed job.
		/// </summary>
		public async Task<UnblockingReport> UnblockJobs(IEnumerable<Job> jobs, CancellationToken ct, IPaymentTransaction? transaction = null, bool applySuggestion = false)
		{
			Contract.NotNull(jobs, nameof(jobs));
			ThrowIfDisposed();

			// Unblock and report status
			var report = new UnblockingReport();

			foreach (var job in jobs)
			{
				// attach job to the queue
				this.PullPrint.PrefillReport(this.Queue, job, report, transaction, this.UserToken, BillingCodesEnabled);

				// Job id and title are captured before unblocking so the report can name the job
				// even when Unblock returns no result job.
				var info = (job.JobId, job.Title);

				try
				{
					// With spool transformation disabled on the queue, any finishing choices on
					// the job are dropped so it prints unchanged.
					if (!this.IsSpoolTransformationEnabled)
					{ // if spool transformation is disabled, we have to reset job selections
						job.SpoolTransformationTicket.Clear();
					}
					else
					{
						// The WES ticket choices are merged against the queue's finishing
						// capabilities, the document and the spool format, with suggestions
						// applied when applySuggestion is true; the returned counters are copied
						// onto the job for accounting.
						var (jobTransformation, performed) = job.SpoolTransformationTicket.MergeWesTicketResult(
							job.SpoolTransformationTicket, 
							applySuggestion,
							this.Queue.FinishingEditor.Capabilities,
							job.Document,
							job.SpoolFormat,
							this.UserToken?.Code
						);
						job.SpoolTransformationTicket = jobTransformation;

						job.ColorTransformation = performed.ColorTransformation;
						job.DuplexTransformation = performed.DuplexTransformation;
						job.CopiesTransformation = performed.CopiesTransformation;
						job.CutPagesMonoCount = performed.MonoPagesDeleted;
						job.CutPagesColorCount = performed.ColorPagesDeleted;
					}

					// StoreLatestSpoolStatus and DeleteSubscription are passed as callbacks, so
					// the job's spool status and subscription lifetime feed back into this
					// handler.
					var res = await job.Unblock(true, true, this.Queue, ct, this.StoreLatestSpoolStatus, this.DeleteSubscription);
					// A subscription is kept only when both it and the spooler id are present; it
					// replaces any entry stored for the same spooler id.
					if (res is { Subscription: not null, SpoolerId: not null })
					{
						//subscribe to all updates
						this.JobStatusSubscriptions.AddOrUpdate(res.SpoolerId, res.Subscription, (id, s) => res.Subscription);
					}

					var result = res.ResultJob;

					// A null result job means the unblock failed without an exception; the job's
					// error code becomes the report message.
					if (result != null)
						this.PullPrint.FillResult(this.Queue, result, info, report);
					else
					{
						report.HasErrors = true;
						report.ErrorCode = "job_unblock_failed";
						report.ErrorMessage = res.ErrorCode;
						report.FailedJobIds.Add(info.JobId);
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to unblock Job["+job.JobId+"] on queue '"+this.QueueId+"' for user " + (this.UserId ?? "???") + ": [" + e.GetType().Name + "] " + e.Message);
					report.HasErrors = true;
					report.ErrorCode = "internal_error";
					report.ErrorMessage = e.Message;
					report.FailedJobIds.Add(info.JobId);

				}
			}
			return report;
		}

		/// <summary>
		/// Edit pay and unblock legacy for Pumatic 2.0,
		/// Param List[string J.jobId, List[string, List[string]]] ==> [FinishingOption, [Option,PageSelect](PageSelect is null sometime)]
		///	!!Duplex Not handle this legacy method don't have this characteristic!!
		///	!!4/24 Because of character tabulation in List[string,...] string cannont be send to js later!!
		/// </summary>
		/// <param name="jobs"></param>
		/// <param name="ct"></param>
		/// <returns></returns>
		[Obsolete("Only for WES20 backward compatibility, utiliser la version qui prends une liste de tuple avec JobFinishingOptions")]
		public async Task<UnblockingReport> EditPayAndUnblock(List<(string jobId, List<FinishingModification> modifications)> jobs, CancellationToken ct)
		{
			// Legacy entry point: each job's modification list becomes JobFinishingOptions, and
			// the call is delegated to the tuple overload without suggestions. Ids that do not
			// resolve to a Job are still passed on and also appended to the report's failed ids.
			var notFoundJobs = new List<string>();
			var jobFinishing = new List<(string,JobFinishingOptions)>(jobs.Count);
			foreach (var j in jobs)
			{
				var job = this.Context.GetJob(j.jobId) as Job;
				if (job is null)
				{
					notFoundJobs.Add(j.jobId);
				}
				var jobFinishingOptions = new JobFinishingOptions();
				jobFinishingOptions.AddTransformations(j.modifications);
				jobFinishing.Add((j.jobId,jobFinishingOptions));

			}
			var report = await EditPayAndUnblock(jobFinishing, false, ct, default, false);
			if (notFoundJobs.Count > 0)
			{
				report.FailedJobIds.AddRange(notFoundJobs);
			}
			return report;
		}

		/// <summary>
		/// Stores the subscription for a spool id; a null subscription is ignored. When an entry
		/// already exists, the previous subscription is disposed unless it is the same instance.
		/// </summary>
		protected override void SubscribeJobStatus(string id, IDisposable? subscrition)
		{
			if (subscrition is null)
			{
				return;
			}
			this.JobStatusSubscriptions.AddOrUpdate(id, subscrition, (_, prev) =>
			{
				// if the new one is not the same as the old one, dispose of the old one
				if (!ReferenceEquals(prev, subscrition)) prev.Dispose();

				//always take the new one since it'll buy us some time before timeout
				return subscrition;
			});
		}

		/// <summary>
		/// Null statuses are ignored; otherwise the status is kept under its id for an hour through
		/// LatestSpoolStatuses.
		/// </summary>
		public override void StoreLatestSpoolStatus(SpoolDetailedStatus status)
		{
			if (status is null) return;
			this.LatestSpoolStatuses.StoreLatestStatus(status.Id, status);
		}

		/// <summary>
		/// Removes and disposes the subscription for a spool id; nothing happens when none is
		/// stored.
		/// </summary>
		public override void DeleteSubscription(string spoolId)
		{
			if (this.JobStatusSubscriptions.TryRemove(spoolId, out var sub))
			{
				sub.Dispose();
			}
		}

		/// <summary>
		/// Charges the connected user for the jobs, then unblocks the jobs the payment step
		/// selected. When ManagePrintPayment returns false, its early report is returned and
		/// nothing is released. A non-fatal exception raised before unblocking starts becomes an
		/// "internal_error" report. A missing user throws InvalidOperationException.
		/// </summary>
		public Task<UnblockingReport> PayAndUnblock(IEnumerable<Job> jobs, CancellationToken ct, bool applySuggestions = false)
		{
			ct.ThrowIfCancellationRequested();
			if (this.UserToken == null) throw new InvalidOperationException("Cannot Pay with no user connected...");

			try
			{
				if (!this.PullPrint.ManagePrintPayment(
					this.Queue, 
					this.UserToken,
					jobs,
					this.UserAgent,
					this.QuotaEnabled,
					this.WesAccounting,
					null,
					null,
					null,
					out var earlyResult,
					out var transaction,
					out var jobsForPrint))
				{
					return Task.FromResult(earlyResult);
				}

				// Only jobsForPrint, as filtered by the payment step, are released, and the
				// payment transaction goes along for the report.
				return UnblockJobs(jobsForPrint, ct, transaction, applySuggestions);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Failed to pay and unblock jobs for user " + (this.UserToken?.Account ?? "???") + " on queue '" + this.QueueId + "'", e);
				return Task.FromResult(new UnblockingReport() { HasErrors = true, ErrorCode = "internal_error", ErrorMessage = e.Message });
			}
		}

		/// <summary>
		/// Resolves job ids to jobs and pays and unblocks them. Ids that ParseJobId does not flag
		/// as from history are dropped, as are ids that do not resolve to a Job. The rest are
		/// sorted by date and, when the user lacks the Color right on a color-capable queue,
		/// stripped of color jobs.
		/// </summary>
		public Task<UnblockingReport> PayAndUnblock(IEnumerable<string> list, CancellationToken ct)
		{
			var jobs = list.Select(id =>
			{
				(_, var jobId, var fromHistory) = PullPrintManager.ParseJobId(id, this.Context);
				if (!fromHistory) return null;
				return this.Context.GetJob(jobId) as Job;
		    }).Where(job => job != null);

			// An instance sort key starting with "-" sorts newest first; otherwise oldest first.
			jobs = this.WesInstance.SortKey.StartsWith("-", StringComparison.Ordinal)
				? jobs.OrderByDescending(j => j!.Date)
				: jobs.OrderBy(j => j!.Date);

			// With no rights loaded, the check treats the Color right as granted, so no color
			// filtering happens.
			if (!(this.UserRights?.HasRight(Rights.Color) ?? true) && this.Queue.IsColorCapable)
			{
				jobs = jobs.Where(job => !job!.GetIsColor(this.Queue));
			}

			return PayAndUnblock(jobs, ct);
		}

		public async Task<UnblockingReport> PayAndUnblockAll(CancellationToken ct, bool applySuggestion = false)
		{


			ct.ThrowIfCancellationRequested();

			if (Sioux.IsInfo) Sioux.Info("Processing print all request for Queue["+QueueId+"] and user=" + this.UserToken?.Account);

			// [0.8822] Allow soft shared queues
			var (queueList, remoteSources) = this.Queue.ComputeRedirectionInputs();

			// get pending jobs
			var jobs = new List<Job>();
			// Requires a connected user; pending jobs for that user on this queue are collected
			// first.
			this.Queue.ListJobs(this.UserToken!, jobs, false, null, this.Queue);

			// get pending jobs from soft shared queues
			if (queueList != null)
			{
				foreach (var otherQueue in queueList)
				{
					// Disabled queues and this queue itself are skipped; rights are taken from the
					// other queue only when the context's UseJobQueueRights is set.
					if (otherQueue.IsEnabled && otherQueue != this.Queue)
					{
						otherQueue.ListJobs(this.UserToken!, jobs, false, null, this.Context.UseJobQueueRights ? otherQueue : this.Queue);
					}
				}
			}

			// Jobs from all queues are sorted together by date with the same rule as the id-based
			// PayAndUnblock.
			jobs = this.WesInstance.SortKey.StartsWith("-", StringComparison.Ordinal)
				  ? jobs.OrderByDescending(j => j.Date).ToList()
				  : jobs.OrderBy(j => j.Date).ToList();

			// Local jobs are released without payment handling, with suggestions applied only on
			// request.
			var currentReport = await this.UnblockJobs(jobs, ct, applySuggestion: applySuggestion);

			// Without remote sources the local report is the whole result.
			if (remoteSources == null || remoteSources.Count == 0)
			{
				return currentReport;
			}

			if (Sioux.IsInfo) Sioux.Info("Sending remote print all request for Queue["+this.QueueId+"] and user=" + this.UserToken?.Account);
			// Remote sources get a print-all request for the same user, and both reports are
			// merged into one.
			var remotePrintAllReport = await this.PullPrint.RemotePrintAll(this.Queue, this.UserToken, remoteSources, this.Culture!, ct);

			return currentReport.MergeWith(remotePrintAllReport);
		}

		#endregion Unblocking / Printing

		/// <summary>
		/// True when at least one job was deleted.
		/// </summary>
		public bool JobDelete(string id)
		{
			return this.JobsDelete([id]).Count != 0;
		}

		/// <summary>
		/// True only when exactly one job was deleted; the culture argument is not used.
		/// </summary>
		public async Task<bool> JobDelete(string id, CancellationToken ct, string? culture = null)
		{
			var deleted = await JobsDelete([id], ct);
			return deleted.Count == 1;
		}

		/// <summary>
		/// Looks up a message by path in the language pack for the session Culture.
		/// </summary>
		public string WMLMessage(string path)
		{
			return WmlMessages.CurrentApplication.GetLanguagePack(this.Culture!).GetMessage(path);
		}

		#region Spooler

		/// <summary>
		/// False when the context has no spooler; true when the spooler knows no status for this
		/// queue or reports OK or OkLow.
		/// </summary>
		public bool IsSpoolingQueueOk()
		{
			var spooler = this.Context.Spooler;
			if (spooler is null) return false;

			var queue = spooler.GetLightStatus(this.QueueId);
			return queue == null || queue.Status is SpoolerQueueStatus.OK or SpoolerQueueStatus.OkLow;
		}

		/// <summary>
		/// Cancels the given spool on this queue, then marks the queue OK; the order lets the queue
		/// resume only after the blocking spool is gone. No spooler means no action.
		/// </summary>
		public async Task DeleteSpoolAndResume(string spoolId, CancellationToken ct)
		{
			var spooler = this.Context.Spooler;
			if (spooler is null) return;

			// cancel the current ongoing spool
			await spooler.CancelSpool(this.QueueId, spoolId, true, ct);

			// mark the queue as OK
			spooler.SetQueueOk(this.QueueId);
		}

		/// <summary>
		/// Marks the queue OK without cancelling anything; no spooler means no action.
		/// </summary>
		public void RetryLastSpool()
		{
			var spooler = this.Context.Spooler;
			if (spooler is null) return;

			// mark the queue as OK
			spooler.SetQueueOk(this.QueueId);
		}

		#endregion Spooler

		#region TI

		public async Task AddExternalLogAsync(IEnumerable<HALLogEntry> logEntries, CancellationToken ct)
		{
			Contract.NotNull(logEntries);

			Token? token = null;

			var wesAccountingEnabled = this.WesInstance.WesAccounting;
			string? previousIdentity = null; // we keep track to avoid logging again and again for the same user

			foreach (var logEntry in logEntries)
			{
				ct.ThrowIfCancellationRequested();
				if (logEntry == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Empty log entry found on queue " + this.QueueId);
					continue;
				}

				// Remote print entries are skipped unless WES accounting is enabled on the
				// instance.
				if (!wesAccountingEnabled && logEntry.RemotePrint)
				{ // Never add remote print logs if WES accounting is not enabled on the queue
					continue;
				}
				// Empty fields fall back on this queue's id, name and IP, so entries sent without
				// a location still attach to the device.
				if (string.IsNullOrEmpty(logEntry.Queue))
					logEntry.Queue = this.QueueId;
				if (string.IsNullOrEmpty(logEntry.Printer))
					logEntry.Printer = this.Queue.Name;
				if (string.IsNullOrEmpty(logEntry.Station))
					logEntry.Station = this.Queue.Name;
				if (string.IsNullOrEmpty(logEntry.StationIP))
					logEntry.StationIP = this.Queue.IpAddress;

				// With WES accounting on and the queue's spool domain mode set to "FORCE" (any
				// case), the queue's forced domain replaces the entry's domain.
				if (wesAccountingEnabled && this.Queue.UseSpoolDomain.ToUpperInvariant() == "FORCE")
				{
					logEntry.Domain = this.Queue.ForceSpoolDomain;
				}

				// For example, entries for A, A, then B log A in once and B once; the second A
				// reuses the first token.
				var currentIdentity = logEntry.Domain + "\\" + logEntry.User;
				bool isLoginOk = !string.IsNullOrEmpty(previousIdentity) && currentIdentity == previousIdentity && token != null;
				// A login is attempted only when the identity changed or no token is held, and
				// only when the entry names a user.
				if (!isLoginOk && !string.IsNullOrEmpty(logEntry.User))
				{
					if (!string.IsNullOrEmpty(logEntry.Domain))
					{
						// check domain
						var domain = this.Context.Directories.GetDirectory(logEntry.Domain, false);
						// A known domain is normalised to the directory id before logging in; an
						// unknown domain is logged and left to the fallback below.
						if (domain != null)
						{
							logEntry.Domain = domain.Id;
							// The loopback address is passed as host because the login comes from
							// the server processing a device report.
							var res = await this.TryLoginUser(LoginMode.login, logEntry.User, null, logEntry.Domain, "127.0.0.1", ct);
							isLoginOk = res.IsSuccess(out token, out _);
						}
						else
						{
							Sioux.Warning("Log entry #" + logEntry.JobId + " from device " + this.QueueId + " references unknown domain " + logEntry.Domain + "!");
						}
					}

					if (!isLoginOk)
					{ // fallback : use the card domain
						// The fallback domain is the keyboard domain when keyboard authentication
						// is enabled, otherwise the card domain.
						var res = await this.TryLoginUser(LoginMode.login, logEntry.User, null, this.WesInstance.AuthKeybEnabled ? this.WesInstance.KeyboardDomain : this.WesInstance.CardDomain, "127.0.0.1", ct);
						isLoginOk = res.IsSuccess(out token, out _);
					}
				}
				ct.ThrowIfCancellationRequested();

				// With a token, the entry takes the directory's canonical name and domain, and the
				// token's billing code fills an empty code.
				if (isLoginOk)
				{
					Contract.Assert(token != null);
#pragma warning disable CS0618
					logEntry.LoginTrusted = true; // this comes from a monitor, so we can trust it!
#pragma warning restore CS0618
					logEntry.User = token.Name;
					logEntry.Domain = token.Domain;
					if (string.IsNullOrEmpty(logEntry.Code) && !string.IsNullOrEmpty(token.Code))
					{
						logEntry.Code = token.Code;
					}

					await this.Queue.AddExternalLogAsync(logEntry, token, ct);
				}
				else
				{
					// Failures are logged with the entry's pages, color, duplex and type, and the
					// entry is still passed to the queue, without a token.
					if (Sioux.IsError)
						Sioux.Error($"Problem while adding accounting data for entry '{logEntry.UID}' for user '{logEntry.Domain}\\{logEntry.User}' on device '{this.QueueId}': {logEntry.LogicalPages}p ({logEntry.Pages} sheets), {(logEntry.IsColor ? "color" : "mono")}, {(logEntry.IsDuplex ? "duplex" : "simplex")}, {logEntry.Type}, {logEntry.Station ?? logEntry.Station ?? "?"}");

#pragma warning disable CS0618
					logEntry.LoginTrusted = false;
#pragma warning restore CS0618
					await this.Queue.AddExternalLogAsync(logEntry, token: null, ct).ConfigureAwait(false);
				}

				// The identity is remembered even after a failed login; a later reuse still
				// requires a token to be held.
				previousIdentity = currentIdentity;
			}
		}

		#endregion TI

		/// <summary>
		/// Reapplies instance settings after a configuration change: the codes data source is
		/// refreshed only while no user is connected, the cached Culture is cleared, and
		/// self-registration, screen resolution and both SSL flags are read again.
		/// </summary>
		public virtual void OnInstanceUpdate()
		{
			if (this.UserToken == null)
			{
				this.RefreshCodesDataSource();
			}

			// Invalidate things
			this.Culture = null;
			// Here the flag comes from the instance's SelfRegEnabled property, not from the
			// SelfRegMode comparison used at startup.
			this.SelfRegEnabled = this.WesInstance.SelfRegEnabled;

			// screen resolution
			this.ScreenResolution = this.Queue.ConfigNode.GetString("netpod/wes/screenResolution", null);

			// use-ssl & ports
			// if netpod overrides are enabled, use the override setting instead of the one from the instance
			// else use the instance value
			this.UseSSL4Svc = this.WesInstance.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false)
				? this.WesInstance.ConfigNode.GetBoolean("netpod/wes/use-ssl", true)
				// fallback on instance only for the use value, not for the port : the hal service port is a netpod parameter
				: this.WesInstance.ConfigNode.GetBoolean("device/ssl/use-ssl", false);
			// Same override rule as in InitSessionHandler; a netpod override takes precedence over
			// the instance device setting.
			this.UseSSL4Web = this.WesInstance.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl-ui", false)
				? this.WesInstance.ConfigNode.GetBoolean("netpod/wes/use-ssl-ui", false)
				// fallback on instance value
				: this.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", false);
		}

		/// <summary>
		/// Rewraps the instance codes source when it exists and resets the instance search options;
		/// without a source the current wrapper is kept.
		/// </summary>
		private void RefreshCodesDataSource()
		{
			// Update codes DS
			var ds = this.WesInstance.GetCodesSource();
			if (ds != null) this.DataSourceWrapper = new DataSourceWrapper(ds);
			this.WesInstance.ResetSearchOptions();
		}

		#region IDisposable... 

		protected override void Dispose(bool disposing)
		{
			// Releases subscriptions and the scan handler once, guarded by m_disposed; the session
			// fields below are cleared on every call.
			if (disposing && !this.m_disposed)
			{
				this.m_disposed = true;
				// Every job status subscription is disposed, but the dictionary keeps its entries.
				foreach (var kv in this.JobStatusSubscriptions)
				{
					kv.Value?.Dispose();
				}

				// This reads WesScanHandler, so with scanning enabled the handler is created here
				// if it did not exist yet.
				this.WesScanHandler?.Dispose();
			}

			// Token, rights and accounts are cleared even when the disposing branch was skipped.
			this.UserToken = null!;
			this.UserRights = null;
			this.CopyAccount = null;
			this.PrintAccount = null;
		}

		#endregion

		#region IWesController...

		/// <summary>
		/// Kill disposes the handler and completes at once.
		/// </summary>
		public virtual Task Kill(CancellationToken ct)
		{
			Dispose();
			return Task.CompletedTask;
		}

		#endregion

		#region Devices Actions...

		/// <summary>
		/// Records a "connect" activity with the device IP and no other details.
		/// </summary>
		public void NotifyDeviceConnection(string ipAddress)
		{
			NotifyDeviceActivity("connect", ipAddress, null, null, null);
		}

		/// <summary>
		/// Enables or disables device traces at level "All" in the queue configuration, then bumps
		/// the queue version without waiting.
		/// </summary>
		public virtual Task SetDebugLogs(bool enabled, CancellationToken ct)
		{
			this.Queue.ConfigNode.SetBoolean("netpod/wes/traces/enabled", enabled);
			this.Queue.ConfigNode.SetString("netpod/wes/traces/level", "All");
			this.Queue.BumpVersion(false);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Packs the given files into an in-memory ZIP, one entry per file named by file name only,
		/// and returns the archive bytes. A missing file makes OpenRead throw.
		/// </summary>
		public virtual async Task<byte[]> GetLogs(string[] files, CancellationToken ct)
		{
			using var ms = new MemoryStream();

			// leaveOpen keeps the MemoryStream usable after the archive is disposed; the archive's
			// closing data is written only on that disposal, so ToArray must come after this
			// block.
			using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
			{
				//enumerate all remote file
				foreach (var file in files)
				{
					var fileInfo = new FileInfo(file);
					var zipArchiveEntry = archive.CreateEntry(fileInfo.Name);
					using var writer = zipArchiveEntry.Open();
					using var fs = fileInfo.OpenRead();
					await fs.CopyToAsync(writer);
				}
			}

			// Read only after the archive was closed, so the bytes form a complete ZIP.
			return ms.ToArray();
		}

		/// <summary>
		/// Records device activity: it stamps LastAction on the handler and queue, clears the last
		/// error, and updates the queue's stored IP, user agent, MAC address and protocol version.
		/// The configuration is scheduled for saving only when one of those stored values changed.
		/// </summary>
		public void NotifyDeviceActivity(string action, string? ipAddress = null, string? userAgent = null, string? macAddr = null, string? protocolVersion = null)
		{
			this.LastAction = DateTime.Now;
			// A "register" action also updates the queue's last register date.
			if (action == "register")
			{
				this.Queue.NetPodLastKnownRegisterDate = this.LastAction;
			}
			this.Queue.NetPodLastKnownActionDate = this.LastAction;
			this.LastErrorMessage = null;

			var isDirty = false;

			if (!string.IsNullOrEmpty(ipAddress))
			{
				// An IP change counts as a change only when it differs from both the handler's and
				// the queue's stored value; the handler's IP is updated either way.
				if (this.IpAddress != ipAddress && this.Queue.NetPodLastKnownIpAddress != ipAddress)
				{
					this.Queue.NetPodLastKnownIpAddress = ipAddress;
					isDirty = true;
				}
				this.IpAddress = ipAddress;
			}
			if (!string.IsNullOrEmpty(userAgent))
			{
				if (this.UserAgent != userAgent && this.Queue.NetPodLastKnownUserAgent != userAgent)
				{
					this.Queue.NetPodLastKnownUserAgent = userAgent;
					isDirty = true;
				}
				this.UserAgent = userAgent;
			}
			// A new MAC address is stored only when given and different from the queue's value.
			if (!string.IsNullOrEmpty(macAddr) && macAddr != this.Queue.NetPodLastKnownMacAddress)
			{
				isDirty = true;
				this.Queue.NetPodLastKnownMacAddress = macAddr;
			}

			// The protocol version is compared only when an IP address is given; then even a null
			// version replaces the stored one.
			if (!string.IsNullOrEmpty(ipAddress) && protocolVersion != this.Queue.NetPodLastKnownProtocolVersion)
			{
				isDirty = true;
				this.Queue.NetPodLastKnownProtocolVersion = protocolVersion;
			}

			// Config.SaveLater defers persistence, so activity without changes causes no
			// configuration write.
			if (isDirty)
			{
				Config.SaveLater();
			}
		}

		/// <summary>
		/// Records an error for the device; the message stays until a successful activity clears
		/// it.
		/// </summary>
		public void NotifyDeviceError(string errorMessage)
		{
			this.LastAction = DateTime.Now;
			this.LastErrorMessage = errorMessage;
		}

		/// <summary>
		/// Stamps activity and clears the last device error.
		/// </summary>
		public void NotifyDeviceSuccess()
		{
			this.LastAction = DateTime.Now;
			this.LastErrorMessage = null;
		}

		/// <summary>
		/// Sends the self-registration notice when enabled. A given token without an e-mail
		/// address, or a newly created token, is first filled by a passwordless login of the alias
		/// user. A failed login skips the notice with a warning, and any exception is logged
		/// without reaching the caller.
		/// </summary>
		private void NotifyUserOnSelfReg(string aliasUser, string aliasDir, string cardId, DateTime now, Token? token = null)
		{
			if (!this.NotifyUserOnSelfRegistration) return;

			try
			{
				token ??= Token.Create(null);
				// The login runs only when the token has no e-mail address; it counts as failed
				// when Login returns false or the token records an error.
				if (string.IsNullOrEmpty(token.EMail) && !(this.Context.Authentication.Login(token, LoginOptions.None, aliasUser, aliasDir, null) && !token.ErrorOccured))
				{
					if (Sioux.IsWarning) Sioux.Warning("Could not authenticate the user '" + aliasUser + "' in order to notify him for the selfregistration on queue '" + this.Queue.Id + "'");
					return;
				}

				this.Context.Notifications.SendUserSelfRegisteredEvent(token, cardId, this.Queue, now);
			}
			catch (Exception ex)
			{
				if (Sioux.IsError) Sioux.Error("Failed to notify the user '" + aliasUser + "' for the selfreg of the card '" + cardId + "' on queue (" + this.Queue.Id + ") - '" + this.Queue.Name + "': [" + ex.GetType().Name + "] " + ex.Message);
			}
		}

		/// <summary>
		/// Builds the billing-code settings for the login reply from the instance configuration and
		/// the codes data source. The result is null when billing codes are disabled, when the
		/// select mode has no case, or when a full list has no codes and codes are optional.
		/// Configuration mismatches throw, and Login handles those exceptions.
		/// </summary>
		public async Task<WesBillingCode?> ComputeBillingCode(Token token, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (!this.BillingCodesEnabled)
			{
				return null;
			}

			var mandatory = this.WesInstance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false);
			var selectModeIni = this.WesInstance.ConfigNode.GetString("billingcode/selectmode", "FilteredList");
			// The select mode from configuration is parsed case-insensitively and defaults to
			// "FilteredList"; an unknown value throws InvalidOperationException("SelectMode").
			if (!Enum.TryParse<BillingCodeSelectionMode>(selectModeIni, ignoreCase: true, out var selectMode))
			{
				if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: unable to parse analytical code select mode '"+selectModeIni+"' for Queue " + QueueId);
				throw new InvalidOperationException("SelectMode");
			}

			switch (selectMode)
			{
				case BillingCodeSelectionMode.FreeText:
				{
					// Free text cannot be combined with a list data source.
					if (this.DataSourceWrapper?.DataSource.Kind == DataSourceKind.List)
					{
						if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: selection mode is free text with a list type datasource for Queue " + this.QueueId);
						throw new InvalidOperationException("DataSource");
					}
					WesBillingCodeFormat wesCodeFormat;
					// A formatted data source supplies size limits, format and regular expression;
					// otherwise any text is allowed, with sizes 0 and the pattern ".*".
					if (this.DataSourceWrapper?.DataSource is FormattedDataSource fds)
					{
						wesCodeFormat = new WesBillingCodeFormat { MaxSize = fds.MaxSize, MinSize = fds.MinSize, Format = fds.Format, Regex = fds.RegularExpression.ToString() };
					}
					else
					{
						wesCodeFormat = new WesBillingCodeFormat { MaxSize = 0, MinSize = 0, Format = FormattedDataSource.TextFormat.Regex, Regex = ".*" };
					}
					return new WesBillingCode { BillingCodeFormat = wesCodeFormat, BillingCodeSelectMode = selectMode, BillingCodeMandatory = mandatory };
				}
				case BillingCodeSelectionMode.FullList:
				{
					// A full list needs a data source, and a free-text source is rejected.
					Contract.NotNull(this.DataSourceWrapper?.DataSource);
					if (this.DataSourceWrapper?.DataSource.Kind == DataSourceKind.FreeText)
					{
						if (Sioux.IsWarning) Sioux.Warning("Config Error : selection mode is full list with a free text type datasource for Queue " + this.QueueId);
						throw new InvalidOperationException("DataSource");
					}
					// At most MaxCodesDisplayed codes are fetched from offset 0, and the token
					// argument is null when the data source reports CanFilterCodesPerUser.
					var (list, totalCount) = await this.GetUserCodesList(this.DataSourceWrapper.DataSource.CanFilterCodesPerUser ? null : token, 0, this.WesInstance.MaxCodesDisplayed, ct);

					// No codes at all is an error only when codes are mandatory; otherwise no
					// billing-code settings are returned.
					if (totalCount == 0)
					{
						if (this.WesInstance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false))
						{
							if (Sioux.IsWarning) Sioux.Warning("Analytical code is mandatory and this user has no billing code defined for user " + token.Name + " on queue " + this.QueueId + ", returning error");
							throw new InvalidOperationException("No Analytical Code defined for this user");
						}
						return null;
					}
					// With exactly one code it is selected automatically, set on the token and
					// remembered as the user's last selected code, so the reply carries no list.
					if (totalCount == 1)
					{ // autoselect if there is only one
						token.Code = list![0].Value;
						this.Context.LastSelectedBillingCodes.AddItem(token.Account, token.Code);
						return new WesBillingCode { BillingCodeSelectMode = selectMode, BillingCodeMandatory = mandatory };
					}
					// For example, with MaxCodesDisplayed 20, 15 codes are sent as a list while 25
					// codes turn the reply into a filtered-list selection without codes.
					if (totalCount <= this.WesInstance.MaxCodesDisplayed)
					{
						return new WesBillingCode { BillingCodeSelectMode = selectMode, CodeList = list, BillingCodeMandatory = mandatory };
					}
					return new WesBillingCode { BillingCodeSelectMode = BillingCodeSelectionMode.FilteredList, BillingCodeMandatory = mandatory };
				}
				case BillingCodeSelectionMode.FilteredList:
				{
					// Filtered lists are built only for hierarchical sources; free-text sources
					// throw InvalidOperationException and list sources NotImplementedException.
					switch (this.DataSourceWrapper?.DataSource.Kind)
					{
						case DataSourceKind.FreeText:
						{
							if (Sioux.IsWarning) Sioux.Warning("Config Error: selection mode is filtred list with a free text type datasource on Queue " + this.QueueId);
							throw new InvalidOperationException("DataSource");
						}
						case DataSourceKind.List:
						{
							throw new NotImplementedException("DataSourceKind list is not implemented.");
						}
						case DataSourceKind.Hierarchical:
						{
							// A hierarchical kind must be backed by the SQL hierarchical source;
							// any other implementation throws ArgumentException("ds").
							if (this.DataSourceWrapper.DataSource is not SqlHierarchicalDataSource hds)
							{
								throw new ArgumentException("ds");
							}
							var view = (IHierarchicalDataSourceView) this.DataSourceWrapper.UserView;

							List<BillingCodeHierarchical>? codes = null;
							// When no section level is required, the first level (up to 32767
							// codes) is loaded now; more children than MaxCodesDisplayed build
							// search tries, fewer are kept as a flat list on the view.
							if (view.MaxActiveDepth == 0)
							{
								// when no section is required, load the the first children directly to fill the naviguation buttons instead of making and extra request
								codes = hds.ListCodesUnder(
									null,
									null,
									view,
									0, 32767,
									out var childrenCount,
									false,
									SelectableStatus.SelectableOrHasChild,
									true
								)!;

								if (childrenCount > this.WesInstance.MaxCodesDisplayed)
								{ // too many child, we want quick child search

									view.InitializeTries(codes);
								}
								else
								{ //we want selectable child list after navigating deeper levels
									
									view.FlatCodesWithoutTries = codes;
								}
							}

							// codes stays null when the view requires a section, so the reply then
							// has no initial list.
							return new WesBillingCode { CodeList = codes != null ? codes.Cast<BillingCode>().ToList() : null, BillingCodeSelectMode = selectMode, BillingCodeMandatory = mandatory };
						}
						default:
						{
							throw new NotSupportedException($"Datasource {this.DataSourceWrapper?.DataSource.Kind.ToString()} is not supported");
						}
					}
				}
				default:
				{
					break;
				}
			}

			return null;
		}

		/// <summary>
		/// Uses the current session token; GetUserCodesList rejects a null token through its
		/// contract check.
		/// </summary>
		public ValueTask<(List<BillingCode>? codeList, int totalCount)> GetUserCodesList(int offset, int count, CancellationToken ct)
		{
			return this.GetUserCodesList(this.UserToken, offset, count, ct);
		}

		/// <summary>
		/// Returns one page of billing codes and the total count. The page is (null, 0) when
		/// billing codes are disabled or there is no data source. It runs synchronously and wraps
		/// the result in a ValueTask.
		/// </summary>
		public ValueTask<(List<BillingCode>? codeList, int totalCount)> GetUserCodesList(Token token, int offset, int count, CancellationToken ct)
		{
			Contract.NotNull(token);
			ct.ThrowIfCancellationRequested();

			// no codes for this instance / no codes for the user
			if (!this.BillingCodesEnabled || this.DataSourceWrapper?.DataSource == null)
			{
				return new ValueTask<(List<BillingCode>? codeList, int totalCount)>((null, 0));
			}

			int total = 0;
			List<BillingCode>? result = null;

			// A hierarchical SQL source lists from the root with the user's view; a listable
			// source lists with the token; any other source is logged and gives (null, 0).
			switch (this.DataSourceWrapper?.DataSource)
			{
				case SqlHierarchicalDataSource hds:
					// List codes under root and start recursion process into SQL server to bring back tree on server
					var codes = hds.ListCodesUnder(null, this.CodesOptions, (IHierarchicalDataSourceView?) this.DataSourceWrapper?.UserView, offset, count, out total, false, SelectableStatus.SelectableOrHasChild, true);
					// Hierarchical entries are cast to BillingCode so both branches return the
					// same list type.
					result = codes?.ToList(x => (BillingCode) x);
					break;
				case IListableDataSource lds:
					result = lds.ListCodes(this.CodesOptions, token, offset, count, out total);
					break;
				default:
					if (Sioux.IsError) Sioux.Error("The codes datasource is not valid. Please check the configuration.");
					break;
			}

			return new ValueTask<(List<BillingCode>? codeList, int totalCount)>((result, total));
		}

		/// <summary>
		/// Returns the list of (mapped) recently entered billingcodes by the given user, filtered and sorted
		/// </summary>
		/// <param name="token"></param>
		/// <param name="nbCodes"></param>
		/// <returns></returns>
		public List<BillingCode> GetLastBillingCodesForUser(Token token, int nbCodes)
		{
			// Returns up to nbCodes of the user's recently selected codes, mapped through the data
			// source for the user's view. Codes that are not selectable or are deleted are
			// dropped; the rest keep the stored order. An empty list is returned when billing
			// codes are disabled or there is no data source.
			Contract.NotNull(token);

			// no codes for this instance / no codes for the user
			if (!this.BillingCodesEnabled || this.DataSourceWrapper?.DataSource == null)
			{
				return [];
			}

			var lastCodes = this.Context.LastSelectedBillingCodes.GetCurrentValues(token.Account, false);
			Contract.Assert(this.DataSourceWrapper != null);
			// Take is applied after filtering, so dropped codes do not use up any of the nbCodes
			// slots.
			return lastCodes
				.Select(c => this.DataSourceWrapper.DataSource.MapCode(c, this.DataSourceWrapper.UserView))
				.Where(c => c.Selectable && !c.Deleted)
				.Take(nbCodes)
				.ToList()!;
		}

		/// <summary>
		/// Attaches the copy quota and, when quotas are enabled, the Copy, Scan, Print and Fax
		/// prices to the user; prices stay null otherwise.
		/// </summary>
		public void AddQuotaInfos(WesDetailedUser user)
		{
			List<WesPrice>? prices = null;

			if (this.QuotaEnabled)
			{
				prices = new List<WesPrice>(3)
				{
					this.GetPriceInfo(WesJobType.Copy),
					this.GetPriceInfo(WesJobType.Scan),
					this.GetPriceInfo(WesJobType.Print),
					this.GetPriceInfo(WesJobType.Fax),
				};
			}

			// Quota reads the copy account and is null when quotas are disabled or no account is
			// loaded.
			user.Quota = this.Quota;
			user.Prices = prices;
		}

		/// <summary>
		/// Reports one-page prices for a job type from its session pricing scheme: A4 as the small
		/// format and A3 as the large, each mono or color and simplex or duplex. Every price is 0
		/// when no scheme was selected or quotas are disabled. Unlisted types use the copy scheme.
		/// </summary>
		public WesPrice GetPriceInfo(WesJobType type)
		{
			var scheme = type switch
			{
				WesJobType.Scan => this.ScanScheme,
				WesJobType.Fax => this.FaxScheme,
				WesJobType.Print => this.PrintScheme,
				_ => this.CopyScheme
			};

			double priceLargeMono = 0;
			double priceLargeColor = 0;
			double priceSmallMono = 0;
			double priceSmallColor = 0;

			double priceLargeMonoDuplex = 0;
			double priceLargeColorDuplex = 0;
			double priceSmallMonoDuplex = 0;
			double priceSmallColorDuplex = 0;

			if (scheme != null && this.QuotaEnabled)
			{
				// The small prices come from A4 and the large ones from A3.
				var pf = PageFormat.FromName("A4");
				priceSmallMono = scheme.EvaluateOnePage(pf, false, false);
				priceSmallMonoDuplex = scheme.EvaluateOnePage(pf, false, true);
				priceSmallColor = scheme.EvaluateOnePage(pf, true, false);
				priceSmallColorDuplex = scheme.EvaluateOnePage(pf, true, true);

				pf = PageFormat.FromName("A3");
				priceLargeMono = scheme.EvaluateOnePage(pf, false, false);
				priceLargeMonoDuplex = scheme.EvaluateOnePage(pf, false, true);
				priceLargeColor = scheme.EvaluateOnePage(pf, true, false);
				priceLargeColorDuplex = scheme.EvaluateOnePage(pf, true, true);
			}

			return new WesPrice()
			{
				Type = type,
				LargeBWSimplex = priceLargeMono,
				LargeBWDuplex = priceLargeMonoDuplex,
				LargeColorSimplex = priceLargeColor,
				LargeColorDuplex = priceLargeColorDuplex,
				SmallBWSimplex = priceSmallMono,
				SmallBWDuplex = priceSmallMonoDuplex,
				SmallColorSimplex = priceSmallColor,
				SmallColorDuplex = priceSmallColorDuplex,
			};
		}

		/// <summary>
		/// Adapts the argument order for the base GetUserPMV and requires a token.
		/// </summary>
		public IPmvAccount GetUserPMV(Token token, ExternalJob jobType, double minimum)
		{
			Contract.NotNull(token);
			return base.GetUserPMV(jobType, token, minimum);
		}

		/// <summary>
		/// Loads the copy and print quota accounts for the connected user from synthetic A4
		/// one-page jobs with a minimum of 0. It throws when no user is connected and rethrows
		/// lookup failures after logging them.
		/// </summary>
		private void InitializeUserQuotas()
		{
			if (this.UserToken == null) throw new InvalidOperationException("Cannot retrieve copy quota, no user connected...");

			try
			{
				this.CopyAccount = GetUserPMV(this.UserToken, new ExternalJob(this.Queue, HALLogEntry.CopyJob(false, false, "A4"), this.UserToken), 0);
				this.PrintAccount = GetUserPMV(this.UserToken, new ExternalJob(this.Queue, HALLogEntry.OnePageJob(false, false, "A4", "print"), this.UserToken), 0);
			}
			catch (Exception ex)
			{
				if(Sioux.IsWarning) Sioux.Warning($"Error caught while trying to initialize user quotas for {this.UserToken}, {ex.Message}");
				throw;
			}
		}
		#endregion

		/// <summary>
		/// Kinds of accounting problems that AddAccountingError turns into a printer failure
		/// description.
		/// </summary>
		public enum AccountingErrorType
		{
			Parsing,
			JobType,
			Other,
		}

		/// <summary>
		/// Deletes pages from a job. pages is a "|"-separated list of zero-based indices; every
		/// page starts selected and each listed page is deselected. For a 4-page job, "1|3" gives
		/// [true, false, true, false]. An invalid index, deleting every page, or a failed
		/// transformation throws.
		/// </summary>
		public void DeletePages(string id, string pages)
		{
			Contract.NotNull(id);

			if (this.Context.GetJob(id) is not Job job)
			{
				throw new JobNotFoundException(id);
			}

			// LogicalPages sets the valid index range, 0 to LogicalPages - 1.
			int pageCount = job.LogicalPages;

			var selected = new bool[pageCount];
			for (int i = 0; i < pageCount; i++)
			{
				selected[i] = true;
			}

			// parse pages list
			foreach (var item in pages.Split(PageListSeparator))
			{
				// Each entry is converted with -1 as its default, and -1 is rejected by the range
				// check below; a repeated index just deselects the same page again.
				int offset = StringConverters.ToInt32(item, -1);
				if (offset is < 0 || offset >= pageCount)
				{
					throw new ArgumentOutOfRangeException(nameof(pages), item, "Invalid page number");
				}
				selected[offset] = false;
			}

			// are all pages being deleted ?
			if (selected.All(b => !b))
			{
				// At least one page must remain.
				throw new InvalidOperationException("Cannot delete ALL pages from the document");
			}

			// filter pages
			var program = new JobProcessingProgram();
			// The selection array is passed to the program as the pages to keep.
			program.AddCommand(JobProcessingCommand.DeletePages, selected);

			// The spool transformation and WES accounting settings are passed to the job's program
			// run.
			if (!job.ProcessProgram(program, this.IsSpoolTransformationEnabled, this.WesInstance.WesAccounting))
			{
				throw new InvalidOperationException("Job transformation failed");
			}
		}

		public async Task<WesActiveSession?> GetActiveSessionAsync(string? domain, string login, CancellationToken ct)
		{
			if (this.Context.WesActiveSessionManager is null)
				throw new InvalidOperationException("Cannot retreive active sessions, WesActiveSessionsManager is not initialized...");

			// Looks up the active session by queue, domain and login; when none is found, a
			// session is recreated from the login alone.
			var activeSession = await this.Context.WesActiveSessionManager.GetSessionByUser(this.QueueId, domain, login, ct);

			// try to search active session by user only without domain
			activeSession ??= await this.RecreateActiveSession(login, ct);

			// Null when no session exists and the recreating login fails.
			return activeSession;
		}

		/// <summary>
		/// Looks up an active session by its numeric id on this queue, without recreating one.
		/// </summary>
		public async Task<WesActiveSession?> GetActiveSessionAsync(int sessionId, CancellationToken ct)
		{
			if (this.Context.WesActiveSessionManager is null)
				throw new InvalidOperationException("Cannot retrieve active sessions, WesActiveSessionsManager is not initialized...");

			var activeSession = await this.Context.WesActiveSessionManager.GetSessionById(this.QueueId, sessionId, ct);

			return activeSession;
		}
		/// <summary>
		/// Logs the user in by login only, in the keyboard domain with the queue's IP, and
		/// registers a new active session for the resulting token; returns null when the login
		/// fails.
		/// </summary>
		private async Task<WesActiveSession?> RecreateActiveSession(string login, CancellationToken ct)
		{
			if (this.Context.WesActiveSessionManager is null)
				throw new InvalidOperationException("Cannot retrieve active sessions, WesActiveSessionsManager is not initialized...");

			ct.ThrowIfCancellationRequested();
			// No domain is passed, so TryLoginUser uses the instance keyboard domain.
			var loginResult = await this.TryLoginUser(LoginMode.login, login, null, null, this.Queue.IpAddress, ct);
			if (!loginResult.IsSuccess(out var token, out _))
				return null;

			// The recreated session is registered with jobSession: false.
			return await this.Context.WesActiveSessionManager.AddNewSession(this.QueueId, token, ct, jobSession: false);
		}

		/// <summary>
		/// Records an accounting problem for a job as an InvalidJob printer failure, with a
		/// localized title containing the job id and a description chosen by error type.
		/// </summary>
		public void AddAccountingError(AccountingErrorType error, string jobId, string username, string? jobType = null, string? otherDesc = null)
		{
			var lp = WmlMessages.CurrentApplication.GetLanguagePack(this.Culture!);
			// Title and descriptions use the session Culture's language pack.
			var title = lp.FormatMessage("wes/common/acctprberror", jobId);
			string description;
			switch (error)
			{
				case AccountingErrorType.Parsing:
					if (Sioux.IsWarning) Sioux.Warning("Can't parse entry " + jobId + " on queue " + this.QueueId);
					description = WMLMessage("wes/common/acctprbparsing");
					break;
				case AccountingErrorType.JobType:
					if (Sioux.IsWarning) Sioux.Warning("Cannot determine the type of the log entry #" + jobId + " for user '" + username + "' on queue " + this.QueueId);
					// For job type errors the job type is formatted into the message.
					description = lp.FormatMessage("wes/common/acctprberror", jobType);
					break;
				default:
					description = lp.FormatMessage("wes/common/acctprbother", otherDesc);
					break;
			}
			this.Context.Statistics.FailureSafeAddPrinter(this.Queue, FailureCode.InvalidJob, FailureType.Print, title, description);
		}

		/// <summary>
		/// Checks that this queue holds a WES license for its category. Proxy queues always pass
		/// and queues that are not physical always fail. A license counts when it is granted and
		/// its category matches the queue's or is "WesGeneric"; otherwise one claim is attempted
		/// and the check repeated.
		/// </summary>
		public override bool CheckLicenseValidity()
		{
			if (this.Queue is ProxyQueue)
				return true;

			if (this.Queue is not PhysicalQueue pq) return false;

			var WESLicenseRegistration = pq.WESLicenseRegistration;
			// The category comes from GetWESLicenseCategory with the queue type and this handler's
			// instance type.
			var currentLicenseCategory = GetWESLicenseCategory(this.Queue.Type, this.Type);
			if (WESLicenseRegistration == null || !WESLicenseRegistration.Granted || (WESLicenseRegistration.Category != currentLicenseCategory && WESLicenseRegistration.Category != "WesGeneric"))
			{
				// no WES license registered for this queue, let's try to get one using the type of this device
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] no WES(" + currentLicenseCategory + ") Licences available, trying to get one.");
				// One claim attempt, after which the registration is read again from the queue.
				pq.ClaimWESLicense();
				WESLicenseRegistration = pq.WESLicenseRegistration;
			}

			if (WESLicenseRegistration == null || !WESLicenseRegistration.Granted || (WESLicenseRegistration.Category != currentLicenseCategory && WESLicenseRegistration.Category != "WesGeneric"))
			{
				if (Sioux.IsError) Sioux.Error("No available WES(" + currentLicenseCategory + ") license for queue " + this.Queue.Id);
				// A failed check leaves a localized short license message as the device error.
				NotifyDeviceError(this.WMLMessage("license/noweslicenseshort"));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Describes the installation for the device side: queue id, device host, vendor type and
		/// server address.
		/// </summary>
		public virtual JsonObject OutputWesInstallInfos()
		{
			return JsonObject.Create
			(
				"Id", (JsonValue) this.QueueId,
				"HostName", (JsonValue) this.Queue.IpAddress,
				"Vendor", (JsonValue) this.WesInstance.DeviceType,
				"WdHostName", (JsonValue) this.WesInstance.ServerAddress
			);
		}

		/// <summary>
		/// Builds an absolute URL for the device UI, using the secure port when UI SSL is on.
		/// </summary>
		public string GenerateFullUrl4Web(string path)
		{
			var port = this.UseSSL4Web ? SecurePort : UnsecurePort;
			return KTL.FormatHttpUrl(this.WesInstance.ServerAddress, this.UseSSL4Web, port, path);
		}

		/// <summary>
		/// Builds an absolute URL for device services, using the secure port when service SSL is
		/// on.
		/// </summary>
		public string GenerateFullUrl4Svc(string path)
		{
			var port = this.UseSSL4Svc ? SecurePort : UnsecurePort;
			return KTL.FormatHttpUrl(this.WesInstance.ServerAddress, this.UseSSL4Svc, port, path);
		}

		/// <summary>
		/// Off by default; when a derived class enables it, nonces carry the counter and only the
		/// latest one validates.
		/// </summary>
		public virtual bool IsBackupSecurityEnabled => false;

		/// <summary>
		/// Decrypts and parses a nonce made by GenerateNonceToken and returns its domain, user and
		/// date. isOk is true when backup security is off or the nonce's counter equals the current
		/// counter. Any decrypt or parse failure returns (null, null, Instant.MinValue, false).
		/// </summary>
		public virtual (string? domain, string? user, Instant date, bool isOk) DecryptNonceToken(string nonce)
		{
			Contract.NotNullOrEmpty(nonce);
			try
			{
				var decrypted = this.Context.SecureConfig.AESDecrypt(nonce);
				var json = CrystalJson.ParseObject(decrypted);

				// The counter is optional; a nonce issued without a counter reads as null.
				var count = json.Get<int?>("Counter", false);
				var domain = json.Get<string>("Domain");
				var user = json.Get<string>("User");
				var date = json.Get<Instant>("Date");
				// For example, after two nonces are generated the counter is 2, so the first nonce
				// (counter 1) is rejected while the second passes.
				var countIsValid = !this.IsBackupSecurityEnabled || (count == this.m_backupSecurityCounter);

				return (domain, user, date, countIsValid);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] unable to decrypt nonce token, invalid format. token was " + nonce + ": [" + ex.GetType().Name + "] " + ex.Message);
				return (null, null, Instant.MinValue, false);
			}
		}

		/// <summary>
		/// Encrypts a JSON object holding domain, user, current time and an optional counter. The
		/// counter is set only when backup security is on and withCounter is true; each such call
		/// advances it and makes earlier nonces fail DecryptNonceToken.
		/// </summary>
		public virtual string GenerateNonceToken(string domain, string user, IClock? clock = null, bool withCounter = true)
		{
			int? count = null;
			// Interlocked keeps concurrent nonce generations from sharing a counter value.
			if (this.IsBackupSecurityEnabled & withCounter) count = Interlocked.Increment(ref this.m_backupSecurityCounter);

			// The clock argument lets callers supply the timestamp source; by default the system
			// clock is used.
			return this.Context.SecureConfig.AESEncrypt(CrystalJson.Serialize(new { Domain = domain, User = user, Date = (clock ?? SystemClock.Instance).GetCurrentInstant(), Counter = count }));
		}

		#region Izly

		/// <summary>
		/// Settles a negative quota from the user's Izly balance. It debits the debt in hundredths,
		/// e.g. -2.35 gives 235, then credits the print quota accounts. The whole amount is
		/// reported as used when any debit was recorded, otherwise 0.
		/// </summary>
		private async Task<IzlyQuotaRebalanceResult> HandleQuotaCreditWithIzly(Token token, WesDetailedUser user, int izlySamDevice, int izlySupport, CancellationToken ct)
		{
			var haveDebitedIzly = false;
			var quotaBeforeRegul = user.Quota!.Amount;
			if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account is in debit of: {user.Quota.Amount}. Will use Izly to regularize the quota.");

			var izlyAmountForRegul = Math.Abs((int)KTL.Round2Dec(user.Quota.Amount * 100));

			// The debit call may return several results; each carries its own error label and
			// debited amount.
			var results = await this.Context.Izly!.DebitUserAccount(izlySamDevice, izlySupport, izlyAmountForRegul, 1, ct)!;

			// When any result reports an error, only the results without an error credit the
			// accounts; when none does, including an empty result set, the transfer path below is
			// used.
			if (results.Any(x => !string.IsNullOrEmpty(x.Result.sLibelleErreur)))
			{
				foreach (var result in results)
				{
					if (string.IsNullOrEmpty(result.Result.sLibelleErreur))
					{
						haveDebitedIzly = true;
						// Et réalimenter les deux quotas irl
						if (this.PrintAccount is DoublePmv dp)
						{
							// For a double account the second account is credited, and only when
							// both accounts have a margin.
							if (dp.First.HasMargin && dp.Second.HasMargin)
							{
								dp.Second.Credit((double)(result.AmountDebited * 100));

								// Si le debit est partiel , une seconde requête est fait .
								if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account quota: '{dp.First.Id}' & '{dp.Second.Id}'  have been regularized with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
							}
						}
						else if (this.PrintAccount is SqlPmvAccount sqlAccount)
						{
							sqlAccount.Credit((double)(result.AmountDebited * 100));
							if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account quota: '{sqlAccount.Id}' have been regularized with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
						}
					}
				}
			}
			else
			{
				var errorCode = TransactionErrorCode.NotEnoughMasters;
				var QuotaId = string.Empty;

				// This path counts the Izly debit as done before any quota transfer is attempted.
				haveDebitedIzly = true;

				if (this.PrintAccount is DoublePmv doublePmv)
				{
					var quotaAIsSignedNegative = doublePmv.First.Quota < 0;
					var quotaBIsSignedNegative = doublePmv.Second.Quota < 0;

					// When both quotas of a double account are negative, each gets a transfer of
					// its own absolute value, and each outcome is logged separately.
					if (quotaAIsSignedNegative && quotaBIsSignedNegative) //-X & -X
					{
						var rebalanceResultA = (PerformQuotaTransaction(token, doublePmv.First.Id, Math.Abs(doublePmv.First.Value)));
						var rebalanceResultB = (PerformQuotaTransaction(token, doublePmv.Second.Id, Math.Abs(doublePmv.Second.Value)));

						if (rebalanceResultA == TransactionErrorCode.Success)
						{
							if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' have been regularized with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
						}
						else
						{
							if (Sioux.IsError) Sioux.Error($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' regularization failed with error: '{rebalanceResultA}' with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
						}

						if (rebalanceResultB == TransactionErrorCode.Success)
						{
							if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' have been regularized with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
						}
						else
						{
							if (Sioux.IsError) Sioux.Error($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' regularization failed with error: '{rebalanceResultB}' with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
						}
					}
					else
					{
						// Otherwise only one account is settled: the first when its quota is
						// negative, else the second.
						errorCode = quotaAIsSignedNegative
							? PerformQuotaTransaction(token, doublePmv.First.Id, Math.Abs(doublePmv.First.Value))
							: PerformQuotaTransaction(token, doublePmv.Second.Id, Math.Abs(doublePmv.Second.Value));

						QuotaId = quotaAIsSignedNegative
							? doublePmv.First.Id
							: doublePmv.Second.Id;
					}
				}
				else if (this.PrintAccount is SqlPmvAccount sqlAccount)
				{
					QuotaId = sqlAccount.Id;

					// A single SQL account receives the absolute quota amount shown to the user.
					errorCode = PerformQuotaTransaction(token, sqlAccount.Id, Math.Abs(user.Quota.Amount));
				}

				if (errorCode == TransactionErrorCode.Success)
				{
					if (Sioux.IsInfo) Sioux.Info($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' have been regularized with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
				}
				else
				{
					if (Sioux.IsError) Sioux.Error($"User: '{user.Domain}/{user.Login}' account quota: '{QuotaId}' regularization failed with error: '{errorCode}' with Izly (debited: {Math.Abs(quotaBeforeRegul)})");
				}
			}

			return new IzlyQuotaRebalanceResult { IzlyAmountUsed = haveDebitedIzly ? izlyAmountForRegul : 0 };
		}

		/// <summary>
		/// Credits cost units to a quota account as an Izly transfer to the token's account. A
		/// payment transaction is opened only when statistics are ready and writable, and it is
		/// committed or aborted with the credit's outcome. An unknown account id throws
		/// ArgumentException.
		/// </summary>
		public TransactionErrorCode PerformQuotaTransaction(Token token, string pmvId, double cost)
		{
			var account = this.Context.Quotas.GetAccount(pmvId);
			if (account == null)
			{
				throw new ArgumentException("Quota #" + pmvId + " was not found", nameof(pmvId));
			}

			var origine = "IZLY";
			var destination = token.Account;
			// The comment is "PMV" followed by the account code.
			var comment = "PMV" + account.Code;

			IPaymentTransaction? transaction = null;
			// The transaction records the negated cost, and the account value before and after
			// adding the cost.
			if (this.Context.Statistics.IsReady && !this.Context.Statistics.IsReadOnly)
				transaction = this.Context.Statistics.TransactionStart(account.UserDomain, account.UserName, token.FullName, origine, destination, -cost, account.Value, account.Value + cost, comment, TransactionOperationCode.Transfert, token.IP, Renvolia.Oem.Misc.UserAgent);

			// The credit result code is returned as is, so callers compare it with
			// TransactionErrorCode.Success.
			var rebalanceResult = account.Credit(cost, true);
			if (rebalanceResult != TransactionErrorCode.Success)
			{
				transaction?.Abort(rebalanceResult.ToString());
				Sioux.Error($"An error occured while {(cost < 0 ? $"debitting" : $"creditting")} {cost} units on quota #{account.Id} of user {account.UserDomain}\\{account.UserName}: {rebalanceResult} ! Transaction has been canceled.");
				return rebalanceResult;
			}

			transaction?.Commit();

			return rebalanceResult;
		}

		/// <summary>
		/// Fetches the Izly balance in hundredths for the session's card. It needs Izly support,
		/// the transmitter and support codes stored on the session by BeginNewSessionAsync, and the
		/// queue's "izly/transmitter-number" setting; each missing value returns 0. The login is
		/// used only in log messages.
		/// </summary>
		public async Task<int> GetIzlyUserBalance(string login, CancellationToken ct)
		{
			// These values come from the session, so this must run after the session was opened
			// with the Izly codes.
			var izlyEmetteur = this.IzlyTransmitterCode;
			var izlySupport = this.IzlySupportCode;
			if (this.Context.Izly == null)
			{
				if (Sioux.IsDebug) Sioux.Debug("Izly context does not exists. Izly workflow, will be skipped.");
				return 0;
			}

			if (!izlyEmetteur.HasValue)
			{
				if (Sioux.IsDebug) Sioux.Debug("Missing required value: izlyEmetteur for the izly workflow, will be skipped.");
				return 0;
			}

			if (!izlySupport.HasValue)
			{
				if (Sioux.IsDebug) Sioux.Debug("Missing required value: izlySupport for the izly workflow, will be skipped.");
				return 0;
			}

			var samDevice = this.Queue.ConfigNode.GetInt("izly/transmitter-number");
			if (!samDevice.HasValue)
			{
				if (Sioux.IsDebug) Sioux.Debug("Wrong Izly queue configuration! sam-number cannot be null or empty, the izly workflow, will be skipped.");
				return 0;
			}

			var support = await this.Context.Izly.GetUserBalance(izlyEmetteur.Value, samDevice.Value, izlySupport.Value, ct);

			// A balance counts as an error when the API returns an error label or an opposition
			// date; either case returns 0.
			var error = !string.IsNullOrEmpty(support.sLibelleErreur) || !string.IsNullOrEmpty(support.sDateOpposition);

			if (!error)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Izly balance for user: '{login}' received. Got: '{support.iSolde}'.");
				// A valid balance is also stored on the session as the Izly amount.
				UpdateSession(null, null, null, support.iSolde);
				return support.iSolde;
			}

			// An opposition date is checked before the error label, so a card flagged this way is
			// reported as opposed.
			if (!string.IsNullOrEmpty(support.sDateOpposition))
			{
				if (Sioux.IsWarning) Sioux.Warning("An error was returned by the Izly Api for card: " + login + ". This card is flagged as being opposed.");
				return 0;
			}

			if (!string.IsNullOrEmpty(support.sLibelleErreur))
			{
				if (Sioux.IsWarning) Sioux.Warning("An error was returned by the Izly Api for card: " + login + ". Error was: " + support.sLibelleErreur);

				// Error number -1000 gets an additional warning line.
				if (support.iNumeroErreur == -1000)
					if (Sioux.IsWarning) Sioux.Warning("This specific error is not linked to Watchdoc, but the API Provider. If the issue persist contact your partner.");

				return 0;
			}

			if (Sioux.IsWarning) Sioux.Warning("An error was returned by the Izly Api for card: " + login + ". Error was: " + support.sLibelleErreur);

			return 0;
		}

		#endregion
	}
}
