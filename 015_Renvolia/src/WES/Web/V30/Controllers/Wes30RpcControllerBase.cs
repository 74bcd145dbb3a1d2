/*
 * Serves the JSON RPC endpoints a device panel calls: login in several modes, self-registration,
 * anonymous and second-factor login, the user gallery, listing, deleting and releasing print jobs,
 * and choosing billing codes. Every request first passes OnBeforeActionAsync, which gets the
 * per-device session from the derived class, rejects an invalid license and picks the culture. All
 * actions then read that session through the shortcut properties. Replies are built with WesJson,
 * which gives JSON or JSONP when a callback parameter is present, or with ToResponse for
 * RpcCallResponse values, and most are dumped to the session logger before they are returned. When
 * backup security is on, authenticated actions check a nonce header in CheckLogin and add a fresh
 * nonce to their replies, while derived classes supply the session, the post-login step and the
 * routing parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Payment.Pmv;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.PDL;
using Renvolia.WES.Models;
using Renvolia.Globalization.Wml;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.FinishingEdition;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Views;

using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using NodaTime;
using Renvolia.Authentication;
using Renvolia.Authentification;
using Renvolia.Tools;

namespace Renvolia.WES.Web.V30.Controllers
{
	/// <summary>Contrôleur pour la fonction WES</summary>
	public abstract class Wes30RpcControllerBase : MvcController
	{

		public const string AUTH_COOKIE_NAME = "WESAuth";
		/// <summary>
		/// Header carrying the encrypted nonce that CheckLogin decrypts and compares with the
		/// session's user token when backup security is enabled.
		/// </summary>
		public const string AUTH_HEADER_NAME = "X-WD-AUTH";

		/// <summary>Durée d'une session WES (peut être rallongée pour les requêtes)</summary>
		public static readonly Duration SESSION_VALIDITY = Duration.FromHours(1);

		protected const WesTraceLevel TRACE_LEVEL = WesTraceLevel.RPC;

		/// <summary>Classe d'une réponse a un appel RPC</summary>
		public class RpcCallResponse
		{
			/// <summary>Valeur booléenne qui vaut <c>true</c> si l'appel c'est correctement déroulé.</summary>
			public bool Success { get; set; }
			/// <summary>Nom de l'erreur s'il y en a une..</summary>
			public string Error { get; set; }
			/// <summary>Message spécifiquement destiné à l'utilisateur.</summary>
			public string Message { get; set; }
			/// <summary>Action appelée dans le RPC.</summary>
			public RpcAction Action { get; set; }
			/// <summary>Paramètre (optionnel) de l'action.</summary>
			public string ActionParam { get; set; }
			/// <summary>Header a ajouté à la réponse.</summary>
			public List<HttpHeader> SetHeaders { get; set; }
		}

		/// <summary>Actions possibles pour l'appel RPC.</summary>
		public enum RpcAction
		{
			/// <summary>Ne rien faire.</summary>
			DoNothing,
			/// <summary>Afficher un écran d'attente specifique.</summary>
			DisplayWaiting,
			/// <summary>Recharger la page.</summary>
			Reload,
			/// <summary>Fermer une fenetre modal.</summary>
			CloseModal,
			/// <summary>Afficher une fenetre modal.</summary>
			DisplayModal,
			/// <summary>Rediriger l'appli vers M.param Action définit les noms des mvc.</summary>
			Redirect,
			/// <summary>Fermer la fenetre passée en parametre.</summary>
			CloseWindow,
		}

		/// <summary>
		/// When true, error paths also set the HTTP status (400, 401 or 500). When false, the
		/// status is left as it was, or set to 200 where SetStatus is used, and only the JSON body
		/// tells the client about the error. Derived controllers can clear it.
		/// </summary>
		protected bool m_useHttpStatusCode = true;

		/// <summary>Authorise la redirection automatique vers le ticket.</summary>
		protected bool m_canRedirectToJobs = true;

		/// <summary>
		/// Controller name passed to ActionUrl when a redirect to the Jobs action is built after an
		/// automatic billing code selection. Derived controllers override it so the URL targets
		/// their own route.
		/// </summary>
		protected virtual string WebCtrl
		{
			get { return "Wes30Rpc";}
		}

		/// <summary>
		/// Shared context given to the constructor. It supplies the default culture, the history of
		/// last selected billing codes, the gallery and queue usage managers and the authentication
		/// directories.
		/// </summary>
		protected WatchdocContext Watchdoc { get; }

		protected Wes30RpcControllerBase(WatchdocContext watchdoc)
		{
			// The context is checked once here because actions dereference it with no further null
			// checks.
			Contract.NotNull(watchdoc, nameof(watchdoc));

			this.Watchdoc = watchdoc;
		}

		/// <summary>
		/// Compact JSON with ISO 8601 dates and enums written as names, so RpcAction.DisplayModal
		/// reaches the client as "DisplayModal" and not as its numeric value.
		/// </summary>
		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonCompact.WithIso8601Dates().WithEnumAsStrings();

		/// <summary>
		/// Derived classes resolve the device session for the current request. OnBeforeActionAsync
		/// awaits it once per request, before any action runs.
		/// </summary>
		protected abstract ValueTask<WesDeviceSessionHandler> GetSessionHandler();

		/// <summary>
		/// Set by OnBeforeActionAsync. The shortcut properties below read through it with ?. and
		/// return null until it is set, while the actions themselves assume it is present.
		/// </summary>
		protected WesDeviceSessionHandler WesSession { get; set; }

		protected WesInstance Instance => this.WesSession?.WesInstance;

		protected JobQueue Queue => this.WesSession?.Queue;

		protected string QueueId => this.WesSession?.QueueId;

		/// <summary>
		/// Token of the user logged on the session. The login and billing code actions write its
		/// Code directly, and that code then follows the session.
		/// </summary>
		protected Token UserToken => this.WesSession?.UserToken;

		/// <summary>
		/// Culture code resolved per request in OnBeforeActionAsync. Jobs, Job, Delete and
		/// UnblockJobs pass it to the session, and the job listings use it to pick the message
		/// language pack.
		/// </summary>
		public string Culture { get; set; }

		protected WesLogger Logger => this.WesSession?.Logger;

		/// <summary>
		/// Shortcut that dumps a JSON result at RPC trace level together with the current response.
		/// </summary>
		protected void DumpJsonResult(DspJsonResult res)
		{
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
		}

		/// <summary>
		/// Runs before every action. The session is stored first because the license check, the
		/// logging and every action need it. A failed license check returns Unauthorized without
		/// calling the base hook. The culture comes from the request's culture parameter, else from
		/// the instance language code, and an instance code of AUTO falls back to the context's
		/// default culture. For example, with no parameter and LanguageCode AUTO, the culture is
		/// DefaultCultureCode.
		/// </summary>
		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			this.WesSession = await GetSessionHandler();

			if (this.WesSession.CheckLicenseValidity() == false)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] WES RPC call failed, invalid license");
				return DspResult.Unauthorized;
			}

			if (Sioux.IsProfile) Sioux.Profile("Incomming request successfully mapped to Queue[" + this.WesSession.QueueId + "]");

			string culture = this.Request.Params["culture"];
			if (string.IsNullOrEmpty(culture))
			{
				culture = this.WesSession.WesInstance.LanguageCode;
				if (culture == "AUTO")
				{
					culture = this.Watchdoc.DefaultCultureCode;
				}

			}
			this.Culture = culture;

			return await base.OnBeforeActionAsync(args);
		}

		/// <summary>
		/// Only error results are dumped here, and only when a session was resolved, since the
		/// logger comes from the session. Successful actions dump their own results.
		/// </summary>
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			if (result != null && result.IsError && this.WesSession != null)
			{
				this.Logger.DumpDspResponse(WesTraceLevel.RPC, result, this.Response);
			}

			return base.OnAfterAction(result, wasAborted);
		}

		/// <summary>
		/// Any exception that escapes an action, such as the InvalidOperationException and
		/// NotImplementedException thrown by GetSecretConfig, is marked handled. It is turned into
		/// a ServerError reply through Error, which sets status 500 when status codes are enabled.
		/// </summary>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			handled = true;
			return Error(WesError.ServerError(error));
		}

		/// <summary>
		/// Builds the standard error reply. With no status given (the default, value 0), the error
		/// code picks one: ServerError and ConfigError give 500, AuthenticationError gives 401,
		/// InvalidRequest and InvalidOperation give 400, and anything else gives 500. The body
		/// carries the error and, under backup security, a fresh nonce for the user. The ?? false
		/// makes the nonce null when there is no session.
		/// </summary>
		protected DspJsonResult Error(WesError error, HttpStatusCode statusCode = default)
		{
			if (statusCode == default)
			{
				switch (error.Code)
				{
					case WesErrorCode.ServerError: statusCode = HttpStatusCode.InternalServerError; break;
					case WesErrorCode.AuthenticationError: statusCode = HttpStatusCode.Unauthorized; break;
					case WesErrorCode.InvalidRequest: statusCode = HttpStatusCode.BadRequest; break;
					case WesErrorCode.InvalidOperation: statusCode = HttpStatusCode.BadRequest; break;
					case WesErrorCode.ConfigError: statusCode = HttpStatusCode.InternalServerError; break;
					default: statusCode = HttpStatusCode.InternalServerError; break;
				}
			}

			if (m_useHttpStatusCode)
			{
				this.Response.StatusCode = statusCode;
			}
			
			return Json(new
			{
				 error,
				 nonce= this.WesSession?.IsBackupSecurityEnabled?? false ? this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name) : null
			}, this.JsonSettings);
		}

		/// <summary>Create a Json result that add the vector initialisation to the result.</summary>
		/// <param name="data">Raw data object.</param>
		/// <param name="callback">Use JsonP if not null.</param>
		/// <param name="settings">Use custom json settings.</param>
		/// <param name="customResolver">Use custom type resolver. (used for anonymisation)</param>
		/// <param name="contentType">content type of the response if not null.</param>
		protected DspJsonResult WesJson(object data, string callback = null, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver customResolver = null, string contentType = null)
		{
			// The response's current status code and description are handed to the result at this
			// point. That is why callers set Response.StatusCode before calling WesJson, as
			// SelfReg and UnblockJobs do.
			var response = this.Response;

			// A non-empty callback selects DspJsonPResult with that callback name. Null and an
			// empty string both give plain JSON.
			if (string.IsNullOrEmpty(callback))
			{
				return new DspJsonResult(data, settings ?? this.JsonSettings, customResolver, contentType ?? response.ContentType, response.StatusCode, response.StatusDescription);
			}

			return new DspJsonPResult(callback, data, settings ?? this.JsonSettings, customResolver, contentType ?? response.ContentType, response.StatusCode,
				response.StatusDescription);
		}

		#region Security : Login

		/// <summary>A device with no admin login on its panel answers 404.</summary>
		[HttpPost]
		public virtual Task<DspResult> AdminLogin() => Task.FromResult(this.Failed(HttpStatusCode.NotFound));

		/// <summary>
		/// Handles a login from the panel. The body gives Mode, Login and Password. Each mode is
		/// accepted only if its authentication is enabled on the instance: card needs
		/// AuthCardEnabled, and the keyboard modes need AuthKeybEnabled. loginpin, puk and loginpwd
		/// also need their config flag, which defaults to true for loginpin and puk and to false
		/// for loginpwd. After the session login, the billing code step may answer in place of
		/// OnAfterLogin.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> Login()
		{
			if (Sioux.IsProfile) Sioux.Profile("Received login request from Queue[" + this.QueueId + "]");

			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			// JSONP clients pass the callback name as a request parameter. Every reply below,
			// errors included, goes through WesJson with it.
			string callback = this.Request.Params.AsString("callback");

			var json = this.GetBodyAsJsonObject();

			// A missing body and a JSON null body are both rejected before any field is read.
			if (json == null || json.IsNull)
			{
				// The body is No JSON !
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received login request with no body...");
				var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidBody(message: "missing body") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
				return error;

			}

			// Only Mode is marked required. Login and Password can come back null and are checked
			// after the mode gate.
			var mode = json.Get<LoginMode>("Mode", required: true);
			var login = json.Get<string>("Login");
			var password = json.Get<string>("Password");

			switch (mode)
			{
				case LoginMode.card:
				{
					if (this.Instance.AuthCardEnabled == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received card login request but card authentication is disabled");
						var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
						return error;
					}
					break;
				}

				case LoginMode.loginpin:
				{
					// Example: with AuthKeybEnabled true and no auth/keyb/loginpin_enabled entry,
					// the default true admits the mode. Setting that entry to false rejects it
					// with InvalidArgument("LoginMode").
					if (this.Instance.AuthKeybEnabled == false || this.Instance.ConfigNode.GetBoolean("auth/keyb/loginpin_enabled", true) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received loginpin login request but loginpin authentication is disabled");
						var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
						return error;
					}
					break;
				}
				case LoginMode.puk:
				{
					if (this.Instance.AuthKeybEnabled == false || this.Instance.ConfigNode.GetBoolean("auth/keyb/puk_enabled", true) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received puk login request but puk authentication is disabled");
						var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
						return error;
					}
					break;
				}

				case LoginMode.loginpwd:
				{
					// Unlike loginpin and puk, loginpwd stays off unless
					// auth/keyb/loginpwd_enabled is explicitly true.
					if (this.Instance.AuthKeybEnabled == false || this.Instance.ConfigNode.GetBoolean("auth/keyb/loginpwd_enabled", false) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received loginpwd login request but loginpwd authentication is disabled");
						var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
						return error;
					}
					break;
				}


				// Login-only mode needs just keyboard authentication to be enabled, with no
				// further flag.
				case LoginMode.login:
				{
					if (this.Instance.AuthKeybEnabled == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received loginonly login request but loginpwd authentication is disabled");
						var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
						return error;
					}

					break;
				}
				// Any other mode value lands here and is rejected the same way as a disabled mode.
				default:
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] recieved login request in invalid mode {mode}");
					var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("LoginMode") }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
					return error;
				}
			}

			// The login is checked only after the mode gate, so a disabled mode reports LoginMode
			// even when the login is also missing.
			if (string.IsNullOrEmpty(login))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received login request with no login in body...");
				var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("Login", "missing login") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
				return error;
			}

			// Only loginpwd and loginpin need a password here, and only null is rejected: an empty
			// string is passed on to the session login. The other modes are not checked for a
			// password.
			if ((mode == LoginMode.loginpwd || mode == LoginMode.loginpin) && password == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] received login request in mode {mode} with no password in body...");

				var error = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("Password", "missing password") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);
				return error;
			}

			(WesLoginResult result, WesError wesError) = await this.WesSession.Login(mode, login, password, null, this.Request.RemoteAddress, this.Cancellation, m_canRedirectToJobs);

			// The session login reports failures through wesError, which is checked first. A null
			// result, or a session that still has no user token, is then treated as an unknown
			// server error.
			if (wesError != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"error [{wesError.Code}|{wesError.Reason}] while performing login on queue {this.QueueId}");
				var loginError = this.WesJson(new { Result = "Error", Error = wesError }, callback, this.JsonSettings);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginError, this.Response);
				return loginError;
			}
			if (result == null || this.UserToken == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("unknown error while performing login on queue " + this.QueueId);
				var loginError = this.WesJson(new { Result = "Error", Error = WesError.ServerError("unknown") }, callback, this.JsonSettings);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginError, this.Response);
				return loginError;
			}

			// The billing code data source is bound to the newly logged-in user before its user
			// view's code count is read below.
			this.WesSession.DataSourceWrapper?.SetUser(this.WesSession.UserToken);

			// The billing code step runs when codes are enabled, a data source exists and the user
			// view has at least one code, or when the login result says a code is mandatory. A
			// null wrapper makes the ?. comparisons false.
			if (((this.WesSession.BillingCodesEnabled && this.WesSession.DataSourceWrapper?.DataSource != null && this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0) || result.BillingCodeMandatory))
			{
				// onlyOneCode needs exactly one code in the user view and a mandatory code.
				// Otherwise the selection modal is shown when the token has no code yet or the
				// session does not allow changing it. For example, three codes and an empty token
				// code show the modal, while a single mandatory code skips it.
				bool onlyOneCode = this.WesSession.DataSourceWrapper?.UserView.CodesCount == 1 && this.WesSession.CodeMandatory;

				if (onlyOneCode == false
				    && (string.IsNullOrEmpty(this.UserToken.Code) || this.WesSession.CanChangeBillingCode == false))
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.WesSession.QueueId + "] Will display analytical codes selection screen");

					var resCode = this.ToResponse(DisplayBillingCodes(), callback);

					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
					return resCode;
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will redirect to jobs with unique user available code");

					// The token's existing code wins. Only when it is empty is the first code of
					// the user's list fetched, as a page of one item from index 0. If that list is
					// empty, no code is set and the flow goes on to OnAfterLogin.
					string code = this.UserToken.Code;
					if (string.IsNullOrEmpty(code ))
					{
						var (codes, count) = await this.WesSession.GetUserCodesList(0, 1, this.Cancellation);
						code = codes.FirstOrDefault()?.Value;
					}

					if (!string.IsNullOrEmpty(code))
					{
						// A chosen code is recorded in the account's history, set on the token and
						// flagged as applied to the device, all before the derived hook runs.
						this.Watchdoc.LastSelectedBillingCodes.AddItem(UserToken.Account, code);
						this.UserToken.Code = code;
						this.WesSession.CodeHasBeenSetToDevice = true;
						var res = await OnAfterBillingCodeSelection();
						// A failing hook response is returned only when it asks for an action. A
						// failure with DoNothing is ignored, and login proceeds to OnAfterLogin.
						if (!res.Success && res.Action != RpcAction.DoNothing)
						{
							var resCode = this.ToResponse(res, callback);
							this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
							return resCode;
						}

					}
				}
				
			}

			// The derived class picks the final action from whether the user has pending jobs, and
			// ToResponse serializes it.
			var loginResult = this.ToResponse(await OnAfterLogin(result.HasJobs), callback);
			this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginResult, this.Response);
			return loginResult;
		}

		/// <summary>
		/// Default response that opens the billing code selection modal. Login and SelfReg return
		/// it when the user must choose a code, and derived classes can override it.
		/// </summary>
		internal virtual RpcCallResponse DisplayBillingCodes()
		{
			return new RpcCallResponse { Action = RpcAction.DisplayModal, ActionParam = "BillingCodes",Success = true };
		}

		/// <summary>
		/// Registers a card to a user account and then logs the user in. The body gives Mode,
		/// Login, Password and CardId. The allowed modes are loginpin and puk (config default true)
		/// and loginpwd (default false) under auth/card/selfreg, so card and login modes are
		/// rejected. Login and CardId are always required, and Password is required for loginpwd
		/// and loginpin, where an empty string is rejected as well as null.
		/// </summary>
		[HttpPost]
		public virtual async Task<DspResult> SelfReg()
		{
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");

			var json = this.GetBodyAsJsonObject();
			if (json == null || json.IsNull)
			{
				// The body is No JSON !
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received login request with no body...");

				// Unlike the other errors, this one is a generic error result rather than a
				// WesError JSON body. With status codes disabled, it is built with status 200.
				var error = DspResult.AsError(new InvalidOperationException("No body in request"), this.m_useHttpStatusCode ? HttpStatusCode.BadRequest : HttpStatusCode.OK);
				this.Logger.DumpDspResponse(WesTraceLevel.RPC, error, this.Response);
				return error;
			}
			
			var mode = json.Get<LoginMode>("Mode", required: true);
			var login = json.Get<string>("Login");
			var password = json.Get<string>("Password");
			var cardId = json.Get<string>("CardId");

			switch (mode)
			{
				case LoginMode.loginpin:
				{
					if (this.Instance.ConfigNode.GetBoolean("auth/card/selfreg/loginpin_enabled", true) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received loginpin selfreg request but loginpin selfreg is disabled");
						var resError = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("SelfRegMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
						return resError;
					}
					break;
				}
				case LoginMode.puk:
				{
					if (this.Instance.ConfigNode.GetBoolean("auth/card/selfreg/puk_enabled", true) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received puk selfreg request but puk selfreg is disabled");
						var resError = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("SelfRegMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
						return resError;
					}
					break;
				}
				case LoginMode.loginpwd:
				{
					if (this.Instance.ConfigNode.GetBoolean("auth/card/selfreg/loginpwd_enabled", false) == false)
					{
						if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received loginpwd selfreg request but loginpwd selfreg is disabled");
						var resError = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("SelfRegMode") }, callback);
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
						return resError;
					}
					break;
				}
				default:
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] recieved selfreg request in invalid mode {mode}");
					var resError = this.WesJson(new { Result = "Error", Error = WesError.InvalidArgument("SelfRegMode") }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
					return resError;
				}
			}


			if (string.IsNullOrEmpty(login))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] recieved selfreg with no login...");
				// These argument errors set 400 before calling WesJson, which takes the status
				// present at that moment. The mode errors above leave the status as it is.
				if (this.m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var resError = this.WesJson(new { Error = WesError.InvalidArgument("login") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (string.IsNullOrEmpty(cardId))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] recieved selfreg with no cardId...");
				if (this.m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.BadRequest;
				}
				var resError = this.WesJson(new { Error = WesError.InvalidArgument("cardId") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;

			}

			// An empty password is accepted only in puk mode, which registers without one.
			if (string.IsNullOrEmpty(password))
			{
				if (mode == LoginMode.loginpwd || mode == LoginMode.loginpin)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] recieved selfreg with no password in mode {mode}...");
					if (this.m_useHttpStatusCode)
					{
						this.Response.StatusCode = HttpStatusCode.BadRequest;
					}
					var resError = this.WesJson(new { Error = WesError.InvalidArgument("password") }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
					return resError;
				}
			}

			// aliasDir stays null except in puk mode. There, the registration also replaces login
			// with a resolved value and returns a directory alias, and both feed the login call
			// below.
			string aliasDir = null;
			bool selfRegDone;
			string errMessage = null;
			switch (mode)
			{
				// Each mode registers through its own session call. loginpin awaits an async call
				// that returns the outcome and the message, loginpwd returns the message through
				// an out parameter, and puk leaves it in the session's LastErrorMessage.
				case LoginMode.loginpin:
					(selfRegDone, errMessage) = await this.WesSession.SelfRegLoginPIN(cardId, login, password, this.Cancellation);
					break;
				case LoginMode.loginpwd:
					selfRegDone = this.WesSession.SelfReg(cardId, login, password, out errMessage);
					break;
				case LoginMode.puk:
					selfRegDone = this.WesSession.SelfReg(cardId, login, out login, out aliasDir);
					errMessage = this.WesSession.LastErrorMessage;
					break;
				default:
					selfRegDone = false;
					errMessage = $"Invalid selfreg mode {mode}";
					break;
			}

			// Any registration failure is reported as invalid user credentials, carrying the
			// session's message.
			if (!selfRegDone)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] Selfreg failed: " + errMessage);
				var resError = this.WesJson(new { Result = "Error", Error = WesError.InvalidUserCredentials(errMessage) }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;

			}
			else
			{
				WesLoginResult result;
				WesError wesError;
				// When the matching context member is set, the instance uses the matching card
				// format and the card id is exactly 32 characters, the user logs in by card with
				// that id. Every other registration logs in by login alone, passing the directory
				// alias from puk mode.
				if (this.Watchdoc.Izly != null && this.Instance.CardFormat == "izly" && cardId.Length == 32)
				{
					(result, wesError) = await this.WesSession.Login(LoginMode.card, cardId, null, null, this.Request.RemoteAddress, this.Cancellation, m_canRedirectToJobs);

				}
				else
				{
					(result, wesError) = await this.WesSession.Login(LoginMode.login, login, null, aliasDir, this.Request.RemoteAddress, this.Cancellation, m_canRedirectToJobs);
				}

				// After a registration, login failures answer 401 when status codes are enabled,
				// whatever the WesError code is.
				if (wesError != null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"error [{wesError.Code}|{wesError.Reason}] while performing login after selfreg on queue {this.QueueId}");
					if (this.m_useHttpStatusCode)
					{
						this.Response.StatusCode = HttpStatusCode.Unauthorized;
					}
					var loginError = this.WesJson(new { Error = wesError }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginError, this.Response);
					return loginError;
				}

				if (result == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("unknown error while performing login after selfregon queue " + this.QueueId);
					if (this.m_useHttpStatusCode)
					{
						this.Response.StatusCode = HttpStatusCode.Unauthorized;
					}
					var loginError = this.WesJson(new { Error = WesError.ServerError("unknown") }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginError, this.Response);
					return loginError;
				}

				if (Sioux.IsInfo) Sioux.Info("Login successfull");
				this.WesSession.DataSourceWrapper?.SetUser(this.WesSession.UserToken);

				// Same billing code step as in Login, except that the modal is shown only when the
				// token has no code: CanChangeBillingCode is not consulted here.
				if (((this.WesSession.BillingCodesEnabled && this.WesSession.DataSourceWrapper?.DataSource != null && this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0) || result.BillingCodeMandatory))
				{
					bool onlyOneCode =
						this.WesSession.DataSourceWrapper?.UserView.CodesCount == 1 && this.WesSession.CodeMandatory;
					if (onlyOneCode == false && string.IsNullOrEmpty(this.WesSession.UserToken.Code))
					{
						if (Sioux.IsInfo) Sioux.Info("Queue[" + this.WesSession.QueueId + "] Will display analytical codes selection screen");
	
						var resCode = this.ToResponse(DisplayBillingCodes(), callback);
						this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
						return resCode;
					}
					else
					{
						if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will redirect to jobs with unique user available code");

						string code = this.WesSession.UserToken.Code;
						if (string.IsNullOrEmpty(code))
						{
							var (codes, count) = await this.WesSession.GetUserCodesList(0, 1, this.Cancellation);
							code = codes.FirstOrDefault()?.Value;
						}

						if (!string.IsNullOrEmpty(code))
						{
							this.Watchdoc.LastSelectedBillingCodes.AddItem(this.WesSession.UserToken.Account, code);

							this.WesSession.UserToken.Code = code;
							this.WesSession.CodeHasBeenSetToDevice = true;
							var res = await OnAfterBillingCodeSelection();
							if (!res.Success && res.Action != RpcAction.DoNothing)
							{
								var resCode = this.ToResponse(res, callback);
								this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
								return resCode;
							}
						}
					}
				}


				var loginResult = this.ToResponse(await OnAfterLogin(result.HasJobs), callback);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginResult, this.Response);
				return loginResult;
			}
		}

		/// <summary>
		/// Derived classes produce the action shown after a successful login. hasJobs comes from
		/// the login result, is false for an anonymous login, and is the session's HasJobs after a
		/// code chosen from the login screen.
		/// </summary>
		abstract protected Task<RpcCallResponse> OnAfterLogin(bool hasJobs);

		/// <summary>Billing code selection is accepted with no further action.</summary>
		protected virtual Task<RpcCallResponse> OnAfterBillingCodeSelection() => Task.FromResult(new RpcCallResponse { Success = true });

		[HttpPost]
		public async Task<DspResult>  UnregisterCard()
		{
			// Reports only Success or Error from the session's unregister call, with no detail
			// about a failure.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			var res = await this.WesSession.UnregisterCurrentCard(this.Cancellation);

			return WesJson(new { Result = res ? "Success" : "Error" }, callback);
		}

		#endregion


		#region Security : Anonymous

		/// <summary>
		/// Opens a session for the queue's anonymous token. Any connected user is logged out first.
		/// The license is then checked again, and a failure is returned as a license error with the
		/// device id, not as the bare Unauthorized from OnBeforeActionAsync. The token, its
		/// computed rights and the new session are created in one try block, so any failure there
		/// becomes an AuthenticationError.
		/// </summary>
		[HttpPost]
		public virtual async Task<DspResult> AnonymousLogin()
		{
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");

			if (Sioux.IsInfo) Sioux.Info("call to AnonymousLogin on queue : " + this.QueueId);

			if (this.WesSession.IsUserConnected)
			{
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			if (!this.WesSession.CheckLicenseValidity())
			{
				var error = WesError.WesLicenseError(this.WesSession.WMLMessage("license/noweslicensedesc"));
				var resError = WesJson(new { Error = error, DeviceId = this.QueueId}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			// Creation de session fake
			try
			{
				var token = await this.WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				var profile = this.WesSession.ComputeUserRights(token);
				await this.WesSession.BeginNewSessionAsync(token.Name, token, profile, false, this.Cancellation);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("error while performing login of anonymous user on queue " + this.QueueId, e);
				var resError = WesJson(new { Error = new WesError{ Code = WesErrorCode.AuthenticationError, Message="Cannot connect anonymous user on this device."}, DeviceId = this.QueueId }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (Sioux.IsInfo) Sioux.Info($"Anonymous login successfull on Queue[{this.QueueId}] from {this.HttpContext.Connection.RemoteAddress}");
			this.WesSession.DataSourceWrapper?.SetUser(this.WesSession.UserToken);

			// Here the step is triggered by the session's CodeMandatory rather than by a login
			// result, and the reply is always Success. It carries the modal by default, or a
			// redirect to the Jobs action when a code was set and the hook accepted it.
			if (((this.WesSession.BillingCodesEnabled && this.WesSession.DataSourceWrapper?.DataSource != null && this.WesSession.DataSourceWrapper?.UserView.CodesCount > 0) || this.WesSession.CodeMandatory))
			{
				RpcAction action = RpcAction.DisplayModal;
				string actionParam = "BillingCodes";

				// This onlyOneCode ignores CodeMandatory, so a single code is applied
				// automatically even when codes are optional.
				bool onlyOneCode = this.WesSession.DataSourceWrapper?.UserView.CodesCount == 1;
				if (onlyOneCode == false && string.IsNullOrEmpty(this.UserToken?.Code))
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will display analytical codes selection screen");
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will redirect to jobs with unique user available code");
					string code = this.UserToken?.Code;
					if (string.IsNullOrEmpty(code))
					{
						var (codes, count) = await this.WesSession.GetUserCodesList(0, 1, this.Cancellation);
						code = codes.FirstOrDefault()?.Value;
					}

					if (!string.IsNullOrEmpty(code))
					{
						this.Watchdoc.LastSelectedBillingCodes.AddItem(this.UserToken.Account, code);
						this.UserToken.Code = code;
						this.WesSession.CodeHasBeenSetToDevice = true;
						var res = await OnAfterBillingCodeSelection();
						if (res.Success)
						{
							action = RpcAction.Redirect;
							// The redirect URL is built for this controller name and the current
							// queue id, so a derived controller that overrides WebCtrl redirects
							// to its own Jobs route.
							actionParam = this.ActionUrl("Jobs", this.WebCtrl, new { queueId = this.QueueId});
						}
					}
				}

				// The token's code goes back to the client as BillingCode, and is null when none
				// was chosen.
				var resCode = this.ToResponse(new RpcCallResponse{Success = true, Action = action, ActionParam = actionParam }, callback, this.UserToken?.Code);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
				return resCode;
			}

			var loginResult = this.ToResponse(await OnAfterLogin(false), callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginResult, this.Response);
			return loginResult;
		}

		#endregion

		#region Security : Second AUTH (CCM)

		[HttpPost]
		public virtual async Task<DspResult> SecondAuth()
		{
			// Two-step login. The user is first logged in by name alone, then the supplied Code
			// must equal the token's PUK or PIN, depending on the instance's second authentication
			// mode. Because the session is opened before the code is compared, every failure after
			// the login ends that session again.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			// Incohérence, on est pas censé déjà être connecté...
			if (this.WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received second authentication request while user is already connected, WES seems out of synch...");
				// A stale session is closed so the second authentication starts with no user
				// connected.
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			var body = this.GetBodyAsJsonObject();
			// Only a null body is rejected here. A body lacking Login or Code is caught by the
			// checks below.
			if (body == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] invalid second authentication request, missing body...");
				var missingLogin = WesJson(new { Error = WesError.MissingBody("Missing body")}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, missingLogin, this.Response);
				return missingLogin;
			}
			string userLogin = body.Get<string>("Login");
			if (string.IsNullOrEmpty(userLogin))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] invalid second authentication request, missing Login...");
				var missingLogin = WesJson(new { Error = WesError.MissingArgument("Login")}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, missingLogin, this.Response);
				return missingLogin;
			}

			string userCode = body.Get<string>("Code");


			if (string.IsNullOrEmpty(userCode))
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] invalid second authentication request, missing Code...");
				var missingLogin = WesJson(new { Error = WesError.MissingArgument("Code")}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, missingLogin, this.Response);
				return missingLogin;
			}

			(WesLoginResult result, WesError wesError) = await this.WesSession.Login(LoginMode.login, userLogin, null, null, this.Request.RemoteAddress, this.Cancellation, m_canRedirectToJobs);

			if (wesError != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] error while attempting to login user[{userLogin}]: [{wesError.Code}] {wesError.Reason} ({wesError.Message})");

				var missingLogin = WesJson(new { Error = wesError}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, missingLogin, this.Response);
				return missingLogin;
			}

			string attendedCode;
			// Only "PUK" and "PIN" are known, and they are compared case-sensitively. Any other
			// value is reported as a configuration error.
			switch (this.Instance.SecondAuthenticationMode)
			{
				case "PUK":
				{
					attendedCode = this.UserToken?.PukCode;
					break;
				}
				case "PIN":
				{
					attendedCode = this.UserToken?.PinCode;
					break;
				}
				default:
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] unknown second authentication mode {this.Instance.SecondAuthenticationMode}...");

					await this.WesSession.EndCurrentSessionAsync(this.Cancellation);

					var wrongMode = WesJson(new { Error = WesError.ConfigError("Mode", "Unknown second authentication mode " + this.Instance.SecondAuthenticationMode) }, callback);
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, wrongMode, this.Response);
					return wrongMode;
				}
			}

			// Plain string comparison. When the token has no code of that kind, attendedCode is
			// null and any non-empty code fails.
			if (userCode != attendedCode)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] invalid code provided for second authentication");

				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);

				var wrongCode = WesJson(new { Error = WesError.InvalidUserCredentials("Invalid code") }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, wrongCode, this.Response);
				return wrongCode;
			}

			// CODE OK !
			if (Sioux.IsInfo) Sioux.Info($"Queue[{this.QueueId}] successful second authentication for user {userLogin}");

			this.WesSession.DataSourceWrapper?.SetUser(this.WesSession.UserToken);
			// Same billing code step as in AnonymousLogin, but triggered by the login result's
			// BillingCodeMandatory.
			if (((this.WesSession.BillingCodesEnabled && this.WesSession.DataSourceWrapper?.DataSource != null && this.WesSession.DataSourceWrapper.UserView.CodesCount > 0) || result.BillingCodeMandatory))
			{
				RpcAction action = RpcAction.DisplayModal;
				string actionParam = "BillingCodes";

				bool onlyOneCode = this.WesSession.DataSourceWrapper?.UserView.CodesCount == 1;
				if (onlyOneCode == false && string.IsNullOrEmpty(this.UserToken.Code))
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will display analytical codes selection screen");
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] Will redirect to jobs with unique user available code");
					string code = this.UserToken.Code;
					if (string.IsNullOrEmpty(code ))
					{
						var (codes, count) = await this.WesSession.GetUserCodesList(0, 1, this.Cancellation);
						code = codes.FirstOrDefault()?.Value;
					}

					if (!string.IsNullOrEmpty(code))
					{
						this.Watchdoc.LastSelectedBillingCodes.AddItem(this.UserToken.Account, code);

						this.UserToken.Code = code;
						this.WesSession.CodeHasBeenSetToDevice = true;
						var res = await OnAfterBillingCodeSelection();
						if (res.Success)
						{
							action = RpcAction.Redirect;
							actionParam = this.ActionUrl("Jobs", this.WebCtrl, new { queueId = this.QueueId });
						}
					}
				}

				var resCode = this.ToResponse(new RpcCallResponse{Success = true, Action = action, ActionParam = actionParam }, callback, this.UserToken?.Code);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resCode, this.Response);
				return resCode;
			}

			// On est connecté, tout est OK on retourne que tout vas bien
			var loginResult = this.ToResponse(await OnAfterLogin(result.HasJobs), callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginResult, this.Response);
			return loginResult;
		}

		/// <summary>Check vector initialisation from backup system</summary>
		/// <param name="req">Request that comes whit header token</param>
		internal virtual async Task<bool> CheckLogin(DspWebRequest req, Token token)
		{
			// Check if the token is set
			if (token == null) return false;

			// This method is avaiable only in the second authentication mode
			if (!this.WesSession.IsBackupSecurityEnabled) return true;

			// Without backup security, any non-null token passes. With it, the request must carry
			// the nonce header, and a missing or empty header fails without ending the session.
			var header = req.Headers.Get(Wes30RpcControllerBase.AUTH_HEADER_NAME);
			if (string.IsNullOrEmpty(header)) return false;


			(string h_domain, string h_login, Instant h_date, bool h_valid) = this.WesSession.DecryptNonceToken(header);

			// The decrypted nonce must name the token's domain and login, be flagged valid and be
			// no older than SESSION_VALIDITY. For example, a nonce dated 61 minutes before now
			// exceeds the one-hour limit. Any mismatch ends the session, so the next call finds no
			// user connected.
			if (h_domain != token.Domain || h_login != token.Name || h_valid == false || (SystemClock.Instance.GetCurrentInstant() - h_date) > SESSION_VALIDITY)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] killing current session:{this.UserToken} because header was login={h_login},domain={h_domain},date={h_date} counter was {(h_valid ? "OK" : "KO")}");
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
				return false;
			}

			return true;
		}
		#endregion

		#region Security : Gallery

		[HttpPost]
		public async Task<DspResult> GetUsers()
		{
			// Returns the user gallery for the panel, after logging out any connected user.
			// Keyboard search passes the instance's search attributes, and any other search mode
			// passes 0. The gallery gets the instance's display count, the queue's last users, the
			// search text and sorting, the primary and secondary fields and the keyboard domain. A
			// null gallery is sent as an empty list, and the search and sorting are echoed back.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			// Incohérence, on est pas censé déjà être connecté...
			if (this.WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] received second authentication request while user is already connected, WES seems out of synch...");
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			if (this.Watchdoc.QueueUsageManager == null || this.Watchdoc.GalleryManager == null)
			{
				// Missing managers answer a ConfigError through Error, which maps it to 500.
				return Error(WesError.ConfigError("NullComponent", "QueueUsageManager or GalleryManager is null..."));
			}

			var body = this.GetBodyAsJsonObject();

			string search = body.Get<string>("search");
			var sorting = body.Get<WesGalleryUserListSorting>("sorting");

			var searchMode = this.WesSession.WesInstance.SearchType;
			var searchAttributes = searchMode == SearchType.Keyboard ? this.WesSession.WesInstance.SearchAttributes : 0;
			var mainField = this.WesSession.WesInstance.PrimaryField;
			var secondaryField = this.WesSession.WesInstance.SecondaryField;
			int nbUserDisplayed = this.Instance.NbUsersInGallery;
			var lastUsersForQueue = await this.Watchdoc.QueueUsageManager.GetLastUsersForQueue(this.QueueId, this.Cancellation);


			var users = this.Watchdoc.GalleryManager.GetGallery(nbUserDisplayed, lastUsersForQueue, search, sorting, searchMode, searchAttributes, mainField, secondaryField, this.Instance.KeyboardDomain, this.Cancellation);

			var resultGetUser = new ResultGetUser
			{
				Users = users ?? new List<WesGalleryUser>{},
				Search = search,
				Sorting = sorting
			};

			var res = WesJson(resultGetUser, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
			return res;
		}

		#endregion

		#region Security : Gallery

		[HttpPost]
		public async Task<DspResult> GetSecretConfig()
		{
			// Tells the panel which secret the user will type. The directory is looked up by
			// aliasDomain when it is given, else by domain. Secret lengths are fixed at 4 for
			// printCode and 6 for puk, while loginpin uses the directory's PinCodeSize. An unknown
			// directory or secret type throws, and OnUnhandledError turns that into a ServerError
			// reply.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);
			var callback = this.Request.Params.AsString("callback");

			// Incohérence, on est pas censé déjà être connecté...
			if (this.WesSession.IsUserConnected)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] received second authentication request while user is already connected, WES seems out of synch...");
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			var body = this.GetBodyAsJsonObject();

			var aliasDomain = body.Get<string>("aliasDomain");
			var realDomain = body.Get<string>("domain");
			var domain = string.IsNullOrEmpty(aliasDomain) ? realDomain : aliasDomain;

			var directory = this.Watchdoc.Authentication.GetDirectory(domain, false);

			if (directory == null)
			{
				throw new InvalidOperationException("Could not find directory[" + realDomain + "]");
			}

			var secretType = this.WesSession.WesInstance.SecretType;

			ResultSecretConfig result;

			switch (secretType)
			{
				case SecretType.printCode:
					result = new ResultSecretConfig
					{
						IsUserSecretDefined = true,
						SecretLength = 4,
						SecretType = secretType
					};
					break;
				case SecretType.puk:
					result = new ResultSecretConfig
					{
						IsUserSecretDefined = true,
						SecretLength = 6,
						SecretType = secretType
					};
					break;
				case SecretType.loginpin:
					result = new ResultSecretConfig
					{
						IsUserSecretDefined = true,
						SecretLength = directory.PinCodeSize,
						SecretType = secretType
					};
					break;
				default:
					throw new NotImplementedException($"secret config not implemented for {secretType}");
			}

			return WesJson(result, callback);
		}

		#endregion

		#region Reading


		//register,/{ctrl}/Jobs,queueId
		[HttpGet]
		public async Task<DspResult> Jobs()
		{
			// Lists the connected user's pending jobs with the options and prices the panel can
			// show. A missing user or a failed CheckLogin answers InvalidSessionId, with 400 when
			// status codes are enabled.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var error = WesError.InvalidSessionId();
				var jobsErrorRes = WesJson(new { Error = error }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobsErrorRes, this.Response);
				return jobsErrorRes;
			}

			(Job[] jobsArray, int totalCount) = await this.WesSession.GetUserJobsSorted(this.Instance.SortKey, 0, 0, this.Cancellation, true, this.Culture);

			if (Sioux.IsDebug && this.UserToken != null) Sioux.Debug($"found {totalCount} pending jobs for user {this.UserToken.Name} logged on queue {this.QueueId}");

			// In PRICE display mode, each job also gets a Price from job.Cost for the user and
			// queue. Otherwise Price stays null.
			var monetaryDisplay =  this.Instance.MonetaryDisplay;
			Func<Job, double?> priceSelector = null;
			if (monetaryDisplay == "PRICE")
			{
				priceSelector = j => j.Cost(this.UserToken, this.Queue);
			}

			// getEditedPrice prices one variant of a job: the user-specific cost in PRICE mode,
			// the queue's real cost otherwise. Below it is called with one copy and with each
			// color and duplex override.
			Func<Job, Token, PrinterQueue, bool?, bool?, int?, double> getEditedPrice;
			if (this.Instance.MonetaryDisplay == "PRICE")
			{
				getEditedPrice = (job, token, queue, forceMono, forceDuplex, nbCopies) =>
					job.Cost(token, queue, forceMono, forceDuplex, nbCopies);
			}
			else
			{
				getEditedPrice = (job, token, queue, forceMono, forceDuplex, nbCopies) =>
					queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies);
			}

			// Translator for status message keys, using the wes_v3 language pack for the request
			// culture.
			var wml = new WmlHelper(this.Culture, WmlMessages.GetResolver("wes_v3").GetLanguagePack(this.Culture));

			// a job that its release disposes while it is read here has left the list, as ListJobs leaves out deleted jobs
			var jobList = jobsArray.Select(j =>
			{
				try {
				// The features say which of color, duplex and copies the queue lets the user
				// change, and they gate every configured override below.
				var features = j.ComputeJobFeatures(this.WesSession.Queue);
				var pageFormat = PageFormat.FromName(j.MediaName, j.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait);

				var transfTicket = j.SpoolTransformationTicket ?? new JobFinishingOptions();
				// forceMono is only ever true or null. The ticket's ForceMono sets it, or else a
				// configured mono choice does when the queue can force mono. Nothing here sets it
				// to false.
				bool? forceMono = transfTicket.ColorMode == TargetColorMode.ForceMono ? true : null;
				if (forceMono != true)
				{
					if (j.JobConfiguration.Mono == true && features.CanForceMono) forceMono = true;
				}

				// The ticket maps ForceSimplex to false, ForceDuplex to true and anything else to null. The
				// job configuration can still turn false or null into true when it asks for long-edge
				// or short-edge duplex and the duplex mode can be changed, so a configured
				// duplex overrides a simplex ticket.
				bool? forceDuplex = transfTicket.DuplexMode == DuplexMode.ForceSimplex
				                    	? false
				                    	: (transfTicket.DuplexMode == DuplexMode.ForceDuplex ? true : null);
				if (forceDuplex != true)
				{
					var plexingMode = j.JobConfiguration.PlexingMode;
					if ((plexingMode == PlexingMode.DuplexLongEdge || plexingMode == PlexingMode.DuplexShortEdge) && features.CanChangeDuplexMode)
						forceDuplex = true;
				}

				// Copies come from the ticket unless it says AsIs. In that case they come
				// from the job configuration when copies can be changed, and null keeps the job's
				// own count in the cost.
				int? nbCopies = transfTicket.CopiesMode.Mode == NbCopiesMode.AsIs ? null : transfTicket.CopiesMode.NbCopies;
				if ( !nbCopies.HasValue && j.JobConfiguration.NbCopies != null && features.CanChangeCopies)
					nbCopies = j.JobConfiguration.NbCopies;

				// The entry reuses these overrides. With forceDuplex true, Sheets is LogicalPages
				// / 2 rounded up in decimal, so 5 pages give 3 sheets where integer division would
				// give 2. Copies falls back from nbCopies to the job's own count, or to the
				// configured count when copies can change. StatusMessage prefers the job's own
				// message, then the translated computed key, then the raw key when no translation
				// exists. PageRatio is width over height, with a fixed ratio when the height is 0.
				var (status, statusMessage) = ComputeJobStatus(j, this.WesSession);

				// Create entry
				return new WesDetailedJob
				{
					Id = j.GlobalId,
					Key = j.Key,
					Date = j.Date,
					Title = j.OriginalTitle,
					Type = j.Type,
					Sheets = forceDuplex == true ? (int)Math.Ceiling(j.LogicalPages / 2m) : j.InSheets,
					Pages = j.LogicalPages,
					ColorPages = (j.JobConfiguration.Mono == true && features.CanForceMono) ? 0 : j.GetColorPages(this.Queue),
					Copies = nbCopies ?? (features.CanChangeCopies == false ? j.Copies : (j.JobConfiguration.NbCopies ?? j.Copies)),
					IsColor = (features.CanForceMono && j.JobConfiguration.Mono == true) ? false : j.GetIsColor(this.Queue),
					IsDuplex = (j.JobConfiguration.PlexingMode != null && features.CanChangeDuplexMode)
					                      	? ((j.JobConfiguration.PlexingMode == PlexingMode.DuplexLongEdge || j.JobConfiguration.PlexingMode == PlexingMode.DuplexShortEdge) ? true : false)
					                      	: j.GetIsDuplex(this.Queue),
					Cost = (decimal) this.Queue.ComputeRealCost(j, forceMono, forceDuplex, nbCopies),
					Price = priceSelector == null ? null : (decimal?)priceSelector(j),
					Features = features,
					SpoolTransformationTicket = transfTicket.ToAppliableOnly(Queue, j.JobId),
					Status = status,
					StatusMessage = string.IsNullOrEmpty(j.StatusMessage) ? (string.IsNullOrEmpty(statusMessage) ? null : wml?.GetMessageRaw(statusMessage)?? statusMessage) : j.StatusMessage,
					SingleCopyPrice = getEditedPrice(j, this.UserToken, this.Queue, null, null, 1),
					ToMonoPrice = getEditedPrice(j, this.UserToken, this.Queue, true, null, 1),
					ToMonoDuplexPrice = getEditedPrice(j, this.UserToken, this.Queue, true, true, 1),
					ToMonoSimplexPrice = getEditedPrice(j, this.UserToken, this.Queue, true, false, 1),
					ToDuplexPrice = getEditedPrice(j, this.UserToken, this.Queue, null, true, 1),
					ToSimplexPrice = getEditedPrice(j, this.UserToken, this.Queue, null, false, 1),
					DelaySecs = DateTime.Now.Subtract(j.Date).TotalSeconds,
					PageRatio = pageFormat.Height != 0 ? pageFormat.Width / pageFormat.Height : 0.70707
				};
				} catch (Exception) when (j.IsDeleted) { return null; }
			}).Where(j => j != null).ToList();

			// The nonce is added only under backup security. Deleted jobs have been dropped, so
			// Data may hold fewer entries than TotalItemCount.
			var jobsRes = WesJson(new { Data = jobList, TotalItemCount = totalCount, nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null}, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobsRes, this.Response);
			return jobsRes;
		}

		/// <summary>
		/// Maps a job to its panel status, and the order of the checks matters. Aborted comes first
		/// and reports Disabled with no reason. Printing reports Printing with the jobIsPrintingKey
		/// message key. A job the session refuses to print is Disabled with the session's message,
		/// and all others are OK. Jobs and Job pass the reason to the translator.
		/// </summary>
		public static (WesJobStatus status, string reason) ComputeJobStatus(Job job, WesDeviceSessionHandler session)
		{
			if (job.Status == HALJobStatus.Aborted)
			{
				return (WesJobStatus.Disabled, null);
			}

			if (job.Status == HALJobStatus.Printing)
			{
				return (WesJobStatus.Printing, "jobIsPrintingKey");
			}

			if (!session.CanPrintJob(job, out string msg, false))
			{
				return (WesJobStatus.Disabled, msg);
			}

			return (WesJobStatus.OK, null);
		}

		[HttpGet]
		public async Task<DspResult> Job(string jobId)
		{
			// Returns one job by GlobalId with the same computed fields as Jobs, plus the ids of
			// the user's printable jobs. A job that is not found, or that the session refuses to
			// print, gets a Result and Message body instead of an error reply.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var error = WesError.InvalidSessionId();
				var jobsErrorRes = WesJson(new { Error = error }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobsErrorRes, this.Response);
				return jobsErrorRes;
			}

			(Job[] jobsArray, int totalCount) = await this.WesSession.GetUserJobsSorted(null, 0, 0, this.Cancellation, true, this.Culture);

			// All of the user's jobs are fetched unsorted and searched for an exact GlobalId
			// match, and the first match wins.
			var job = jobsArray.FirstOrDefault(j => j.GlobalId == jobId);
			// On ne donne que les infos d'un ticket
			if (job == null)
			{
				// No error status is set for a job that is not found; only Result tells the
				// client.
				var noJob = WesJson(new { Result = "NotFound", Message = "Cannot find job with specified id", nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, noJob, this.Response);
				return noJob;
			}

			if (!this.WesSession.CanPrintJob(job, out string msg, false))
			{
				var err = WesJson(new { Result = "CannotPrintJob", Message = msg, nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, this.Response);
				return err;
			}

			var monetaryDisplay =  this.Instance.MonetaryDisplay;
			Func<Job, double?> priceSelector = null;
			if (monetaryDisplay == "PRICE")
			{
				priceSelector = j => j.Cost(this.UserToken, this.Queue);
			}

			Func<Job, Token, PrinterQueue, bool?, bool?, int?, double> getEditedPrice;
			if (this.Instance.MonetaryDisplay == "PRICE")
			{
				getEditedPrice = (j, token, queue, forceMono, forceDuplex, nbCopies) =>
					j.Cost(token, queue, forceMono, forceDuplex, nbCopies);
			}
			else
			{
				getEditedPrice = (j, token, queue, forceMono, forceDuplex, nbCopies) =>
					queue.ComputeRealCost(j, forceMono, forceDuplex, nbCopies);
			}

			var pageFormat = PageFormat.FromName(job.MediaName, job.IsLandscape ? PageOrientation.Landscape: PageOrientation.Portrait);

			// Create entry
			var wml = new WmlHelper(this.Culture, WmlMessages.GetResolver("wes_v3").GetLanguagePack(this.Culture));
			var transfTicket = job.SpoolTransformationTicket ?? new JobFinishingOptions();
			var features = job.ComputeJobFeatures(this.WesSession.Queue);
			bool? forceMono = transfTicket.ColorMode == TargetColorMode.ForceMono ? true : null;
			if (forceMono != true)
			{
				if (job.JobConfiguration.Mono == true && features.CanForceMono) forceMono = true;
			}

			bool? forceDuplex = transfTicket.DuplexMode == DuplexMode.ForceSimplex
				                    	? false
				                    	: (transfTicket.DuplexMode == DuplexMode.ForceDuplex ? true : null);
			if (forceDuplex != true)
			{
				var plexingMode = job.JobConfiguration.PlexingMode;
				if ((plexingMode == PlexingMode.DuplexLongEdge || plexingMode == PlexingMode.DuplexShortEdge) && features.CanChangeDuplexMode)
					forceDuplex = true;
			}

			int? nbCopies = transfTicket.CopiesMode.Mode == NbCopiesMode.AsIs ? null : transfTicket.CopiesMode.NbCopies;
			if ( !nbCopies.HasValue && job.JobConfiguration.NbCopies != null && features.CanChangeCopies)
				nbCopies = job.JobConfiguration.NbCopies;

			// Unlike Jobs, StatusMessage here always goes through the translator, with no use of
			// the job's own message and no raw-key fallback. A missing transformation ticket is
			// sent as a new JobFinishingOptions, not as an appliable copy of one.
			var (status, statusMessage) = ComputeJobStatus(job, this.WesSession);

			var result = new WesDetailedJob
			{
				Id = job.GlobalId,
				Key = job.Key,
				Date = job.Date,
				Title = job.OriginalTitle,
				Type = job.Type,
				Sheets = forceDuplex == true ? (int)Math.Ceiling(job.LogicalPages / 2m) : job.InSheets,
				Pages = job.LogicalPages,
				ColorPages = job.JobConfiguration.Mono == true && features.CanForceMono ? 0 : job.GetColorPages(this.Queue),
				Copies = nbCopies ?? (features.CanChangeCopies == false ? job.Copies : (job.JobConfiguration.NbCopies ?? job.Copies)),
				IsColor = (features.CanForceMono && job.JobConfiguration.Mono == true) ? false : job.GetIsColor(this.Queue),
				IsDuplex = (job.JobConfiguration.PlexingMode != null && features.CanChangeDuplexMode)
				                   	? ((job.JobConfiguration.PlexingMode == PlexingMode.DuplexLongEdge || job.JobConfiguration.PlexingMode == PlexingMode.DuplexShortEdge) ? true : false)
				                   	: job.GetIsDuplex(this.Queue),
				Cost = (decimal) this.Queue.ComputeRealCost(job, forceMono, forceDuplex, nbCopies),
				Price = priceSelector == null ? null : (decimal?) priceSelector(job),
				Features = features,
				SpoolTransformationTicket = job.SpoolTransformationTicket?.ToAppliableOnly(Queue, job.JobId) ?? new JobFinishingOptions(),
				Status = status,
				StatusMessage = wml.GetMessageRaw(statusMessage),
				SingleCopyPrice = getEditedPrice(job, this.UserToken, this.Queue, null, null, 1),
				ToMonoPrice = getEditedPrice(job, this.UserToken, this.Queue, true, null, 1),
				ToMonoDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, true, 1),
				ToMonoSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, true, false, 1),
				ToDuplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, true, 1),
				ToSimplexPrice = getEditedPrice(job, this.UserToken, this.Queue, null, false, 1),
				DelaySecs = DateTime.Now.Subtract(job.Date).TotalSeconds,
				PageRatio = pageFormat.Height != 0 ? pageFormat.Width / pageFormat.Height : 0.70707
			};

			// JobList keeps the session's order and includes only the jobs that CanPrintJob
			// accepts; the reason it gives is discarded.
			var jobRes = WesJson(new
			{
				Job = result, JobList = jobsArray.Where(_ => this.WesSession.CanPrintJob(_, out var reason, false))
					.Select(j => j.GlobalId).ToList(),
				nonce = this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
			}, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobRes, this.Response);
			return jobRes;
		}

		/// <summary>
		/// Route values for the billing code URLs that InitBillingCodes sends to the panel,
		/// supplied by the derived controller.
		/// </summary>
		protected abstract object GetRoutingParams();

		#endregion
		#region Delete

		[HttpPost]
		public virtual async Task<DspResult> Delete()

		{
			// Deletes jobs by id for the connected user, from a body shaped as { "Ids": [...] }. A
			// missing Ids array answers 400 with a status description when status codes are
			// enabled. Each requested id is reported Success if the session's JobsDelete returned
			// it and Failure otherwise, in request order, and a repeated id is reported once per
			// occurrence.
			this.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var error = WesError.InvalidSessionId();
				var delErrorRes  = WesJson(new { Error = error }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, delErrorRes, this.Response);
				return delErrorRes;
			}

			var json = this.GetBodyAsJsonObject();
			// json?. keeps a missing body from throwing. It gives null ids, which take the 400
			// path below.
			List<string> ids = json?.Get<List<string>>("Ids");
			if (Sioux.IsProfile) Sioux.Profile($"Delete called for {ids?.Count??0} job{((ids?.Count ?? 0) > 1 ? "s":"")}");

			if (ids == null)
			{
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Ids array is missing");
				}
				var jobError = WesJson(new { Error = WesError.InvalidBody("no Ids given.."), nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobError, this.Response);
				return jobError;
			}
			var results = new ArrayList();

			var deletedJobs = await this.WesSession.JobsDelete(ids, this.Cancellation, this.Culture);
			// The hash set makes each per-id check below a single lookup instead of a scan of the
			// returned list.
			var deletedHash = deletedJobs.ToHashSet();

			foreach (var id in ids)
			{
				var status = deletedHash.Contains(id) ? "Success" : "Failure";
				if (Sioux.IsProfile) Sioux.Profile("Delete " + status + " for job: " + id);
				results.Add(new {Id = id, Status = status});
			}

			var delRes = WesJson(new { Result = new { Deleted = results }, nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null}, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, delRes, this.Response);
			return delRes;
		}

		#endregion

		#region Print

		[HttpPost]
		public virtual async Task<DspResult> Print()
		{
			// Releases jobs. In the body, Jobs maps each job id to the finishing options to apply,
			// and ApplySuggestions defaults to false. Each pair becomes an (id, options) tuple. A
			// missing body or Jobs field gives null, which UnblockJobs rejects.
			this.Logger.DumpTextRequest(WesTraceLevel.RPC, this.Request);

			var callback = this.Request.Params.AsString("callback");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				if (this.m_useHttpStatusCode) this.Response.StatusCode = HttpStatusCode.BadRequest;
				var error = WesError.InvalidSessionId();
				var resError = WesJson(new { Error = error }, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			var json = this.GetBodyAsJsonObject();
			bool applySuggestions = json?.Get<bool>("ApplySuggestions") ?? false;
			var jobs = json?.Get<Dictionary<string, JobFinishingOptions>>("Jobs")?.Select(kvp => (kvp.Key, kvp.Value)).ToList();

			var res = await this.UnblockJobs(jobs, applySuggestions, callback, this.Cancellation);
			this.Logger.DumpDspResponse(WesTraceLevel.RPC, res, this.Response);
			return res;
		}

		/// <summary>
		/// Edits, pays for and releases the given jobs through EditPayAndUnblock, and builds the
		/// report the panel shows. Print uses it, passing id and options pairs and its own
		/// cancellation token. Jobs listed in FailedJobIds are reported Failed and all others
		/// Success. When the report has errors, the whole result is still returned, with status 500
		/// when status codes are enabled.
		/// </summary>
		protected async Task<DspJsonResult> UnblockJobs(List<(string, JobFinishingOptions)> jobs, bool applySuggestions, string callback, CancellationToken ct)
		{
			if (jobs == null)
			{
				// When status codes are disabled, SetStatus sends 200 with the description instead
				// of leaving the status unchanged.
				this.Response.SetStatus(m_useHttpStatusCode ? HttpStatusCode.BadRequest : HttpStatusCode.OK, "Id array is missing");

				var error = WesJson(new { Error = WesError.InvalidBody("Id array is missing"), nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null}, callback);
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, error, this.Response);

				return error;
			}

			if (Sioux.IsInfo) Sioux.Info($"Received unblocking request of {jobs.Count:N0} job(s) for '{this.UserToken?.Account}' on device {this.QueueId}: {string.Join(", ", jobs.Select(j => "Job[" + j.Item1 + "]"))}");

			var report = await this.WesSession.EditPayAndUnblock(jobs, applySuggestions, ct, culture: this.Culture);

			var failedHash = report.FailedJobIds.ToHashSet();

			var unblockedJobs = jobs.Select(t => !failedHash.Contains(t.Item1) ? new { Id = t.Item1, Status = "Success" } : new { Id = t.Item1, Status = "Failed" });

			bool hasErrors = report.HasErrors;
			int unblockedJobsCount = report.TotalJobsCount;
			int unblockedPagesCount = report.TotalPages;
			// Amounts below Double.Epsilon are sent as null: TotalCost is tested by absolute value
			// and TotalAmount by signed value. A zero cost therefore shows as no amount rather
			// than 0.
			double? unblockedPrice = Math.Abs(report.TotalCost) < Double.Epsilon ? null : report.TotalCost;
			TransactionErrorCode paymentResult = report.PaymentResult;
			int totalPages = report.UnblockedPages;
			double? totalAmount = report.UnblockedCost < Double.Epsilon ? null : report.UnblockedCost;

			var result = new
			{
				HasErrors = hasErrors,
				UnblockedJobsCount = unblockedJobsCount,
				UnblockedPagesCount = unblockedPagesCount,
				TotalCost = unblockedPrice,
				PaymentResult = paymentResult,
				TotalPages = totalPages,
				TotalAmount = totalAmount,
				JobIdMatching = report.JobIdMatching,
				Jobs = unblockedJobs,
				Quota = this.WesSession.Quota
			};

			// With quotas enabled and an extra amount configured, the user's external balance is
			// fetched and divided by 100. The result is added to both the quota amount and the
			// remaining amount. For example, a balance of 250 with Amount 10 and Remaining 4 gives
			// 12.5 and 6.5. A missing quota object only logs a warning.
			if (Instance.QuotaEnabled)
			{

				if (this.WesSession.Quota == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Queue[" + QueueId + "] configuration issue! quota is enabled but we could not generate the quota object, disabling quota");
				}
				else if (this.WesSession.IzlyExtraAmount != null)
				{
					var izlyUserBalance = await this.WesSession.GetIzlyUserBalance(UserToken?.Account, ct);
					double extraIzly = izlyUserBalance / 100.0;
					double amount = result.Quota.Amount + extraIzly;
					double? remaining = result.Quota.Remaining + extraIzly;
					if (Sioux.IsDebug) Sioux.Debug($"Adding Izly amount to user: '{UserToken?.Account}'. QB: '{result.Quota.Amount}' QA: '{amount}' RB: {result.Quota.Remaining} RA: {remaining}");
					result.Quota.Amount = amount;
					result.Quota.Remaining = remaining;
				}

			}

			if (report.HasErrors)
			{
				var errorJSon = new
				{
					Result = result,
					nonce = this.WesSession.IsBackupSecurityEnabled
						? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name)
						: null
				};
				if (this.m_useHttpStatusCode)
				{
					this.Response.StatusCode = HttpStatusCode.InternalServerError;
				}

				return WesJson(errorJSon, callback);
			}

			var success = WesJson(new
				{
					Result = result,
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				},
				callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
			return success;
		}

		#endregion

		#region Billing Codes

		[HttpPost]
		public async Task<DspJsonResult> InitBillingCodes()
		{
			// Opens the billing code screen. It returns the first page of the user's codes, the
			// user's recent codes, display settings from the instance config, and the URLs for
			// GetBillingCodes and SelectBillingCode. A user must be connected, and billing codes
			// must be enabled with a data source.
			this.Logger.DumpTextRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");
			if (Sioux.IsInfo) Sioux.Info("InitBillingCodes called for Queue[" + QueueId + "]");

			if (!this.WesSession.IsUserConnected)
			{
				var resError = WesJson(new { Error = "NoUser", Message = "No user connected" }, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.Unauthorized, "No user connected");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			// The same guard opens GetBillingCodes, SelectBillingCode and RemoveBillingCode. It
			// answers BillingCodesDisabled, with 400 when status codes are enabled.
			if (!this.WesSession.BillingCodesEnabled || this.WesSession.DataSourceWrapper?.DataSource == null)
			{
				var resError = WesJson(new
				{
					Error = "BillingCodesDisabled",
					Message = "Analytical codes are disabled on this queue",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Analytical codes are disabled");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError,  this.Response);
				return resError;
			}

			var json = this.Request.GetBodyAsJson().AsObject();
			string protocolVersion = json?.Get<string>("ProtocolVersion");
			// CodesPerPage and NbLastCodes default to 25 and 15. For example, an empty body lists
			// codes from index 0 with a page of 25 and asks for 15 recent codes.
			int nbCodesPerPage = json?.Get<int?>("CodesPerPage")?? Wes30RpcControllerBase.DEFAULT_NB_CODES_PER_PAGE;
			int nbLastCodes = json?.Get<int?>("NbLastCodes") ?? Wes30RpcControllerBase.DEFAULT_NB_LAST_CODES;

			var lastCodes = this.WesSession.GetLastBillingCodesForUser(this.UserToken, nbLastCodes);

			(var codes, int totalNbOfCodes) = await this.WesSession.GetUserCodesList(0, nbCodesPerPage, this.Cancellation);

			// PreventLogin mirrors billingcode/bc-mandatory (default false), and both display
			// modes default to "Both". Codes and recent codes share the Value, Label, HasChild and
			// Selectable shape, and Mode sends the instance's search scope.
			var res = WesJson(new
			{
				PreventLogin = this.Instance.ConfigNode.GetBoolean("billingcode/bc-mandatory", false),
				GetURL = this.ActionUrl("GetBillingCodes", this.GetRoutingParams()),
				SelectCodeURL = this.ActionUrl("SelectBillingCode", this.GetRoutingParams()),
				CodesDisplayMode = this.Instance.ConfigNode.GetString("billingcode/displaymode", "Both"),
				DirsDisplayMode = this.Instance.ConfigNode.GetString("billingcode/displaypath", "Both"),
				Codes = codes?.Select(c => new
				{
					Value = c.Value,
					Label = c.Label,
					HasChild = c.HasChildren,
					Selectable = c.Selectable
				}).ToList(),
				LastCodes = lastCodes .Select(c => new
				{
					Value = c.Value,
					Label = c.Label,
					HasChild = c.HasChildren,
					Selectable = c.Selectable
				}).ToList(),
				Mode = this.Instance.SearchScope,
				TotalItemCount = totalNbOfCodes,
				nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
			}, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
			return res;
		}

		[HttpPost]
		public async Task<DspResult> GetBillingCodes()
		{
			// Pages or searches billing codes. With no Filter, it returns a page of the user's
			// codes starting at FromIndex (default 0) and NbItems long (default 25); for example,
			// FromIndex 25 asks for the second page of 25. With a Filter, LookupMode chooses
			// between Children and Search.
			this.Logger.DumpTextRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");
			if (Sioux.IsInfo) Sioux.Info("GetBillingCodes called for Queue[" + QueueId + "]");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				var resError = WesJson(new { Error = "NoUser", Message = "No user connected" }, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.Unauthorized, "No user connected");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (!this.WesSession.BillingCodesEnabled || this.WesSession.DataSourceWrapper?.DataSource == null)
			{
				var resError = WesJson(new
				{
					Error = "BillingCodesDisabled",
					Message = "Analytical codes are disabled on this queue",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Analytical codes are disabled");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			var json = this.Request.GetBodyAsJson().AsObject();
			string filter = json?.Get<string>("Filter");
			string lookupMode = json?.Get<string>("LookupMode");
			int nbItems = json?.Get<int?>("NbItems") ?? Wes30RpcControllerBase.DEFAULT_NB_CODES_PER_PAGE;
			int fromIndex = json?.Get<int?>("FromIndex") ?? 0;

			if (string.IsNullOrEmpty(filter))
			{
				var (codes, totalNbOfCodes) = await this.WesSession.GetUserCodesList(fromIndex, nbItems, this.Cancellation);

				var res = WesJson(new
				{
					TotalItemCount = totalNbOfCodes,
					FromIndex = fromIndex,
					Codes = codes?.Select(c => new
					{
						Value = c.Value,
						Label = c.Label,
						HasChild = c.HasChildren,
						Selectable = c.Selectable
					}).ToList(),
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);

				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return res;
			}

			int totalCount;
			IEnumerable<BillingCode> valueList;

			switch (lookupMode)
			{
				// Children lists the codes under the code given in Filter. It needs a hierarchical
				// SQL source, and any other source answers NoHierarchy.
				case "Children":
					if (this.WesSession.DataSourceWrapper?.DataSource?.SourceType!= SourceType.SqlHierarchical)
					{
						var resError = WesJson(new
						{
							Error = "NoHierarchy",
							Message = "Source is not hierarchical, cannot search for children...",
							nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null

						}, callback);
						if (this.m_useHttpStatusCode)
						{
							this.Response.SetStatus(HttpStatusCode.BadRequest, "Call init first");
						}
						this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
						return resError;
					}
					var source = (SqlHierarchicalDataSource) (this.WesSession.DataSourceWrapper?.DataSource);
					valueList = source.ListCodesFlatUnder(filter, this.WesSession.CodesOptions, (IHierarchicalDataSourceView?) this.WesSession.DataSourceWrapper?.UserView, fromIndex, nbItems, out totalCount, false, SelectableStatus.SelectableOrHasChild, true);
					break;
				// Search builds its options from the instance's filter method and scope and the
				// session's comparison and ordering, with Filter as the text to match. A
				// hierarchical source searches with no starting code. Other sources search through
				// the listable interface with the user token.
				case "Search":
					DataSourceSearchOptions dsso;

					if (this.WesSession.DataSourceWrapper?.DataSource?.SourceType == SourceType.SqlHierarchical)
					{
						var hier = (SqlHierarchicalDataSource)this.WesSession.DataSourceWrapper?.DataSource;
						dsso = new DataSourceSearchOptions
						{
							FilterMethod = this.Instance.SearchMethod,
							FilterScope = this.Instance.SearchScope,
							StringComparison = this.WesSession.CodesOptions.StringComparison,
							OrderBy = this.WesSession.CodesOptions.OrderBy,
							Matching = filter
						};

						valueList = hier.ListCodesFlatUnder(null, dsso, (IHierarchicalDataSourceView?) this.WesSession.DataSourceWrapper?.UserView, fromIndex, nbItems, out totalCount, true, SelectableStatus.SelectableOrHasChild, true);
					}
					else
					{
						// Any non-hierarchical source is cast to IListableDataSource. The explicit
						// cast throws if the source is not one, and OnUnhandledError reports that
						// as a ServerError.
						var list = (IListableDataSource) this.WesSession.DataSourceWrapper?.DataSource;

						dsso = new DataSourceSearchOptions
						{
							FilterMethod = this.Instance.SearchMethod,
							FilterScope = this.Instance.SearchScope,
							StringComparison = this.WesSession.CodesOptions.StringComparison,
							OrderBy = this.WesSession.CodesOptions.OrderBy,
							Matching = filter
						};
						valueList = list.ListCodes(dsso, this.WesSession.UserToken, fromIndex, nbItems, out totalCount);
					}

					break;
				// Lookup modes match case-sensitively. Anything else, a missing mode included, is
				// rejected with 400 when status codes are enabled.
				default:
				{
					var resError = WesJson(new
					{
						Error = "UnknownLookupMode",
						Message = "Unknown lookup mode [" + lookupMode + "] valid values are [Children|Search]",
						nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
					}, callback);
					if (this.m_useHttpStatusCode)
					{
						this.Response.SetStatus(HttpStatusCode.BadRequest, "UnknownLookupMode");
					}
					this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
					return resError;
				}
			}

			var resSuccess = WesJson(new
			{
				TotalItemCount = totalCount,
				FromIndex = fromIndex,
				Codes = valueList?.Select(c => new
				{
					Value = c.Value,
					Label = c.Label,
					HasChild = c.HasChildren,
					Selectable = c.Selectable
				}).ToList(),
				nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
			}, callback);
			this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resSuccess, this.Response);
			return resSuccess;
		}

		[HttpPost]
		public async Task<DspJsonResult> SelectBillingCode()
		{
			// Sets the user's billing code from the body's Code. An empty code is refused only
			// when a code is mandatory; otherwise it clears the token's code. A non-empty code
			// must pass the data source's validation for the user view and is then recorded in the
			// account's history. Referer "Login" continues with OnAfterLogin, and any other value
			// closes the modal.
			this.Logger.DumpTextRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");
			if (Sioux.IsInfo) Sioux.Info("SelectBillingCode called for Queue[" + QueueId + "]");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				var resError = WesJson(new
				{
					Error = "NoUser",
					Message = "No user connected",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.Unauthorized, "No user connected");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (!this.WesSession.BillingCodesEnabled || this.WesSession.DataSourceWrapper?.DataSource == null)
			{
				var resError = WesJson(new
				{
					Error = "BillingCodesDisabled",
					Message = "Analytical codes are disabled on this queue",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Analytical codes are disabled");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (Sioux.IsInfo) Sioux.Info("Queue[" + QueueId + "] SelectBillingCode called for user " + this.UserToken?.Account);
			var json = this.Request.GetBodyAsJson().AsObject();
			string billingCode = json?.Get<string>("Code");

			string referer = json?.Get<string>("Referer");


			if (string.IsNullOrEmpty(billingCode) && this.WesSession.CodeMandatory)
			{
				var res = WesJson(new
				{
					Error = "MissingCode",
					Message = "There is no code in request",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "You must select a code");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return res;
			}
			if (!string.IsNullOrEmpty(billingCode))
			{
				// Any result other than ValidationError.None rejects the code and names the
				// validation error in the message.
				var validationError = this.WesSession.DataSourceWrapper?.DataSource.Validate(billingCode, this.WesSession.DataSourceWrapper?.UserView);
				if (validationError != ValidationError.None)
				{
					var resError = WesJson(new
					{
						Error = "InvalidCode",
						Message = $"The code is invalid : {validationError}",
						nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
					}, callback);
					if (this.m_useHttpStatusCode)
					{
						this.Response.SetStatus(HttpStatusCode.BadRequest, "Invalid code");
					}
					this.Logger.DumpDspResponse(WesTraceLevel.RPC, resError, this.Response);
					return resError;
				}
				this.Watchdoc.LastSelectedBillingCodes.AddItem(this.UserToken.Account, billingCode);
			}

			this.UserToken.Code = billingCode;

			// The nonce is generated once, before the hooks run, and attached to every reply
			// below.
			string nonce = this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null;
			var callResponse = await OnAfterBillingCodeSelection();
			if (!callResponse.Success)
			{
				return this.ToResponse(callResponse, callback, null, nonce);
			}

			if (referer == "Login")
			{
				// An unknown HasJobs is treated as no jobs.
				callResponse = await OnAfterLogin(this.WesSession.HasJobs ?? false);
			}
			else
			{
				callResponse = new RpcCallResponse{Success = true, Action = RpcAction.CloseModal };
			}

			var resSuccess = this.ToResponse(callResponse, callback, null, nonce);
			this.Logger.DumpDspResponse(WesTraceLevel.RPC, resSuccess, this.Response);
			return resSuccess;
		}

		[HttpPost]
		public async Task<DspJsonResult> RemoveBillingCode()
		{
			// Clears the user's code by setting it to an empty string, then lets
			// OnAfterBillingCodeSelection answer. Its response is returned whether or not it
			// succeeds, and only a success is dumped.
			this.Logger.DumpTextRequest(WesTraceLevel.RPC, this.Request);

			string callback = this.Request.Params.AsString("callback");
			if (Sioux.IsInfo) Sioux.Info("RemoveBillingCode called for Queue[" + QueueId + "]");

			if (!this.WesSession.IsUserConnected || !await this.CheckLogin(this.Request, this.WesSession.UserToken))
			{
				var resError = WesJson(new { Error = "NoUser", Message = "No user connected" }, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.Unauthorized, "No user connected");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (!this.WesSession.BillingCodesEnabled || this.WesSession.DataSourceWrapper?.DataSource == null)
			{
				var resError = WesJson(new
				{
					Error = "BillingCodesDisabled",
					Message = "Analytical codes are disabled on this queue",
					nonce= this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null
				}, callback);
				if (this.m_useHttpStatusCode)
				{
					this.Response.SetStatus(HttpStatusCode.BadRequest, "Analytical codes are disabled");
				}
				this.Logger.DumpDspJsonResult(WesTraceLevel.RPC, resError, this.Response);
				return resError;
			}

			if (Sioux.IsInfo) Sioux.Info("Queue[" + QueueId + "] RemoveBillingCode called for user " + this.UserToken?.Account);

			this.UserToken.Code = "";

			var res = await OnAfterBillingCodeSelection();
			string nonce = this.WesSession.IsBackupSecurityEnabled ? this.WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) : null;
			if (!res.Success)
			{
				return this.ToResponse(res, callback, null, nonce);
			}

			var resSuccess = this.ToResponse(res, callback, null, nonce);
			this.Logger.DumpDspResponse(WesTraceLevel.RPC, resSuccess, this.Response);
			return resSuccess;
		}

		/// <summary>
		/// Turns an RpcCallResponse into the reply body. Headers from SetHeaders are added to the
		/// response first, on failure as well. A failure sends Result Error with Error and Message,
		/// and a success sends Result Success with Action, ActionParam and Message. billingCode and
		/// nonce are passed through unchanged and may be null.
		/// </summary>
		internal DspJsonResult ToResponse(RpcCallResponse res, string callback, string billingCode = null, string nonce = null)
		{
			if (res.SetHeaders != null && res.SetHeaders.Count > 0)
			{
				foreach (var header in res.SetHeaders)
				{
					this.Response.Headers.Add(header);
				}
			}
			if (!res.Success)
			{
				return WesJson(new
					{
						Result = "Error",
						Error = res.Error,
						Message = res.Message,
						BillingCode = billingCode,
						nonce
					},
					callback);
			}

			return WesJson(new { Result = "Success", Action = res.Action, ActionParam = res.ActionParam, Message = res.Message, BillingCode = billingCode, nonce}, callback);
		}


		#endregion
		/// <summary>
		/// Overridable source of the request body as a JSON object. Login, SelfReg, SecondAuth,
		/// GetUsers, GetSecretConfig, Delete and Print read the body through it, while the billing
		/// code actions read the request body directly.
		/// </summary>
		protected virtual JsonObject GetBodyAsJsonObject(bool required = default)
		{
			return BodyAsJsonObject(required);
		}

		[HttpGet]
		public async Task<DspResult> Image()
		{
			// Serves the default avatar, embedded in the assembly, as PNG. Non-fatal exceptions
			// answer 404.
			try
			{
				var bytes = ReadResource(@"Renvolia.Watchdoc.SpoolMonitor.WES.Web.Gallery.Content.CSS.Images.avatar.png");
				return DspResult.AsBinary(bytes, "image/png");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				return DspResult.NotFound;
			}
		}

		/// <summary>
		/// Reads an embedded resource from this class's assembly into a byte array. It returns null
		/// both when the resource does not exist and when reading throws, so callers cannot tell
		/// the two apart. The buffer is sized from the stream length and filled by one Read call.
		/// </summary>
		private byte[] ReadResource(string resourceName)
		{
			try
			{
				var assemly = typeof(Wes30RpcControllerBase).Assembly;
				using (var stream = assemly.GetManifestResourceStream(resourceName))
				{
					if (stream == null) return null;
					var buffer = new byte[stream.Length];
					stream.Read(buffer, 0, (int) stream.Length);
					return buffer;
				}
			}
			catch
			{
				// no exception is thrown in case of error
				return null;
			}
		}

		/// <summary>
		/// Trace sink shared by all instances. The Is* checks before each call skip building
		/// messages for levels that are off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "Wes30RpcControllerBase");

		/// <summary>
		/// Page size used when a request gives no CodesPerPage or NbItems.
		/// </summary>
		public static readonly int DEFAULT_NB_CODES_PER_PAGE = 25;
		/// <summary>
		/// Number of recent codes requested when InitBillingCodes gets no NbLastCodes.
		/// </summary>
		public static readonly int DEFAULT_NB_LAST_CODES = 15;

	}
}
