/*
 * Handles HTTP POST RPC calls from a Konica Minolta panel under ~/2.0/Rpc: login with credentials,
 * self-registration followed by login, anonymous login, and exit. GetSessionHandler finds the
 * queue id in the request and caches the resulting KM session handler in KmSession, which the
 * actions then read directly. After a successful Login or AnonymousLogin, the action registers an
 * active session and calls the KM session controller's LoginAsync with a 30-second timeout before
 * it replies. Most replies are JSON results that are also dumped to the session logger at RPC
 * trace level.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	[MvcController(ControllerName = "KMRpc20", VirtualPath = "~/2.0/Rpc")]
	public class KonicaMinoltaRpcController : WesWebRpcV2Controller
	{
		/// <summary>
		/// Static, so all controller instances share it; each log call checks the level first, so
		/// the message is built only when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(KonicaMinoltaRpcController));

		public KonicaMinoltaRpcController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		/// <summary>
		/// Set only by GetSessionHandler and read directly by Login, AnonymousLogin and Exit, so it
		/// stays null until GetSessionHandler has run for this instance.
		/// </summary>
		protected KmOpenApiSessionHandler KmSession { get; set; }

		/// <summary>
		/// Returns the cached handler if there is one. Otherwise it looks for the queue id in this
		/// order: the "queueId" parameter, the "queueId" header, then the "deviceId" parameter.
		/// Whitespace-only values count as missing. For example, a request with no queueId
		/// parameter and a header queueId=Q1 resolves to Q1. If all three are missing, it throws
		/// ArgumentNullException.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			if (KmSession != null) return KmSession;

			var queueId = Request.Params.AsString("queueId", null);
			if (string.IsNullOrWhiteSpace(queueId))
			{
				queueId = Request.Headers["queueId"];
			}
			if (string.IsNullOrWhiteSpace(queueId))
			{
				queueId = Request.Params.AsString("deviceId", null);
			}
			if (string.IsNullOrWhiteSpace(queueId))
			{
				throw new ArgumentNullException(nameof(queueId), "QueueId is missing");
			}

			// The cast throws InvalidCastException if the helper returns another handler type; the
			// assignment caches the result for later calls.
			return KmSession = (KmOpenApiSessionHandler)await KMHelper.GetSessionHandler(this.Watchdoc, queueId, base.Cancellation);
		}

		#region KM Jobs

		[HttpPost]
		public async Task<DspResult> Login()
		{
			DumpJsonRequest();

			dynamic body = BodyAsDynamic();
			DspJsonResult result;

			// The parse is case-sensitive here, unlike in SelfReg. Enum.TryParse also accepts
			// numeric strings.
			if (!Enum.TryParse<LoginMode>(body.Mode, out LoginMode modeType))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = WesJson(new
				{
					Error = WesError.InvalidArgument("Mode", "Invalid login mode " + body.Mode)
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			string login   = (string) body.Login;
			string password = (string) body.Password;
			string domain  = (string) body.Domain;

			if (string.IsNullOrEmpty(login))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = WesJson(new
				{
					Error = WesError.MissingArgument("login", "Login cannot be empty")
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}
			// Only a null password is rejected, so an empty string passes. In other modes the
			// password is not checked at all.
			if (modeType == LoginMode.loginpwd && password == null)
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = WesJson(new
				{
					Error = WesError.MissingArgument("password", "Password cannot be empty")
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			// The returned error is checked before the token, so an error wins even when a token
			// is also present.
			var (wesToken, loginError) = await WesSession.Login(modeType, login, password, domain, Request.RemoteAddress, Cancellation);
			if (loginError != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error [{loginError.Code}|{loginError.Reason}] while performing login on KM WES Device '{QueueId}'");
				result = Json(new { Error = loginError }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			if (wesToken == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Unknown error while performing login on KM WES Device '" + QueueId + "'");
				result = Json(new { Error = WesError.ServerError("unknown") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			// The new session's Id is what LoginAsync receives below.
			var session = await KmSession.Context.WesActiveSessionManager.AddNewSession(QueueId, UserToken, Cancellation, true);

			// preload login en store status-pp of the device
			var sessionController = new KmOpenApiSessionController(KmSession);
			// This is awaited before replying, so the panel gets Success only after the preload
			// finishes; if it throws, no JSON reply is built here.
			await sessionController.LoginAsync(session.Id, TimeSpan.FromSeconds(30), Cancellation);

			// Success carries the URL of the Jobs action on the KMWeb20 controller, with QueueId
			// as a route value.
			result = WesJson(new
			{
				Success = ActionUrl("Jobs", "KMWeb20", new { QueueId })
			});
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
			return result;
		}

		[HttpPost]
		public async Task<DspResult> SelfReg()
		{
			DumpJsonRequest();

			DspJsonResult result;
			// This is checked before the body is read, so a disabled configuration fails even when
			// the request is valid.
			if (!Instance.SelfRegEnabled)
			{
				if (Sioux.IsWarning) Sioux.Warning("Config Error: trying to perform selfreg while it is desactivated on KM WES Device '" + QueueId + "'");
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = Json(new { Error = WesError.ConfigError("Selfreg", "SelfReg is diabled") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			dynamic body = BodyAsDynamic();
			if (body == null) return MissingBody();

			// Case-insensitive parse. The body Mode only decides whether a password is required;
			// the flow below follows Instance.SelfRegMode instead.
			if (!Enum.TryParse<LoginMode>(body.Mode, true, out LoginMode modeType))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = Json(new { Error = WesError.InvalidArgument("mode") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			string login   = (string) body.Login;
			string cardId    = (string) body.CardId;
			string password = (string) body.Password;
			string domain  = (string) body.Domain;

			if (string.IsNullOrEmpty(login))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = Json(new { Error = WesError.InvalidArgument("login") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}
			// A card id is required in every mode, and so is a non-empty login.
			if (string.IsNullOrEmpty(cardId))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = Json(new { Error = WesError.InvalidArgument("cardId") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}
			// Here an empty password counts as missing, but only in loginpwd mode.
			if (string.IsNullOrEmpty(password) && modeType == LoginMode.loginpwd)
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				result = Json(new { Error = WesError.InvalidArgument("password") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			// selfreg
			string User;
			string Domain = null;
			// Exact, case-sensitive match on the configured mode. Any value other than "PUK" or
			// "LOGINPWD" gives a 500 config error.
			switch(Instance.SelfRegMode)
			{
				case "PUK":
					// In PUK mode, the card and login resolve to the user and domain used for the
					// login below. The failure text comes from LastErrorMessage.
					if (!WesSession.SelfReg(cardId, login, out User, out Domain))
					{
						string selfRegError = WesSession.LastErrorMessage;
						if (Sioux.IsWarning) Sioux.Warning("Error [" + selfRegError + "] while performing selfreg on KM WES Device '" + QueueId + "'");
						Response.StatusCode = HttpStatusCode.Unauthorized;
						result = Json(new { Error = WesError.AccessDenied(selfRegError) }, JsonSettings);
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
						return result;
					}
					break;
	
				case "LOGINPWD": // Login the user and extracts its login SAM
					if (!WesSession.SelfReg(cardId, login, password, out string error))
					{
						if (Sioux.IsWarning) Sioux.Warning("Error [" + error + "] while performing selfreg on KM WES Device '" + QueueId + "'");
						Response.StatusCode = HttpStatusCode.Unauthorized;
						result = Json(new { Error = WesError.AccessDenied(error) }, JsonSettings);
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
						return result;
					}
					// In LOGINPWD mode, the supplied login becomes the user and Domain stays null.
					User = login;
				break;

				default:
					if (Sioux.IsWarning) Sioux.Warning("Config Error : Unknown SelfregMode on KM WES Device '" + QueueId + "'");
					Response.StatusCode = HttpStatusCode.InternalServerError;
					result = Json(new { Error = WesError.ConfigError("SelfReg", "unknown Selfreg mode") }, JsonSettings);
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
					return result;
			}

			if (Sioux.IsInfo) Sioux.Info($"selfreg successfully performed, user is {User}");
			// Logs in with LoginMode.login and no password, because self-registration already
			// checked the identity.
			var (wesToken, loginError) = await WesSession.Login(LoginMode.login, User, null, Domain, Request.RemoteAddress, Cancellation);
			if (loginError != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error [{loginError.Code}|{loginError.Reason}] while performing login after selfreg on KM WES Device '{QueueId}'");
				// Failures at this stage reply with 401, unlike the same failures in Login.
				Response.StatusCode = HttpStatusCode.Unauthorized;
				result = Json(new { Error = loginError }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			if (wesToken == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Unknown error while performing login after selfregon KM WES Device '" + QueueId + "'");
				Response.StatusCode = HttpStatusCode.Unauthorized;
				result = Json(new { Error = WesError.ServerError("unknown") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
				return result;
			}

			// Unlike Login, this path registers no active session and does not call LoginAsync.
			if (Sioux.IsInfo) Sioux.Info("Login successfull");
			result = WesJson(new
			{
				Success = ActionUrl("Jobs", "KMWeb20", new { QueueId })
			});
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
			return result;
		}

		[HttpPost]
		public async Task<DspResult> AnonymousLogin()
		{
			DumpJsonRequest();

			if (Sioux.IsDebug) Sioux.Debug("Call to AnonymousLogin on KM WES Device '" + QueueId + "'");

			// Any connected user's session is ended first, so the anonymous session replaces it.
			if (WesSession.IsUserConnected)
			{
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			// The license is checked before a token is requested. On failure, the error and
			// QueueId are returned without changing the status code.
			if (!WesSession.CheckLicenseValidity())
			{
				var error = WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc"));
				var rerult = WesJson(new { Error = error, QueueId}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, rerult, Response);
				return rerult;
			}

			// Any exception while fetching the token, computing rights or beginning the session is
			// mapped to a single AuthenticationError reply.
			try
			{
				var token = await WesSession.GetAnonymousTokenForThisQueue(null, Cancellation);
				var persona = WesSession.ComputeUserRights(token);
				await WesSession.BeginNewSessionAsync(token.Name, token, persona, false, Cancellation);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Error while performing login of anonymous user on KM WES Device '" + QueueId + "'", e);
				var rerult = WesJson(new
				{
					Error = new WesError
					{
						Code = WesErrorCode.AuthenticationError,
						Message = "Cannot login anonymous user on this queue."
					},
					QueueId
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, rerult, Response);
				return rerult;
			}

			if (Sioux.IsInfo) Sioux.Info("Anonymous login successfull, on KM WES Device '" + QueueId + "'");
			// Registration goes through WesSession.Context, while the preload below uses the
			// cached KmSession handler.
			var session = await WesSession.Context.WesActiveSessionManager.AddNewSession(QueueId, UserToken, Cancellation, true);

			// preload login en store status-pp of the device
			var sessionController = new KmOpenApiSessionController(KmSession);
			await sessionController.LoginAsync(session.Id, TimeSpan.FromSeconds(30), Cancellation);

			// Success here is a fixed string, not a jobs URL.
			var result = WesJson(new { Success = "Success" });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, Response);
			return result;
		}

		[HttpPost]
		public async Task<DspResult> Exit()
		{
			DumpJsonRequest();
			// Uses the panel session id held by the cached handler.
			var sessionId = KmSession.PanelSessionId;
			// The app id is required from queue config; the app number falls back to -1 when
			// absent and is passed on as is.
			var appId = Queue.ConfigNode.GetString("netpod/km/openapi/status-pp/app-id", null);
			var appNum = Queue.ConfigNode.GetInt("netpod/km/openapi/status-pp/app-num", -1);
			if (appId == null)
			{
				Response.StatusCode = HttpStatusCode.InternalServerError;
				var resp = Json(new { Error = "Unable to find appId" }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resp, Response);
				return resp;
			}
			// The using block disposes the device after the exit message is sent, even if the send
			// throws.
			using (var device = new KmOpenApiDevice(Queue, Instance))
			{
				await device.SendExitAppMessage(sessionId, appId, appNum, Cancellation);
			}

			var result = Success();
			// The success reply is dumped with DumpDspResponse rather than the session logger.
			DumpDspResponse(result);
			return result;
		}

		#endregion
	}
}
