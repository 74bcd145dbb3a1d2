/*
 * Serves the 3.0 web pages shown on a Sharp OSA device panel under ~/3.0/Web, on top of the shared
 * WES 3.0 web controller. GetSessionHandler resolves the device session from deviceId, stores the
 * device's UI session id and keeps the session in m_osaSession. OnBeforeActionAsync turns on
 * redirect-when-no-user, runs the base hook, then fills ViewData with the screen type, browser,
 * timeout and redirect values the views read. AutoLogin signs in whichever user the device reports
 * and sends them to Jobs, or to UnknownUser with an error. Scan and ScanNextPage render the scan
 * views.
 */
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.WES.Models;
using Renvolia.WES.Sharp.OSA.Models;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using System;
using System.Linq;

namespace Renvolia.WES.Sharp.OSA
{
	[MvcController(ControllerName = "OsaWeb30", VirtualPath = "~/3.0/Web")]
	public class SharpOsaWebController30 : Wes30WebControllerBase
	{

		/// <summary>Sioux logger for this class</summary>
		private static readonly SiouxSink Sioux = new("WES", "SharpOsaWebController30");

		/// <summary>
		/// Set in GetSessionHandler. DetectScreenType, AutoLogin and RedirectToJobs dereference it,
		/// so it must be set before they run.
		/// </summary>
		private SharpOsaSessionHandler m_osaSession;

		/// <summary>
		/// Written only in DetectScreenType, and only when the instance is not an OSA app; it holds
		/// the same value as ViewData["Redirect"].
		/// </summary>
		private bool m_osaRedirect;

		/// <summary>
		/// Maps the base view-name slots to the plain view names these pages use.
		/// </summary>
		protected sealed class OsaViewNamesGeneratorStrategy30 : ViewNamesGeneratorStrategy
		{
			public override string Login => "Login";
			public override string Jobs => "Jobs";
			public override string JobDetails => "JobDetails";
			public override string BrowsePages => "BrowsePages";
			public override string DeletePages => "DeletePages";
		}

		public SharpOsaWebController30(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			// View names resolved through ViewNamesGenerator come from this strategy.
			ViewNamesGenerator = new OsaViewNamesGeneratorStrategy30();
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var request = this.Request;

			string deviceId = request.Params["deviceId"];
			string deviceIp = request.RemoteAddress;
			if (string.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentException("Missing Parameter", "deviceId");
			}

			// Only one trailing character is removed, so "dev01\r\n" ends with "\n" and becomes
			// "dev01\r".
			if (deviceId.EndsWith("\r", StringComparison.Ordinal) || deviceId.EndsWith("\n", StringComparison.Ordinal))
			{
				deviceId = deviceId.Substring(0, deviceId.Length - 1);
			}

			var session = await SharpOsaHelper.GetSessionHandler(this.Watchdoc, deviceId, deviceIp, this.Cancellation);
			session.NotifyDeviceActivity(request.VirtualUri, deviceIp, request.UserAgent, null, null);

			await session.CreateDeviceIfMissingAsync(this.Cancellation);

			// A UISessionId sent by the device is saved to the session's JSON store. With no store
			// the update is skipped.
			string uiSessionId = this.Request.Params.Get("UISessionId");
			if (!string.IsNullOrEmpty(uiSessionId))
			{
				await (session.OsaJsonDb?.UpdateUiSessionId(uiSessionId, this.Cancellation) ?? Task.CompletedTask);
			}
			// OsaApp is true only when the instance type (default "AUTH") is not "NOAUTH" and the
			// instance is configured as an OSA app.
			ViewData["OsaApp"] = session.WesInstance.ConfigNode.GetString("instance-type", "AUTH") != "NOAUTH" && session.WesInstance.OsaApp;

			// m_deviceId is the queue's NetPodBoxId, not the raw deviceId parameter.
			this.m_deviceId = session.Queue.NetPodBoxId;
			this.m_osaSession = session;
			return session;
		}

		/// <summary>
		/// NOAUTH instances go to Login. Any other type, including the default AUTH, goes to
		/// UnknownUser.
		/// </summary>
		protected override DspResult RedirectToLogin()
		{
			if (Instance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				return RedirectToAction("Login");
			}

			return RedirectToAction("UnknownUser");
		}

		protected override DspResult RedirectToJobs(string error)
		{
			// The Jobs redirect carries the device's own DeviceId and the error text as route
			// values.
			return RedirectToAction("Jobs", new { deviceId = m_osaSession.OsaDevice.DeviceId, error });
		}


		protected override async ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// A request with either alternative-browser header gets a minimal HTML page naming
			// NetFront as the browser. It skips the base hook and the detection below.
			if (Request.Headers.Has("X-BC-Use-Alternative") || Request.Headers.Has("X-BC-Alternative"))
			{
				string htmlReplacement = "<html><head><META NAME=\"Browser\" CONTENT=\"NetFront\" /></head><body/></html>";
				return Html(htmlReplacement);
			}

			// Set before the base hook so it already applies while the base runs.
			this.m_redirectWhenNoUser = true;

			var dspResult = await base.OnBeforeActionAsync(args);

			// Detection runs after the base hook and reads WesSession and m_osaSession, so both
			// must be available by then. Its ViewData entries are added whatever the base
			// returned.
			using (Profiler.Step("DetectScreenType"))
			{
				DetectScreenType();
				DetectWebBrowser();
			}

			return dspResult;
		}

		/// <summary>
		/// Sets ViewData["webBrowser"] to "nx2" only for a NetFront NX 2.x user agent, otherwise to
		/// an empty string. For example, "NetFrontNX/2.1" gives group 2 "NX" and group 3 "2". The
		/// regex ignores case but the "NX" comparison does not, so "netfrontnx/2.0" gives empty.
		/// The session's user agent is preferred, with the UserAgent header as fallback.
		/// </summary>
		private void DetectWebBrowser()
		{
			var webBrowser = "";
			string userAgent = this.WesSession.UserAgent;
			if (string.IsNullOrEmpty(userAgent))
			{
				userAgent = Request.Headers["UserAgent"];
			}
			if (!String.IsNullOrEmpty(userAgent))
			{
				var pattern = "(?i)(NetFront)([A-Za-z]+)?\\/(\\d+)\\.(\\d+)";

				var r = new System.Text.RegularExpressions.Regex(pattern);
				var m = r.Match(userAgent);
				if (m.Success)
				{
					if (m.Groups.Count >= 5)
					{
						string browserName = m.Groups[2].Value;
						string major = m.Groups[3].Value;
						if (browserName == "NX")
						{
							if (major == "2")
							{
								webBrowser = "nx2";
							}
						}
					}
				}
			}
			ViewData["webBrowser"] = webBrowser;
		}

		/// <summary>
		/// The resolution comes first from the session value, then from the X-BC-Resolution header,
		/// then from the ScreenSize parameter. A ScreenSize of "null" is read as "wvga", and no
		/// value at all becomes "Wide-VGA".
		/// </summary>
		private void DetectScreenType()
		{
			string screenType;
			string text = this.WesSession.ScreenResolution;
			if (string.IsNullOrEmpty(text))
			{
				text = base.Request.Headers["X-BC-Resolution"];
				if (string.IsNullOrEmpty(text))
				{
					text = base.Request.Params["ScreenSize"];
					if (string.Equals(text, "null", StringComparison.OrdinalIgnoreCase))
					{
						text = "wvga";
					}
				}

				if (string.IsNullOrEmpty(text))
				{
					text = "Wide-VGA";
				}
			}
			bool hasTouchScreen = true;
			// Known names map case-insensitively to short body class names, and "480x272" also
			// marks the screen as non-touch. Any other text is used unchanged, so "wvga" from the
			// ScreenSize fallback passes through as "wvga".
			switch (text.ToLowerInvariant())
			{
				case "wide-svga":
					screenType = "svga";
					break;

				case "wide-vga":
					screenType = "wvga";
					break;

				case "wide-xga":
					screenType = "wxga";
					break;

				case "half-vga":
					screenType = "hvga";
					break;

				case "vga":
					screenType = "vga";
					break;

				case "480x272":
					screenType = "Noname";
					hasTouchScreen = false;
					break;

				default:
					screenType = text;
					break;
			}

			// Redirect and m_osaRedirect are set only for non-OSA apps, to true when the redirect
			// mode is ALWAYSASK. For OSA apps this method sets no Redirect entry.
			var isOsaApplication = this.m_osaSession.WesInstance.OsaApp;
			if (!isOsaApplication)
			{
				ViewData["Redirect"] = (this.m_osaRedirect = (Instance.RedirectMode == RedirectionMode.ALWAYSASK));
			}

			// The timeout is given in seconds: the default of 300 gives 300000, and a zero or
			// negative value is replaced by the same 300000.
			var osaTimeout = m_osaSession.WesInstance.ConfigNode.GetInt("pod/timeout", 300);
			if (osaTimeout > 0)
			{
				osaTimeout = osaTimeout * 1000; //On passe en ms car côté JS on utilise un setTimeout
			}
			else
			{
				osaTimeout = 300000; //Timeout par défaut de 300s avec systeme d'accès à l'app
			}
			// OverridePrecision is read from Instance's config, while the timeout comes from the
			// session's WES instance config.
			ViewData["OverridePrecision"] = Instance.ConfigNode.GetBoolean("pod/override-precision", false);

			ViewData["BodyClass"] = screenType;
			ViewData["osaApplication"] = isOsaApplication;
			ViewData["timeoutDelay"] = osaTimeout;
			ViewData["HasTouchScreen"] = hasTouchScreen;
		}

		/// <summary>
		/// Users who are not connected go through RedirectToLogin. Otherwise only the job count
		/// from GetUserJobsSorted is used, together with the OSA app flag and the user token, to
		/// build the page.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> Choice()
		{
			if (!WesSession.IsUserConnected)
			{
				return RedirectToLogin();
			}
			var (_, jobsCount) = await WesSession.GetUserJobsSorted(string.Empty, 0, 0, Cancellation, true);
			var viewModel = new ChoiceViewModel
			{
				NbJobs = jobsCount,
				OsaApp = this.m_osaSession.WesInstance.OsaApp,
				Token = this.UserToken
			};
			var v = View(viewModel);
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, v, this.Response);
			return v;
		}


		/// <summary>
		/// Signs in the user the device reports, first ending any session user who is already
		/// connected. Success goes to Jobs. A login error, or no reported user, sets the session
		/// Error (AccessDenied when there is no login error) and HasError, then redirects to
		/// UnknownUser.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> AutoLogin()
		{
			if (this.m_osaSession.IsUserConnected)
			{
				await this.m_osaSession.EndCurrentSessionAsync(this.Cancellation);
			}
			// DeviceId is filled from the DeviceId query value only when the device object has
			// none yet. The redirects below use it.
			if (string.IsNullOrEmpty(this.m_osaSession.OsaDevice.DeviceId))
			{
				this.m_osaSession.OsaDevice.DeviceId = Request.QueryString["DeviceId"];
			}

			var prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			if (prefs == null)
			{
				// Without preferences the device cannot be asked for its user, so the request ends
				// with an exception instead of a redirect.
				throw new InvalidOperationException($"could not retrieve osa preferences, please reboot device...");
			}
			WesError loginError = null;
			var usernameResult = await m_osaSession.OsaDevice.GetLoggedUser(prefs, this.Cancellation);
			if (!String.IsNullOrEmpty(usernameResult))
			{
				if (Sioux.IsDebug) Sioux.Debug("Logged user on " + this.m_osaSession.QueueId + "(" + this.m_osaSession.Queue.IpAddress + ") is " + usernameResult);
				(var loginResult, var zloginMessage) = await this.m_osaSession.Login(LoginMode.login, usernameResult, null, null, this.m_osaSession.Queue.IpAddress, this.Cancellation, true, false);
				// A null error from Login means the login succeeded.
				if (zloginMessage == null)
				{
					return RedirectToAction("Jobs", new { deviceId = m_osaSession.OsaDevice.DeviceId });
				}
				if (Sioux.IsError) Sioux.Error("Error occured during local login : " + zloginMessage.Reason + " / " + zloginMessage.Message);
				loginError = zloginMessage;
			}
			else
			{
				if (Sioux.IsError) Sioux.Error("Cannot find logged user on " + this.m_osaSession.QueueId + "(" + this.m_osaSession.Queue.IpAddress + ")");
			}

			this.m_osaSession.Error = loginError ?? WesError.AccessDenied();
			this.m_osaSession.HasError = true;
			return RedirectToAction("UnknownUser", new { deviceId = m_osaSession.OsaDevice.DeviceId });
		}


		/// <summary>
		/// Renders the view model built for LoginPage.Login and writes both the request and the
		/// rendered view to the session trace at the All level.
		/// </summary>
		[HttpGet]
		public DspResult UnknownUser()
		{
			this.WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			var viewModel = GetLoginViewModel(LoginPage.Login, null);
			var v = View(viewModel);
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, v, this.Response);
			return v;
		}

		/// <summary>
		/// A nonce is added only when backup security is on and a user is connected. The display
		/// settings come from scan/display-settings as strings, with the switching flag lowercased
		/// to "true" or "false". The error parameter goes into the LoginPUK view model.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> Scan()
		{
			if (Sioux.IsProfile) Sioux.Profile("Scan view called by device (ip : " + Request.RemoteAddress + ")");

			if (this.WesSession.IsBackupSecurityEnabled && this.WesSession.IsUserConnected)
			{
				ViewData["Nonce"] = this.WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);
			ViewData["DefaultDisplayMode"] = this.WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
			ViewData["AllowDisplayModeSwitching"] = this.WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();
			var response = this.View(this.ViewNamesGenerator.Scan, this.GetLoginViewModel(LoginPage.LoginPUK, this.Request.Params["error"]));
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, response, this.Response);
			return response;
		}

		/// <summary>
		/// Follows the same nonce rule as Scan. The view gets the job id, a page count that is 0
		/// when pageCount is missing or not an integer (e.g. "abc"), and the user's full name and
		/// e-mail, which are empty when there is no token.
		/// </summary>
		[HttpGet]
		public DspResult ScanNextPage()
		{
			if (Sioux.IsProfile) Sioux.Profile("Scan nex page view called by device (ip : " + Request.RemoteAddress + ")");

			if (this.WesSession.IsBackupSecurityEnabled && this.WesSession.IsUserConnected)
			{
				ViewData["Nonce"] = this.WesSession.GenerateNonceToken(this.UserToken?.Domain, this.UserToken?.Name);
			}

			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);

			ViewData["JobId"] = Request.Params["jobId"];

			bool success = Request.Params["pageCount"] != null && Int32.TryParse(Request.Params["pageCount"], out var nbPages);
			ViewData["PageCount"] = success ? Int32.Parse(Request.Params["pageCount"]) : 0;
			ViewData["UserFullName"] = WesSession.UserToken != null ? WesSession.UserToken.FullName : "";
			ViewData["UserEmail"] = WesSession.UserToken != null ? WesSession.UserToken.EMail : "";

			var response = View(GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, response, this.Response);
			return response;
		}
	}
}
