/*
 * Abstract base for the device-side web RPC endpoints. Each request is bound to a device session,
 * and the endpoints serve job details, job deletion, job release, page removal, client trace
 * logging, and billing code validation and search, as JSON or JSONP. OnBeforeActionAsync must
 * store the session returned by GetSessionHandler before any action runs, because every helper
 * property and action reads WesSession. The job actions share one order: log the request, read the
 * optional callback, check the login, optionally set an HTTP status, build the payload with
 * WesJson, then log and return it. Page edits end by calling UnblockJobs. Billing code search
 * splits into an in-memory trie path and a hierarchical folder path.
 */
namespace Renvolia.WES.Web
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Payment.Pmv;
	using Renvolia.Serialization.Json;
	using Renvolia.WES.Models;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.DataSources;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;

	public abstract class WesWebRpcController : MvcController
	{

		/// <summary>
		/// Trace level passed to every session logger dump call in this controller.
		/// </summary>
		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.RPC;

		/// <summary>
		/// Shared by all instances; each log call first checks the matching Is* flag so message
		/// strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "WesWebRpcController");

		#region Properties...

		/// <summary>True if HTTP status codes should be set on error responses</summary>
		protected bool m_useHttpStatusCode;

		/// <summary>
		/// Derived controllers supply the context; it is kept for the controller's lifetime and
		/// used for job lookups and billing code history.
		/// </summary>
		protected WesWebRpcController(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc);

			this.Watchdoc = watchdoc;
		}

		/// <summary>JSON Serialization settings</summary>
		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonCompact.WithIso8601Dates().WithEnumAsStrings();

		/// <summary>Current user session on this device</summary>
		protected WesDeviceSessionHandler WesSession { get; set; }

		/// <summary>WatchDoc instance object</summary>
		protected WatchdocContext Watchdoc { get; }

		/// <summary>Get the current WesInstance object</summary>
		protected WesInstance Instance => this.WesSession.WesInstance;

		/// <summary>Get the current printer queue object</summary>
		protected JobQueue Queue => this.WesSession.Queue;

		/// <summary>Get the current printer queue object id</summary>
		protected string QueueId => this.WesSession.QueueId;

		/// <summary>Get the current authentication/identity cookie</summary>
		protected Renvolia.Authentication.Token UserToken => this.WesSession.UserToken;

		#endregion

		#region Actions...

		/// <summary>
		/// Implemented by derived controllers to locate or create the device session for the
		/// current request; awaited once per action, before the base pre-action hook.
		/// </summary>
		protected abstract ValueTask<WesDeviceSessionHandler> GetSessionHandler();

		/// <summary>
		/// Every property below (Instance, Queue, QueueId, UserToken) dereferences WesSession, so
		/// nothing may run before this assignment.
		/// </summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			//note: must be done BEFORE calling the base impl, because this is what will initialize the async local !
			var session = await this.GetSessionHandler();
			this.WesSession = session;

			return await base.OnBeforeActionAsync(args);
		}

		/// <summary>
		/// Only error results are dumped here; the null-conditional skips logging when no session
		/// was set rather than throwing.
		/// </summary>
		protected override DspResult? OnAfterAction(DspResult? result, bool wasAborted)
		{
			// log the request and response
			if (result != null && result.IsError)
			{
				// Passes the live Response so the dump can include the status actually set on it.
				this.WesSession?.Logger.DumpDspResponse(TRACE_LEVEL, result, this.Response);
			}
			return base.OnAfterAction(result, wasAborted);
		}

		#endregion

		#region Helpers...

		/// <summary>Generates an action result that will serialize the object as JSON</summary>
		protected DspJsonResult WesJson(object data, string? callback = null, CrystalJsonSettings? settings = null, ICrystalJsonTypeResolver? customResolver = null, string? contentType = null)
		{
			// The result copies the current response's status code and description, so any status
			// set on Response (for example under m_useHttpStatusCode) must be set before calling
			// WesJson or it is lost.
			var res = this.Response;
			// An empty or null callback gives plain JSON; any other value gives the JSONP variant
			// wrapping the data in that callback name.
			return string.IsNullOrEmpty(callback)
				? new DspJsonResult(data, settings ?? this.JsonSettings, customResolver, contentType ?? res.ContentType, res.StatusCode, res.StatusDescription)
				: new DspJsonPResult(callback, data, settings ?? this.JsonSettings, customResolver, contentType ?? res.ContentType, res.StatusCode, res.StatusDescription);
		}

		/// <summary>
		/// Requires a session; dereferences WesSession without a null check.
		/// </summary>
		protected void DumpJsonRequest()
		{
			this.WesSession.Logger.DumpJsonRequest(TRACE_LEVEL, this.Request);
		}

		/// <summary>
		/// Returns its argument unchanged so callers can log and return in one expression.
		/// </summary>
		protected DspResult DumpDspResponse(DspResult res)
		{
			this.WesSession.Logger.DumpDspResponse(TRACE_LEVEL, res, this.Response);
			return res;
		}

		/// <summary>
		/// Same pass-through pattern as DumpDspResponse, for JSON results.
		/// </summary>
		protected DspJsonResult DumpDspJsonResponse(DspJsonResult res)
		{
			this.WesSession.Logger.DumpDspJsonResult(TRACE_LEVEL, res, this.Response);
			return res;
		}

		#endregion

		#region Authentication...

		/// <summary>
		/// Both parameters are ignored; the answer comes only from the session's connection flag.
		/// Every job action calls this first, so an override changes the login gate for all of
		/// them.
		/// </summary>
		public virtual async Task<bool> CheckLogin(DspWebRequest req, Renvolia.Authentication.Token token)
		{
			// Sometimes when the Agent isn't very responsive, it will try to call Web API that trigger this CheckLogin,
			// and if we also try to re-login on it .. it can deadlock, so we just say Yes
			// we are probably the cause of this deadlock, since we also have a similar impl in [WesDeviceSessionHandler.ValidateToken]
			return this.WesSession.IsUserConnected;
		}

		#endregion

		#region User Jobs...

		/// <summary>Get Details of a given Job</summary>
		[HttpGetOrPost]
		public async Task<DspResult> Job(string id)
		{
			// Logged before the login check so rejected requests are also traced.
			this.DumpJsonRequest();

			string? callback = this.Request.Params.AsString("callback");
			var logged = await this.CheckLogin(this.Request, this.WesSession.UserToken);
			if (!logged)
			{
				// The HTTP status is only changed when the flag is set; otherwise the error
				// travels in the JSON body with the response's existing status.
				if (this.m_useHttpStatusCode) this.Response!.StatusCode = HttpStatusCode.BadRequest;
				return this.WesJson(new { Error = WesError.InvalidSessionId() }, callback);
			}
			if (Sioux.IsProfile)
			{
				Sioux.Profile("Jobs called with id " + id);
			}
			//note: we can't just call the service directly on the context, because it should return the job even if the user can't see/print it; the UI wants to display an appropriate error message!
			(Job[] Jobs, int _) = await this.WesSession.GetUserJobsSorted(string.Empty, 0, 0, this.Cancellation);
			// Matching on GlobalId is ordinal string equality; an id matching no job gives the
			// JobNotFound error below.
			var job = Jobs.FirstOrDefault(j => j.GlobalId == id);
			object result;
			if (job == null)
			{
				if (this.m_useHttpStatusCode) this.Response!.StatusCode = HttpStatusCode.NotFound;
				result = new { Error = WesError.JobNotFound(id) };
			}
			else
			{
				// Chooses how the alternate-mode prices are computed: by the token-aware job cost
				// when the instance displays "PRICE", otherwise by the queue's real cost, which
				// ignores the token.
				Func<Job, Renvolia.Authentication.Token, PrinterQueue, bool?, bool?, int?, double> getCost;
				if (this.Instance.MonetaryDisplay == "PRICE")
				{
					getCost = (j, token, queue, forceMono, forceDuplex, nbCopies) => j.Cost(token, queue, forceMono, forceDuplex, nbCopies);
				}
				else
				{
					getCost = (j, token, queue, forceMono, forceDuplex, nbCopies) => queue.ComputeRealCost(j, forceMono, forceDuplex, nbCopies);
				}

				// Cost and Price are always filled with both formulas, whatever MonetaryDisplay
				// says; only the six per-variant prices follow getCost.
				result = new
				{
					Data = new WesDetailedJob
					{
						Id = job.GlobalId,
						Key = job.Key,
						Date = job.Date,
						Title = job.OriginalTitle,
						Type = job.Type,
						Sheets = job.Sheets,
						Pages = job.LogicalPages,
						ColorPages = job.GetColorPages(this.Queue),
						Copies = job.Copies,
						Cost = (decimal) this.Queue.ComputeRealCost(job),
						Price = (decimal) job.Cost(this.UserToken, this.Queue),
						IsColor = job.GetIsColor(this.Queue),
						IsDuplex = job.GetIsDuplex(this.Queue),
						StationName = job.StationName,
						StationDns = job.StationDNS,
						Delay = job.GetDelay(this.Queue),
						Features = job.ComputeJobFeatures(this.WesSession.Queue),
						IsDisabled = !WesSession.CanPrintJob(job, out var disabledMsgKey, false), // if true show Lock Btn on UI + Disable checkbox
						DisabledMsgKey = disabledMsgKey,
						SpoolTransformationTicket = job.SpoolTransformationTicket,

						// prices
						SingleCopyPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, null, null, 1),
						ToMonoPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, true, null, 1),
						ToMonoDuplexPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, true, true, 1),
						ToMonoSimplexPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, true, false, 1),
						ToDuplexPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, null, true, 1),
						ToSimplexPrice = getCost(job, this.UserToken, (PrinterQueue)this.Queue, null, false, 1),
						Duration = Renvolia.Diagnostics.Logging.LogProviders.FormatDuration(DateTime.Now - job.Date)
					}
				};
			}
			// The same settings are passed explicitly here; WesJson would fall back to
			// JsonSettings anyway when none is given.
			var res = this.WesJson(result, callback, this.JsonSettings);
			this.DumpDspJsonResponse(res);
			return res;
		}

		/// <summary>Delete jobs by ID</summary>
		[HttpPost]
		public virtual async Task<DspResult> Delete()
		{
			this.DumpJsonRequest();

			string? callback = this.Request.Params.AsString("callback");

			var logged = await this.CheckLogin(this.Request, this.WesSession.UserToken);
			if (!logged)
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var res = this.WesJson(new { Error = WesError.InvalidSessionId() }, callback);
				this.DumpDspJsonResponse(res);
				return res;
			}

			// Requests without a JSON content type are rejected with a plain HTTP 400 rather than
			// a JSON error payload.
			if (!this.Request.IsJsonBody)
			{
				var res = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid Content-Type '" + this.Request.ContentType + "', 'application/json' was expected");
				this.DumpDspResponse(res);
				return res;
			}

			var body = this.BodyAsJsonObject(false);

			// A missing body or a missing "Ids" member both give null and the InvalidBody error
			// below.
			string[]? ids = body?.Get<string[]>("Ids");
			if (ids == null)
			{
				if (m_useHttpStatusCode)
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Id array is missing");
				var res = this.WesJson(new { Error = WesError.InvalidBody("Id array is missing") }, callback, this.JsonSettings);
				this.DumpDspJsonResponse(res);
				return res;
			}

			var results = new JsonArray(ids.Length);

			// The session returns the ids it actually deleted; everything else requested is
			// reported as failed.
			var deleted = await this.WesSession.JobsDelete(ids, this.Cancellation);
			// Ordinal comparison: ids must match exactly, including case.
			var deletedHash = deleted.ToHashSet(StringComparer.Ordinal);

			// One result per requested id in request order; a duplicated id appears twice. For
			// example, ids [a, b] with only a deleted give a Success and b Failed.
			foreach (var id in ids)
			{
				string result = deletedHash.Contains(id) ? "Success" : "Failed";
				if (Sioux.IsProfile)
				{
					Sioux.Profile("Delete " + result + " for job: " + id);
				}
				results.Add(JsonValue.FromValue(new { Id = id, Result = result }));
			}

			{
				var res = this.WesJson(new { Data = new { Results = results } }, callback, this.JsonSettings);
				this.DumpDspJsonResponse(res);
				return res;
			}
		}


		/// <summary>Resume .. APi that will unblock jobs</summary>
		/// <returns></returns>
		[HttpPost]
		public virtual async Task<DspResult> Print()
		{
			this.DumpJsonRequest();
			var callback = this.Request.Params.AsString("callback");

			// check session state
			bool logged = await this.CheckLogin(this.Request, this.WesSession.UserToken);
			if (!logged)
			{
				if (m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var res = this.WesJson(new { Error = WesError.InvalidSessionId() }, callback);
				this.DumpDspJsonResponse(res);
				return res;
			}

			// Unlike Delete, the content type is not checked; a body that cannot be read as a JSON
			// object counts as null.
			var body = this.BodyAsJsonObject(false);
			if (body == null)
			{
				// this happen because of empty filter list, no need to log here
				return this.Success();
			}
			// ids may be null here; UnblockJobs turns that into the "Id array is missing" error.
			string[]? ids = body.Get<string[]>("Ids");
			if (Sioux.IsProfile)
			{
				// With null ids the count interpolates as empty text.
				Sioux.Profile($"Print called for {ids?.Length:N0} jobs");
			}
			var result = await UnblockJobs(ids, callback);
			this.DumpDspJsonResponse(result);
			return result;

		}

		/// <summary>
		/// Shared by Print and page edits. It pays for and releases the given jobs through the
		/// session, then reports the outcome for each id together with totals.
		/// </summary>
		protected virtual async Task<DspJsonResult> UnblockJobs(IList<string>? ids, string? callback)
		{
			if (ids == null)
			{
				// This status is set regardless of m_useHttpStatusCode.
				this.Response.SetStatus(HttpStatusCode.BadRequest, "Id array is missing");
				return this.WesJson(new { Error = WesError.InvalidBody("Id array is missing") }, callback, this.JsonSettings);
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Unblocking {ids.Count:N0} job(s) for {this.UserToken?.Name} on device {this.QueueId}");
			}

			// The session returns a report; only its FailedJobIds list decides which ids are
			// marked Failed below.
			var report = await this.WesSession.PayAndUnblock(ids!, this.Cancellation);

			var failedHash = report.FailedJobIds.ToHashSet(StringComparer.Ordinal);

			// A deferred query over the caller's ids, each tagged Success unless listed as failed.
			// For example, ids [a, b] with failed [b] give a Success and b Failed.
			var results = ids.Select((id) => !failedHash.Contains(id) ? new { Id = id, Result = "Success" } : new { Id = id, Result = "Failed" });

			var obj = new
			{
				HasErrors = report.HasErrors,
				TotalJobsCount = report.TotalJobsCount,
				TotalPages = report.TotalPages,
				TotalCost = report.TotalCost != 0 ? report.TotalCost : (double?) null,
				PaymentResult = report.PaymentResult,
				UnblockedPages = report.UnblockedPages,
				UnblockedCost = report.UnblockedCost != 0 ? report.UnblockedCost : (double?) null,
				Results = results,
				Quota = WesSession.Quota,
			};

			if (report.HasErrors)
			{
				if (m_useHttpStatusCode) this.Response!.StatusCode = HttpStatusCode.InternalServerError;
				// On errors the whole report is sent under Error instead of Data, with status 500
				// only when the flag is set.
				return this.WesJson(new { Error = obj }, callback, this.JsonSettings);
			}

			return this.WesJson(new { Data = obj }, callback, this.JsonSettings);
		}

		/// <summary>Delete a single job's specific page</summary>
		/// <param name="id"></param>
		/// <returns></returns>
		[HttpPost]
		public virtual async Task<DspResult> Edit(string id)
		{
			this.DumpJsonRequest();

			var callback = this.Request.Params.AsString("callback");

			var logged = await this.CheckLogin(this.Request, this.WesSession.UserToken);
			if (!logged)
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var res = this.WesJson(new { Error = WesError.InvalidSessionId() }, callback);
				this.DumpDspJsonResponse(res);
				return res;
			}

			var body = this.BodyAsJsonObject(false);
			// A missing body or missing "Ids" leaves pagesToDelete null; PerformPageDeleteV1
			// reports that after checking the job.
			int[]? pagesToDelete = body?.Get<int[]>("Ids");

			if (Sioux.IsProfile)
			{
				Sioux.Profile("Edit called for Job[" + id + "]");
			}
			// The incoming id is parsed first, and its raw job id is what the lookup in
			// PerformPageDeleteV1 uses.
			return await PerformPageDeleteV1(PullPrintManager.ParseJobId(id, this.Watchdoc).RawJobId, pagesToDelete, callback);
		}

		/// <summary>
		/// Removes pages from one of the current user's jobs, then releases it through UnblockJobs.
		/// Out-of-range page numbers and attempts to remove every page throw instead of returning a
		/// JSON error.
		/// </summary>
		public async Task<DspResult> PerformPageDeleteV1(string jobId, int[] pagesToDelete, string? callback)
		{
			// The job is looked up globally first, then checked against the user's own list.
			var job = (Job)Watchdoc.GetJob(jobId);
			if (job != null)
			{
				// only the jobs of the current user can be edited
				(Job[] userJobs, int _) = await this.WesSession.GetUserJobsSorted(string.Empty, 0, 0, this.Cancellation);
				var jobKey = job.JobId;
				// A job that exists but is not in the user's list gets the same not-found response
				// as an unknown id.
				if (!userJobs.Any(j => j.JobId == jobKey))
				{
					job = null;
				}
			}
			if (job == null)
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.NotFound;
				var res = this.WesJson(new { Error = WesError.JobNotFound(jobId) }, callback, this.JsonSettings);
				this.DumpDspJsonResponse(res);
				return res;
			}

			// WHITELIST: if all pages available then throw new {one:'Can't delete all pages'}
			int pCount = job.LogicalPages;
			// Mask over zero-based logical page indices: true keeps a page and false deletes it.
			var pagesToRetain = new bool[pCount];

			for (int i = 0; i < pCount; i++)
			{
				pagesToRetain[i] = true;
			}

			// Checked only after the job lookup, so an unknown job is reported as not found even
			// when no pages were sent.
			if (pagesToDelete == null)
			{
				if (m_useHttpStatusCode) this.Response.SetStatus(HttpStatusCode.BadRequest, "pages array is missing");
				var err = WesError.InvalidBody("no pages given..");
				var res = this.WesJson(new { Error = err }, callback, this.JsonSettings);
				this.DumpDspJsonResponse(res);
				return res;
			}
			if (Sioux.IsProfile)
			{
				Sioux.Profile("deleting " + pagesToDelete.Length + " pages");
			}
			// Indices are zero-based, and a repeated index just clears the same slot again. For
			// example, with 3 pages, [0, 2] leave the mask [false, true, false].
			foreach (int p in pagesToDelete)
			{
				// Any index outside 0 to pCount-1 aborts the whole request before anything is
				// changed.
				if (p < 0 || p >= pCount)
				{
					throw new ArgumentOutOfRangeException(nameof(pagesToDelete), p, "Invalid page number");
				}
				pagesToRetain[p] = false;
			}
			// For example, with 3 pages, [0, 1, 2] clear every slot and this throws. An empty
			// array keeps all pages, and the job is still processed and released.
			if (pagesToRetain.All(b => !b))
			{
				throw new InvalidOperationException("Cannot delete ALL pages from the document");
			}

			var jobProgram = new JobProcessingProgram();
			// The mask passed to the command lists the pages to keep, not the pages to delete.
			jobProgram.AddCommand(JobProcessingCommand.DeletePages, pagesToRetain);

			// Transformation uses the session's spool transformation flag and the instance's
			// accounting setting; a false return stops before any release.
			if (!job.ProcessProgram(jobProgram, this.WesSession.IsSpoolTransformationEnabled, this.Instance.WesAccounting))
			{
				if (m_useHttpStatusCode) this.Response.SetStatus(HttpStatusCode.InternalServerError, "Job transformation failed");
				var err = WesError.ServerError("Failure", "Job transformation failed");
				var res = this.WesJson(new { Error = err }, callback, this.JsonSettings);
				this.DumpDspJsonResponse(res);
				return res;
			}

			// Releases the edited job right away, so the response is the same report that Print
			// returns.
			string[] jobArray = [job.JobId];
			// UnblockJobs builds the response without logging it, so it is dumped here before
			// returning.
			var unblocked = await this.UnblockJobs(jobArray, callback);
			this.DumpDspJsonResponse(unblocked);
			return unblocked;
		}

		#endregion

		#region Misc routes...

		/// <summary>Log a message developed as ad-hoc route 5001 </summary>
		/// <returns></returns>
		[HttpPost]
		public virtual DspResult Trace()
		{
			this.DumpJsonRequest();

			string? callback = this.Request.Params.AsString("callback");
			var body = this.BodyAsJsonObject(false);
			// Trace needs no login; only the body is required.
			if (body == null)
			{
				return MissingBody();
			}
			// first determine the level
			string? levelS = body.Get<string>("Level");
			// Enum.TryParse is case-sensitive and also accepts numeric strings; a missing or
			// unrecognized level falls back to Info.
			if (!Enum.TryParse(levelS, out SiouxLevel level))
			{
				level = SiouxLevel.Info;
			}

			string? message = body.Get<string>("Message");
			string? component = body.Get<string>("Component");

			// Each message is tagged with the caller's remote address and the client-supplied
			// component; a level that is disabled in the sink drops the message silently.
			switch (level)
			{
				case SiouxLevel.Profile:
				{
					if (Sioux.IsProfile) Sioux.Profile("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Debug:
				{
					if (Sioux.IsDebug) Sioux.Debug("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Verbose:
				{
					if (Sioux.IsVerbose) Sioux.Verbose("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Info:
				{
					if (Sioux.IsInfo) Sioux.Info("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Warn:
				{
					if (Sioux.IsWarning) Sioux.Warning("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Error:
				{
					if (Sioux.IsError) Sioux.Error("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
				case SiouxLevel.Fatal:
				{
					if (Sioux.IsFatal) Sioux.Fatal("WES Trace [" + this.Request.RemoteAddress + "] >>> " + component + " || " + message);
					break;
				}
			}

			// Always answers OK, whether or not the message was written.
			var res = this.WesJson(new { Data = "OK" }, callback, this.JsonSettings);
			this.DumpDspJsonResponse(res);
			return res;
		}

		/// <summary>Validate a billing code</summary>
		/// <returns></returns>
		[HttpPost]
		public DspResult ValidateBillingCode()
		{
			// Checking if billingCode is filled and not empty.
			// Verifying if basecode can select code in DataSource.
			// Verifying  if code is in UserView.

			DspJsonResult res;
			// Starts empty so the value is defined on the early exits; the catch blocks use Failed
			// and do not read it.
			string? callback = string.Empty;
			try
			{
				this.DumpJsonRequest();
				if (Sioux.IsInfo) Sioux.Info("call ValidateBillingCode");
				// Content type and body errors return plain HTTP 400 results, while the billing
				// code checks below return JSON errors.
				if (!this.Request.IsJsonBody)
				{
					var x = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid Content-Type '" + this.Request.ContentType + "', 'application/json' was expected");
					this.DumpDspResponse(x);
					return x;
				}

				callback = this.Request.Params.AsString("callback");
				var body = this.BodyAsJsonObject(false);
				if (body == null)
				{
					var x = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid request, body is missing");
					this.DumpDspResponse(x);
					return x;
				}

				// Surrounding whitespace is removed, so a code made only of spaces is treated as
				// missing.
				string? billingCode = body.Get<string>("billingCode")?.Trim();
				if (string.IsNullOrEmpty(billingCode))
				{
					// Set unconditionally, unlike the m_useHttpStatusCode-guarded errors in the
					// job actions.
					this.Response.StatusCode = HttpStatusCode.BadRequest;
					res = this.WesJson(new { Error = "Error", Data = WesError.MissingArgument("billingCode") }, callback, this.JsonSettings);
					this.DumpDspResponse(res);
					return res;
				}

				ValidationError validCodeError = ValidationError.None;
				if (this.WesSession.DataSourceWrapper == null)
				{
					// Thrown inside the try, so the caller receives a 500 through the generic
					// catch.
					throw new InvalidOperationException("The datasource wrapper is null");
				}

				// othewise throw the catch!
				validCodeError = this.WesSession.DataSourceWrapper.DataSource.Validate(billingCode, this.WesSession.DataSourceWrapper?.UserView);
				if (validCodeError != ValidationError.None)
				{
					res = this.WesJson(new { Error = "Error", Data = WesError.InvalidArgument("BillingCode", validCodeError.ToString()) }, callback, this.JsonSettings);
					this.DumpDspResponse(res);
					return res;
				}

				if (this.UserToken == null)
				{
					throw new InvalidOperationException("The user token in the session is null");
				}

				// Stored only after validation passes: the code is recorded for the account's
				// recent codes and becomes the code on the session token.
				this.Watchdoc.LastSelectedBillingCodes.AddItem(this.UserToken.Account, billingCode);
				this.UserToken.Code = billingCode;

				res = this.WesJson(new
				{
					Response = "Success",
					UserMode = "Jobs",
					BillingCode = billingCode
				}, callback, this.JsonSettings);

			}
			catch (OperationCanceledException ex)
			{
				if (Sioux.IsInfo) Sioux.Info(ex.Message);

				// Cancellation maps to 503 and any other exception to 500; the more specific catch
				// must come first.
				return this.Failed(HttpStatusCode.ServiceUnavailable, ex.Message);
			}
			catch (Exception ex)
			{
				if (Sioux.IsInfo) Sioux.Info(ex.Message);

				return this.Failed(HttpStatusCode.InternalServerError, ex.Message);
			}
			// Only the success path reaches here; every error path returned earlier.
			this.DumpDspResponse(res);
			return res;
		}

		/// <summary>Filter operation on Billing codes</summary>
		/// <returns></returns>
		[HttpPost]
		public DspResult FilterBillingCodes()
		{

			// parameters
			//-- filterString          => search the "user input string" in the available codes (value and/or label)
			//-- currentLevelCode      => contains the current folder of the user navigation tree.
			//-- filterOptions         => custom options object corresponding to DataSource settings + *    
			//                          ex: sortByValue, sortReversed, showDeleted, previousNodesMaxCount, maxDisplayableItems, offset .....

			DspJsonResult result;
			string? callback = string.Empty;
			try
			{
				// Same as DumpJsonRequest, called on the logger directly.
				this.WesSession.Logger.DumpJsonRequest(TRACE_LEVEL, this.Request);
				if (Sioux.IsInfo) Sioux.Info("FilterBillingCodes called from " + this.Request.RemoteAddress);

				if (!this.Request.IsJsonBody)
				{
					var res = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid Content-Type '" + this.Request.ContentType + "', 'application/json' was expected");
					this.DumpDspResponse(res);
					return res;
				}

				callback = this.Request.Params.AsString("callback");
				var body = this.BodyAsJsonObject(false);
				if (body == null)
				{
					var res = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid request, body is missing");
					this.DumpDspResponse(res);
					return res;
				}

				// RPC parameters are a payload so use the JSON body parsing.
				string? filterString = body.Get<string>("filterString");
				// The options become a dynamic object; the helpers read its members by name, and a
				// bad value there throws and lands in the catch below.
				object filterOptions = body.GetValue("filterOptions").ToDynamicObject();

				// A null wrapper or view throws here and is reported through the generic catch as
				// ErrorCode 500.
				if (((IHierarchicalDataSourceView)this.WesSession.DataSourceWrapper.UserView).HasTrieInMemory)
				{
					// Only the trie search upper-cases the filter (invariant culture); the folder
					// search passes it unchanged.
					return this.FilterBillingCodesForTrie(callback, filterString?.ToUpperInvariant(), filterOptions);
				}
				else
				{
					// The current folder is read only for the folder path; the trie search ignores
					// it.
					string? currentLevelCode = body.Get<string>("currentLevelCode");
					return this.FilterCodesForFolder(callback, currentLevelCode, filterString, filterOptions);
				}

			}
			catch (OperationCanceledException ex)
			{
				if (Sioux.IsInfo) Sioux.Info(ex.Message);

				// Errors are returned as a JSON payload with an ErrorCode member; the HTTP status
				// of the response is not changed here.
				result = this.WesJson(new { Response = "Error", ErrorCode = 503, ErrorMessage = ex.Message }, callback, this.JsonSettings);
				this.DumpDspResponse(result);
				return result;
			}
			catch (Exception ex)
			{
				if (Sioux.IsInfo) Sioux.Info(ex.Message);
				result = this.WesJson(new { Response = "Error", ErrorCode = 500, ErrorMessage = ex.Message }, callback, this.JsonSettings);
				this.DumpDspResponse(result);
				return result;
			}
		}

		/// <summary>
		/// Searches the two in-memory tries, by value and by label, and returns either matching
		/// codes or per-character child counts for the next level of navigation.
		/// </summary>
		private DspResult FilterBillingCodesForTrie(string? callback, string? filterString, object filterOptions)
		{
			List<BillingCode>? list = null;
			IEnumerable<KeyValuePair<char, int>>? children = null;
			int accumulatedCount = 0;
			var filterScope = this.Instance.SearchScope;
			// Only Contains maps to a contains search; every other method falls back to
			// StartsWith.
			var filterMethod = this.Instance.SearchMethod switch
			{
				DataSourceSearchOptions.SearchMethod.Contains => Renvolia.Collections.TrieSearchMethod.Contains,
				_ => Renvolia.Collections.TrieSearchMethod.StartsWith,
			};

			Renvolia.Collections.Trie<string, char, BillingCode>.TrieNodeInformation? searchValues = null, searchLabels = null;

			// Defaults to the view's total code count (0 without a wrapper), so the whole view may
			// be shown unless the client sets a limit.
			int maxDisplayableItems = this.WesSession.DataSourceWrapper?.UserView.CodesCount ?? 0;
			// The option is read as a string; int.Parse throws on non-numeric text, and that
			// exception reaches the caller's catch.
			if (filterOptions != null && !string.IsNullOrEmpty((string)(filterOptions as dynamic).maxDisplayableItems))
			{
				maxDisplayableItems = int.Parse((string)(filterOptions as dynamic).maxDisplayableItems);
			}

			var trieDataSourceView = (IHierarchicalDataSourceView)this.WesSession.DataSourceWrapper!.UserView;

			// With no filter, no codes are listed; only the first-level characters and their
			// counts are returned, and accumulatedCount stays 0.
			if (string.IsNullOrEmpty(filterString))
			{
				// no filter string => we must accumulate from both trie, merging the results so if present in both, only considered once

				var valuesRootChildren = trieDataSourceView.TrieByValue.ChildrenWithCount("");
				var labelsRootChildren = trieDataSourceView.TrieByLabel.ChildrenWithCount("");

				// Children from both tries are merged per character, keeping the larger count
				// rather than the sum. For example, values {A:3, B:1} and labels {A:5} give {A:5,
				// B:1}.
				children = (valuesRootChildren, labelsRootChildren) switch
				{
					(null, null) => null,
					({ }, null) => valuesRootChildren.GroupBy(kvp => kvp.Key, kvp => kvp.Value).Select(grp => new KeyValuePair<char, int>(grp.Key, grp.Max())),
					(null, { }) => labelsRootChildren.GroupBy(kvp => kvp.Key, kvp => kvp.Value).Select(grp => new KeyValuePair<char, int>(grp.Key, grp.Max())),
					({ }, { }) => valuesRootChildren.Concat(labelsRootChildren).GroupBy(kvp => kvp.Key, kvp => kvp.Value).Select(grp => new KeyValuePair<char, int>(grp.Key, grp.Max()))
				};
			}
			else
			{

				// accumulate according to the search scope: if only Value, the Label trie is not queried

				if (filterScope == DataSourceSearchOptions.SearchScope.Both || filterScope == DataSourceSearchOptions.SearchScope.Value)
				{
					// Queried only when the search scope includes values.
					searchValues = trieDataSourceView.TrieByValue.GetNodeInformation(filterString!, filterMethod, maxDisplayableItems);
				}

				if (filterScope == DataSourceSearchOptions.SearchScope.Both || filterScope == DataSourceSearchOptions.SearchScope.Label)
				{
					// Queried only when the search scope includes labels.
					searchLabels = trieDataSourceView.TrieByLabel.GetNodeInformation(filterString!, filterMethod, maxDisplayableItems);
				}

				if (searchValues != null && searchLabels != null)
				{

					// When both tries match, the codes are listed only if neither side reports too
					// many results and their union still fits the limit; otherwise only the
					// children are returned.
					if (!searchValues.IsNotFound && !searchLabels.IsNotFound)
					{
						if (!searchValues.IsTooManyResults && !searchLabels.IsTooManyResults)
						{
							// attemp to accumulate
							list = searchValues.Values.Union(searchLabels.Values).ToList();
							// These merged results may still accumulate to much after the Merge.
							if (list.Count > maxDisplayableItems)
							{
								// For example, 4 value hits and 3 label hits whose union holds 6
								// codes, with a limit of 5, give no list; the count then falls
								// back to the deep child counts.
								list = null;
							}
						}

						// Children are merged per character with the larger count, as in the
						// empty-filter case.
						children = searchValues.Children.Concat(searchLabels.Children).GroupBy(kvp => kvp.Key, kvp => kvp.Value).Select(grp => new KeyValuePair<char, int>(grp.Key, grp.Max()));
					}
					else if (searchValues.IsNotFound && !searchLabels.IsNotFound)
					{
						list = searchLabels.Values;
						children = searchLabels.Children.ToList();
					}
					else if (!searchValues.IsNotFound && searchLabels.IsNotFound)
					{
						list = searchValues.Values;
						children = searchValues.Children.ToList();
					}

					// The count is the listed codes when a list exists, otherwise the larger deep
					// count of the two sides. If neither side matched, the list and children stay
					// null.
					accumulatedCount = list != null ? list.Count : Math.Max(searchValues.DeepChildCount, searchLabels.DeepChildCount);
				}
				else if (searchValues != null)
				{
					// With a single scope the trie's values are used as they are; no limit check
					// is made here beyond what GetNodeInformation applies.
					list = searchValues.Values;
					accumulatedCount = searchValues.DeepChildCount;
					if (searchValues.Children != null)
					{
						children = searchValues.Children.ToList();
					}
				}
				else if (searchLabels != null)
				{
					list = searchLabels.Values;
					accumulatedCount = searchLabels.DeepChildCount;
					if (searchLabels.Children != null)
					{
						children = searchLabels.Children.ToList();
					}
				}

			}

			// Children are sorted by character for display; null lists and children are sent as
			// null.
			var result = this.WesJson(new
			{
				Response = "Success",
				Values = list != null ? list : null,
				AccumulatedItemsCount = accumulatedCount,
				Children = children != null ? children.OrderBy(kvp => kvp.Key) : null
			}, callback, this.JsonSettings);
			this.DumpDspResponse(result);
			return result;
		}

		/// <summary>
		/// Lists codes under one folder of a hierarchical data source. A single folder result is
		/// followed downward automatically, and the response includes the path to the level finally
		/// shown.
		/// </summary>
		private DspResult FilterCodesForFolder(string? callback, string? currentLevelCode, string? filterString, object filterOptions)
		{
			bool deepSearch = false;

			if (filterOptions != null)
			{
				// deepSearch is taken only when the option is an actual boolean; any other value
				// leaves it false.
				if ((filterOptions as dynamic).deepSearch != null && (filterOptions as dynamic).deepSearch is bool)
				{
					deepSearch = (filterOptions as dynamic).deepSearch;
				}
			}
			var searchOptions = new DataSourceSearchOptions();
			int offset = 0;
			int maxDisplayableItems = this.WesSession.DataSourceWrapper?.UserView.CodesCount ?? 0;
			bool showDeleted = false;

			if (filterOptions != null)
			{
				if ((filterOptions as dynamic).showDeleted != null)
				{
					// Assigned with no type check, so a non-boolean value throws at run time and
					// reaches the caller's catch.
					showDeleted = (filterOptions as dynamic).showDeleted;
				}

				if (!string.IsNullOrEmpty((string)(filterOptions as dynamic).offset))
				{
					// offset and maxDisplayableItems come as strings and go through int.Parse, so
					// non-numeric text throws.
					offset = int.Parse((string)(filterOptions as dynamic).offset);
				}

				if (!string.IsNullOrEmpty((string)(filterOptions as dynamic).maxDisplayableItems))
				{
					maxDisplayableItems = int.Parse((string)(filterOptions as dynamic).maxDisplayableItems);
				}
			}

			searchOptions.FilterScope = this.Instance.SearchScope;
			searchOptions.FilterMethod = this.Instance.SearchMethod;

			if (!string.IsNullOrEmpty(filterString))
			{
				// An empty filter leaves Matching unset, which lists the whole folder.
				searchOptions.Matching = filterString;
			}

			List<BillingCodeHierarchical>? list = null;
			string? levelCode = currentLevelCode;
			List<BillingCodeHierarchical>? treePath = null;
			int accumulatedCount = 0;


			// A data source that is not hierarchical yields no list, no tree path and a count of
			// 0.
			if (this.WesSession.DataSourceWrapper?.DataSource is IHierarchicalDataSource dataSource)
			{
				List<BillingCodeHierarchical>? result = null;
				var dataSourceView = (IHierarchicalDataSourceView)this.WesSession.DataSourceWrapper.UserView;
				// Active and deleted codes are included only when showDeleted is true, and the out
				// parameter gives the total match count for paging.
				result = dataSource.ListCodesUnder(currentLevelCode!, searchOptions, dataSourceView, offset, maxDisplayableItems, out accumulatedCount, deepSearch, SelectableStatus.All, !showDeleted);

				list = result;

				// auto drill down
				int maxDrilldowns = 5;
				// Whenever a level holds exactly one code that has children, the listing steps
				// into it automatically.
				while (list != null && list.Count == 1 && list[0].HasChildren)
				{
					// At most 5 steps. For example, after the fifth step, if the level still holds
					// a single code with children, the chain is treated as too deep and the first
					// listing is shown again.
					maxDrilldowns--;
					currentLevelCode = list[0].Value;

					list = dataSource.ListCodesUnder(currentLevelCode!, searchOptions, dataSourceView, offset, maxDisplayableItems, out accumulatedCount, deepSearch, SelectableStatus.All, !showDeleted);

					if (maxDrilldowns <= 0 && list != null && list.Count == 1 && list[0].HasChildren)
					{
						// went too deep, use up level
						list = result;
						// Restores the folder the client asked for, so the tree path below matches
						// the list being returned.
						currentLevelCode = levelCode;
						break;
					}
				}

				// Computed for the level finally shown, which may be deeper than the requested one
				// after drilling down.
				treePath = dataSource.GetCodePath(currentLevelCode!, dataSourceView);
			}

			var response = this.WesJson(new
			{
				Response = "Success",
				Data = list != null ? list : null,
				TreePath = treePath != null ? treePath : null,
				AccumulatedItems = accumulatedCount,
				HasOffset = offset > 0,
				HasOutOfRangeCount = (accumulatedCount > offset + maxDisplayableItems)
			}, callback, this.JsonSettings);
			this.DumpDspResponse(response);
			return response;
		}

		#endregion
	}

}
