/*
 * Serves device web pages and a logo image, and builds the device session each request runs under.
 * GetSessionHandler reads the device id from a header or request parameter and fetches the
 * session. Unless the action allows anonymous access, it checks the user through CheckSession. It
 * then settles culture and screen size and fills ViewData and the m_deviceId, m_sessionId and
 * m_kyoceraHost fields. The redirect overrides read fields that only GetSessionHandler sets, so
 * they carry values only after it has run for the request.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Java;
using Renvolia.WES.Web;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Security;
using NodaTime;
using System.IO;


namespace Renvolia.WES.Kyocera
{
	[MvcController(ControllerName = "HyPASWeb10", VirtualPath = "~/1.0/Web")]
	public class HyPASWebPrintController : WesWebWebController
	{
		// ReSharper disable once InconsistentNaming
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "HyPASWebPrintController");

		public HyPASWebPrintController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		public const string DeviceIDHeader = "X-WES-DeviceID";

		public const string SessionIDHeader = "X-WES-SessionID";

		private string m_sessionId;

		private string m_deviceId;

		private string m_kyoceraHost;

		#region Logo file

		[HttpGet, AllowAnonymous]
		public DspResult Logo()
		{
			// Uses the configured "logo-path" and falls back to the built-in logo when that file
			// is missing; 404 is returned only when both files are missing.
			string logoPath = PathEnv.MapPath(this.Instance.ConfigNode.GetString("logo-path", "./Images/Embedded/Logo/Logo.png"));
			if (!File.Exists(logoPath))
			{
				Sioux.Warning("Missing custom logo file '" + logoPath + "' for WES Kyocera device " + this.WesSession.QueueId + " at " + this.Request.RemoteAddress);
				logoPath = PathEnv.MapPath("./Images/Embedded/Logo/Logo.png");
				if (!File.Exists(logoPath))
				{
					Sioux.Warning("Missing custom logo file '" + logoPath + "' for WES Kyocera device " + this.WesSession.QueueId + " at " + this.Request.RemoteAddress);
					return this.NotFound();
				}
			}

			// The check skips building the message string when profile logging is off.
			if (Sioux.IsProfile)
			{
				Sioux.Profile("Returning custom logo image '" + logoPath + "' to WES Kyocera device " + this.WesSession.QueueId + " at " + this.Request.RemoteAddress);
			}

			return new DspFileResult(logoPath, "image/png");
		}

		#endregion

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string id = this.Request.Headers.GetAsString(DeviceIDHeader);

			// KO-3387 : Device Id inside a header
			if (string.IsNullOrEmpty(id))
			{
				// Without the header, the "DeviceId" request parameter is used; when both are
				// empty the ArgumentException names the header.
				id = this.Request.Params["DeviceId"];
				if (string.IsNullOrEmpty(id))
				{
					throw new ArgumentException("Missing header", DeviceIDHeader);
				}
			}
			else
			{
				// The header value may carry attributes; the "ID" attribute is taken, or the whole
				// header value when there is none.
				id = HttpHeader.GetTokenAttribute(id, "ID", id);
			}

			// Anonymous actions skip CheckSession, so they get a session even when no user is
			// connected.
			bool anonymousAccess = base.Action.SecurityMode == MvcSecurityMode.AllowAnonymous;
			var session = await Renvolia.WES.Java.WesJavaHelper.GetSessionHandler(this.Watchdoc, id, this.Request.RemoteAddress, this.Cancellation);

			// Activity is recorded before the user check, so it is noted even when that check then
			// throws.
			session.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent);

			// KO-2097 : cannot be annonymous until UserToken sent by the printer is correctly configured !
			if (!anonymousAccess && !await CheckSession(session))
			{
				throw new InvalidOperationException(@"No user connected");
			}

			// überrule Culture?
			string culture = session.Culture;
			// With "AUTO", a "culture" query value wins and is written to the session and token;
			// otherwise the token's culture is used; with neither, the culture stays "AUTO".
			if (string.Equals(culture, "AUTO", StringComparison.OrdinalIgnoreCase))
			{
				// Only the WES can provide us a user culture
				culture = this.Request.QueryString["culture"];
				if (!string.IsNullOrEmpty(culture))
				{
					if (session.UserToken != null)
						session.UserToken.Culture = culture;
					session.Culture = culture;
				}
				else if (session.UserToken != null)
				{
					culture = session.UserToken.Culture;
				}
			}
			this.Culture = culture;

			ViewData["OverridePrecision"] = session.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);

			// Once set, the resolution sticks on the session; "480x272" is used only when the
			// request gives no ScreenSize.
			if (string.IsNullOrEmpty(session.ScreenResolution))
			{
				// DeviceContext not set or user does not have a WesSession
				// Save a valid ScreenSize if any.
				string screenSize = this.Request.Params["ScreenSize"];
				if (string.IsNullOrEmpty(screenSize))
					screenSize = "480x272";
				session.ScreenResolution = screenSize;
			}

			this.ViewData["BodyClass"] = session.ScreenResolution;
			// Read from the parameter, not the header, so this is empty when the id came only from
			// the header, and the logo URL then has no device id.
			m_deviceId = this.Request.Params["DeviceId"];
			if (!String.IsNullOrEmpty(m_deviceId))
				this.ViewData["DeviceId"] = m_deviceId;
			
			m_sessionId = this.Request.Params["UISessionId"];
			if (!String.IsNullOrEmpty(m_sessionId))
				this.ViewData["UISessionId"] = m_sessionId;

			if (!String.IsNullOrEmpty(this.Response.RemoteAddress))
			{
				m_kyoceraHost = this.Response.RemoteAddress;
				this.ViewData["KyoceraHost"] = m_kyoceraHost;
			}
			// Custom logo
			this.ViewData["LogoUrl"] = this.ActionUrl("Logo", new { deviceid = m_deviceId });

			// The nonce is the same UISessionID value that CheckSession validates.
			this.ViewData["Nonce"] = this.Request.Params.Get("UISessionID");

			return session;
		}

		protected override DspResult RedirectToLogin()
		{
			return base.Redirect(UrlEncoding.EncodeUri(this.Request.Host + ":8080/WesKyocera/LogoutServlet", null));
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			// Carrying the device id and UI session id lets the next request resolve the session
			// and pass CheckSession again.
			return this.RedirectToAction("JobDetails", new { id = jobId, deviceid = m_deviceId, UISessionId = m_sessionId });
		}

		protected override DspResult RedirectToJobs()
		{
			return this.RedirectToAction("Jobs", new { deviceid = m_deviceId, UISessionId = m_sessionId });
		}

		/// <summary>
		/// Validate nonce "protected by AES in CBC mode... and signed by an HMAC to check whether Nonce is correct" and the Session 
		/// </summary>
		/// <returns></returns>
		private async Task<bool> CheckSession(WesJavaSessionHandler session)
		{
			// A missing user or a missing UISessionID fails the check.
			if (!session.IsUserConnected)
			{
				return false;
			}

			Token token = session.UserToken;

			string nonceToken = this.Request.Params.Get("UISessionID");
			if (string.IsNullOrEmpty(nonceToken))
			{
				return false;
			}

			Guid sid;
			// A GUID-form value passes only when it equals the session's current id.
			if (Guid.TryParse(nonceToken, out sid))
			{
				return session.CurrentSessionId == sid;
			}

			(string domain, string login, Instant date, bool result) = session.DecryptNonceToken(nonceToken);

			// A token for another domain or login, or one older than SESSION_VALIDITY, ends the
			// whole session so later requests must log in again.
			if (domain != token.Domain || login != token.Name || (SystemClock.Instance.GetCurrentInstant() - date) > Wes30RpcControllerBase.SESSION_VALIDITY)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(
						string.Format(
							"Queue[{0}] killing current session:{1} because header was " +
								"login={2}," +
								"domain={3}," +
								"date={4}",
							this.QueueId, this.UserToken, login, domain, date
						)
					);
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
				return false;
			}
			return true;
		}
	}
}
