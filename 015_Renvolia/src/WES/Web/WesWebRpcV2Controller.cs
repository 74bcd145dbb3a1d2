/*
 * Exposes the version-2 WES RPC actions for a signed-in session: applying finishing edits and
 * releasing held jobs, reading spool progress, and cancelling or retrying spools. Every action
 * first runs CheckLogin against WesSession.UserToken. On failure it answers with a
 * WesError.InvalidSessionId body, and sets HTTP 400 only when m_useHttpStatusCode is on. Print and
 * EditWithSpoolTransformation turn request JSON into one JobFinishingOptions per job and pass the
 * list to UnblockJobs, which calls WesSession.EditPayAndUnblock and shapes the outcome. The spool
 * actions read or act on WesSession's spool queue directly, and requests and responses are dumped
 * to the session trace around each call.
 */
namespace Renvolia.WES.Web
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.FinishingEdition;
	using Renvolia.Payment.Pmv;
	using Renvolia.WES.Models;
	using Renvolia.Web.Mvc;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Spooling;
	using System.Net;
	using Renvolia.Web.Hosting;

	/// <summary>
	/// Abstract, so a concrete controller must derive from it; it overrides Print and Edit from
	/// WesWebRpcController and adds the spool status, cancel and retry actions.
	/// </summary>
	public abstract class WesWebRpcV2Controller : WesWebRpcController
	{
		/// <summary>Category for structured logs</summary>
		private static readonly SiouxSink Sioux = new("WES", nameof(WesWebRpcV2Controller));

		protected WesWebRpcV2Controller(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		public override async Task<DspResult> Print()
		{
			DumpJsonRequest();

			// Optional callback value passed through to every WesJson reply; null when the request
			// has none.
			var callback = Request.Params.AsString("callback", null);

			if (!await CheckLogin(this.Request, WesSession.UserToken))
			{
				// Without the status-code flag, a failed login still returns HTTP 200 and the
				// client must read the error from the body.
				if (m_useHttpStatusCode)
				{
					Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var response = WesJson(WesError.InvalidSessionId(), callback);
				DumpDspJsonResponse(response);
				return response;
			}

			var editings = new List<(string JobId, JobFinishingOptions Options)>();
			// The body is a JSON object whose keys are job ids and whose values are arrays of
			// FinishingModification, e.g. {"J1":[{DeletePages...}],"J2":[]}; J2 then gets default
			// options and is still released.
			var args = Request.GetBodyAsJson().AsObject();

			// Lets iterate overs all spool and create editions to each jobs
			foreach (var spool in args)
			{
				var editing = new JobFinishingOptions();
				// Modifications apply in list order onto one options object, so a later entry of
				// the same type overwrites an earlier one, e.g. ChangeCopies 2 then 3 leaves
				// NbCopies 3; types not in the switch change nothing.
				foreach (var modification in spool.Value.As<List<FinishingModification>>())
				{
					var type = modification.Type;
					switch (type)
					{
						case FinishingOption.AddJobToken:
						{
							editing.JobToken = modification.JobToken;
							break;
						}
						case FinishingOption.ChangeBillingCode:
						{
							editing.BillingCode = modification.BillingCode;
							break;
						}
						case FinishingOption.ChangeComputerName:
						{
							editing.ComputerName = modification.ComputerName;
							break;
						}
						case FinishingOption.ChangeCopies:
						{
							editing.CopiesMode = new CopiesMode { Mode = NbCopiesMode.ForceNbCopies, NbCopies = modification.NbCopies };
							break;
						}
						case FinishingOption.ChangeJobName:
						{
							editing.JobName = modification.JobName;
							break;
						}
						case FinishingOption.ChangeUserName:
						{
							editing.UserName = modification.UserName;
							break;
						}
						case FinishingOption.Color:
						{
							// Color can only switch a job to colour; nothing here selects
							// monochrome.
							editing.ColorMode = TargetColorMode.AsIs;
							break;
						}
						case FinishingOption.DeletePages:
						{
							editing.PagesToDelete = modification.PageNumbers;
							break;
						}
						// ToDuplexLongEdge and ToDuplexShortEdge both write DuplexMode, so
						// whichever comes last in the list decides long or short edge.
						case FinishingOption.ToDuplexLongEdge:
						{
							editing.DuplexMode = DuplexMode.ForceDuplex;
							break;
						}
						case FinishingOption.ToDuplexShortEdge:
						{
							editing.DuplexMode = DuplexMode.ForceDuplex;
							break;
						}
					}
				}

				// The key string is used unchanged as the job id handed to UnblockJobs.
				editings.Add((spool.Key, editing));
			}

			// All jobs go in one UnblockJobs call, so they are edited, paid and released as a
			// single batch with one combined result.
			var jsonResult = await UnblockJobs(editings, callback, Cancellation);
			DumpDspJsonResponse(jsonResult);

			return jsonResult;
		}

		[HttpPost]
		public async Task<DspResult> EditWithSpoolTransformation()
		{
			DumpJsonRequest();

			var callback = Request.Params.AsString("callback", null);

			if (!await this.CheckLogin(Request, WesSession.UserToken))
			{
				if (m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.BadRequest;
				}

				var response = WesJson(WesError.InvalidSessionId(), callback);
				this.DumpDspJsonResponse(response);

				return response;
			}

			// A null body is reported as MissingBody rather than treated as an empty edit list.
			var obj = this.BodyAsJsonObject();

			if (obj == null)
			{
				if (m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.BadRequest;
				}

				var response = WesJson(WesError.MissingBody(), callback); ;
				this.DumpDspJsonResponse(response);

				return response;
			}

			//Edit will NOT request pull print, we retrieve this information from dll.
			var jobId = obj.Get<string>("Id");
			var modifications = obj.GetArray("Editions");

			// ParseJobId yields the document id and whether the job is pull print; the raw job id
			// part is discarded here.
			var (_, docId, isPullPrint) = PullPrintManager.ParseJobId(jobId, this.Watchdoc);

			if (!this.WesSession.IsSpoolTransformationEnabled && isPullPrint)
			{
				//delete page via old method
				if (Sioux.IsWarning) Sioux.Warning("Spool edition called but is disabled, using V1 to delete pages...");
				// Only the first edition carrying a PageNumbers array is used, e.g.
				// [{ChangeCopies},{PageNumbers:[2,3]},{PageNumbers:[0]}] deletes pages 2 and 3 and
				// ignores the rest.
				var jobToDelete = modifications?.Select(v => v.AsObject()?.Get<int[]>("PageNumbers")).FirstOrDefault(arr => arr != null);

				if (jobToDelete != null)
				{
					// Returns here, so none of the finishing options below are applied on this
					// path; docId is asserted non-null.
					return await this.PerformPageDeleteV1(docId!, jobToDelete, callback);
				}
				else
				{
					// No return follows, so the request continues into the normal edit-and-unblock
					// path below even though transformation is disabled.
					if (Sioux.IsWarning) Sioux.Warning($"could not find pages to delete, will just release document...");
				}
			}

			if (Sioux.IsProfile) Sioux.Profile($"Edit called for Job[{jobId}] with {modifications?.Count ?? 0} editions");

			var editing = new JobFinishingOptions();
			// A missing Editions array yields no modifications, so the job is released with
			// default JobFinishingOptions.
			foreach (var value in modifications ?? Enumerable.Empty<JsonValue>())
			{
				var modification = value.As<FinishingModification>();
				var type = modification.Type;
				switch (type)
				{
					case FinishingOption.AddJobToken:
						{
							editing.JobToken = modification.JobToken;
							break;
						}
					case FinishingOption.ChangeBillingCode:
						{
							editing.BillingCode = modification.BillingCode;
							break;
						}
					case FinishingOption.ChangeComputerName:
						{
							editing.ComputerName = modification.ComputerName;
							break;
						}
					case FinishingOption.ChangeCopies:
						{
							editing.CopiesMode = new CopiesMode { Mode = NbCopiesMode.ForceNbCopies, NbCopies = modification.NbCopies };
							break;
						}
					case FinishingOption.ChangeJobName:
						{
							editing.JobName = modification.JobName;
							break;
						}
					case FinishingOption.ChangeUserName:
						{
							editing.UserName = modification.UserName;
							break;
						}
					case FinishingOption.Color:
						{
							editing.ColorMode = TargetColorMode.AsIs;
							break;
						}
					case FinishingOption.DeletePages:
						{
							editing.PagesToDelete = modification.PageNumbers;
							break;
						}
					case FinishingOption.ToDuplexLongEdge:
						{
							editing.DuplexMode = DuplexMode.ForceDuplex;
							break;
						}
					case FinishingOption.ToDuplexShortEdge:
						{
							editing.DuplexMode = DuplexMode.ForceDuplex;
							break;
						}
				}
			}

			// Wrapped in a one-item list to reuse the same batch UnblockJobs path as Print.
			var editings = new List<(string JobId, JobFinishingOptions Options)>
			{
				(jobId, editing)
			};

			var jsonResult = await this.UnblockJobs(editings, callback, Cancellation);
			this.DumpDspJsonResponse(jsonResult);

			return jsonResult;
		}


		/// <summary>
		/// Delete pages from job
		/// </summary>
		public override async Task<DspResult> Edit(string id)
		{
			// When spool transformation is off, the base implementation handles the request
			// entirely, before any request dump or login check here.
			if (!this.WesSession.IsSpoolTransformationEnabled)
			{
				return await base.Edit(id);
			}

			this.DumpJsonRequest();

			var callback = this.Request.Params.AsString("callback", null);

			if (!await this.CheckLogin(Request, WesSession.UserToken))
			{
				if (m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.BadRequest;
				}

			
				var response = this.WesJson(WesError.InvalidSessionId(), callback);
				this.DumpDspJsonResponse(response);
				return response;
			}

			if (Sioux.IsProfile) Sioux.Profile("Edit called for Job[" + id + "]");

			// The WES id is parsed to its raw job id before lookup, and the result is cast to the
			// concrete Job type to reach LogicalPages and SpoolTransformationTicket.
			var job = (Watchdoc.Jobs.Job)this.Watchdoc.GetJob(PullPrintManager.ParseJobId(id, this.Watchdoc).RawJobId);
			// Invalid id, does not match any job in the current queue
			if (job == null)
			{
				if (m_useHttpStatusCode)
				{
					Response.StatusCode = HttpStatusCode.NotFound;
				}
				var response = WesJson(WesError.JobNotFound(id), callback, JsonSettings);
				this.DumpDspJsonResponse(response);
				return response;
			}

			var nbPages = job.LogicalPages;

			//get body
			var obj = this.BodyAsJsonObject();

			//for now we handle only ONE operation, no order, so we make it simple
			List<int> deletionPages = obj?.Get<List<int>>("Ids");
			// A null body also lands here, because Ids is read through a null-conditional call.
			if (deletionPages == null)
			{
				if (m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "pages array is missing");
				}
				var errorResponse = WesError.InvalidBody("no pages given..");
				{
					var response = WesJson(errorResponse, callback, JsonSettings);
					this.DumpDspJsonResponse(response);
					return response;
				}
			}

			if (Sioux.IsProfile) Sioux.Profile("deleting " + deletionPages.Count + " pages");

			//now we need to validate pages to delete
			deletionPages = deletionPages.Distinct().ToList();
			// Duplicates were removed just above, so [0,0,4] counts as two pages; page numbers are
			// zero-based, so with 5 logical pages only 0 to 4 pass, and 5 or -1 throws instead of
			// returning an error body.
			foreach (var p in deletionPages)
			{
				if (p < 0 || p >= nbPages)
				{
					throw new ArgumentOutOfRangeException("pages", p, "Invalid page number");
				}
			}

			// Checked after de-duplication: for a 3-page job [0,0,1] becomes two pages and is
			// allowed, while [0,1,2] throws.
			if (deletionPages.Count >= job.LogicalPages)
			{
				throw new InvalidOperationException("Cannot delete ALL pages from the document");
			}

			//edition pages are always real print order (not docuprint)

			job.SpoolTransformationTicket.PagesToDelete = deletionPages;

			//send job to API
			var jobs = new[] { job.JobId };
			// Uses the UnblockJobs overload taking job ids; the page list travels on the job's
			// ticket set above rather than through JobFinishingOptions.
			var jsonResult = await this.UnblockJobs(jobs, callback);
			this.DumpDspJsonResponse(jsonResult);
			return jsonResult;
		}

		[HttpPost]
		public async Task<DspResult> GetSpoolsStatus()
		{
			DumpJsonRequest();

			var callback = Request.Params.AsString("callback", null);

			// Connection must be opened
			if (!await CheckLogin(Request, WesSession.UserToken))
			{
				if (m_useHttpStatusCode)
				{
					Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var response = WesJson(WesError.InvalidSessionId(), callback);
				DumpDspJsonResponse(response);
				return response;
			}

			// The body must be a JSON array of job id strings.
			var jobIds = Request.GetBodyAsJson().As<List<string>>();
			// A null list answers with a null payload and no status change rather than an error.
			if (jobIds == null)
			{
				var response = WesJson(null, callback);
				DumpDspJsonResponse(response);
				return response;
			}

			// Output keeps request order with one entry per requested id, duplicates included.
			var jsonObjArray = new JsonArray(jobIds.Count);
			foreach (var id in jobIds)
			{
				if (WesSession.LatestSpoolStatuses.TryGetLatestStatus(id, out var status))
				{
					jsonObjArray.Add(new JsonObject
					{
						{"Id", status.Id},
						{"Status", JsonValue.FromValue(status.Status)},
						{"Details", JsonValue.FromValue(status.Details)},
						{"SentBytes", status.SentBytes},
						{"TotalSizeBytes", status.TotalSizeByte},
					});
				}
				else //no spool found for the provided job id, send back basic infos
				{
					// These entries carry only Id and Status, so clients cannot rely on the byte
					// counters being present.
					jsonObjArray.Add(new JsonObject
					{
						{"Id", id},
						{"Status", JsonValue.FromValue(SpoolStatus.Unknown)},
					});
				}
			}

			var jsonResult = WesJson(jsonObjArray, callback);
			DumpDspJsonResponse(jsonResult);
			return jsonResult;
		}

		[HttpPost]
		public async Task<DspResult> CancelSpool()
		{
			DumpJsonRequest();

			var callback = Request.Params.AsString("callback", null);

			// Connection must be opened
			if (!await CheckLogin(Request, WesSession.UserToken))
			{
				if (m_useHttpStatusCode)
				{
					Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var response = WesJson(WesError.InvalidSessionId(), callback);
				 WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, response, Response);
				return response;
			}

			var body = Request.GetBodyAsJson().AsObject();
			// The job id is read from the Id property of a JSON object body.
			var jobId = body.Get<string>("Id");

			// Handle the errors that are not caught inside
			await WesSession.DeleteSpoolAndResume(jobId, Cancellation);

			// The reply reports queue health after the delete, not whether that particular spool
			// was cancelled.
			bool result = WesSession.IsSpoolingQueueOk();

			var jsonResult = WesJson(result, callback);
			DumpDspResponse(jsonResult);
			return jsonResult;
		}


		[HttpPost]
		public async Task<DspResult> RetryLastSpool()
		{
			DumpJsonRequest();

			var callback = Request.Params.AsString("callback", null);

			// Connection must be opened
			if (!await CheckLogin(Request, WesSession.UserToken))
			{
				if (m_useHttpStatusCode)
				{
					Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var response = WesJson(WesError.InvalidSessionId(), callback);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, response, Response);
				return response;
			}

			// Called without await; the boolean returned next again reports overall queue health.
			WesSession.RetryLastSpool();
			bool result = WesSession.IsSpoolingQueueOk();

			var jsonResult = WesJson(result, callback);
			DumpDspResponse(jsonResult);
			return jsonResult;
		}

		///<summary>Unblock the given jobs, applying their finishing options</summary>
		protected virtual async Task<DspJsonResult> UnblockJobs(List<(string JobId, JobFinishingOptions Options)>? jobs, string callback, CancellationToken ct)
		{
			// argument validation
			if (jobs == null)
			{
				// Unlike the login failures, this status is set regardless of m_useHttpStatusCode.
				Response.SetStatus(HttpStatusCode.BadRequest, "Id array is missing");
				var errorResponse = WesJson(WesError.InvalidBody("no Ids given"), callback, JsonSettings);
				this.DumpDspJsonResponse(errorResponse);
				return errorResponse;
			}

			if (Sioux.IsInfo) Sioux.Info($"Received unblocking request of {jobs.Count:N0} job(s) for '{UserToken?.Account}' on device {QueueId}: {string.Join(", ", jobs.Select(t => $"Job[{t.JobId}]"))}");

			// The second argument is passed as true; the returned FailedJobIds decide each job's
			// Success or Failed entry.
			var result = await this.WesSession.EditPayAndUnblock(jobs, true, ct);
			// Hashed so each job's membership test below is a constant-time lookup.
			var failedHash = result.FailedJobIds.ToHashSet();

			// One Key/Value pair per input job in input order, e.g. jobs A and B with FailedJobIds
			// [B] give A Success and B Failed.
			var ids = jobs.Select(t => !failedHash.Contains(t.JobId) ? new { Key = t.JobId, Value = "Success" } : new { Key = t.JobId, Value = "Failed" });

			// TotalCost becomes null when its magnitude is below double.Epsilon, while
			// UnblockedMonay is nulled whenever UnblockedCost is below double.Epsilon, so a cost
			// of -2.5 stays in TotalCost but becomes null in UnblockedMonay.
			var jobsResult = new
			{
				result.HasErrors,
				result.TotalJobsCount,
				result.TotalPages,
				TotalCost = Math.Abs(result.TotalCost) < double.Epsilon ? (double?)null : result.TotalCost,
				PaymentStatus = result.PaymentResult,
				UnblockedPages = result.UnblockedPages,
				UnblockedMonay = result.UnblockedCost < double.Epsilon ? (double?)null : result.UnblockedCost,
				JobIdsMatching = result.JobIdMatching,
				ids,
				Quota = this.WesSession.Quota
			};

			// With errors the full summary is still sent as the body, and status 500 is set only
			// when m_useHttpStatusCode is on.
			if (result.HasErrors)
			{
				var errorResponse = WesJson(jobsResult, callback, JsonSettings);
				if (m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.InternalServerError;
				}

				return errorResponse;
			}

			var response = WesJson(jobsResult, callback, JsonSettings);
			DumpDspJsonResponse(response);
			return response;
		}

	}

}
