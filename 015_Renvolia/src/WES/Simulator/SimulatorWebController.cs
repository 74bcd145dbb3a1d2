/*
 * MVC controller at ~/2.0/Web that runs the WES web pages for the simulator, taking the queue id
 * from the request. It forces a redirect when no user is signed in, finds the session handler
 * through SimulatorHelper and stores the queue id, queue type and custom logo in ViewData for the
 * views. Every redirect carries the queue id forward.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Renvolia.WES.Simulator
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web;
	using Renvolia.WES.Web;

	[MvcController(ControllerName = "SimuWeb20", VirtualPath = "~/2.0/Web")]
	public class SimulatorWebController : WesWebWebController
	{

		public SimulatorWebController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// Set before calling the base hook so that the base code sees the new value.
			m_redirectWhenNoUser = true;
			return base.OnBeforeAction(args);
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The queueId parameter wins and the queueId header is the fallback; if both are
			// empty, the contract check fails.
			string queueId = Request.Params.AsString("queueId");
			if (String.IsNullOrEmpty(queueId))
			{ // Try with headers
				queueId = Request.Headers["queueId"];
			}
			Contract.NotNullOrEmpty(queueId, nameof(queueId));

			ViewData["QueueId"] = queueId;

			var handler = await SimulatorHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);

			var ipAdress = handler.WesInstance.Type;
			ViewData["QueueType"] = ipAdress;
			ViewData["CustomLogo"] = handler.WesInstance.CustomLogo;

			return handler;
		}

		/// <summary>
		/// Each redirect keeps queueId so the next request finds the same session handler.
		/// </summary>
		protected override DspResult RedirectToLogin()
		{
			return base.RedirectToAction("Login", new { queueId = QueueId });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return base.RedirectToAction("JobDetails", new { queueId = QueueId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return base.RedirectToAction("Jobs", new { queueId = QueueId });
		}

		[HttpGet]
		public DspResult Simu()
		{
			// The simulator page gets the login URL for the current queue.
			var model = new SimuViewModel()
			{
				SimulatorUrl = base.ActionUrl("Login", new { queueId = QueueId })
			};

			return base.View(model);
		}

	}
}
