/*
 * Serves the HTML pages an HP device browser shows under the 3.0 Web path: the landing redirect,
 * the login variants and the scan page. Each request first resolves the HP session and detects the
 * screen resolution once per session from the request. View names then come from
 * HPViewNamesGeneratorStrategy, which adds a "WJ40" prefix only for that resolution.
 * LandingBeforeLogin sends self-registration sessions to Selfreg or to login, and logs out a
 * connected user otherwise. RedirectToLogin picks the login page from the enabled authentication
 * methods, and the four login actions share one sequence that differs only in the LoginPage mode
 * passed to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Instances;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Models;
using Renvolia.WES.Web.V30;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;

namespace Renvolia.WES.HP
{

	[MvcController(ControllerName = "HPWeb30", VirtualPath = "~/3.0/Web")]
	public class HPWebController30 : Wes30WebControllerBase
	{
		/// <summary>Log</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "HPWebController30");

		/// <summary>Stratégie de génération des libellés des vues MVC</summary>
		protected class HPViewNamesGeneratorStrategy : ViewNamesGeneratorStrategy
		{
			/// <summary>
			/// Evaluates to "WJ40", the only prefix the strategy ever applies.
			/// </summary>
			static readonly string PrefixWJ40 = "wj40".ToUpperInvariant();

			private string m_login;
			private string m_jobs;
			private string m_browsePages;
			private string m_deletePages;

			public override string Login => m_login;
			public override string Jobs => m_jobs;
			public override string BrowsePages => m_browsePages;
			public override string DeletePages => m_deletePages;

			/// <summary>
			/// This must be called before the name properties are read, because until then the
			/// backing fields are null.
			/// </summary>
			public void UseViewPrefix( string prefix)
			{
				// The match ignores case, so the lowercased "wj40" passed by GetSessionHandler
				// selects the prefix. Any other value, "wj15" for example, gives an empty prefix
				// and leaves the base names unchanged. With "wj40", Login becomes "WJ40" followed
				// by the base Login name.
				string p = String.Equals(prefix, HPWebController30.HPViewNamesGeneratorStrategy.PrefixWJ40, StringComparison.InvariantCultureIgnoreCase) ? HPWebController30.HPViewNamesGeneratorStrategy.PrefixWJ40 : string.Empty;
				m_login = p + base.Login;
				m_jobs = p + base.Jobs;
				m_browsePages = p + base.BrowsePages;
				m_deletePages = p + base.DeletePages;
			}
		}

		public HPWebController30(WatchdocContext watchdoc) : base(watchdoc)
		{
			// This replaces the base generator so that the cast to HPViewNamesGeneratorStrategy in
			// GetSessionHandler succeeds.
			m_viewNamesGenerator = new HPViewNamesGeneratorStrategy();
			m_ignoreCultureCache = true;
		}

		//Cette surcharge nous permet de mettre un viewprefix qui est le resultat du user agent en plus du Version et de ne pas toucher le code des générateurs de page vu en version 2.0.
		protected async override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var deviceIp = this.Request.RemoteAddress;
			// Desktop browser mode is offered only for requests the web layer marks as local.
			var canUseDesktopMode = this.Request.IsLocal;
			var deviceId = this.Request.Params.AsString("deviceId");
			// A direct cast, so a session that is not an HPSessionHandler throws here.
			var session = (HPSessionHandler)await HPHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Cancellation);
			var type = session.WesInstance.Type;
			ViewData["QueueType"] = type;

			// Detection runs only while the session has no resolution, and later requests reuse
			// the stored value.
			if (string.IsNullOrEmpty(session.ScreenResolution))
			{
				var screenDetector = new HPScreenDetector();
				session.ScreenResolution = screenDetector.ExtractScreenName( this.Request, "WJ15");
				if (Sioux.IsInfo)
				{
					Sioux.Info("Queue[" + this.QueueId + "] screen size detected, will use value : " + session.ScreenResolution);
				}
			}
			((HPViewNamesGeneratorStrategy)this.ViewNamesGenerator).UseViewPrefix(session.ScreenResolution.ToLowerInvariant());
			ViewData["screenSizeName"] = session.ScreenResolution.ToLowerInvariant();
			ViewData["EnableBrowserDesktopMode"] = canUseDesktopMode;
			ViewData["ForceErrorMessageInPopup"] = true;
			var title = "WES / HP";
			ViewData["title"] = title;

			// HTTP headers are stored again on every request that resolves the session.
			await session.HPDevice.StoreHttpHeaders(this.Request, this.Cancellation); //On stocke le HTTPHeaders de la queue

			// Only the wj40 resolution disables the redirect to details.
			if (string.Equals(session.ScreenResolution, "wj40", StringComparison.OrdinalIgnoreCase))
			{
				m_redirectToDetails = false;
			}

			return session;
		}

		#region API's

		[HttpGet]
		//Process that will present LandingBeforeLogin view, the login screen according to the queue status and take in charge the rebate selection or connexion in self register mode
		public async Task<DspResult> LandingBeforeLogin()
		{
			var session = this.WesSession as HPSessionHandler;
			if (session == null)
			{
				return DspResult.MethodNotAllowed;
			}

			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			DspResult web;
			// There are three branches. A self-registration session with a card id goes to Selfreg
			// and resets its state. One without a card id goes to login. Outside
			// self-registration, any connected user is logged out before the redirect to login.
			if (session.SelfRegSession)
			{
				//Ongoing self-registration processs
				if (!string.IsNullOrWhiteSpace(session.SelfRegCardId))
				{
					web = RedirectToAction("Selfreg", new { queueId = WesSession.Queue.Id, msdnCardId = session.SelfRegCardId });
					// The reset comes after the redirect is built, so the card id is already
					// captured in the route values before it is cleared.
					session.SelfRegBeginNewSession();

					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, web, Response);
					return web;
				}
				else
				{
					web = this.RedirectToLogin();

					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, web, Response);
					return web;
				}
			}
			else
			{
				if (session.IsUserConnected)
				{
					// A user still connected from an earlier pass is logged out, so the login page
					// starts with no user.
					await session.EndCurrentSessionAsync(this.Cancellation);
				}
				web = this.RedirectToLogin();

				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, web, Response);
				return web;
			}
		}

		/// <summary>Affichage de la page de connexion (login)</summary>
		/// <returns></returns>
		[HttpGet]
		public override async Task<DspResult> Login()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			// When forceLang is present, culture guessing is skipped and the current culture is
			// kept.
			if (!Request.Params.Contains("forceLang"))
			{
				// The instance language is assigned first, so the session holds it before
				// GuessCulture runs; the guessed culture then replaces it on both the session and
				// the controller.
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				this.Culture = WesSession.Culture = WesSession.GuessCulture(this.Request, false);
			}

			if (Sioux.IsProfile)
				Sioux.Profile("Login view called by device (ip : " + this.Request.RemoteAddress + ")");

			// The connected session is ended only when m_redirectWhenNoUser is set; otherwise the
			// login page is shown over it.
			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				// on "panique"
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}


			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["IsDefaultPage"] = Request.Params.AsBoolean("isDefaultPage", false);
			//On récupère le login par défaut avec la méthode de base
			var viewResult = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.Login, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, viewResult, Response);
			return viewResult;
		}

		/// <summary>Affichage de la page de connexion (login) en mode Login par PUK</summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> LoginPUK()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (!Request.Params.Contains("forceLang"))
			{
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				this.Culture = WesSession.Culture = WesSession.GuessCulture(this.Request, false);
			}

			if (Sioux.IsProfile)
				Sioux.Profile("Login view called by device (ip : " + this.Request.RemoteAddress + ")");

			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				// on "panique"
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["IsDefaultPage"] = Request.Params.AsBoolean("isDefaultPage", false);
			// Same view name as Login; only the LoginPUK mode differs.
			var viewResult = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, viewResult, Response);
			return viewResult;
		}

		/// <summary>Affichage de la page de connexion (login) en mode Login par Login / PIN</summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> LoginLoginPin()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (!Request.Params.Contains("forceLang"))
			{
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				this.Culture = WesSession.Culture = WesSession.GuessCulture(this.Request, false);
			}

			if (Sioux.IsProfile)
				Sioux.Profile("Login view called by device (ip : " + this.Request.RemoteAddress + ")");

			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				// on "panique"
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["IsDefaultPage"] = Request.Params.AsBoolean("isDefaultPage", false);
			// Same view name as Login; only the LoginLoginPIN mode differs.
			var viewResult = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginLoginPIN, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, viewResult, Response);
			return viewResult;
		}

		/// <summary>Affichage de la page de connexion (login) en mode Login par Login / MdP</summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> LoginLoginPwd()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (!Request.Params.Contains("forceLang"))
			{
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				this.Culture = WesSession.Culture = WesSession.GuessCulture(this.Request, false);
			}

			if (Sioux.IsProfile)
				Sioux.Profile("Login view called by device (ip : " + this.Request.RemoteAddress + ")");

			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				// on "panique"
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["IsDefaultPage"] = Request.Params.AsBoolean("isDefaultPage", false);
			// Same view name as Login; only the LoginLoginPwd mode differs.
			var viewResult = base.View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.LoginLoginPwd, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, viewResult, Response);
			return viewResult;
		}

		/// <summary>Affichage de la page de connexion (login) en mode scan utilisateur</summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> Scan()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (!Request.Params.Contains("forceLang"))
			{
				WesSession.Culture = WesSession.WesInstance.LanguageCode;
				this.Culture = WesSession.Culture = WesSession.GuessCulture(this.Request, false);
			}

			if (Sioux.IsProfile)
				Sioux.Profile("Scan view called by device (ip : " + this.Request.RemoteAddress + ")");

			// A nonce is generated only when backup security is enabled and a user is connected,
			// and it is built from the user token's domain and name.
			if (this.WesSession.IsBackupSecurityEnabled && this.WesSession.IsUserConnected)
			{
				ViewData["Nonce"] = this.WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			// Without configuration the default display mode is 0, rendered as the string "0".
			ViewData["DefaultDisplayMode"] = WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
			// The boolean is lowercased so the view receives "true" or "false".
			ViewData["AllowDisplayModeSwitching"] = WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();
			// The scan page reuses the login view model in PUK mode.
			var viewResult = base.View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, viewResult, Response);
			return viewResult;
		}

		#endregion

		/// <summary>Return an authentication page according to configuration</summary>
		/// <returns></returns>
		protected override DspResult RedirectToLogin()
		{
			var instance = this.WesSession.WesInstance;
			var isDefaultPage = Request.Params.AsBoolean("isDefaultPage", false);
			// A dedicated page applies only when the locking mode, "full" by default, is full and
			// anonymous login is off. Exactly one enabled method then picks its page: PUK on with
			// PIN and password off goes to LoginPUK. Two or more enabled methods, or none, fall
			// through to the generic Login page.
			if (instance.ConfigNode.GetString("device/locking/mode", "full") == "full" && !instance.AllowAnonymousLogin)
			{
				if (instance.AuthPUKEnabled && !instance.AuthLoginPINEnabled && !instance.AuthLoginPwdEnabled)
				{
					return this.RedirectToAction("LoginPUK", new { queueId = this.WesSession.Queue.Id, isDefaultPage = isDefaultPage }); //login PUK only
				}
				else if (!instance.AuthPUKEnabled && instance.AuthLoginPINEnabled && !instance.AuthLoginPwdEnabled)
				{
					return this.RedirectToAction("LoginLoginPin", new { queueId = this.WesSession.Queue.Id, isDefaultPage = isDefaultPage }); //login + PIN only
				}
				else if (!instance.AuthPUKEnabled && !instance.AuthLoginPINEnabled && instance.AuthLoginPwdEnabled)
				{
					return this.RedirectToAction("LoginLoginPwd", new { queueId = this.WesSession.Queue.Id, isDefaultPage = isDefaultPage }); //login + pwd only
				}
			}

			// isDefaultPage from the incoming request is carried into every target route.
			return this.RedirectToAction("Login", new { queueId = this.WesSession.Queue.Id, isDefaultPage = isDefaultPage }); // default setting
		}

	}

}
