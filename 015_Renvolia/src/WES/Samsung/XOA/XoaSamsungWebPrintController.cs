namespace Renvolia.WES.Samsung.XOA
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Diagnostics;
	using Renvolia.WES.Web;
	using Renvolia.WES.Web.Models;
	using Renvolia.WES.Java;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Hosting;

	/// <summary>Interface avec l'imprimante via le Web Print facilité par XOA</summary>
	[MvcController(ControllerName = "XoaWeb10", VirtualPath = "~/1.0/Web")]
	public class XoaSamsungWebPrintController : WesWebWebController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "XoaSamsungWebPrintController");

		/// <summary>
		/// Each header has a query fallback when absent or empty: "DeviceID" for the device and
		/// "UISessionID" for the session.
		/// </summary>
		public const string DEVICE_ID_HEADER = "X-WES-DeviceID";
		public const string SESSION_ID_HEADER = "X-WES-SessionID";

		public XoaSamsungWebPrintController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		/// <summary>Retourne (ou créer) le device handler pour une requête entrante</summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The header wins over the query. With neither present the request fails with
			// ArgumentException before any device lookup.
			string deviceId = this.Request.Headers.GetAsString(DEVICE_ID_HEADER);
			if (string.IsNullOrEmpty(deviceId))
			{ // fetch from query
				deviceId = this.Request.Params["DeviceID"];
				if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
			}
			else
			{
				// The header value may carry attributes. The "ID" attribute is taken, with the raw
				// header value passed as the default.
				deviceId = HttpHeader.GetTokenAttribute(deviceId, "ID", deviceId);
			}

			// find the device...
			var session = await WesJavaHelper.GetSessionHandler(this.Watchdoc, deviceId, this.Request.RemoteAddress, this.Cancellation);
			// Activity is recorded before the session check, so requests that are then rejected
			// still count as device activity.
			session.NotifyDeviceActivity(this.Request.VirtualUri, this.Request.RemoteAddress, this.Request.UserAgent, null, null);

			// check the session ID
			if (!CheckSession(session)) throw new InvalidOperationException("no user connected");

			// set the culture of the user/device, either from session, query, or the config
			string culture = session.Culture;
			// Only the "AUTO" culture is resolved per request. A query culture is written to both
			// the user token and the session, so later requests without the parameter keep it.
			if (String.Equals(culture, "AUTO", StringComparison.OrdinalIgnoreCase))
			{ // check the culture override in the query params
				culture = this.Request.QueryString["culture"];
				if (!String.IsNullOrEmpty(culture))
				{ // remember this culture as the session culture
					session.UserToken.Culture = culture;
					session.Culture = culture;
				}
				else
				{ // fetch from session
					culture = session.UserToken.Culture;
				}
			}
			// A non-AUTO session culture is used as is, and any query culture is ignored.
			this.Culture = culture;

			this.ViewData["OverridePrecision"] = session.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);

			// set the screen resolution we need to use
			if (String.IsNullOrEmpty(session.ScreenResolution))
			{
				// The resolution is fixed on the first request of the session, and a later
				// ScreenSize is ignored. The value becomes the body class and should match a
				// published style bundle suffix such as "wvga".
				string screenSize = this.Request.Params["ScreenSize"];
				if (String.IsNullOrEmpty(screenSize))
					screenSize = "wvga";
				session.ScreenResolution = screenSize;
			}
			this.ViewData["BodyClass"] = session.ScreenResolution;

			// tell the view which custom logo to use (it will fallback to default if the file don't exist..)
			this.ViewData["CustomLogo"] = session.WesInstance.CustomLogo;

			string domain = this.Request.Params["Domain"];
			if (!String.IsNullOrEmpty(domain))
			{
				this.ViewData["Domain"] = domain;
			}

			// The redirect helpers read this field, so they only work after GetSessionHandler has
			// completed.
			m_xoaSession = session;
			return session;
		}

		/// <summary>Redirige vers la page de login</summary>
		protected override DspResult RedirectToLogin()
		{
			return this.Unauthorized();
		}

		/// <summary>Redirige vers la page des détails d'un job</summary>
		protected override DspResult RedirectToJobDetails(string jobId)
		{
			// Device, session and domain are repeated in the query so the target page keeps the
			// same context.
			return RedirectToAction("JobDetails", new { id = jobId, deviceId = Queue.NetPodBoxId, UISessionID = m_xoaSession.CurrentSessionId, domain = base.Request.Params["Domain"] });
		}

		/// <summary>Redirige vers la page des jobs</summary>
		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction("Jobs", new { deviceId = Queue.NetPodBoxId, UISessionID = m_xoaSession.CurrentSessionId, domain = base.Request.Params["Domain"] });
		}

		/// <summary>
		/// The session ID comes from the header, else from "UISessionID". Missing and mismatched
		/// IDs both return false, and the caller then throws.
		/// </summary>
		private bool CheckSession(WesJavaSessionHandler session)
		{
			string prevSessionId = this.Request.Headers.GetAsString(SESSION_ID_HEADER);
			if (String.IsNullOrEmpty(prevSessionId))
			{
				prevSessionId = this.Request.Params["UISessionID"];
				if (String.IsNullOrEmpty(prevSessionId))
				{
					if (Sioux.IsError) Sioux.Error("Missing X-DSP-Session-Id header.");
					return false;
				}
			}

			// check that they are the same
			if (!String.Equals(session.CurrentSessionId.ToString(), prevSessionId, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsError) Sioux.Error("X-DSP-Session-Id differs from current session id.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// DeviceId is taken from the query only, so it is null in the view when the device ID came
		/// from the header.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// définition de la langpack sous la forme wes.<VIEW> 
			this.LangPack = "wes";

			this.ViewData["CostSettings"] = CostSettingsViewModel.Default(this.Watchdoc);
			this.ViewData["PriceSettings"] = PriceSettingsViewModel.Default(this.Watchdoc);
			this.ViewData["DeviceId"] = this.Request.Params["DeviceID"];
			this.ViewData["UISessionId"] = this.Request.Params["UISessionID"];

			return base.OnBeforeAction(args);
		}

		/// <summary>Récupéré de l'autre côté</summary>
		private WesJavaSessionHandler m_xoaSession;
	}

}
