/*
 * Builds the web application that Canon MEAP devices call, and finds the per-device state its
 * controllers need. CreateHandler registers the config, auth, accounting, print and image
 * controllers on one MvcApplication. It also registers an entry point resolver that turns a
 * device's protocol version into the action URLs it should call. TryGetSessionHandler ties a
 * device id to a queue: it looks locally, falls back to the cluster's proxy queue manager, and
 * rejects missing or virtual queues with a logged message. Image managers are cached for the whole
 * process per custom images path.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Web;

using Renvolia.Injection;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Web.Client;
using Renvolia.Web.Mvc;
using Renvolia.Logging;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Controllers;
using Renvolia.WES.Java;
using Renvolia.WES.Java.Controllers;
using Renvolia.Collections.Caching;
using System.Threading.Tasks;

namespace Renvolia.WES.Canon.Meap
{
	internal static class CanonMeapHelper
	{
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("WES", "CanonMeapHelper");
		/// <summary>
		/// Serves both as the MVC application id and as the key the entry point resolver is
		/// registered under.
		/// </summary>
		public static readonly string AppId = "canon_meap";
		public static readonly string Version10 = "1.0";
		public static readonly string DefaultApplicationPath = "/dsp/Canon/Meap";

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath = null)
		{
			// A null appPath falls back to the default mount path, so every URL produced by
			// GenerateActionUrl is rooted there.
			appPath = appPath ?? DefaultApplicationPath;

			// Each call builds a new service provider from the context's services, so every
			// application gets its own provider.
			var services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication(AppId, appPath, null, null, services);

			app.Dispatcher.RegisterController<WesJavaConfigController>();
			app.Dispatcher.RegisterController<WesJavaConfigControllerV3>();

			app.Dispatcher.RegisterController<Renvolia.WES.Canon.Meap.Controllers.CanonMeapAuthController>();
			app.Dispatcher.RegisterController<WesJavaAccountingController>();
			app.Dispatcher.RegisterController<WesJavaPrintController>();
			app.Dispatcher.RegisterController<WesJavaPrintControllerV30>();

			// A factory is used so each image controller gets the images manager that matches the
			// device id carried by the request.
			app.Dispatcher.RegisterController<WesImagesController>((ctx) => new WesImagesController(GetImagesManager(ctx)));

			// register the entry point resolver
			WesJavaHelper.RegisterEntryPoint(
				AppId,
				(lookup, ctx) =>
				{
					// The resolver claims only devices whose platform id is Canon_Meap, compared
					// without regard to case.
					return string.Equals(lookup.PlatformId, "Canon_Meap", StringComparison.OrdinalIgnoreCase);
				},
				(lookup, ctx) =>
				{
					// The config and langpacks URLs switch on the first character, but the jobs
					// URL switches on an exact match. For example, "3.0" gets WesJavaConfig30 but
					// WesJavaPrint10, while "2.1" gets WesJavaConfig10 and WesJavaPrint30. A null
					// version takes the 1.0 actions everywhere.
					var version = lookup.ProtocolVersion;
					return new WesJavaHelper.DeviceEntryPointData
					{
						ProtocolVersion = version,
						Actions = new System.Collections.Generic.Dictionary<string, string>
						{
							{ "config", version?.StartsWith("3") == true ? app.GenerateActionUrl("Config", "WesJavaConfig30") : app.GenerateActionUrl("Config", "WesJavaConfig10") },
							{ "ping", app.GenerateActionUrl("Ping", "WesJavaConfig10") },
							{ "langpacks",  version?.StartsWith("3") == true ? app.GenerateActionUrl("LangPacks", "WesJavaConfig30", new { properties = "properties" }) : app.GenerateActionUrl("LangPacks", "WesJavaConfig10", new { properties = "properties" }) },
							{ "login", app.GenerateActionUrl("Login", "WesJavaAuth10") },
							{ "logout", app.GenerateActionUrl("Logout", "WesJavaAuth10") },
							{ "selfreg", app.GenerateActionUrl("SelfReg", "WesJavaAuth10") },
							{ "billingcode", app.GenerateActionUrl("SelectBillingCode", "WesJavaAuth10") },
							{ "accounting", app.GenerateActionUrl("Accounting", "WesJavaAccounting10") },
							{ "jobs", (version == "3.1" || version == "2.1") ? app.GenerateActionUrl("Jobs", "WesJavaPrint30") : app.GenerateActionUrl("Jobs", "WesJavaPrint10") },
							{ "adminCreds", app.GenerateActionUrl("AdminCredentials", "WesJavaAuth10") },
							{ "largebanner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_large" }) },
							{ "smallbanner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_small" }) },
							{ "logo", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "logo" }) },
							{ "smalllogo", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "logo_small" }) },
							{ "spinner", app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "spinner" }) },
						},
					};
				}
			);

			return app;
		}

		/// <summary>
		/// Keyed by custom images path, with "" for the default path, so queues that share a path
		/// also share one manager.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{
			var context = controllerContext.Resolver.Requires<WatchdocContext>();

			// The device id comes from the request's deviceId parameter, or from queueId when
			// deviceId is missing or empty.
			var deviceId = controllerContext.Request.Params["deviceId"];
			if (string.IsNullOrEmpty(deviceId)) deviceId = controllerContext.Request.Params["queueId"];

			// unsync path! (ok, because we are only reading from the cluster configuration!
			return GetImagesManager(context, deviceId, controllerContext.Cancellation).GetAwaiter().GetResult();
		}

		public static async ValueTask<WesImagesManager> GetImagesManager(WatchdocContext context, string? deviceId, System.Threading.CancellationToken ct)
		{
			string? customPath = null;

			if (!string.IsNullOrEmpty(deviceId))
			{
				// following the queue's custom path, ...
				var (handler, err) = await TryGetSessionHandler(context, deviceId, ct).ConfigureAwait(false);
				// The lookup error is ignored here; an unknown device simply gets the default
				// images.
				if (handler != null) customPath = handler.WesInstance.CustomImagesPath;
			}
			return s_imageManagers.GetOrAdd(
				customPath ?? "",
				(key) => new WesImagesManager(context, "Canon", "default", customPath)
			);
		}

		public static async ValueTask<(WesDeviceSessionHandler? Handler, string? Error)> TryGetSessionHandler(WatchdocContext context, string deviceId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile("Trying to find queue for deviceId '" + deviceId + "'...");

			// The second argument is false. A queue that is missing or is a proxy is looked up
			// again through the proxy queue manager. When a queue id is mapped, the proxy lookup's
			// result replaces the local match.
			JobQueue? queue = context.GetQueueByNetPodId(deviceId, false);
			if (queue == null || queue.Type == QueueType.Proxy)
			{
				if (context.ClusterManager.ProxyQueueManager != null)
				{
					var queueId = context.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(deviceId);
					if (queueId != null)
					{
						var (res, q) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct).ConfigureAwait(false);
						queue = q;
					}
				}
			}

			// queue non trouvée, on s'arrete là... :(
			if (queue == null)
			{
				// Every failure returns a null handler with a message, so callers can log it or
				// throw it, as GetSessionHandler does.
				string errMsg = "Invalid Configuration: queue " + deviceId + " referenced by Canon MEAP device was not found on this server.";
				if (Sioux.IsWarning) Sioux.Warning(errMsg);
				return new (null, errMsg);
			}


			JobQueue? printerQueue = queue;
			if (printerQueue == null)
			{
				string errMsg = "Invalid configuration: queue " + queue.Id + " referenced by Canon MEAP device is not of a valid type.";
				if (Sioux.IsWarning) Sioux.Warning(errMsg);
				return new (null, errMsg);
			}

			// Virtual queues are rejected even when they hold a session handler.
			if (queue.IsVirtualQueue)
			{
				string errMsg = "Invalid configuration: queue " + queue.Id + " referenced by Canon MEAP device is virtual.";
				if (Sioux.IsWarning) Sioux.Warning(errMsg);
				return new (null, errMsg);
			}

			// récupère le handler
			var handler = printerQueue.DeviceSessionHandler;
			// The handler is read from the queue; it is not created here.
			if (handler == null)
			{
				string errMsg = "Could not find or create a session handler for queue " + queue.Id;
				if (Sioux.IsWarning) Sioux.Warning(errMsg);
				return new (null, errMsg);
			}

			return (handler, null);
		}

		/// <summary>
		/// The id is passed on as a device id, so it goes through the same NetPod and proxy lookup.
		/// The error from TryGetSessionHandler becomes the exception message.
		/// </summary>
		public static async ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			var (handler, error) = await TryGetSessionHandler(context, queueId, ct).ConfigureAwait(false);
			if (handler == null) throw new InvalidOperationException(error ?? "Failed to get Session Handler for this device");
			return handler;
		}

	}
}
