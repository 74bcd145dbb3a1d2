namespace Renvolia.WES.Oki.sXP2
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Injection;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Web.Mvc;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	#region class OkisXP2Helper

	/// <summary>Classe helper de l'application sXP2.</summary>
	public static class OkisXP2Helper
	{

		#region Miscellaneous

		/// <summary>Valeur par défaut du chemin de l'application</summary>
		/// <remarks>
		/// <para><c>"/dsp/sXP2"</c></para>
		/// </remarks>
		public static readonly string DefaultApplicationPath = "/dsp/sXP2";

		/// <summary>Get the MVC application</summary>
		public static MvcApplication MvcApp { get; private set; }

		/// <summary>Sioux trace sink for this profile</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OkisXP2Helper");

		#endregion

		#region /// Published Scripts and Styles ///

		/// <summary>
		/// Builds a Script Bundle for a specific action
		/// </summary>
		/// <param name="action"></param>
		/// <param name="minify"></param>
		/// <param name="provider"></param>
		/// <returns></returns>
		public static IDspContentBundle CreateScriptBundle(string action, bool minify, IDspContentProvider provider)
		{
			// Names derive from the action. For "Jobs", the bundle is "Js_Jobs", served at
			// "~/Bundles/Jobs.js".
			TextFilesBundle xScriptBundle = TextFilesBundle.JavaScript(
				"Js_" + action, "~/Bundles/" + action + ".js",
				minify, provider);
			// Tools.js comes from a separate embedded resource namespace in this assembly, not
			// from the given provider.
			EmbeddedResourceContentProvider t_common = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(OkisXP2Helper).Assembly);

			// Files are added in this order, so the shared Tools, Layout and Common scripts
			// precede the action script.
			xScriptBundle.AddFile("~/Tools.js", t_common);
			xScriptBundle.AddFiles(new string[] {
				"~/Content/Scripts/Layout.js",
				"~/Content/Scripts/Common.js"
			});

			// "Base" gets only the shared scripts and has no script of its own.
			if (action != "Base")
			{
				xScriptBundle.AddFile("~/Content/Scripts/" + action + ".js", null);
			}

			return xScriptBundle;
		}

		/// <summary>
		/// Builds a Stylesheet Bundle for a specific action
		/// </summary>
		/// <param name="action"></param>
		/// <param name="minify"></param>
		/// <param name="provider"></param>
		/// <returns></returns>
		public static IDspContentBundle CreateStyleBundle(string action, bool minify, IDspContentProvider provider)
		{
			// For "Jobs", the bundle is "Css_Jobs", served at "~/Bundles/Jobs.css", and it holds
			// the single file "~/Content/CSS/Jobs.css".
			TextFilesBundle xStyleBundle = TextFilesBundle.Css(
				"Css_" + action, "~/Bundles/" + action + ".css",
				minify, provider);

			xStyleBundle.AddFile("~/Content/CSS/" + action + ".css", null);

			return xStyleBundle;
		}

		#endregion

		/// <summary>
		/// Crée un application web sXP2 basée sur le MVC embed (DSP)
		/// </summary>
		/// <param name="context">Contexte Watchdoc</param>
		/// <param name="appPath">Chemin de l'application</param>
		/// <returns></returns>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			// appPath is only checked for null, so an empty path passes.
			Contract.NotNull(context, "context");
			Contract.NotNull(appPath, "appPath");

			// services
			IServiceProvider serviceProvider = context.GetServices().BuildServiceProvider();

			// contenu statique intégré
			IDspContentProvider clientContent = new EmbeddedResourceContentProvider(
				"Renvolia.Watchdoc.SpoolMonitor.WES.Oki.sXP2.SiteRoot",
				typeof(OkisXP2Helper).Assembly
			);

			// on crée manuellement chaque bundle pour chaque action
			MvcApplication mvcApp = new MvcApplication(
				"WesSxp2",
				appPath,
				null,
				null,
				serviceProvider,
				null
			)
			{ ContentProvider = clientContent };

			MvcBundleControllerFactory clientBundles = new MvcBundleControllerFactory(null, null);
			const bool minify = true; // minification des scripts
			const bool displayComments = true;
			// Each action gets one script bundle and one style bundle. A new view must be added
			// here to get its bundles.
			string[] actions = new string[]{
				"Choice",
				"UnknownUser",
				"Jobs",
				"JobDetails",
				"JobZoom",
				"JobEdit",
				"Login",
				"SelfReg",
				"SelfRegDone"
			};

			foreach (string action in actions)
			{
				clientBundles.Publish(CreateScriptBundle(action, minify, clientContent));
				clientBundles.Publish(CreateStyleBundle(action, displayComments, clientContent));
			}

			mvcApp.Dispatcher.RegisterController(clientBundles);
			// Every file under ~/Content gets the same one-hour lifetime. The content metadata is
			// ignored.
			mvcApp.Dispatcher.MapFolder("~/Content", null, null, (IDspContentMetadata content) =>
			{
				return TimeSpan.FromHours(1);
			}, null);

			mvcApp.Dispatcher.RegisterController<OkisXP2WebController>(null, null);
			mvcApp.Dispatcher.RegisterController<OkisXp2RpcController>(null, null);
			// The event controller is registered under the fixed name from
			// OkiSXP2Constants.EventsCtrlName. The other controllers pass null for their names.
			mvcApp.Dispatcher.RegisterController<OkisXP2EventController>(OkiSXP2Constants.EventsCtrlName, null);

			// This is overwritten on every call, so the last application created wins.
			MvcApp = mvcApp;

			return mvcApp;
		}

		/// <summary>
		/// Charge le gestionnaire de session attaché au MFP
		/// </summary>
		/// <param name="context">Contexte Watchdoc</param>
		/// <param name="deviceIp">Ip de l'imprimante</param>
		/// <param name="queueId">Identifiant de la file</param>
		/// <param name="boxId">Identifiant du boîtier</param>
		/// <param name="ct">Jeton d'annulation</param>
		/// <returns></returns>
		public static ValueTask<OkisXP2SessionHandler> GetSessionHandler(WatchdocContext context, string deviceIp, string queueId, string boxId, CancellationToken ct = default)
		{
			// Lookup order is queueId, else boxId, then the IP address. The IP fallback also runs
			// when a given queueId or boxId matches no queue.
			if (Sioux.IsProfile)
				Sioux.Profile("Trying to find queue for Oki XP2 Device " + (deviceIp ?? "<null>") + " (queueId=" + (queueId ?? "<null>") + ")");

			PrinterQueue queue = null;

			// try to use queueId first, then box id

			if (!string.IsNullOrEmpty(queueId))
			{
				//queueId is set, use it
				queue = context.GetQueue(queueId, false);
			}
			else if (!string.IsNullOrEmpty(boxId))
			{
				//no queueId, but we have a valid boxId so we use it
				queue = context.GetQueueByNetPodId(boxId, true);
			}

			if (queue == null)
			{
				//no queue yet, we try with the ip address
				if (Sioux.IsWarning)
					Sioux.Warning("sXP2 queue not found by queueId or QueueId is empty, trying with IP address...");

				queue = context.GetQueueByIpAddress(deviceIp);
			}
			
			// The method is not async, so this exception reaches the caller directly instead of
			// coming back as a faulted ValueTask.
			if (queue == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Invalid Configuration: No corresponding Queue could be found for ip='" + deviceIp + "'.");

				throw new InvalidOperationException("Invalid Configuration: No corresponding Queue could be found for ip='" + deviceIp + "'.");
			}

			if (Sioux.IsInfo)
				Sioux.Info("queue found for id " + queue.Id);
			
			// The result is already known, so the ValueTask completes synchronously without
			// allocating a Task.
			return new ValueTask<OkisXP2SessionHandler>(GetSessionHandler(queue));
		}

		/// <summary>Retrieve the session handler related to the queue</summary>
		/// <param name="queue">queue from watchdoc</param>
		/// <returns>session handler</returns>
		/// <exception cref="InvalidOperationException"></exception>
		public static OkisXP2SessionHandler GetSessionHandler(PrinterQueue queue)
		{
			Contract.NotNull(queue, "queue");
			// There are three failure cases, and each throws InvalidOperationException: the queue
			// is not a JobQueue, it has no handler, or its handler is of another type. Only the
			// first two are logged.
			var jobQueue = queue as JobQueue;
			if (jobQueue == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning(string.Format("Invalid configuration: invalid type '{0}' found for queue '{1}'", queue.Type, queue.Id));

				throw new InvalidOperationException("Invalid Configuration: Queue type is invalid");
			}

			var _sessionHandler = jobQueue.DeviceSessionHandler;
			if (_sessionHandler == null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Could not find or create a session handler for queue " + queue.Id);

				throw new InvalidOperationException("Invalid Configuration: Could not create sXP2 session handler for this device");
			}
			var _oSP2SessionHandler = _sessionHandler as OkisXP2SessionHandler;
			if (_oSP2SessionHandler == null)
			{
				throw new InvalidOperationException("Invalid Configuration: " + Renvolia.Oem.Watchdoc.Name + " Queue is not in sXP2 mode!");
			}
			return _oSP2SessionHandler;
		}

	}

	#endregion

}
