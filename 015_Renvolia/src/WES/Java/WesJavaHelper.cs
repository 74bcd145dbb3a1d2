/*
 * Builds the MVC applications for the device protocol and keeps a static, process-wide list of
 * entry points that decide which set of action URLs a device is given. CreateEntryPointHandler
 * clears that list, while CreateGenericHandler registers the protocol controllers and appends the
 * standard 1.0 entry point, so calling the former after the latter drops the standard entry.
 * TryDetectDeviceEntryPoint returns the first registered entry whose filter accepts a lookup.
 * GetSessionHandler maps a device id to its queue, trying the proxy queue manager when no usable
 * local queue matches, and returns that queue's session handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.WES.Models;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Java
{

	public static class WesJavaHelper
	{
		public const string ProtocolVer10 = "1.0";

		public static readonly TimeSpan DefaultStatusPollingInterval = TimeSpan.FromMinutes(10);

		public const string DefaultEntryPointPath = "/Wes";
		public const string DefaultApplicationPath = "/dsp/Wes";

		#region Protocol Entice Points

		/// <summary>
		/// Serves the start controller under "/Wes" unless another path is given; as a side effect
		/// it empties the shared entry point list.
		/// </summary>
		public static MvcApplication CreateEntryPointHandler(WatchdocContext context, string appPath = null)
		{
			appPath = appPath ?? DefaultEntryPointPath;

			var services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication("WesJava", appPath, null, null, services);
			app.Dispatcher.RegisterController<WesStartController>();

			ClearAllEntryPoints();

			return app;
		}

		#region Java Protocol

		[DebuggerDisplay("Id={Id}")]
		public sealed class DeviceEntryPoint
		{
			public string Id { get; set; }
			public Func<DeviceLookupData, MvcControllerContext, bool> Filter { get; set; }
			public Func<DeviceLookupData, MvcControllerContext, DeviceEntryPointData> EntryHandler { get; set; }
			public Func<MvcControllerContext, string> DeviceIdSelector { get; set; }
		}

		[DebuggerDisplay("Device={DeviceId}, Vendor={Vendor}, Model={Model}")]
		public sealed class DeviceLookupData
		{
			public string ProtocolVersion { get; set; }
			public string DeviceId { get; set; }
			public string WesVersion { get; set; }
			public string PlatformId { get; set; }
			public string PlatformVersion { get; set; }
			public string Vendor { get; set; }
			public string Model { get; set; }
			public string QueueId { get; set; }
		}

		public sealed class DeviceEntryPointData
		{
			public string ProtocolVersion { get; set; }
			public TimeSpan? StatusPollingInterval { get; set; }
			public bool? MustUpdateCritical { get; set; }
			public ICollection<KeyValuePair<string, string>> Actions { get; set; }
			public ISet<string> Extensions { get; set; }
		}

		/// <summary>
		/// Shared by every caller in the process; the order of registration is the order in which
		/// filters are tried.
		/// </summary>
		private static readonly List<DeviceEntryPoint> s_entryPoints = new List<DeviceEntryPoint>();

		/// <summary>
		/// Serves the config, auth, accounting and print controllers under "/dsp/Wes" unless
		/// another path is given.
		/// </summary>
		public static MvcApplication CreateGenericHandler(WatchdocContext context, string appPath = null)
		{
			appPath = appPath ?? DefaultApplicationPath;

			var services = context.GetServices().BuildServiceProvider();

			var app = new MvcApplication("WesJavaGeneric", appPath, null, null, services);

			app.Dispatcher.RegisterController<WesJavaConfigController>();
			app.Dispatcher.RegisterController<WesJavaAuthController>();
			app.Dispatcher.RegisterController<WesJavaAccountingController>();
			app.Dispatcher.RegisterController<WesJavaPrintController>();

			// register the standard 1.0 entry point resolver
			RegisterEntryPoint("WesJava", (lookup, _) => true, (lookup, ctx) =>
			{
				// The filter above accepts every lookup, so this entry matches any device, and
				// entries registered after it are never reached by TryDetectDeviceEntryPoint.
				// Action URLs are generated from the app on each call.
				return new DeviceEntryPointData
				{
					ProtocolVersion = ProtocolVer10,
					Actions = new Dictionary<string, string>
					{
						{ "config", app.GenerateActionUrl("Config", "WesJavaConfig10") },
						{ "ping", app.GenerateActionUrl("Ping", "WesJavaConfig10") },
						{ "langpacks", app.GenerateActionUrl("LangPacks", "WesJavaConfig10", new { id = "properties" }) },
						{ "login", app.GenerateActionUrl("Login", "WesJavaAuth10") },
						{ "logout", app.GenerateActionUrl("Logout", "WesJavaAuth10") },
						{ "selfreg", app.GenerateActionUrl("SelfReg", "WesJavaAuth10") },
						{ "billingcode", app.GenerateActionUrl("SelectBillingCode", "WesJavaAuth10") },
						{ "accounting", app.GenerateActionUrl("Accounting", "WesJavaAccounting10") },
						{ "jobs", app.GenerateActionUrl("Jobs", "WesJavaPrint10") }
					},
				};
			});

			return app;
		}

		#endregion

		#endregion

		#region Session Management...

		internal static async ValueTask<WesJavaSessionHandler> GetSessionHandler(WatchdocContext context, string deviceId, string deviceIp, CancellationToken ct)
		{
			// Cancellation is checked only here and passed on to the proxy queue lookup.
			ct.ThrowIfCancellationRequested();

			// get or create the queue associated with this device
			var q = context.GetQueueByNetPodId(deviceId, false);
			// E.g. a local Proxy queue whose id maps to a local id is replaced by the proxy
			// manager's result, which may be null; if the id maps to nothing, the Proxy queue is
			// kept.
			if (q == null || q.Type == QueueType.Proxy)
			{ // must be a Proxy Queue ?
				if (context.ClusterManager.ProxyQueueManager != null && context.JsonDbQueues != null)
				{ // maybe an offline device ?
					var localId = context.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(deviceId);
					if (!string.IsNullOrEmpty(localId)) {
						var (_, proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(localId, ct).ConfigureAwait(false);
						q = proxyQueue;
					}
				}
			}

			if (q == null)
			{
				// The controller base turns this into a 401 response.
				throw new UnauthorizedDeviceException($"Invalid Configuration: No corresponding Queue could be found for id='{deviceId}' and ip='{deviceIp}'.");
			}

			var queue = q ?? throw new InvalidOperationException("Invalid Configuration: Queue type is invalid");
			var sessionHandler = queue.DeviceSessionHandler;
			// A missing or non-Java handler raises InvalidOperationException, which
			// OnBeforeActionAsync reports as a configuration error.
			if (sessionHandler == null)
			{
				throw new InvalidOperationException("Invalid Configuration: Could not create WES session handler for this device");
			}
			if (!(sessionHandler is WesJavaSessionHandler handler))
			{ // not our business
				throw new InvalidOperationException($"Invalid Configuration: {Oem.Watchdoc.Name} Queue is not in Wes Java mode!");
			}

			return handler;
		}

		public static void ClearAllEntryPoints()
		{
			s_entryPoints.Clear();
		}

		/// <summary>
		/// The id is not checked, and duplicates are allowed; the new entry goes to the end of the
		/// list, behind every earlier one.
		/// </summary>
		public static void RegisterEntryPoint(string id, Func<DeviceLookupData, MvcControllerContext, bool> filter, Func<DeviceLookupData, MvcControllerContext, DeviceEntryPointData> entryPointHandler, Func<MvcControllerContext, string> deviceIdSelector = null)
		{
			Contract.NotNull(filter);
			Contract.NotNull(entryPointHandler);
			s_entryPoints.Add(new DeviceEntryPoint() { Id = id, Filter = filter, EntryHandler = entryPointHandler, DeviceIdSelector = deviceIdSelector });
		}

		/// <summary>
		/// Returns the first entry in registration order whose filter accepts the lookup; with no
		/// match or an empty list it returns false and a null result.
		/// </summary>
		public static bool TryDetectDeviceEntryPoint(DeviceLookupData lookup, MvcControllerContext context, out DeviceEntryPoint result)
		{
			foreach (var entryPoint in s_entryPoints)
			{
				if (entryPoint.Filter(lookup, context))
				{
					result = entryPoint;
					return true;
				}
			}
			result = null;
			return false;
		}

		#endregion
	}


}
