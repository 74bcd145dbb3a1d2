/*
 * RPC controller for the WES 3.0 simulator. It finds the device session from the deviceId
 * parameter, falling back to the queueId header. After a successful login it redirects to the job
 * list, or to the app chooser when scanning is enabled, and sets a WESAuth cookie that holds a
 * nonce token. CheckLogin later reads the auth cookie back to accept or refuse a login.
 */
using System;
using System.Threading.Tasks;
using System.Web.UI;
using NodaTime;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Logging;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;

namespace Renvolia.WES.Simulator30.Controllers
{
	[MvcController(ControllerName = "SimuRpc30", VirtualPath = "~/Rpc")]
	public class Simulator30RpcController : Wes30RpcControllerBase
	{
		/// <summary>
		/// Must match the ControllerName of Simulator30WebController so that the redirect URLs
		/// built here point at the simulator pages.
		/// </summary>
		protected override string WebCtrl
		{
			get
			{
				return "SimuWeb30";
			}
		}

		private readonly SiouxSink Sioux = new SiouxSink("WES", nameof(Simulator30RpcController));
		public Simulator30RpcController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string deviceId = Request.Params.AsString("deviceId");
			if (string.IsNullOrEmpty(deviceId))
			{
				// The fallback header here is "queueId", while the web controller falls back to a
				// "deviceId" header.
				deviceId = Request.Headers["queueId"];
			}
			Contract.NotNullOrEmpty(deviceId, "deviceId");

			if (Sioux.IsProfile)
				Sioux.Profile($"Received request from queue with Id[{deviceId}], trying to match it...");

			return Simulator30Helper.GetSessionHandler(this.Watchdoc, deviceId, Cancellation);
		}

		protected override object GetRoutingParams()
		{
			// Gives a null deviceId when there is no session yet.
			return new { deviceId = WesSession?.QueueId };
		}


		protected override Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			// When scanning is enabled, the user goes to ChoseApp to pick scan or print; otherwise
			// straight to Jobs.
			string urlToRedirect = !Instance.IsWesScanEnabled ? ActionUrl("Jobs", WebCtrl, new { deviceId = QueueId }) : ActionUrl("ChoseApp", WebCtrl, new { deviceId = QueueId });
			RpcCallResponse response = new RpcCallResponse
			{
				Success = true,
				Action = RpcAction.Redirect,
				ActionParam = urlToRedirect,
				SetHeaders = new System.Collections.Generic.List<HttpHeader>
				{
					new HttpHeader("Set-Cookie", $"WESAuth={WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true)}; Expires={HttpParser.ToRfc1123Date(DateTimeOffset.UtcNow + TimeSpan.FromHours(2))}")
				}
			};

			return Task.FromResult(response);
		}

		public override Task<DspResult> AdminLogin()
		{
			string urlToRedirect = ActionUrl("Jobs", WebCtrl, new { deviceId = QueueId });
			// Answers with an anonymous JSON object whose Success is the string "Success" rather
			// than a bool as in RpcCallResponse.
			return Task.FromResult<DspResult>(WesJson(new { Success = "Success", Action = "Redirect", ActionParam = urlToRedirect }));
		}


		protected override Task<RpcCallResponse> OnAfterBillingCodeSelection()
		{
			// Success with no action, so the client gets no redirect.
			RpcCallResponse response = new RpcCallResponse { Success = true };
			return Task.FromResult(response);
		}

		/// <summary>
		/// Login holds only when the cookie is present, its hash checks out, the nonce is no older
		/// than SESSION_VALIDITY, and the decrypted domain and name both equal the token's. A null
		/// token always fails.
		/// </summary>
		internal override Task<bool> CheckLogin(DspWebRequest req, Token token)
		{
			string nonce = req.Cookies[AUTH_COOKIE_NAME];
			if(String.IsNullOrEmpty(nonce))
				return Task.FromResult(false);

			var (domain, name, validity, isHashValid) = WesSession.DecryptNonceToken(nonce);

			if (!isHashValid)
				return Task.FromResult(false);

			if (SystemClock.Instance.GetCurrentInstant() - validity > SESSION_VALIDITY)
				return Task.FromResult(false);

			if (token != null)
			{
				return Task.FromResult(token.Domain == domain && token.Name == name);
			}
			return Task.FromResult(false);

		}
	}
}
