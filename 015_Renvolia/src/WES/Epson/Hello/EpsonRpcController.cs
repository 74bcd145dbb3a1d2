using Renvolia.Serialization.Json;

namespace Renvolia.WES.Epson.Hello
{
	using System;
	using System.Net;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.WES.Models;
	using Renvolia.WES.Web;
	using Renvolia.Watchdoc.SpoolMonitor;

	/// <summary>
	/// FR: Point d'entrée pour les messages RPC en provenance des imprimantes Epson
	/// </summary>
	[MvcController(ControllerName = "EpsonHelloRpc10",VirtualPath = "~/1.0/Rpc")]
	public class EpsonRpcController : WesWebRpcV2Controller
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(EpsonRpcController));

		private EpsonSessionHandler? m_epsonSession;

		public EpsonRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var remoteIpAdress = this.Request.RemoteAddress;
			var queueId = this.Request.Params.AsString("queueId");
			var userAgent = this.Request.UserAgent;
			var deviceId = EpsonHelloHelper.ExtractDeviceId(userAgent);

			var sessionHandler = await EpsonHelloHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation, remoteIpAdress, deviceId);

			// Cached for DeviceLogin, which dereferences it with '!'. Any action reaching
			// DeviceLogin relies on this handler having been resolved first.
			m_epsonSession = sessionHandler;
			return sessionHandler;
		}

		/// <summary>
		/// FR: Authentification d'un utilisateur anonymouse (simple USB ou NFC)
		/// </summary>
		/// <returns></returns>
		[HttpPost]
		public async Task<DspResult> AnonymousLogin()
		{
			DumpJsonRequest();
			if (Sioux.IsVerbose) Sioux.Verbose("AnonymousLogin() called on queue " + this.QueueId);

			// An earlier user still connected on this queue is logged out before anything else.
			// This happens even when the licence check below then fails.
			if (this.WesSession.IsUserConnected) await this.WesSession.EndCurrentSessionAsync(this.Cancellation);

			if (!this.WesSession.CheckLicenseValidity())
			{
				var err = WesError.WesLicenseError(this.WesSession.WMLMessage("license/noweslicensedesc"));
				var json = this.WesJson(new { err, QueueID = this.QueueId }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return json;
			}

			Token token;
			Persona persona;

			// Token & Profil
			try
			{
				// The order matters: rights are computed from the token before the session starts
				// with them. Any failure in these three steps gives the same AuthenticationError
				// reply.
				token = await this.WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				persona = this.WesSession.ComputeUserRights(token);
				await this.WesSession.BeginNewSessionAsync(token.Name!, token, persona, false, this.Cancellation);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error while performing login of anonymous user on Epson Device '{QueueId}' from {Request.RemoteAddress}", ex);

				var jsonResult = this.WesJson(new
				{
					err = new WesError
					{
						Code = WesErrorCode.AuthenticationError,
						Message = "Cannot connect as anonymous user on this queue.",
					},
					QueueID = this.QueueId
				}, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonResult, this.Response);
				return jsonResult;
			}

			if (Sioux.IsInfo) Sioux.Info($"Anonymous login successful on Epson Device '{QueueId}'");

			// The anonymous session is already open at this point. DeviceLogin now chooses between
			// the job list and the home screen.
			return await DeviceLogin();
		}

		/// <summary>
		/// FR: Authentification d'un utilisateur par login (et mot de passe)
		/// </summary>
		/// <returns></returns>
		[HttpPost]
		public Task<DspResult> Login()
		{
			DumpJsonRequest();

			dynamic jsonBody = this.BodyAsDynamic();
			// An unreadable body keeps the default status code. The field checks below set 400 Bad
			// Request.
			if (jsonBody == null)
			{
				if (Sioux.IsWarning) Sioux.Warning(WesError.InvalidBody().Message);
				var res = WesJson(new { err = WesError.InvalidBody(), NetPodBoxID = Queue.NetPodBoxId }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return Task.FromResult<DspResult>(res);
			}

			LoginMode mode;

			// This parse is case-sensitive, unlike the one in SelfReg, which ignores case.
			if (!Enum.TryParse<LoginMode>(jsonBody.Mode, out mode))
			{
				base.Response.StatusCode = HttpStatusCode.BadRequest;
				if (Sioux.IsWarning) Sioux.Warning($"Invalid login mode '{jsonBody.Mode}' on Epson Device '{QueueId}' from {Request.RemoteAddress}");

				var json = base.WesJson(new { err = WesError.InvalidArgument("Mode", "Invalid login mode") }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}

			string? login = jsonBody.Login;
			string? password = jsonBody.Password;
			string? domain = jsonBody.Domain;

			if (string.IsNullOrEmpty(login))
			{
				base.Response.StatusCode = HttpStatusCode.BadRequest;
				if (Sioux.IsWarning) Sioux.Warning($"Required 'Login' field is missing from Epson Device '{QueueId}' from {Request.RemoteAddress}");

				var json = base.WesJson(new { err = WesError.MissingArgument("login", "Login cannot be empty") }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}

			// Only a null password is rejected, and only in loginpwd mode. An empty string is
			// passed on to the login.
			if (mode == LoginMode.loginpwd && password == null)
			{
				base.Response.StatusCode = HttpStatusCode.BadRequest;
				if (Sioux.IsWarning) Sioux.Warning($"Required 'Password' field is missing from Epson Device '{QueueId}' from {Request.RemoteAddress}");

				var json = base.WesJson(new { err = WesError.MissingArgument("password", "Password cannot be empty") }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}


			// The login is known to be non-empty here because of the check above.
			return PerformLogin(mode, login!, password, domain);
		}

		/// <summary>
		/// FR: Login automatique à partir de l'authentification SIRET sur le terminal (Badge/PUK+Code, ou Login+Password) 
		/// </summary>
		/// <returns></returns>
		[HttpPost]
		public Task<DspResult> SelfReg()
		{
			DumpJsonRequest();

			// vérifier que la configuration autorise les selflog
			if (!this.Instance.SelfRegEnabled)
			{
				if (Sioux.IsWarning) Sioux.Warning($"SefRef is disabled on Epson Device '{QueueId}' from {Request.RemoteAddress}");
				// This is the only SelfReg failure that sets 400. The argument and credential
				// errors below keep the default status.
				Response.StatusCode = HttpStatusCode.BadRequest;
				var json = base.Json(new { err = WesError.ConfigError("SelfReg", "SelfReg is disabled in the configuration.") }, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}

			dynamic jsonBody = this.BodyAsDynamic();
			if (jsonBody == null)
			{
				if (Sioux.IsWarning) Sioux.Warning(WesError.InvalidBody().Message);
				var json = WesJson(new { err = WesError.InvalidBody(), NetPodBoxID = Queue.NetPodBoxId }, null, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}

			string? login= jsonBody.Login;
			string? password = jsonBody.Password;
			string? cardId = jsonBody.CardId;
			string? modeArg = jsonBody.Mode;

			// on parse les données pour voir s'il y a des valeurs manquantes...
			if (string.IsNullOrEmpty(modeArg) || !Enum.TryParse(modeArg, true, out LoginMode mode))
			{
				var json = this.Json(new { err = WesError.InvalidArgument("mode") }, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}
			if (string.IsNullOrEmpty(cardId))
			{
				var json = this.Json(new { err = WesError.MissingArgument("cardId") }, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}
			if (string.IsNullOrEmpty(login))
			{
				var json = this.Json(new { err = WesError.MissingArgument("login") }, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}
			// The password is required from the body Mode, independent of the configured SelfReg
			// mode chosen below.
			if (mode == LoginMode.loginpwd && password == null)
			{
				var json = this.Json(new { err = WesError.MissingArgument("password") }, JsonSettings);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
				return Task.FromResult<DspResult>(json);
			}

			// FR: on verifie en base de donnée pour voir si il y a une correspondance avec le badge ou le login+pwd
			// ÑOTE: le nom de domaine du login peut etre préfixé avec "DOMAINE\UTILISATEUR"
			string? domain = null;
			string resultLogin;

			// The branch is chosen by the instance configuration, not by the Mode sent in the
			// body. The body Mode only decides above whether a password is required.
			var selfRegMode = Instance.SelfRegMode;
			switch (selfRegMode)
			{
				case "PUK":
				{
					// In PUK mode the login to use and its domain both come from the badge match,
					// not from the typed login.
					if (!WesSession.SelfReg(cardId, login, out resultLogin, out domain))
					{
						var error = WesSession.LastErrorMessage;
						if (Sioux.IsWarning) Sioux.Warning($"Error while performing PUK SelfReg on Epson Device '{QueueId}' from {Request.RemoteAddress}: " + error);
						//On retourne le reply d'erreur
						var json = base.Json(new { err = new WesError { Code = WesErrorCode.AuthenticationError, Reason = "InvalidUserCredentials", Message = error } });
						this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
						return Task.FromResult<DspResult>(json);
					}

					// on fait le login comme pour un user qui entre son Login + password
					break;
				}

				case "LOGINPWD":
				{
					if (!WesSession.SelfReg(cardId, login, password!, out var error))
					{
						if (Sioux.IsWarning) Sioux.Warning($"Error while performing Login+Password SelfReg on Epson Device '{QueueId}' from {Request.RemoteAddress}: " + error);
						var json = base.Json(new { err = new WesError { Code = WesErrorCode.AuthenticationError, Reason = "InvalidUserCredentials", Message = error } });
						this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
						return Task.FromResult<DspResult>(json);
					}
					// In LOGINPWD mode the typed login is reused and the domain stays null.
					resultLogin = login;

					// on fait le login comme pour un user qui entre son Login + password

					break;
				}
				default:
				{
					if (Sioux.IsWarning) Sioux.Warning($"Error while performing SelfReg on Epson Device '{QueueId}' from {Request.RemoteAddress}: Invalid mode '{selfRegMode}'");
					var json = base.Json(new { err = WesError.ConfigError("SelfReg", "Unsupported SelfReg mode.") });
					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, this.Response);
					return Task.FromResult<DspResult>(json);
				}
			}

			// login mode pour recup le user sur la base http + anonymous dans certains cas  
			// la différence c'est qu'une selfreg ne demande pas 2 fois de suite mot de passe (cas de login+pwd) 
			// dans le cas ou PIN+badge
			return PerformLogin(LoginMode.login, resultLogin, null, domain);
		}

		/// <summary>
		/// Shared by Login and SelfReg. SelfReg calls it in plain login mode with no password, so
		/// the credentials are not asked for a second time.
		/// </summary>
		private async Task<DspResult> PerformLogin(LoginMode loginMode, string login, string? password = null, string? domain = null)
		{
			// The password may be null in login mode despite the '!'. The error is tested before
			// the result, so a reported error wins over a missing result.
			var (result, error) = await this.WesSession.Login(loginMode, login, password!, domain, this.Request.RemoteAddress, this.Cancellation, true);
			if (error != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not authenticate user '{login}' on Epson Device '{QueueId}' from {Request.RemoteAddress}: [{error.Code}] {error.Reason}");
				var res = base.Json(new { err = error });
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return res;
			}
			if (result is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Unknown error while performing login following SelfReg for user '{login}' on Epson Device '{QueueId}' from {Request.RemoteAddress}");
				var res = base.Json(new { err = WesError.ServerError("unknown") });
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return res;
			}

			// DeviceLogin is reached only when Login gave a result and no error.
			return await DeviceLogin();
		}

		private async Task<DspResult> DeviceLogin()
		{
			// Assumes GetSessionHandler already ran for this request. Otherwise m_epsonSession is
			// null here.
			var device = this.m_epsonSession!.Device;

			// FR: on teste si l'utilisateur a déjà des travaux en attente d'impression
			// ÑOTE: n'interroge pas la couche d'accès reseau mais regarde simplement dans le cache du WES
			var userHasJobs = await this.WesSession!.UserHasJobs(this.WesSession.UserToken, this.Cancellation, 1, 1);
			// A user with pending jobs goes straight to the Epson jobs page. LogUser and the
			// home-screen navigation below are skipped in that case.
			if (userHasJobs)
			{
				var jobsRedirect = this.WesJson(new
				{
					success = "Success",
					redirect = this.ActionUrl(nameof(EpsonWebController.Jobs), "EpsonWeb10", new { queueId = this.QueueId })
				});

				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jobsRedirect, this.Response);
				return jobsRedirect;
			}

			// FR: on enregistre les infos de l'utilisateur
			// le register déclenche des IN/OUT sur le NetPod, ce qui permet de logger ou non l'utilisateur dans la borne
			// ÑOTE: sur certaines bornes type HP Flow, le fait d'être logger empêche d'afficher le menu Copie
			var result = await device.LogUser(this.WesSession, this.Cancellation);
			// Any result other than Ok stops here, before the home-screen navigation, and the
			// result is named in the error message.
			if (result != EpsonHelloDevice.LogResult.Ok)
			{
				var loginError = this.Json(new { err = WesError.ServerError($"Login error {result}") });
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, loginError, this.Response);
				return loginError;
			}

			var res = await device.GoToHomeScreen(this.Cancellation, true);
			if (!res)
			{
				// FR: GoToHomeScreen peut renvoyer false si l'écran d'accueil a été chargé il y'a moins de 8--1500ms, dans ce cas, on attend et on retente...
				var delay = 42 * (DateTime.Now.Millisecond % 7);
				// Jittered retry delay: 42 × (Millisecond % 7) spans 0 to 252 ms, so the wait is
				// 250 to 502 ms. For example, at Millisecond 500, 500 % 7 = 3, so 126 + 250 = 376
				// ms. Only one retry is made, and its result is not checked, so the reply below is
				// success either way.
				await Task.Delay(250 + delay);
				await device.GoToHomeScreen(this.Cancellation, true);
			}

			var jsonResult = this.WesJson(new
			{
				success = "Success",
			});

			if (Sioux.IsInfo) Sioux.Info($"Login successful for '{this.WesSession.UserId}' on Simulated Device '{QueueId}' from {Request.RemoteAddress}");

			this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonResult, this.Response);
			return jsonResult;
		}

	}

}
