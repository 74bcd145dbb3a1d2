/*
 * Serves the Epson devices on the 1.0 web routes and adapts the shared web controller to them.
 * Each request resolves an Epson session from the queueId parameter, the remote address and the
 * User-Agent header, and stores the queue id, screen size and anonymous button label in view data.
 * An error query parameter is carried through the login, jobs and job details views, so a printer
 * error reported by the device stays visible. Home logs the user on the device and opens its home
 * screen, and Error maps the session's stored authentication error to title and message keys
 * before clearing it.
 */
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Epson.Hello.Models;
using Renvolia.WES.Models;
using System;
using System.Threading.Tasks;

namespace Renvolia.WES.Epson.Hello
{
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.Web;
	using Renvolia.WES.Web.Models;

	#region EpsonHelloControllers 2.4

	/// <summary>
	/// Served under the 1.0 virtual path as EpsonWeb10; Home builds its jobs URL with this name.
	/// </summary>
	[MvcController(ControllerName = "EpsonWeb10", VirtualPath = "~/1.0/Web")]
	public class EpsonWebController : WesWebWebController
	{
		private EpsonSessionHandler m_epsonSession;

		public EpsonWebController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			m_redirectWhenNoUser = false; // Disable this check on Epson because of '503 service unavailable' that sometime comes - Seems the redirect is the problem
			return base.OnBeforeAction(args);
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var hostIp = this.Request.RemoteAddress;
			// On these routes the queueId parameter carries the device id used to find the
			// session.
			var deviceId = this.Request.Params.AsString("queueId"); //fetch deviceId from url params

			var deviceSerialNumber = this.Request.Headers["User-Agent"];
			var session = await EpsonHelloHelper.GetSessionHandler(Watchdoc, deviceId, Cancellation, hostIp, EpsonHelloHelper.ExtractDeviceId(deviceSerialNumber));
			this.ViewData["QueueId"] = session.QueueId;//Need to save it in a view data for redirections
			m_epsonSession = session;
			if (String.IsNullOrEmpty(session.ScreenResolution))
			{
				session.ScreenResolution = session.Queue.ConfigNode.GetString("netpod/wes/resolution", "SS");
			}
			this.ViewData["screenSize"] = session.ScreenResolution;
			// The anonymous button label comes from the WES instance, so every view can show it
			// without a lookup.
			this.ViewData["anonymousBtnLbl"] = session.WesInstance.AnonymousButtonLabel;
			return session;
		}

		#region Login views
		public override async Task<DspResult> Login()
		{
			// Closes any open user session before the base login view runs, so a new user never
			// inherits it.
			if (WesSession.IsUserConnected)
			{
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			return await base.Login();
		}

		protected override LoginViewModel GetLoginViewModel()
		{
			var loginViewModel = base.GetLoginViewModel();

			// Any non-empty error value is shown as a PrinterError with reason PrintSystemStopped,
			// whatever its content.
			if (!String.IsNullOrEmpty(this.Request.Params["error"]))
			{
				loginViewModel.Error = new WesError()
				{
					Code = WesErrorCode.PrinterError,
					Reason = "PrintSystemStopped"
				};
				loginViewModel.HasError = true;
			}

			return loginViewModel;
		}

		#endregion

		#region Jobs view

		[HttpGet]
		public override Task<DspResult> Jobs()
		{
			// The error is copied into view data as given, so the jobs view can show it.
			if (!String.IsNullOrEmpty(this.Request.Params["error"])) //Open from jobDetails to sub jobs list
			{
				this.ViewData["error"] = this.Request.Params["error"];
			}
			return base.Jobs();
		}

		#endregion

		#region Jobs Details view

		[HttpGet]
		public override Task<DspResult> JobDetails(string id)
		{
			if (!String.IsNullOrEmpty(this.Request.Params["error"]))
			{
				this.ViewData["error"] = this.Request.Params["error"];
			}
			
			return base.JobDetails(id);
		}
		#endregion

		#region Home view

		/// <summary>
		/// Returns no view; it only drives the device, and the results of LogUser and
		/// GoToHomeScreen are not checked.
		/// </summary>
		[HttpGet]
		public async Task Home()
		{
			// The as cast yields null for any handler that is not an Epson one, and then nothing
			// is done.
			var sessionHandler = WesSession as EpsonSessionHandler;
			if (sessionHandler != null)
			{
				var localUrl =  Watchdoc.HttpServer.PrimaryEndPoint;
				// The scheme and public port come from the primary HTTP endpoint and the host from
				// the instance server address, forming the absolute URL the device loads.
				var wewServerUrl = $"{(localUrl.Secure ? "https" : "http")}://{Instance.ServerAddress}:{localUrl.PublicPort}";
				var url = wewServerUrl + ActionUrl("Jobs", "EpsonWeb10", new { queueId = this.QueueId });

				var device = sessionHandler.Device;

				await device.LogUser(WesSession, Cancellation);
				await device.GoToHomeScreen(Cancellation, false, url);
			}
		}

		#endregion

		#region Common views

		[HttpGet]
		public DspResult ReturnLoginError()
		{
			return this.RedirectToLogin();
		}
		#endregion

		#region Redirections
		protected override DspResult RedirectToLogin()
		{
			return this.RedirectToAction("Login", new { queueId = QueueId });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			// Keeps the current error parameter in the redirect, so the job details view still
			// shows it.
			return this.RedirectToAction("JobDetails", new { queueId = QueueId, id = jobId, error = Request.Params["error"] });
		}

		protected override DspResult RedirectToJobs()
		{
			return this.RedirectToAction("Jobs", new { queueId = QueueId });
		}
		#endregion

		#region Error page
		[HttpGet]
		public DspResult Error()
		{
			var titleKey = "epson/jobs/error_title";
			var messageKey = "epson/error/other/message";
			var sessionHandler = m_epsonSession;
			// Only authentication errors pick specific keys, and the reason is compared ordinally;
			// any other error keeps the generic title and message set above.
			if (sessionHandler.HasError && sessionHandler.Error.Code == WesErrorCode.AuthenticationError)
			{
				if (String.Equals(sessionHandler.Error.Reason, WesError.InvalidUserCredentials().Reason, StringComparison.Ordinal))
				{
					titleKey = "epson/jobs/error_title";
					messageKey = "epson/error/invalidCredentials/message";
				}
				else if (String.Equals(sessionHandler.Error.Reason, WesError.AccountExpired().Reason, StringComparison.Ordinal))
				{
					titleKey = "epson/error/accountExpired/title";
					messageKey = "epson/error/accountExpired/message";
				}
				else if (String.Equals(sessionHandler.Error.Reason, WesError.AccountDisabled().Reason, StringComparison.Ordinal))
				{
					titleKey = "epson/error/accountDisabled/title";
					messageKey = "epson/error/accountDisabled/message";
				}
				else if (String.Equals(sessionHandler.Error.Reason, "Unauthorized", StringComparison.Ordinal))
				{
					titleKey = "epson/error/accessDenied/title";
					messageKey = "epson/error/accessDenied/message";
				}
				else if (String.Equals(sessionHandler.Error.Reason, WesError.WesLicenseError().Reason, StringComparison.Ordinal))
				{
					titleKey = "epson/jobs/error_title";
					messageKey = "loginview/license/invalidmessage";
				}
			}

			var model = new ErrorViewModel
			{
				HelloApp = sessionHandler.WesInstance.HelloApp,
				HasError = sessionHandler.HasError,
				WmlTitleKey = titleKey,
				WmlMessageKey = messageKey
			};
			var view = View(model);

			WesSession.Logger.DumpViewResult(WesTraceLevel.All, view, Response);
			// The error is cleared after the view is built, so it is shown only once.
			sessionHandler.HasError = false;
			sessionHandler.Error = null;
			return view;
		}
		#endregion
	}

	// Controllers for WES V2.4
		#endregion
}
