using System;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.WES.Java;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Models;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Lexmark
{

	[MvcController(ControllerName = "LexRpc30", VirtualPath = "~/3.0/Rpc")]
	public class LexmarkCsfRpcController30 : Wes30RpcControllerBase
	{	
		private const string DEVICE_ID_HEADER = "X-WES-DeviceID";
		private const string SESSION_ID_HEADER = "X-WES-SessionID";

		public LexmarkCsfRpcController30(WatchdocContext watchdoc)
			:base(watchdoc)
		{			
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The device header takes priority. The "deviceID" request parameter is used only when
			// the header is missing or empty.
			var h = Request.Headers.GetAsString(DEVICE_ID_HEADER, null);

			string deviceId;
			if(string.IsNullOrEmpty(h))
			{
				deviceId = Request.Params["deviceID"];
				if(string.IsNullOrEmpty(deviceId))
					throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
			}
			else
			{
				// When the header has no "ID" attribute, the whole header value is used as the
				// device id.
				deviceId = HttpHeader.GetTokenAttribute(h, "ID", h);
			}

			var session = await WesJavaHelper.GetSessionHandler(Watchdoc, deviceId, Request.RemoteAddress, Cancellation);
			session.NotifyDeviceActivity(Request.VirtualUri, Request.RemoteAddress, Request.UserAgent, null, null);

			return session;
		}

		internal override async Task<bool> CheckLogin(DspWebRequest req, Token token)
		{
			var device = new LexmarkDevice(this.Queue, (WesJavaInstance) this.Instance);
			var obj = await device.GetSessionObjectAsync(Cancellation);
			// With no session object on the device, the login check fails.
			if (obj == null)
				return false;

			var sessionId = obj.Get<string>("SessionId");
			if (string.IsNullOrEmpty(sessionId))
			{
				//in this case we have logged the session but not the user. Lets check the session login.
				var l = obj.Get<string>("Login");
				// A session without an id matches on login name only; the domain is not compared
				// here. It also fails when no token is given.
				if(string.IsNullOrEmpty(l) || token?.Name != l)
					return false;

				return true;
			}

			//extract user login from session.

			//the expected session login is using a nonce token, inject as is.
			var (domain, login, _, _) = WesSession.DecryptNonceToken(sessionId);
			if (string.IsNullOrEmpty(login))
				return false;
			
			// When a token is supplied, both its domain and its name must equal the values held in
			// the nonce.
			if (token != null)
			{
				//value is expected to be trustable, stop
				return token.Domain == domain && token.Name == login;
			}

			//this is not an authentication, trusting the lookup.
			var (r, e) = await WesSession.Login(LoginMode.login, login, null, domain, Request.RemoteAddress, Cancellation);
			// With no token, success needs a user result and no error from the lookup login.
			return r != null && e == null;
		}
		protected override Object GetRoutingParams()
		{
			// The box id is null when there is no session or queue.
			return new { netpodBoxId = WesSession?.Queue?.NetPodBoxId };
		}

		protected override Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			//at this point we've asked for a userlogin so, we may be alowed to navigate to the Job.
			return Task.FromResult(new RpcCallResponse() 
			{
				Success = true,
				Action = RpcAction.Redirect,
				ActionParam = ActionUrl("Jobs", "LexWeb30", new { deviceId = QueueId })
			});
		}

	}
}
