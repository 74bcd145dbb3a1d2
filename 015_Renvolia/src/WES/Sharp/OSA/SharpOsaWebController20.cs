/*
 * Serves the 2.0 web pages to Sharp OSA devices: login, card login, self-registration, automatic
 * login, the choice page, the error page and job previews. Each device is identified by a DeviceId
 * request parameter. Before each action, OnBeforeAction resolves a per-device session handler and
 * stores it in both WesSession and m_osaSession. It then fills ViewData entries shared by all
 * views and derives screen type, touch support, redirect flag and timeout. Actions and redirect
 * overrides read m_osaSession, so they depend on that setup having run. Failures travel between
 * actions through the session's HasError/Error pair, which the error page and GetLoginViewModel
 * clear once shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Policy;
using System.Threading.Tasks;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Sharp.OSA.Models;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.WES.Web.Models;
using Renvolia.Watchdoc.Instances;
using System.Web;
using System.Net.Sockets;
using Renvolia.ExpertSystem;
using Renvolia.Configuration;
using System.Runtime.CompilerServices;
using Renvolia.Web.Mvc.Profiling;
namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>
	/// OSA manager for PMV 2.0 XML / Html /CSS..
	/// </summary>
	[MvcController(ControllerName = "OsaWeb20", VirtualPath = "~/2.0/Web")]
	public class SharpOsaWebController20 : WesWebWebController
	{
		#region -- Private Fields --
		/// <summary>
		/// Set by DetectScreenType on every request that reaches it; not read elsewhere in this
		/// controller.
		/// </summary>
		private bool m_hasTouchScreen;
		private string m_screenType;
		/// <summary>
		/// Stays at its default false unless DetectScreenType assigns it, which happens only when
		/// the instance's OsaApp flag is false.
		/// </summary>
		private bool m_osaRedirect;
		/// <summary>
		/// Null until GetSessionHandler runs; the redirect methods, Error, AutoLogin and
		/// GetLoginViewModel dereference it without a null check.
		/// </summary>
		private SharpOsaSessionHandler m_osaSession;
		/// <summary>
		/// Static, so all controller instances share this sink; callers test
		/// IsProfile/IsDebug/IsError first so the message strings are built only when that level is
		/// on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SharpOsaWebController20");
		#endregion

		#region -- Constructor --
		/// <summary>
		/// Initializes a new instance of the <see cref="SharpOsaWebController20"/> class.
		/// </summary>
		/// <param name="watchdoc">The watchdoc.</param>
		public SharpOsaWebController20(WatchdocContext watchdoc) : base(watchdoc)
		{
		}
		#endregion

		#region -- Protected Methods --
		/// <summary>
		/// Gets the device handler.
		/// </summary>
		/// <returns></returns>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var request = this.Request;
			// DeviceId may come from query, form or other request parameters; an empty or missing
			// value throws before any session lookup happens.
			string deviceId = request.Params["DeviceId"];
			string deviceIp = request.RemoteAddress;

			if (String.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentException("Missing Parameter", "DeviceId");
			}

			// The session is keyed by device id and remote IP; the request's cancellation token is
			// passed through so an aborted request stops the lookup.
			var session = await SharpOsaHelper.GetSessionHandler(this.Watchdoc, deviceId, deviceIp, this.Cancellation);

			// Activity is recorded before CreateDeviceIfMissingAsync, so the URI, IP and user
			// agent are available when a missing device record is created.
			session.NotifyDeviceActivity(request.VirtualUri, deviceIp, request.UserAgent);
			//warning: OSA json back end might be null
			await session.CreateDeviceIfMissingAsync(this.Cancellation); //failsafe if Activity hasn't been set up correctly on device

			//initialize base view parameters
			this.ViewData["DeviceId"] = session.OsaDevice.DeviceId ?? this.Request.QueryString["DeviceId"];
			// These ViewData values are set on every request and are visible to whichever view the
			// action renders; DeviceId above falls back to the query string when the session
			// device has none.
			this.ViewData["IsDebug"] = session.WesInstance.DebugMode;
			this.ViewData["SessionTimeout"] = session.WesInstance.OsaTimeout;
			// True only when instance-type is not "NOAUTH" and the instance OsaApp flag is set; a
			// missing instance-type defaults to "AUTH". Example: NOAUTH with OsaApp true gives
			// false.
			this.ViewData["OsaApp"] = session.WesInstance.ConfigNode.GetString("instance-type", "AUTH") != "NOAUTH" && session.WesInstance.OsaApp;
			this.ViewData["anonymousBtnLbl"] = session.WesInstance.AnonymousButtonLabel;
			// Starts false on every request; Login switches it to true when card authentication
			// runs without HID mode.
			this.ViewData["ForceCardHID"] = false;
			this.ViewData["CustomLogo"] = session.WesInstance.CustomLogo;

			this.m_osaSession = session;

			var uiSessionId = this.Request.Params.Get("UISessionId");
			// UISessionId is optional; when OsaJsonDb is null the ?? falls back to a completed
			// task, so the update is silently skipped.
			if (!string.IsNullOrEmpty(uiSessionId))
			{
				//Associate SSO data with session
				await (session.OsaJsonDb?.UpdateUiSessionId(uiSessionId, this.Cancellation) ?? Task.CompletedTask);
			}

			return session;
		}
		/// <summary>
		/// Redirects to login.
		/// </summary>
		/// <returns></returns>
		protected override DspResult RedirectToLogin()
		{
			// Only a NOAUTH instance is sent to the Login action; any other value, including the
			// "AUTH" default when the key is missing, lands on the Error page.
			if (this.Instance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				return RedirectToAction(nameof(Login));
			}

			return RedirectToAction(nameof(Error));
		}
		/// <summary>
		/// Redirects to job details.
		/// </summary>
		/// <param name="jobId">The job id.</param>
		/// <returns></returns>
		protected override DspResult RedirectToJobDetails(string jobId)
		{
			// The device id is repeated in the route values because every request must carry
			// DeviceId for GetSessionHandler to succeed.
			return RedirectToAction(nameof(JobDetails), new { DeviceId = this.m_osaSession.OsaDevice.DeviceId, id = jobId });
		}
		/// <summary>
		/// Redirects to jobs.
		/// </summary>
		/// <returns></returns>
		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction(nameof(Jobs), new { DeviceId = this.m_osaSession.OsaDevice.DeviceId });
		}
		/// <summary>
		/// Override Mvc.Controller::OnBeforeAction in order to create  Controller::Json property
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// Either header short-circuits the request with a minimal NetFront page. No session is
			// resolved, no ViewData is filled and base.OnBeforeAction is not called.
			if (this.Request.Headers.Has("X-BC-Use-Alternative") ||
				this.Request.Headers.Has("X-BC-Alternative"))
			{
				string html = "<html><head><META NAME=\"Browser\" CONTENT=\"NetFront\" /></head><body/></html>";
				return this.Html(html);
			}

			//get or create WesSession
			this.WesSession = this.GetSessionHandler().GetAwaiter().GetResult();
			// OnBeforeAction is synchronous, so the session lookup above blocks on the async call.
			// This flag is forced to true on every request, which makes the SelfReg check depend
			// only on IsUserConnected.
			this.m_redirectWhenNoUser = true;

			using (this.Profiler.Step("DetectScreenType"))
			{
				// Must run after the session lookup, because it reads WesSession.ScreenResolution
				// and m_osaSession.WesInstance.
				DetectScreenType();
			}

			return base.OnBeforeAction(args);
		}

		/// <summary>
		/// Calculate device type from resolution
		/// </summary>
		private void DetectScreenType()
		{
			string type;
			// Resolution precedence: the session value, then the X-BC-Resolution header, then the
			// ScreenSize parameter, then "Wide-VGA".
			string resolution = this.WesSession.ScreenResolution;
			if (string.IsNullOrEmpty(resolution))
			{
				resolution = this.Request.Headers["X-BC-Resolution"];

				if (string.IsNullOrEmpty(resolution))
				{
					resolution = this.Request.Params["ScreenSize"];
					// A literal "null" string from the device, in any casing, becomes "wvga". That
					// value has no case below and passes through the default branch as "wvga".
					if (String.Equals(resolution, "null", StringComparison.OrdinalIgnoreCase))
					{
						resolution = "wvga";
					}
				}

				if (string.IsNullOrEmpty(resolution))
				{
					resolution = "Wide-VGA";
				}
			}

			bool hasTouchScreen = true;
			// Matching ignores case: "Wide-XGA" becomes "wxga". Unknown values pass through
			// unchanged in their original casing, so "WXGA2" stays "WXGA2".
			switch (resolution.ToLowerInvariant())
			{
				case "wide-svga":
					type = "svga";
					break;
				case "wide-vga":
					type = "wvga";
					break;
				case "wide-xga":
					type = "wxga";
					break;
				case "half-vga":
					type = "hvga";
					break;
				case "vga":
					type = "vga";
					break;
				// This is the only resolution treated as having no touch screen; every other value
				// keeps hasTouchScreen true.
				case "480x272":
					type = "Noname";
					hasTouchScreen = false;
					break;
				default:
					type = resolution;
					break;
			}

			this.m_hasTouchScreen = hasTouchScreen;
			this.m_screenType = type;

			bool osaApplication = this.m_osaSession.WesInstance.OsaApp;
			// ViewData "Redirect" is set only for non-OSA applications. It is true only when the
			// instance RedirectMode is ALWAYSASK.
			if (!osaApplication)
			{
				this.ViewData["Redirect"] = this.m_osaRedirect = (Instance.RedirectMode == RedirectionMode.ALWAYSASK);
			}

			int timeoutDelay = this.m_osaSession.WesInstance.OsaTimeout;
			// OsaTimeout is in seconds: 30 becomes 30000 ms. Zero or a negative value falls back
			// to 120000 ms.
			if (timeoutDelay > 0)
			{
				timeoutDelay *= 1000; //sec to ms
			}
			else
			{
				timeoutDelay = 120 * 1000; //default
			}

			// Read from the instance config key pod/override-precision, defaulting to false when
			// absent.
			this.ViewData["OverridePrecision"] = this.Instance.ConfigNode.GetBoolean("pod/override-precision", false);
			this.ViewData["BodyClass"] = type;
			this.ViewData["osaApplication"] = osaApplication;
			this.ViewData["timeoutDelay"] = timeoutDelay;
			this.ViewData["HasTouchScreen"] = hasTouchScreen;
		}
		#endregion

		#region -- Action Methods --
		/// <summary>
		/// Gets the Choice view.
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> Choice()
		{
			// An anonymous device never sees the choice page; RedirectToLogin picks Login or Error
			// by instance type.
			if (!this.WesSession.IsUserConnected)
			{
				return RedirectToLogin();
			}

			// Only the second tuple element, the job count, is kept; the sorted job list is
			// discarded.
			var (_, nbJobs) = await WesSession.GetUserJobsSorted(String.Empty, 0, 0, Cancellation);

			var model = new ChoiceViewModel()
			{
				NbJobs = nbJobs,
				OsaApp = this.m_osaSession.WesInstance.OsaApp,
				Token = this.UserToken,
			};

			var result = View(model);
			// Each rendered view is passed to the session logger at trace level All, together with
			// the response.
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			return result;
		}

		/// <summary>
		/// Returns the job preview.
		/// </summary>
		/// <param name="id">The Id.</param>
		/// <param name="queueId"></param>
		/// <param name="key"></param>
		/// <param name="p">The page nr.</param>
		/// <param name="w">The width in pixels.</param>
		/// <param name="h">The height in pixels.</param>
		/// <param name="q"></param>
		/// <param name="flt"></param>
		/// <param name="o"></param>
		/// <param name="purpose"></param>
		/// <param name="mimeType"></param>
		/// <returns></returns>
		[HttpGet]
		public override async Task<DspResult> JobPreview(string queueId, string id, string key, int p, int w, int h, string q, string flt = null, string o = null, string purpose = "thumb", string mimeType = null)
		{
			var jp = await base.JobPreview(queueId, id, key, p, w, h, q, flt, o, purpose, mimeType);
			// The status is forced to 200 whatever status the base preview result carried.
			jp.StatusCode = System.Net.HttpStatusCode.OK;

			return jp;
		}

		/// <summary>
		/// Gets the admin login view.
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public DspResult AdminLogin()
		{
			// Building the model consumes any pending session error, so it is shown here once and
			// not again.
			var result = View(GetLoginViewModel());
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			return result;
		}

		/// <summary>
		/// Gets the error view.
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public DspResult Error()
		{
			// Generic keys apply unless the error code is AuthenticationError and its Reason
			// matches one of the cases below.
			string specificWmlTitleKey = "sharp/jobs/error_title";
			string specificWmlMessageKey = "sharp/error/other/message";

			if (this.m_osaSession.HasError && this.m_osaSession.Error.Code == WesErrorCode.AuthenticationError)
			{
				// Reasons are compared ordinally against freshly built WesError instances, plus
				// the literal "Unauthorized" for access denied.
				if (String.Equals(this.m_osaSession.Error.Reason, WesError.InvalidUserCredentials().Reason, StringComparison.Ordinal))
				{
					// Invalid credentials keep the generic title but get a specific message.
					specificWmlTitleKey = "sharp/jobs/error_title";
					specificWmlMessageKey = "sharp/error/invalidCredentials/message";
				}
				else if (String.Equals(this.m_osaSession.Error.Reason, WesError.AccountExpired().Reason, StringComparison.Ordinal))
				{
					specificWmlTitleKey = "sharp/error/accountExpired/title";
					specificWmlMessageKey = "sharp/error/accountExpired/message";
				}
				else if (String.Equals(this.m_osaSession.Error.Reason, WesError.AccountDisabled().Reason, StringComparison.Ordinal))
				{
					specificWmlTitleKey = "sharp/error/accountDisabled/title";
					specificWmlMessageKey = "sharp/error/accountDisabled/message";
				}
				else if (String.Equals(this.m_osaSession.Error.Reason, "Unauthorized", StringComparison.Ordinal))
				{
					specificWmlTitleKey = "sharp/error/accessDenied/title";
					specificWmlMessageKey = "sharp/error/accessDenied/message";
				}
				else if (String.Equals(this.m_osaSession.Error.Reason, WesError.WesLicenseError().Reason, StringComparison.Ordinal))
				{
					specificWmlTitleKey = "sharp/jobs/error_title";
					specificWmlMessageKey = "loginview/license/invalidmessage";
				}
			}

			var model = new Models.ErrorViewModel()
			{
				OsaApp = this.m_osaSession.WesInstance.OsaApp,
				HasError = this.m_osaSession.HasError,
				WmlTitleKey = specificWmlTitleKey,
				WmlMessageKey = specificWmlMessageKey,
			};

			var result = View(model);
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			// Cleared only after the model has copied HasError, so the next Error request falls
			// back to the generic keys.
			this.m_osaSession.HasError = false;
			this.m_osaSession.Error = null;
			return result;
		}
		#endregion

		#region -- Login --
		/// <summary>
		/// Constructs the OSA LoginViewModel
		/// </summary>
		/// <returns></returns>
		protected override LoginViewModel GetLoginViewModel()
		{
			var instance = Instance;

			// Without keyboard auth the mode stays none. Otherwise PUK wins over login+PIN, which
			// wins over login+password; keyboard auth with none of them also gives none.
			LoginMode mode = LoginMode.none;
			if (instance.AuthKeybEnabled)
			{
				if (instance.AuthPUKEnabled)
					mode = LoginMode.puk;
				else if (instance.AuthLoginPINEnabled)
					mode = LoginMode.loginpin;
				else if (instance.AuthLoginPwdEnabled)
					mode = LoginMode.loginpwd;
			}

			// Polling interval in seconds, default 300; this gives PingDelayMs 300000.
			int clientPingDelay = instance.ConfigNode.GetInt("failover/polling-interval", 300);

			// Empty admin contact fields become String.Empty here, whereas SelfReg turns them into
			// null.
			var model = new LoginViewModel()
			{
				AuthCEnabled = instance.AuthCardEnabled,
				AuthCDomain = instance.CardDomain ?? null,
				AuthKEnabled = instance.AuthKeybEnabled,
				AuthKDomain = instance.KeyboardDomain ?? null,
				AuthKMode = mode,
				AuthAllowAnonymous = instance.AllowAnonymousLogin,
				AdminMail = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminEmail) ? String.Empty : this.Queue.ContactInfos.AdminEmail,
				AdminName = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminName) ? String.Empty : this.Queue.ContactInfos.AdminName,
				AdminPhone = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminPhone) ? String.Empty : this.Queue.ContactInfos.AdminPhone,
				WatchdocVersion = AWDSpoolMonitor.Version.ToString(),
				PingDelayMs = clientPingDelay * 1000,
			};

			// The pending error is moved into the model and cleared from the session, so it is
			// displayed once.
			if (this.m_osaSession.HasError)
			{
				model.HasError = true;
				model.Error = this.m_osaSession.Error;
				this.m_osaSession.HasError = false;
				this.m_osaSession.Error = null;
			}

			if (Sioux.IsProfile) Sioux.Profile("LoginViewModel is : " + model?.ToString());
			return model;
		}

		/// <summary>
		/// Gets the login view
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public override async Task<DspResult> Login()
		{
			// Resets the device's enable-done flag in the JSON store whenever a session with a
			// device exists; a null store skips the reset.
			if (this.m_osaSession != null && this.m_osaSession.OsaDevice != null)
			{
				await (this.m_osaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
			}

			var queueSetting = this.Queue.ConfigNode;

			var instanceSetting = this.Instance.ConfigNode;

			// When the queue sets the overrides/@use-hid attribute, the queue's use-hid value
			// (default true) decides. Otherwise the instance's auth/card/hidmode (default true)
			// decides.
			bool useHid = queueSetting.GetBoolean("netpod/sharp/osa/overrides/@use-hid", false) ? queueSetting.GetBoolean("netpod/sharp/osa/use-hid", true) : instanceSetting.GetBoolean("auth/card/hidmode", true);
			// Don't return login card if card authentication is enabled but HIDMode is Off
			if (!useHid && this.Instance.AuthCardEnabled)
			{
				this.ViewData["ForceCardHID"] = true;
				bool? forceCard = this.Request.Params.AsBoolean("ForceCard");
				// With && binding tighter than ||, the card view is returned when ForceCard is
				// absent or true; only an explicit false falls through to the base login.
				if (forceCard.HasValue && forceCard.Value || !forceCard.HasValue)
				{
					return LoginCard();
				}
			}

			// The base login view is reached when HID mode is on, card auth is off, or
			// ForceCard=false was passed.
			return await base.Login();
		}

		/// <summary>
		/// Gets the self registration view.
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public override async Task<DspResult> SelfReg()
		{
			this.WesSession.Logger.DumpTextRequest(WesTraceLevel.All, this.Request);

			// An already connected user is logged out before self-registration starts.
			if (this.WesSession.IsUserConnected && m_redirectWhenNoUser)
			{
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			// cardId may be null; it is passed to the model as is.
			var cardId = this.Request.Params["cardId"];
			if (Sioux.IsProfile) Sioux.Profile("SelfReg view called for card id " + cardId);

			LoginMode selfRegMode;
			var awd = Instance;
			// Same precedence as login: PUK, then login+PIN, then login+password, else none.
			if (awd.SelfRegPUKEnabled)
				selfRegMode = LoginMode.puk;
			else if (awd.SelfRegLoginPINEnabled)
				selfRegMode = LoginMode.loginpin;
			else if (awd.SelfRegLoginPwdEnabled)
				selfRegMode = LoginMode.loginpwd;
			else
				selfRegMode = LoginMode.none;

			SelfRegViewModel model = new SelfRegViewModel()
			{
				SelfRegMode = selfRegMode,
				AdminMail = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminEmail) ? null : this.Queue.ContactInfos.AdminEmail,
				AdminName = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminName) ? null : this.Queue.ContactInfos.AdminName,
				AdminPhone = String.IsNullOrEmpty(this.Queue.ContactInfos.AdminPhone) ? null : this.Queue.ContactInfos.AdminPhone,
				WatchdocVersion = AWDSpoolMonitor.Version.ToString(),
				CardId = cardId,
			};

			var result = View(ViewNamesGenerator.SelfReg, model, null, null);
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			return result;
		}

		/// <summary>
		/// Gets the card login view.
		/// </summary>
		/// <returns></returns>
		public virtual DspResult LoginCard()
		{
			// Shares GetLoginViewModel with the other login views, so it also consumes any pending
			// session error.
			var result = View("LoginCard", GetLoginViewModel(), null, null);
			this.WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, this.Response);
			return result;
		}

		/// <summary>
		/// Performs an automatic login (MEAP v1 only).
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public async Task<DspResult> AutoLogin()
		{
			// Any existing user session is ended first, so the login below starts clean.
			if (this.m_osaSession.IsUserConnected)
			{
				await this.m_osaSession.EndCurrentSessionAsync(this.Cancellation);
			}

			//compat: in HwDetail "DeviceId" header value is null => parse from url
			if (string.IsNullOrEmpty(this.m_osaSession.OsaDevice.DeviceId))
			{
				// Patches the device id from the query string when the device has none.
				this.m_osaSession.OsaDevice.DeviceId = this.Request.QueryString["DeviceId"];
			}

			// Get current profile in json file
			var prefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			// A null result, including the case where OsaJsonDb is null, stops the request with an
			// exception.
			if (prefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}

			WesError error;
			// Check logged on device
			string loggedUser = await this.m_osaSession.OsaDevice.GetLoggedUser(prefs, Cancellation);
			if (!string.IsNullOrEmpty(loggedUser))
			{
				if (Sioux.IsDebug) Sioux.Debug("Logged user on " + this.m_osaSession.QueueId + " (" + this.m_osaSession.Queue.IpAddress + ") is " + loggedUser);

				// Try to login user
				(_, error) = await this.m_osaSession.Login(LoginMode.login, loggedUser, null, null, this.m_osaSession.Queue.IpAddress, Cancellation);
				// A null error means the login succeeded, and the user goes straight to the job
				// list.
				if (error == null)
				{
					return RedirectToAction("Jobs", new { this.m_osaSession.OsaDevice.DeviceId });
				}
				if (Sioux.IsError) Sioux.Error("Error occured during local login: " + error.Reason + " / " + error.Message);
			}
			else
			{
				if (Sioux.IsError) Sioux.Error("Cannot find logged user on " + m_osaSession.QueueId + " (" + m_osaSession.Queue.IpAddress + ")");
				// With no logged user the failure is always AccessDenied.
				error = WesError.AccessDenied();
			}
			// A failed login that returned no error object also becomes AccessDenied. The Error
			// action then shows this error and clears it.
			this.m_osaSession.Error = error ?? WesError.AccessDenied();
			this.m_osaSession.HasError = true;
			return RedirectToAction("Error", new { this.m_osaSession.OsaDevice.DeviceId });
		}
		#endregion
	}
}
