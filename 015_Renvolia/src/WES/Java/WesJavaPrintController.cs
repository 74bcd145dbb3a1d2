/*
 * Serves a versioned HTTP API under ~/1.0/Print for listing, inspecting, deleting, editing,
 * previewing and releasing a user's held print jobs. Every action first calls
 * EnsureUserSessionIsValid, which aborts the request unless the session id from the request
 * context matches the current WES session, or decrypts to a nonce for the same domain and login.
 * Listings and details build job models, set a price from job.Cost, and attach per-job action URLs
 * from ComputeJobActions according to the job's feature flags. Unblocking, editing and batch
 * operations delegate to WesSession and turn its UnblockingReport into a WesUnblockResult that
 * also carries the session quota.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Models;

namespace Renvolia.WES.Java
{
	[MvcController(ControllerName = "WesJavaPrint10", VirtualPath = "~/1.0/Print")]
	public class WesJavaPrintController : WesJavaControllerBase
	{

		public WesJavaPrintController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		/// <summary>
		/// Throws DspRequestAbortException instead of returning a result, so each action calls it
		/// as its first statement and stops there on failure.
		/// </summary>
		protected void EnsureUserSessionIsValid()
		{
			var sessionId = GetSessionIdFromContext(this.ControllerContext);
			// An empty or whitespace-only id is rejected with MissingSessionId before any
			// comparison.
			if (String.IsNullOrWhiteSpace(sessionId))
			{ // no session present
				throw new DspRequestAbortException(this.Error(WesError.MissingSessionId()));
			}

			// The comparison ignores letter case, so an id that differs from the current one only
			// in case still passes.
			if (!String.Equals(WesSession.CurrentSessionId.ToString(), sessionId, StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// A differing id is still accepted when it decrypts to the domain and login of
					// the current UserToken; if decryption throws, only a warning is logged and
					// the InvalidSessionId error below follows, as it does for a nonce naming
					// another user.
					var (domain, login, _, _) = WesSession.DecryptNonceToken(sessionId);
					if (this.WesSession.UserToken?.Domain == domain && this.WesSession.UserToken?.Name == login)
					{ // the session id was created for the current user and is safe to ignore
						// => we accept this as valid
						return; //<== EXIT HERE
					}

				}
				catch (Exception)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] could not decrypt nonce : {sessionId}");
				}
				if (Sioux.IsError) Sioux.Error($"X-DSP-Session-Id differs from current session id.");
				throw new DspRequestAbortException(this.Error(WesError.InvalidSessionId()));
			}
		} // EnsureUserSessionIsValid

		/// <summary>
		/// Returns null when the body is not JSON; otherwise the "Ids" member of the JSON object,
		/// e.g. {"Ids":["a","b"]} gives ["a","b"].
		/// </summary>
		private List<string> GetIdsBody()
		{
			if (!this.Request.IsJsonBody)
			{ // Ids should be in the body, as a JSON list
				return null;
			}

			var body = this.Request.GetBodyAsJson().AsObject();
			return body.Get<List<string>>("Ids");
		}
		
		/// <summary>
		/// Returns null, not an empty map, when the job has no feature set; otherwise "details" is
		/// always added and the other four keys follow the flags, so a deletable, previewable job
		/// gets delete, preview and details. Every URL uses the same route values object { id =
		/// jobId }.
		/// </summary>
		protected IDictionary<string, string> ComputeJobActions(WesJobV1 job, string jobId)
		{
			var features = job.Features;

			if (features == null)
			{ // no feature set
				// => no specific actions
				return null;
			}


			var actions = new Dictionary<string, string>();

			var x = new { id = jobId };

			if (features.IsDeletable)
				actions.Add("delete", this.ActionUrl("JobDelete", x));
			if (features.IsEditable)
				actions.Add("edit", this.ActionUrl("JobEdit", x));
			if (features.IsPreviewable)
				actions.Add("preview", this.ActionUrl("JobPreview", x));
			if (features.IsUnblockable)
				actions.Add("unblock", this.ActionUrl("JobUnblock", x));
			// details
			actions.Add("details", this.ActionUrl("JobDetails", x));

			return actions;
		}

		/// <summary>Get the list of pending jobs for the user</summary>
		[HttpGet]
		public virtual async Task<DspResult> Jobs()
		{
			EnsureUserSessionIsValid();

			// JobDetails makes the same call with the same arguments, so both endpoints work from
			// the same set of user jobs.
			var (jobs, _) = await WesSession.GetUserJobsSorted(
				"",
				0, 0,
				Cancellation, true
			);

			var list = new WesJobsListV1
			{
				Jobs = jobs.ToList(job =>
				{
					var j = new WesJobV1(job, Queue, true)
					{
						Price = (decimal) job.Cost(UserToken, Queue),
					};
					// Actions are derived from the model j and its Features, not from the raw job.
					j.Actions = ComputeJobActions(j, job.JobId);
					return j;
				}),
				Actions = new Dictionary<string, string>
				{
					{"self", this.ActionUrl("Jobs")},
					{"batch_delete", this.ActionUrl("JobsBatchDelete")},
					{"batch_unblock", this.ActionUrl("JobsBatchUnblock")},
				}
			};
			return this.Result(list);

		} // Jobs


		/// <summary>Cancel an array of given jobs</summary>
		[HttpPost("~/1.0/Print/Jobs/BatchDelete")]
		public DspResult JobsBatchDelete()
		{
			EnsureUserSessionIsValid();
			// The response reports only how many entries JobsDelete returned, as CancelCount.
			var nb = WesSession.JobsDelete(GetIdsBody()).Count;
			return this.Result(new { CancelCount = nb });
		}

		[HttpPost("~/1.0/Print/Jobs/BatchUnblock")]
		public async Task<DspResult> JobsBatchUnblock()
		{
			EnsureUserSessionIsValid();

			// ========================== Unblock selected jobs =====================================
			UnblockingReport report = await WesSession.PayAndUnblock(GetIdsBody(), Cancellation);
			// The quota is read after PayAndUnblock has completed.
			var result = WesUnblockResult.FromUnblockingReport(report, WesSession.Quota);

			return this.Result(result);

		} // JobsBatchUnblock

		/// <summary>Gérer une demande de details d'un job, faite par un poste Watchdoc Android.
		/// </summary>
		/// <param name="id">Identifiant du job demandé.</param>
		[HttpGet("~/1.0/Print/Jobs/{id}")]
		public DspResult JobDetails(string id)
		{
			EnsureUserSessionIsValid();
			var job = this.Watchdoc.GetJob(id);
			// The async call is awaited synchronously; the requested job is only accepted if it
			// appears in this user's list, so another user's job yields the same
			// JobNotFoundException as an unknown id.
			var (userJobs, _) = WesSession.GetUserJobsSorted(
				"",
				0, 0,
				Cancellation, true
			).GetAwaiter().GetResult();

			if (job is null || !Array.Exists(userJobs, j => j.JobId == job.JobId))
			{ // no job with this id for the current user
				throw new JobNotFoundException(id);
			}

			// A job that exists but is not a Job instance gets an InvalidArgument error instead.
			if (!(job is Job real))
			{
				return this.Error(WesError.InvalidArgument("id"));
			}

			var scheme = Queue.GetRealCostScheme(job);
			var jobPages = real.Document.Pages;
			// One entry per page, each starting at 0; if no real cost scheme is found, every entry
			// stays 0.
			var pageList = new List<double>(new double[jobPages.Count]);
			if (scheme != null)
			{ // available
				var i = 0;
				// Each page costs its format rate plus paper, e.g. a large colour page costs
				// CostA3Col + CostA3Paper; i keeps the list index in step with the page order.
				foreach (var jobPage in jobPages)
				{
					if (jobPage.Format.IsLarge)
					{ // format A3
						if (jobPage.ColorFound)
						{ // color
							pageList[i] = (scheme.CostA3Col + scheme.CostA3Paper);
						}
						else
						{ // B&W
							pageList[i] = (scheme.CostA3BW + scheme.CostA3Paper);
						}
					}
					else
					{ // format A4
						if (jobPage.ColorFound)
						{ // color
							pageList[i] = (scheme.CostA4Col + scheme.CostA4Paper);
						}
						else
						{ // B&W
							pageList[i] = (scheme.CostA4BW + scheme.CostA4Paper);
						}
					}
					i++;
				}
			}

			var result = new WesDetailedJobV1(
				real,
				Queue,
				true
			 )
			{
				CostList = pageList,
				Price = (decimal) real.Cost(UserToken, Queue),
			};

			result.Actions = ComputeJobActions(result, real.JobId);

			return this.Result(result);
		}

		/// <summary>Gérer une demande de suppression de job, faite par un poste Watchdoc Android.</summary>
		/// <param name="id">Identifiant du job à supprimer.</param>
		[HttpPost("~/1.0/Print/Jobs/{id}/Delete")]
		public DspResult JobDelete(string id)
		{
			EnsureUserSessionIsValid();
			// A false result becomes JobNotFoundException; success answers 204 No Content.
			if (!WesSession.JobDelete(id))
			{ // not found
				throw new JobNotFoundException(id);
			}

			return this.Success(HttpStatusCode.NoContent, "Job deleted");
		} // JobDelete

		/// <summary>
		/// Gérer une demande de lancement d'impression d'un job, faite par un poste Watchdoc Android.
		/// </summary>
		/// <param name="id"></param>
		[HttpPost("~/1.0/Print/Jobs/{id}/Unblock")]
		public async Task<DspResult> JobUnblock(string id)
		{
			EnsureUserSessionIsValid();
			// The single id is wrapped in an array so it takes the same path as the batch unblock.
			UnblockingReport report = await WesSession.PayAndUnblock(new[] {id}, Cancellation);
			var result = WesUnblockResult.FromUnblockingReport(report, WesSession.Quota);

			return this.Result(result);
		} // JobUnblock



		[HttpPost("~/1.0/Print/Jobs/{id}/Edit")]
		public async Task<DspResult> JobEdit(string id, string pages)
		{
			EnsureUserSessionIsValid();
			// Pages are removed before unblocking, so only the remaining pages are paid for and
			// released; the pages string is passed on unchanged.
			WesSession.DeletePages(id, pages);

			UnblockingReport report = await WesSession.PayAndUnblock(new[] {id}, Cancellation);
			var result = WesUnblockResult.FromUnblockingReport(report, WesSession.Quota);

			return this.Result(result);
		} // JobEdit


		[HttpGetOrPost("~/1.0/Print/Jobs/{id}/Preview", Extensions = new[] { ".jpg", ".png", ".bmp", ".gif", ".bin" })]
		public Task<DspResult> JobPreview(
			string id, 
			string key,
			int p, int w, int h, string q,
			string flt = null, string o = null,
			string purpose = "thumb", 
			string mimeType = null)
		{
			// Parameter errors are returned as completed tasks rather than thrown, so the method
			// needs no async.
			EnsureUserSessionIsValid();

			// get requested job
			var job = this.Watchdoc.GetJob(id) as Job;

			if (string.IsNullOrEmpty(id))
			{
				return Task.FromResult(MissingParameter("id", "Invalid job id"));
			}
			if (job == null)
			{
				return Task.FromResult(InvalidParameter("id", "No matching job"));
			}
			if (String.IsNullOrEmpty(key))
			{
				return Task.FromResult(MissingParameter("key", "Missing job key"));
			}

			// An explicit mimeType parameter wins; otherwise MatchBestMimeType chooses from
			// PreviewSupportedMimeTypes, and an empty result is rejected below.
			if (String.IsNullOrEmpty(mimeType))
			{ // determine type from the request
				// e.g.: .axd?.mimeType="image/png"
				// e.g.: .png
				// e.g.: .bin (with Accept: image/png, image/*, */*
				mimeType = this.Request.MatchBestMimeType(PreviewSupportedMimeTypes);
			}
			if (String.IsNullOrEmpty(mimeType))
			{
				return Task.FromResult(InvalidParameter("mimeType", "Invalid or missing mimetype. It can be specified via the 'mimeType' query parameter, the file extension, or the 'Accept' HTTP header."));

			}

			return WesSession.Preview(id, key, p, Cancellation, mimeType, q, purpose, w, h, o, flt);
		}


		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesJavaPrintController));
		/// <summary>
		/// The candidate list handed to MatchBestMimeType, in this order.
		/// </summary>
		private static readonly string[] PreviewSupportedMimeTypes = [ "image/png", "image/jpeg", "image/bmp", "image/gif", "application/octet-stream"];

	}
}
