namespace Renvolia.WES.OpenPlatform {
	using System;
	using System.Collections.Concurrent;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.OpenPlatform.Controllers;
	using Renvolia.WES.Controllers;
	using Renvolia.WES.V30;

	public static class OpenPlatformHelper {

		public static readonly string DefaultApplicationPath = "/dsp/OpenPlatform";

		public static MvcApplication MvcApp { get; private set; }

		internal static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformHelper");

		/// <summary>Cache des ImageManager, indexés par paire (screenResolution, customPath)</summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

		#region Load Bundles...

		// --- tous modes ---

		private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider) {
			// The 2.0 bundles have no "_30" suffix. This keeps them apart from the 3.0 bundles of
			// the same action, e.g. "Js_Login" and "Js_Login_30".
			string group = "Js_" + action;
			var b = TextFilesBundle.JavaScript(group, "~/Bundles/" + action + ".js", minify, provider);

			//NOTE LPA: le fichier de tools se trouve dans un folder (d'une autre dll) spécifique
			var commonProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(OpenPlatformHelper).Assembly);
			// Tools.js comes first and is read from a different embedded namespace. Layout.js,
			// Common.js and then the action script follow, in that order.
			b.AddFile("~/Tools.js", commonProvider);

			b.AddFiles(new string[] {
				"~/Content/V20/Scripts/Layout.js",
				"~/Content/V20/Scripts/Common.js"
			});

			// "Base" has no script of its own and gets only the shared files.
			if (action != "Base")
				b.AddFile("~/Content/V20/Scripts/" + action + ".js");

			return b;
		}

		// --- 3.0 ---

		/// <summary>Crée un bundle de scripts qui contient les fichiers de base puis les fichiers fournis en paramètre</summary>
		/// <param name="action">Nom de l'action qui servira à l'indexation</param>
		/// <param name="paths">Contenu supplementaire qui sera comleté à la fin du fichier</param>
		/// <param name="minify">Indique si le fichier doit être minfié ou non</param>
		/// <param name="commonProvider">Provider utilisé pour accéder aux fichiers de base (si null, le provider du MvcApplication sera utilisé)</param>
		/// <param name="provider">Provider utilisé pour accéder aux fichiers supplémentaires (si null, le provider du MvcApplication sera utilisé)</param>
		/// <returns>Bundle</returns>
		public static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider) {

			// Built with no paths, the strict bundle starts empty. Shared files come first and the
			// caller's paths always come last.
			var b = (TextFilesBundle) CreateStrictScriptBundle30(action, null, minify, commonProvider);

			b.AddFiles(Wes30Helper.CommonJsFiles);
			b.AddFile("~/Content/Scripts/ConfigNoTouch.js");
			// Common.js is read through provider. The other shared files use the bundle's
			// commonProvider.
			b.AddFile("~/Content/V30/Scripts/Common.js", provider);

			b.AddFiles(paths);

			return b;
		}

		/// <summary>Crée un bundle de scripts en utilisant seulement les chemins fournis en paramètre, sans le moindre contenu implicite</summary>
		/// <param name="action">Nom de l'action qui servira à l'indexation</param>
		/// <param name="paths">Contenu supplementaire qui sera comleté à la fin du fichier</param>
		/// <param name="minify">Indique si le fichier doit être minfié ou non</param>
		/// <param name="commonProvider">Provider utilisé pour accéder aux fichiers de base (si null, le provider du MvcApplication sera utilisé)</param>
		/// <returns>Bundle</returns>
		public static IDspContentBundle CreateStrictScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider) {
			var b = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);
			if (paths != null) {
				b.AddFiles(paths);
			}
			return b;
		}

		// --- tous modes ---

		private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider) {
			var b = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			b.AddFile("~/Content/V20/CSS/" + action + ".css");
			return b;
		}

		// --- 3.0 ---

		/// <summary>Crée un bundle de feuilles de style CSS qui contient les fichiers Css de base en premier, suivi du fichier spécifique de l'action en cours</summary>
		/// <param name="action">Nom de l'action qui servira à l'indexation</param>
		/// <param name="commonPaths">Fichiers CSS de base (content identique à toutes les pages)</param>
		/// <param name="specificPaths">Fichiers CSS spécifiques (contennus inclus depuis les fichiers de l'action)</param>
		/// <param name="minify">Indique si le fichier doit être minfié ou non</param>
		/// <param name="commonProvider">Provider utilisé pour accéder aux fichiers de base (si null, le provider du MvcApplication sera utilisé)</param>
		/// <param name="provider">Provider utilisé pour accéder aux fichiers de l'action (si null, le provider du MvcApplication sera utilisé)</param>
		/// <returns>Bundle</returns>
		public static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider) {
			// The bundle's default provider is provider, so the shared CSS files must name
			// commonProvider explicitly. The order is shared files, then commonPaths, then
			// specificPaths.
			var b = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, provider);
			//NOTE: les paths peuvent être null (si aucun)
			b.AddFiles(Wes30Helper.CommonCssFiles, commonProvider);
			if (commonPaths != null) b.AddFiles(commonPaths, commonProvider);
			if (specificPaths != null) b.AddFiles(specificPaths, provider);
			return b;
		}

		#endregion

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath) {
			Contract.NotNull(appPath, nameof(appPath));

			// Each handler gets its own service provider built from the context services.
			var svc = context.GetServices().BuildServiceProvider();

			//LPA: recuperation des resources des dll
			var clientContentProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.OpenPlatform.SiteRoot", typeof(OpenPlatformHelper).Assembly);
			var client30ContentProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(OpenPlatformHelper).Assembly);

			var handler = new MvcApplication("WesOpenPlatform", appPath, null, null, svc);
			handler.ContentProvider = clientContentProvider;

			// Bundles...

			var controllerFactory = new MvcBundleControllerFactory();
			// Scripts and styles are always minified.
			bool bundleMinify = true;
			bool styleMinify = true;

			// 2.0 bundles...

			string[] screenActions = new [] { "Choice", "UnknownUser", "Jobs", "JobDetails", "JobZoom", "JobEdit", "Login", "SelfReg", "SelfRegDone" };
			foreach(string action in screenActions)
			{
				controllerFactory.Publish(CreateScriptBundle20(action, bundleMinify, clientContentProvider));
				foreach(string screenSize in OpenPlatformConstantes.AllScreenSizeNames)
				{
					// Each screen size gets its own style bundle, e.g. "wvga2-Login" served at
					// "~/Bundles/wvga2-Login.css".
					string name = string.Format("{0}-{1}", screenSize, action);
					controllerFactory.Publish(CreateStyleBundle20(name, styleMinify, clientContentProvider));
				}
			}

			// 3.0 bundles...

			controllerFactory.Publish(CreateStrictScriptBundle30("JQuery_320", new string[] { "~/Content/Scripts/JQuery-3.2.0.js" }, bundleMinify, client30ContentProvider));
			controllerFactory.Publish(CreateStrictScriptBundle30("JQuery_360", new string[] { "~/Content/Scripts/JQuery-3.6.0.js" }, bundleMinify, client30ContentProvider));
			controllerFactory.Publish(CreateStrictScriptBundle30("JQuery_371", new string[] { "~/Content/Scripts/JQuery-3.7.1.js" }, bundleMinify, client30ContentProvider));

			controllerFactory.Publish(CreateScriptBundle30("Login", new string[] { "~/Content/Scripts/Login.js" }, bundleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateStyleBundle30("Login_wvga2", null, new string[] { "~/Content/V30/CSS/wvga2-Login.css" }, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateStyleBundle30("Login_wvga3", null, new string[] { "~/Content/V30/CSS/wvga3-Login.css" }, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateStyleBundle30("Login_wvga1", null, new string[] { "~/Content/V30/CSS/wvga1-Login.css" }, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateStyleBundle30("Login_wvga1Old", null, new string[] { "~/Content/V30/CSS/wvga1Old-Login.css" }, styleMinify, client30ContentProvider, clientContentProvider));

			// 3.0 JOBS screen
			controllerFactory.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles, null, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles, bundleMinify, client30ContentProvider, clientContentProvider));

			// 3.0 JOB CUTTING screen
			controllerFactory.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles, null, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles, bundleMinify, client30ContentProvider, clientContentProvider));

			// 3.0 JOB BROWSING screen
			controllerFactory.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles, null, styleMinify, client30ContentProvider, clientContentProvider));
			controllerFactory.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles, bundleMinify, client30ContentProvider, clientContentProvider));

			controllerFactory.Publish(CreateStyleBundle30("wvga1Old", null, new string[] { "~/Content/V30/CSS/wvga1Old.css" }, styleMinify, client30ContentProvider, clientContentProvider));

			handler.Dispatcher.RegisterController(controllerFactory);

			// Content...
			handler.Dispatcher.MapFolder("~/Content/Images", null, null, content => TimeSpan.FromHours(1), client30ContentProvider);

			// Static content is cached for one hour. Images come from the 3.0 resources and V20
			// content comes from the site root resources.
			handler.Dispatcher.MapFolder("~/Content/V20", null, null, content => TimeSpan.FromHours(1), clientContentProvider);

			// Controllers...
			handler.Dispatcher.RegisterController<OpenPlatformWebController>();
			handler.Dispatcher.RegisterController<OpenPlatformRpcController>();

			handler.Dispatcher.RegisterController<OpenPlatformWebController30>();
			handler.Dispatcher.RegisterController<OpenPlatformRpcController30>();

			handler.Dispatcher.RegisterWebService<OpenPlatformEventNotificationController>("OPEvtCtrl");
			// The same notification service is exposed under two names, one of them taking a queue
			// id.
			handler.Dispatcher.RegisterWebService<OpenPlatformEventNotificationControllerWithQueueId>("OPEvtCtrlWithId");
			handler.Dispatcher.RegisterController<OpenPlatformSoapManagerController>();

			//LPA: Controller servant les images WES...
			handler.Dispatcher.RegisterController(controllerContext => new WesImagesController(GetImagesManager(controllerContext)));

			// Each call overwrites MvcApp, so it holds the handler created last.
			MvcApp = handler;

			return handler;
		}

		#region Session...

		public static bool TryParseISO8601Duration(string iso8601Duration, out DateTime endOfDuration) {
			// The duration is counted from local time.
			return TryParseISO8601Duration(iso8601Duration, DateTime.Now, out endOfDuration);
		}

		public static bool TryParseISO8601Duration(string iso8601Duration, DateTime startOfDuration, out DateTime endOfDuration)
		{
			TimeSpan timespan;
			try
			{
				// Any parse exception, whatever the input, yields false with DateTime.MinValue.
				timespan = XmlConvert.ToTimeSpan(iso8601Duration);
			}
			catch
			{
				endOfDuration = DateTime.MinValue;
				return (false);
			}
			// A duration longer than the time left before DateTime.MaxValue is capped at MaxValue
			// instead of overflowing, and still counts as success.
			TimeSpan timeTolive = DateTime.MaxValue - startOfDuration;
			// ensure that consumer won't exceed allowable time range
			if (timespan > timeTolive) {
				// yes..so just set to maximum
				endOfDuration = DateTime.MaxValue;
				return (true);
			}
			// calculate end of lease
			try {
				endOfDuration = startOfDuration + timespan;
				return (true);
			}
			catch (ArgumentOutOfRangeException) {
				endOfDuration = DateTime.MaxValue;
				return (true);
			}
			catch {
				endOfDuration = DateTime.MinValue;
				return (false);
			}
		}

		public static async ValueTask<OpenPlatformSessionHandler> GetSessionHandler(WatchdocContext context, string deviceIp, bool isLocal, string queueId, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			(var sessionHandler, var error) = await TryGetSessionHandler(context, queueId, ct);

			// The error text from the lookup becomes the exception message.
			if (sessionHandler == null)
			{
				//NOTE: le device n'a pas été trouvé en tant que queue Watchdoc/OpenPlatform
				throw new InvalidOperationException(error);
			}

			// This cast throws InvalidCastException if the queue holds a session handler of
			// another kind.
			var handler = (OpenPlatformSessionHandler)sessionHandler;
			// This runs on every lookup, so the device exists before any caller uses the handler.
			handler.CreateDeviceIfMissing();

			return handler;
		}

		public static async Task<(WesDeviceSessionHandler SessionHandler, string Error)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			// Checking IsProfile first avoids building the message when profiling is off.
			if (Sioux.IsProfile)
			{
				Sioux.Profile($"Trying to find queue for OpenPlatform Device {queueId}");
			}

			// va chercher le Queue qui représente le Device
			var queue = context.GetQueue(queueId);

			// A queue of type Invalid is handled as missing. The proxy result then replaces it
			// even when null. With no proxy manager, the Invalid queue goes on to the JobQueue
			// check.
			if (queue == null || queue.Type == Renvolia.Watchdoc.HAL.QueueType.Invalid)
			{
				// check with the proxies

				if (context.ClusterManager.ProxyQueueManager != null)
				{
					(bool found, Renvolia.Watchdoc.Queues.PrinterQueue proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					queue = proxyQueue; // could be null
				}
			}

			if (queue == null)
			{
				var error = "Invalid Configuration: No corresponding Queue could be found for id='" + queueId + "'.";
				if (Sioux.IsWarning)
					Sioux.Warning(error);
				return (null, error);
			}

			if (Sioux.IsProfile)
			{
				Sioux.Profile("Queue found for id " + queue.Id);
			}

			// il s'agit d'une queue Job ?
			if (!(queue is Renvolia.Watchdoc.Queues.JobQueue jobQueue))
			{
				string error = $"Invalid Configuration: Queue[{queue.Id}] type is invalid [{queue.Type}]";
				if (Sioux.IsWarning)
					Sioux.Warning(error);
				return (null, error);
			}

			// retrouve la session
			var sessionHandler = jobQueue.DeviceSessionHandler;
			if (sessionHandler == null)
			{
				var error = "Invalid Configuration: Could not create Xerox Eip session handler for this device " + queueId;
				if (Sioux.IsWarning)
					Sioux.Warning(error);
				return (null, error);
			}

			return (sessionHandler, null);
		}

		#endregion

		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext) {
			// get custom resources paths
			string deviceId = controllerContext.Request.Params["deviceId"];
			// If "deviceId" is absent or empty, "queueId" is used. The lookup still runs when both
			// are empty.
			if (string.IsNullOrEmpty(deviceId)) deviceId = controllerContext.Request.Params["queueId"];

			return GetImagesManager(controllerContext, deviceId, controllerContext.Cancellation);
		}

		public static WesImagesManager GetImagesManager(MvcControllerContext context, string deviceId, CancellationToken ct)
		{
			var wdoc = context.Resolver.Requires<WatchdocContext>();

			// Get image manager for this device if no default

			string customPath = null;
			string screenResolution = null;

			(WesDeviceSessionHandler handler, string error) = TryGetSessionHandler(wdoc, deviceId, ct).GetAwaiter().GetResult();

			// check custom images if we have a device
			if (!string.IsNullOrEmpty(deviceId) && handler != null)
			{
				customPath = handler.WesInstance.CustomImagesPath;
				// use device screen resolution
				if (!string.IsNullOrEmpty(handler.ScreenResolution))
				{
					screenResolution = handler.ScreenResolution;
				}
			}

			// no screen resolution, so use default one (from the user-agent)
			if (string.IsNullOrEmpty(screenResolution))
			{
				screenResolution = OpenPlatformScreenDetector.ExtractScreenName(context.Request, true);
				// Only a resolution taken from the user-agent loses its "Old" suffix, e.g.
				// "wvga1Old" becomes "wvga1", so old panels share the images of the matching newer
				// ones.
				if (screenResolution.EndsWith("Old", StringComparison.Ordinal))
				{
					screenResolution = screenResolution.Substring(0, screenResolution.Length - 3);
				}
			}

			// get or create cache entry
			var imagesCacheKey = customPath + ":" + screenResolution;
			// GetOrAdd may run the factory more than once under contention, but only one manager
			// is stored and returned.
			return s_imageManagers.GetOrAdd(imagesCacheKey, k => {
				// "wvga1" is used when no resolution is known.
				return new WesImagesManager(wdoc, "OpenPlatform", screenResolution ?? "wvga1", customPath);
			});
		}

	}

}
