/*
 * Serves an HTTP API, accepted only over secure connections, for deploying WES to printer queues.
 * Login authenticates a user and issues a session key. Install, uninstall, check and queue listing
 * each demand that key in the X-WDAuth request header and an admin "$admin" token. The three batch
 * endpoints read queue ids from the JSON body into a shared concurrent queue, drain it with up to
 * ten parallel workers, and return one report per queue, failures included. CreateHandler builds
 * the MVC application that hosts the controller.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.WES.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Wes
{

	public static class WatchdocWesDeploymentApi
	{
		public const string DefaultApplicationPath = "/wes/deployment/";

		/// <summary>
		/// Builds the application at appPath, falling back to DefaultApplicationPath when it is
		/// null, with the controller as its only registered controller.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath = null)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Creating WesDeployment API Handler...");
			}

			// To make this handler independent from the listener, create our own dependency injection scope
			var services = context.GetServices().BuildServiceProvider();

			appPath = appPath ?? WatchdocWesDeploymentApi.DefaultApplicationPath;

			var app = new MvcApplication("WesDeploymentController", appPath, null, null, services);
			app.Dispatcher.RegisterController<WesInstallController>();
			return app;
		}

		static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WatchdocWesDeploymentApi));
	}

	/// <summary>
	/// Controller that exposes the API
	/// </summary>
	public class WesInstallController : ApiController
	{
		/// <summary>
		/// Upper bound on parallel workers for a batch request; the real count is the smaller of
		/// this and the number of ids, so 3 ids start 3 workers and 25 ids start 10 workers sharing
		/// them.
		/// </summary>
		private const int DEFAULT_NB_WORKERS = 10;

		/// <summary>
		/// JSON property under which the batch endpoints read the list of queue ids.
		/// </summary>
		public static class ApiTokens
		{
			public static readonly string Queues = "Queues";
		}

		protected WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Read through the context on every access rather than stored in the controller.
		/// </summary>
		protected WesDeploymentService WesDeploymentService => this.Watchdoc.WesDeploymentService;

		public WesInstallController(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		/// <summary>
		/// Runs before each action: a request on a non-secure connection gets 401 and an
		/// access-denied JSON body in place of the base hook's result.
		/// </summary>
		protected override ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			Contract.NotNull(this.Request, nameof(this.Request));

			if (!this.Request.IsSecureConnection) //Deny non SSL
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
				return new ValueTask<DspResult>(this.Json(new { Error = WesError.AccessDenied("Use SSL") }, this.JsonSettings));

			}
			return base.OnBeforeActionAsync(args);
		}

		[HttpPost("~/1.0/login")]
		public DspResult Login()
		{
			// The body must be a JSON object with Login, Password and Domain; RespondInBody is
			// optional and defaults to false.
			var requestBody = this.Request.GetBodyAsJson().AsObject();

			var login = requestBody.Get<string>("Login");
			var password = requestBody.Get<string>("Password");
			var domain = requestBody.Get<string>("Domain");
			var respondInBody = requestBody.Get<bool?>("RespondInBody") ?? false;

			var session = Token.Create();
			// CheckIsAdmin rejects any token whose Instance is not "$admin", so only tokens
			// created here pass the other endpoints.
			session.Instance = "$admin";

			// A password is required and must validate; on failure the token is not registered and
			// the caller gets 401.
			if (!Watchdoc.Authentication.Login(session, LoginOptions.MustValidatePassword, login, domain, password))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;

				return this.Json(new { Error = WesError.AccessDenied("Bad credentials") });
			}

			// The compound OR keeps an admin flag already set by Login and can only add one from
			// the role check, never clear it.
			session.IsAdmin |= Watchdoc.Filters.CheckRole(session, "$ROLE_ADMIN");

			// create server session
			Watchdoc.Authentication.RegisterToken(session);

			// With RespondInBody the key goes back as JSON; otherwise it goes in the X-WDAuth
			// response header, the same header the other endpoints read.
			if (respondInBody)
			{
				return this.Json(new { Token = session.Key });
			}

			this.Response.Headers.Add("X-WDAuth", session.Key);

			return this.Success();

		}

		[HttpPost("~/1.0/install")]
		public async Task<DspResult> InstallWes()
		{
			// A missing header, an invalid or expired token, or a non-admin token all produce the
			// same 401 response.
			var sessionId = this.Request.Headers.GetAsString("X-WDAuth");

			if (string.IsNullOrEmpty(sessionId) || !this.CheckIsAdmin(sessionId))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;

				return this.Json(new { Error = WesError.AccessDenied("Bad session Id") });
			}

			var requestBody = this.Request.GetBodyAsJson().AsObject();

			// A null body, or a Queues list that is missing or empty, returns 204 without starting
			// any worker.
			if (requestBody.IsNull)
			{
				return DspResult.NoContent;
			}

			var queuesIds = requestBody.Get<List<string>>(WesInstallController.ApiTokens.Queues);

			// UseJobMgt is optional and false when absent; it is forwarded unchanged to the
			// deployment service.
			var useJobMgt = requestBody.Get("UseJobMgt", defaultValue: false);

			if (queuesIds == null || queuesIds.Count == 0)
			{
				return DspResult.NoContent;
			}

			var nbWorkers = DEFAULT_NB_WORKERS;

			// Each list entry is dequeued by exactly one worker, so an id listed twice is
			// installed twice.
			var queuesQueue = new ConcurrentQueue<string>(queuesIds);
			// A concurrent bag is used because workers add reports in parallel; the returned order
			// does not follow the request order.
			var reports = new ConcurrentBag<WesActionReport>();

			//Launch all threads, and wait until they are completed
			await Task.WhenAll(Enumerable.Range(0, Math.Min(nbWorkers, queuesIds.Count)).Select(async i =>
			{
				// A worker stops once the shared queue is empty, so fast workers pick up more ids
				// than slow ones.
				while (queuesQueue.TryDequeue(out string queueId))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Wes Worker[{i}] will perform install on {queueId}");
					}

					try
					{
						// The worker index is passed along with the request's cancellation token.
						var report = await this.WesDeploymentService.InstallWesAsync(i, queueId, useJobMgt, ct: this.Cancellation);
						reports.Add(report);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A non-fatal exception becomes a failed report for that queue, so one
						// failing queue does not stop the worker or the batch; fatal errors escape
						// through Task.WhenAll.
						reports.Add(new WesActionReport
						{
							Action = WesActionType.Install,
							Error = e.GetType().Name,
							ErrorMessage = e.Message,
							IsSuccess = false,
							QueueId = queueId
						});
					}
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Wes Worker[{i}] has finished, stoping");
				}
			}));

			// Runs only after every worker has finished, so it holds one report per dequeued id.
			return this.Json(reports);
		}

		[HttpPost("~/1.0/uninstall")]
		public async Task<DspResult> UninstallWes()
		{
			var sessionId = this.Request.Headers.GetAsString("X-WDAuth");

			if (string.IsNullOrEmpty(sessionId) || !this.CheckIsAdmin(sessionId))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;

				return this.Json(new { Error = WesError.AccessDenied("Bad session Id") });
			}

			var requestBody = this.Request.GetBodyAsJson().AsObject();

			if (requestBody.IsNull)
			{
				return DspResult.NoContent;
			}

			var queuesIds = requestBody.Get<List<string>>(WesInstallController.ApiTokens.Queues);

			var useJobMgt = requestBody.Get("UseJobMgt", defaultValue: false);

			if (queuesIds == null || queuesIds.Count == 0)
			{
				return DspResult.NoContent;
			}

			var nbWorkers = DEFAULT_NB_WORKERS;

			var queuesQueue = new ConcurrentQueue<string>(queuesIds);
			var reports = new ConcurrentBag<WesActionReport>();

			//Launch all threads, and wait until they are completed
			await Task.WhenAll(Enumerable.Range(0, Math.Min(nbWorkers, queuesIds.Count)).Select(async i =>
			{
				while (queuesQueue.TryDequeue(out string queueId))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Wes Worker[{i}] will perform install on {queueId}");
					}

					try
					{
						// Every successful call adds the service's own report for that queue id.
						var report = await this.WesDeploymentService.UninstallWesAsync(i, queueId, useJobMgt, ct: this.Cancellation);
						reports.Add(report);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						reports.Add(new WesActionReport
						{
							Action = WesActionType.Install,
							Error = e.GetType().Name,
							ErrorMessage = e.Message,
							IsSuccess = false,
							QueueId = queueId
						});
					}
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Wes Worker[{i}] has finished, stoping");
				}
			}));

			return this.Json(reports);
		}

		[HttpPost("~/1.0/check")]
		public async Task<DspResult> CheckWes()
		{
			var sessionId = this.Request.Headers.GetAsString("X-WDAuth");

			if (string.IsNullOrEmpty(sessionId) || !this.CheckIsAdmin(sessionId))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;

				return this.Json(new { Error = WesError.AccessDenied("Bad session Id") });
			}

			var requestBody = this.Request.GetBodyAsJson();

			// Both a null result and a JSON null body return 204.
			if (requestBody == null || requestBody.IsNull)
			{
				return DspResult.NoContent;
			}

			var votedQueuesIds = requestBody[WesInstallController.ApiTokens.Queues].As<List<string>>();


			if (votedQueuesIds == null || votedQueuesIds.Count == 0)
			{
				return DspResult.NoContent;
			}

			var nbWorkers = DEFAULT_NB_WORKERS;

			var queuesQueue = new ConcurrentQueue<string>(votedQueuesIds);
			var reports = new ConcurrentBag<WesActionReport>();

			//Launch all threads, and wait until they are completed
			await Task.WhenAll(Enumerable.Range(0, Math.Min(nbWorkers, votedQueuesIds.Count)).Select(async i =>
			{
				while (queuesQueue.TryDequeue(out string queueId))
				{
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Wes Worker[{i}] will perform install on {queueId}");
					}

					try
					{
						// Failed checks are reported with the Check action type in the catch
						// below.
						var report = await this.WesDeploymentService.CheckWesAsync(i, queueId, ct: this.Cancellation);
						reports.Add(report);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						reports.Add(new WesActionReport
						{
							Action = WesActionType.Check,
							Error = e.GetType().Name,
							ErrorMessage = e.Message,
							IsSuccess = false,
							QueueId = queueId
						});
					}
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Wes Worker[{i}] has finished, stoping");
				}
			}));

			return this.Json(reports);
		}

		[HttpGet("~/1.0/queues")]
		public DspResult ListQueues(string filter)
		{
			var sessionId = this.Request.Headers.GetAsString("X-WDAuth");

			if (string.IsNullOrEmpty(sessionId) || !this.CheckIsAdmin(sessionId))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;

				return this.Json(new { Error = WesError.AccessDenied("Bad session Id") });
			}

			return this.Json(this.ListQueueIds(filter));
		}

		/// <summary>
		/// Checks in order: valid and unexpired token, "$admin" instance, admin flag, enabled
		/// account, unexpired account. Each failure writes an audit entry, and the last three also
		/// write a FailureAudit event log entry.
		/// </summary>
		private bool CheckIsAdmin(string sessionId)
		{


			if (!this.Watchdoc.Authentication.VerifyToken(sessionId))
			{
				if (Sioux.IsAudit) Sioux.Audit($"Session #{sessionId} is invalid or has expired", true);
				return false;
			}

			// Only reached after VerifyToken succeeded for this key.
			var session = Watchdoc.Authentication.GetToken(sessionId);
			if (session.Instance != "$admin")
			{
				if (Sioux.IsAudit) Sioux.Audit($"Token {session} for unknown instance ({session.Instance})", true);
				return false;
			}

			if (!session.IsAdmin)
			{
				if (Sioux.IsAudit)
					Sioux.Audit($"Token {session} is not an administrator!", true);
				Sioux.EventLog($"The user '{session.Account}' was denied access to the WesDeploymentController because he/she is not an administrator: {session}",
					System.Diagnostics.EventLogEntryType.FailureAudit);
				return false;
			}

			if (session.AccountDisabled)
			{
				if (Sioux.IsAudit)
					Sioux.Audit($"Token {session} is an administrator, but his/her account is disabled!", true);
				Sioux.EventLog($"The user '{session.Account}' was denied access to the WesDeploymentController because his/her account is disabled: {session}",
					System.Diagnostics.EventLogEntryType.FailureAudit);
				return false;
			}
			if (session.AccountExpired)
			{
				if (Sioux.IsAudit)
					Sioux.Audit($"Token {session} is an administrator, but his/her account has expired!", true);
				Sioux.EventLog($"The user '{session.Account}' was denied access to the WesDeploymentController because his account has expired: {session}",
					System.Diagnostics.EventLogEntryType.FailureAudit);
				return false;
			}

			return true;
		}

		private List<string> ListQueueIds(string filter)
		{

			// The filter is an unanchored regular expression, so "ab" matches any id containing
			// "ab"; a null or empty filter keeps every supported queue.
			var regexFilter = string.IsNullOrEmpty(filter) ? null : new Regex(filter);

			return this.Watchdoc.EnumPrinterQueues<JobQueue>(false)
			   .Where(q =>
			   {

				   //Skip disabled queue
				   if (!q.IsEnabled) return false;

				   // Check supported types
				   {
					   var handler = q.DeviceSessionHandler;
					   // Queues without a device session handler, or with a handler type outside
					   // SupportedInstanceType, are left out.
					   if (handler == null || !WesDeploymentService.SupportedInstanceType.Contains(handler.Type))
					   {
						   return false;
					   }
				   }


				   //check provided filter and only retrieve matching
				   if (regexFilter != null && !regexFilter.IsMatch(q.Id)) return false;

				   return true;
			   })
			   .Select(q => q.Id)
			   .ToList();


		}

		/// <summary>
		/// Logging sink shared by all controller instances, used for info and audit messages.
		/// </summary>
		static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(WesInstallController));

	}
}
