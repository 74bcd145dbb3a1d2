/*
 * Implements two POST endpoints of the print API controller. Hello checks a bearer refresh token
 * that must name a device, then answers each API family the client offers with a supported version
 * or "not_supported". It also lists the action URLs the client may call and sends a fixed server
 * configuration. JobList requires an authenticated user and finds the target device's queue,
 * either locally or through the cluster's proxy queue manager. It checks the user's access right
 * on that queue and turns the user's waiting jobs into descriptors. Both add CORS headers first
 * and return the parser's own error result when the body fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Authentication;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.Queues;
using NodaTime;
using NodaTime.Extensions;
using DiscoverRequest = Renvolia.Watchdoc.Abstractions.PrintApi.V10.DiscoverRequest;
using DiscoverResponse = Renvolia.Watchdoc.Abstractions.PrintApi.V10.DiscoverResponse;
using JobListRequest = Renvolia.Watchdoc.Abstractions.PrintApi.V10.JobListRequest;
using JobListResponse = Renvolia.Watchdoc.Abstractions.PrintApi.V10.JobListResponse;
using HelloRequest = Renvolia.Watchdoc.Abstractions.PrintApi.V10.HelloRequest;
using HelloResponse = Renvolia.Watchdoc.Abstractions.PrintApi.V10.HelloResponse;

namespace Renvolia.Watchdoc.DSP.Rest
{
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using Renvolia.WES;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Profiles;

	/// <summary>API permettant aux point d'impressions génériques de se connecter à un DispatchService (ou un ProxyCluster), de découvrir le service, de récupérer la liste des driver pris en charge, et d'imprimer des travaux</summary>
	public partial class PrintApiController10 : MvcPerformanceController
	{

		[Log, HttpPost("~/print/1.0/hello")]
		public async Task<DspResult> Hello()
		{
			AddCorsHeaders();

			// The level check avoids building the interpolated message when debug logging is off.
			if (Sioux.IsDebug)
			{
				Sioux.Debug($"PrintAPI['hello']() called by client at {this.Request.RemoteAddress}");
			}

			// On failure, res already holds the error response to send back.
			if (!this.TryParseRequest<HelloRequest>("hello", out var hello, out var res, out var version, out var opId))
			{
				return res;
			}

			if (hello.ApiVersions == null)
			{
				return MissingParameter("hello.apiVersions");
			}

			// A missing or empty bearer token ends the call with Unauthorized before any decoding
			// is tried.
			var refreshToken = GetBearerToken(hello.Token);
			if (string.IsNullOrEmpty(refreshToken))
			{
				return Unauthorized();
			}

			// The same instant ts is used to decode the token and is later sent back as SystemTime
			// and as the configuration's Updated stamp.
			var ts = this.Clock.GetCurrentInstant();
			if (!TryDecodeRefreshToken(refreshToken, ts, out var ticket, out var err))
			{
				// The warning names the exception type when decoding threw, and otherwise only
				// says the token is invalid.
				if (err != null && Sioux.IsWarning) Sioux.Warning($"Failed to decode Refresh Token from {this.Request.RemoteAddress ?? "<unknown>"}: [{TypeHelper.GetFriendlyName(err.GetType())}] {err.Message}");
				else if (err == null && Sioux.IsWarning) Sioux.Warning($"Failed to decode Refresh Token from {this.Request.RemoteAddress ?? "<unknown>"}: token is invalid.");
				return Unauthorized();
			}

			// l'appareil doit être spécifié dans le jeton de rafraichissement
			if (string.IsNullOrWhiteSpace(ticket.DeviceId))
			{
				return Unauthorized();
			}

			// apiResponses holds the answer for each offered family, and actionVariants maps
			// action names to URLs. Both use ordinal keys, and "hello" is present from the start
			// whatever the client offers.
			var apiResponses = new Dictionary<string, string>(StringComparer.Ordinal);
			var actionVariants = new Dictionary<string, string[]>(StringComparer.Ordinal)
			{
				["hello"] = new[] { ActionUrl("Hello") }
			};

			foreach (var pair in hello.ApiVersions)
			{ // on regarde si on sait utiliser un de ces API
				// Only the exact version string counts. For example, print offered as
				// ["1.0","1.1"] gives "1.1" and a jobStart URL, while ["1.0"] alone gives
				// "not_supported" and no print action.
				switch (pair.Key)
				{
					case "auth":
					{
						if (pair.Value.Contains("1.0",StringComparer.Ordinal))
						{
							apiResponses["auth"] = "1.0";
							actionVariants["authorize"] = new[] { ActionUrl("Authorize") };
							actionVariants["status"] = new[] { ActionUrl(nameof(GetStatus10)) };
							actionVariants["log"] = new[] { ActionUrl("Log") };
						}
						else
						{
							apiResponses["auth"] = "not_supported";
						}
						break;
					}
					case "print":
					{
						if (pair.Value.Contains("1.1",StringComparer.Ordinal))
						{
							apiResponses["print"] = "1.1";
							actionVariants["jobStart"] = new[] { ActionUrl("JobStart") };
						}
						else
						{
							apiResponses["print"] = "not_supported";
						}
						break;
					}
					case "pullPrint":
					{
						if (pair.Value.Contains("1.0",StringComparer.Ordinal))
						{
							// This branch adds jobStatus to Services with a null value instead of
							// leaving the key out.
							apiResponses["pullPrint"] = "1.0";
							actionVariants["jobList"] = new[] { ActionUrl("JobList") };
							actionVariants["jobsUnblock"] = new[] { ActionUrl(nameof(jobsUnblock)) };
							actionVariants["jobsDelete"] = new[] { ActionUrl("JobsDelete") };
							// on ne sait pas faire JobStatus sur la version watchdoc ?!
							actionVariants["jobStatus"] = null;
						}
						else
						{
							apiResponses["pullPrint"] = "not_supported";
						}
						break;
					}
					default:
					{
						// Unknown families still get an explicit "not_supported" entry, so the
						// response answers every key the client sent.
						apiResponses[pair.Key] = "not_supported";
						break;
					}
				}
			}

			// That is 10,485,760 bytes for the maximum and 1,048,576 for the default. The next
			// line clamps ChunkSize to MaxChunkSize, which leaves the 1 MiB default unchanged.
			var maxChunksSize = 10 * 1024 * 1024; // 10MB 
			var defaultChunkSize = 1 * 1024 * 1024; // 1MB 
			if (defaultChunkSize > maxChunksSize) defaultChunkSize = maxChunksSize;
			int retries = 3;

			var tokenTTL = TimeSpan.FromHours(24);
			var pollingDelay = TimeSpan.FromMinutes(5);

			// Etag is a fresh GUID on every call, so two hello responses never share a
			// configuration tag.
			var serverMessage = new PrintServerConfiguration
			{
				Etag = Guid.NewGuid().ToString(),
				Updated = ts,
				TimeToLive = tokenTTL,
				Origin = Watchdoc.ServerId,
				ChunkSize = defaultChunkSize,
				MaxChunkSize = maxChunksSize,
				RetryPrintOnError = retries,
				PollingDelay = pollingDelay,
				PushNotifications = "Off",
			};

			// ObservedIpAddress is null when the connection has no remote address.
			return Success("hello", new HelloResponse()
			{
				ServerId = Watchdoc.ServerId,
				ServerName = Watchdoc.ServerName,
				ServerVersion = Watchdoc.ServerVersion,
				ServerRole = Watchdoc.Server.Type.ToString(),
				Tags = new[]
				{
					"Type:PrintServer"
				},
				SystemTime = ts,
				ApiVersions = apiResponses,
				Services = actionVariants,
				Configuration = serverMessage,
				ObservedIpAddress = this.HttpContext.Connection.RemoteAddress?.ToString()
			}, opId);
		}

		[Log(LogLevel.User), HttpPost("~/print/1.0/jobList")]
		public async Task<DspResult> JobList()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"PrintAPI['jobList']() called by {this.CurrentUser?.Account ?? "<unknown>"} at {this.Request.RemoteAddress}");
			}

			// The user check runs before parsing, so an unauthenticated caller gets Unauthorized
			// and never a parameter error.
			if (this.CurrentUser == null)
			{
				return Unauthorized();
			}

			if (!TryParseRequest<JobListRequest>("jobList", out var request, out var res, out var version, out var opId))
			{
				return res;
			}

			if (string.IsNullOrEmpty(request.TargetDeviceId))
			{
				return MissingParameter("targetDeviceId");
			}

			var pm = new PullPrintManager(Watchdoc);
			// A local queue that is missing or is a proxy is looked up through the proxy queue
			// manager when one exists. Without a manager, the null or proxy queue reaches the next
			// test and fails it.
			var queue = Watchdoc.GetQueue(request.TargetDeviceId);
			if (queue == null || queue.Type == QueueType.Proxy)
			{
				if (Watchdoc.ClusterManager.ProxyQueueManager != null)
				{
					(_, queue) = await Watchdoc.ClusterManager.ProxyQueueManager.TryGetQueue(request.TargetDeviceId, this.Cancellation);
					if (queue == null)
					{
						return MakeError(opId, "device_not_found", "The specified device id does not exist on this server.");
					}
				}
			}
			// A null queue also fails this pattern test, so it gets invalid_device_type rather
			// than device_not_found.
			if (!(queue is JobQueue jobQueue))
			{
				return MakeError(opId, "invalid_device_type", "The specified device does not support this type of operation.");
			}

			// Rights are computed from the queue's "PT_QUEUE_USAGE" profile chain for the current
			// user, and Access is required.
			var chain = queue.GetSecurityProfileChain("PT_QUEUE_USAGE");
			var persona = chain.ComputeUserRights(Watchdoc, this.CurrentUser, queue, null);
			if (!persona.HasRight(Rights.Access))
			{
				return MakeError(opId, "unauthorized", "you don't have the right to access this queue");
			}

			// cherche les jobs correspondant à cet utilisateur dans cette queue
			var culture = FindBestCulture(this.Request.AcceptLanguage, null);
			// Jobs come back sorted by request.SortKey, with the culture taken from the
			// Accept-Language header. Only waitingJobs is mapped into the response.
			var (waitingJobs, jobs) = await pm.GetUserJobsSorted(jobQueue, this.CurrentUser, request.SortKey, this.Cancellation, false, culture);

			// JobState takes the first matching case, so its order matters: a job waiting for its
			// authorization beats a blocked one, which beats every status flag. A job both
			// spooling and printed reports Spooling. A job with no status reports PendingServer.
			// Page and copy counters take the larger of the job's two counts: 3 logical pages and
			// 5 spooler pages give 5.
			return Success("jobList", new JobListResponse()
			{
				Jobs = waitingJobs.Select(j => new JobDescriptor()
				{
					JobId = j.GlobalId,
					ParentJobId = null, // a job has no parent job here
					JobName = j.Title,
					JobSize = j.Size,
					JobArrival = j.Date.ToUniversalTime().ToInstant(),
					JobOwner = new UserInfos(j.Token?.Account)
					{
						Email = null, // UserPrincipalName
						Id = j.Token?.InternalUserId,
						Domain = j.Token?.AuthorityId,
						Username = j.User,
						Displayname = j.FullName
					},
					JobCost = (decimal) j.Cost(j.Token, j.Queue),
					JobState = j switch
					{
						_ when j.State == JobState.AuthorizationRequired => JobState.AuthorizationRequired,
						_ when j.State == JobState.Blocked => JobState.Blocked,
						_ when j.IsSpooling => JobState.Spooling,
						_ when j.IsError => JobState.Failed,
						_ when j.IsPrinted => JobState.Printed,
						_ when j.IsPrinting => JobState.Printing,
						_ => JobState.PendingServer
					},
					JobPagesCounter = Math.Max(j.LogicalPages, j.SpoolerPages),
					JobCopiesCounter = Math.Max(j.Copies, j.SpoolerCopies),
					JobOptionsInfo = null
				}).ToList()
			}, opId);
		}

	}

}
