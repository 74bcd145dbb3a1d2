/*
 * Serves the web pages that a Xerox EIP device opens for one print queue, reached under a path
 * that carries the queue id. GetSessionHandler finds the queue from the route arguments, keeps its
 * Xerox session handler in m_eipSession and fills ViewData with config flags, the logo and a
 * screen-size class. The actions then build the login page, the service label and description, the
 * service icon, and the redirects. RedirectToJobs(string) reads m_eipSession, so GetSessionHandler
 * must have run first in the same request. Both OnBeforeAction and GetSessionHandler write
 * BodyClass, and whichever runs last sets the value.
 */
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Web;
using Renvolia.WES.Web.Models;
using Renvolia.WES.Xerox.EIP.Models;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using System;
using System.Threading.Tasks;

namespace Renvolia.WES.Xerox.EIP
{
	[MvcController(ControllerName = "EipWeb20", VirtualPath = "~/2.0/{queueId}/Web")]
	public class EipWeb20Controller : WesWebWebController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EipWeb20Controller");

		/// <summary>
		/// Set only by GetSessionHandler and null until it runs.
		/// </summary>
		private XeroxEipSessionHandler m_eipSession;

		/// <summary>
		/// Cached for this controller instance and rebuilt by Icon when the custom images path
		/// changes.
		/// </summary>
		public WesImagesManager IconsImageManager { get; private set; }

		#region Constructors...

		public EipWeb20Controller(WatchdocContext watchdoc) : base(watchdoc) { }

		#endregion Constructors...

		#region Overrides...

		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonCompact
			.WithIso8601Dates()
			.WithEnumAsStrings();

		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var queue = default(Renvolia.Watchdoc.Queues.PrinterQueue);
			// Each route argument is tried as a queue id, and the first one that resolves to a
			// queue is used.
			foreach (string argument in ControllerContext.Arguments)
			{
				queue = Watchdoc.GetQueue(argument, false);
				if (queue != null) break;
			}
			if (queue == null) throw new InvalidOperationException("Invalid Queue ID");

			// A queue whose device handler is not the Xerox EIP type is rejected here rather than
			// used with another profile.
			var sessionHandler = queue.DeviceSessionHandler as XeroxEipSessionHandler;
			if (sessionHandler == null)
			{
				if (Sioux.IsError) Sioux.Error($"Queue {queue.Id} is not associated with a WES Xerox profile. Please check the configuration.");
				throw new InvalidOperationException("Cannot get session handler from queue");
			}

			m_eipSession = sessionHandler;

			ViewData["OverridePrecision"] = sessionHandler.WesInstance.ConfigNode.GetBoolean("pod/override-precision", false);
			ViewData["QueueId"] = sessionHandler.Queue.Id;

			if (!sessionHandler.IsUserConnected)
			{
				if (Sioux.IsDebug) Sioux.Debug($"No user connected on {queue.Id}... trying to get it from device");
				// Tells the views that no user is connected yet, so the user name is looked up
				// from the device.
				ViewData["FindUserName"] = true;
			}
			else
			{
				ViewData["FindUserName"] = false;
			}
			var queueNode = sessionHandler.Queue.ConfigNode;
			ViewData["DebugMode"] = queueNode.GetBoolean("netpod/xerox/eip/debug-mode", false);

			var detailsPage = sessionHandler.WesInstance.ConfigNode.GetBoolean("pod/details-page", true);
			ViewData["DetailsEnabled"] = detailsPage;
			// Follows pod/details-page, which is true when the setting is absent.
			if (!detailsPage)
				m_redirectToDetails = false;
			else
				m_redirectToDetails = true;

			ViewData["CustomLogo"] = sessionHandler.WesInstance.CustomLogo;

			var bodyClass = "std";
			// A resolution of "1024x600", in any case, gives "10inch". Any other non-empty
			// resolution whose display-physical-size header is exactly 5" gives "5inch". A missing
			// resolution header always gives "std".
			var resolution = Request.Headers.Get("device-ui-resolution");
			if (!string.IsNullOrEmpty(resolution) && resolution.ToLowerInvariant() == "1024x600")
				bodyClass = "10inch";
			else if (!string.IsNullOrEmpty(resolution) && Request.Headers.Get("display-physical-size")=="5\"")
				bodyClass = "5inch";
			ViewData["BodyClass"] = bodyClass;
			// These headers stop the device browser from showing cached pages, so each request
			// reaches the controller again.
			Response.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
			Response.Headers.Add("Pragma", "no-cache");
			Response.Headers.Add("Expires", "0");
			return new ValueTask<WesDeviceSessionHandler>(sessionHandler);
		}

		protected override DspResult RedirectToLogin()
		{
			// The random ts value makes each redirect URL different, so a cached copy of the page
			// is not reused.
			return RedirectToAction(nameof(LoginUser), new { queueId = this.QueueId, ts = new Random().Next() });
		}

		protected override DspResult RedirectToJobDetails(string jobId)
		{
			return RedirectToAction(nameof(JobDetails), new { queueId = this.QueueId, id = jobId });
		}

		protected override DspResult RedirectToJobs()
		{
			return RedirectToAction(nameof(Jobs), new { queueId = this.QueueId, ts = new Random().Next()});
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			m_redirectWhenNoUser = true;

			LangPack = "wes";

			// Default cost and price settings are put in ViewData before every action, before the
			// base class runs.
			ViewData["CostSettings"] = CostSettingsViewModel.Default(this.Watchdoc);
			ViewData["BodyClass"] = "svga";
			ViewData["PriceSettings"] = PriceSettingsViewModel.Default(this.Watchdoc);

			return base.OnBeforeAction(args);
		}

		#endregion Overrides...

		[HttpGet]
		public DspResult LoginUser(string queueId)
		{
			// A login page for PUK entry, with retrieval of the user from the device turned off.
			var loginModel = new LoginUserViewModel
			{
				RetrieveFromDevice = false,
				LoginEnabled = true,
				LoginType = "puk"
			};
			var r = View(loginModel);
			WesSession.Logger.DumpViewResult(WesTraceLevel.All, r, Response);
			return r;
		}

		/// <summary>Get a short description of this service</summary>
		[HttpGet]
		public DspResult Desc(string queueId)
		{
			var resolver = WmlMessages.GetResolver("wes");
			// Falls back to the default culture's pack when the request culture has none.
			var langPack = resolver.GetLanguagePack(Culture) ?? resolver.GetLanguagePack(WmlMessages.DefaultCultureCode);
			string description;
			string descriptionKey = "xerox/app/description";
			description = langPack.GetMessage(descriptionKey);
			string shortDescription;
			string shortDescriptionKey = "xerox/app/label";
			shortDescription = langPack.GetMessage(shortDescriptionKey);
			// Both messages are XML-encoded before they are joined into the fixed displayText
			// document.
			var str = "<?xml version=\"1.0\" ?><displayText><label>" + XmlEncoder.Encode(shortDescription) + "</label><description>" + XmlEncoder.Encode(description) + "</description></displayText>";
			return Xml(str);
		}

		/// <summary>Get the Icon of this service</summary>
		[HttpGet]
		public async Task<DspResult> Icon(string queueId)
		{
			// get size from header or parameters
			var size = Request.Headers["uistyle-servicehome-iconsize"];
			// The size is taken from the first of these that is non-empty: the servicehome header,
			// the serviceshome header, the size query parameter, and finally 128x128.
			if (string.IsNullOrEmpty(size))
			{
				size = Request.Headers["uistyle-serviceshome-iconsize"];
				if (string.IsNullOrEmpty(size))
				{
					size = Request.Params.Get("size");
				}
				if (string.IsNullOrEmpty(size))
				{
					size = "128x128";
				}
			}
			var customIconPath = WesSession.WesInstance.CustomImagesPath;
			if (IconsImageManager == null || IconsImageManager.CustomPath != customIconPath)
				IconsImageManager = new WesImagesManager(WesSession.Context, "Xerox", "icons", WesSession.WesInstance.CustomImagesPath);
			var icon = await IconsImageManager.GetImage(size.ToLowerInvariant(), Cancellation);
			// A size with no matching image falls back to the 128x128 icon. The returned pair goes
			// unchanged into the binary result.
			if (icon.Item1 == null)
				icon = await IconsImageManager.GetImage("128x128", Cancellation);
			return new DspBinaryResult(icon.Item1, icon.Item2);
		}

		[HttpGet]
		public async Task<DspResult> RedirectToJobs(string queueId)
		{
			var sessionHandler = m_eipSession;
			var instance = sessionHandler.WesInstance;
			// The device session is closed only when the instance exists and does not authenticate
			// through Watchdoc. A null instance skips the close and goes straight to the redirect.
			if (instance != null && !instance.AuthByWatchdoc)
			{
				await sessionHandler.CloseSessionAsync(Cancellation);
			}
			return RedirectToAction(nameof(Jobs), new { queueId = this.QueueId, ts = new Random().Next() });
		}

	}
}
