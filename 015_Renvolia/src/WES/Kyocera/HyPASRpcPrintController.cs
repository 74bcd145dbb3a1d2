using System;
using System.Net.Http;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.WES.Java;
using Renvolia.WES.Web;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Client;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using NodaTime;

namespace Renvolia.WES.Kyocera
{
	/// <summary>Contrôleur pour les interactions WES&lt;-->Device Kyocera</summary>
	[MvcController(ControllerName = "HyPASRpc10", VirtualPath = "~/1.0/Web")]
	internal class HyPASRpcPrintController : WesWebRpcV2Controller
	{

		/// <summary>Nom du header HTTP utilisé pour transmettre le numéro de série du device (Inconnu</summary>
		public const string DEVICE_ID_HEADER = "X-WES-DeviceID";
		/// <summary>Nom du header HTTP utilisé pour transmettre l'identifiant de session (login% / nonce)</summary>
		public const string SESSION_ID_HEADER = "X-WES-SessionID";

		/// <summary>Url de déconnexion du WES Admin</summary>
		public const string KyoceraLogoutUrl = "/WesKyocera/LogoutServlet?action=";

		/// <summary>Port du serveur lié à l'IP et au compte du device</summary>
		public const int KyoceraServletPort = 8080;

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "HyPASRpcPrintController");

		public HyPASRpcPrintController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		
		/// <summary>Charge l'état (de continuation) de la session courante basée en fonction de l'état actuelle sebnlé par la demande en court</summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The device serial is read from the X-WES-DeviceID header first, then from the
			// DeviceID request parameter. If both are missing or empty, the request fails with
			// ArgumentException.
			string headerValue = this.Request.Headers.GetAsString(DEVICE_ID_HEADER, null);

			string serialNumber;
			if (string.IsNullOrEmpty(headerValue))
			{ // try from params
				serialNumber = this.Request.Params["DeviceID"];
				if (string.IsNullOrEmpty(serialNumber))
				{ //header is awlways present :(
					throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
				}
			}
			else
			{ // ID="SerialNumber"
				
				// The header is expected as ID="serial". The whole header value is passed as the
				// third argument for a value without an ID attribute.
				serialNumber = HttpHeader.GetTokenAttribute(headerValue, "ID", headerValue);
			}

			var session = await WesJavaHelper.GetSessionHandler(this.Watchdoc, serialNumber, this.Request.RemoteAddress, this.Cancellation);

			// Device activity is recorded on every request that resolves a session.
			session.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent);

			return session;
		}

		/// <summary>
		/// X-WD-AUTH holds either a GUID or a nonce token. A GUID passes only if the session is a
		/// WesJavaSessionHandler with the same CurrentSessionId.
		/// </summary>
		public override async Task<bool> CheckLogin(DspWebRequest req, Renvolia.Authentication.Token token)
		{
			if (token == null)
			{
				return false;
			}

			string h = req.Headers.Get("X-WD-AUTH");
			if (string.IsNullOrEmpty(h))
			{
				return false;
			}

			if (Guid.TryParse(h, out Guid sessionId))
			{
				return this.WesSession is WesJavaSessionHandler javaSession && javaSession.CurrentSessionId == sessionId;
			}

			(string domain, string login, var when, bool expired) = this.WesSession.DecryptNonceToken(h);

			// The nonce age is measured from its own timestamp against SESSION_VALIDITY,
			// independent of the token.
			if (login != token.Name || domain != token.Domain || SystemClock.Instance.GetCurrentInstant() - when > Wes30RpcControllerBase.SESSION_VALIDITY)
			{

				// the nonce is for another session ...

				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Queue[{this.QueueId}] killing current session:{this.UserToken} because header was login={login},domain={domain},date={when}");
				}
				// On a mismatch the whole device session is ended, not just this request refused.
				await WesSession.EndCurrentSessionAsync(this.Cancellation);

				return false;
			}

			return true;
		}

		/// <summary>Déconnection du WES Admin</summary>
		[HttpPost]
		public async Task<DspResult> Logout()
		{
			// The logout call goes back to the address that sent this request, on the servlet
			// port.
			using var dspClient = DspWebClient.Create(this.Request.RemoteAddress, KyoceraServletPort, false);
			dspClient.SecureProtocols = WesSession.WesInstance.SslProtocols;

			var query = await dspClient.GetAsync(KyoceraLogoutUrl + "toLogin", new DspSettings.Get { }, this.Cancellation);
			if (!query.Response.IsSuccessStatusCode)
			{
				// The device's status code is passed through in the error result.
				return this.Error(new InvalidOperationException("could not perform logout"), query.Response.StatusCode);
			}

			return this.Success();
		}

	}
}
