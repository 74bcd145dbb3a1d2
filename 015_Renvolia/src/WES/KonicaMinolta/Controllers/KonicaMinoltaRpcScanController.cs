/*
 * Exposes an HTTP RPC endpoint for scanning on Konica Minolta devices, built on the shared scan
 * controller base. The session is found from a deviceId parameter or a queueId header. Supported
 * scan values come from the scan handler's cache, or from the device when the cache is empty.
 * StartScanning builds a start-job request whose upload target is a per-ticket WebDAV folder,
 * hands it to the handler in the background, and returns at once. Clients then poll JobStatus with
 * the ticket id to learn whether the job is pending, failed or succeeded.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.KonicaMinolta.Scan.Models;
using Renvolia.WES.Models;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.Controllers;
using Renvolia.WES.Scan.KonicaMinolta;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Renvolia.WES.KonicaMinolta.Controllers
{

	[MvcController(ControllerName = "KMScanRpc10", VirtualPath = "~/Scan/1.0/Rpc")]
	public class KonicaMinoltaRpcScanController : ScanRpcControllerBase
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", nameof(KonicaMinoltaRpcScanController));

		public KonicaMinoltaRpcScanController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}
		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The deviceId parameter takes precedence, and the queueId header is read only when it
			// is null or empty; if both are missing, the contract check rejects the request.
			var deviceId = Request.Params.AsString("deviceId");

			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = Request.Headers["queueId"];
			}
			Contract.NotNullOrEmpty(deviceId);
			return KMHelper.GetSessionHandler(Watchdoc, deviceId, Cancellation);
		}

		protected override Task<string> GetNewTicketId()
		{
			// Both the ticket id and the triggered scan go through KmOpenApiScanHandler, so any
			// other handler type fails here instead of later.
			var kmScnHandler = ScanHandler as KmOpenApiScanHandler ?? throw new InvalidOperationException("Could not instanciate KmScanHandler for queue " + QueueId);
			return Task.FromResult(kmScnHandler.GetNewTicketId());
		}

		protected override async Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
			var queue = Queue;
			// On a cache miss the device is queried with the Setup_4_10 function version and the
			// parsed result is cached, so later calls skip the device round trip.
			var supportedValues = ScanHandler.GetCachedSupportedValues(true);
			if (supportedValues == null)
			{
				// request to device
				var dev = new KmOpenApiDevice(queue, WesSession.WesInstance);
				var message = await dev.GetDeviceInfoAsync(KmFunctionVersion.Setup_4_10, Cancellation);
				supportedValues = KmScanSettings.ParseDeviceSupportedValues(message);
				ScanHandler.SetSupportedValuesCache(supportedValues);
			}
			return supportedValues;
		}

		protected override ConstraintSet GetConstraints()
		{
			// create ContraintSet from KmConstraints
			return new ConstraintSet(KmConstraintsHelper.GetKmConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
		}


		protected override string GetModelsNamespace()
		{
			return "Renvolia.WES.KonicaMinolta.Scan.Models";
		}

		protected override async Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettings, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string fileSimu = null)
		{
			var kmScnHandler = ScanHandler as KmOpenApiScanHandler;
			if (kmScnHandler == null)
			{
				throw new InvalidOperationException("Queue[" + QueueId + "] invalid scanHandler type. Expecting KMScanHandler but got " + ScanHandler.GetType().Name);
			}


			// The app id and number come from the queue configuration, and the panel session id
			// needs the session to be a KmOpenApiSessionHandler or the cast throws; the WebDAV
			// folder URL is built from the queue and ticket ids so each job uploads to its own
			// folder over SSL on the session's secure port.
			var settings = KmScanSettings.ToStartJobRequest(
				userSelectedSettings,
				appId: Queue.ConfigNode.GetString("netpod/km/openapi/status-scan/app-id"),
				appNb: (uint)Queue.ConfigNode.GetInt("netpod/km/openapi/status-scan/app-num"),
				panelSessionId: ((KmOpenApiSessionHandler)WesSession).PanelSessionId.ToString(),
				functionVersion: KmFunctionVersion.ScanWeb_4_10,
				webDavConfig: new WebDavConfiguration
				{
					Address = WesSession.WesInstance.ServerAddress,
					EnableSsl = true,
					Folder = KMHelper.WebDavApp.GenerateUrl("KMWebDavCtrl", QueueId, ticketId),
					Port = WesSession.SecurePort,
					Proxy = false
				},
				userName: WesSession.UserToken?.Name,
				title: userSelectedSettings.Get<string>(KmScanSettings.Tokens.Title, defaultValue: null),
				hashToken: hashToken);

			// The scan request is sent on a background task after a 300 ms pause and is not
			// awaited, so an exception thrown there does not reach this method.
			Task.Run(async () =>
			  {
				  await Task.Delay(300);
				  kmScnHandler.TriggerScanRequest(ticketId, settings);
			  }).Observed();


			// Only acceptance is reported here; ticket id and values stay null, and the job's
			// outcome is fetched through JobStatus.
			return (true, null, null, null);
		}

		[HttpPost]
		public DspResult JobStatus()
		{
			var callback = Request.Params.AsString("callback");


			var kmScnHandler = ScanHandler as KmOpenApiScanHandler;
			if (kmScnHandler == null)
			{
				throw new InvalidOperationException("Queue[" + QueueId + "] invalid scanHandler type. Expecting KMScanHandler but got " + ScanHandler.GetType().Name);
			}

			var originalContent = Request.GetBodyAsJson();
			// A missing or non-object body is rejected with 400, or with 200 when
			// m_useHttpStatusCode is false.
			if (originalContent == null || !originalContent.IsMap)
			{
				return Error(WesError.InvalidBody("expecting object..."), callback, m_useHttpStatusCode ? HttpStatusCode.BadRequest : HttpStatusCode.OK);
			}
			var content = originalContent.AsObject();

			string ticketId = content.Get<string>("TicketId");

			// A null response means no result yet: the status is RequestPending if the handler
			// still has the request pending, otherwise Unknown.
			var (response, isPending) = kmScnHandler.GetStartJobResponse(ticketId);


			if (response == null)
			{
				return WesJson(new
				{
					TicketId = ticketId,
					Status = isPending ? "RequestPending" : "Unknown",
					NextHashToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(UserToken?.Domain, UserToken?.Name) : null
				}, callback);
			}
			else if (response.HasFailed)
			{
				// The device's error code and message are carried into the WesError reason and
				// message; every branch issues a new nonce token only when backup security is
				// enabled.
				return WesJson(new
				{
					TicketId = ticketId,
					Status = "Failed",
					Error = new WesError
					{
						Code = WesErrorCode.InvalidOperation,
						Reason = response.ErrorCode.ToString(),
						Message = response.ErrorMessage,
					},
					NextHashToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(UserToken?.Domain, UserToken?.Name) : null
				}, callback);
			}
			else
			{
				return WesJson(new
				{
					TicketId = ticketId,
					Status = "Success",
					NextHashToken = WesSession.IsBackupSecurityEnabled ? WesSession.GenerateNonceToken(UserToken?.Domain, UserToken?.Name) : null
				}, callback);
			}

		}

	}

}
