/*
 * Serves the 2.1 job endpoints that peer servers call to list, print, delete, inspect and preview
 * jobs held on this server. Listing and single-job lookup resolve an optional target queue, first
 * locally and then through the proxy queue manager. They pass it, with an optional NotPrintable
 * override, into CheckAndSerializeJob, which builds each job's JSON. In source strings, a "#"
 * prefix selects a ticket pool, "$" selects a queue group, and anything else is a single queue id.
 * A per-request set of queue ids stops a queue from being listed twice. Print and print-all
 * compute the caller's rights on the target queue and hand the chosen jobs to a PullPrintManager,
 * returning its report.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using System.Web;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.FinishingEdition;
	using Renvolia.Globalization.Wml;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.DSP;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES;
	using Renvolia.WES.Models;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using NodaTime;

	public sealed partial class RestApi21Controller : ApiController
	{
		/// <summary>
		/// Lists local jobs for a peer; the response splits them into Jobs and AfterPrintingJobs,
		/// and Count adds up what the queues' ListJobs calls report.
		/// </summary>
		[HttpPost("~/2.1/queues/jobs")]
		public async Task<DspResult> Jobs()
		{
			// A request without a body is answered with a missing-body result, and nothing else is
			// read.
			if (!this.HasBody) return this.DumpAndReturn(this.MissingBody());
			JsonObject json = this.BodyAsJsonObject(required: false);

			// Format is required and only "HALLogEntry" is accepted; any other value throws
			// NotSupportedException instead of returning an error result.
			var format = json.Get<string>("Format", true)!;
			if (format != "HALLogEntry") throw new NotSupportedException("Format is not supported");

			// When Sources is absent, sources stays null and the all-queues branch below is taken.
			var sources = json.Get<List<string>>("Sources", false /*ALL queues*/);
			var token = json.Get<Token?>("UserToken", true/*required*/)!;

			// The IsDebug guard keeps the joined source list and the message from being built when
			// debug logging is off.
			if (this.Sioux.IsDebug) this.Sioux.Debug("Peer server at " + this.Request.RemoteAddress + " is requesting the list of local jobs for '" + (token?.Account ?? "ALL USERS") + "' for sources: " + (sources != null ? string.Join("; ", sources) : "ALL QUEUES") + "...");

			var targetQueueId = json.Get<string?>("TargetQueueId");
			JobQueue? targetQueue = null;
			if (!string.IsNullOrEmpty(targetQueueId))
			{ // Try normal queues
				// A local queue is tried first; a missing queue, or one of type Proxy, falls
				// through to the proxy queue manager.
				if (this.Watchdoc.GetQueue(targetQueueId) is JobQueue q) targetQueue = q;
				if (targetQueue == null || targetQueue.Type == QueueType.Proxy)
				{
					// Try Proxy Queues
					if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
					{
						(bool isFound, var queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager!.TryGetQueue(targetQueueId, this.Cancellation);
						// If the proxy lookup does not find the queue, targetQueue keeps its
						// earlier value, which may still be the local Proxy-type queue or null.
						if (isFound) targetQueue = queue;
					}
				}
			}

			// If target queue is not found, we send job status to UNKNOWNQUEUE
			// We are doing this to let the peer know that target queue could not be found, and not allowing another method to be used to print the document (if the peer can print with another method => ex: proxying file)
			string? statusMessage = null;
			DocumentStatusCode? statusOverride = null;
			// With no target queue, every job serialized by this request gets the NotPrintable
			// status and the localized unknown-queue message.
			if (targetQueue == null)
			{
				if (this.Sioux.IsWarning) this.Sioux.Warning($"Could not find target Queue '{targetQueueId}' in the local config. Any local job will be visible, be not able to print on that remote device!");
				statusOverride = DocumentStatusCode.NotPrintable;
				statusMessage = this.Wml?.GetMessage("job/error/unknownqueue") ?? "Could not find target queue";
			}

			// Shared by every source branch: Add returns false for a queue id already handled, so
			// a queue reached by a pool, a group and its own id is listed only once.
			var already = new HashSet<string>(StringComparer.Ordinal);
			var jobsList = new JsonArray();
			var afterPrintingJobsList = new JsonArray();

			int count = 0;
			// While the spooler is offline, nothing is listed and the response carries empty
			// arrays with Count 0.
			if (this.Watchdoc.StatusFlags.SpoolerIsOnline)
			{
				if (sources == null)
				{
					// Without a target queue this set is empty, so every job lands in
					// AfterPrintingJobs.
					var rsources = targetQueue?.GetAggregatedRedirectionSourceIds(true) ?? [ ];
					var queues = new List<Job>();

					// One call lists the token's jobs across all queues into the list, and its
					// return value becomes the count.
					count = this.Watchdoc.ListJobs(token, queues);

					foreach (var job in queues)
					{
						var result = this.CheckAndSerializeJob(job, targetQueue, statusOverride, statusMessage);

						// AfterPrinting jobs are sent in the second part of the response
						if (rsources.Contains(job.QueueId) && result.Get<string>("Status") == "NotPrinted")
						{
							jobsList.Add(result);
						}
						else
						{
							afterPrintingJobsList.Add(result);
						}
					}
				}
				else
				{
					// Example: "#Finance" lists every queue of ticket pool "Finance", "$Floor2"
					// every member of group "Floor2", and "Q1" just queue Q1.
					foreach (var source in sources)
					{
						if (source.StartsWith("#", StringComparison.Ordinal))
						{
							// pool of queues
							var poolSource = source.Substring(1);
							var queues = this.Watchdoc.GetQueuesByTicketPool(poolSource);
							foreach (var q in queues)
							{
								// Skips pool queues already listed by an earlier source.
								if (!already.Add(q.Id)) continue;
								var queue = new List<Job>();
								// The admin flag follows the caller's token; each queue's count is
								// added to the running total.
								count += q.ListJobs(token, queue, admin: token.IsAdmin);
								jobsList.AddRange(queue.Select(j => this.CheckAndSerializeJob(j, targetQueue, statusOverride, statusMessage)));
							}
						}
						else if (source.StartsWith("$", StringComparison.Ordinal))
						{
							// group of queues
							var groupSource = source.Substring(1);
							var gr = this.Watchdoc.GetGroup(groupSource);

							// An unknown group name is ignored silently.
							if (gr != null)
							{
								foreach (var q in gr.GetMembers())
								{
									// Group members that are not JobQueue instances cannot list
									// jobs, so they are skipped.
									if (q is not JobQueue jq) continue;
									if (!already.Add(jq.Id)) continue;
									var queue = new List<Job>();
									count += jq.ListJobs(token, queue, admin: token.IsAdmin);
									jobsList.AddRange(queue.Select(j => this.CheckAndSerializeJob(j, targetQueue, statusOverride, statusMessage)));
								}
							}
						}
						else
						{
							// Unknown ids and non-JobQueue queues are ignored silently.
							if (this.Watchdoc.GetQueue(source) is JobQueue jq)
							{
								if (already.Add(jq.Id))
								{
									var queue = new List<Job>();
									count += jq.ListJobs(token, queue, admin: token.IsAdmin);
									jobsList.AddRange(queue.Select(j => this.CheckAndSerializeJob(j, targetQueue, statusOverride, statusMessage)));
								}
							}
						}
					}

					// If this is a PullPrintQueue, Sources may not contains the Queue id => so we have to add all the local jobs for the target Queue
					if (targetQueue?.Type != QueueType.Proxy && targetQueue != null && already.Add(targetQueue.Id))
					{
						var queues = new List<Job>();
						count += targetQueue.ListJobs(token, queues, false, null, targetQueue);
						jobsList.AddRange(queues.Select(j => this.CheckAndSerializeJob(j, targetQueue, statusOverride, statusMessage)));
					}
				}
				// Logged at Info without a level check, once per successful listing.
				this.Sioux.Info($"Found {count:N0} local jobs for '{token?.Account ?? "ALL USERS"}' in sources '{(sources != null ? string.Join("; ", sources) : "ALL QUEUES")}' that are visible to peer at {this.Request.RemoteAddress}.");
			}
			else
			{
				this.Sioux.Warning($"Cannot list local jobs for '{token?.Account}' because the local spooler is DOWN !");
			}

			return this.JsonResponse(new
			{
				Jobs = jobsList,
				AfterPrintingJobs = afterPrintingJobsList,
				Count = count,
				Format = "HALLogEntry"
			});
		}

		/// <summary>
		/// Prints the requested jobs on the target queue, each with its own finishing options, and
		/// returns the PullPrintManager report as JSON.
		/// </summary>
		[HttpPost("~/2.1/print")]
		public async Task<DspResult> PrintJobs()
		{
			if (!this.HasBody) return this.DumpAndReturn(this.MissingBody());

			#region Get Job Ids and User Token from request

			JsonObject json = this.BodyAsJsonObject(required: false);
			var token = json.Get<Token?>("UserToken", true/*required*/)!;
			var targetQueueId = json.Get<string>("TargetQueueId", true)!;
			var jobsToPrint = json.Get<List<JsonObject>>("Jobs", true)!;
			bool ignoreColorRights = json.Get<bool>("IgnoreColorRights", defaultValue: false);
			bool applySuggestions = json.Get<bool>("ApplySuggestions", defaultValue: false);
			// The proxy queue manager is consulted only when no local queue has this id; a local
			// Proxy-type queue is used as found.
			PrinterQueue? targetQueue = this.Watchdoc.GetQueue(targetQueueId) ?? (this.Watchdoc.ClusterManager.ProxyQueueManager is { } proxies ? (await proxies.TryGetQueue(targetQueueId, this.Cancellation)).Queue : null);
			// Only a JobQueue can print, so a missing queue or any other queue type is rejected as
			// an invalid TargetQueueId.
			if (targetQueue is not JobQueue jobQueue) return this.DumpAndReturn(this.InvalidParameter("TargetQueueId", "Queue not found"));

			#endregion

			var pullPrintManager = new PullPrintManager(this.Watchdoc, null, null, null);
			// Rights come from the target queue's "PT_QUEUE_USAGE" security profile chain,
			// evaluated for the caller's token.
			var profileChain = targetQueue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			var rights = profileChain.ComputeUserRights(this.Watchdoc, token, targetQueue, default);

			// Each entry of Jobs becomes an (Id, Transformations) pair; the color-rights and
			// suggestion flags from the body are passed through, along with the request culture.
			var report = await pullPrintManager.EditPayAndUnblock(
				jobQueue,
				token,
				rights,
				jobsToPrint.Select(json =>
				(
					json.Get<string>("Id", allowNull: true)!,
					json.Get<JobFinishingOptions>("Transformations")
				)).ToList(),
				applySuggestions,
				this.Cancellation,
				ignoreColorRights: ignoreColorRights,
				culture: this.Wml?.Culture);

			return this.JsonResponse(report);
		}

		/// <summary>
		/// Prints every job found in the given sources on one queue, with default finishing options
		/// and suggestions off.
		/// </summary>
		[HttpPost("~/2.1/printAll")]
		public async Task<DspResult> PrintAll()
		{
			if (!this.HasBody) return this.DumpAndReturn(this.MissingBody());
			// With no spooler configured, or one that is offline, the request ends with a 500
			// before any queue is looked up.
			if (this.Watchdoc.Spooler == null) return this.DumpAndReturn(DspResult.AsError(new InvalidOperationException("Spooler is not enabled..."), HttpStatusCode.InternalServerError));

			JsonObject json = this.BodyAsJsonObject(required: false);

			var token = json.Get<Token>("UserToken");
			var targetQueueId = json.Get<string>("QueueId", true)!;
			var sources = json.Get<List<string>>("Sources", true/*required*/)!;

			if (this.Sioux.IsInfo) this.Sioux.Info($"Received PrintAll request from {token?.Account} for {sources.Count} sources on queue {targetQueueId}");

			if (this.Watchdoc.StatusFlags.SpoolerIsOnline == false)
			{
				return this.DumpAndReturn(DspResult.AsError(new InvalidOperationException("Spooler is offline, cannot list jobs..."), HttpStatusCode.InternalServerError));
			}

			// Get target queue
			PrinterQueue? targetQueue = this.Watchdoc.GetQueue(targetQueueId);
			if (targetQueue == null || targetQueue.Type == QueueType.Proxy)
			{
				// Try Proxy Queues
				if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
				{
					var (isFound, foundQueue) = await this.Watchdoc.ClusterManager.ProxyQueueManager!.TryGetQueue(targetQueueId, this.Cancellation);
					// If the proxy queue manager exists but cannot find the queue, the request
					// fails with a 500 instead of falling back to the local Proxy-type queue.
					if (isFound) targetQueue = foundQueue; else return this.DumpAndReturn(this.Failed(HttpStatusCode.InternalServerError, "Failed to get queue"));
				}
			}
			// This also catches the case where no proxy manager exists and the queue is still
			// missing or of Proxy type.
			if (targetQueue is not JobQueue jobQueue) return this.DumpAndReturn(this.InvalidParameter("QueueId", "queue is not a JobQueue"));

			// Get all jobs
			var jobsToPrint = new List<Job>();
			// Stops a queue reached through several sources from adding its jobs twice to
			// jobsToPrint.
			var doneQueues = new HashSet<string>(StringComparer.Ordinal);
			foreach (var source in sources)
			{
				if (source.StartsWith("#", StringComparison.Ordinal))
				{
					var ticketPool = source.Substring(1);
					var queues = this.Watchdoc.GetQueuesByTicketPool(ticketPool);

					foreach (var q in queues)
					{
						if (!doneQueues.Add(q.Id)) continue; // already done
						// ListJobs appends into the shared jobsToPrint list; the count it returns
						// is not needed here.
						_ = q.ListJobs(token, jobsToPrint, admin: false);
					}
				}
				else if (source.StartsWith("$", StringComparison.Ordinal))
				{
					var groupName = source.Substring(1);
					var group = this.Watchdoc.GetGroup(groupName);
					if (group != null)
					{
						foreach (var q in group.GetMembers())
						{
							if (q is not JobQueue jobQ) continue;
							if (!doneQueues.Add(jobQ.Id)) continue; // already done
							// Here admin is true only when no user token was sent.
							_ = jobQ.ListJobs(token, jobsToPrint, admin: token == null);
						}
					}
				}
				else
				{
					if (this.Watchdoc.GetQueue(source) is JobQueue jobQ)
					{
						if (!doneQueues.Add(jobQ.Id)) continue; // already done
						_ = jobQ.ListJobs(token, jobsToPrint, admin: token == null);
					}
				}
			}

			// Prepare to print
			var pullPrintManager = new PullPrintManager(this.Watchdoc, null, null, null);
			// Rights are computed against jobQueue, the resolved printing queue.
			var profileChain = jobQueue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			var rights = profileChain.ComputeUserRights(this.Watchdoc, token, jobQueue, default);

			// Print
			var report = await pullPrintManager.EditPayAndUnblock(
				jobQueue,
				token,
				rights,
				jobsToPrint.Select(j => (j.GlobalId, new JobFinishingOptions())).ToList(),
				false,
				this.Cancellation);

			return this.JsonResponse(report);
		}

		/// <summary>
		/// Deletes the listed jobs on behalf of a peer and returns the ids that were actually
		/// deleted.
		/// </summary>
		[HttpPost("~/2.1/delete")]
		public DspResult DeleteJobs()
		{
			if (!this.HasBody) return this.DumpAndReturn(this.MissingBody());

			JsonObject json = this.BodyAsJsonObject(required: false);
			var token = json.Get<Token>("UserToken");
			var jobs = json.Get<List<string>>("Jobs", true)!;

			var deleted = new List<string>();

			foreach (var jobId in jobs)
			{
				// Ids that match nothing, or match an item that is not a Job, are skipped without
				// error and left out of Deleted.
				var job = this.Watchdoc.GetJob(jobId);
				if (job is Job jj)
				{
					// Each deletion carries the CancelledFromPeer reason and the caller's token.
					jj.Delete(JobDeletionReason.CancelledFromPeer, token);
					deleted.Add(jobId);
				}
			}

			return this.JsonResponse(new { Deleted = deleted });
		}

		/// <summary>
		/// Returns one job serialized the same way as in the job list, using the optional
		/// targetQueueId query parameter for its status.
		/// </summary>
		[HttpGet("~/2.1/jobs/{jobId}")]
		public async Task<DspResult> GetJob(string jobId)
		{
			var job = this.Watchdoc.GetJob(jobId);
			if (job == null) return this.DumpAndReturn(this.InvalidParameter("jobId", $"Job[{jobId}] not found!"));
			// Items that exist but are not Job instances are rejected, and their type is given in
			// the message.
			if (job is not Job jj) return this.DumpAndReturn(this.InvalidParameter("jobId", $"Job[{jobId}] is of type {job.Type}!"));

			// The target queue is optional here; without it the job is reported as not printable.
			string? targetQueueId = this.Request.Params.Get("targetQueueId");
			PrinterQueue? targetQueue = null;
			if (!string.IsNullOrEmpty(targetQueueId))
			{
				targetQueue = this.Watchdoc.GetQueue(targetQueueId);
				if (targetQueue == null && this.Sioux.IsProfile) this.Sioux.Profile($"Could not find target queue[{targetQueueId}] in local queues. will check with ProxyQueueMananger : {this.Watchdoc.ClusterManager.ProxyQueueManager != null}");

				if (targetQueue == null || targetQueue.Type == QueueType.Proxy)
				{ // Try Proxy Queues
					if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
					{
						(_, targetQueue) = await this.Watchdoc.ClusterManager.ProxyQueueManager!.TryGetQueue(targetQueueId, this.Cancellation);
						if (targetQueue == null && this.Sioux.IsProfile) this.Sioux.Profile("ProxyQueueManager returned null for tryGetQUeue(" + targetQueueId + ")");
					}
				}
			}

			// If target queue is not found, we send job status to UNKNOWNQUEUE
			// We are doing this to let the peer know that target queue could not be found, and not allowing another method to be used to print the document (if the peer can print with another method => ex: proxying file)
			string? statusMessage = null;
			DocumentStatusCode? statusOverride = null;
			// Same rule as the listing: a missing target marks the job NotPrintable with the
			// unknown-queue message.
			if (targetQueue == null)
			{
				if (this.Sioux.IsWarning) this.Sioux.Warning($"Could not find targetQueue[{targetQueueId}], will not be able to print jobs setting status not printable...");
				statusOverride = DocumentStatusCode.NotPrintable;
				statusMessage = this.Wml?.GetMessage("job/error/unknownqueue") ?? "Could not find target queue";
			}

			return this.JsonResponse(new
			{
				Job = this.CheckAndSerializeJob(jj, targetQueue, statusOverride, statusMessage)
			});
		}

		/// <summary>
		/// Renders one page of a job as an image. The caller must supply the job's key; page is
		/// zero-based, and w and h are the requested bounds.
		/// </summary>
		[HttpGet("~/2.1/jobs/{jobId}/preview")]
		public DspResult GetPreview(string jobId, string jobKey, int page, string? mimeType = null, string? quality = null, string? purpose = null, int w = 0, int h = 0, string? orientation = null, string? filters = null)
		{
			if (string.IsNullOrEmpty(jobKey)) return this.DumpAndReturn(this.MissingParameter(nameof(jobKey), $"{nameof(jobKey)} is null..."));

			var job = this.Watchdoc.GetJob(jobId) as Job;
			if (job == null) return this.DumpAndReturn(this.InvalidParameter(nameof(jobId), $"Job[{jobId}] not found!"));
			// The key must match the job's own key, which keeps the job id alone from being enough
			// to get a preview.
			if (job.Key != jobKey) return this.DumpAndReturn(this.Forbidden("Invalid job key"));
			// Valid pages run from 0 to LogicalPages - 1; for a 3-page job, page 3 is rejected.
			if (page < 0 || page >= job.LogicalPages) return this.DumpAndReturn(this.InvalidParameter(nameof(page), "Invalid page number"));

			// "thumb" in any casing selects thumbnail settings; any other value, including null,
			// selects large-preview settings.
			var args = string.Compare(purpose, "thumb", StringComparison.OrdinalIgnoreCase) == 0
				? this.Watchdoc.PreviewCache.ThumbnailParams(false)
				: this.Watchdoc.PreviewCache.LargeParams(false);
			args.Page = page;

			// Resizing happens only when both w and h are non-zero; a zero in either one keeps the
			// preset size.
			if (w != 0 && h != 0)
			{ // Resizing ?
				if (job.IsLandscape && string.Equals(orientation, "portrait", StringComparison.OrdinalIgnoreCase))
				{
					// Force the bounds to be in a different orientation
					// => So we rotate the size to respect the bounds
					args.SetSizeKeepRatio(h, w, job.PageFormat.Width, job.PageFormat.Height);

					// add a filter to rotate it to the actual paper-size aspect-ratio
					args.AddFilters("portrait");
				}
				else if (!job.IsLandscape && string.Equals(orientation, "landscape", StringComparison.OrdinalIgnoreCase))
				{
					// Force the bounds to be in a different orientation
					// => So we rotate the size to respect the bounds
					args.SetSizeKeepRatio(h, w, job.PageFormat.Width, job.PageFormat.Height);

					// add a filter to rotate it to the actual paper-size aspect-ratio
					args.AddFilters("landscape");
				}
				else
				{
					args.SetSizeKeepRatio(w, h, job.PageFormat.Width, job.PageFormat.Height);
				}
			}
			else if (job.IsLandscape)
			{
				// Without explicit bounds, a landscape job has its preview parameters rotated.
				args.Rotate();
			}

			if (!string.IsNullOrEmpty(quality))
			{
				// A non-empty quality string is converted to the cache's quality setting.
				args.Quality = PreviewCache.ConvertQuality(quality);
			}

			if (!string.IsNullOrEmpty(filters))
			{
				args.AddFilters(filters);
			}

			Image? preview = null;

			try
			{
				preview = job.Preview(args);

				// The finally block still runs on this early return; preview is null there, so
				// nothing is disposed.
				if (preview == null) return this.DumpAndReturn(new DspHttpResult(HttpStatusCode.BadRequest, "No preview available"));

				if (args.HasFilters)
				{
					// Filters include any orientation filter added above, plus the caller's filter
					// string.
					preview = args.ProcessFilters(preview!, job);
				}

				bool force24 = false;
				ImageFormat? format;

				// The mime type chooses the encoder; a null or unlisted mime type falls to the
				// default case and returns 415 after the preview has already been rendered.
				switch (mimeType)
				{
					case "image/jpeg": { format = ImageFormat.Jpeg; break; }
					case "image/png": { format = ImageFormat.Png; break; }
					case "image/bmp": { format = ImageFormat.Bmp; force24 = true; break; }
					case "image/gif": { format = ImageFormat.Gif; break; }
					// With a null format, the image is sent as raw 24-bit pixel data instead of an
					// encoded file.
					case "application/octet-stream": { format = null; force24 = true; break; } // null format will force RAW24
					default: return this.DumpAndReturn(new DspHttpResult(HttpStatusCode.UnsupportedMediaType, "Only application/octet-stream, image/png, image/jpeg and image/bmp are supported"));
				}

				// BMP and raw output need 24bpp RGB. The original image is disposed right after
				// conversion, and the converted one is disposed by the finally block.
				if (force24 && preview.PixelFormat != PixelFormat.Format24bppRgb)
				{
					var t = PreviewImageFilter.ConvertToRgb24(preview);
					preview.Dispose();
					preview = t;
				}

				if (format != null)
				{
					return this.DumpAndReturn(DspResult.AsBinary(PreviewParams.EncodeImage(preview, format), mimeType));
				}

				var raw = PreviewImageFilter.ConvertImageToRaw24(preview, false);
				return this.DumpAndReturn(DspResult.AsBinary(raw, mimeType));
			}
			finally
			{
				// Disposes whichever image preview last referred to, after it has been encoded or
				// converted to raw bytes.
				preview?.Dispose();
			}
		}

		/// <summary>
		/// Builds the peer-facing JSON for one job. statusOverride and statusMessage are copies, so
		/// a spool-format override here changes only this job's entry.
		/// </summary>
		private JsonObject CheckAndSerializeJob(Job job, PrinterQueue? targetQueue, DocumentStatusCode? statusOverride, string? statusMessage)
		{
			// && binds tighter than ||, so intermediate formats and EMF always match, while XPS
			// matches only on hp, lexmark or xerox queues.
			if (job.IsIntermediateSpoolFormat || job.SpoolFormat == "EMF"
				|| job.SpoolFormat == "XPS" && (job.Queue.Brand == "hp" || job.Queue.Brand == "lexmark" || job.Queue.Brand == "xerox")) // XPS works with PSLGW, but XDraw sends us an intemediate XPS and if PSLGW fails to Resterize it, we print it directly
			{
				statusOverride = DocumentStatusCode.NotPrintable;
				statusMessage = this.Wml?.GetMessage("job/error/invalidspoolformat") ?? "invalid spool format, please try again";
				if (this.Sioux.IsWarning) this.Sioux.Warning($"Will return an error for Job[{job.JobId}] on queue {targetQueue}, job is in intermediate format {job.SpoolFormat}...");
			}

			// Status is the override if set, otherwise Printed or NotPrinted; JobStatus becomes
			// Error whenever the override is NotPrintable.
			return new JsonObject
			{
				["Queue"] = job.QueueId,
				["QueueSite"] = job.Queue.ServerId,
				["QueueGroup"] = job.Queue.GroupId,
				["UID"] = job.LogUID,
				["JobId"] = job.JobId,
				["Key"] = job.Key,
				["SpoolerSource"] = job.SpoolerSource,
				["RemoteJobId"] = job.SpoolerId,
				["Code"] = job.Code,
				["Title"] = job.OriginalTitle,
				["Type"] = job.Type,
				["Status"] = (statusOverride ?? (job.IsPrinted ? DocumentStatusCode.Printed : DocumentStatusCode.NotPrinted)).ToString(),
				["JobStatus"] = ((statusOverride == DocumentStatusCode.NotPrintable) ? HALJobStatus.Error : job.Status).ToString(),
				["StatusMessage"] = statusMessage,
				["User"] = job.User,
				["LoginTrusted"] = true,
				["Domain"] = job.Domain,
				["FullName"] = job.FullName,
				["Station"] = job.StationName,
				["StationIP"] = job.StationIP,
				["Date"] = job.Date,
				["DateUnblocked"] = job.DateUnblocked,
				["Size"] = job.Size,
				["Pages"] = job.Sheets,
				["LogicalPages"] = job.LogicalPages,
				["ColorPages"] = job.ColorPages,
				["Copies"] = job.Copies,
				["IsColor"] = job.IsColor,
				["IsDuplex"] = job.IsDuplex,
				["Media"] = job.MediaName,
				["Surface"] = job.Surface,
				["IsLandscape"] = job.IsLandscape,
				["IsStapled"] = job.IsStapled,
				["IsFolded"] = job.IsFolded,
				["IsEconoMode"] = job.IsEconoMode,
				["IsHighQuality"] = job.IsHighQuality,
				["Paper"] = job.Paper,
				["Tray"] = job.Tray,
				["Saturation"] = job.ColorDensity,
				["Density"] = job.ImageDensity,
				["SpoolFormat"] = job.SpoolFormat,
				["SpoolerCopies"] = job.SpoolerCopies,
				["SpoolerPages"] = job.SpoolerPages,
				["SpoolerNup"] = job.SpoolerNup,
				["XDPI"] = job.XDPI,
				["YDPI"] = job.YDPI,
				["RealCost"] = job.RealCost,
				["GlobalId"] = job.GlobalId,
				["SpoolTransformationTicket"] = JsonObject.FromObject(job.SpoolTransformationTicket),
				["JobFeatures"] = JsonObject.FromObject(WesJobFeatures.FromJobNoForcing(job, targetQueue)),
			};
		}

		/// <summary>
		/// A simple endpoint that returns success without reading the request.
		/// </summary>
		[HttpGet("~/2.1/test")]
		public DspResult Test()
		{
			return this.Success();
		}

	}
}
