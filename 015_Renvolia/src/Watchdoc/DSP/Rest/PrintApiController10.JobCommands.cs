/*
 * Handles three print API job commands for an authenticated caller: starting a job upload,
 * unblocking held jobs and deleting jobs. Each action adds CORS headers, rejects a call with no
 * current user, then parses the typed request with TryParseRequest, which also yields the API
 * version used to shape both errors and success replies. jobStart and jobsUnblock resolve the
 * target queue locally and fall back to the cluster's proxy queue manager. Both then require a
 * JobQueue and the Access right from the "PT_QUEUE_USAGE" security profile chain. The work itself
 * is handed to the queue (CreateNewJob) or to a PullPrintManager built for each request.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.FinishingEdition;
using Renvolia.Logging.Distributed;
using Renvolia.Monitoring;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization.Json;
using Renvolia.Spooling;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Watchdoc.Ticketing;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.DSP.Rest
{
	public partial class PrintApiController10 : MvcPerformanceController
	{

		/// <summary>
		/// Registers a new job on the target queue without its content and answers with the job id,
		/// the job key as access token, and status, upload and abort URLs carrying that token, plus
		/// the queue's maximum transfer size; the upload URL starts at offset 0.
		/// </summary>
		public async Task<DspResult> jobStart()
		{
			// Headers are added before the user check, so even an Unauthorized reply carries them.
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobStart'] called by {this.CurrentUser?.Account ?? "<unknown>"} at {this.Request.RemoteAddress}");

			if (this.CurrentUser == null) return this.Unauthorized();

			// On a parse failure TryParseRequest supplies the ready-made error result, which is
			// returned as is.
			if (!this.TryParseRequest<JobStartRequest>("jobStart", out var data, out var result, out _, out var apiVersion)) return result!;

			Token user = this.CurrentUser;
			// Only a caller holding $ROLE_SKYPRINT may act for another user id; for anyone else a
			// supplied UserId is ignored and the job runs as the caller.
			if (!string.IsNullOrEmpty(data.UserId) && this.Watchdoc.Filters.CheckRole(this.CurrentUser, "$ROLE_SKYPRINT"))
			{ // UserID different of current user
				if (data.UserId != this.CurrentUser.Name)
				{ //change user if need
					// A fresh token is logged in for data.UserId against the default directory; if
					// that login fails the call is refused rather than falling back to the caller.
					user = Token.Create();
					if (!this.Watchdoc.Authentication.Login(user, LoginOptions.None, data.UserId, this.Watchdoc.Authentication.DefaultDirectory))
					{ //impossible login user
						return this.Unauthorized();
					}
				}
			}

			// validate parameters

			if (string.IsNullOrWhiteSpace(data.Id)) return MissingParameter("jobStart.Id");
			// Id and ContentType are required, but PrinterId is not checked here; a blank id
			// simply fails the queue lookup below.
			if (string.IsNullOrWhiteSpace(data.ContentType)) return MissingParameter("jobStart.ContentType");

			// Get the printer queue by id

			var queue = this.Watchdoc.GetQueue(data.PrinterId);
			// The proxy lookup runs both when no local queue matches and when the local match is
			// itself a proxy. If ProxyQueueManager is null, a missing queue reaches the JobQueue
			// check and yields invalid_device_type instead of device_not_found.
			if ((queue == null || queue.Type == QueueType.Proxy) && this.Watchdoc.ClusterManager.ProxyQueueManager != null)
			{ // this is not a known local queue => check if it is a proxy queue on another node

				// TryGetQueue returns a tuple whose second item is the queue; a null item means no
				// node knows the id, and the requested id is echoed in the error.
				if (!((await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(data.PrinterId, this.Cancellation)).Item2 is { } proxy))
				{
					return MakeError(apiVersion, "device_not_found", "The specified device id does not exist on this server.", new JsonObject { ["printerId"] = data.PrinterId });
				}

				queue = proxy;
			}

			if (queue is not JobQueue jobQ)
			{
				return MakeError(apiVersion, "invalid_device_type", "The specified device does not support this type of operation.");
			}

			// Rights are computed for the effective user, which may be the impersonated one rather
			// than the caller.
			var profile = queue.GetSecurityProfileChain("PT_QUEUE_USAGE").ComputeUserRights(this.Watchdoc, user, queue);

			if (!profile.HasRight(Rights.Access))
			{
				return MakeError(apiVersion, "unauthorized", "you don't have the right to access this queue");
			}

			DesiredJobConfiguration configuration = null;

			// A missing Format defaults to the Google Cloud Print ticket. An unrecognised format,
			// or a parser returning null, leaves configuration null, so the ticket is ignored and
			// defaults apply rather than the request being rejected.
			var format = data.Format ?? TYPE_GOOGLE_CLOUD_PRINT;
			if (format == TYPE_GOOGLE_CLOUD_PRINT)
			{
				configuration = this.ParseGoogleTicket(data.Ticket);
			}
			else if (format == TYPE_RENVOLIA_PRINT)
			{
				configuration = this.ParseRenvoliaTicket(data.Ticket);
			}

			configuration ??= new DesiredJobConfiguration();

			if (!string.IsNullOrWhiteSpace(data.Origin))
			{ // The print client has specified the origin that it want to print
				configuration.Origin = data.Origin.Trim();
			}
			// OriginFqdn is taken only together with an explicit OriginAddress; otherwise it stays
			// unset.
			if (!string.IsNullOrWhiteSpace(data.OriginAddress))
			{ // The print client has specified the ip address of the "device" it is printing from (ex: the iPhone)
				configuration.OriginAddress = data.OriginAddress.Trim();
				configuration.OriginFqdn = data.OriginFqdn;
			}
			else
			{ // use the ip address of the (potentially authenticating) proxy
				configuration.OriginAddress = this.Request.RemoteAddress;
			}
			if (!string.IsNullOrWhiteSpace(data.ClientAddress))
			{ // The print client has specified the ip address of the "device" that the user is trying to print to !
				// => this user might be trying to print from a device different from its workstation!
				// we want to keep track of this info, but we must not confuse this value with the real current client ...
				configuration.ClientAddress = data.ClientAddress.Trim();
			}
			else
			{  // Assume the request comes directly from the client ...
				configuration.ClientAddress = this.Request.RemoteAddress;
			}

			// When no tracker is found, ApplicationVersion is simply null.
			this.TryGetPrintApiPerformanceTracker(out var wppTracker);
			configuration.Application = data.Application;
			configuration.ApplicationVersion = wppTracker?.DeviceVersion;
			// ApplicationUser keeps the requested UserId even when the role check skipped
			// impersonation and Owner is the caller.
			configuration.ApplicationUser = data.UserId;
			configuration.Owner = user.Account;

			if (Sioux.IsVerbose) Sioux.Verbose($"Starting new job upload for user '{user}'{(data.Origin != null ? " at '" + data.Origin + "'" : null)} from {this.Request.RemoteAddress} ...");

			// With no client date the server's local time is used; a supplied offset date is
			// converted to local time first. data.Id is passed on as the client's own job id.
			var job = await jobQ.CreateNewJob(null, data.Date?.LocalDateTime ?? DateTime.Now, "PAPI", data.Id, user.Account, data.Title, data.ContentSize, configuration, this.Cancellation);

			if (Sioux.IsInfo) Sioux.Info($"Started new job upload for user '{user}'{(data.Origin != null ? " at '" + data.Origin + "'" : null)} as {job} from {this.Request.RemoteAddress}");

			// The job key is the only credential embedded in all three returned URLs.
			string accessToken = job.Key;

			var maxSize = GetMaxTransferSize(jobQ);

			return Success("jobStart", new JobStartResponse
			{
				Id = job.JobId,
				Token = accessToken,
				StatusUri = ActionUrl("JobStatus", new { jobId = job.JobId, token = accessToken }),
				UploadUri = ActionUrl("JobUpload", new { jobId = job.JobId, token = accessToken, offset = 0 }),
				AbortUri = ActionUrl("JobAbort", new { jobId = job.JobId, token = accessToken }),
				MaxTransferSize = maxSize,
			}, apiVersion);
		}

		/// <summary>
		/// Releases held jobs on one device for the current user through
		/// PullPrintManager.EditPayAndUnblock, applying per-job finishing options, and reports
		/// totals and failures.
		/// </summary>
		[HttpPost("~/print/1.0/jobsUnblock")]
		public async Task<DspResult> jobsUnblock()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobsUnblock'] called by {this.CurrentUser?.Account ?? "<unknown>"} at {this.Request.RemoteAddress}");

			if (this.CurrentUser == null) return this.Unauthorized();

			if (!this.TryParseRequest<JobsReleaseRequest>("jobsUnblock", out var request, out var result, out _, out var apiVersion)) return result!;

			// validate parameters

			if (string.IsNullOrEmpty(request.Format)) return MissingParameter("format");
			if (request.Commands == null) return MissingParameter("commands");

			// The culture from Accept-Language is passed to EditPayAndUnblock below.
			var culture = this.FindBestCulture(this.Request.AcceptLanguage, null);

			var manager = new PullPrintManager(this.Watchdoc);

			// retrieve the printer queue
			var queue = this.Watchdoc.GetQueue(request.DeviceId);
			if ((queue == null || queue.Type == QueueType.Proxy) && this.Watchdoc.ClusterManager.ProxyQueueManager != null)
			{ // this is not a known local queue => check if it is a proxy queue on another node

				if (!((await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(request.DeviceId, this.Cancellation)).Item2 is { } proxy))
				{
					return MakeError(apiVersion, "device_not_found", "The specified device id does not exist on this server.");
				}

				queue = proxy;
			}

			if (queue is not JobQueue jobQ)
			{
				return MakeError(apiVersion, "invalid_device_type", "The specified device does not support this type of operation.");
			}

			if (Sioux.IsVerbose) Sioux.Verbose($"Unblocking {request.Commands.Count:N0} job(s) of user '{this.CurrentUser.Account}' ('{string.Join("', '", request.Commands.Keys)}') from {this.Request.RemoteAddress} ...");

			// Rights here are always those of the caller; this action has no impersonation.
			var profile = queue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			var rights = profile.ComputeUserRights(this.Watchdoc, this.CurrentUser, queue);

			if (!rights.HasRight(Rights.Access))
			{
				return MakeError(apiVersion, "unauthorized", "you don't have the right to access this queue");
			}

			// Each command's value is converted to JobFinishingOptions and paired with its key;
			// the list follows the dictionary's enumeration order.
			var jobCommands = request.Commands.Select(c => (c.Key, Options: c.Value.As<JobFinishingOptions>())).ToList();

			var report = await manager.EditPayAndUnblock(
				jobQ,
				this.CurrentUser,
				rights,
				jobCommands,
				request.ApplySuggestions,
				this.Cancellation,
				request.SortKey,
				false,
				culture
			);

			// Failures only raise a warning; the reply below is still a success whose body carries
			// HasErrors, the error code and the failed ids.
			if (report.HasErrors)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Failed to unblocked {request.Commands.Count:N0} job(s) of user '{this.CurrentUser.Account}' ('{string.Join("', '", request.Commands.Keys)}'): [{report.ErrorCode}] {report.ErrorMessage} ('{string.Join("', '", report.FailedJobIds)}') from {this.Request.RemoteAddress} ...");
			}
			else if (Sioux.IsInfo)
			{
				Sioux.Info($"Unblocked {report.TotalJobsCount:N0} job(s) ({report.TotalPages:N0} pages) of user '{this.CurrentUser.Account}' ('{string.Join("', '", request.Commands.Keys)}') from {this.Request.RemoteAddress} ...");
			}

			return Success("jobsUnblock", new JobReleaseResponse
			{
				HasErrors = report.HasErrors,
				ErrorCode = report.ErrorCode,
				ErrorMessage = report.ErrorMessage,
				FailedJobIds = report.FailedJobIds,
				TotalJobsCount = report.TotalJobsCount,
				TotalPages = report.TotalPages,
				TotalPrice = report.TotalPrice,
				UnblockedJobIds = report.UnblockedJobIds,
				UnblockedPages = report.UnblockedPages,
				UnblockedPrice = report.UnblockedPrice,
			}, apiVersion);
		}

		/// <summary>Deletes jobs of the user, on this server or on the server that holds them, and returns the ids of those deleted</summary>
		[HttpPost("~/print/1.0/jobsDelete")]
		public async Task<DspResult> JobsDelete()
		{
			this.AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug($"PrintAPI['jobsDelete'] called by {this.CurrentUser?.Account ?? "<unknown>"} at {this.Request.RemoteAddress}");

			if (this.CurrentUser == null) return this.Unauthorized();

			if (!this.TryParseRequest<JobsDeleteRequest>("jobsDelete", out var request, out var result, out _, out var apiVersion)) return result!;

			// Only a null list is rejected; an empty list is passed on to the manager.
			if (request.Ids == null) return MissingParameter("id");

			// No queue lookup or rights check happens in this action. The current user, ids,
			// culture and cancellation go to PullPrintManager.JobsDelete, whose returned ids
			// become ProcessedIds.
			var deleted = await new PullPrintManager(this.Watchdoc).JobsDelete(this.CurrentUser, request.Ids, this.FindBestCulture(this.Request.AcceptLanguage, null), this.Cancellation);

			return Success("jobsDelete", new JobsDeleteResponse { ProcessedIds = deleted }, apiVersion);
		}
	}
}
