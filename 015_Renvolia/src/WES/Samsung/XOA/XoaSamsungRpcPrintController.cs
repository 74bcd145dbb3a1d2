/*
 * Serves RPC calls from a device. Before each action it resolves the session handler from the
 * device id and the request's remote address. The session id sent by the caller must match the
 * handler's current session, and the device's activity is then recorded. Responses are forced to
 * use HTTP status codes. Logout asks the device's own web server to load the solution logout page
 * and then returns success.
 */
using Renvolia;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Renvolia.WES.Models;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Tools;
using Renvolia.Spooling;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Web;
using Renvolia.WES.Java;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.WES.Samsung.XOA
{
	[MvcController(ControllerName = "XoaRpc10", VirtualPath = "~/1.0/Rpc")]
	public class XoaSamsungRpcPrintController : WesWebRpcController
	{
		/// <summary>
		/// The header can carry an ID token attribute. Otherwise the whole header value is used as
		/// the id.
		/// </summary>
		public const string DEVICE_ID_HEADER = "X-WES-DeviceID";
		public const string SESSION_ID_HEADER = "X-WES-SessionID";

		public XoaSamsungRpcPrintController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// Il faut récupérer le GUID du device et trouver le WesJavaSessionHandler correspondant. L'IP de la requête doit elle aussi être celle du device.
			// En cas d'absence de l'un ou l'autre, lever une exception

			string? deviceIdHeader = this.Request.Headers.GetAsString(XoaSamsungRpcPrintController.DEVICE_ID_HEADER, default);
			string deviceId;
			if (String.IsNullOrEmpty(deviceIdHeader))
			{
				deviceId = this.Request.Params["DeviceID"];
				// The exception is thrown only when both the header and the DeviceID parameter are
				// empty.
				if (String.IsNullOrEmpty(deviceId)) throw new ArgumentException("Missing header", XoaSamsungRpcPrintController.DEVICE_ID_HEADER);
			}
			else
			{
				// If the header has an ID attribute, its value is used. Otherwise the raw header
				// value is passed as the default and becomes the id.
				deviceId = HttpHeader.GetTokenAttribute(deviceIdHeader, "ID", deviceIdHeader)!;
			}

			WesJavaSessionHandler session = await WesJavaHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Request.RemoteAddress, this.Cancellation);

			// A missing or mismatched session id throws instead of returning an error result.
			if (!CheckSession(session)) throw new InvalidOperationException("no user connected");

			// Activity is recorded only after the session check has passed.
			session.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			return session;
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// The flag is set before calling the base, so the base action handling already sees
			// it.
			this.m_useHttpStatusCode = true;

			return base.OnBeforeAction(args);
		}

		[HttpPost]
		public async Task<DspResult> Logout()
		{
			DumpJsonRequest();

			// Disconnect request from native solution (XOA Solution Logout)
			// Call the solution logout page to redirect us to the login page
			string remoteAddress = this.Request.RemoteAddress;

			// The URL is built from the caller's remote address, so the GET goes back to the
			// device itself. The response is ignored, and the client is disposed afterwards.
			using (var webCli = DspWebClient.Create(KTL.FormatHttpUrl(remoteAddress), null))
			{
				await webCli.GetAsync("/watchdocEmbeddedSolutions/logout.xoa", this.Cancellation);
			}

			DspHttpResult result = Success();
			DumpDspResponse(result);
			return result;
		}

		private bool CheckSession(WesJavaSessionHandler session)
		{
			// The header is preferred, and the UISessionID request parameter is the fallback.
			string? sessionIdHeader = this.Request.Headers.GetAsString(SESSION_ID_HEADER, default);
			string sessionId;
			if (String.IsNullOrEmpty(sessionIdHeader))
			{
				sessionId = this.Request.Params["UISessionID"];
				if (String.IsNullOrEmpty(sessionId))
				{
					if (Sioux.IsError) Sioux.Error("Missing X-DSP-Session-Id header.");
					return false;
				}
			}
			else
			{
				sessionId = sessionIdHeader;
			}

			// The comparison ignores case, so a GUID written in upper-case hex still matches its
			// lower-case form.
			if (!String.Equals(session.CurrentSessionId.ToString(), sessionId, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsError) Sioux.Error("X-DSP-Session-Id differs from current session id.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// This diagnostics sink writes only when error level is enabled, which is checked at each
		/// call.
		/// </summary>
		private static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("WES", "XoaSamsungRpcPrintController");
	}

}
