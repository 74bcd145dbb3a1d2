/*
 * Serves the Ricoh SOP job web pages on the 3.0 Web route, building on Wes30WebControllerBase. The
 * session handler is resolved from a deviceId query parameter or header, and the device id and
 * queue type are stored in ViewData. Every action also gets a page title and the browser token.
 * Jobs and single-job views return Forbidden when no user is connected, while redirecting to login
 * throws. Redirects to jobs carry the device id and any error. View names come from a nested
 * strategy that returns fixed strings.
 */
namespace Renvolia.WES.Ricoh.Sop {
	using System;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.Web.V30.Controllers;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using JetBrains.Annotations;

	[MvcController(ControllerName = "RicohWeb30", VirtualPath = "~/3.0/Web")]
	public class RicohSopWebController : Wes30WebControllerBase
	{
		#region Constructors

		public RicohSopWebController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			this.ViewNamesGenerator = new RicohSopViewNamesGeneratorStrategy();
		}

		#endregion

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "RicohSopWebController");

		/// <summary>
		/// Retrieve SessionHandler with use of querystring parameters.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The query parameter is tried first, and the deviceId header is used only when the
			// parameter is missing or empty.
			var deviceId = this.Request.Params.AsString("deviceId", null);
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = this.Request.Headers["deviceId"];
			}

			// The contract check throws when neither the query nor the header supplies an id.
			Contract.NotNullOrEmpty(deviceId, "deviceId");
			m_deviceId = deviceId;

			this.ViewData["DeviceId"] = deviceId;

			// On failure the second tuple item holds the reason, which is logged and thrown as the
			// exception message.
			var (sessionHandler, sessionHandlerMsg) = await RicohSopHelper.TryGetSessionHandler(this.Watchdoc, deviceId, this.Cancellation);
			if (sessionHandler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not retrieve sessionHandler due to: " + sessionHandlerMsg);
				throw new InvalidOperationException(sessionHandlerMsg);
			}
			var queueType = sessionHandler.WesInstance.Type;
			this.ViewData["QueueType"] = queueType;
			return sessionHandler;
		}

		/// <summary>
		/// Stores different objects into ViewData bags.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// The base hook runs first, and its result is returned unchanged after the Ricoh
			// entries are added to ViewData.
			var result = base.OnBeforeAction(args);
			this.ViewData.Add("PageTitle", "WESRicohG2");
			this.ViewData.Add("BrowserNxToken", RicohSopHelper.BrowserToken);
			return result;
		}

		/// <summary>
		/// set up jobs view
		/// </summary>
		[HttpGet]
		public override Task<DspResult> Jobs()
		{
			// The request is dumped before the user check, so refused requests are logged too.
			base.WesSession.Logger.DumpTextRequest(WesTraceLevel.All, base.Request);
			var result = HandleNoAuthenticatedUser();
			if (result != null)
			{
				return Task.FromResult(result);
			}

			return base.Jobs();
		}

		protected override Task<DspResult> GetSingleJobView(string viewName, [CanBeNull] string error)
		{
			base.WesSession.Logger.DumpTextRequest(WesTraceLevel.All, base.Request);
			var result = HandleNoAuthenticatedUser();
			if (result != null)
			{
				return Task.FromResult(result);
			}

			return base.GetSingleJobView(viewName, error);
		}

		/// <summary>
		/// Returns null when a user is connected, which callers treat as permission to continue to
		/// the base view.
		/// </summary>
		private DspResult HandleNoAuthenticatedUser()
		{
			if (!base.WesSession.IsUserConnected)
			{
				// Forbidden is returned here because redirecting to login throws for this
				// controller.
				return DspResult.Forbidden;
			}
			return null;
		}

		protected override DspResult RedirectToLogin()
		{
			//error: the device asked to login via web javascript call, this is not possible with Ricoh firmware, throw an exception.
			throw new NotImplementedException("Cannot redirect to login");
		}

		protected override DspResult RedirectToJobs(string error)
		{
			// The error text is passed as a query value on the Jobs URL, next to the queue's
			// device id.
			return Redirect(ActionUrl("Jobs", "RicohWeb30", new { deviceId = this.Queue.NetPodBoxId, error = error }));
		}

		/// <summary>
		/// Supplies fixed view names for login, jobs, job details, page browsing and page deletion.
		/// </summary>
		protected class RicohSopViewNamesGeneratorStrategy : ViewNamesGeneratorStrategy
		{
			#region Properties
			public override string Login
			{
				get
				{
					return "Login";
				}
			}

			public override string Jobs
			{
				get
				{
					return "Jobs";
				}
			}

			public override string JobDetails
			{
				get
				{
					return "JobDetails";
				}
			}

			public override string BrowsePages
			{
				get
				{
					return "BrowsePages";
				}
			}

			public override string DeletePages
			{
				get
				{
					return "DeletePages";
				}
			}
			#endregion
		}
	}

}
