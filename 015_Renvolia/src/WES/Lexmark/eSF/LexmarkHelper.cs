/*
 * Builds the web application that serves Lexmark eSF devices. CreateHandler creates an
 * MvcApplication over embedded-resource content, publishes minified V20 and V30 script and style
 * bundles, maps static folders and registers controllers. It also registers a device entry point
 * with WesJavaHelper that returns action URLs chosen by the device's protocol version. The built
 * application is stored in App, which stays null until CreateHandler runs. Image requests get a
 * WesImagesManager through GetImagesManager, which resolves the device to a queue with
 * TryGetSessionHandler and caches managers by custom images path in a shared concurrent
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Injection;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.WES.Controllers;
using Renvolia.WES.eSF.Controllers;
using Renvolia.WES.Java;
using Renvolia.WES.Java.Controllers;
using Renvolia.WES.Lexmark.Scan;
using Renvolia.WES.Lexmark.cSF.Controllers;
using Renvolia.WES.Lexmark.eSF.Controllers;
using Renvolia.WES.Scan;
using Renvolia.WES.V30;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.eSF.Controllers;

namespace Renvolia.WES.Lexmark.eSF
{
	/// <summary>
	/// Holds only static state: the App property, the images-manager cache and the logger.
	/// </summary>
	internal static class LexmarkHelper
	{

		/// <summary>
		/// Logger used by TryGetSessionHandler; each call is guarded by IsDebug or IsWarning, so
		/// messages are only formatted when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(LexmarkHelper));

		/// <summary>
		/// Used both as the MvcApplication id and as the key passed to
		/// WesJavaHelper.RegisterEntryPoint.
		/// </summary>
		public static readonly string AppId = "lexmark_esf";

		public static readonly string Version10 = "1.0";
		/// <summary>
		/// Applied by CreateHandler when appPath is null.
		/// </summary>
		public static readonly string DefaultApplicationPath = "/dsp/Lexmark/Esf";

		/// <summary>
		/// Assigned at the end of CreateHandler, so it is null before the first call; a later call
		/// replaces it.
		/// </summary>
		public static MvcApplication App { get; private set; }

		/// <summary>
		/// Builds the V20 script bundle "Js_&lt;action&gt;", served at ~/Bundles/&lt;action&gt;.js.
		/// For "Jobs" the bundle holds Tools.js, then Common, Layout, ui and csfInterface, then
		/// Jobs.js.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
			var commonProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(LexmarkHelper).Assembly);
			// Only Tools.js is given the shared V20 scripts provider; the following files are
			// added with no provider argument.
			bundle.AddFile("~/Tools.js", commonProvider);
			bundle.AddFiles([
				"~/Content/V20/Scripts/Common.js",
				"~/Content/V20/Scripts/Layout.js",
				"~/Content/V20/Scripts/ui.js",
				"~/Content/V20/Scripts/csfInterface.js"
			]);
			// "Base" gets only the common files and no page script.
			if (action != "Base")
			{
				bundle.AddFile("~/Content/V20/Scripts/" + action + ".js");
			}
			return bundle;
		}

		/// <summary>
		/// Adds files in this order: optional ui.js from provider, the shared V30 scripts,
		/// ConfigNoTouch, Common, LexmarkWebProxy, paths, optional csfInterface.js, then
		/// specificPaths from provider. Only the files passed with provider come from the
		/// application's own resources.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle30(string action, string[] paths, string[] specificPaths, bool includeCsf, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The "_30" suffix in the bundle name keeps it apart from the V20 bundle for the same
			// action, e.g. Js_Jobs versus Js_Jobs_30.
			var bundle = CreateScrictScriptBundle30(action, null, minify, commonProvider);

			if (includeCsf)
			{
				bundle.AddFile("~/Content/V30/Scripts/ui.js", provider);
			}
			// Drops the first two characters of each shared path and prefixes ~/V30/, so "~/a.js"
			// becomes "~/V30/a.js"; an entry shorter than two characters makes Substring throw.
			bundle.AddFiles(Wes30Helper.CommonJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray());
			bundle.AddFile("~/V30/Content/Scripts/ConfigNoTouch.js");
			bundle.AddFile("~/Content/V30/Scripts/Common.js", provider);
			bundle.AddFile("~/Content/V30/Scripts/LexmarkWebProxy.js", provider);
			bundle.AddFiles(paths);
			if (includeCsf)
			{
				bundle.AddFile("~/Content/V30/Scripts/csfInterface.js", provider);
			}

			// A null specificPaths adds nothing.
			if (specificPaths != null)
			{
				bundle.AddFiles(specificPaths, provider);
			}

			return bundle;

		}

		/// <summary>
		/// Creates "Js_&lt;action&gt;_30" at ~/Bundles/&lt;action&gt;_30.js over commonProvider. A
		/// null paths gives an empty bundle for the caller to fill, which is how
		/// CreateScriptBundle30 uses it.
		/// </summary>
		private static TextFilesBundle CreateScrictScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);

			if (paths != null)
			{
				bundle.AddFiles(paths);
			}

			return bundle;
		}

		/// <summary>
		/// Holds one file named after the action, e.g. "JobsA7" gives ~/Content/V20/CSS/JobsA7.css
		/// in bundle Css_JobsA7.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			bundle.AddFile("~/Content/V20/CSS/" + action + ".css");
			return bundle;
		}

		/// <summary>
		/// When addCommonFiles is true the shared V30 CSS list is placed before commonPaths; the
		/// merged list then goes to StrictCreateStyleBundle30 unchanged.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool addCommonFiles, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider) {

			// Capacity is only an initial size: commonPaths length (or 1 when null) plus 5 for
			// shared files, e.g. 3 paths with shared files gives 8; the list grows if more are
			// added.
			List<string> wholeCommonPaths = new List<string>((commonPaths != null ? commonPaths.Length : 1) + (addCommonFiles ? 5 : 0));

			if (addCommonFiles) {
				wholeCommonPaths.AddRange(Wes30Helper.CommonCssFiles.Select(p => "~/V30/" + p.Substring(2)));
			}
			if (commonPaths != null) {
				wholeCommonPaths.AddRange(commonPaths);
			}

			return StrictCreateStyleBundle30(action, wholeCommonPaths, specificPaths, minify, commonProvider, provider);
		}

		/// <summary>
		/// Builds "Css_&lt;action&gt;_30" at ~/Bundles/&lt;action&gt;_30.css. commonPaths are added
		/// with no provider argument and specificPaths through provider; either may be null.
		/// </summary>
		public static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider) {
			var bundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, commonProvider);

			if (commonPaths != null) {
				bundle.AddFiles(commonPaths);
			}
			if (specificPaths != null) {
				bundle.AddFiles(specificPaths, provider);
			}

			return bundle;
		}

		/// <summary>
		/// Steps run in order: bundles are published to one factory, the factory and folders and
		/// controllers are registered, then the entry point is registered and App is set.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath = null)
		{
			// Only null takes the default; an empty string is kept.
			appPath ??= DefaultApplicationPath;

			// A new service provider is built from the context's services on each call.
			var services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication(LexmarkHelper.AppId, appPath, null, null, services);

			// appProvider serves this application's own pages and scripts, resourcesProvider the
			// shared WES web resources.
			var appProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot", typeof(LexmarkHelper).Assembly);
			var resourcesProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(LexmarkHelper).Assembly);
			app.ContentProvider = appProvider;

			// Every bundle below goes to this factory, which is registered with the dispatcher
			// only after all are published.
			var controllerFactory = new MvcBundleControllerFactory();

			const bool MINIFY = true;
			const bool MINIFY_CSS = true;

			// V20 pages get one script bundle each, plus one style bundle per page and per screen
			// suffix.
			controllerFactory.Publish(CreateScriptBundle20("Jobs", MINIFY, appProvider));
			controllerFactory.Publish(CreateScriptBundle20("JobDetails", MINIFY, appProvider));
			controllerFactory.Publish(CreateScriptBundle20("JobEdit", MINIFY, appProvider));
			controllerFactory.Publish(CreateScriptBundle20("JobZoom", MINIFY, appProvider));

			// A7 V2.0
			controllerFactory.Publish(CreateStyleBundle20("JobsA7", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobsA10", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobsA75", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobsA43", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobsA435", MINIFY_CSS, appProvider));


			controllerFactory.Publish(CreateStyleBundle20("JobDetailsA7", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobDetailsA10", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobDetailsA75", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobDetailsA43", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobDetailsA435", MINIFY_CSS, appProvider));

			controllerFactory.Publish(CreateStyleBundle20("JobZoomA7", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobZoomA10", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobZoomA75", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobZoomA43", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobZoomA435", MINIFY_CSS, appProvider));


			controllerFactory.Publish(CreateStyleBundle20("JobEditA7", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobEditA10", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobEditA75", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobEditA43", MINIFY_CSS, appProvider));
			controllerFactory.Publish(CreateStyleBundle20("JobEditA435", MINIFY_CSS, appProvider));

			// Each jQuery bundle holds one file from resourcesProvider, e.g. served at
			// ~/Bundles/JQuery_320_30.js.
			controllerFactory.Publish(CreateScrictScriptBundle30("JQuery_320", new[] {
				"~/V30/Content/Scripts/JQuery-3.2.0.js"
			}, MINIFY, resourcesProvider));

			controllerFactory.Publish(CreateScrictScriptBundle30("JQuery_360", new[] {
				"~/V30/Content/Scripts/JQuery-3.6.0.js"
			}, MINIFY, resourcesProvider));

			controllerFactory.Publish(CreateScrictScriptBundle30("JQuery_371", new[]{
				"~/V30/Content/Scripts/JQuery-3.7.1.js"
			}, MINIFY, resourcesProvider));

			// A page's style and script bundles share an action name but differ by prefix
			// (Css_Jobs_30, Js_Jobs_30). SmallScreen variants pass false for addCommonFiles, so
			// they hold only their own list.
			controllerFactory.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, true, MINIFY_CSS, resourcesProvider, appProvider));
			controllerFactory.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, true, MINIFY, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("JobsSmallScreen", Wes30Helper.JobsSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, false, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, true, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateScriptBundle30("JobCutting", 
				Wes30Helper.JobCuttingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, true, MINIFY, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("JobCuttingSmallScreen", 
				Wes30Helper.JobBrowsingSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, false, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("JobBrowsing",
				Wes30Helper.JobBrowsingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, true, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateScriptBundle30("JobBrowsing",
				Wes30Helper.JobBrowsingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, true, MINIFY, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("JobBrowsingSmallScreen",
				Wes30Helper.JobBrowsingSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, false, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateStyleBundle30("SmallScreen", 
				Wes30Helper.SmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), 
				null, false, MINIFY_CSS, resourcesProvider, appProvider));

			controllerFactory.Publish(CreateScriptBundle30("SmallScreen", 
				Wes30Helper.SmallScreenJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
				null, true, MINIFY, resourcesProvider, appProvider));

			// Screen-size bundles have no shared files; their single file is read through
			// appProvider.
			controllerFactory.Publish(CreateStyleBundle30("A10", null, new[] { "~/Content/V30/CSS/A10Screen.css" }, false, MINIFY_CSS, resourcesProvider, appProvider));
			controllerFactory.Publish(CreateStyleBundle30("A7", null, new[] { "~/Content/V30/CSS/A7Screen.css" }, false, MINIFY_CSS, resourcesProvider, appProvider));
			controllerFactory.Publish(CreateStyleBundle30("A75", null, new[] { "~/Content/V30/CSS/A75Screen.css" }, false, MINIFY_CSS, resourcesProvider, appProvider));
			controllerFactory.Publish(CreateStyleBundle30("A43", null, new[] { "~/Content/V30/CSS/A43Screen.css" }, false, MINIFY_CSS, resourcesProvider, appProvider));
			controllerFactory.Publish(CreateStyleBundle30("A435", null, new[] { "~/Content/V30/CSS/A435Screen.css" }, false, MINIFY_CSS, resourcesProvider, appProvider));

			// includeCsf is false here, so ui.js and csfInterface.js are left out; the two
			// specific files come from appProvider.
			controllerFactory.Publish(
				CreateScriptBundle30("Scan",
				WesScanHelper.GetScanJsFiles(),
				new[] { "~/Content/V30/Scripts/LexmarkWebProxy.js", "~/Content/V30/Scripts/CommonScan.js" },
				false, MINIFY, resourcesProvider, appProvider));

			// Unlike the V30 lists above, these entries keep all their characters and only gain
			// the ~/Scan/ prefix.
			controllerFactory.Publish(
				StrictCreateStyleBundle30("Scan",
				Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p).ToArray(),
				["~/Content/V30/CSS/ScanSettings.css"],
				MINIFY_CSS, resourcesProvider, appProvider));

			app.Dispatcher.RegisterController(controllerFactory);
			// Each folder is cached for one hour; Fonts is read from the same Scan resource root
			// as ScanImages.
			app.Dispatcher.MapFolder("~/Content/Images", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(LexmarkHelper).Assembly));
			app.Dispatcher.MapFolder("~/Content/ScanImages", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(LexmarkHelper).Assembly));
			app.Dispatcher.MapFolder("~/Content/Lexmark/ScanImages", "~/Content/V30/ScanImages", expiration: content => TimeSpan.FromHours(1), contentProvider: appProvider); // Scan images are at WES/Content/V30/ScanImages, while in Lx code they are on /Content/Lexmark/ScanImages. This solves that.
			app.Dispatcher.MapFolder("~/Content/Fonts", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(LexmarkHelper).Assembly));

			app.Dispatcher.MapFolder("~/Content/V20", expiration: content => TimeSpan.FromHours(1));

			app.Dispatcher.RegisterController<WesJavaConfigController>();

			app.Dispatcher.RegisterController<WesJavaConfigControllerV3>();

			app.Dispatcher.RegisterController<LexmarkEsfAuthController>();

			app.Dispatcher.RegisterController<WesJavaAccountingController>();

			app.Dispatcher.RegisterController<LexmarkEsfPrintController>();

			app.Dispatcher.RegisterController<LexmarkCsfRpcController>();
			app.Dispatcher.RegisterController<LexmarkCsfWebController>();

			app.Dispatcher.RegisterController<LexmarkCsfRpcController30>();
			app.Dispatcher.RegisterController<LexmarkCsfWebController30>();

			app.Dispatcher.RegisterController<LexmarkEsfScanController>();
			app.Dispatcher.RegisterController<LxScanFileController>();

			// The factory gets the images manager for the requesting device at each controller
			// creation.
			app.Dispatcher.RegisterController<WesImagesController>(ctx => new WesImagesController(GetImagesManager(ctx)));

			// The first callback claims a lookup only when PlatformId equals "Lexmark_eSF",
			// ignoring case.
			WesJavaHelper.RegisterEntryPoint(AppId,
				(lookup, ctx) =>
				{
					if (String.Equals(lookup.PlatformId, "Lexmark_eSF", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}

					return false;
				},
				(lookup, ctx) =>
				{
					// A null version becomes "", which matches no prefix, giving the 1.0 config,
					// Login and LexWeb20 jobs. "3.1" selects the 3.0 config and langpacks and
					// LexWeb30 with queueId; "1.0" and "2.x" select LoginOld.
					string pv = lookup.ProtocolVersion ?? "";
					// Built anew for each lookup; URLs come from the app captured here, so they
					// follow this application's path.
					var actions = new Dictionary<string, string>()
					{
						["config"] = pv.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("Config", "WesJavaConfig30") : app.GenerateActionUrl("Config", "WesJavaConfig10"),
						["ping"] = app.GenerateActionUrl("Ping", "WesJavaConfig10"),
						["langpacks"] = pv.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("LangPacks", "WesJavaConfig30", new { properties = "properties" }) : app.GenerateActionUrl("LangPacks", "WesJavaConfig10", new { properties = "properties" }),
						["login"] = (pv.StartsWith("1.0", StringComparison.Ordinal) || pv.StartsWith("2", StringComparison.Ordinal)) ? app.GenerateActionUrl("LoginOld", "WesLxkAuth10") : app.GenerateActionUrl("Login", "WesLxkAuth10"),
						["logout"] = app.GenerateActionUrl("Logout", "WesLxkAuth10"),
						["selfreg"] = app.GenerateActionUrl("SelfReg", "WesLxkAuth10"),
						["accounting"] = app.GenerateActionUrl("Accounting", "WesJavaAccounting10"),
						["jobs_web"] = pv.StartsWith("3", StringComparison.Ordinal) ? app.GenerateActionUrl("Jobs", "LexWeb30", new { queueId = lookup.DeviceId }) : app.GenerateActionUrl("Jobs", "LexWeb20"),
						["jobs"] = app.GenerateActionUrl("Jobs", "WesEsfLexmarkPrint10"),
						["adminCreds"] = app.GenerateActionUrl("AdminCredentials", "WesLxkAuth10"),
						["largebanner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_large" }),
						["smallbanner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_small" }),
						["logo"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "logo" }),
						["spinner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "spinner" }),
						["scanpage"] = app.GenerateActionUrl("Scan", "LexWeb30", new { queueId = lookup.DeviceId }),
						["send_scan_settings"] = app.GenerateActionUrl("BeginSendFile", "LexScanFile", new { queueId = lookup.DeviceId }),
						["certificate"] = app.GenerateActionUrl("Certificate", "WesJavaConfig30")
					};

					// Returns the normalized version, "" rather than null.
					return new WesJavaHelper.DeviceEntryPointData
					{
						ProtocolVersion = pv,
						Actions = actions
					};
				});

			LexmarkHelper.App = app;
			return app;
		}

		/// <summary>
		/// Shared by all requests and threads, keyed by custom images path with "" for the default;
		/// entries are only added here.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

		/// <summary>
		/// The device id is taken from the X-WES-DeviceID header, then the deviceId parameter, then
		/// queueId.
		/// </summary>
		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{

			var context = controllerContext.Resolver.Requires<WatchdocContext>();
			string deviceId = controllerContext.Request.Headers.GetAsString("X-WES-DeviceID");
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = controllerContext.Request.Params["deviceId"];
			}
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = controllerContext.Request.Params["queueId"];
			}
			// Waits synchronously on the async overload, blocking the calling thread.
			return GetImagesManager(context, deviceId, controllerContext.Cancellation).GetAwaiter().GetResult();
		}

		/// <summary>
		/// The key is the WES instance's CustomImagesPath when deviceId is non-empty and a handler
		/// is found, otherwise "". TryGetSessionHandler runs even for an empty deviceId, and its
		/// error text is dropped.
		/// </summary>
		public static async ValueTask<WesImagesManager> GetImagesManager(WatchdocContext context, string deviceId, CancellationToken ct)
		{

			string manager = null;
			var (handler, _) = await TryGetSessionHandler(context, deviceId, ct);

			if (!String.IsNullOrEmpty(deviceId) && handler != null)
			{
				manager = handler.WesInstance.CustomImagesPath;
			}

			// A null path shares the "" entry, and the factory then gets null as path. Under
			// concurrent first calls for one key the factory may run more than once, though only
			// one manager is kept.
			return s_imageManagers.GetOrAdd(manager ?? "", key => new WesImagesManager(context, "Lexmark", "default", manager));
		}

		/// <summary>
		/// Resolves a NetPod box id to its queue's session handler, returning either the handler or
		/// an error message, never both.
		/// </summary>
		public static async ValueTask<(WesDeviceSessionHandler Handler, string Error)> TryGetSessionHandler(WatchdocContext context, string netpodBoxId, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Trying to find queue for boxId: {netpodBoxId} ...");

			var queue = context.GetQueueByNetPodId(netpodBoxId, true);
			// A proxy-type queue found directly is also re-resolved through the proxy queue
			// manager.
			if (queue == null || queue.Type == QueueType.Proxy)
			{
				// When either manager is null, the queue from the first lookup, null or proxy, is
				// kept.
				if (context.ClusterManager.ProxyQueueManager is not null && context.JsonDbQueues is not null) // only on main node
				{
					// => try to map to a netpod proxy queue
					var queueId = context.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(netpodBoxId);

					// A null mapping leaves queue unchanged; otherwise the TryGetQueue result
					// replaces it whatever success says, so a null result leads to the error
					// below.
					if (queueId != null)
					{
						// try to create it on the fly
						var (success, proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct).ConfigureAwait(false);

						queue = proxyQueue;
					}
				}
			}
			// The message is both logged and returned.
			if (queue == null)
			{
				var error = $"Invalid Configuration: No corresponding Queue could be found for boxId='{netpodBoxId}'.";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			var handler = queue.DeviceSessionHandler;
			if (handler == null)
			{
				var error = $"Could not find or create a session handler for queue {queue.Id}";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			// On success Error is null.
			return (handler, null);
		}

	}

}
