/*
 * Builds the MVC application that serves the WES 3.0 simulator, and resolves the per-queue session
 * handlers and image managers its controllers depend on. CreateHandler publishes named script and
 * stylesheet bundles through a bundle controller factory, maps image and font folders to embedded
 * resource providers, registers the simulator controllers and stores the finished application in
 * App. TryGetSessionHandler looks a queue up locally or through the proxy queue manager and
 * returns either a handler or an error message; GetSessionHandler turns that message into an
 * exception. GetImagesManager reuses the same lookup to pick a custom images path and caches one
 * WesImagesManager per path in a process-wide dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Simulator30.Controllers;
using Renvolia.WES.Controllers;
using Renvolia.WES.Scan;
using Renvolia.WES.Simulator;
using Renvolia.WES.Simulator30.Controllers;
using Renvolia.WES.V30;

namespace Renvolia.WES.Simulator30
{
	/// <summary>
	/// Holds only static members, so App and the image manager cache are shared by every caller in
	/// the process.
	/// </summary>
	public class Simulator30Helper
	{
		/// <summary>
		/// CreateHandler takes its mount path from its appPath argument and does not read this
		/// value.
		/// </summary>
		public static readonly string DefaultApplicationPath = "/dsp/WES30/Simulator";
		/// <summary>
		/// Trace sink for TryGetSessionHandler; each message is guarded by IsProfile or IsWarning,
		/// so the string is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "Simulator30Helper");

		/// <summary>
		/// Null until CreateHandler runs; each later call replaces it with the newly built
		/// application.
		/// </summary>
		public static MvcApplication App { get; private set; }

		/// <summary>Creates a new SimulatorBundle from a list of JavaScript files.</summary>
		private static IDspContentBundle CreateScriptBundle(string action, IEnumerable<string> paths, bool minify, IDspContentProvider provider)
		{
			// Shorthand that always includes the common dependencies.
			return CreateScriptBundle(action, paths, true, minify, provider);
		}

		/// <summary>Creates a new WES bundle from a list of files</summary>
		private static IDspContentBundle CreateScriptBundle(string action, IEnumerable<string> paths, bool addCommonDependencies, bool minify, IDspContentProvider provider)
		{
			// The action name drives both the bundle name and its URL, e.g. action "Login" gives
			// bundle "Js_Login" served at "~/Bundles/Login.js".
			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);

			// These two files are added before anything else, ahead of the caller's paths.
			if (addCommonDependencies)
			{
				bundle.AddFiles(new string[] {
					"~/V30/Content/Scripts/EnumsAndModels.js",
					"~/V30/Content/Scripts/ConfigNoTouch.js"
				});
			}

			// Actions ending in "NoJQuery" (any case) get Tools.js from the V20 script resources
			// instead of the V30 common files, even when addCommonDependencies is false;
			// "LoginNoJQuery" through the four-argument overload therefore holds
			// EnumsAndModels.js, ConfigNoTouch.js, Tools.js and LoginNoJQuery.js, but not
			// CommonJsFiles or Config.js.
			if (action.EndsWith("NoJQuery", StringComparison.OrdinalIgnoreCase))
			{
				var scriptProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(Simulator30Helper).Assembly);
				bundle.AddFile("~/Tools.js", scriptProvider);
			}
			else if (addCommonDependencies)
			{
				// Substring(1) drops the first character of each shared path before "~/V30" is
				// prefixed, so a path such as "~/Content/Scripts/X.js" becomes
				// "~/V30/Content/Scripts/X.js".
				bundle.AddFiles(Wes30Helper.CommonJsFiles.Select(p => "~/V30" + p.Substring(1)));
				bundle.AddFile("~/V30/Content/Scripts/Config.js");
			}

			// The caller's own files come last, after whatever dependencies were added above.
			bundle.AddFiles(paths);

			return bundle;
		}

		/// <summary>Creates a new WES bundle from a list of stylesheet files.</summary>
		private static IDspContentBundle CreateStyleBundle(string action, IEnumerable<string> paths, bool minify, IDspContentProvider provider)
		{
			// Shorthand that always prepends the common V30 stylesheets.
			return CreateStyleBundle(action, paths, true, minify, provider);
		}

		/// <summary>Creates a new WES bundle from a list of stylesheet files.</summary>
		private static IDspContentBundle CreateStyleBundleCustom(string action, List<(string path, IDspContentProvider provider)> paths, bool minify, IDspContentProvider provider)
		{
			// Each extra file carries its own provider, so one bundle can mix the shared scan
			// stylesheets, read through the bundle's default provider, with a brand-specific file
			// from another resource namespace.
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);

			// Unlike the V30 lists, these names are appended to "~/Scan/" as they are, with no
			// character removed.
			bundle.AddFiles(Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p));

			foreach (var path in paths)
			{
				bundle.AddFile(path.path, path.provider);
			}

			return bundle;
		}

		/// <summary>Creates a new WES bundle from a list of stylesheet files.</summary>
		private static IDspContentBundle CreateStyleBundle(string action, IEnumerable<string> paths, bool addCommonDependencies, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);

			if (addCommonDependencies)
			{
				// Same "~/V30" rewrite as the common scripts: the first character of each path is
				// replaced by "~/V30".
				bundle.AddFiles(Wes30Helper.CommonCssFiles.Select(p => "~/V30" + p.Substring(1)));
			}

			bundle.AddFiles(paths);

			return bundle;
		}

		/// <summary>Creates a new WES bundle from a list of stylesheet files.</summary>
		private static IDspContentBundle CreateOneStyleSheetBundle(string action, string[] paths, bool minify, IDspContentProvider provider)
		{
			// No shared stylesheets are added; the bundle contains exactly the given files.
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);

			bundle.AddFiles(paths);

			return bundle;
		}
		
		/// <summary>
		/// Builds a new application on every call; both arguments are checked by contract before
		/// anything is created.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			// This provider becomes the application's resolver, and GetImagesManager later
			// requires WatchdocContext from it.
			var services = context.GetServices().BuildServiceProvider();

			var handler = new MvcApplication("WesSimulator30", appPath, resolver: services);

			// Each provider reads from a different embedded resource namespace of this assembly;
			// configCssProvider is the default provider for most bundles below, scripts included.
			var configCssProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(Simulator30Helper).Assembly);
			var rootProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Simulator30.SiteRoot", typeof(Simulator30Helper).Assembly);
			var sharpRootProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Sharp.SiteRoot", typeof(Simulator30Helper).Assembly);
			var lexmarkRootProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.cSF.SiteRoot", typeof(Simulator30Helper).Assembly);
			var kmRootProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta.SiteRoot", typeof(Simulator30Helper).Assembly);
			var xeroxRootProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Xerox.EIP.SiteRoot", typeof(Simulator30Helper).Assembly);

			// The simulator's own site root is the application's content provider, and it also
			// supplies the Simu stylesheet and the SimuImages folder.
			handler.ContentProvider = rootProvider;

			var factory = new MvcBundleControllerFactory();

			// Both flags are constant, so every bundle built from them below is published with
			// minification on.
			var isMinifyEnabled = true;
			var isCacheEnabled = true;

			factory.Publish(CreateOneStyleSheetBundle("Simu", new[]
			{
				"~/Content/CSS/Simu.css",
			}, isCacheEnabled, rootProvider));

			var loginScripts = new List<string>
			{
				"~/V30/Content/Scripts/Login.js",
				"~/V30/Content/Scripts/Core.js"
			};
			var loginStyleSheets = new List<string>
			{
				"~/V30/Content/CSS/Login.css"
			};

			// Common dependencies are skipped, so each jQuery bundle holds just the library file
			// and the three versions are served as separate bundles.
			factory.Publish(CreateScriptBundle("JQuery_320", new[] { "~/V30/Content/Scripts/JQuery-3.2.0.js" }, false, isMinifyEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("JQuery_360", new[] { "~/V30/Content/Scripts/JQuery-3.6.0.js" }, false, isMinifyEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("JQuery_371", new[] { "~/V30/Content/Scripts/JQuery-3.7.1.js" }, false, isMinifyEnabled, configCssProvider));

			// Gets the full common script set followed by Login.js and Core.js.
			factory.Publish(CreateScriptBundle("Login", loginScripts, isMinifyEnabled, configCssProvider));
			// Takes the NoJQuery branch of CreateScriptBundle, so it receives Tools.js instead of
			// the jQuery-based common scripts.
			factory.Publish(CreateScriptBundle("LoginNoJQuery", new[]
			{
				"~/V30/Content/Scripts/LoginNoJQuery.js"
			}, isMinifyEnabled, configCssProvider));
			// Login stylesheets are preceded by the common V30 stylesheets.
			factory.Publish(CreateStyleBundle("Login", loginStyleSheets, isCacheEnabled, configCssProvider));

			// Gallery login style sheet
			var galleryLoginStyle = TextFilesBundle.Css("Css_Gallery", "~/Bundles/Gallery.css", false, configCssProvider);
			// Built directly rather than through the helpers, so no shared files are added and
			// minification is off.
			galleryLoginStyle.AddFile("~/Gallery/Content/CSS/gallery.css");
			factory.Publish(galleryLoginStyle);

			var galleryLoginScript = TextFilesBundle.JavaScript("Js_Gallery", "~/Bundles/Gallery.js", false, configCssProvider);
			galleryLoginScript.AddFile("~/Gallery/Content/Scripts/app-login.js");
			factory.Publish(galleryLoginScript);

			// Small-screen bundles carry only their own lists, without the common V30 files.
			factory.Publish(CreateStyleBundle("SmallScreen", Wes30Helper.SmallScreenCssFiles.Select(p => "~/V30" + p.Substring(1)), false, isCacheEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("SmallScreen", Wes30Helper.SmallScreenJsFiles.Select(p => "~/V30" + p.Substring(1)), false, isMinifyEnabled, configCssProvider));

			factory.Publish(CreateStyleBundle("BillingCodes", new[] { "~/V30/Content/CSS/BillingCodes/BillingCodes.css" }, false, isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundle("BillingCodesSmallScreen", new[] { "~/V30/Content/CSS/SmallScreen/BillingCodes.css" }, false, isCacheEnabled, configCssProvider));
			// The three BillingCodes bundles contain just their single file each.
			factory.Publish(CreateScriptBundle("BillingCodes", new[] { "~/V30/Content/Scripts/BillingCodes/BillingCodes.js" }, false, isMinifyEnabled, configCssProvider));

			// The desktop Jobs stylesheet gets the common V30 files; its small-screen counterpart
			// on the next line does not.
			factory.Publish(CreateStyleBundle("Jobs", Wes30Helper.JobsCssFiles.Select(p => "~/V30" + p.Substring(1)), isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundle("JobsSmallScreen", Wes30Helper.JobsSmallScreenCssFiles.Select(p => "~/V30" + p.Substring(1)), false, isCacheEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("Jobs", Wes30Helper.JobsJsFiles.Select(p => "~/V30" + p.Substring(1)), isMinifyEnabled, configCssProvider));

			// Scan script paths come from WesScanHelper as they are, with no "~/V30" rewrite and
			// no common files.
			factory.Publish(CreateScriptBundle("Scan", WesScanHelper.GetScanJsFiles(), false, isMinifyEnabled, configCssProvider));
			// The four scan stylesheet bundles use the same relative path but different brand
			// providers, so each bundle embeds that brand's ScanSettings.css after the shared scan
			// styles.
			factory.Publish(CreateStyleBundleCustom("ScanKm", new() { ("~/Content/V30/CSS/ScanSettings.css", kmRootProvider) }, isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundleCustom("ScanXerox", new() { ("~/Content/V30/CSS/ScanSettings.css", xeroxRootProvider) }, isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundleCustom("ScanSharp", new() { ("~/Content/V30/CSS/ScanSettings.css", sharpRootProvider) }, isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundleCustom("ScanLexmark", new() { ("~/Content/V30/CSS/ScanSettings.css", lexmarkRootProvider) }, isCacheEnabled, configCssProvider));

			// JobBrowsing and JobCutting follow the Jobs pattern: common styles for desktop, none
			// for small screen, common scripts for the script bundle.
			factory.Publish(CreateStyleBundle("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select(p => "~/V30" + p.Substring(1)), isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundle("JobBrowsingSmallScreen", Wes30Helper.JobBrowsingSmallScreenCssFiles.Select(p => "~/V30" + p.Substring(1)), false, isCacheEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select(p => "~/V30" + p.Substring(1)), isMinifyEnabled, configCssProvider));

			factory.Publish(CreateStyleBundle("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => "~/V30" + p.Substring(1)), isCacheEnabled, configCssProvider));
			factory.Publish(CreateStyleBundle("JobCuttingSmallScreen", Wes30Helper.JobCuttingSmallScreenCssFiles.Select(p => "~/V30" + p.Substring(1)), false, isCacheEnabled, configCssProvider));
			factory.Publish(CreateScriptBundle("JobCutting", Wes30Helper.JobCuttingJsFiles.Select(p => "~/V30" + p.Substring(1)), isMinifyEnabled, configCssProvider));


			// Controller factory
			handler.Dispatcher.RegisterController(factory);

			// Static files

			// Common CSS images (common between main web app and wes)
			handler.Dispatcher.MapFolder("~/Content/Images", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(Simulator30Helper).Assembly));
			// config.css images
			handler.Dispatcher.MapFolder("~/Content/CSS/images/login", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Gallery", typeof(Simulator30Helper).Assembly));
			// Scan images
			handler.Dispatcher.MapFolder("~/Content/ScanImages", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(Simulator30Helper).Assembly));
			// Fonts
			handler.Dispatcher.MapFolder("~/Content/Fonts", null, null, content => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(Simulator30Helper).Assembly));
			// Simulator images
			handler.Dispatcher.MapFolder("~/Content/SimuImages", null, null, content => TimeSpan.FromHours(1), rootProvider);

			// Km Scan images
			handler.Dispatcher.MapFolder("~/Content/Km/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1), kmRootProvider);
			// Xerox Scan images
			handler.Dispatcher.MapFolder("~/Content/Xerox/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1), xeroxRootProvider);
			// Lexmark Scan images
			handler.Dispatcher.MapFolder("~/Content/Lexmark/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1), lexmarkRootProvider);
			// Sharp Scan images
			handler.Dispatcher.MapFolder("~/Content/Sharp/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1), sharpRootProvider);

			// register the WES controller
			handler.Dispatcher.RegisterController<Simulator30WebController>();

			// The remaining controllers are registered after the bundle factory and folder
			// mappings.
			handler.Dispatcher.RegisterController<Simulator30RpcController>();
			handler.Dispatcher.RegisterController<SimulatorIndexControllerV30>();

			handler.Dispatcher.RegisterController<Simulator30ScanRpcController>();

			// A factory delegate is used so each WesImagesController receives the image manager
			// chosen for that request's device.
			handler.Dispatcher.RegisterController<WesImagesController>(controllerContext => new WesImagesController(GetImagesManager(controllerContext)));

			// App is only assigned once all bundles, folders and controllers are registered.
			App = handler;

			return handler;
		}

		/// <summary>
		/// Cancellation is checked before the lookup starts; every failure reported by
		/// TryGetSessionHandler becomes an InvalidOperationException carrying its message, with a
		/// generic message if none is given.
		/// </summary>
		public static async ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var (handler, error) = await TryGetSessionHandler(context, queueId, ct);
			if (handler == null)
			{
				throw new InvalidOperationException(error ?? "Failed to get session handler for this device");
			}

			return handler;
		}

		/// <summary>
		/// Lookup failures come back as (null, message) instead of an exception, in this order:
		/// queue not found, not a job queue, NetPod disabled, no session handler.
		/// </summary>
		public static async ValueTask<(WesDeviceSessionHandler Handler, string Error)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue WES Simulator device " + queueId);

			// The local queue list is consulted first.
			var queue = context.GetQueue(queueId);

			// Both a missing queue and a local proxy queue go to the proxy manager, whose result
			// replaces queue even when null; when no proxy manager exists, a local proxy queue is
			// kept and is then tested by the JobQueue cast below.
			if (queue == null || queue.Type == QueueType.Proxy)
			{
				// Try to find a proxy queue
				if (context.ClusterManager.ProxyQueueManager != null)
				{
					var (_, proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					queue = proxyQueue;
				}
			}

			if (queue == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: Could not find any queue with specified id '" + queueId + "'.");
				return (null, "Invalid Configuration: Could not find any queue with specified id '" + queueId + "'.");
			}

			// Only a JobQueue exposes DeviceSessionHandler, so any other queue type is rejected
			// here.
			var jobQueue = queue as JobQueue;
			if (jobQueue == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Invalid configuration: The specified queue '{queueId}' is of type {queue.Type} which is not supported by this operation.");
				// not a valid queue id
				return (null, "Invalid Configuration: This type of queue does not support this operation.");
			}

			// Queues with NetPod disabled are refused before their handler is read.
			if (!queue.IsNetPodEnabled)
			{
				return (null, "Queue '" + queue.Id + "' is not configured to have a WES Session Handler! Please update the configuration (box-enabled == false)");
			}

			// Get an IP handler for that queue
			var handler = jobQueue.DeviceSessionHandler;
			// A job queue may have no session handler, which is reported as a configuration error.
			if (handler == null)
			{
				// This can happen is the queue was not set as WES started, but the callback is still active and sending events
				if (Sioux.IsWarning) Sioux.Warning("Could not find or create a session handler for queue '" + queue.Id + "'.");
				return (null, "Invalid Configuration: Could not create a simulated session handler for this device.");
			}

			return (handler, null);
		}

		/// <summary>
		/// One manager per custom images path, with "" for the default; entries live for the
		/// process and are shared across requests and applications.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

		/// <summary>
		/// The device comes from the "deviceId" request parameter, falling back to "queueId" when
		/// it is empty.
		/// </summary>
		internal static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{
			var watchdoc = controllerContext.Resolver.Requires<WatchdocContext>();

			string customPath = null;
			string deviceId = controllerContext.Request.Params["deviceId"];
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = controllerContext.Request.Params["queueId"];
			}

			if (!string.IsNullOrEmpty(deviceId))
			{
				// Blocks on the asynchronous lookup and ignores its error, so an unknown device or
				// queue simply falls back to the default images manager.
				var (handler, _) = TryGetSessionHandler(watchdoc, deviceId, controllerContext.Cancellation).GetAwaiter().GetResult();
				if (handler != null)
				{
					customPath = handler.WesInstance.CustomImagesPath;
				}
			}

			// ConcurrentDictionary keys cannot be null, hence the "" key; under contention the
			// factory may run more than once, but only one manager is stored and returned for a
			// key.
			return s_imageManagers.GetOrAdd(customPath ?? "", (key) =>
			{
				return new WesImagesManager(watchdoc, "Simulator", "default", customPath);
			});
		}



        /// <summary>
        /// Matches the queue brand case-insensitively through ToLower, e.g. "Xerox" becomes "xerox"
        /// and maps to Xerox; a null brand or any unlisted value returns defaultValue, which is Km
        /// unless the caller passes another.
        /// </summary>
        public static SupportedScanBrand GetScanBrand(JobQueue queue, SupportedScanBrand defaultValue = SupportedScanBrand.Km)
        {
            switch (queue.Brand?.ToLower())
            {
                case "lexmark": return SupportedScanBrand.Lexmark;
                case "km": return SupportedScanBrand.Km;
                case "sharp": return SupportedScanBrand.Sharp;
                case "xerox": return SupportedScanBrand.Xerox;
                default: return defaultValue;
            }
        }

	}
}
