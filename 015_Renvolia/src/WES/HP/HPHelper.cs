/*
 * Builds and configures the MVC web application for HP devices. Script and style bundles for the
 * V20 screens (one style per screen size) and the V30 pages are published to a bundle controller
 * factory. Embedded image and font folders are mapped, every controller and web service is
 * registered, and the result is kept in the static App property. Helpers resolve a queue id to its
 * WesDeviceSessionHandler, falling back to the cluster proxy queue manager, and parse ISO 8601
 * durations into an end date. WesImagesManager instances are shared across requests, keyed by
 * custom images path and screen resolution.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.WES.Controllers;
using Renvolia.WES.HP.Controllers;
using Renvolia.WES.Scan;
using Renvolia.WES.V30;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Ticketing;

namespace Renvolia.WES.HP
{
    public class HPHelper
    {
        public static readonly string DefaultApplicationPath = "/dsp/HP";
        /// <summary>
        /// Logging sink tagged "WESHP"; every call below checks IsProfile or IsWarning first, so
        /// message strings are only built when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WESHP", nameof(HPHelper));
        /// <summary>
        /// Set by CreateHandler; a later call replaces the previously stored application.
        /// </summary>
        public static MvcApplication App { get; private set; }

        /// <summary>
        /// Image managers shared by all requests, keyed by "customPath:resolution"; concurrent
        /// because GetImagesManager runs once per WesImagesController creation, possibly from
        /// parallel requests.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

        #region Web Server...

        #region Create bundle's functions...

        /// <summary>
        /// Bundle "Js_&lt;action&gt;" served at "~/Bundles/&lt;action&gt;.js". Tools.js comes from
        /// the embedded V20 Scripts resources, followed by Common.js and Layout.js, then the
        /// screen's own script. The action "Base" gets only the shared files.
        /// </summary>
        private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
        {
            var scriptBundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
            var scriptProvider = new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(HPHelper).Assembly);
            scriptBundle.AddFile("~/Tools.js", scriptProvider);
            scriptBundle.AddFiles("~/Content/V20/Scripts/Common.js", "~/Content/V20/Scripts/Layout.js");
            if (action != "Base")
            {
                scriptBundle.AddFile("~/Content/V20/Scripts/" + action + ".js");
            }
            return scriptBundle;
        }

        /// <summary>
        /// Starts from an empty "Js_&lt;action&gt;_30" bundle whose provider is commonProvider,
        /// then appends the V30 common scripts, ConfigTouchEnabled.js, the site's own Common.js
        /// from provider, and finally the page paths, so page scripts follow the shared ones.
        /// Common paths are rebased by dropping their first two characters, e.g.
        /// "~/Content/Scripts/X.js" becomes "~/V30/Content/Scripts/X.js".
        /// </summary>
        public static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
        {
            var scriptBundle = CreateStrictScriptBundle30(action, null, minify, commonProvider);

            //* V30 Common *//
            scriptBundle.AddFiles(Wes30Helper.CommonJsFiles.Select(p => "~/V30/" + p.Substring(2)));
            scriptBundle.AddFile("~/V30/Content/Scripts/ConfigTouchEnabled.js");
            scriptBundle.AddFile("~/Content/V30/Scripts/Common.js", provider);
            //* V30 Common *//

            scriptBundle.AddFiles(paths);
            return scriptBundle;
        }

        /// <summary>
        /// Creates a "Js_&lt;action&gt;_30" bundle with only the given paths; a null paths array
        /// leaves it empty, which CreateScriptBundle30 relies on.
        /// </summary>
        public static TextFilesBundle CreateStrictScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider)
        {
            var scriptBundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);
            if (paths != null)
                scriptBundle.AddFiles(paths);

            return scriptBundle;
        }

        /// <summary>
        /// Same bundle name and URL as the other V30 script builders, but without the V30 common
        /// files. commonPaths are added with the bundle's commonProvider and specificPaths with
        /// provider; either list may be null.
        /// </summary>
        public static IDspContentBundle StrictCreateScriptBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
        {
            var scriptBundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);
            if (commonPaths != null)
                scriptBundle.AddFiles(commonPaths);
            if (specificPaths != null)
                scriptBundle.AddFiles(specificPaths, provider);

            return scriptBundle;
        }

        /// <summary>
        /// The action may contain a slash: for key "S/Jobs" the bundle is served at
        /// "~/Bundles/S/Jobs.css" and reads "~/Content/V20/CSS/S/Jobs.css".
        /// </summary>
        private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
        {
            var styleBundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);

            styleBundle.AddFile("~/Content/V20/CSS/" + action + ".css");

            return styleBundle;
        }

        /// <summary>
        /// Unlike the script builders, the bundle itself is created with provider, so the shared
        /// V30 CSS and commonPaths are passed commonProvider explicitly. Order is V30 common CSS,
        /// then commonPaths, then specificPaths; null lists are skipped.
        /// </summary>
        public static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
        {
            var styleBundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, provider);

            //* V30 Common *//
            styleBundle.AddFiles(Wes30Helper.CommonCssFiles.Select(p => "~/V30/" + p.Substring(2)), commonProvider);
            //* V30 Common *//

            if (commonPaths != null)
                styleBundle.AddFiles(commonPaths, commonProvider);
            if (specificPaths != null)
                styleBundle.AddFiles(specificPaths, provider);

            return styleBundle;
        }

        /// <summary>
        /// Same as CreateStyleBundle30 minus the V30 common CSS, used where a page or skin
        /// stylesheet must stand alone.
        /// </summary>
        public static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
        {
            var styleBundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, provider);

            if (commonPaths != null)
                styleBundle.AddFiles(commonPaths, commonProvider);
            if (specificPaths != null)
                styleBundle.AddFiles(specificPaths, provider);

            return styleBundle;
        }

        #endregion

        /// <summary>
        /// Both arguments must be non-null. Services from the context are built into the resolver
        /// handed to the application, and site files default to the embedded SiteRoot resources
        /// while shared V30 files come from the embedded Web resources. Every bundle is published
        /// to the factory before the factory is registered with the dispatcher.
        /// </summary>
        public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
        {
            Contract.NotNull(context, nameof(context));
            Contract.NotNull(appPath, nameof(appPath));

            var resolver = context.GetServices().BuildServiceProvider();

            var app = new MvcApplication("WesHP", appPath, resolver: resolver);
            var provider = new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot", typeof(HPHelper).Assembly);
            var commonProvider = new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(HPHelper).Assembly);

            app.ContentProvider = provider;

            var cvf = new MvcBundleControllerFactory();

            // Both flags are constants, so every bundle below is built with minification on.
            const bool minify = true;
            const bool minifyCSS = true;

            #region 2.0

            // Versions Classiques

            var screens = new[] { "Choice", "UnknownUser", "Jobs", "JobDetails", "JobZoom", "JobEdit", "Login", "SelfReg", "SelfRegDone" };
            // Nine screens each produce one script bundle, plus one style bundle per screen size.
            // For a size name S and screen "Jobs" the style key is "S/Jobs".
            foreach (var screen in screens)
            {
                cvf.Publish(CreateScriptBundle20(screen, minify, provider));

                foreach (var screenSize in HPConstantes.AllScreenSizeNames)
                {
                    var key = string.Format("{0}/{1}", screenSize, screen);

                    cvf.Publish(CreateStyleBundle20(key, minifyCSS, provider));
                }
            }

            #endregion

            #region 3.0

            // Versions V30

            cvf.Publish(CreateStrictScriptBundle30("JQuery_320", new[] {
                "~/V30/Content/Scripts/JQuery-3.2.0.js"
            }, minify, commonProvider));

            // Each jQuery bundle holds a single file served from commonProvider, e.g.
            // "Js_JQuery_360_30".
            cvf.Publish(CreateStrictScriptBundle30("JQuery_360", new[] {
                "~/V30/Content/Scripts/JQuery-3.6.0.js"
            }, minify, commonProvider));

            cvf.Publish(CreateStrictScriptBundle30("JQuery_371", new[] {
                "~/V30/Content/Scripts/JQuery-3.7.1.js"
            }, minify, commonProvider));

            // Login script bundle: the V30 common scripts followed by Login.js.
            cvf.Publish(CreateScriptBundle30("Login", new[]{
				"~/V30/Content/Scripts/Login.js"
			}, minify, commonProvider, provider));

            // One Login stylesheet per device skin; commonPaths is null, so each holds the V30
            // common CSS plus the skin file from provider.
            cvf.Publish(CreateStyleBundle30("Login_phantom", null, new[] {
                "~/Content/V30/CSS/Login_phantom.css"
            }, minifyCSS, commonProvider, provider));

            cvf.Publish(CreateStyleBundle30("Login_wj15", null, new[] {
                "~/Content/V30/CSS/Login_wj15.css"
            }, minifyCSS, commonProvider, provider));

            cvf.Publish(CreateStyleBundle30("Login_wj26", null, new[] {
                "~/Content/V30/CSS/Login_wj26.css"
            }, minifyCSS, commonProvider, provider));

            cvf.Publish(CreateStyleBundle30("Login_wj27", null, new[] {
                "~/Content/V30/CSS/Login_wj27.css"
            }, minifyCSS, commonProvider, provider));

			cvf.Publish(CreateStyleBundle30("Login_aurora", null, new[] {
                "~/Content/V30/CSS/Login_aurora.css"
            }, minifyCSS, commonProvider, provider));

			//* Jobs
			cvf.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													null, minifyCSS, commonProvider, provider));

			// Small-screen variants use the strict builder, so they hold only their own list
			// without the V30 common CSS.
			cvf.Publish(StrictCreateStyleBundle30("JobsSmallScreen", Wes30Helper.JobsSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													null, minifyCSS, commonProvider, provider));

			cvf.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													minify, commonProvider, provider));
			//*//

			//* JobCutting
			cvf.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
											 null, minifyCSS, commonProvider, provider));

            // Same rebasing as the other V30 lists: the first two characters are replaced by
            // "~/V30/".
            cvf.Publish(StrictCreateStyleBundle30("JobCuttingSmallScreen", Wes30Helper.JobCuttingSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
                                                    null, minifyCSS, commonProvider, provider));
                                             
            cvf.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
											  minify, commonProvider, provider));
			//*//

			//* JobBrowsing
			cvf.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													null, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("JobBrowsingSmallScreen", Wes30Helper.JobBrowsingSmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													null, minifyCSS, commonProvider, provider));

			cvf.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													minify, commonProvider, provider));
			//*//

			//* SmallScreen
			cvf.Publish(StrictCreateStyleBundle30("SmallScreen", Wes30Helper.SmallScreenCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													null, minifyCSS, commonProvider, provider));

			cvf.Publish(CreateScriptBundle30("SmallScreen", Wes30Helper.SmallScreenJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(),
													minify, commonProvider, provider));
			//*//

			cvf.Publish(StrictCreateStyleBundle30("WJ27", null, new[] {
				"~/Content/V30/CSS/wj27.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("WJ26", null, new[] {
				"~/Content/V30/CSS/wj26.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("WJ15", null, new[] {
				"~/Content/V30/CSS/wj15.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("PHANTOM", null, new[] {
				"~/Content/V30/CSS/phantom.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("AURORA", null, new[] {
				"~/Content/V30/CSS/aurora.css",
			}, minifyCSS, commonProvider, provider));

			// Scan scripts come from WesScanHelper through commonProvider, followed by the
			// touch-swipe plugin and CommonScan.js from the site resources.
			cvf.Publish(StrictCreateScriptBundle30("Scan", WesScanHelper.GetScanJsFiles(), new[] {
				"~/Content/V30/Scripts/jquery.touchSwipe.min.js",
				"~/Content/V30/Scripts/CommonScan.js",
			}, minify, commonProvider, provider));

			// Unlike the V30 lists, scan CSS paths are prefixed with "~/Scan/" without stripping
			// any characters, and are passed as a lazy sequence since the strict builder accepts
			// any IEnumerable.
			cvf.Publish(StrictCreateStyleBundle30("Scan", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new[] {
				"~/Content/V30/CSS/ScanSettings.css",
			}, minifyCSS, commonProvider, provider));

			// Per-skin scan stylesheets, each a single site file with no shared CSS.
			cvf.Publish(StrictCreateStyleBundle30("SCAN_WJ27", null, new[] {
				"~/Content/V30/CSS/scan_wj27.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("SCAN_WJ26", null, new[] {
				"~/Content/V30/CSS/scan_wj26.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("SCAN_WJ15", null, new[] {
				"~/Content/V30/CSS/scan_wj15.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("SCAN_PHANTOM", null, new[] {
				"~/Content/V30/CSS/scan_phantom.css",
			}, minifyCSS, commonProvider, provider));

			cvf.Publish(StrictCreateStyleBundle30("SCAN_AURORA", null, new[] {
				"~/Content/V30/CSS/scan_aurora.css",
			}, minifyCSS, commonProvider, provider));

			#endregion

			// Registered only after all bundles above have been published to it.
			app.Dispatcher.RegisterController(cvf);

			// Each mapped folder's lambda returns one hour whatever the content. Images come from
			// the embedded V30 resources, scan images from the embedded Scan resources.
			app.Dispatcher.MapFolder(path: "~/Content/Images", alias: null, name: null, content => TimeSpan.FromHours(1), contentProvider: new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(HPHelper).Assembly));
			app.Dispatcher.MapFolder(path: "~/Content/ScanImages", alias: null, name: null, content => TimeSpan.FromHours(1), contentProvider: new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(HPHelper).Assembly));

			// Requests under "~/Content/HP/ScanImages" use the alias "~/Content/V30/ScanImages"
			// and read from the SiteRoot resources.
			app.Dispatcher.MapFolder("~/Content/HP/ScanImages", "~/Content/V30/ScanImages", null, content => TimeSpan.FromHours(1),
				contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.HP.SiteRoot", typeof(HPHelper).Assembly));

			app.Dispatcher.MapFolder("~/Content/Fonts", null, null, content => TimeSpan.FromHours(1), new global::Renvolia.Web.Hosting.EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(HPHelper).Assembly));
			// No content provider is passed here, unlike the folders above.
			app.Dispatcher.MapFolder("~/Content/V20", null, null, content => TimeSpan.FromHours(1));

            app.Dispatcher.RegisterController<HPAuthenticateController>();
			app.Dispatcher.RegisterWebService<HPAuthenticationAgentController21>();
			app.Dispatcher.RegisterWebService<HPAuthorizationAgentController21>();
			app.Dispatcher.RegisterController<HPEventNotificationController21>();
			app.Dispatcher.RegisterController<HPWebController>();
			app.Dispatcher.RegisterController<HPRpcController>();
			app.Dispatcher.RegisterController<HPSoapManagerController>();
            app.Dispatcher.RegisterController<HPWebController30>();
            app.Dispatcher.RegisterController<HPRpcController30>();
			app.Dispatcher.RegisterController<Watchdoc.SpoolMonitor.WES.HP.Controllers.HPScanRPCController>();

			// Each WesImagesController gets the manager matching the requesting device's images
			// path and resolution.
			app.Dispatcher.RegisterController<WesImagesController>(ctx => new WesImagesController(GetImagesManager(ctx)));
			App = app;

			App = app;

			return app;
		}

		#region Helper functions...

		/// <summary>
		/// The duration starts from the local current time.
		/// </summary>
		public static bool TryParseISO8601Duration(string iso8601Duration, out DateTime endOfDuration)
		{
			// Uses default start time = now
			return TryParseISO8601Duration(iso8601Duration, DateTime.Now, out endOfDuration);
		}

		/// <summary>
		/// Tries to parse the iso8601Duration.
		/// </summary>
		/// <remarks>
		/// - Can parse durations made with: years/months/weeks/Days/hours/minutes/seconds
		/// - DateTime time only allowed, no TimeSpan.
		/// </remarks>
		/// <returns></returns>
		public static bool TryParseISO8601Duration(string iso8601Duration, DateTime startOfDuration, out DateTime endOfDuration)
		{
			// XmlConvert.ToTimeSpan reads the xs:duration form; any exception it throws, e.g. on
			// malformed text, yields false with a default end. With start 10:00 and "PT1H30M", the
			// end is 11:30.
			TimeSpan ts;
			try
			{
				ts = XmlConvert.ToTimeSpan(iso8601Duration);
			}
			catch (Exception)
			{
				endOfDuration = default;
				return false;
			}
			// Durations past DateTime.MaxValue are clamped rather than rejected: the result is
			// MaxValue and the method still returns true.
			var maxDuration = DateTime.MaxValue - startOfDuration;
			if (ts > maxDuration)
			{
				endOfDuration = DateTime.MaxValue;
				return true;
			}
			try
			{
				endOfDuration = startOfDuration + ts;
				return true;
			}
			catch (ArgumentOutOfRangeException)
			{
				endOfDuration = DateTime.MaxValue;
				return true;
			}
			catch (Exception)
			{
				endOfDuration = default;
				return false;
			}
		}

		#endregion

		#region Get session handler...

		/// <summary>
		/// Throws if already cancelled, then turns a failed lookup into an
		/// InvalidOperationException carrying the lookup's error text.
		/// </summary>
		public static async ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue for: queueId=" + (queueId ?? "<null>"));

			var (handler, error) = await TryGetSessionHandler(context, queueId, ct);
			if (handler == null)
			{
				throw new InvalidOperationException(error);
			}

			return handler;
		}

		/// <summary>
		/// Resolution order: the local queue first; if it is missing or of Proxy type and a proxy
		/// queue manager exists, the cluster result replaces it. The queue must then be a JobQueue
		/// whose DeviceSessionHandler is a WesDeviceSessionHandler. Each failure is logged as a
		/// warning and returned as (null, message); success returns (handler, null).
		/// </summary>
		public static async Task<(WesDeviceSessionHandler Handler, string Error)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue for: queueId=" + queueId);

			var queue = context.GetQueue(queueId);
			if (queue == null || queue.Type == Watchdoc.HAL.QueueType.Proxy)
			{
				if (context.ClusterManager.ProxyQueueManager != null)
				{
					// The found flag is not checked; queue takes whatever proxyQueue holds, and a
					// null there leads to the not-found error below.
					var (found, proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					queue = proxyQueue;
				}
			}
			if (queue == null)
			{
				var error = "Invalid Configuration: No corresponding Queue could be found for id='" + queueId + "'.";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}
			if (Sioux.IsProfile) Sioux.Profile("Queue found for id " + queue.Id);

			if (!(queue is JobQueue jobQueue))
			{
				var error = $"Invalid Configuration: Queue[{queue.Id}] type is invalid [{queue.Type}]";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}
			if (jobQueue.DeviceSessionHandler is not WesDeviceSessionHandler deviceSessionHandler)
			{
				var error = "Invalid Configuration: Could not create KM session handler for this device " + queueId;
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			return (deviceSessionHandler, null);
		}

		#endregion

		#region ImagesManager

		/// <summary>
		/// The device is identified by the "deviceId" request parameter, or "queueId" when that is
		/// empty. The async lookup is waited on synchronously. When a handler is found it must be
		/// an HPSessionHandler, because the cast below reads its ScreenResolution.
		/// </summary>
		public static WesImagesManager GetImagesManager(MvcControllerContext ctx)
		{
			Contract.NotNull(ctx, nameof(ctx));

			var context = ctx.Resolver.Requires<WatchdocContext>();

			string customPath = null;
			string resolution = null;

			var deviceId = ctx.Request.Params["deviceId"];
			if (string.IsNullOrEmpty(deviceId))
				deviceId = ctx.Request.Params["queueId"];

			var (sessionHandler, error) = TryGetSessionHandler(context, deviceId, ctx.Cancellation).GetAwaiter().GetResult();
			if (sessionHandler != null)
			{
				// get CustomImagesPath from config
				customPath = sessionHandler.WesInstance.CustomImagesPath;
				resolution = ((HPSessionHandler)sessionHandler).ScreenResolution;
			}


			// Without a handler or a stored resolution, the resolution is taken from the request
			// through HPScreenDetector, with "wj15" as the second argument.
			if (string.IsNullOrEmpty(resolution))
			{
				// Use default resolution
				var screenDetector = new HPScreenDetector();
				resolution = screenDetector.ExtractScreenName(ctx.Request, "wj15");
			}

			// A null path interpolates as empty, so no custom path and resolution "wj15" give the
			// key ":wj15".
			var key = $"{customPath}:{resolution}";

			// Gets an Images manager from the bank or creates it
			return s_imageManagers.GetOrAdd(key, (k) => new WesImagesManager(context, "HP", resolution, customPath));
		}

        #endregion

        #endregion
    }
}
