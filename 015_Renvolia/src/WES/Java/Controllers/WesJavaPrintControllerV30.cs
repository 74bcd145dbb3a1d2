/*
 * Serves the HP DSP Java print endpoints under ~/3.1/Print, plus one ~/3.2 route: the user's held
 * jobs with prices and action links, job details, single and batch delete, unblock, page editing
 * and previews. Every action first runs EnsureUserSessionIsValid, which restores the WesSession
 * user from the X-DSP-Session-Id token, and then delegates the work to WesSession. Most replies
 * echo WesSession.Quota and WesSession.CurrentNonce so the client can refresh its quota and
 * session id. ComputeJobActions turns a job's features into action URLs, and GetJobDetails
 * resolves local or remote job ids for both details routes.
 */
using System.Collections.Generic;
using Renvolia.Logging.Distributed;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Queues;
using NodaTime;

namespace Renvolia.WES.Java.Controllers
{
	using System;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using System.Web;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition;
	using Renvolia.Serialization;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.WES.Models;

	/// <summary>Controller Print pour le protocole HP DSP Java</summary>
	[MvcController(ControllerName = "WesJavaPrint30", VirtualPath = "~/3.1/Print")]
	public class WesJavaPrintControllerV30 : WesJavaControllerBase
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesJavaPrintControllerV30));

		/// <summary>
		/// Only the presence of this request header is checked, not its value. When it is present,
		/// the details link points to JobDetailsWithQuota on the ~/3.2 route.
		/// </summary>
		private static readonly string WITH_QUOTA_HEADER = "X-WD-With-Quota";

		/// <summary>
		/// These are the candidates passed to MatchBestMimeType when a preview request does not
		/// name a mimeType.
		/// </summary>
		private static readonly string[] PreviewSupportedMimeTypes = new string[] { "image/png", "image/jpeg", "image/bmp", "image/gif", "application/octet-stream" };

		/// <summary>
		/// Splits remote job ids of the form {contextID}:{remoteJobID}; an id without ':' is
		/// treated as a local job id.
		/// </summary>
		private static readonly char[] JobIdSeparator = new char[] { ':' };

		/// <summary>Constructeur</summary>
		/// <param name="watchdoc">Dépend du composant principal du serveur</param>
		public WesJavaPrintControllerV30(WatchdocContext watchdoc)
			: base(watchdoc)
		{}

		/// <summary>Retrieve the session ID stored in the request's X-DSP-Session-Id header, ensure that it is valid and restore the session with the user found in the header.</summary>
		protected async Task EnsureUserSessionIsValid()
		{
			//I - Retrieve the session ID from request headers
			var sessionID = GetSessionIdFromContext(ControllerContext);
			// A null, empty or whitespace session id aborts the request with a missing-session
			// error before any decryption is attempted.
			if (string.IsNullOrWhiteSpace(sessionID))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] X-DSP-Session-Id header missing");
				throw new DspRequestAbortException(this.Error(WesError.MissingSessionId()));
			}

			//II - restore user session and change context if necessary
			var (domain, user, issueDate, isValid) = WesSession.DecryptNonceToken(sessionID);
			// A token that fails validation gets the same invalid-session error as an expired one
			// or a failed login below.
			if (!isValid)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] X-DSP-Session-Id, session is invalid");
				throw new DspRequestAbortException(this.Error(WesError.InvalidSessionId()));
			}

			//II.a - test request time stamp validity
			if (SystemClock.Instance.GetCurrentInstant() - issueDate > Duration.FromHours(1))
			{
				// The strict comparison accepts a token issued exactly one hour ago but rejects
				// one issued 61 minutes ago.
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] X-DSP-Session-Id, session is older that 1H");
				throw new DspRequestAbortException(this.Error(WesError.InvalidSessionId()));
			}

			// A new login happens only when no user is attached or the token names a different
			// user or domain. A matching user keeps the current session untouched.
			if (WesSession.UserToken == null || WesSession.UserToken.Name != user || WesSession.UserToken.Domain != domain)
			{ // en cas de changement de contexte
				// we close the current session ...
				await WesSession.EndCurrentSessionAsync(this.Cancellation);

				// then we open the new one
				var (result, error) = await WesSession.Login(
					mode: LoginMode.login,
					login: user,
					password: null,
					domain: domain,
					hostAddress: this.Request.RemoteAddress,
					ct: this.Cancellation
				);
				// Either a null result or a reported error counts as a failed login and aborts
				// with an invalid-session error.
				if (result == null || error != null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] could not log " + domain +"/"+ user + " contained in SessionId header");
					throw new DspRequestAbortException(this.Error(WesError.InvalidSessionId()));
				}
			}
		}

		/// <summary>Retourne la liste des Ids du corps de la requête si son type est Json</summary>
		protected List<string> GetIdsBody()
		{
			// Returns null when the body is not JSON or has no "Ids" entry; JobsBatchDelete treats
			// null as nothing to delete.
			if ( this.Request.IsJsonBody )
			{
				JsonObject body = this.Request.GetBodyAsJson().AsObject();
				return body?.Get<List<string>>("Ids");
			}

			return null;
		}

		/// <summary>Return the list of actions available on a job, depending on the job status.</summary>
		/// <param name="job">Job for which we want available actions.</param>
		protected IDictionary<string,string> ComputeJobActions(WesJob job)
		{
			// for http header check can only be done synchronously
			// project can only grant quota if this header is present
			bool withQuota = this.Request.Headers.Contains(WITH_QUOTA_HEADER);
			WesJobFeatures jobFeatures = job.Features;
			// Without features no actions can be derived, so the job gets null rather than an
			// empty dictionary.
			if ( jobFeatures is null ) return null;

			var rv = new Dictionary<string,string>();
			// Every link carries the job's Id as its id route value; in Jobs this is the global
			// id.
			var parameters = new { id = job.Id };
			if ( jobFeatures.IsDeletable    ) rv.Add("delete", this.ActionUrl("JobDelete", parameters));
			if ( jobFeatures.IsEditable     ) rv.Add("edit",   this.ActionUrl("JobEdit", parameters));
			if ( jobFeatures.IsPreviewable  ) rv.Add("preview",this.ActionUrl("JobPreview", parameters));
			if ( jobFeatures.IsUnblockable  ) rv.Add("unblock",this.ActionUrl("JobUnblock", parameters));
			// Details is the one link added for every job with features. For example, a deletable,
			// non-editable job gets only "delete" and "details".
			rv.Add("details", withQuota ? this.ActionUrl("JobDetailsWithQuota", parameters) : this.ActionUrl("JobDetails", parameters));

			return rv;
		}

		/// <summary>Retourne la liste des files d'attente pour l'utilisateur</summary>
		[HttpGet]
		public async Task<DspResult> Jobs()
		{
			await EnsureUserSessionIsValid();

			// warning: des jobs à zero pages ne sont pas renvoyés
			// pour ces derniers renvoi page = 1, couleur = true, recto-verso = true !!!
			var (jobs, _) = await WesSession.GetUserJobsSorted(string.Empty, 0, 0, Cancellation);
			// Price stays null for every job unless MonetaryDisplay is exactly "PRICE".
			Func<Job, double?> priceSelector = null;
			if (Instance.MonetaryDisplay == "PRICE")
			{
				// ReSharper disable once SuggestVarOrType_SimpleTypes
				priceSelector = j => j.Cost(this.UserToken, this.Queue);
			}
			// The six edited prices below use job.Cost in PRICE mode and the queue's real cost
			// otherwise. Each is for one copy, with forceMono and forceDuplex set to the
			// combination its property names.
			Func<Job, Token, PrinterQueue, bool?, bool?, int?, double> getEditedPrice;
			if (Instance.MonetaryDisplay == "PRICE")

			{
				getEditedPrice = (job, token, queue, forceMono, forceDuplex, nbCopies)
					=> job.Cost(token, queue, forceMono, forceDuplex, nbCopies);
			}
			else
			{
				getEditedPrice = (job, token, queue, forceMono, forceDuplex, nbCopies)
					=> queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);
			}

			return this.Result(new
			{
				Jobs = jobs.Select(job => {
									   // The format is built from the media name and orientation,
									   // and it is used only for PageRatio.
									   var format = PageFormat.FromName(job.MediaName, job.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait);
									   // Cost is always the queue's real cost, whatever
									   // MonetaryDisplay says. IsDisabled and DisabledMsgKey come
									   // from the same CanPrintJob call, and DelaySecs is the
									   // job's age in seconds measured from local time.
									   var output = new WesDetailedJob
									   {
										   Id = job.GlobalId,
										   Key = job.Key,
										   Date = job.Date,
										   Title = job.OriginalTitle,
										   Type = job.Type,
										   Sheets = job.InSheets,
										   Pages = job.LogicalPages,
										   ColorPages = job.GetColorPages(this.Queue),
										   Copies = job.Copies,
										   IsColor = job.GetIsColor(this.Queue),
										   IsDuplex = job.GetIsDuplex(this.Queue),
										   Cost = (decimal) Queue.ComputeRealCost(job),
										   Price = (decimal?) priceSelector?.Invoke(job),
										   Features = job.ComputeJobFeatures(this.Queue),
										   SpoolTransformationTicket = job.SpoolTransformationTicket?.ToAppliableOnly(this.Queue, job.JobId) ?? new JobFinishingOptions(),
										   IsDisabled = !WesSession.CanPrintJob(job, out string messageKey),
										   DisabledMsgKey = messageKey,
										   SingleCopyPrice = getEditedPrice(job, this.UserToken, this.Queue, null, null, 1),
										   ToMonoPrice = getEditedPrice(job, this.UserToken, this.Queue, true, null, 1),
										   ToMonoDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, true, 1),
										   ToMonoSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, false, 1),
										   ToDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, true, 1),
										   ToSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, false, 1),
										   DelaySecs = ((TimeSpan)DateTime.Now.Subtract(job.Date)).TotalSeconds,
										   PageRatio = format.Width / format.Height
									   };
									   // Actions are computed from the built output rather than
									   // the Job, so the links use GlobalId and the features just
									   // computed.
									   output.Actions = ComputeJobActions(output);
									   return output;
								   }).ToList(),
				Links = new Dictionary<string, string> {
					{ "self", this.ActionUrl("Jobs") },
					{ "batch_delete", this.ActionUrl("JobsBatchDelete") },
					{ "batch_unblock", this.ActionUrl("JobsBatchUnblock") }
				},
				Quota = WesSession.Quota,
				SessionId = WesSession.CurrentNonce
			});
		}

		/// <summary>Delete many jobs.</summary>
		[HttpPost(Template = "~/3.1/Print/Jobs/BatchDelete")]
		public async Task<DspResult> JobsBatchDelete()
		{
			// The reply count is the number of entries WesSession.JobsDelete returns for the
			// requested ids, or 0 when the body has no Ids list.
			await EnsureUserSessionIsValid();

			// extract the list of printjob identifiers from the request body.
			List<string> lstPrintJobIDs = GetIdsBody();

			// delete printjobs
			int count = lstPrintJobIDs==null ? 0 : (await WesSession.JobsDelete(lstPrintJobIDs, this.Cancellation, null)).Count;

			// returns the number of jobs successfully deleted from queue
			return this.Result(new {
				count = count,
				Quota = WesSession.Quota,
				SessionId = WesSession.CurrentNonce
			});
		}

		/// <summary>Delete many jobs.</summary>
		[HttpPost(Template = "~/3.1/Print/Jobs/BatchUnblock")]
		public async Task<DspResult> JobsBatchUnblock()
		{
			await EnsureUserSessionIsValid();

			UnblockingReport result = null;
			JsonObject json = this.BodyAsJsonObject();
			// ApplySuggestions defaults to false when the body or the value is missing. Each entry
			// of "Jobs" supplies a job Id and a finishing Ticket.
			var bApplySuggestions = json?.Get<bool>("ApplySuggestions") ?? false;
			var jobs = json?.Get<List<JsonObject>>("Jobs");

			// An empty or missing Jobs list returns plain success without calling WesSession, so
			// that reply carries no quota or session id.
			if (jobs == null || jobs.Count == 0)
			{
				if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] print called with no jobs, returning success..");
				return this.Success();
			}

			result = await WesSession.EditPayAndUnblock(jobs.Select(jobJson => (jobJson.Get<string>("Id"), jobJson.Get<JobFinishingOptions>("Ticket"))).ToList(), bApplySuggestions, this.Cancellation);

			var output = WesUnblockResultV3.FromUnblockingReport(result, WesSession.Quota);
			output.SessionId = WesSession.CurrentNonce;

			return this.Result(output);
		}

		/// <summary>Retourne les informations sur un job d'une queue spécifique</summary>
		public async Task<(WesDetailedJob job, WesError error)> GetJobDetails(string id)
		{
			// A null or empty id is rejected before the session is even checked.
			Contract.NotNullOrEmpty(id);

			await EnsureUserSessionIsValid();

			// Empty entries are dropped, so "42" and ":42" both resolve as local id 42. "ctx:42"
			// is remote job 42 in context ctx, while "a:b:c" or ":" become invalid-argument
			// errors.
			string[] ids = id.Split(JobIdSeparator, StringSplitOptions.RemoveEmptyEntries);

			Job job;
			if ( ids.Length == 1 )
			{ // job local du type: {localJobId}
				var localJobId = ids[0];

				var local = Watchdoc.GetJob(localJobId);
				// A missing local job throws JobNotFoundException, whereas an entry that is not a
				// Job returns an invalid-argument error instead.
				if ( local is null )
				{
					throw new JobNotFoundException(id);
				}

				if ( !(local is Job) )
				{
					return (null, WesError.InvalidArgument(nameof(id)));
				}

				job = (Job) local;
			}
			else if ( ids.Length == 2 )
			{ // job distant du type: {contextID}:{remoteJobID};
				var remoteJobId = ids[1];

				// NOTE: parameter is the remote userToken domain
				job = await WesSession.PullPrint.GetRemoteJob(
					this.Queue, 
					this.UserToken, 
					ids[0],
					remoteJobId,
					cultureCode: WesSession.Culture,
					ct: this.Cancellation
				);
				// A remote lookup that yields no job also throws rather than returning an error.
				if (job is null)
				{
					throw new JobNotFoundException(id);
				}
			}
			else
			{
				return (null, WesError.InvalidArgument(nameof(id)));
			}

			// Computing pages cost according to queue pricing scheme
			PricingScheme priceScheme = this.Queue.GetRealCostScheme(job);

			// Without a document the page list is empty, so CostList is empty too. Without a
			// pricing scheme it holds one zero for each page.
			IEnumerable<JobPage> jobPages = job.Document?.Pages ?? new List<JobPage>();
			List<double> listCost = new List<double>(new double[jobPages.Count()]);
			if ( priceScheme != null )
			{
				int index = 0;
				foreach ( JobPage page in jobPages )
				{
					// Large formats use the A3 rates and all others the A4 rates. Each page costs
					// its colour or black-and-white rate plus the paper rate; for example, a
					// colour page that is not large costs CostA4Col + CostA4Paper.
					if ( page.Format.IsLarge )
					{
						if ( page.ColorFound )
							listCost[index] = priceScheme.CostA3Col + priceScheme.CostA3Paper;
						else
							listCost[index] = priceScheme.CostA3BW + priceScheme.CostA3Paper;
					}
					else
					{
						if ( page.ColorFound )
							listCost[index] = priceScheme.CostA4Col + priceScheme.CostA4Paper;
						else
							listCost[index] = priceScheme.CostA4BW + priceScheme.CostA4Paper;
					}
					index++;
				}
			}

			// The finishing ticket is reduced to the options appliable on this queue, or becomes
			// an empty JobFinishingOptions when the job has none.
			var output = new WesDetailedJob(job, this.Queue, true)
			{
				CostList = listCost,
				Price = (decimal?) job.Cost(this.UserToken, this.Queue),
				SpoolTransformationTicket = job.SpoolTransformationTicket?.ToAppliableOnly(this.Queue, job.JobId) ?? new JobFinishingOptions(),
			};
			// Actions are computed after construction because they read the output's features and
			// id.
			output.Actions = ComputeJobActions(output);

			return (job: output, error: null);
		}

		/// <summary>Get details about a specific job in the user queue</summary>
		[HttpGet(Template = "~/3.1/Print/Jobs/{id}")]
		public async Task<DspResult> JobDetails(string id)
		{
			var (job, error) = await this.GetJobDetails(id);
			// Only invalid-argument errors reach this branch, since a missing job has already
			// thrown JobNotFoundException.
			if (error != null)
			{
				return this.Error(error);
			}
			return this.Result(job);
		}

		/// <summary>Get details about a specific job in the user queue, including the user quota.</summary>
		[HttpGet(Template = "~/3.2/Print/Jobs/{id}")]
		public async Task<DspResult> JobDetailsWithQuota(string id)
		{
			// Uses the same lookup as JobDetails, but on the ~/3.2 route that ComputeJobActions
			// picks when the quota header is present. The job is wrapped next to Quota and
			// SessionId.
			var (job, error) = await this.GetJobDetails(id);
			if (error != null)
			{
				return this.Error(error);
			}
			return this.Result(new
			{
				WesDetailedJob = job,
				Quota = WesSession.Quota,
				SessionId = WesSession.CurrentNonce,
			});
		}

		/// <summary>Suppression d'un job</summary>
		[HttpPost(Template = "~/3.1/Print/Jobs/{id}/Delete")]
		public async Task<DspResult> JobDelete(string id)
		{
			await EnsureUserSessionIsValid();

			bool deleted = await WesSession.JobDelete(id, this.Cancellation);

			// A false result from JobDelete is reported as a missing job.
			if (!deleted)
			{
				throw new JobNotFoundException(id);
			}

			// do we send quota information?
			if ( WesSession.QuotaEnabled )
			{
				// With quotas enabled, the reply carries the refreshed quota, the session nonce
				// and a count of 1; otherwise it is 204 No Content.
				return this.Result(new
				{
					WesSession.Quota,
					WesSession.CurrentNonce,
					Count = 1
				});
			}

			return this.Success(HttpStatusCode.NoContent, "Job deleted");
		}

		/// <summary>Unblock job</summary>
		[HttpPost(Template = "~/3.1/Print/Jobs/{id}/Unblock")]
		public async Task<DspResult> JobUnblock(string id)
		{
			await EnsureUserSessionIsValid();

			UnblockingReport result = null;
			JsonObject json = this.BodyAsJsonObject();
			var bApplySuggestions = json?.Get<bool>("ApplySuggestions") ?? false;
			var jobs = json?.Get<List<JsonObject>>("Jobs");

			// Without a Jobs list, only the route id is unblocked, with no ticket. With a list,
			// only the list's ids are used and the route id is not added to them.
			if (jobs == null || jobs.Count == 0)
			{
				result = await WesSession.EditPayAndUnblock(new List<(string, JobFinishingOptions)> { (id, null) }, bApplySuggestions, this.Cancellation);
			}
			else
			{
				result = await WesSession.EditPayAndUnblock(jobs.Select(jobJson => (jobJson.Get<string>("Id"), jobJson.Get<JobFinishingOptions>("Ticket"))).ToList(), bApplySuggestions, this.Cancellation);
			}

			var output = WesUnblockResultV3.FromUnblockingReport(result, WesSession.Quota);
			output.Quota = WesSession.Quota;
			output.SessionId = WesSession.CurrentNonce;

			return this.Result(output);
		}

		/// <summary>Edition d'un job</summary>
		[HttpPost(Template = "~/3.1/Print/Jobs/{id}/Edit")]
		public async Task<DspResult> JobEdit(string id, string pages)
		{
			await EnsureUserSessionIsValid();

			// WesSession.DeletePages interprets the pages string. The job is then paid for and
			// unblocked as a single-id batch.
			WesSession.DeletePages(id, pages);

			UnblockingReport result = null;
			result = await WesSession.PayAndUnblock(new [] { id }, this.Cancellation);

			var output = WesUnblockResultV3.FromUnblockingReport(result, WesSession.Quota);
			output.Quota = WesSession.Quota;
			output.SessionId = WesSession.CurrentNonce;

			return this.Result(output);
		}

		/// <summary>Fetch a PDF file preview for the page of a job.</summary>
		[HttpGetOrPost(Template = "~/3.1/Print/Jobs/{id}/Preview", Extensions = new [] { ".jpg", ".png", ".bmp", ".gif", ".bin" })]
		public async Task<DspResult> JobPreview(string id, string key, int p, int w, int h, string q, string flt = null, string o = null, string purpose = "thumb", string mimeType = null)
		{
			await EnsureUserSessionIsValid();

			// An explicit mimeType wins; otherwise the request is negotiated against
			// PreviewSupportedMimeTypes. A failed negotiation is rejected before id and key are
			// checked.
			if (string.IsNullOrEmpty(mimeType))
			{
				mimeType = this.Request.MatchBestMimeType(PreviewSupportedMimeTypes);
			}
			if (string.IsNullOrEmpty(mimeType))
			{
				return this.InvalidParameter(nameof(mimeType), "Invalid or missing mimetype. It can be specified via the 'mimeType' query parameter, the file extension, or the 'Accept' HTTP header.");
			}

			if ( string.IsNullOrEmpty(id) )
			{
				return this.MissingParameter(nameof(id), "Invalid job id");
			}
			if ( string.IsNullOrEmpty(key) )
			{
				return this.MissingParameter(nameof(key), "Missing job key");
			}
			// Page p, size w by h, q, purpose, o and flt are passed unchanged to
			// WesSession.Preview, and its reply is returned as is.
			return await WesSession.Preview(id, key, p, this.Cancellation, mimeType, q, purpose, w, h, o, flt);
		}

	}

}
