/*
 * Builds the Konica Minolta MVC application and its WebDav application, and stores each in a
 * static property. CreateHandler publishes script and style bundles, maps embedded content folders
 * and registers controllers. The 2.0 builders read every file from one site-root provider. The 3.0
 * builders mix shared files from a web-content provider with page files from the site-root
 * provider; the non-strict variants prepend Wes30Helper lists, then delegate to the Strict
 * variants. Session lookup turns a queue id into a job queue's device session handler. Image
 * managers are cached per custom images path in a dictionary shared across requests.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES;
using Renvolia.WES.KonicaMinolta.Controllers;
using Renvolia.WES.V30;
using Renvolia.WES.Web;
using Renvolia.WES.Scan;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Injection;
using Renvolia.Web.Hosting.WebDav;
using Renvolia.WES.Controllers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{

	public static class KMHelper
	{
		public static readonly string DefaultApplicationPath = "/dsp/KonicaMinolta";
		public static readonly string DefaultWebDavPath = "/dsp/WebDav/KonicaMinolta";

		/// <summary>
		/// Set only by CreateHandler once all bundles and controllers are registered, so a second
		/// call replaces the previous application.
		/// </summary>
		public static MvcApplication App { get; private set; }

		/// <summary>
		/// Set only by CreateWebDavHandler; a later call replaces the earlier application.
		/// </summary>
		public static WebDavApplication WebDavApp { get; private set; }

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "KMHelper");

		/// <summary>
		/// The bundle id is "Js_" plus the action and it is served at "~/Bundles/{action}.js".
		/// Files added without an explicit provider are read through the provider passed in.
		/// </summary>
		public static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);

			// The shared tool scripts come from this assembly's embedded resources rather than
			// from the page provider.
			var scriptProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(KMHelper).Assembly, null, null);

			bundle.AddFile("~/Tools.js", scriptProvider);
			bundle.AddFile("~/json2.js", scriptProvider);
			bundle.AddFile("~/../../../../../Scan/Constraint.js");

			bundle.AddFiles("~/Content/V20/Scripts/Common.js",
							"~/Content/V20/Scripts/Layout.js");

			// "Base" gets only the shared and common files, while an action such as "Jobs" also
			// appends "~/Content/V20/Scripts/Jobs.js".
			if (action != "Base")
			{
				bundle.AddFile("~/Content/V20/Scripts/" + action + ".js");
			}

			return bundle;
		}

		public static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The capacity is only a sizing hint, and the list grows if the shared list is longer
			// than the 15 reserved slots.
			var files = new List<string>((paths != null ? paths.Length : 0) + (includeCommon ? 15 : 0));
			if (includeCommon)
			{
				// Each shared path loses its first two characters and gains the "~/V30/" prefix,
				// so a path like "~/Content/Scripts/X.js" becomes "~/V30/Content/Scripts/X.js".
				files.AddRange(Renvolia.WES.V30.Wes30Helper.CommonJsFiles.Select(p => "~/V30/" + p.Substring(2)));
				files.Add("~/V30/Content/Scripts/ConfigNoTouch.js");
			}

			if (paths != null)
				files.AddRange(paths);

			// Everything gathered so far, including the caller's paths, goes in as commonPaths and
			// is read through commonProvider. Only Common.js is read through the page provider.
			return StrictCreateScriptBundle30(action, files, new List<string> { "~/Content/V30/Scripts/Common.js" }, minify, commonProvider, provider);
		}

		public static IDspContentBundle StrictCreateScriptBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string>  specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The "_30" suffix keeps a 3.0 bundle apart from the 2.0 bundle of the same action,
			// for example "Js_Login_30" versus "Js_Login".
			var bundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);

			// Common paths use the bundle's default provider, commonProvider, while specific paths
			// are read through provider. Files are added in this order and either list may be
			// null.
			if (commonPaths != null)
				bundle.AddFiles(commonPaths);
			if (specificPaths != null)
				bundle.AddFiles(specificPaths, provider);
			
			return bundle;
		}

		public static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
		{
			TextFilesBundle bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			bundle.AddFile("~/Content/V20/CSS/" + action + ".css");
			return bundle;
		}

		public static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The capacity is only a sizing hint: a null commonPaths counts as 1, and 5 slots are
			// reserved for the shared files.
			var files = new List<string>((commonPaths != null ? commonPaths.Length : 1) + (includeCommon ? 5 : 0));
			// Shared stylesheets are added before the caller's common paths, using the same
			// "~/V30/" rewrite as the shared scripts.
			if (includeCommon)
				files.AddRange(Renvolia.WES.V30.Wes30Helper.CommonCssFiles.Select(p => "~/V30/" + p.Substring(2)));
			if (commonPaths != null)
				files.AddRange(commonPaths);

			return StrictCreateStyleBundle30(action, files, specificPaths, minify, commonProvider, provider);
		}

		public static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// Uses the same naming and provider split as StrictCreateScriptBundle30, with a "Css_"
			// id and a ".css" path.
			var bundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, commonProvider);

			if (commonPaths != null)
				bundle.AddFiles(commonPaths);
			if (specificPaths != null)
				bundle.AddFiles(specificPaths, provider);

			return bundle;
		}

		/// <summary>
		/// Both arguments are required. The provider built from the site-root resources serves as
		/// the application's default content and as the page-specific bundle source.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			var provider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta.SiteRoot", typeof(KMHelper).Assembly, null, null);
			// Shared web resources, used as the common provider for every 3.0 bundle.
			var providerWeb = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(KMHelper).Assembly, null, null);

			// The application gets its own service provider built from the context's services.
			var services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication("WesKonicaMinolta", appPath, null, null, services) { ContentProvider = provider };

			var bundler = new MvcBundleControllerFactory();
			bool minify = true;
			bool minifyCss = true;

			#region -- 20 --
			// ScriptBundlers
			bundler.Publish(CreateScriptBundle20("Jobs", minify, provider));
			// Each 2.0 page gets one script bundle and one style bundle per body class: netfront,
			// webkit, webkit4 and webkit-full. These match the BodyClass values chosen in
			// KonicaMinoltaWebController.OnBeforeAction.
			bundler.Publish(CreateStyleBundle20("Jobs_netfront", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Jobs_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Jobs_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Jobs_webkit-full", minifyCss, provider));

			bundler.Publish(CreateScriptBundle20("JobDetails", minify, provider));
			bundler.Publish(CreateStyleBundle20("JobDetails_netfront", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobDetails_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobDetails_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobDetails_webkit-full", minifyCss, provider));

			bundler.Publish(CreateScriptBundle20("JobZoom", minify, provider));
			bundler.Publish(CreateStyleBundle20("JobZoom_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobZoom_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobZoom_webkit-full", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobZoom_netfront", minifyCss, provider));

			bundler.Publish(CreateScriptBundle20("JobEdit", minify, provider));
			bundler.Publish(CreateStyleBundle20("JobEdit_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobEdit_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobEdit_webkit-full", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("JobEdit_netfront", minifyCss, provider));

			bundler.Publish(CreateScriptBundle20("Login", minify, provider));
			bundler.Publish(CreateStyleBundle20("Login_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Login_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Login_webkit-full", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("Login_netfront", minifyCss, provider));

			// SelfReg follows the same pattern, with its script bundle published after its styles.
			bundler.Publish(CreateStyleBundle20("SelfReg_netfront", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("SelfReg_webkit", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("SelfReg_webkit4", minifyCss, provider));
			bundler.Publish(CreateStyleBundle20("SelfReg_webkit-full", minifyCss, provider));
			bundler.Publish(CreateScriptBundle20("SelfReg", minify, provider));
			#endregion

			#region -- 30 --
			// Each jQuery version is its own bundle with a single shared file and no page files.
			bundler.Publish(StrictCreateScriptBundle30("JQuery_320", new[] { "~/V30/Content/Scripts/JQuery-3.2.0.js" }, null, minify, providerWeb, provider));
			bundler.Publish(StrictCreateScriptBundle30("JQuery_360", new[] { "~/V30/Content/Scripts/JQuery-3.6.0.js" }, null, minify, providerWeb, provider));
			bundler.Publish(StrictCreateScriptBundle30("JQuery_371", new[] { "~/V30/Content/Scripts/JQuery-3.7.1.js" }, null, minify, providerWeb, provider));

			// Login.js is passed as a path and so ends up among the common files read from
			// providerWeb. Only Common.js comes from the site root.
			bundler.Publish(CreateScriptBundle30("Login", new[] { "~/V30/Content/Scripts/Login.js" }, true, minify, providerWeb, provider));
			// No extra common styles are passed, so the bundle holds the shared CSS followed by
			// Login.css from the site root.
			bundler.Publish(CreateStyleBundle30("Login", null, new[] { "~/Content/V30/CSS/Login.css" }, true, minifyCss, providerWeb, provider));

			bundler.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, true, minifyCss, providerWeb, provider)); 
			bundler.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), true, minify, providerWeb, provider));

			bundler.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), new[] { "~/Content/V30/CSS/JobCutting.css" }, true, minifyCss, providerWeb, provider));
			bundler.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), true, minify, providerWeb, provider));

			bundler.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), null, true, minifyCss, providerWeb, provider)); 
			bundler.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select(p => "~/V30/" + p.Substring(2)).ToArray(), true, minify, providerWeb, provider));
			
			bundler.Publish(StrictCreateStyleBundle30("BillingCodes", new[] { "~/V30/Content/CSS/BillingCodes/BillingCodes.css" }, null, minifyCss, providerWeb, provider));
			bundler.Publish(StrictCreateScriptBundle30("BillingCodes", new[] { "~/V30/Content/Scripts/BillingCodes/BillingCodes.js" }, null, minify, providerWeb, provider));


			// The Scan bundles use the Strict builders, so no Wes30Helper shared files are added.
			// The scan stylesheet paths are only prefixed with "~/Scan/", without stripping.
			bundler.Publish(StrictCreateScriptBundle30("Scan", Renvolia.WES.Scan.WesScanHelper.GetScanJsFiles(), new[] { "~/Content/V30/Scripts/CommonScan.js" }, minify, providerWeb, provider));
			bundler.Publish(StrictCreateStyleBundle30("Scan", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new[] { "~/Content/V30/CSS/ScanSettings.css" }, minifyCss, providerWeb, provider));
			#endregion

			// The bundle controller is registered after every bundle has been published to it.
			app.Dispatcher.RegisterController(bundler);

			var imagesProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(KMHelper).Assembly, null, null);
			
			// Every content item under these mapped folders is given a one-hour lifetime by the
			// lambda.
			app.Dispatcher.MapFolder("~/Content/Images", null, null, (content) => TimeSpan.FromHours(1), imagesProvider);
			
			app.Dispatcher.MapFolder("~/Content/ScanImages", null, null, (content) => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(KMHelper).Assembly, null, null));
			// This mapping is the only one that passes a second path, and it reads from the same
			// site-root resources as the main provider.
			app.Dispatcher.MapFolder("~/Content/Km/ScanImages", "~/Content/V30/ScanImages", null, (content) => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta.SiteRoot", typeof(KMHelper).Assembly, null, null));

			// Fonts come from the same resource namespace as the scan images.
			app.Dispatcher.MapFolder("~/Content/Fonts", null, null, (content) => TimeSpan.FromHours(1), new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(KMHelper).Assembly, null, null));

			app.Dispatcher.MapFolder("~/Content/V20", null, null, (content) => TimeSpan.FromHours(1), provider);

			app.Dispatcher.RegisterController<KonicaMinoltaRpcController>();
			app.Dispatcher.RegisterController<KonicaMinoltaWebController>();

			// v30
			app.Dispatcher.RegisterController<Controllers.KonicaMinoltaWebController30>();
			app.Dispatcher.RegisterController<Controllers.KonicaMinoltaRpcController30>();
			app.Dispatcher.RegisterController<KonicaMinoltaRpcScanController>();

			// Each WesImagesController is built from the controller context with a cached manager
			// chosen by the request's device or queue id.
			app.Dispatcher.RegisterController<Renvolia.WES.Controllers.WesImagesController>(ctx => new WesImagesController(GetImagesManager(ctx)));

			App = app;
			return app;
		}

		/// <summary>
		/// Unlike CreateHandler, this method does not check its arguments. It builds a separate
		/// service provider and registers a single WebDav controller.
		/// </summary>
		public static WebDavApplication CreateWebDavHandler(WatchdocContext context, string appPath)
		{
			var services = context.GetServices().BuildServiceProvider();

			var app = new WebDavApplication("KonicaMinoltaWebDav", appPath, null, services);

			app.RegisterController<Watchdoc.SpoolMonitor.WES.KonicaMinolta.Controllers.KonicaMinoltaWebDavCtrl>();

			WebDavApp = app;
			return app;
		}

		public static async ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			// Cancellation is checked before the lookup starts. Any lookup failure becomes an
			// InvalidOperationException carrying TryGetSessionHandler's message.
			ct.ThrowIfCancellationRequested();
			(var handler, var error) = await TryGetSessionHandler(context, queueId, ct);
			if (handler == null) throw new InvalidOperationException(error);
			return handler;
		}

		/// <summary>
		/// Reports failures as a null handler plus a message instead of throwing, and logs a
		/// warning when warnings are enabled.
		/// </summary>
		public static async Task<(WesDeviceSessionHandler handler, string error)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue for KM Device " + queueId);
			var queue = context.GetQueue(queueId);
			// A missing or proxy-type local queue is looked up through the cluster proxy queue
			// manager when one exists.
			if (queue == null || queue.Type == QueueType.Proxy)
			{ //not found or proxy

				if (context.ClusterManager.ProxyQueueManager != null)
				{
					// The proxy result replaces the local queue even when it is null, which leads
					// to the not-found message.
					var (_, proxy) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					queue = proxy;
				}
			}
			if (queue == null)
			{
				var msg = "Invalid Configuration: No corresponding Queue could be found for id='" + queueId + "'.";
				if (Sioux.IsWarning) Sioux.Warning(msg);
				return (null, msg);
			}
			if (Sioux.IsProfile) Sioux.Profile("Queue found for id " + queue.Id);
			// Only a JobQueue carries a DeviceSessionHandler, so any other queue type is rejected
			// with its id and type.
			if (!(queue is JobQueue jobqueue))
			{
				var msg = String.Format("Invalid Configuration: Queue[{0}] type is invalid [{1}]",
					queue.Id, queue.Type);
				if (Sioux.IsWarning) Sioux.Warning(msg);
				return (null, msg);
			}
			var handler = jobqueue.DeviceSessionHandler;
			if (handler == null)
			{
				var msg = "Invalid Configuration: Could not create KM session handler for this device " + queueId;
				if (Sioux.IsWarning) Sioux.Warning(msg);
				return (null, msg);
			}
			return (handler, null);
		}

		/// <summary>
		/// Keyed by custom images path, with "" standing for no custom path, so every device
		/// sharing a path shares one manager.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new System.Collections.Concurrent.ConcurrentDictionary<string, WesImagesManager>();

		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{
			var context = controllerContext.Resolver.Requires<WatchdocContext>();
			// A "deviceId" request parameter takes precedence, and "queueId" is used when it is
			// missing or empty.
			string deviceId = controllerContext.Request.Params["deviceId"];
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = controllerContext.Request.Params["queueId"];
			}
			return GetImagesManager(context, deviceId, controllerContext.Cancellation);
		}

		/// <summary>
		/// Blocks the calling thread until the asynchronous session lookup completes.
		/// </summary>
		public static WesImagesManager GetImagesManager(WatchdocContext context, string deviceId, CancellationToken ct)
		{
			string customPath = null;

			(WesDeviceSessionHandler handler, string error) = TryGetSessionHandler(context, deviceId, ct).GetAwaiter().GetResult();

			// A failed lookup is not thrown here; it simply falls back to the default manager
			// stored under "".
			if (!string.IsNullOrEmpty(deviceId) && handler != null)
				customPath = handler.WesInstance.CustomImagesPath;

			// Under concurrent first requests GetOrAdd may run the factory more than once, but
			// only one manager is kept per key.
			return s_imageManagers.GetOrAdd(customPath ?? "", key => new WesImagesManager(context, "KM", "default", customPath));
		}
	}
}
