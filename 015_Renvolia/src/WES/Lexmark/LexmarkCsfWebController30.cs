/*
 * Serves the device-facing pages and app metadata for Lexmark panels under ~/3.0/Web.
 * GetSessionHandler resolves the device session from a deviceId parameter or the first controller
 * argument, records device activity, and picks a CSS body class for the panel. The class is cached
 * on the session, so the user agent is parsed again only until a known panel family has been seen.
 * Assets.xml lists home icons whose relative hrefs point at the IconSDK5 and IconSDK4 actions, and
 * WebApp.xml returns the app manifest. App sends an authenticated user to the job list, and Scan
 * renders the scan login view.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.WES.Java;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Scan;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Web.V30.Models;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;

namespace Renvolia.WES.Lexmark
{
	[MvcController(ControllerName = "LexWeb30", VirtualPath = "~/3.0/Web")]
	public class LexmarkCsfWebController30 : Wes30WebControllerBase
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "LexCsfWebCtrl30");
		/// <summary>
		/// Used when the panel family code is not recognised, and also when neither the session nor
		/// the user agent gave any class.
		/// </summary>
		public const string DefaultBodyClass = "A7";
		public LexmarkCsfWebController30(WatchdocContext watchdoc)
		: base(watchdoc)
		{
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// A deviceId query parameter takes precedence over the first controller argument.
			string id = Request.Params["deviceId"] ?? (string)ControllerContext.Arguments[0];

			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Missing parameter", "DeviceId");
			}

			var session = await WesJavaHelper.GetSessionHandler(Watchdoc, id, Request.RemoteAddress, Cancellation);
			session.NotifyDeviceActivity(Request.VirtualUri, Request.RemoteAddress, Request.UserAgent, null, null);


			var userAgent = Request.UserAgent;
			// A resolution already stored on the session is reused, so the user agent is not
			// parsed again once a class has been cached.
			var bodyClass = session.ScreenResolution;

			if (string.IsNullOrEmpty(bodyClass))
			{
				// Check for PanelFamilyID in user agent
				var familyIndex = userAgent.IndexOf("PanelFamilyID", StringComparison.CurrentCulture);
				if (familyIndex > 0)
				{
					// Skips the 13 characters of the marker and one separator, then reads two
					// digits: for "PanelFamilyID=25" this yields "25". The user agent must have at
					// least two characters after the separator, or Substring throws.
					var familyId = userAgent.Substring(familyIndex + 14, 2);
					switch (familyId)
					{
						case "16": // 640x480
						case "17":
							bodyClass = "A43";
							break;
						case "24": // 800x600
							bodyClass = "A75";
							break;
						case "25": // 1024x768
							bodyClass = "A10";
							break;
						case "23": // 1280x720(sic)
						case "26":
							bodyClass = "A435";
							break;
						default:
							bodyClass = DefaultBodyClass;
							break;
					}

					// The class is cached only when a family marker was found; otherwise the next
					// request parses the user agent again.
					session.ScreenResolution = bodyClass;
				}
			}

			ViewData["BodyClass"] = bodyClass ?? DefaultBodyClass;

			m_deviceId = id;

			return session;
		}


		[HttpGet("/App/{deviceId}")]
		public DspResult App()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			var device = new LexmarkDevice(this.Queue, (EsfWesInstance) this.Instance);
			// Without a user token the device gets 401; otherwise the response is the redirect
			// built by RedirectToJobs.
			if (UserToken == null)
			{
				return DspResult.Unauthorized;
			}

			var result = RedirectToJobs(null);
			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
			return result;
		}

		/// <summary>
		/// Binds each home icon to a set of panel family IDs. The relative hrefs resolve to the
		/// IconSDK5 and IconSDK4 actions of this controller.
		/// </summary>
		[HttpGet("/App/{deviceId}/AppData/Assets.xml")]
		public DspResult Assets()
		{
			// Note: PanelFamilyId can be found at http://localhost/queues/jobs/_files/skin/PanelAllowlist.xml
			var result = DspResult.AsXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Assets><HomeIcon href=\"AppData/IconSDK5\" PanelFamilyID=\"25,24,23\"/><HomeIcon href=\"AppData/IconSDK4\" PanelFamilyID=\"19,18,17,16\"/></Assets>");
			WesSession.Logger.DumpXmlResponse(WesTraceLevel.All, result, Request.Uri);

			return result;
		}

		[HttpGet("/App/{deviceId}/AppData/IconSDK5")]
		// Large icon
		public DspResult IconSDK5()
		{
			// The PNG is an embedded resource in the assembly of the cSF web controller, named
			// from a fixed namespace plus the OEM image prefix. A missing resource yields a 404
			// result rather than an exception.
			Assembly assembly = typeof(Renvolia.WES.Lexmark.cSF.Controllers.LexmarkCsfWebController).Assembly;
			string resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot.Content.V20.Images." + Renvolia.Oem.Wes.Lexmark.CsfImagePrefix + "-128-W.png";
			using (var stream = assembly.GetManifestResourceStream(resourceName))
			{
				DspResult result;
				if (stream == null)
				{
					result = DspResult.NotFound;
				}
				else
				{
					byte[] buffer = new byte[stream.Length];
					stream.Read(buffer, 0, buffer.Length);
					result = DspResult.AsBinary(buffer, "image/png");
				}

				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
		}

		[HttpGet("/App/{deviceId}/AppData/IconSDK4")]
		// Small icon
		public DspResult IconSDK4()
		{
			Assembly assembly = typeof(Renvolia.WES.Lexmark.cSF.Controllers.LexmarkCsfWebController).Assembly;
			// Same lookup as IconSDK5, but for the image whose name ends in -Small.
			string resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot.Content.V20.Images." + Renvolia.Oem.Wes.Lexmark.CsfImagePrefix + "-128-W-Small.png";
			using (var stream = assembly.GetManifestResourceStream(resourceName))
			{

				DspResult result;
				if (stream == null)
				{
					result = DspResult.NotFound;
				}
				else
				{
					byte[] buffer = new byte[stream.Length];
					stream.Read(buffer, 0, buffer.Length);
					result = DspResult.AsBinary(buffer, "image/png");
				}

				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
		}

		[HttpGet("/App/{deviceId}/AppData/WebApp.xml")]
		public DspResult WebApp()
		{

			string Id         = "D6D22FE5-FDF4-45DA-A3CD-28254B58B734";
			string Version    = "1.0.0";
			string SdkVersion = "1.0.0";
			string Build      = "20160628000000";
			string Desc       = "";

			// Queue contact fields are XML-encoded because they are concatenated straight into
			// element text.
			string contactName  = XmlEncoder.Encode(Queue.ContactName);
			string contactEmail = XmlEncoder.Encode(Queue.ContactMail);
			string contactPhone = XmlEncoder.Encode(Queue.ContactPhone);

			StringBuilder resp = new StringBuilder();
			resp.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?><WebApp schema=\"1.0\">")
				.Append("<Solution id=\"" + Id + "\" version=\"" + Version + "\" build=\"" + Build + "\"/>")
				.Append("<WebAppPlatformRequirement version=\"" + SdkVersion + "\"/>")
				.Append("<OemId>");

			// Every defined LexmarkOem value is advertised. When misc/oem-code is enabled in the
			// instance config, its code is added too, and the set keeps each id only once.
			var oemId = Enum.GetValues(typeof(LexmarkOem)).Cast<int>().ToHashSet();
			if (Instance?.ConfigNode.GetBoolean("misc/oem-code/enabled", false) == true)
			{
				var currentOemId = Instance.ConfigNode.GetInt("misc/oem-code/code");
				if (currentOemId.HasValue && !oemId.Contains(currentOemId.Value))
					oemId.Add(currentOemId.Value);
			}

			foreach(var o in oemId)
				resp.Append($"<Oem id=\"{o}\"/>");

			// The description sits inside CDATA, so markup characters in it need no escaping.
			resp.Append("</OemId><Description><![CDATA[" + Desc + "]]></Description>")
				.Append("<ContactName>" + contactName + "</ContactName>")
				.Append("<ContactEmail>" + contactEmail + "</ContactEmail>")
				.Append("<ContactPhone>" + contactPhone + "</ContactPhone>")
				.Append("</WebApp>");
			
			var resulty = DspResult.AsXml(resp.ToString());
			WesSession.Logger.DumpXmlResponse(WesTraceLevel.All, resulty, Request.Uri);

			return resulty;
		}

		[HttpGet]
		public DspResult Scan()
		{
			if (Sioux.IsProfile) Sioux.Profile("Login view called by device (ip : " + Request.RemoteAddress + ")");

			// If Nonce enabled, generate nonce and store it
			if (WesSession.IsBackupSecurityEnabled && WesSession.IsUserConnected)
			{
				// A nonce token for the connected user is handed to the view only when backup
				// security is enabled and a user is connected.
				ViewData["Nonce"] = WesSession.GenerateNonceToken(UserToken.Domain, UserToken.Name, null, true);
			}
			ViewData["NoJQuery"] = Request.Params.AsBoolean("NoJQuery", false);

			ViewData["DefaultDisplayMode"]          = WesSession.WesInstance.ConfigNode.GetInt("scan/display-settings/default-display-mode", 0).ToString();
			// Lower-casing makes the view receive "true" or "false" rather than .NET's "True" or
			// "False".
			ViewData["AllowDisplayModeSwitching"]   = WesSession.WesInstance.ConfigNode.GetBoolean("scan/display-settings/allow-display-mode-switching", false).ToString().ToLower();

			// The scan page reuses the PUK login model and passes any error query parameter
			// through to it.
			var result = View(ViewNamesGenerator.Scan, GetLoginViewModel(LoginPage.LoginPUK, Request.Params["error"]));
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, result, Response);
			return result;
		}



	}
}
