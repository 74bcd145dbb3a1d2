/*
 * Serves JSON RPC posts from an HP printer panel. Each request is bound to one queue's device
 * session, found through the queueId request parameter, and the actions cover login,
 * self-registration, cancelling either one, and a status poll. Every action dumps the incoming
 * request, checks the body arguments, and builds a JSON result that is written to the session
 * logger before it is returned. A successful login or self-registration answers with a URL on the
 * HPWeb20 controller for the panel to open next. The login paths set status 400 for bad arguments,
 * as does a disabled self-registration, while the other failures return only an error object.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.WES.Models;
using Renvolia.WES.Web;

namespace Renvolia.WES.HP.Controllers
{
	/// <summary>Controleur du RPC 2.0 sur le panel</summary>
	/// <remarks>WesWebRpcV2Controller</remarks>
	[MvcControllerAttribute(ControllerName = "HPRpc20", VirtualPath = "~/2.0/Rpc")]
	public class HPRpcController : WesWebRpcV2Controller
	{

		#region Private Members...

		/// <summary>Sioux Sink associed to this object</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "HPRpcController");

		#endregion

		#region Constructor...

		/// <summary>Controller sur le panel HP</summary>
		public HPRpcController(Watchdoc.SpoolMonitor.WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		#endregion

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The queue id is read from the request parameters, not the JSON body, and it decides
			// which device session handler serves every action below.
			var queueId = base.Request.Params.AsString("queueId");
			return await HPHelper.GetSessionHandler(base.Watchdoc, queueId, base.Cancellation);
		}

		#region HttpActions...

		/// <summary>Authenticates the user on the HP panel</summary>
		[HttpPost]
		public async Task<DspResult> Login()
		{
			DumpJsonRequest();

			dynamic args = this.BodyAsDynamic();
			LoginMode mode;
			// This overload of Enum.TryParse is case-sensitive, unlike the one in SelfReg, so Mode
			// must match a LoginMode name exactly, for example "loginpwd".
			if (!Enum.TryParse<LoginMode>(args.Mode, out mode))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = WesJson(new { error = WesError.InvalidArgument("Mode", "Invalid login mode " + args.Mode) }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			string login = args.Login;
			string pwd = args.Password;
			string domain = args.Domain;

			if (string.IsNullOrEmpty(login))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = WesJson(new { error = WesError.MissingArgument("login", "Login cannot be empty") }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// Only a null password is rejected, and only in loginpwd mode; an empty string still
			// goes on to WesSession.Login, and other modes may leave it out.
			if (mode == LoginMode.loginpwd && pwd is null)
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = WesJson(new { error = WesError.MissingArgument("password", "Password cannot be empty") }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// The error part of the returned tuple is checked first, so a non-null error is
			// reported even when a result is also present.
			var (login_result, login_error) = await WesSession.Login(mode, login, pwd, domain, Request.RemoteAddress, Cancellation, true, false);

			if (login_error != null)
			{
				if (Sioux.IsWarning) Sioux.Warning("error [" + login_error.Code + "|" + login_error.Reason + "] while performing login on queue " + QueueId);
				// Errors returned by the login itself go through base.Json and keep the response
				// status code unchanged, unlike the argument checks above.
				var err = base.Json(new { error = login_error }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}
			if (login_result is null)
			{
				if (Sioux.IsWarning) Sioux.Warning("unknown error while performing login on queue " + QueueId);
				var err = base.Json(new { error = WesError.ServerError("unknown") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// The panel is sent to the Jobs action of HPWeb20 for the same queueId.
			var ok = WesJson(new { result = "Success", url = base.ActionUrl("Jobs","HPWeb20", new {queueId = QueueId}) });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, ok, this.Response);
			return ok;
		}

		/// <summary>Called when a login process is canceled</summary>
		[HttpPost]
		public  DspResult LoginCanceled()
		{
			DumpJsonRequest();
			// The pattern match both checks and casts; if the session is not an HP handler, a
			// sessioninvalid server error is returned and nothing is cancelled.
			if (!(WesSession is HPSessionHandler session))
			{ //Must not happen !
				var err = WesJson(new { error = WesError.ServerError("sessioninvalid") });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			session.LoginCancel();

			var ret = WesJson(new { result = "Success", error = (WesError) null });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, ret, this.Response);
			return ret;
		}

		/// <summary>Performs an orders selfreg</summary>
		[HttpPost]
		public async Task<DspResult> SelfReg()
		{
			DumpJsonRequest();

			// This is checked before the body is read, so while self-registration is disabled
			// every call gets 400 whatever it contains.
			if (!Instance.SelfRegEnabled)
			{ //Should not append as SelfReg is accessible only on enabled mode !

				if (Sioux.IsWarning) Sioux.Warning("Config Error : Trying to perform selfreg while it is disabled on queue " + QueueId);
				Response.StatusCode = HttpStatusCode.BadRequest;
				var err = base.Json(new { error = WesError.ConfigError("SelfReg", "SelfReg is disabled") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			dynamic args = this.BodyAsDynamic();
			if (args == null) return base.MissingBody();

			string login = args.Login;
			string mode = args.Mode;
			string cardId = args.CardId;
			string pwd = args.Password;
			LoginMode loginMode;
			// Unlike Login, the mode is parsed case-insensitively here, and a missing mode is
			// rejected before parsing.
			if (mode == null || !Enum.TryParse(mode, true, out loginMode))
			{
				var err = base.Json(new { error = WesError.InvalidArgument("mode") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}
			if (string.IsNullOrEmpty(cardId))
			{
				var err = base.Json(new { error = WesError.MissingArgument("cardId") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			if (string.IsNullOrEmpty(login))
			{
				var err = base.Json(new { error = WesError.MissingArgument("login") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			if (loginMode == LoginMode.loginpwd && pwd is null)
			{
				var err = base.Json(new { error = WesError.MissingArgument("password") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// The card number is converted only when the instance has a card format set; the first
			// item of the returned tuple becomes the card id that is registered.
			if (!string.IsNullOrEmpty(Instance.CardFormat))
				cardId = Renvolia.Authentication.AuthManager.ConvertCardNumberToCardId(cardId, Instance.CardFormat).Item1;

			string keyboardDomain = null;
			string userLogin;

			// SelfRegMode is compared as an exact string, so only "PUK" and "LOGINPWD" lead to a
			// login, and any other value returns a configuration error.
			switch (Instance.SelfRegMode)
			{
				case "PUK":
				{ /* SelfReg by orders */

					// In PUK mode the session returns the user login to log in with and may also
					// return a keyboard domain, which takes priority over the instance default
					// later.
					if (!WesSession.SelfReg(cardId, login, out userLogin, out keyboardDomain))
					{ /* Error */
						var err = WesSession.LastErrorMessage;
						if (Sioux.IsWarning) Sioux.Warning("error [" + err + "] while performing selfreg on queue " + QueueId);
						// Only this exact message, compared without regard to case, becomes an
						// invalid-credentials error; every other failure text is reported as
						// access denied.
						if (string.Equals(err, "PUK code is invalid", StringComparison.InvariantCultureIgnoreCase))
						{
							var invalidCredentials = base.Json(new { error = WesError.InvalidUserCredentials(err) });
							WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, invalidCredentials, this.Response);
							return invalidCredentials;
						}
						else
						{
							var accessDenied = base.Json(new { error = WesError.AccessDenied(err) });
							WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, accessDenied, this.Response);
							return accessDenied;
						}
					}
					break;
				}
				case "LOGINPWD":
				{
					if (!WesSession.SelfReg(cardId, login, pwd, out var err))
					{
						if (Sioux.IsWarning) Sioux.Warning("error [" + err + "] while performing selfreg on queue " + QueueId);
						var serverError = base.Json(new { error = WesError.ServerError(err) });
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, serverError, this.Response);
						return serverError;
					}
					// In LOGINPWD mode the login from the body is used as it is, and
					// keyboardDomain stays null, so the later login falls back to
					// Instance.KeyboardDomain.
					userLogin = login;
					break;
				}
				default:
				{
					if (Sioux.IsWarning) Sioux.Warning("Config Error : Unknown Selfreg mode [" + Instance.SelfRegMode + "] for queue " + QueueId);
					var err = base.Json(new { error = WesError.ConfigError("SelfReg", "unknown selfreg mode " + Instance.SelfRegMode) });
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
					return err;
				}
			}

			/* SelfReg successfull */
			var (login_result, login_error) = await WesSession.Login(LoginMode.login, userLogin, null, keyboardDomain ?? Instance.KeyboardDomain, Request.RemoteAddress, Cancellation, true, false);

			// After registration the user is logged in with plain login mode and no password. The
			// same error-then-null order as in Login decides the response.
			if (login_error != null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not perform login with login [" + userLogin + "] after selfreg on queue " + QueueId);
				var err = Json(new { error = login_error });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}
			if (login_result is null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Unknown error while performing login after selfreg [login=" + userLogin + "] on queue " + QueueId);
				var err = Json(new { error = WesError.ServerError("unknown") });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// UserToken is read only here, after both failure checks have passed.
			if (Sioux.IsInfo) Sioux.Info("login successfull, user is : " + UserToken.FullName + "  on queue : " + QueueId);

			// The success URL points to SelfRegDone on HPWeb20 and passes the queue id under the
			// route value name "queue".
			var result = Json(new { result = "Success", url = ActionUrl("SelfRegDone", "HPWeb20", new {queue = QueueId}) });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, this.Response);
			return result;
		}

		/// <summary>Indique à l'imprimante que l'utilisateur annule le login par carte</summary>
		[HttpPost]
		public DspResult SelfRegCanceled()
		{
			DumpJsonRequest();

			if (!(WesSession is HPSessionHandler session))
			{ //Must not happen !
				var err = WesJson(new { error = WesError.ServerError("sessioninvalid") });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			// The cancellation is handed to the HP session, and the response is a fixed success
			// with a null error.
			session.SelfRegCancel();

			var ret = WesJson(new { result = "Success", error = (WesError) null });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, ret, this.Response);
			return ret;
		}

		/// <summary>Retourne les informations de status de l'imprimante</summary>
		[HttpPost]
		public DspResult Status()
		{
			DumpJsonRequest();

			// The status reports the session-wide connection flag together with the HP session's
			// self-registration flag and the card id it holds.
			HPSessionHandler session = WesSession as HPSessionHandler;
			var ret = WesJson(new { result = "Success", error = (WesError) null, connected = WesSession.IsUserConnected, selfreg = session.SelfRegSession, cardid = session.SelfRegCardId });
			// This action logs through DumpDspResponse rather than the session logger used by the
			// other actions.
			DumpDspResponse(ret);
			return ret;
		}

		#endregion

	}

}
