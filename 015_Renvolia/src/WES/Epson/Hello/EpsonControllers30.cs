/*
 * Serves Epson device requests on the 3.0 routes through two controllers. The RPC controller
 * finishes a login on the device, and the web controller renders the login, self-registration and
 * home views. Both resolve the device session the same way: from the remote address, the deviceId
 * parameter and the User-Agent header. Each keeps the Epson-specific handler in a field for the
 * rest of the request. After login, the RPC side logs the user on the device and then steers its
 * screen to either the jobs page or the home screen, retrying the home screen while it fails to
 * load. Web actions dump each request and response to the session logger and redirect by queue id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Printing.Ipp;
using Renvolia.WES.Web.V30.Controllers;
using System.Collections.Generic;
using System.Web;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.WES.Models;
using System.Text;

namespace Renvolia.WES.Epson.Hello
{
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.SpoolMonitor;
	using System.Threading;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Xml;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Web.Soap;

	
	#region EpsonHelloControllers 3.0

	/// <summary>
	/// RPC Controler for the Epson hello devices
	/// </summary>
	[MvcController(ControllerName = "EpsonRpc30", VirtualPath = "~/3.0/Rpc")]
	public class EpsonRpcController30 : Wes30RpcControllerBase
	{
		#region Variables 
		/// <summary>
		/// Only assigned in GetSessionHandler, so OnAfterLogin depends on that having run first for
		/// the same request.
		/// </summary>
		private EpsonSessionHandler m_epsonSession;
		#endregion

		private static readonly SiouxSink Sioux = new ("WESEPSON", "EpsonRpcController30");

		#region Properties

		/// <summary>
		/// Names the web controller used to build action URLs, such as the jobs error path in
		/// Print.
		/// </summary>
		protected override string WebCtrl
		{
			get
			{
				return "EpsonWeb30";
			}
		}
		#endregion

		public EpsonRpcController30(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var hostIp = this.Request.RemoteAddress;
			var deviceId = this.Request.Params.AsString("deviceId");
			var deviceSerialNumber = this.Request.Headers["User-Agent"];
			// The User-Agent header is passed through ExtractDeviceId and used together with the
			// remote address and deviceId parameter to find the session.
			var session = await EpsonHelloHelper.GetSessionHandler(Watchdoc, deviceId, Cancellation, hostIp, EpsonHelloHelper.ExtractDeviceId(deviceSerialNumber));
			m_epsonSession = session;
			return session;
		}

		protected override object GetRoutingParams()
		{
			// The queue id is null when there is no session yet.
			return new { queueId = WesSession?.QueueId };
		}


		//*********************************************************************
		// Login methodes
		//*********************************************************************
		#region Login methods

		protected override async Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			// Update user's contacts as soon as possible. Don't throw an exception if problems occured
			if (WesSession.WesInstance.ConfigNode.GetBoolean("scan2me/enabled", true))
			{
				// A failure here is only logged, so a problem with the device address book never
				// blocks the login itself.
				try
				{
					 await m_epsonSession.ContactsManager.CreateScanToMeContacts(m_epsonSession.UserToken,
						Cancellation);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Queue[" + QueueId + "] Error caught while adding scan2Me contacts to the device, " + e.Message);
					}
				}
			}
			var device = m_epsonSession.Device;
			var res = await device.LogUser(this.WesSession, Cancellation);
			// Any result other than Ok ends the login with a LoginError response whose message is
			// the enum name, and no screen change is made.
			if (res != EpsonHelloDevice.LogResult.Ok)
			{
				return new RpcCallResponse
				{
					Success = false,
					Error = "LoginError",
					Message = res.ToString()
				};
			}
			// Relative path; GenerateFullUrl4Web turns it into the full URL the device can load.
			var jobsPath = ActionUrl("Jobs", "EpsonWeb30", new  {queueId = WesSession.Queue.Id});
			var redirectionMode = Instance.RedirectMode;

			// AUTOJOBS is resolved into one of the two fixed modes: with pending jobs it acts as
			// ALWAYSJOBS, otherwise as ALWAYSHOME.
			if (redirectionMode == RedirectionMode.AUTOJOBS)
			{
				redirectionMode = hasJobs ? RedirectionMode.ALWAYSJOBS : RedirectionMode.ALWAYSHOME;
			}
			
			if (redirectionMode == RedirectionMode.ALWAYSJOBS)
			{
				await device.GoToUrl(WesSession.GenerateFullUrl4Web(jobsPath), Cancellation);
				return new RpcCallResponse()
				{
					Success = true,
					Action = RpcAction.DoNothing
				};
			}
			//redirectionMode == RedirectionMode.ALWAYSHOME
			var nbrRetry = 0;
			// The home screen is given the jobs URL as well, so the device can still reach the job
			// list from there.
			var resScr = await device.GoToHomeScreen(Cancellation, false, WesSession.GenerateFullUrl4Web(jobsPath));
			while (!resScr && nbrRetry < 10)//Seemingly, screen may not be always loaded.
			{
				nbrRetry++;
				// Adds jitter of 0 to 252 ms; for example, Millisecond 500 gives 500 % 7 = 3, so
				// 42 * 3 = 126 and the wait is 376 ms. With the first try, this allows up to 11
				// attempts.
				var randompart = 42 * (DateTime.Now.Millisecond % 7);
				await Task.Delay(250 + randompart, Cancellation);
				resScr = await device.GoToHomeScreen(Cancellation, false, WesSession.GenerateFullUrl4Web(jobsPath));//Seemingly, screen may not be always loaded.
			}
			// Success reports whether the last home screen attempt worked; the device is not
			// redirected either way.
			return new RpcCallResponse()
			{
				Success = resScr,
				Action = RpcAction.DoNothing
			};
		}

		#endregion
		//*********************************************************************
		// Spool methodes
		//*********************************************************************
		#region Spool methods
		public override async Task<DspResult> Print()
		{
			// The base print result is returned unchanged.
			var result = await base.Print();
			var jobErrorPath = WesSession.GenerateFullUrl4Web(
				ActionUrl("Jobs", WebCtrl,  new  {queueId = this.QueueId, error = "PrinterError"}));
			return result;
		}
		#endregion Spool methods

	}

	[MvcController(ControllerName = "EpsonWeb30", VirtualPath = "~/3.0/Web")]
	public class EpsonWebController30 : Wes30WebControllerBase
	{
		#region Variables


		private EpsonSessionHandler m_epsonSession;

		private static readonly SiouxSink Sioux = new ("WESEPSON", "EpsonWebController30");

		#endregion

		public EpsonWebController30(WatchdocContext watchdoc) : base(watchdoc)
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
			var deviceId = this.Request.Params.AsString("deviceId");
			var deviceSerialNumber = this.Request.Headers["User-Agent"];
			var session = await EpsonHelloHelper.GetSessionHandler(Watchdoc, deviceId, Cancellation, hostIp, EpsonHelloHelper.ExtractDeviceId(deviceSerialNumber));
			
			// Stored in view data so views and redirections can rebuild queue URLs.
			this.ViewData["QueueId"] = session.QueueId;
			m_epsonSession = session;
			// The resolution is read from the queue config only when the session has none, and it
			// is kept on the session for later requests.
			if (string.IsNullOrEmpty(session.ScreenResolution))
			{
				session.ScreenResolution = session.Queue.ConfigNode.GetString("netpod/wes/resolution", "SS");
			}

			this.ViewData["screenSize"] = session.ScreenResolution;
			// Selects the wes_v3 language pack for the views.
			LangPack = "wes_v3";
			return session;
		}

		#region Login views

		[HttpGet]
		public override async Task<DspResult> Login()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (WesSession.IsUserConnected)
			{
				// Any open user session is closed, so the login view always starts with no user.
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Login view called by device (ip : {Request.RemoteAddress})");
			}
			if (WesSession.IsUserConnected)
			{
				if (m_redirectWhenNoUser)
				{
					// previous session still opened, close it
					await WesSession.EndCurrentSessionAsync(Cancellation);
				}
			}

			var error = Request.Params["error"];

			// The readiness check runs only when no error is given. Its callback sends the device
			// back to this Login action with error=PrinterError, and on that reload the error is
			// set, so the check is skipped and cannot repeat.
			if (string.IsNullOrEmpty(error))
			{
				var jobErrorPath = WesSession.GenerateFullUrl4Web(ActionUrl("Login", new { queueId = QueueId, error = "PrinterError" }));
				await m_epsonSession.Device.IsDevicePrinterReady(250, null, () => m_epsonSession.Device.ChangeScreen(EpsonHelloDevice.ChangeScreenActions.browse, CancellationToken.None, jobErrorPath), CancellationToken.None);
			}

			var page = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.Login, error));

			WesSession.Logger.DumpViewResult(WesTraceLevel.All, page, Response);

			return page;
		}

		[HttpGet]
		public override async Task<DspResult> Selfreg()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"SelfReg view called by device (ip : {Request.RemoteAddress})");
			}
			if (WesSession.IsUserConnected)
			{
				if (m_redirectWhenNoUser)
				{
					// previous session still opened, close it
					await WesSession.EndCurrentSessionAsync(Cancellation);
				}
			}

			var error = Request.Params["error"];

			if (string.IsNullOrEmpty(error))
			{
				// Same readiness check as in Login, but the fallback screen is the Error action
				// with error=PrinterError.
				await m_epsonSession.Device.IsDevicePrinterReady(250, null, () => m_epsonSession.Device.ChangeScreen(EpsonHelloDevice.ChangeScreenActions.browse, CancellationToken.None, ActionUrl("Error", new { queueId = QueueId, error = "PrinterError" })), Cancellation);
			}

			// A card id passed by the device is forwarded to the view for self-registration.
			ViewData["CardId"] = Request.Params["cardId"];

			// Self-registration reuses the login view and only switches the page type.
			var page = View(ViewNamesGenerator.Login, GetLoginViewModel(LoginPage.Selfreg, error));

			WesSession.Logger.DumpViewResult(WesTraceLevel.All, page, Response);

			return page;
		}
		#endregion

		#region Jobs view
		[HttpGet]
		public async Task<DspResult> Home()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			//If this action is call from an expired session, the login screen is still display on the reeder
			//To avoid this, a full load of the login screen (not only the WmlMenu content) is needed
			if (!WesSession.IsUserConnected)
			{
				var res = RedirectToLogin();
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, res, Response);
				return res;
			}
			else
			{

				// Waits 100 to 199 ms before asking the device to change screens.
				await Task.Delay(new Random().Next(100, 200));

				var ok = await ((EpsonSessionHandler)WesSession).Device.GoToHomeScreen(Cancellation, false, WesSession.GenerateFullUrl4Web(ActionUrl("Jobs", new { queueId = WesSession.Queue.Id })));
				// If the home screen cannot be shown, the device is sent to the jobs list instead.
				var res = ok ? Success() : RedirectToJobs();

				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, res, Response);

				return res;
			}
		}
		#endregion

		#region Common views

		[HttpGet]
		public DspResult ReturnLoginError()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			// Sends the device back to the Login view for the current queue.
			var res = this.RedirectToLogin();

			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, res, Response);

			return res;
		}

		#endregion

		#region Redirections
		protected override DspResult RedirectToLogin()
		{
			return this.RedirectToAction("Login", new { queueId = QueueId });
		}

		protected override DspResult RedirectToJobs(string error = null)
		{
			// Error is null by default, so the jobs view opens with no error unless a caller
			// passes one.
			return this.RedirectToAction("Jobs", new { queueId = QueueId, error = error });
		}
		#endregion
	}

	#endregion EpsonHelloControllers 3.0
}
