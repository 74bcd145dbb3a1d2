/*
 * Serves the Konica Minolta RPC endpoints under the 3.0 route and reuses the shared WES 3.0 RPC
 * base for everything it does not override. The device session handler is found from a deviceId
 * request parameter, with a queueId header as the fallback. After a user login it opens a Watchdoc
 * session and logs that session in on the device. Logout does the reverse: it first logs the user
 * out of the device's authentication application and then ends the Watchdoc session. Billing code
 * selection just reports success.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using static Renvolia.Oem.Wes.OpenApi;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Reporting;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.KonicaMinolta.OpenAPI.JobMgnt;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Watchdoc;
using System.Collections.Generic;
using Renvolia.Printing;
using Renvolia.Watchdoc.Instances;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.Controllers
{
    [MvcController(ControllerName = "KMRpc30", VirtualPath = "~/3.0/Rpc")]
    public class KonicaMinoltaRpcController30 : Wes30RpcControllerBase
    {
		protected override string WebCtrl
		{
			get { return "KMWeb30"; }		//Contoller name of the Konica framework web controller
		}

		private readonly SiouxSink Sioux = new SiouxSink("WES", nameof(KonicaMinoltaRpcController30));

		public KonicaMinoltaRpcController30(WatchdocContext watchdoc)
			: base(watchdoc)
		{
			m_useHttpStatusCode	= true;
		}


		/// <summary>
		/// The anonymous object carries only queueId, so routing built from these params identifies
		/// the device by its queue alone.
		/// </summary>
		protected override object GetRoutingParams()
		{
			return new
			{
				queueId = QueueId
			};
		}

		/// <summary>
		/// This method retrieves the session handler of the device identified by the request.
		///
		/// </summary>
		/// <returns>The WesDeviceSessionHandler of the device.</returns>
		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
	    {
		    // A non-empty deviceId parameter wins; the queueId header is read only when the
		    // parameter is missing or empty.
		    string deviceId = Request.Params.AsString("deviceId", null, false);
		    if (string.IsNullOrEmpty(deviceId)) deviceId = Request.Headers["queueId"];

			// If both sources are empty, the contract fails here and KMHelper is never called.
			Contract.NotNullOrEmpty(deviceId, nameof(deviceId));

		    return KMHelper.GetSessionHandler(Watchdoc, deviceId, Cancellation);
	    }
		
		protected override async Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
        {
            // A session cannot be opened without a user, so a missing token is an error that names
            // the queue.
            if(UserToken == null)
            {
                throw new InvalidOperationException("Queue[" + QueueId + "] OnAfterLogin called with an empty userToken");
            }
            
            //Create a new session.
            WesActiveSession currentSession = await WesSession.Context.WesActiveSessionManager.AddNewSession(QueueId, UserToken, Cancellation, true);

            // A null session is logged as a warning and thrown, so no device login is attempted
            // without a session Id.
            if (currentSession == null)
            {
                if (Sioux.IsWarning) Sioux.Warning("Error while opening session, output session is null...");
                throw new InvalidOperationException("Could not open session...");
            }

            if (Sioux.IsDebug) Sioux.Debug($"Queue[{QueueId}] Using session[{currentSession.Id}] for user {UserToken.Name}");
            
            var su = new KmOpenApiSessionController(WesSession);
            // The device login is tied to the new session's Id, waits at most 30 seconds, and
            // honours the request's cancellation.
            await su.LoginAsync(currentSession.Id, timeout: TimeSpan.FromSeconds(30), Cancellation);

            return new RpcCallResponse { Success = true, Action = RpcAction.DoNothing };
		}
		
		/// <summary>
		/// Log Out the user from the device and close Watchdoc session
		/// </summary>
		[HttpGetOrPost]
		public async Task<DspResult> Logout()
		{
            var device = new KmOpenApiDevice(WesSession.Queue, WesSession.WesInstance);

            // When the queue configuration lacks these entries, the application number defaults to
            // -1 and the application id to AuthAppId.
            int appNo = WesSession.Queue.ConfigNode.GetInt("netpod/km/openapi/status-auth/app-num", -1);
            string appId = WesSession.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/app-id", AuthAppId);

            // Check openApiVersion to use the same API Version than request
            Version openApiVersion = null;
            string openApiVersionStr = WesSession.Queue.ConfigNode.GetString("netpod/km/openapi/status-auth/openapi-version", null);
            // The configured version is used only if it parses, e.g. "4.2" gives Major 4, Minor 2.
            // An empty or unparsable value makes the code ask the device for its OpenAPI version
            // instead.
            if (string.IsNullOrEmpty(openApiVersionStr) || !System.Version.TryParse(openApiVersionStr, out openApiVersion))
            {
                var (ver, _) = await device.GetOpenAPIVersionAsync(Cancellation);
                openApiVersion = ver;
            }

            // The device logout runs before the Watchdoc session is ended, so an exception thrown
            // here leaves that session open.
            await device.ExtUserLogoutAsync(new KmFunctionVersion(KmApplicationType.Authentication, openApiVersion.Major, openApiVersion.Minor, null), appNo, appId, Cancellation);
            await WesSession.EndCurrentSessionAsync(Cancellation);

            return Success();
		}

		/// <summary>
		/// Billing code selection needs no device action here, so a successful response is returned
		/// at once.
		/// </summary>
		protected override Task<RpcCallResponse> OnAfterBillingCodeSelection()
		{
			return Task.FromResult(new RpcCallResponse {Success = true});
			
		}
    }
}
