/*
 * Builds and holds the web application that serves the Epson Hello WES pages, and finds the
 * session handler and image manager its controllers need. CreateHandler publishes the V2.0 and
 * V3.0 script and style bundles through the private bundle factories, maps static image folders,
 * registers the controllers and stores the result in the static App. EpsonSessionHandler builds
 * its URLs from App, so CreateHandler must run before those URLs are generated.
 * TryGetSessionHandler finds a queue by id, then by device id, then by IP address. ReadAccounting
 * turns Epson job log records into HALLogEntry values.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Controllers;
using Renvolia.WES.V30;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;

namespace Renvolia.WES.Epson.Hello
{
	public class EpsonHelloHelper
	{
		public static readonly string DefaultApplicationPath = "/dsp/Epson";

		/// <summary>
		/// Set at the end of CreateHandler and null until then.
		/// EpsonSessionHandler.GenerateFullUrl4Web and GenerateFullUrl4Svc read it to build URLs.
		/// </summary>
		public static MvcApplication App { get; private set; }

		private static readonly SiouxSink Sioux = new SiouxSink("WESEPSON", "EpsonHelloHelper");

		/// <summary>
		/// Holds one image manager per device or queue id and shares it across requests. A
		/// manager's resolution and custom image path are fixed when the first request for that id
		/// creates it.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

		/// <summary>
		/// Builds the V2.0 script bundle served at ~/Bundles/{action}.js. Files are added in this
		/// order: Tools.js from the embedded V20 scripts, then Layout.js and Common.js, then the
		/// action's own script unless action is "Base".
		/// </summary>
		private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
		{
			Contract.NotNullOrEmpty(action, nameof(action));
			var bl = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);

			// note: we copy the file in the content of the assembly, so no need to look for it outside!
			var commonsProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(EpsonHelloHelper).Assembly);
			bl.AddFile("~/Tools.js", commonsProvider);

			bl.AddFiles(new[]
			{
				"~/Content/V20/Scripts/Layout.js",
				"~/Content/V20/Scripts/Common.js",
			});

			if (action != "Base") bl.AddFile("~/Content/V20/Scripts/" + action + ".js");

			return bl;
		}

		/// <summary>
		/// Starts from an empty strict V3.0 bundle named Js_{action}_30. It then appends the shared
		/// Wes30Helper.CommonJsFiles, ConfigNoTouch.js, the Common.js read from provider and, last,
		/// the caller's paths, so action scripts follow the shared ones.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			Contract.NotNullOrEmpty(action, nameof(action));
			var bl = CreateStrictScriptBundle30(action, null, minify, commonProvider);
			bl.AddFiles(Wes30Helper.CommonJsFiles);
			// Config.js for common attributes
			bl.AddFile("~/Content/Scripts/ConfigNoTouch.js");
			bl.AddFile("~/Content/V30/Scripts/Common.js", provider);
			bl.AddFiles(paths);
			return bl;
		}

		/// <summary>
		/// Creates the V3.0 bundle at ~/Bundles/{action}_30.js holding only the given paths. With
		/// null paths the bundle starts empty; CreateScriptBundle30 uses it that way and fills it.
		/// The standalone jQuery bundles use it directly.
		/// </summary>
		private static TextFilesBundle CreateStrictScriptBundle30(string action, string[] paths, bool minify, IDspContentProvider commonProvider)
		{
			Contract.NotNullOrEmpty(action, nameof(action));
			var bl = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);
			if (paths != null)
			{
				bl.AddFiles(paths);
			}
			return bl;
		}

		/// <summary>
		/// Builds a V2.0 style bundle with one file. For example, "LoginSS" gives
		/// ~/Bundles/LoginSS.css built from ~/Content/V20/CSS/LoginSS.css.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
		{
			Contract.NotNullOrEmpty(action, nameof(action));
			var bl = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			bl.AddFile("~/Content/V20/CSS/" + action + ".css");
			return bl;
		}

		/// <summary>
		/// Builds the V3.0 style bundle at ~/Bundles/{action}_30.css. The shared CSS and
		/// commonPaths are read through commonProvider, then specificPaths through provider, in
		/// that order so the specific files come last. Setting includeCommonFiles to false, or
		/// passing a null array, skips that part.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool includeCommonFiles, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var bl = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, provider);
			if (includeCommonFiles)
			{
				bl.AddFiles(Wes30Helper.CommonCssFiles, commonProvider);
			}
			if (commonPaths != null)
			{
				bl.AddFiles(commonPaths, commonProvider);
			}
			if (specificPaths != null)
			{
				bl.AddFiles(specificPaths, provider);
			}
			return bl;
		}

		public static MvcApplication CreateHandler(Watchdoc.SpoolMonitor.WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			var sp = context.GetServices().BuildServiceProvider();

            // Create main handler with independant service provider so it won't be disposed
            // with each request
            var handler = new MvcApplication("WesEpsonHello", appPath, null, null, sp, null);

			// Uses two embedded-resource roots. devCp holds the Epson-specific site files and is
			// the application's content provider; wesCp holds the shared WES V3.0 files.
			var devCp = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Epson.Hello.SiteRoot", typeof(EpsonHelloHelper).Assembly);
			var wesCp = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(EpsonHelloHelper).Assembly);

			handler.ContentProvider = devCp;

			MvcBundleControllerFactory bundlesController = new MvcBundleControllerFactory();

			const bool mini = true;
			const bool minic = true;

			// V2.0 bundles: each action name maps to ~/Bundles/{name}.js plus its own script under
			// ~/Content/V20/Scripts.
			bundlesController.Publish(CreateScriptBundle20("Jobs", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("JobDetails", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("JobZoom", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("JobEdit", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("Login", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("SelfReg", mini, devCp));
			bundlesController.Publish(CreateScriptBundle20("Error", mini, devCp));
			// Css
			bundlesController.Publish(CreateStyleBundle20("JobsBig", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobDetailsBig", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobZoomBig", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobEditBig", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("LoginBig", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("ErrorBig", minic, devCp));

			// The SS set repeats the pages of the Big set above and reads the matching *SS.css
			// files.
			bundlesController.Publish(CreateStyleBundle20("JobsSS", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobDetailsSS", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobZoomSS", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("JobEditSS", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("LoginSS", minic, devCp));
			bundlesController.Publish(CreateStyleBundle20("ErrorSS", minic, devCp));

			// WES 3.0
			// Commons
			bundlesController.Publish(CreateStrictScriptBundle30("JQuery_320", new string[]
			{
				"~/Content/Scripts/JQuery-3.2.0.js",
			}, mini, wesCp));
			bundlesController.Publish(CreateStrictScriptBundle30("JQuery_360", new string[]
			{
				"~/Content/Scripts/JQuery-3.6.0.js",
			}, mini, wesCp));
			bundlesController.Publish(CreateStrictScriptBundle30("JQuery_371", new string[]
			{
				"~/Content/Scripts/JQuery-3.7.1.js",
			}, mini, wesCp));
			// Login
			bundlesController.Publish(CreateScriptBundle30("Login", new string[]
			{
				"~/Content/Scripts/Login.js",
			}, mini, wesCp, devCp));
			// Login styles read the shared CSS from wesCp first, then the page file and the Epson
			// Common.css from devCp. LoginSS, LoginBig and LoginLarge differ only in that first
			// page file.
			bundlesController.Publish(CreateStyleBundle30("LoginSS", null, new string[]
			{
				"~/Content/V30/CSS/LoginSS.css", "~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			bundlesController.Publish(CreateStyleBundle30("LoginBig", null, new string[]
			{
				"~/Content/V30/CSS/LoginBig.css", "~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			bundlesController.Publish(CreateStyleBundle30("LoginLarge", null, new string[]
			{
				"~/Content/V30/CSS/LoginLarge.css", "~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			// Jobs
			bundlesController.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles, new string[] {
				"~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			bundlesController.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles, mini, wesCp, devCp));
			// Small-screen variants pass includeCommonFiles as false, so they skip
			// Wes30Helper.CommonCssFiles, and they add SmallScreen.css instead of Common.css.
			bundlesController.Publish(CreateStyleBundle30("JobsSmallScreen", Wes30Helper.JobsSmallScreenCssFiles, new string[] {
				"~/Content/V30/CSS/SmallScreen.css"
			}, false, mini, wesCp, devCp));

			// Job cutting
			bundlesController.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles, new string[] {
				"~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			bundlesController.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles, mini, wesCp, devCp));
			bundlesController.Publish(CreateStyleBundle30("JobCuttingSmallScreen", Wes30Helper.JobCuttingSmallScreenCssFiles, new string[] {
				"~/Content/V30/CSS/SmallScreen.css"
			}, false, mini, wesCp, devCp));

			// Job browsing
			bundlesController.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles, new string[] {
				"~/Content/V30/CSS/Common.css",
			}, true, minic, wesCp, devCp));
			bundlesController.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles, mini, wesCp, devCp));
			bundlesController.Publish(CreateStyleBundle30("JobBrowsingSmallScreen", Wes30Helper.JobBrowsingSmallScreenCssFiles, new string[] {
				"~/Content/V30/CSS/SmallScreen.css"
			}, false, mini, wesCp, devCp));

			// Others parts
			bundlesController.Publish(CreateScriptBundle30("SmallScreen", Wes30Helper.SmallScreenJsFiles, mini, wesCp, devCp));
			bundlesController.Publish(CreateStyleBundle30("SmallScreen", Wes30Helper.SmallScreenCssFiles, null, false, mini, wesCp, devCp));

			handler.Dispatcher.RegisterController(bundlesController);

			// Static files under these folders are mapped with a one-hour TimeSpan. Images come
			// from the shared WES resources and V20 content from the Epson resources.
			handler.Dispatcher.MapFolder("~/Content/Images", null, null, content => TimeSpan.FromHours(1), wesCp);
			handler.Dispatcher.MapFolder("~/Content/V20", null, null, content => TimeSpan.FromHours(1), devCp);

			// hook the controllers
			handler.Dispatcher.RegisterController<EpsonWebController>();
			handler.Dispatcher.RegisterController<EpsonWebController30>();
			handler.Dispatcher.RegisterController<EpsonRpcController>();
			handler.Dispatcher.RegisterController<EpsonRpcController30>();
			handler.Dispatcher.RegisterController<EpsonRestController>();
			handler.Dispatcher.RegisterController<EpsonMethodController>();
			// The image controller is created with the image manager that GetImageManager picks
			// for the request's device or queue.
			handler.Dispatcher.RegisterController<WesImagesController>(ctx => new WesImagesController(GetImageManager(ctx)));

			// Stored only after the handler is fully configured; calling CreateHandler again
			// replaces it.
			App = handler;

			return handler;
		}

		/// <summary>
		/// Wraps TryGetSessionHandler and completes synchronously. It throws
		/// OperationCanceledException if ct is already cancelled and InvalidOperationException with
		/// the lookup's message on failure. Otherwise it casts to EpsonSessionHandler, which throws
		/// InvalidCastException if the queue holds another handler type.
		/// </summary>
		public static ValueTask<EpsonSessionHandler> GetSessionHandler(Watchdoc.SpoolMonitor.WatchdocContext context, string queueId, CancellationToken ct, string ip = null, string deviceId = null)
		{
			ct.ThrowIfCancellationRequested();

			if (!TryGetSessionHandler(context, queueId, ip, deviceId, out var session, out var errMsg))
			{
				throw new InvalidOperationException(errMsg);
			}

			return new ValueTask<EpsonSessionHandler>((EpsonSessionHandler) session);
		}

		/// <summary>
		/// Looks for the queue by queueId, then by NetPod id using deviceId, then by IP address. It
		/// returns false with errMsg set when no queue is found, the queue is not a JobQueue, or
		/// the queue has no DeviceSessionHandler; session is null whenever false is returned.
		/// </summary>
		public static bool TryGetSessionHandler(Watchdoc.SpoolMonitor.WatchdocContext context, string queueId, string ip, string deviceId, out WesDeviceSessionHandler session, out string errMsg)
		{
			if (Sioux.IsDebug) Sioux.Debug("Trying to find queue for queueid=" + queueId + "/ip=" + ip + "/deviceId=" + deviceId);

			session = null;
			errMsg = null;

			// Find Queue
			var queue = context.GetQueue(queueId, false);
			// The fallbacks run only when the id lookup fails. Each of deviceId and ip is skipped
			// when null or empty.
			if (queue == null)
			{
				// Try to find the queue from the device name
				if (!string.IsNullOrEmpty(deviceId)) queue = context.GetQueueByNetPodId(deviceId, true);
				// Try to find the queue from the IP Address provided by the device
				if (queue == null && !string.IsNullOrEmpty(ip))
				{
					if (Sioux.IsWarning) Sioux.Warning("Epson queue not find by QueueId/DeviceId, searching with the IP address (slower)");
					queue = context.GetQueueByIpAddress(ip);
					// A queue found by IP that has no NetPodBoxId gets deviceId recorded as its
					// NetPodBoxId.
					if (queue != null && string.IsNullOrEmpty(queue.NetPodBoxId) && !string.IsNullOrEmpty(deviceId))
						queue.NetPodBoxId = deviceId;
				}

				if (queue == null)
				{
					if (Sioux.IsWarning) Sioux.Warning("Invalid Configuration: No corresponding Epson Queue could be found for queueid=" + queueId + "/ip=" + ip + "/deviceId=" + deviceId + ".");
					errMsg = "Invalid Configuration: No corresponding Epson Queue could be found for queueid=" + queueId + "/ip=" + ip + "/deviceId=" + deviceId + ".";
					return false;
				}
			}

			// Only a JobQueue carries a DeviceSessionHandler, so any other queue type is rejected.
			if (!(queue is JobQueue))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Invalid configuration: invalid type '{queue.Type}' found for queue '{queue.Id}'");
				errMsg = "Invalid Configuration: " + Oem.Watchdoc.Name + " Queue type is invalid";
				return false;
			}

			session = ((JobQueue) queue).DeviceSessionHandler;

			if (session == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find or create a session handler for queue " + queue.Id);
				errMsg = "Invalid Configuration: Could not create Epson Hello session handler for this device";
				return false;
			}

			return true;
		}


		/// <summary>
		/// Returns the trimmed text between the last ':' and the next ')' after it. For example,
		/// "Foo (Bar: X123 )" gives "X123". It returns null when userAgent is null, has no ':' or
		/// has no ')' after it, and an empty string when ')' directly follows the ':'.
		/// </summary>
		public static string ExtractDeviceId(string userAgent)
		{
			int index = userAgent?.LastIndexOf(':') ?? -1;
			if (index == -1)
				return null;
			int end = userAgent.IndexOf(')', index);
			if (end == -1)
				return null;

			string res = userAgent.Substring(index + 1, end - index - 1).Trim();
			return res;
		}

		public enum AvailableFunctions
		{
			all,
			copy,
			scan,
			fax,
			mem_print,
			com_print,
			color_print,
		}

		/// <summary>
		/// Takes the request's deviceId parameter, or queueId when deviceId is empty, and passes it
		/// as the queue id to TryGetSessionHandler, with the remote address as the IP fallback. On
		/// success, the instance's CustomImagesPath is used.
		/// </summary>
		public static WesImagesManager GetImageManager(MvcControllerContext ctx)
		{
			var context = ctx.Resolver.Requires<Watchdoc.SpoolMonitor.WatchdocContext>();

			string customPath = null;
			var deviceId = ctx.Request.Params["deviceId"];
			// device id can be empty if using HTTPS
			if (string.IsNullOrEmpty(deviceId))
			{
				deviceId = ctx.Request.Params["queueId"];
			}
			WesDeviceSessionHandler sessionHandler = null;
			if (!string.IsNullOrEmpty(deviceId) && TryGetSessionHandler(context, deviceId, ctx.Request.RemoteAddress, null, out sessionHandler, out _))
			{
				customPath = sessionHandler.WesInstance.CustomImagesPath;
			}
			// Resolution comes from the session's ScreenResolution, else the queue setting
			// netpod/wes/resolution, else "SS". For example, with no session this gives "SS"; if
			// ScreenResolution is null and the queue setting is "Big", it gives "Big".
			var res = sessionHandler?.ScreenResolution ?? sessionHandler?.Queue.ConfigNode.GetString("netpod/wes/resolution", "SS") ?? "SS";
			// Requests that carry neither id all share the manager stored under the empty-string
			// key.
			return s_imageManagers.GetOrAdd(deviceId ?? "", key => new WesImagesManager(context, "Epson", res, customPath));
		}

		/// <summary>
		/// Converts Epson job log records into one HALLogEntry per job whose state is not
		/// "aborted". lastId ends as the highest sequential_number across all jobs, or -1 when jobs
		/// is empty. Every entry has Copies 1 and LoginTrusted true.
		/// </summary>
		public static IEnumerable<HALLogEntry> ReadAccounting(EpsonHelloDevice.JobLog[] jobs, out int lastId)
		{
			lastId = -1;
			var entries = new List<HALLogEntry>();
			foreach (var job in jobs)
			{
				// Checked before the aborted test, so skipped jobs still raise lastId.
				if (job.sequential_number > lastId) lastId = job.sequential_number;

				if (job.state == "aborted") continue;

				var type = job.job_type;
				// Keeps the second '_'-separated part: "a_print_b" gives "print", and a type
				// without '_' stays as it is. Only "print", "copy" and "scan" get a Title, Status
				// or Destination below.
				if (type.Split('_').Length > 1) type = type.Split('_')[1];

				var user = job.sso_user_id;

				var entry = new HALLogEntry
				{
					SpoolFormat = "WES/HELLO_EPSON",
					LoginTrusted = true,
					Type = type,
					JobId = job.job_id,
					User = user,
					Date = Convert.ToDateTime(job.start_time),
					LogicalPages = job.num_impressions,
					Pages = job.num_sheets,
					Copies = 1,
				};

				// ColorPages adds num_surfaces from every colour surface, not only the first.
				if (job.surfaces != null)
				{
					foreach (var surface in job.surfaces)
					{
						if (surface.color) entry.ColorPages += surface.num_surfaces;
					}
				}

				switch (type)
				{
					case "print":
						entry.Title = job.print_info?.document_name;
						// Jobs whose state is not "done" keep the default status and completion
						// flags.
						if (job.state == "done")
						{
							entry.Status = DocumentStatusCode.Printed;
							entry.IsPrinted = true;
							entry.IsCompleted = true;
							entry.RemotePrint = true;
						}
						if (string.IsNullOrEmpty(entry.User)) entry.User = job.print_info?.document_username;
						break;
					case "copy":
						if (job.state == "done")
						{
							entry.Status = DocumentStatusCode.Printed;
							entry.IsPrinted = true;
							entry.IsCompleted = true;
						}
						break;
					case "scan":
						// scan_info must be non-null for scan jobs. The destination decides which
						// address is recorded and whether a done job counts as Sent or Saved.
						switch (job.scan_info.destination)
						{
							case "email":
								entry.Destination = job.scan_info.email_to;
								if (job.state == "done")
								{
									entry.Status = DocumentStatusCode.Sent;
									entry.IsCompleted = true;
								}
								break;
							case "fax":
								entry.Destination = job.scan_info.fax_to;
								if (job.state == "done")
								{
									entry.Status = DocumentStatusCode.Sent;
									entry.IsCompleted = true;
								}
								break;
							case "folder":
								entry.Destination = job.scan_info.folder_to;
								if (job.state == "done")
								{
									entry.Status = DocumentStatusCode.Saved;
									entry.IsCompleted = true;
								}
								break;
							default:
								// cloud or unknown
								entry.Destination = job.scan_info.destination;
								if (job.state == "done")
								{
									entry.Status = DocumentStatusCode.Saved;
									entry.IsCompleted = true;
								}
								break;
						}
						break;
				}

				// Duplex, colour, media and area come only from the first surface.
				if (job.surfaces != null && job.surfaces.Length > 0)
				{
					var surface = job.surfaces[0];
					entry.IsDuplex = surface.two_sided;
					entry.IsColor = surface.color;
					var paper = surface.paper_size;
					// paper_size needs at least three '_'-separated parts, and the second
					// dimension must start with three digits, or this throws. For example,
					// "x_a4_210x297mm" gives Media "a4" and Surface 210 * 297 = 62370.
					entry.Media = paper.Split('_')[1];
					var szstr = paper.Split('_')[2];
					entry.Surface = int.Parse(szstr.Split('x')[0]) * int.Parse(szstr.Split('x')[1].Substring(0,3));
				}

				// Applied after the print-job fallback to document_username, so "anonymous" is
				// used only when both are empty.
				if (string.IsNullOrEmpty(entry.User)) entry.User = "anonymous";

				entries.Add(entry);
			}

			return entries;
		}
	}
}
