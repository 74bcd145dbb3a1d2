/*
 * Implements the chunked job-transfer endpoints of the print API (upload, complete, abort,
 * status), helpers that map Google CJT or Renvolia job tickets onto a DesiredJobConfiguration, and
 * the location list and detection endpoints. A client uploads body chunks at an offset, follows
 * the returned cursor and URIs, and then either completes or aborts the job. Each job endpoint
 * checks the caller, finds the job by id, and rejects a wrong token with the same error as a
 * missing job. It then resolves the job's queue, locally or through the cluster's proxy queue
 * manager, and only a JobQueue can serve the request. The location endpoints require a valid
 * client refresh token instead of the job token.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.FinishingEdition;
	using Renvolia.Printing;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Soap;
	using NodaTime;
	using NPOI.XSSF.UserModel;
	using NPOI.SS.UserModel;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Watchdoc.Abstractions.PrintApi.Common;
	using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
	using Renvolia.Web.Mvc;
	using Renvolia.Monitoring;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.GeoSites;
	using NPOI.Util;

	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.API;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using PrinterQueue = Renvolia.Watchdoc.Queues.PrinterQueue;
	using Renvolia.Threading.Tasks;
	using System.Data;

	public partial class PrintApiController10 : MvcPerformanceController
	{ 

        /// <summary>Tente de transformer un ticket Google (CJT) dans un <see cref="DesiredJobConfiguration"/>.</summary>
        private DesiredJobConfiguration ParseGoogleTicket(JsonObject jsonTicket)
        {
            // A null or missing ticket yields null, but a ticket that is present always yields a
            // configuration object, even if no field below matches.
            if (jsonTicket.IsNullOrMissing()) return null;

            // Every access below uses null-conditional operators, so a conversion that yields null
            // still gives back an empty DesiredJobConfiguration rather than null.
            var ticket = jsonTicket.As<CjtCloudJobTicket>();

            var desired = new DesiredJobConfiguration();

            // Color?
            var colorType = ticket?.Print?.Color?.Type;
            // Only the two monochrome CJT types set Mono; any other color type, or none, leaves
            // Mono unset so the queue default applies.
            if (colorType == "STANDARD_MONOCHROME" || colorType == "CUSTOM_MONOCHROME")
            { // mode monochrome
                desired.Mono = true;
            }

            // Duplex?
            var duplexType = ticket?.Print?.Duplex?.Type;
            // Duplex types other than LONG_EDGE and SHORT_EDGE, including an absent duplex item,
            // leave PlexingMode untouched.
            if (duplexType == "LONG_EDGE")
            { // Recto-Verso + basculement long
                desired.PlexingMode = PlexingMode.DuplexLongEdge;
            }
            if (duplexType == "SHORT_EDGE")
            { // Recto-Verso + basculement court
                desired.PlexingMode = PlexingMode.DuplexShortEdge;
            }

            // Copies?
            int? copies = ticket?.Print?.Copies?.Copies;
            // A lifted comparison: null copies or a count of 1 or less leaves NbCopies unset; e.g.
            // Copies = 3 gives NbCopies = 3, Copies = 1 gives nothing.
            if (copies > 1)
            {
                desired.NbCopies = copies;
            }

            // Marges?
            CjtMarginsTicketItem margins;
            // The margin item is read once into a local and copied field by field only when
            // present, so a ticket without margins leaves Margins null.
            if ((margins = ticket?.Print?.Margins) != null)
            {
                desired.Margins = new Margins()
                            {
                                TopMicron = margins.TopMicrons,
                                BottomMicron = margins.BottomMicrons,
                                LeftMicron = margins.LeftMicrons,
                                RightMircon = margins.RightMicrons
                            };
            }

            return desired;
        }

        /// <summary>Tente de transformer un ticket Renvolia (DS195) dans un <see cref="DesiredJobConfiguration"/>.</summary>
        private DesiredJobConfiguration ParseRenvoliaTicket(JsonObject jsonTicket)
        {
            // Unlike the CJT parser, this one also returns null when the JSON converts to a null
            // ticket.
            if (jsonTicket.IsNullOrMissing()) return null;

            var ticket = jsonTicket.As<PrintAPIJobTicket>();
            if (ticket == null) return null;

            // Mono stays null unless the ticket asks for monochrome, so any other color mode is
            // passed on as "not specified" rather than as an explicit color request.
            bool? mono = null;
            if (ticket.ColorMode == ColorMode.Monochrome)
            {
                mono = ticket.ColorMode == ColorMode.Monochrome;
            }

            // Copies, plexing, tray and media size are copied as-is, with no range or null
            // filtering.
            return new DesiredJobConfiguration()
            {
                Mono = mono,
                NbCopies = ticket.Copies,
                PlexingMode = ticket.PlexingMode,
                Tray = ticket.InputTray,
                MediaSize = ticket.MediaSize,
            };
        }

        #region Upload...

        /// <summary>
        /// Each call writes one chunk of the request body at the given offset; the response tells
        /// the client where the next chunk must start.
        /// </summary>
        [HttpPost("~/print/1.0/jobs/{id}/{token}/upload")]
        public async Task<DspResult> JobUpload(string id, string token, long offset)
        {
	        // CORS headers are added before any early return, so error responses can also be read
	        // by browser clients.
	        AddCorsHeaders();

	        if (Sioux.IsDebug)
            {
                Sioux.Debug($"PrintAPI['jobUpload']({id}, {token}, {offset}) called by {this.CurrentUser?.Account ?? "<unknown>"} at {Request.RemoteAddress}");
            }

            // An anonymous caller is refused before any job lookup, so the job's existence is
            // never revealed without authentication.
            if (this.CurrentUser == null)
            {
                return Unauthorized();
            }

            // Negative offsets are refused; zero is the start of the document.
            if (offset < 0)
            {
                return BadRequest(null);
            }

            // Upload has no JSON body to carry the protocol version, so it is read from this
            // header and defaults to "1.0".
            var protocolVersion = Request.Headers["X-PRINTAPI-PROTOCOL-VERSION"] ?? "1.0";

            // The raw request body is the chunk itself; an empty body gives a Slice with Count 0.
            Slice data = Request.GetBodyBufferUnsafe();

            var job = this.Watchdoc.GetJob(id);

            if (job == null)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }

            // A wrong token returns exactly the same error as an unknown id, so a caller cannot
            // tell whether a job id exists.
            if (job.Key != token)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }


            var queue = this.Watchdoc.GetQueue(job.QueueId);
            // A missing or proxy queue is looked up through the proxy queue manager; when no
            // manager is configured the queue stays as found and the type test below rejects it.
            if (queue == null || queue.Type == QueueType.Proxy)
            {
                if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
                {
                    (_, queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(job.QueueId, this.Cancellation);
                    if (queue == null)
                    {
                        return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
                    }
                }
            }


            // Only a JobQueue supports chunked transfer; any other queue kind, or a null queue,
            // ends here.
            if (queue is not Renvolia.Watchdoc.Queues.JobQueue jobQueue)
            {
                return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
            }

            // Rights come from the queue's PT_QUEUE_USAGE security profile chain, evaluated for
            // the current user.
            var securityProfile = queue.GetSecurityProfileChain("PT_QUEUE_USAGE").ComputeUserRights(this.Watchdoc, this.CurrentUser, queue);

            if (!securityProfile.HasRight(Rights.Access))
            {
                return MakeError(protocolVersion, "unauthorized", "you don't have the right to access this queue");
            }

            // Ecriture

            var cursor = await jobQueue.UploadChunk(job, offset, data, this.Cancellation);

            if (Sioux.IsInfo)
            {
                Sioux.Info($"Received {data.Count:N0} bytes (offset {offset:N0}) for {job} from {Request.RemoteAddress}");
            }

            // Received echoes this chunk's byte count, while the three URIs let the client
            // continue, finish or cancel without building routes itself.
            return Success("jobUpload", new JobUploadResponse()
            {
                Received = data.Count,
                Cursor = cursor,
                UploadUri = ActionUrl(nameof(JobUpload), new { id, token, offset = cursor }),
                CompleteUri = ActionUrl(nameof(JobComplete), new { id, token }),
                AbortUri = ActionUrl(nameof(JobAbort), new { id, token }),
            }, protocolVersion);
        }

        #endregion

        #region Complete...

        [HttpPost("~/print/1.0/jobs/{id}/{token}/complete")]
        public async Task<DspResult> JobComplete(string id, string token)
		{
			AddCorsHeaders();

			if (Sioux.IsDebug)
            {
				Sioux.Debug($"PrintAPI['jobComplete']({id}, {token}) called by {this.CurrentUser?.Account ?? "<unknown>"} at {Request.RemoteAddress}");
            }

            if (this.CurrentUser == null)
            {
                return Unauthorized();
            }

            // The request body is parsed only to validate it and to obtain the protocol version;
            // its parameters are not used afterwards.
            if (!TryParseRequest<JobCompleteRequest>("jobComplete", out var parameters, out var result, out var cultureNotUsed, out var protocolVersion))
            {
                return result;
            }

            var job = this.Watchdoc.GetJob(id);

            if (job == null)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }

            if (job.Key != token)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }


            var queue = this.Watchdoc.GetQueue(job.QueueId);
            if (queue == null || queue.Type == QueueType.Proxy)
            {
                if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
                {
                    (_, queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(job.QueueId, this.Cancellation);
                    if (queue == null)
                    {
                        return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
                    }
                }
            }


            if (queue is not JobQueue jobQueue)
            {
                return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
            }

            if (Sioux.IsVerbose) Sioux.Verbose($"Completing {job} from {Request.RemoteAddress} ...");

            // MarkComplete returns the total number of bytes received for the job, which is both
            // logged and returned as TotalReceived.
            long receivedBytes = await jobQueue.MarkComplete(job, this.Cancellation);
            if (Sioux.IsInfo) Sioux.Info($"Completed {job} after receiving {receivedBytes:N0} from {Request.RemoteAddress}");

            // Usage is recorded only for concrete Job instances, only when a user settings store
            // exists, and only when the job carries a non-blank origin.
            if (job is Job j && this.Watchdoc.UserSettings != null)
            {
	            string origin = j.JobConfiguration.Origin;
	            string application = j.JobConfiguration.Application;
	            if (!string.IsNullOrWhiteSpace(origin))
	            {
		            try
		            {
			            // Each completed job adds a usage delta of 1, dated at the job's creation
			            // time when known and otherwise at the current instant.
			            await this.Watchdoc.UserSettings.RegisterQueueUsage(this.CurrentUser, new Renvolia.Watchdoc.SpoolMonitor.UserSettingsManager.UsageRecord()
			            {
				            Origin = origin,
				            QueueId = job.QueueId,
				            Application = application,
				            Delta = 1,
				            Date = j.DateCreated.HasValue ? Instant.FromDateTimeOffset(j.DateCreated.Value) : Clock.GetCurrentInstant()
			            }, this.Cancellation);
			            if (Sioux.IsProfile) Sioux.Profile($"Recorded usage of Job[{j.JobId}] on {j.QueueId} from origin '{origin}' (and application '{application ?? "<unknown>"}') for user '{this.CurrentUser.Account}'");
		            }
		            catch (Exception e)
		            {
			            // A failure to record usage is logged as a warning and does not fail the
			            // completion, which has already happened.
			            Sioux.Warning($"Failed to record usage of Job[{j.JobId}] on {j.QueueId} from origin '{origin}' (and application '{application ?? "<unknown>"}') for user '{this.CurrentUser.Account}': [{e.GetType().Name}] {e.Message}");
		            }
	            }
            }


            // The status is always reported as Ready and StatusUri is null, whatever the queue
            // does with the job afterwards.
            return Success("jobComplete", new JobCompleteResponse()
			{
				Id = job.JobId,
				Status = JobState.Ready.ToString(),
				TotalReceived = receivedBytes,
				StatusUri = null
			}, protocolVersion);
		}

		#endregion

        #region Abort...

        [HttpPost("~/print/1.0/jobs/{id}/{token}/abort")]
        public async Task<DspResult> JobAbort(string id, string token)
        {
	        AddCorsHeaders();

	        if (Sioux.IsDebug)
            {
                Sioux.Debug($"PrintAPI['jobAbort']({id}, {token}) called by {this.CurrentUser?.Account ?? "<unknown>"} at {Request.RemoteAddress}");
            }

            if (this.CurrentUser == null)
            {
                return Unauthorized();
            }

            if (!TryParseRequest<JobAbortRequest>("jobAbort", out var parameters, out var result, out var cultureNotUsed, out var protocolVersion))
            {
                return result;
            }

            var job = this.Watchdoc.GetJob(id);

            if (job == null)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }

            if (job.Key != token)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }


            var queue = this.Watchdoc.GetQueue(job.QueueId);
            if (queue == null || queue.Type == QueueType.Proxy)
            {
                if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
                {
                    (_, queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(job.QueueId, this.Cancellation);
                    if (queue == null)
                    {
                        return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
                    }
                }
            }


            if (queue is not JobQueue jobQueue)
            {
                return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
            }

            if (Sioux.IsVerbose) Sioux.Verbose($"Aborting {job} from {Request.RemoteAddress} ...");

            // The job is marked failed in its queue before deletion, so the queue's transfer state
            // is closed before the job goes away.
            await jobQueue.MarkFailed(job, this.Cancellation);

            // Only concrete Job instances are deleted, with ByUser as the reason; other job kinds
            // are only marked failed.
            if (job is Job j)
            {
                j.Delete(JobDeletionReason.ByUser);
            }

            // The abort response carries just the job id; there is no cursor because the transfer
            // is over.
            if (Sioux.IsInfo) Sioux.Info($"Aborted {job} from {Request.RemoteAddress}");

            return Success("jobAbort", new JobAbortResponse()
            {
                Id = job.JobId
            }, protocolVersion);
        }

        #endregion

        #region Status...

        /// <summary>Retourne le status d'un job</summary>
        [HttpGet("~/print/1.0/jobs/{id}/{token}/status")]
		public async Task<DspResult> JobStatus(string id, string token)
        {
	        AddCorsHeaders();

	        if (Sioux.IsDebug)
            {
                Sioux.Debug($"PrintAPI['jobStatus']({id}, {token}) called by {this.CurrentUser?.Account ?? "<unknown>"} at {Request.RemoteAddress}");
            }

            if (this.CurrentUser == null)
            {
                return Unauthorized();
            }

            // Like Upload, Status is a GET with no body, so the protocol version comes from the
            // header with "1.0" as default.
            var protocolVersion = Request.Headers["X-PRINTAPI-PROTOCOL-VERSION"] ?? "1.0";

            var job = this.Watchdoc.GetJob(id);

            if (job == null)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }

            if (job.Key != token)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }


            var queue = this.Watchdoc.GetQueue(job.QueueId);
            if (queue == null || queue.Type == QueueType.Proxy)
            {
                if (this.Watchdoc.ClusterManager.ProxyQueueManager != null)
                {
                    (_, queue) = await this.Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(job.QueueId, this.Cancellation);
                    if (queue == null)
                    {
                        return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
                    }
                }
            }


            if (queue is not JobQueue jobQueue)
            {
                return MakeError(protocolVersion, "invalid_job", "The specified job does not support this operation.");
            }

            // The queue reports both the transfer state and the cursor, i.e. the offset from which
            // the next chunk is expected.
            var (status, cursor) = await jobQueue.GetChunkedJobStatus(job, this.Cancellation);

            // A job that the server knows but whose chunked data is Missing in the queue is
            // reported as not found.
            if (status == ChunkedJobStatus.Missing)
            {
                return MakeError(protocolVersion, "job_not_found", "The specified job does not exist on this server.");
            }

            // Null when the queue imposes no transfer limit; the value is passed on to the client
            // unchanged.
            int? maxTransferSize = GetMaxTransferSize(jobQueue);

            // CompleteUri is offered only once at least one byte was received; with cursor 0 the
            // client gets null and must upload first.
            return Success("jobStatus", new JobStatusResponse()
            {
                Id = job.JobId,
                Status = job.State.ToString(),
                TotalReceived = cursor,
                UploadUri = ActionUrl(nameof(JobUpload), new { id, token, offset = cursor }),
                AbortUri = ActionUrl(nameof(JobAbort), new { id, token }),
                CompleteUri = cursor > 0 ? ActionUrl(nameof(JobComplete), new { id, token }) : null,
                MaxTransferSize = maxTransferSize,
            }, protocolVersion);
        }

        #endregion



        /// <summary>
        /// Throws instead of returning a result, so the abort exception carries a 400 error out of
        /// whichever action calls this.
        /// </summary>
        protected void CheckCorrelationId(string cid)
        {
            // A null id passes because the lifted comparison is false; 128 characters pass and 129
            // fail.
            if (cid?.Length > 128)
            {
                // The error is always built with protocol version "1.0", whatever version the
                // request used.
                throw new DspRequestAbortException(MakeError("1.0", "invalid_request", "Correlation ID cannot exceed 128 characters", JsonObject.Create("paramName", "cid", "reason", "invalid"), HttpStatusCode.BadRequest));
            }
        }

        #region TS+ API...

        [HttpPost("~/print/1.0/locationList")]
        public DspResult LocationList()
        {
	        AddCorsHeaders();

	        if (Sioux.IsDebug)
            {
                Sioux.Debug($"PrintAPI['locationList'] called from client at {Request.RemoteAddress}");
            }

            // Parses the JSON body and returns the prepared error result as-is when parsing fails.
            if (!TryParseRequest<LocationListRequest>("locationList", out var parameters, out var result, out var culture, out var protocolVersion))
            {
                return result;
            }

            var timestamp = Clock.GetCurrentInstant();

            // The refresh token is checked at the instant captured above, which is also reported
            // as Updated.
            if (!TryVerifyClientRefreshToken(parameters.Token, timestamp, out var ticket, out var error))
            {
                return error;
            }

            string lang = FindBestCulture(Request.AcceptLanguage, parameters.Culture);
            // With throwIfMissing set, a culture that has no language pack raises instead of
            // falling back.
            var messages = Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack(lang, throwIfMissing: true);

            var locations = new List<LocationInfo>();

            // Intranet sites are left out, and ordinal ordering on PathKey keeps the list in a
            // stable order that does not depend on culture.
            foreach (var site in this.Watchdoc.GeoSitesManager.EnumGeoSites()
                                     .Where(site => site.Type != Printing.TelemetryModel.Wmps.GeoSiteType.Intranet)
                                     .OrderBy(site => site.PathKey, StringComparer.Ordinal)
            )
            {
                locations.Add(GetLocationInfo(site, messages));
            }

            // A new GUID on every call, so the etag never matches one from an earlier response.
            string etag = Guid.NewGuid().ToString();

            if (Sioux.IsInfo) Sioux.Info($"PrintAPI client {ticket.DeviceId} from {Request.RemoteAddress} fetched {locations.Count:N0} geosites [{culture ?? "-"}]");

            return Success("locationList",
                new LocationListResponse()
                {
                    Etag = etag,
                    Updated = timestamp,
                    Origin = this.Watchdoc.ServerId,
                    Locations = locations,
                },
                protocolVersion
            );
        }

        [HttpPost("~/print/1.0/locationDetect")]
        public DspResult LocationDetect()
        {
	        AddCorsHeaders();

	        if (Sioux.IsDebug)
            {
                Sioux.Debug($"PrintAPI['locationDetect'] called from client at {Request.RemoteAddress}");
            }

            if (!TryParseRequest<LocationDetectRequest>("locationDetect", out var parameters, out var result, out var culture, out var protocolVersion))
            {
                return result;
            }

            var timestamp = Clock.GetCurrentInstant();

            if (!TryVerifyClientRefreshToken(parameters.Token, timestamp, out var ticket, out var error))
            {
                return error;
            }

            // An address is required even when a user location is given, since detection always
            // works from an IP.
            if (string.IsNullOrWhiteSpace(parameters.Address))
            {
                return MissingParameter("address", "You must specify at least a location or address to check");
            }

            if (!IPAddress.TryParse(parameters.Address, out var ip))
            {
                // Host names are refused; only literal IPv4 or IPv6 text parses.
                return InvalidParameter("address", "Must be a valid IPv4 or IPv6 address");
            }

            if (Sioux.IsDebug) Sioux.Debug($"PrintAPI client {ticket.DeviceId} from {Request.RemoteAddress} location detect: Address='{parameters.Address}', Location='{parameters.UserLocation}' [{culture ?? "-"}]");

            // Check stays null when no location was proposed; otherwise it is unknown,
            // not_selectable or valid for the proposed site.
            string check = null;
            if (!string.IsNullOrWhiteSpace(parameters.UserLocation))
            {
                var geo = this.Watchdoc.GeoSitesManager.GetGeoSite(parameters.UserLocation);
                if (geo == null)
                {
                    check = "unknown";
                }
                else if (!geo.IsUserSelectable)
                {
                    check = "not_selectable";
                }
                else
                {
                    check = "valid";
                }
            }

            var candidates = new List<LocationCandidate>();
            // Each site matching the given IP becomes a candidate, with the matching subnet filled
            // in by TryMatchIpAddress, whose result is ignored.
            if (this.Watchdoc.GeoSitesManager.TryGetMatchesForIp(ip, out _, out _, out var sites))
            {
                foreach (var site in sites)
                {
                    site.TryMatchIpAddress(ip, out var subnet, out _, out _);
                    candidates.Add(new LocationCandidate()
                    {
                        Id = site.Id,
                        Subnet = subnet,
                        Zone = site.Zone?.Id
                    });
                }
            }

            // When the declared address matched nothing, the connection's remote address is tried,
            // but only if it parses and differs from the address already tried.
            if (candidates.Count == 0)
            {
                var orig = ip;
                // TryParse overwrites ip here; the original address is kept in orig for the
                // comparison.
                if (IPAddress.TryParse(Request.RemoteAddress, out ip))
                {
                    if (!orig.Equals(ip))
                    {
                        if (Sioux.IsInfo) Sioux.Info($"No candidates found for LocationDetect for IP [{parameters.Address}], will now try the RemoteAddress [{Request.RemoteAddress}]");
                        if (this.Watchdoc.GeoSitesManager.TryGetMatchesForIp(ip, out _, out _, out sites))
                        {
                            foreach (var site in sites)
                            {
                                site.TryMatchIpAddress(ip, out var subnet, out _, out _);
                                candidates.Add(new LocationCandidate()
                                {
                                    Id = site.Id,
                                    Subnet = subnet,
                                    Zone = site.Zone?.Id
                                });
                            }
                        }
                    }
                }
                else
                {
                    if (Sioux.IsWarning) Sioux.Warning($"Can't try Remote IP Address for LocationDetect because the RemoteAddress [{Request.RemoteAddress}] isn't a proper IP Address");
                }
            }


            // On gère le cas du serveur

            if (candidates.Count != 1 && this.Watchdoc.Server.ClientUseServerLocation && !string.IsNullOrEmpty(this.Watchdoc.Server.GeoSite))
            {
                if (Sioux.IsInfo) Sioux.Info($"Could not autodetect location, will use server location for {this.CurrentUser?.Account}");

                // If the configured server geosite is not found, the earlier candidates, possibly
                // empty, are kept.
                var server = this.Watchdoc.GeoSitesManager.GetGeoSite(this.Watchdoc.Server.GeoSite);
                if (server != null)
                {
                    candidates = new List<LocationCandidate>()
                    {
                        new LocationCandidate()
                        {
                            // The server candidate has no Subnet because it did not come from an
                            // IP match.
                            Id = server.Id,
                            Zone = server.Zone?.Id
                        },
                    };
                }
            }

            // Logs either the address that matched nothing or the count and ids of the candidates
            // returned.
            if (Sioux.IsInfo) Sioux.Info($"PrintAPI client {ticket.DeviceId} from {Request.RemoteAddress} at location '{parameters.UserLocation ?? "<n/a>"}'{(candidates.Count == 0 ? " found no locations for address " + parameters.Address : $" found {candidates.Count:N0} location(s) for address {parameters.Address}: {string.Join(", ", candidates.Select(x => x.Id))}")} [{culture ?? "-"}]");
            // As in LocationList, a fresh GUID makes each response's etag unique.
            string etag = Guid.NewGuid().ToString();

            return Success("locationDetect",
                new LocationDetectResponse()
                {
                    Etag = etag,
                    Updated = timestamp,
                    Origin = this.Watchdoc.ServerId,
                    Check = check,
                    Locations = candidates,
                },
                protocolVersion
            );
        }

        #endregion

    }

}
