/*
 * Builds the MVC application that serves the WES simulator pages, and finds the device session
 * handler for a queue id. CreateHandler serves pages from embedded resources, publishes a CSS and
 * a script bundle for each page through one bundle controller, maps the Content folder with a
 * one-hour expiry and registers three simulator controllers. The two private bundle factories make
 * each bundle from shared scripts plus the page's own file. GetSessionHandler looks the queue up,
 * requires a JobQueue that has a session handler, and throws InvalidOperationException otherwise.
 */
using Renvolia.Collections.Caching;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Renvolia.WES.Simulator
{
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web.Mvc;
	using System.Collections.Generic;

	internal static class SimulatorHelper
	{
		public static readonly string DefaultApplicationPath = "/dsp/Simulator";

		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(SimulatorHelper));

		/// <summary>
		/// Builds the script bundle 'Js_'+action served at ~/Bundles/{action}.js; for action 'Jobs'
		/// it holds Tools.js from a second embedded resource set, then Layout.js and Common.js,
		/// then Content/Scripts/Jobs.js.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
			var scriptProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(SimulatorHelper).Assembly);

			bundle.AddFile("~/Tools.js", scriptProvider);
			
			bundle.AddFiles("~/Content/Scripts/Layout.js", "~/Content/Scripts/Common.js");
			// The 'Base' bundle keeps only the shared scripts, so no page file is added for it.
			if (action != "Base")
			{
				bundle.AddFile("~/Content/Scripts/" + action + ".js");
			}
			return bundle;
		}

		/// <summary>
		/// Style bundle 'Css_'+action at ~/Bundles/{action}.css, holding only that page's CSS file.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle(string action, bool minify, IDspContentProvider provider)
		{
			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			bundle.AddFile("~/Content/CSS/" + action + ".css");
			return bundle;
		}

		/// <summary>
		/// Both arguments must be non-null; the application gets a service provider built from the
		/// context's services.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			var services = context.GetServices().BuildServiceProvider();
			var mvc = new MvcApplication("WesSimulator", appPath, null, null, services);

			#region Pages comunes

			var contentProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Simulator.SiteRoot", typeof(SimulatorHelper).Assembly);

			mvc.ContentProvider = contentProvider;

			var ctrl = new MvcBundleControllerFactory();
			// minify applies to script bundles and optimize to style bundles; both are fixed to
			// true.
			bool minify = true;
			bool optimize = true;

			// Simu publishes only a stylesheet, while JQuery and modernizr-custom below publish
			// only scripts.
			ctrl.Publish(CreateStyleBundle("Simu", optimize, contentProvider));

			ctrl.Publish(CreateScriptBundle("Jobs", minify, contentProvider));
			ctrl.Publish(CreateStyleBundle("Jobs", optimize, contentProvider));

			ctrl.Publish(CreateScriptBundle("JobDetails", minify, contentProvider));
			ctrl.Publish(CreateStyleBundle("JobDetails", optimize, contentProvider));

			ctrl.Publish(CreateScriptBundle("JobZoom", minify, contentProvider));
			ctrl.Publish(CreateStyleBundle("JobZoom", optimize, contentProvider));

			ctrl.Publish(CreateScriptBundle("JobEdit", minify, contentProvider));
			ctrl.Publish(CreateStyleBundle("JobEdit", optimize, contentProvider));

			ctrl.Publish(CreateScriptBundle("Login", minify, contentProvider));
			ctrl.Publish(CreateStyleBundle("Login", optimize, contentProvider));

			ctrl.Publish(CreateStyleBundle("SelfReg", optimize, contentProvider));
			ctrl.Publish(CreateScriptBundle("SelfReg", minify, contentProvider));

			ctrl.Publish(CreateScriptBundle("JQuery", minify, contentProvider));

			ctrl.Publish(CreateScriptBundle("modernizr-custom", minify, contentProvider));

			// The bundle controller serves every bundle published to it above.
			mvc.Dispatcher.RegisterController(ctrl);

			#endregion

			#region const 'Content'

			// Files under ~/Content expire after one hour, whatever their metadata says.
			mvc.Dispatcher.MapFolder(
				path: @"~/Content",
				expiration: (IDspContentMetadata content) => TimeSpan.FromHours(1d)
				);

			#endregion

			mvc.Dispatcher.RegisterController<SimulatorIndexController>();
			mvc.Dispatcher.RegisterController<SimulatorWebController>();
			mvc.Dispatcher.RegisterController<SimulatorRpcController>();

			return mvc;
		}

		/// <summary>
		/// The lookup runs synchronously and is wrapped in a completed ValueTask; cancellation is
		/// checked once, before the lookup.
		/// </summary>
		public static ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, System.Threading.CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue for WES Simulator Device " + queueId);

			// A null result means no queue matches the id, which is a configuration error.
			var queue = context.GetQueue(queueId, false);
			if (queue == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: No corresponding Queue could be found for ip='" + queueId + "'.");
				throw new InvalidOperationException("Invalid Configuration: No corresponding Queue could be found for ip='" + queueId + "'.");
			}

			// The handler is read from a JobQueue, so any other queue type is rejected.
			JobQueue jobQueue = queue as JobQueue;
			if (jobQueue == null)
			{
				if (Sioux.IsWarning) Sioux.Warning(String.Format("Invalid configuration: invalid type '{0}' found for queue '{1}'", queue.Type, queue.Id));
				throw new InvalidOperationException("Invalid Configuration: Queue type is invalid");
			}

			var handler = jobQueue.DeviceSessionHandler;
			if (handler == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find or create a session handler for queue " + queue.Id);
				throw new InvalidOperationException("Invalid Configuration: Could not create Xerox Eip session handler for this device");
			}

			return new ValueTask<WesDeviceSessionHandler>(handler);
		}
	}

	internal class SimulatorSessionHandler
	{
		public SimulatorSessionHandler()
		{
		}
	}
}
