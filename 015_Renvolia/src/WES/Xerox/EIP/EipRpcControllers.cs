/*
 * Exposes the JSON RPC endpoints that Xerox EIP devices call at the 3.0 and 2.0 paths, one
 * controller per path. Each controller first resolves the device's XeroxEipSessionHandler from the
 * request, and every action then works through that session as WesSession. Version 3.0 finds the
 * device by a request parameter and adds a forced logout and a login check that skips re-login for
 * the same user. Version 2.0 finds the queue from the route arguments, validates the login body
 * before logging in, and tells the device which screen comes next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.FinishingEdition;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Spooling;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.WES.Brother.BsiModels;

namespace Renvolia.WES.Xerox.EIP
{
	[MvcController(ControllerName = "EipRpc30", VirtualPath = "~/3.0/Rpc")]
	public class EipRpcController30 : Wes30RpcControllerBase
	{
		#region Private members

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EipRpcController30");

		#endregion

		#region Constructors...

		/// <summary>Constructeur</summary>
		public EipRpcController30(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			m_canRedirectToJobs = false;
		}

		#endregion

		#region Login RPC...

		/// <summary>
		/// Récupère le SessionHandler CA coté WES pour l'envoyer à la classe de base. Ici, ce sera une instance de XeroxEipSessionHandler.
		/// </summary>
		/// <returns>SessionHandler (XeroxEipSessionHandler)</returns>
		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The 3.0 route carries no queue id, so the device is identified only by the deviceId
			// request parameter.
			var deviceId = base.Request.Params["deviceId"];
			return XeroxEipHelper.GetSessionHandler(this.Watchdoc, deviceId, base.Cancellation);
		}

		/// <summary>
		/// When there is no session yet, the null-conditional yields a null queueId instead of
		/// throwing.
		/// </summary>
		protected override object GetRoutingParams() => new
		{
			queueId = this.WesSession?.QueueId
		};

		[HttpPost]
		public async Task<DspResult> ForceLogout()
		{
			// The three optional texts are read from the JSON body and passed to the device
			// unchanged.
			var postedData = Request.GetBodyAsJson().AsObject();
			var message = postedData.Get<string>("UserMessage");
			var residualTxt = postedData.Get<string>("ResidualText");
			var reason = postedData.Get<string>("Reason");
			EipAuthPayload authToken;
			DspJsonResult res;
			var sessionHandler = this.WesSession;
			var eipSession = sessionHandler as XeroxEipSessionHandler;
			if (eipSession == null)
			{
				throw new InvalidOperationException("Queue[" + WesSession.QueueId + "] SessionHandler was " + WesSession.GetType().Name + ", expecting EipSessionHandler....");
			}
			var authInfo = await eipSession.GetAuthPayloadAsync(base.Cancellation);
			authToken = authInfo;
			// Without a device session id the device is never contacted; the caller gets Status
			// "Error" with Error "NoSessionId".
			if (string.IsNullOrEmpty(authToken?.SessionId))
			{
				res = this.Json(new { Status = "Error", Error = "NoSessionId" });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, base.Response);
				return res;
			}
			// The device wrapper is built on the EIP session and is disposed when the using block
			// ends, whatever the outcome.
			using (var device = new XeroxEIPDevice(eipSession))
			{
				var success = await device.ForceLogoutAsync(authToken?.SessionId, base.Cancellation, completeJobs: true, userMessage: message, residualText: residualTxt, reason: reason);
				if (success)
				{
					// need to close session on our side
					await eipSession.CloseSessionAsync(base.Cancellation);
					// Accounting runs only after a successful logout and after the local session
					// is closed. It is started without awaiting and with CancellationToken.None,
					// so the response is not held up and the request's cancellation cannot stop
					// it.
					_ = Task.Run(() => eipSession.ProcessAccountingFromJba(CancellationToken.None));
				}
				// Status is "Success" or "Error" from the device result. The JSON is logged before
				// it is returned, as on the early-error path.
				res = this.Json(new { Status = success ? "Success" : "Error" });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, base.Response);
				return res;
			}
		}

		/// <summary>
		/// (extension URA)
		/// </summary>
		/// <returns></returns>
		[HttpPost]
		public Task<DspResult> VerifyLogin()
		{
			var obj = Request.GetBodyAsJson().AsObject(true);
			var idUtilisateur = obj.Get<string>("Login");
			var loginMode = obj.Get<LoginMode>("Mode", true);

			// Checks run in this order: no connected user or any mode other than login triggers a
			// full Login. A matching name returns Success without logging in again. For example,
			// if "alice" is connected, Login "alice" succeeds at once, while Login "bob" goes
			// through Login().
			if (!this.WesSession.IsUserConnected)
			{ // Not logged in, performing normal login
				return Login();
			}
			if (loginMode != LoginMode.login)
			{ // Not supported mode, performing normal login
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] VerifyLogin called with unsupported loginMode {loginMode}... performing full login...");
				return Login();
			}
			// It's the login method, let's check user and then performing login
			if (UserToken?.Name == idUtilisateur)
			{ // The user is the same
				return Task.FromResult<DspResult>(Json(new { Status = "Success" }));
			}
			// The user is not the same, 
			return Login();
		}

		[HttpPost]
		public DspResult SessionInfos()
		{
			// Returns success without reading the request or the session.
			return DspResult.Success;
		}

		/// <summary>
		/// Does nothing, just returns <c>{"Success":true}</c>
		/// </summary>
		/// <param name="hasJobs"></param>
		/// <returns></returns>
		protected override Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			return Task.FromResult(new RpcCallResponse {Success = true});
		}

		/// <summary>
		/// Does nothing, just returns <c>{"Success":true}</c>
		/// </summary>
		/// <returns></returns>
		protected override Task<RpcCallResponse> OnAfterBillingCodeSelection()
		{
			return Task.FromResult(new RpcCallResponse {Success = true});
		}

		#endregion
	}

	[MvcController(ControllerName = "EipRpc20", VirtualPath = "~/2.0/{queueId}/Rpc")]
	public class EipRpc20Controller : WesWebRpcV2Controller
	{
		#region Private members

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EipRpc20Controller");

		#endregion

		#region Constructors...

		public EipRpc20Controller(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		#endregion

		#region Login & Jobs RPC...


		/// <summary>
		/// Récupère le SessionHandler CA coté WES pour l'envoyer à la classe de base. Ici, ce sera une instance de XeroxEipSessionHandler.
		/// </summary>
		/// <returns></returns>
		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			//On récupère l'id du device dans les paramètres
			var args = ControllerContext.Arguments.Cast<string>();

			PrinterQueue queue = null;

			// Each controller argument is tried as a queue id in order, and the first one that
			// matches a queue is used.
			foreach (var arg in args)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Trying to match queue with parameter '{arg}' from {Request.RemoteAddress} ...");
				queue = this.Watchdoc.GetQueue(arg, false);
				if (queue != null)
				{
					if (Sioux.IsProfile) Sioux.Profile($"Found matching {queue.Id} ('{queue.Name}')");
					break;
				}
			}

			// No argument matched a queue, so the request cannot be tied to a device.
			if (queue == null)
			{
				throw new InvalidOperationException("Invalid Queue ID");
			}

			// A queue whose handler is not a XeroxEipSessionHandler is logged and rejected,
			// because the EIP actions depend on that type.
			var session = queue.DeviceSessionHandler as XeroxEipSessionHandler;

			if (session == null)
			{
				if (Sioux.IsError) Sioux.Error("Could not retrieve SessionHandler for device " + queue.Id + " at " + Request.RemoteAddress);
				throw new InvalidOperationException("Could not get the session handler for this device");
			}
			return new ValueTask<WesDeviceSessionHandler>(session);
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// EIP Api should handle/display json HTTP response status appropriately
			m_useHttpStatusCode = true;
			return base.OnBeforeAction(args);
		}

		/// <summary>
		/// (extension URA)
		/// </summary>
		/// <returns></returns>
		[HttpPost]
		public async Task<DspResult> Login(string queueId)
		{
			base.DumpJsonRequest();

			if (Sioux.IsInfo) Sioux.Info($"Login called for device {queueId} from {Request.RemoteAddress}");


			// un seul paramètre login, qui contient le nom utilisateur ou le code carte
			if (!base.Request.IsJsonBody)
			{
				var err = DspResult.AsHttp(HttpStatusCode.BadRequest, "Invalid Content-Type");
				DumpDspResponse(err);
				return err;
			}
			// The optional callback is passed to every WesJson response this action builds.
			string	callback = base.Request.Params.AsString("callback", null, false);
			var obj = BodyAsDynamic();
			if (obj == null)
			{
				var err = DspResult.AsHttp(HttpStatusCode.BadRequest, "Missing Body");
				DumpDspResponse(err);
				return err;
			}
			// Enum.Parse throws when Mode is missing or does not name a LoginMode value, so such a
			// body fails here instead of returning a 400 JSON error.
			LoginMode loginMode = (LoginMode) Enum.Parse(typeof(LoginMode), (string) obj.Mode);
			string login = obj.Login;
			string password = obj.Password;

			if (string.IsNullOrEmpty(login))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = WesJson(new { Status = "Error", Error = WesError.MissingArgument("login") }, callback, this.JsonSettings);
				DumpDspResponse(err);
				return err;
			}

			// A password is required only in loginpwd mode; other modes accept an empty one.
			if (loginMode == LoginMode.loginpwd && string.IsNullOrEmpty(password))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = WesJson(new { Status = "Error", Error = WesError.MissingArgument("password") }, callback, this.JsonSettings);
				DumpDspResponse(err);
				return err;
			}
			(var loginResult, WesError fail) = await this.WesSession.Login(loginMode, login, password, null, this.Request.RemoteAddress, this.Cancellation, needsToCheckJobsPresence: true);
			// A login failure returns 401 with only the error object, without the Status field
			// used by the other replies.
			if (fail != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error [{fail.Code}|{fail.Reason}] while performing login for '{login}' on device {QueueId} at {Request.RemoteAddress}");

				Response.StatusCode = HttpStatusCode.Unauthorized;
				var err = WesJson(new { Error = fail }, callback, this.JsonSettings);
				DumpDspResponse(err);
				return err;
			}

			// A null result without a reported failure still becomes a 401 with a generic
			// "unknown" server error.
			if (loginResult == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Unknown error while performing login for '{login}' on device {QueueId} at {Request.RemoteAddress}");

				Response.StatusCode = HttpStatusCode.Unauthorized;
				var err = WesJson(new { Status = "Error", Error = WesError.ServerError("unknown") }, callback, this.JsonSettings);
				DumpDspResponse(err);
				return err;
			}
			// The next screen is BillingCodes if the user has at least one code or a billing code
			// is mandatory, and Jobs otherwise. A null DataSourceWrapper makes the count test
			// false, so only BillingCodeMandatory decides.
			var c = this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0 || loginResult.BillingCodeMandatory ? "BillingCodes" : "Jobs";
			var response = WesJson(new {Status = "Success", Action = c}, callback, this.JsonSettings);
			DumpDspResponse(response);
			return response;
		}

		protected override Task<DspJsonResult> UnblockJobs(List<(string JobId, JobFinishingOptions Options)> jobs, string callback, CancellationToken ct)
		{
			// When the user has a code, each job's options get that code as BillingCode,
			// overwriting any given one. A null Options gets a new object first, so [("j1", null)]
			// becomes [("j1", options with BillingCode = code)].
			if (!string.IsNullOrEmpty(UserToken.Code))
			{
				jobs = jobs.Select(t =>
				{
					var opt = t.Options ?? new JobFinishingOptions();
					opt.BillingCode = UserToken.Code;
					return (t.JobId, opt);
				}).ToList();
			}
			return base.UnblockJobs(jobs, callback, ct);
		}
		#endregion
	}
}
