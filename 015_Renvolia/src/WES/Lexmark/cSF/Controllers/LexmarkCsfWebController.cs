/*
 * Serves the pages and descriptor files a device loads. Before each action the DeviceId and
 * SessionId parameters go into ViewData, and a body CSS class is picked from the PanelFamilyID in
 * the user agent and cached on the session after first detection. GetSessionHandler resolves the
 * device session and keeps it in m_csfSession, which the jobs and job-details redirects read for
 * their sid value, so it must run before them. App aligns the signed-in user with the device's own
 * login, while Assets, the two icon actions and WebApp return fixed XML or embedded images.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using static Renvolia.Oem.Wes;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Lexmark.eSF;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Lexmark.cSF.Controllers
{
	[MvcController(ControllerName = "LexWeb20", VirtualPath = "~/2.0/Web")]
	public class LexmarkCsfWebController : WesWebWebController
	{

		/// <summary>
		/// Fallback body class for unlisted panel families and for requests where no class is
		/// known.
		/// </summary>
		public const string DefaultBodyClass = "A7";

		public LexmarkCsfWebController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		private WesJavaSessionHandler m_csfSession;

		protected override DspResult OnBeforeAction(object[] args)
		{
			// Set before base.OnBeforeAction so the flag is already in place when the base hook
			// runs.
			m_redirectWhenNoUser = false;
			ViewData["DeviceId"] = Request.Params["DeviceId"];
			ViewData["UISessionId"] = Request.Params["SessionId"];

			var result = base.OnBeforeAction(args);

			var userAgent = Request.UserAgent;

			// A class stored on the session by an earlier request is reused; detection runs only
			// while it is empty.
			var screen = WesSession.ScreenResolution;
			if (String.IsNullOrEmpty(screen))
			{
				var index = userAgent.IndexOf("PanelFamilyID", StringComparison.CurrentCulture);
				// Skips the 13 characters of PanelFamilyID plus one separator, so for
				// "PanelFamilyID=24" the two characters read are "24", which selects "A75".
				const int indexSize = 14;
				if (index > 0)
				{
					// Families with no case get DefaultBodyClass, and that choice is stored on the
					// session too.
					switch (userAgent.Substring(index + indexSize, 2))
					{
						case "16":
						case "17":
							screen = "A43";
							break;
						case "24":
							screen = "A75";
							break;
						case "25":
							screen = "A10";
							break;
						case "23":
						case "26":
							screen = "A435";
							break;
						default:
							screen = DefaultBodyClass;
							break;
					}
					WesSession.ScreenResolution = screen;
				}
			}
			// When the user agent has no PanelFamilyID, nothing is cached and the default class
			// applies to this request only.
			ViewData["BodyClass"] = screen ?? DefaultBodyClass;
			return result;
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			// The DeviceId query parameter is used when present; otherwise the first controller
			// argument is taken as a string.
			var dvcid = Request.Params["DeviceId"] ?? (string)ControllerContext.Arguments[0];
			if (string.IsNullOrEmpty(dvcid))
			{
				throw new ArgumentException("Missing parameter", "DeviceId");
			}
			var session = await WesJavaHelper.GetSessionHandler(Watchdoc, dvcid, Request.RemoteAddress, Cancellation);

			session.NotifyDeviceActivity(Request.VirtualUri, Request.RemoteAddress, Request.UserAgent, null, null);

			// Kept for the redirect helpers at the end, which need its CurrentSessionId.
			m_csfSession = session;

			return session;
		}

		[HttpGet("/App/{deviceId}")]
		public async Task<DspResult> App()
		{
			WesSession.Logger.DumpTextRequest(WesTraceLevel.All, Request);

			LexmarkDevice device = new LexmarkDevice(this.Queue, (EsfWesInstance)this.Instance);
			var sessionObject = await device.GetSessionObjectAsync(Cancellation);
			var devLogin = sessionObject?.Get<string>("Login");
			if (!string.IsNullOrEmpty(devLogin))
			{
				// When the device reports a login that differs from the current user, or no user
				// is signed in, the current session is ended and the device login is signed in
				// with LoginMode.login and no password; a sign-in error becomes an error result.
				if (this.UserToken == null || devLogin != this.UserToken.Name)
				{
					await WesSession.EndCurrentSessionAsync(Cancellation);
					var (_, error) = await WesSession.Login(LoginMode.login, devLogin, null, null, Request.RemoteAddress, Cancellation);
					if (error != null)
					{
						return Error(error.ToDotNetException());
					}
				}
			}
			// Without a device login the current user is kept and the call goes straight to the
			// jobs redirect.
			var result = RedirectToJobs();
			WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
			return result;
		}

		[HttpGet("/App/{deviceId}/AppData/Assets.xml")]
		public DspResult Assets()
		{
			// The two hrefs are relative paths answered by IconSDK5 and IconSDK4 below, each
			// listed for its own set of PanelFamilyID values.
			var result = DspResult.AsXml(@"<?xml version=""1.0"" encoding=""utf-8""?><Assets><HomeIcon href=""AppData/IconSDK5"" PanelFamilyID=""25,24,23""/><HomeIcon href=""AppData/IconSDK4"" PanelFamilyID=""19,18,17,16""/></Assets>");
			WesSession.Logger.DumpXmlResponse(WesTraceLevel.All, result, Request.Uri);
			return result;
		}

		[HttpGet("/App/{deviceId}/AppData/IconSDK5")]
		public DspResult IconSDK5()
		{
			Assembly currentAssembly = typeof(LexmarkCsfWebController).Assembly;
			// The name joins a fixed resource path with the OEM image prefix; a missing resource
			// yields NotFound rather than an exception.
			string resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot.Content.V20.Images." + Renvolia.Oem.Wes.Lexmark.CsfImagePrefix + "-128-W.png";

			using (Stream stream = currentAssembly.GetManifestResourceStream(resourceName))
			{
				DspResult result;

				if (stream == null) result = DspResult.NotFound; // No custom content defined
				else
				{
					// The buffer is sized from the stream length and filled in one read, then
					// served as PNG.
					byte[] buffer = new byte[stream.Length];
					stream.Read(buffer, 0, buffer.Length);
					result = DspResult.AsBinary(buffer, "image/png");
				}

				WesSession.Logger.DumpDspResponse(WesTraceLevel.All, result, Response);
				return result;
			}
		}

		[HttpGet("/App/{deviceId}/AppData/IconSDK4")]
		public DspResult IconSDK4()
		{
			Assembly currentAssembly = typeof(LexmarkCsfWebController).Assembly;
			// Same as IconSDK5 but for the -Small image.
			string resourceName = "Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot.Content.V20.Images." + Renvolia.Oem.Wes.Lexmark.CsfImagePrefix + "-128-W-Small.png";

			using (Stream stream = currentAssembly.GetManifestResourceStream(resourceName))
			{
				DspResult result;
				if (stream == null) result = DspResult.NotFound; // No custom content defined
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
			string solGuid = "D6D22FE5-FDF4-45DA-A3CD-28254B58B734";
			string solVersionString = "1.0.0";
			string minPlatVersion = "1.0.0";

			string solVersionBuild = "20160628000000";

			// Product Description (Optional) - can contain HTML along with elements...
			string webAppBrief = "";

			// Contact Info (Optional)...
			string webAppContactName = XmlEncoder.Encode(Queue.ContactName);
			// Contact fields come from the queue and are XML-encoded before being spliced in; the
			// solution id, version and build values are fixed.
			string webAppContactMail = XmlEncoder.Encode(Queue.ContactMail);
			string webAppContactPhone = XmlEncoder.Encode(Queue.ContactPhone);

			var result = DspResult.AsXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?><WebApp schema=""1.0""><Solution id=""" + solGuid + @""" version=""" + solVersionString + @""" build=""" + solVersionBuild + @"""/><WebAppPlatformRequirement version=""" + minPlatVersion + @"""/><OemId><Oem id=""0""/></OemId><Description><![CDATA[" + webAppBrief + @"]]></Description><ContactName>" + webAppContactName + @"</ContactName><ContactEmail>" + webAppContactMail + @"</ContactEmail><ContactPhone>" + webAppContactPhone + @"</ContactPhone></WebApp>");
			WesSession.Logger.DumpXmlResponse(WesTraceLevel.All, result, Request.Uri);
			return result;
		}

		protected override DspResult RedirectToLogin()
		{
			// Answers Forbidden instead of redirecting anywhere.
			return DspResult.Forbidden;
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			// Both redirects read m_csfSession, so they rely on GetSessionHandler having set it
			// during this request.
			return RedirectToAction(nameof(LexmarkCsfWebController.JobDetails), new { DeviceId = Queue.NetPodBoxId, sid = m_csfSession.CurrentSessionId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction(nameof(LexmarkCsfWebController.Jobs), new { DeviceId = Queue.NetPodBoxId, sid = m_csfSession.CurrentSessionId });
		}

	}
}
