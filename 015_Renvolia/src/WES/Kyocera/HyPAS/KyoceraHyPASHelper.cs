/*
 * Builds the MVC web application that serves the device's embedded pages and resolves resources
 * for each device. CreateHandler publishes JavaScript and CSS bundles for protocol 2.0 and 3.0
 * pages, maps folders of embedded resources, and registers the controllers. It also registers an
 * entry point whose callback returns, for each device lookup, the action URLs that match the
 * device's protocol version. WesImagesController gets its image manager through GetImagesManager.
 * That method calls TryGetSessionHandler to find the device's queue, either locally or through the
 * cluster proxy manager, and then reads the instance's custom images path. Image managers are
 * cached in a static concurrent dictionary keyed by that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Reflection;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Injection;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.WES.Kyocera;
using Renvolia.WES.Kyocera.HyPAS;
using Renvolia.WES.Java;
using Renvolia.WES.Java.Controllers;
using Renvolia.WES.Scan;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Controllers;
using Renvolia.WES.V30;
using Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS.Controllers;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Kyocera.HyPAS
{
	public static class KyoceraHyPASHelper
	{

		#region Private Constants...

		/// <summary>
		/// Logging sink for this helper. Debug and warning calls are wrapped in IsDebug/IsWarning
		/// checks, so the message strings are only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "KyoceraHyPASHelper");

		/// <summary>
		/// Serves both as the MvcApplication id and as the key under which the entry point is
		/// registered with WesJavaHelper.
		/// </summary>
		public static readonly string AppId = "KyoceraHyPAS";
		public static readonly string Version10 = "1.0";

		public static readonly string DefaultApplicationPath = "/dsp/Kyocera/HyPAS";

		#endregion

		#region Bundles...

		/// <summary>
		/// Builds a 2.0 script bundle served at ~/Bundles/{action}.js. Tools.js and json2.js come
		/// from the shared V20 Scripts resources; Common.js and Layout.js are added with no
		/// provider argument; the page's own script goes last. For example, "Jobs" yields Js_Jobs
		/// ending with ~/Content/V20/Scripts/Jobs.js, while "Base" stops after Layout.js.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
			var common = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(KyoceraHyPASHelper).Assembly);

			bundle.AddFile("~/Tools.js", common);
			bundle.AddFile("~/json2.js", common);
			bundle.AddFiles("~/Content/V20/Scripts/Common.js", "~/Content/V20/Scripts/Layout.js");
			if (action != "Base")
			{
				bundle.AddFile("~/Content/V20/Scripts/" + action + ".js");
			}

			return bundle;
		}

		/// <summary>
		/// Starts from an empty strict bundle named Js_{action}_30 that uses commonProvider. Files
		/// are then appended in this order: the shared V30 common scripts, ConfigNoTouch.js, the
		/// device's Common.js from provider, the page paths, and finally any specificPaths, also
		/// from provider.
		/// </summary>
		public static IDspContentBundle CreateScriptBundle30(string action, string[] paths, string[] specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// Passing null paths leaves the strict bundle empty, so the common files added next
			// come first.
			var bundle = (TextFilesBundle) CreateStrictScriptBundle30(action, null, minify, commonProvider);

			// Each common path loses its first two characters and gains a ~/V30/ prefix. For
			// example, "~/Scripts/a.js" becomes "Scripts/a.js" and then "~/V30/Scripts/a.js". Any
			// path shorter than two characters would make Substring throw.
			bundle.AddFiles(Wes30Helper.CommonJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray());
			bundle.AddFile("~/V30/Content/Scripts/ConfigNoTouch.js");
			bundle.AddFile("~/Content/V30/Scripts/Common.js", provider);

			bundle.AddFiles(paths);

			if (specificPaths != null)
			{
				bundle.AddFiles(specificPaths, provider);
			}

			return bundle;
		}

		/// <summary>
		/// The _30 suffix on the name and URL keeps these bundles apart from the 2.0 bundle for the
		/// same action; for example, Js_Jobs and Js_Jobs_30 are distinct. The jQuery bundles call
		/// this directly with a single file.
		/// </summary>
		public static IDspContentBundle CreateStrictScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);
			if (paths != null)
			{
				bundle.AddFiles(paths);
			}

			return bundle;
		}

		/// <summary>
		/// A 2.0 style bundle holds a single stylesheet named after the action. For example,
		/// Jobs_800x480 is read from ~/Content/V20/CSS/Jobs_800x480.css and served as
		/// ~/Bundles/Jobs_800x480.css.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);

			bundle.AddFile("~/Content/V20/CSS/" + action + ".css");

			return bundle;
		}

		public static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool addCommonFiles, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The capacity only sizes the list up front; the list still grows if CommonCssFiles
			// and commonPaths together hold more entries.
			var list = new List<string>((commonPaths != null ? commonPaths.Length : 1) + (addCommonFiles ? 5 : 0));
			if (addCommonFiles)
			{
				list.AddRange(Wes30Helper.CommonCssFiles.Select(p => "~/V30/" + p.Substring(2)));
			}
			if (commonPaths != null)
			{
				list.AddRange(commonPaths);
			}

			// The merged common list ends up added with a null provider, while specificPaths are
			// added through provider.
			return StrictCreateStyleBundle30(action, list, specificPaths, minify, commonProvider, provider);
		}

		/// <summary>
		/// Unlike CreateStyleBundle30, this method adds no Wes30Helper common CSS. The Scan bundle
		/// uses it so that it carries only the scan CSS plus ScanSettings.css.
		/// </summary>
		public static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, commonProvider);

			if (commonPaths != null)
			{
				bundle.AddFiles(commonPaths, null);
			}
			if (specificPaths != null)
			{
				bundle.AddFiles(specificPaths, provider);
			}

			return bundle;
		}

		#endregion

		#region Handlers...

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			var services = context.GetServices().BuildServiceProvider();

			// the application will host both our page, and our own scripts/packs
			var app = new MvcApplication(AppId, appPath, null, null, services, contentProvider: null);

			// Holds the device-specific pages and assets. It is both the app's content provider
			// and the provider for the per-device bundle files published below.
			var siteRoot = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS.SiteRoot", typeof(KyoceraHyPASHelper).Assembly);
			app.ContentProvider = siteRoot;

			// some scripts can be shared between protocols

			var commonProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(KyoceraHyPASHelper).Assembly);

			// controller for all our app pages and api

			var controller = new MvcBundleControllerFactory();

			/* PROTOCOL VERSION 2.0 */

			bool minify = true;
			bool addCommonFiles = true;

			// Each 2.0 page gets one script bundle plus one style bundle for each screen size,
			// 800x480 and 480x272.
			controller.Publish(CreateScriptBundle("Jobs", minify, siteRoot));
			controller.Publish(CreateStyleBundle("Jobs_800x480", addCommonFiles, siteRoot));
			controller.Publish(CreateStyleBundle("Jobs_480x272", addCommonFiles, siteRoot));
			controller.Publish(CreateScriptBundle("JobDetails", minify, siteRoot));
			controller.Publish(CreateStyleBundle("JobDetails_800x480", addCommonFiles, siteRoot));
			controller.Publish(CreateStyleBundle("JobDetails_480x272", addCommonFiles, siteRoot));
			controller.Publish(CreateScriptBundle("JobZoom", minify, siteRoot));
			controller.Publish(CreateStyleBundle("JobZoom_800x480", addCommonFiles, siteRoot));
			controller.Publish(CreateStyleBundle("JobZoom_480x272", addCommonFiles, siteRoot));
			controller.Publish(CreateScriptBundle("JobEdit", minify, siteRoot));
			controller.Publish(CreateStyleBundle("JobEdit_800x480", addCommonFiles, siteRoot));
			controller.Publish(CreateStyleBundle("JobEdit_480x272", addCommonFiles, siteRoot));

			/* PROTOCOL VERSION 3.0 */

			// add support for other versions of jquery
			controller.Publish(CreateStrictScriptBundle30("JQuery_320", new string[] { "~/V30/Content/Scripts/JQuery-3.2.0.js" }, minify, commonProvider));
			// Each jQuery version gets its own bundle and URL. For example, JQuery_360 is served
			// as ~/Bundles/JQuery_360_30.js.
			controller.Publish(CreateStrictScriptBundle30("JQuery_360", new string[] { "~/V30/Content/Scripts/JQuery-3.6.0.js" }, minify, commonProvider));
			controller.Publish(CreateStrictScriptBundle30("JQuery_371", new string[] { "~/V30/Content/Scripts/JQuery-3.7.1.js" }, minify, commonProvider));

			// The shared V30 paths and the device Screen.css come from different providers: commonProvider
			// and siteRoot.
			controller.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Screen.css" }, addCommonFiles: true, minify, commonProvider: commonProvider, siteRoot));
			// The 3.0 script bundles apply the same ~/V30/ rewrite to the page's JS list and pass
			// null specificPaths, so only Common.js is read from siteRoot.
			controller.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, minify, commonProvider: commonProvider, siteRoot));

			controller.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Screen.css" }, addCommonFiles: true, minify, commonProvider: commonProvider, siteRoot));
			controller.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, minify, commonProvider: commonProvider, siteRoot));

			controller.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Screen.css" }, addCommonFiles: true, minify, commonProvider: commonProvider, siteRoot));
			controller.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, minify, commonProvider: commonProvider, siteRoot));

			// The v3.0 App makes a distinction of a common css/js files for base app and the scan app
			controller.Publish(CreateScriptBundle30("Scan", WesScanHelper.GetScanJsFiles(), new String[] { "~/Content/V30/Scripts/CommonScan.js" }, minify, commonProvider: commonProvider, siteRoot));
			// The scan CSS paths are prefixed with ~/Scan/ without cutting any characters, unlike
			// the ~/V30/ rewrites, and no Wes30Helper common CSS is added.
			controller.Publish(StrictCreateStyleBundle30("Scan", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new string[] { "~/Content/V30/CSS/ScanSettings.css" }, minify, commonProvider: commonProvider, siteRoot));

			// The factory is registered with the dispatcher after every bundle above has been
			// published to it.
			app.Dispatcher.RegisterController(controller);

			// map the /Content/image folder to a virtual folder in the app
			app.Dispatcher.MapFolder("~/Content/Images", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(KyoceraHyPASHelper).Assembly));
			
			//Tell the scanner the image exists somewhere else.
			app.Dispatcher.MapFolder("~/Content/ScanImages", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(KyoceraHyPASHelper).Assembly));
			// Requests under ~/Content/Kyocera/ScanImages are served from ~/Content/V30/ScanImages
			// in siteRoot. Every folder mapping here gives all its files the same one-hour
			// TimeSpan.
			app.Dispatcher.MapFolder("~/Content/Kyocera/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1), siteRoot);
			app.Dispatcher.MapFolder("~/Content/Fonts", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(KyoceraHyPASHelper).Assembly));

			// map the /Content/v20 folder to a virtual folder in the app
			app.Dispatcher.MapFolder("~/Content/V20", null, null, content => TimeSpan.FromHours(1), null);

			// register the known controllers
			app.Dispatcher.RegisterController<WesJavaConfigController>();
			app.Dispatcher.RegisterController<WesJavaConfigControllerV3>();
			app.Dispatcher.RegisterController<WesJavaAccountingController>();

			app.Dispatcher.RegisterController<HyPASRpcPrintController>();
			app.Dispatcher.RegisterController<HyPASWebPrintController>();

			app.Dispatcher.RegisterController<KyoceraHyPASAuthController>();

			app.Dispatcher.RegisterController<KyoceraHyPASWebController30>();
			app.Dispatcher.RegisterController<KyoceraHyPASRpcController30>();

			app.Dispatcher.RegisterController<KyoceraHyPASRpcScanController>();
			app.Dispatcher.RegisterController<HyPASScanFileController>();

			// Built through a factory that receives the controller context, so each controller
			// gets the image manager for the device identified in that request.
			app.Dispatcher.RegisterController<WesImagesController>(ctx => new WesImagesController(GetImagesManager(ctx)));

			// register the known versions
			WesJavaHelper.RegisterEntryPoint(
				AppId,
				// this lookup function returns the platform (if we recognize it)
				(lookup, _) => String.Equals(lookup.PlatformId, "Kyocera_HyPAS", StringComparison.OrdinalIgnoreCase),
				// this callback will used to generate the JSON 'entry-point current request'
				(lookup, ctx) =>
				{
					// A version starting with "3" selects the 3.0 actions. Any other value,
					// including a missing one, gets the 1.0/2.0 URLs.
					string? v = lookup.ProtocolVersion;
					string? wesVersion = lookup.WesVersion;
					object? force20 = null;
					// When WesVersion is "N/A", the reported protocol version is replaced with 2.0
					// and the login URL gets an includeEmptySpace=true route value.
					if (wesVersion == "N/A")
					{ // Kyocera
						v = "2.0";
						force20 = new { includeEmptySpace = true };
					}
					// Stops StartsWith from throwing when the device sent no protocol version. The
					// empty string then falls into the non-3 branches and is returned as
					// ProtocolVersion.
					v ??= "";
					var device = new Dictionary<string, string>
					{
						{ "config", v.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("Config", "WesJavaConfig30") : app.GenerateActionUrl("Config", "WesJavaConfig10") },
						{ "ping", app.GenerateActionUrl("Ping", "WesJavaConfig10") },
						{ "langpacks", v.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("LangPacks", "WesJavaConfig30", new {kind = "properties"}) : app.GenerateActionUrl("LangPacks", "WesJavaConfig10", new {kind = "properties"}) },

						{ "login", app.GenerateActionUrl("Login", "WesKyoAuth10", force20) },
						{ "logout", app.GenerateActionUrl("Logout", "WesKyoAuth10") },
						{ "selfreg", app.GenerateActionUrl("SelfReg", "WesKyoAuth10") },

						{ "accounting", app.GenerateActionUrl("Accounting", "WesJavaAccounting10") },

						{ "jobs", v.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("Jobs", "HyPASWeb30") : app.GenerateActionUrl("Jobs", "HyPASWeb10") },
						{ "adminCreds", v.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("AdminCredentials30", "WesKyoAuth10") : app.GenerateActionUrl("AdminCredentials", "WesKyoAuth10") },

						// images
						{ "logo", app.GenerateActionUrl("Logo", "HyPASWeb10") },
						{ "largebanner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_large", deviceId = lookup.DeviceId }) },
						{ "smallbanner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_small", deviceId = lookup.DeviceId }) },
						{ "spinner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "spinner", deviceId = lookup.DeviceId }) },
					};

					// The scan page and scan-settings endpoints exist only for 3.0. For example, v
					// = "3.1" adds the scanpage and send_scan_settings keys, while v = "2.0"
					// leaves both out.
					if (v.StartsWith("3", StringComparison.Ordinal))
					{
						device.Add("scanpage", app.GenerateActionUrl("Scan", "HyPASWeb30"));
						device.Add("send_scan_settings", app.GenerateActionUrl("BeginSendFile", "HyPASScanFile", new { deviceId = lookup.DeviceId }));
					}


					return new WesJavaHelper.DeviceEntryPointData { ProtocolVersion = v, Actions = device };
				}
			);

			return app;
		}

		#endregion

		#region WES...

		/// <summary>
		/// Keyed by custom images path, with "" standing for the default images. No shown code
		/// removes entries, so one manager per distinct path stays for the process lifetime.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>(StringComparer.Ordinal);

		/// <summary>Returns the 'ImageManager' used by the embedded website to display per-device specific things (logo's, collator...)</summary>
		/// <param name="controllerContext">Context of the current request</param>
		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{
			var context = controllerContext.Resolver.Requires<WatchdocContext>();

			// If we get it from HTTP request parameters or not shouldn't be an issue due to the way things are being set up
			string? netPodId = controllerContext.Request.Headers.GetAsString("X-WES-DeviceID");
			// The header wins. Only an empty or missing header falls back to the deviceId request
			// parameter, which the entry point's image URLs carry.
			if (String.IsNullOrEmpty(netPodId))
			{ // sometimes the deviceId is in the query params of the URL
				netPodId = controllerContext.Request.Params["deviceId"];
			}

			// The async lookup is waited on synchronously because this overload returns the
			// manager directly. The request's cancellation token is passed through.
			return GetImagesManager(context, netPodId, controllerContext.Cancellation).GetAwaiter().GetResult();
		}

		/// <summary>Returns the 'ImageManager' used by the embedded website to display per-device specific things (logo's, collator...)</summary>
		/// <param name="context">Context of the current request</param>
		/// <param name="deviceId">NetPodID of the device</param>
		/// <param name="ct">Cancellation Token of the request</param>
		public static async ValueTask<WesImagesManager> GetImagesManager(WatchdocContext context, string? deviceId, CancellationToken ct)
		{
			string? customPath = null;
			// The handler is looked up even for an empty deviceId. Its instance path is used only
			// when the id is non-empty and a handler was found; otherwise the default manager is
			// returned.
			var (handler, _) = await TryGetSessionHandler(context, deviceId, ct);
			if (!String.IsNullOrEmpty(deviceId) && handler is { })
			{
				customPath = handler.WesInstance.CustomImagesPath;
			}

			//customPath ?? "" : Ensures string stays non-null even when using GetOrAdd
			return s_imageManagers.GetOrAdd(customPath ?? "", key => new WesImagesManager(context, "Kyocera", "default", customPath));
		}

		/// <summary>Tries to find an existing session handler for the current queue</summary>
		/// <param name="context">Context of the current request</param>
		/// <param name="netpodBoxId">NetPod BoxId of the device</param>
		/// <param name="ct">Cancellation Token</param>
		/// <returns>Tuple: 'Session Handler' if found, null otherwise. Contains also a human-readable log message for failures</returns>
		public static async ValueTask<(WesDeviceSessionHandler? Handler, string? ErrorMessage)> TryGetSessionHandler(WatchdocContext context, string? netpodBoxId, CancellationToken ct)
		{
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Trying to find queue for boxId '" + netpodBoxId + "' ...");
			}

			// get the queue for this printer
			var queue = context.GetQueueByNetPodId(netpodBoxId, true);

			// A missing queue and a Proxy-type queue both go to the cluster lookup. If the proxy
			// manager or JsonDbQueues is absent, or the boxId maps to no queue id, queue keeps its
			// earlier value, which may still be the Proxy entry.
			if (queue is null or { Type: QueueType.Proxy })
			{ // couldn't find a local queue, look for a remote queue hosted on a remote WES node
				if (context.ClusterManager.ProxyQueueManager is not null
				    && context.JsonDbQueues is not null)
				{
					var queueId = context.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(netpodBoxId);
					if (queueId is not null)
					{
						var (found, proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct).ConfigureAwait(false);
						// queue takes the returned proxyQueue whatever the found flag says. A null
						// result leads to the Invalid Configuration message below.
						queue = proxyQueue;
					}
				}
			}

			// Failures return a null handler together with a message, and the caller chooses what
			// to do with them. GetImagesManager discards the message and falls back to the default
			// images.
			if (queue == null)
			{
				var msg = $"Invalid Configuration: No corresponding Queue could be found for boxId='{netpodBoxId}'.";
				if (Sioux.IsWarning)
				{
					Sioux.Warning(msg);
				}
				return (default, msg);
			}

			// A queue that was found may still have no DeviceSessionHandler. That case is reported
			// as a separate failure naming the queue id.
			WesDeviceSessionHandler? handler = queue.DeviceSessionHandler;
			if (handler == null)
			{
				var msg = $"Could not find or create a session handler for queue {queue.Id}";
				if (Sioux.IsWarning)
				{
					Sioux.Warning(msg);
				}

				return (default, msg);
			}

			return (handler, default);
		}

		#endregion

	}
}
