/*
 * Builds the MVC web application that serves the Ricoh SOP device front end. It publishes script
 * and style bundles from two embedded resource providers, maps static content, registers the
 * controllers, and registers a device entry point that hands a matching device a table of action
 * URLs. To serve per-device images, it resolves a session handler from a box ID by looking up the
 * queue, falling back to the proxy queue manager, and then reuses a cached images manager keyed by
 * that handler's custom image path. It also exposes credential tokens read from configuration, a
 * five-minute cached check for configured SOP queues, and the WES instance type that reads SOP
 * settings and creates SOP session handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Serialization;
using Renvolia.WES.Controllers;
using Renvolia.WES.Java;
using Renvolia.WES.V30;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.WES.Ricoh.Controllers;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V20.Controllers;

namespace Renvolia.WES.Ricoh.Sop
{
    public class RicohSopHelper
    {
        #region MVC...

        /// <summary>
        /// Shared logger; every call below is guarded by IsDebug or IsWarning, so messages are only
        /// formatted when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(RicohSopHelper));

        #region AppIds...

        /// <summary>
        /// Used both as the entry point key in CreateHandler and as the application ID given to
        /// every WesImagesManager created here.
        /// </summary>
        public static readonly string AppId = "ricoh_sop";

        #endregion

        #region Version 2.0

        public static readonly string Version20 = "2.0";

        public static readonly string DefaultApplicationPath = "/dsp/Ricoh/Sop";

        #endregion


        #region Bundles...

        /// <summary>
        /// Names the bundle "Js_" plus the action and serves it at "~/Bundles/&lt;action&gt;.js".
        /// For example, "Login" gives "Js_Login" at "~/Bundles/Login.js". A null path list yields
        /// an empty bundle, and files are resolved through the given provider.
        /// </summary>
        private static IDspContentBundle CreateScriptBundle(string action, IEnumerable<string> paths, bool minify, IDspContentProvider provider)
        {
            var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
            if (paths != null)
            {
                bundle.AddFiles(paths);
            }

            return bundle;
        }

        /// <summary>
        /// Same as CreateScriptBundle but with a "Css_" prefix and a .css path, so a script bundle
        /// and a style bundle can share an action name such as "Base" without clashing.
        /// </summary>
        private static IDspContentBundle CreateStyleBundle(string action, string[] paths, bool minify, IDspContentProvider provider)
        {
            var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
            if (paths != null)
            {
                bundle.AddFiles(paths);
            }

            return bundle;
        }

        #endregion

        /// <summary>
        /// Requires a non-null context and appPath. Every bundle is published on the bundler before
        /// the bundler is registered as a controller, and the entry point lambda captures app to
        /// build its URLs later.
        /// </summary>
        public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
        {
            Contract.NotNull(context);
            Contract.NotNull(appPath);

            var services = context.GetServices().BuildServiceProvider();

            var app = new MvcApplication("WesRicoh30", appPath, null, null, services);
            // commonProvider holds the shared WES V30 resources, while appProvider holds the Ricoh
            // site root and becomes the default. Each bundle names one of the two, so its listed
            // files must exist in that provider.
            var commonProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(RicohSopHelper).Assembly);
            var appProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Ricoh.V30.SiteRoot", typeof(RicohSopHelper).Assembly);
            app.ContentProvider = appProvider;

            var bundler = new MvcBundleControllerFactory();
            // compress is passed as the minify flag of the CSS bundles, so both bundle kinds are
            // minified here.
            var minify = true;
            var compress = true;

            #region Scripts...

            // Scripts
            bundler.Publish(CreateScriptBundle("Config", new []
                {
                    "~/Content/Scripts/Common.js"
                },
                minify,
                appProvider)
            );

            // Capacity is the common file count plus one, because the touch config script is
            // appended after all common scripts.
            var scripts = new List<string>(Wes30Helper.CommonJsFiles.Length + 1);
            scripts.AddRange(Wes30Helper.CommonJsFiles);
            scripts.Add("~/Content/Scripts/ConfigTouchEnabled.js");

            bundler.Publish(CreateScriptBundle("Base", scripts, minify, commonProvider));

            bundler.Publish(CreateStyleBundle("Base", Wes30Helper.CommonCssFiles, compress, commonProvider));

            bundler.Publish(CreateScriptBundle("JQuery_320", new []
            {
                "~/Content/Scripts/JQuery-3.2.0.js"
            }, minify, commonProvider));

            bundler.Publish(CreateScriptBundle("JQuery_360", new []
            {
                "~/Content/Scripts/JQuery-3.6.0.js"
            }, minify, commonProvider));

            bundler.Publish(CreateScriptBundle("JQuery_371", new[]
            {
                "~/Content/Scripts/JQuery-3.7.1.js"
            }, minify, commonProvider));

            bundler.Publish(CreateScriptBundle("Login", new[]
            {
                "~/Content/Scripts/Login.js"
            }, minify, commonProvider));

            bundler.Publish(CreateScriptBundle("LoginNoJQuery", new[]
            {
                "~/Content/Scripts/LoginNoJQuery.js"
            }, minify, commonProvider));

            bundler.Publish(CreateStyleBundle("Login", new[]
            {
                "~/Content/CSS/Login.css"
            }, compress, commonProvider));

            bundler.Publish(CreateScriptBundle("RicohDapi", new[]
            {
                "~/Content/Scripts/ricoh.dapi/ricoh.dapi.js",
                "~/Content/Scripts/ricoh.dapi/ricoh.dapi.ext.js",
                "~/Content/Scripts/ricoh.dapi/ricoh.dapi.i18n.js",
                "~/Content/Scripts/ricoh.dapi/ricoh.dapi.data.js",
                "~/Content/Scripts/ricoh.dapi/ricoh.dapi.app.js",
            }, minify, appProvider));

            bundler.Publish(CreateStyleBundle("Jobs", Wes30Helper.JobsCssFiles, compress, commonProvider));

            bundler.Publish(CreateScriptBundle("Jobs", Wes30Helper.JobsJsFiles, minify, commonProvider));

            bundler.Publish(CreateStyleBundle("JobCutting", Wes30Helper.JobCuttingCssFiles, compress, commonProvider));

            bundler.Publish(CreateScriptBundle("JobCutting", Wes30Helper.JobCuttingJsFiles, minify, commonProvider));

            bundler.Publish(CreateStyleBundle("JobBrowsing", Wes30Helper.JobBrowsingCssFiles, compress, commonProvider));

            bundler.Publish(CreateScriptBundle("JobBrowsing", Wes30Helper.JobBrowsingJsFiles, minify, commonProvider));

            bundler.Publish(CreateStyleBundle("CustomRicoh", new[]
            {
                "~/Content/CSS/CustomRicoh.css"
            }, compress, appProvider));

            // Registered only after all publishes, so every bundle above is served by this
            // controller.
            app.Dispatcher.RegisterController(bundler);

            #endregion

            // Serves "~/Content" from commonProvider, not from the app's default provider, with a
            // one-hour expiration for every file.
            app.Dispatcher.MapFolder("~/Content", contentProvider: commonProvider, name: null, expiration: _ => TimeSpan.FromHours(1));

            app.Dispatcher.RegisterController<RicohSopConfigController>();

            app.Dispatcher.RegisterController<RicohSopAuthController>();

            app.Dispatcher.RegisterController<RicohSopWebController>();

            app.Dispatcher.RegisterController<RicohSopRpcController>();

            // The images controller is built per controller context, so each request gets the
            // images manager that matches its device.
            app.Dispatcher.RegisterController(cc => new WesImagesController(GetImagesManager(cc)));

            app.Dispatcher.RegisterController<RicohSopInstallController>();

            // Matches only when the platform ID equals "Ricoh_Sop", ignoring case. The second
            // lambda produces the data returned to that device.
            WesJavaHelper.RegisterEntryPoint(
                AppId,
                (lookup, cc) => string.Equals(lookup.PlatformId, "Ricoh_Sop", StringComparison.OrdinalIgnoreCase),
                (lookup, cc) =>
                {
                    // Rebuilt on each producer call. The keys are what the device reads, and the
                    // four image entries differ only in their imageKey route value.
                    var actionUrls = new Dictionary<string, string>
                    {
                        ["config"] = app.GenerateActionUrl("Config", "RicohConfig30"),
                        ["ping"] = app.GenerateActionUrl("Ping", "RicohConfig30"),
                        ["langpacks"] = app.GenerateActionUrl("LangPacks", "RicohConfig30", new { format = "properties" }),
                        ["login"] = app.GenerateActionUrl("Login", "WesRicohAuth30"),
                        ["logout"] = app.GenerateActionUrl("Logout", "WesRicohAuth30"),
                        ["selfreg"] = app.GenerateActionUrl("SelfReg", "WesRicohAuth30"),
                        ["refreshshortcut"] = app.GenerateActionUrl("RefreshShortcut", "RicohConfig30"),
                        ["createshortcut"] = app.GenerateActionUrl("CreateShortcut", "RicohConfig30"),
                        ["destroyshortcut"] = app.GenerateActionUrl("DestroyShortcut", "RicohConfig30"),
                        ["getdeviceauthstate"] = app.GenerateActionUrl("Jobs", "RicohWeb30"),
                        ["largebanner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_large" }),
                        ["smallbanner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "banner_small" }),
                        ["logo"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "logo" }),
                        ["spinner"] = app.GenerateActionUrl("Image", "WesImg30", new { imageKey = "spinner" }),
                    };

                    // The protocol version is fixed at "1.0", independent of Version20.
                    return new WesJavaHelper.DeviceEntryPointData
                    {
                        ProtocolVersion = "1.0",
                        Actions = actionUrls
                    };
                }
            );

            return app;
        }

        /// <summary>Tries to discover the session handler associated with a specific WES box.</summary>
        /// <param name="context">Server WD context</param>
        /// <param name="netpodBoxId">ID of the box to lookup</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>If found: (<c>sessionHandler</c>, <see langword="null"/>); if error: (<c>null</c>, <c>errorMessage</c>)</returns>
        public static async ValueTask<(WesDeviceSessionHandler? SessionHandler, string? ErrorMessage)> TryGetSessionHandler(WatchdocContext context, string netpodBoxId, CancellationToken ct)
        {
            // Returns a tuple instead of throwing, so callers can discard the message;
            // GetImagesManager does exactly that.
            if (Sioux.IsDebug) Sioux.Debug($"trying to find queue for boxId : {netpodBoxId}");

            var queue = context.GetQueueByNetPodId(netpodBoxId, false);

            // Falls back only when no queue was found or the queue is of Proxy type, and
            // JsonDbQueues is set. If the proxy manager is null or has no mapping, the queue found
            // first is kept.
            if ((queue is null || queue.Type == QueueType.Proxy) && context.JsonDbQueues is not null)
            { // the queue could be a HAL surrogate, check if we have a physical proxy queue instead
                var queueId = context.ClusterManager.ProxyQueueManager?.MapBoxIdToQueueId(netpodBoxId);
                if (queueId != null)
                {
                    (_, queue) = await context.ClusterManager.ProxyQueueManager!.TryGetQueue(queueId, ct).ConfigureAwait(false);
                }
            }

            if (queue is null)
            {
                var err = $"Invalid Configuration: No corresponding {Oem.Watchdoc.Name} Queue could be found for boxId='{netpodBoxId}'.";
                if (Sioux.IsWarning) Sioux.Warning(err);
                return (null, err);
            }

            var sessionHandler = queue.DeviceSessionHandler;
            if (sessionHandler is null)
            {
                var err = $"Could not find or create a session handler for queue {queue.Id}";
                if (Sioux.IsWarning) Sioux.Warning(err);
                return (null, err);
            }

            return (sessionHandler, null);
        }

        /// <summary>
        /// Lives for the whole process and is keyed by custom images path, so devices that resolve
        /// to the same path share one manager.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>();

        /// <summary>
        /// Looks up the device ID in the X-WES-DeviceID header first, then the deviceId parameter,
        /// then queueId. It then blocks on the async overload until it finishes.
        /// </summary>
        public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
        {
            var context = controllerContext.Resolver.Requires<WatchdocContext>();
            
            // Retrieve the device ID from request header or parameters
            var deviceId = controllerContext.Request.Headers.GetAsString("X-WES-DeviceID");
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = controllerContext.Request.Params["deviceId"];
            }
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = controllerContext.Request.Params["queueId"];
            }

            return GetImagesManager(context, deviceId, controllerContext.Cancellation).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The custom path is used only when deviceId is non-empty and a session handler is found.
        /// Otherwise customPath stays null and the request falls back to the single shared default
        /// manager.
        /// </summary>
        public static async ValueTask<WesImagesManager> GetImagesManager(WatchdocContext context, string deviceId, CancellationToken ct)
        {
            string customPath = null;

            var (sessionHandler, _) = await RicohSopHelper.TryGetSessionHandler(context, deviceId, ct);
            if (!string.IsNullOrEmpty(deviceId) && sessionHandler != null)
            {
                customPath = sessionHandler.WesInstance.CustomImagesPath;
            }

            // The factory ignores its key and captures customPath, which holds the same value.
            // ConcurrentDictionary may run the factory more than once under contention, but only
            // one manager is stored and returned.
            return s_imageManagers.GetOrAdd((customPath ?? ""), (key) => new WesImagesManager(context, AppId, "default", customPath));
        }

        #endregion

        #region Credentials Sharing...

        /// <summary>
        /// Each property reads configuration on every access and falls back to its built-in default
        /// when the key is absent.
        /// </summary>
        public static string RemoteToken => Renvolia.Configuration.Config.GetString("instances/ricoh-web-api/remote/token", "REMOTE_TOKEN_PLACEHOLDER");

        public static DateTime RemoteTokenValidity => Renvolia.Configuration.Config.GetDate("instances/ricoh-web-api/remote/valid-until", StringConverters.ParseDateTime("20260123"));

        public static string BrowserToken => Renvolia.Configuration.Config.GetString("instances/ricoh-web-api/browser/token", "BROWSER_TOKEN_PLACEHOLDER");

        public static DateTime BrowserTokenValidity => Renvolia.Configuration.Config.GetDate("instances/ricoh-web-api/browser/valid-until", StringConverters.ParseDateTime("20260123"));

        #endregion

        /// <summary>
        /// DateTime.MinValue marks "never checked"; both fields form the cache read by
        /// HasSopQueues.
        /// </summary>
        private static DateTime s_lastCheck4Queues = DateTime.MinValue;
        private static bool s_sopQueuePresent = false;

        /// <summary>Check if at least one Ricoh SOP appears to be configured, so that we can show the SOP Configuration item.</summary>
        public static bool HasSopQueues(WatchdocContext context)
        {
            // Rescans only on the first call or once more than five minutes have passed. For
            // example, after a scan at 10:00, a call at 10:04 reuses the cached answer and a call
            // at 10:06 rescans.
            if (s_lastCheck4Queues == DateTime.MinValue || DateTime.Now.Subtract(s_lastCheck4Queues) > TimeSpan.FromMinutes(5))
            {
                // True when any printer queue carries a WES profile of type WesRicohSop.
                s_sopQueuePresent = context.FindPrinterQueue<PrinterQueue>(q =>
                            {
                                var profile = q.GetWesProfile();
                                return profile != null && profile.Type == InstanceType.WesRicohSop;
                            }) != null;

                s_lastCheck4Queues = DateTime.Now;
            }
            return s_sopQueuePresent;
        }
    }

    /// <summary>
    /// A WES Java instance that adds SOP settings and creates SOP-specific session handlers.
    /// </summary>
    public sealed class RicohSopWesInstance : WesJavaInstance
    {
        public RicohSopWesInstance(WatchdocContext context, string id)
            : base(context, id)
        {
        }

        public bool GetUserFromDevice
        {
            // Read through ConfigNode, unlike DisableAccounting, which reads m_config; both return
            // false when the key is absent.
            get { return ConfigNode.GetBoolean("pod/get-user-from-device", false); }
        }

        public bool DisableAccounting
        {
            get { return this.m_config.GetBoolean("accounting/globally_disabled", false); }
        }

        public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
        {
            // Delegates to RicohSopSessionHandler.CreateFromQueue, passing this instance along
            // with the queue.
            return RicohSopSessionHandler.CreateFromQueue(queue, this);
        }
    }
}
