/*
 * Serves the web pages of a device's open-platform session, and each request is tied to a print
 * queue by its queueId parameter. GetSessionHandler resolves the session for the calling device
 * and queue, keeps it in m_openPlatformSession and fills ViewData with queue and screen details
 * for the views. OnAfterAction then adds the reason of a suspended job. Choice logs in the user
 * named in a request header when nobody is connected, then routes to self-registration or the job
 * list.
 */
namespace Renvolia.WES.OpenPlatform.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Spooling;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.WES.OpenPlatform.SoapManagement;
	using WES.Models;
	using WES.Web;

	[MvcController(ControllerName = "OpenPlatformWeb20", VirtualPath = "~/2.0/Web")]
	public class OpenPlatformWebController : WesWebWebController
	{

		/// <summary>
		/// The session last returned by GetSessionHandler; Login and OnAfterAction read it here
		/// instead of resolving it again.
		/// </summary>
		private OpenPlatformSessionHandler m_openPlatformSession;

		public OpenPlatformWebController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}


		protected override DspResult OnBeforeAction(object[] args)
		{
			// Clears the inherited flag before the base hook runs; Choice and SelfRegDone handle
			// an absent user themselves by redirecting to UnknownUser.
			m_redirectWhenNoUser = false;
			return base.OnBeforeAction(args);
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string remoteAddress = Request.RemoteAddress;
			bool isLocal = Request.IsLocal;
			string queueId = Request.Params.AsString("queueId", null);

			// A request without queueId passes null on to the resolver.
			var session = await OpenPlatformHelper.GetSessionHandler(Watchdoc, remoteAddress, isLocal, queueId, Cancellation);
			InstanceType queueType = session.WesInstance.Type;

			this.ViewData["QueueId"] = session.QueueId;
			this.ViewData["QueueType"] = queueType;
			this.ViewData["MDSMode"] = session.IsMDSMode;
			// Detection runs only while the session has no resolution, and the result is stored on
			// the session, so later requests reuse it.
			if (String.IsNullOrEmpty(session.ScreenResolution))
			{
				session.ScreenResolution = OpenPlatformScreenDetector.ExtractScreenName(Request, false);
			}

			this.ViewData["screenSizeName"] = session.ScreenResolution;
			this.ViewData["CustomLogo"] = session.WesInstance.CustomLogo;

			m_openPlatformSession = session;

			return session;
		}

		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			if (!wasAborted)
			{
				if (result == null || !result.IsError)
				{
					// GroupBy keeps keys in the order they first appear, so this is the reason of
					// the first suspended job: reasons [A, B, A] give A. It stays null when there
					// is no session, no list or an empty list.
					List<SuspendedJobInfo> infos = this.m_openPlatformSession?.GetSuspendedJobInfos();
					this.ViewData["SuspendedJobReason"] = infos?.GroupBy(s => s.SuspendedWorkflowReason).FirstOrDefault()?.Key;
				}
			}

			return base.OnAfterAction(result, wasAborted);
		}

		public override async Task<DspResult> Login()
		{
			// Check if user was connected
			if (WesSession.IsUserConnected)
			{
				// End session

				string deviceIpAddress = Request.RemoteAddress;
				// Do not block on task lifetime
				#pragma warning disable 4014
				Task.Run(() => m_openPlatformSession.ParseLog(deviceIpAddress, default)).Observed();
				#pragma warning restore 4014

				// The running session ends only after the log parse has been queued; that parse
				// works from the address captured above and a default cancellation token.
				await WesSession.EndCurrentSessionAsync(Cancellation);
			}

			DspResult result;

			// A session that is not open-platform gets MethodNotAllowed, which is logged like
			// every other response here.
			var session = WesSession as OpenPlatformSessionHandler;
			if (session == null)
			{
				result = DspResult.MethodNotAllowed;
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			session.CheckNotificationSubscriptionsIfNecessary(Cancellation);

			#pragma warning disable 4014
			// This check is fire-and-forget and uses CancellationToken.None, so cancelling the
			// request does not stop it.
			Task.Run(() =>
			{
				var cancellationToken = System.Threading.CancellationToken.None;
				return m_openPlatformSession.CheckSuspendedStatus(cancellationToken);
			}).Observed();
			#pragma warning restore 4014

			return await base.Login();
		}

		/// <summary>
		/// These redirect overrides keep queueId in the route values, so the target action resolves
		/// the same queue.
		/// </summary>
		protected override DspResult RedirectToLogin()
		{
			return RedirectToAction("Login", new { queueId = this.QueueId });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return RedirectToAction("JobDetails", new { queueId = this.QueueId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction("Jobs", new { queueId = this.QueueId });
		}

		[HttpGet]
		public async Task<DspResult> Choice()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			OpenPlatformSessionHandler session = WesSession as OpenPlatformSessionHandler;
			if (session == null)
			{
				var result = DspResult.MethodNotAllowed;
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			session.CheckNotificationSubscriptionsIfNecessary(Cancellation);

			if (!session.IsUserConnected)
			{
				// An absent or empty header sends the user to UnknownUser, just as a failed login
				// does.
				string username = Request.Headers["X-EWB-UserName"];
				if (string.IsNullOrEmpty(username))
				{
					var result = RedirectToAction("UnknownUser", new { queueId = QueueId });
					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
					return result;
				}

				var loginTask = await session.TryLoginUser(LoginMode.login, username, null, null, session.Queue.IpAddress,
					Cancellation);

				UserLoginResult loginResult = loginTask;
				string userLogin;
				Token userToken;

				if (!loginResult.IsSuccess(out userToken, out userLogin))
				{
					var result = RedirectToAction("UnknownUser", new { queueId = QueueId });
					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
					return result;
				}

				// Rights come from the new token, and the session begins before the routing below,
				// so later pages see a connected user.
				await session.BeginNewSessionAsync(username, userToken, session.ComputeUserRights(userToken), null, Cancellation);
			}

			SelfregSession selfRegSession = await session.GetCurrentSelfregSession(Cancellation);
			// A pending self-registration takes precedence over the job list: with a card id it
			// goes to SelfReg with that id, and without one to SelfRegDone. Any other case,
			// including no self-registration session, lands on Jobs.
			if (selfRegSession != null && selfRegSession.SelfRegSessionPending)
			{
				if (!string.IsNullOrWhiteSpace(selfRegSession.SelfRegCardId))
				{
					var result = RedirectToAction("SelfReg", new { queueId = QueueId, cardId = selfRegSession.SelfRegCardId });
					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
					return result;
				}

				{
					var result = RedirectToAction("SelfRegDone", new { queueId = QueueId });
					WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
					return result;
				}
			}

			{
				var result = RedirectToAction("Jobs", new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
		}

		[HttpGet]
		public async Task<DspResult> SelfRegDone()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			OpenPlatformSessionHandler session = WesSession as OpenPlatformSessionHandler;
			if (session == null)
			{
				var result = DspResult.MethodNotAllowed;
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			// Unlike Choice, this page logs nobody in: an unconnected user goes to UnknownUser,
			// and a missing or finished self-registration goes back to Choice.
			if (!session.IsUserConnected)
			{
				var result = RedirectToAction("UnknownUser", new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			SelfregSession selfRegSession = await session.GetCurrentSelfregSession(Cancellation);
			if (selfRegSession == null || !selfRegSession.SelfRegSessionPending)
			{
				var result = RedirectToAction("Choice", new { queueId = QueueId });
				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}

			// The flag is read from the card id before SelfRegClearCardId is awaited, so it
			// reflects the id as it was when the page was requested.
			var model = new OpenPlatform.ViewModels.SelfRegDoneViewModel()
			{
				ShowSelfRegSuccessMessage = !String.IsNullOrWhiteSpace(selfRegSession.SelfRegCardId),
				Token = session.UserToken
			};

			await session.SelfRegClearCardId(Cancellation);

			{
				var result = View(model);
				WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
				return result;
			}
		}

		[HttpGet]
		public DspResult WorkflowError()
		{
			// Unlike ParseEnum, matching here is case-sensitive. A missing parameter or unknown
			// text falls back to Unknown.
			var statusReasonName = Request.Params.Get("StatusReason");
			if (!Enum.TryParse(statusReasonName, out WorkflowStatusReasons statusReason))
			{
				statusReason = WorkflowStatusReasons.Unknown;
			}

			ViewData["StatusReason"] = statusReason;

			return View();
		}

		[HttpGet]
		public DspResult UnknownUser()
		{
			// Target of every failed-user redirect in Choice and SelfRegDone; it renders its view
			// without a model.
			return View();
		}
	}
}
