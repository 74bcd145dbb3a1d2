/*
 * Handles RPC calls from Ricoh devices under the 3.0 Rpc path by supplying the device-specific
 * parts that the base RPC controller needs. It resolves a session handler from the request's
 * device id and records the device's activity on it. After login it redirects to the Jobs action
 * of the Ricoh web controller, passing the queue's network id.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.WES.Ricoh.Sop;
using Renvolia.Web.Mvc;
using Sioux = Renvolia.Diagnostics.SiouxSink;
using WebController = Renvolia.WES.Ricoh.Sop.RicohSopWebController;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.Ricoh
{
	[MvcController(ControllerName = "RicohRpc30", VirtualPath = "~/3.0/Rpc")]
	public class RicohSopRpcController : Wes30RpcControllerBase
	{

		#region Constructors...

		private static readonly Sioux Sioux = new("WES", nameof(RicohSopRpcController));

		public RicohSopRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		#endregion

		#region Web specific [IMPLEMENTATION] ...

		/// <summary>
		/// Controller name that is combined with action names to build redirect URLs, as in
		/// OnAfterLogin.
		/// </summary>
		protected override string WebCtrl => "RicohWeb30";

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			const string DEVICE_ID = "deviceId";

			// The query or form value wins, and the first controller argument is the fallback, so
			// the id can also come from the route.
			string deviceId = Request.Params[DEVICE_ID] ?? (string) ControllerContext.Arguments[0];
			if (String.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentException("Missing parameter", "deviceIds");
			}

			string remoteAddress = Request.RemoteAddress;

			var (sessionHandler, errorMessage) = await RicohSopHelper.TryGetSessionHandler
			(
				Watchdoc,
				deviceId,
				this.Cancellation
			);

			// A null handler means the helper failed, so its error message is logged and then
			// thrown.
			if (sessionHandler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not retrieve sessionHandler due to: {errorMessage}");
				throw new InvalidOperationException(errorMessage);
			}

			//Context:
			//userContext can be invalid in this web call context.
			//e.g. if user left (logout) and a session WEB have not been updated since
			sessionHandler.NotifyDeviceActivity(Request.VirtualUri, remoteAddress, Request.UserAgent, null, null);
			return sessionHandler;
		}

		protected override object GetRoutingParams()
		{
			// If no queue is set, Network is null instead of throwing.
			return new { Network = Queue?.NetPodBoxId };
		}

		protected override Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			return Task.FromResult(new RpcCallResponse
			{
				Success = true,
				Action = RpcAction.Redirect,
				ActionParam = ActionUrl(nameof(WebController.Jobs), WebCtrl, new { Network = Queue.NetPodBoxId })
			});
		}

		#endregion

	}
}
