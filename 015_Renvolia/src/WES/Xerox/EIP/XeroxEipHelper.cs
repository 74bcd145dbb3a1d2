/*
 * Builds the web application that serves Xerox EIP device screens and supplies helpers used while
 * serving it. CreateHandler creates an MvcApplication with embedded-resource content providers,
 * publishes V20 and V30 script and style bundles through the private bundle builders, maps static
 * image folders, and registers SOAP services and controllers. TryGetSessionHandler finds the
 * device session handler of a queue, falling back to the cluster proxy queue manager, and
 * GetSessionHandler turns its failure into an exception. RemoveSecretsFromRequest returns a masked
 * copy of a SOAP request using the XPath prefixes in EipNamespaces. GetImagesManager picks a
 * screen size and custom image path per request and caches one image manager per combination in a
 * shared dictionary.
 */
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;

using System.Xml;
using Renvolia.Globalization;
using Renvolia.Web;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Injection;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.Threading.Tasks;
using Renvolia.Web.Soap;
using Renvolia.WES.V30;
using System.Threading;

namespace Renvolia.WES.Xerox.EIP
{
	using Renvolia.Serialization.Json;
	using Renvolia.Web;
	using Renvolia.Web.Soap;

	/// <summary>
	/// Plain data holder of four settable properties, with no validation or logic.
	/// </summary>
	public sealed class JbaJob
	{
		public string Id { get; set; }
		public string Code { get; set; }
		public DateTime Date { get; set; }
		public string User { get; set; }
	}


	/// <summary>Classe d'aide à la gestion des imprimantes Xerox</summary>
	public static class XeroxEipHelper
	{
		public const string DefaultApplicationPath = "/dsp/Xerox/EIP";
		/// <summary>
		/// Defaults copied into the settable static properties below at type initialization;
		/// assigning those properties later leaves these constants unchanged.
		/// </summary>
		public const string DefaultMfpServicePath = "/webservices/office/smart_auth/1";
		public const int DefaultMfpServiceUnsecurePort = 80;
		public const int DefaultMfpServiceSecurePort = 443;

		/// <summary>Path du point de terminaison du site distant</summary>
		public static string MfpServicePath { get; set; } = DefaultMfpServicePath;

		/// <summary>Port HTTP du point de terminaison du site distant</summary>
		public static int MfpServiceUnsecurePort { get; set; } = DefaultMfpServiceUnsecurePort;

		/// <summary>Port HTTPS du point de terminaison du site distant</summary>
		public static int MfpServiceSecurePort { get; set; } = DefaultMfpServiceSecurePort;

		/// <summary>
		/// Each log call below is guarded by IsProfile or IsWarning, so message strings are only
		/// built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new("WESXRX", "XeroxEipHelper");

		/// <summary>
		/// The SOAP-ENV and XSA prefixes registered here must match the prefixes in the XPath
		/// queries of RemoveSecretsFromRequest; a query using an unregistered prefix throws an
		/// XPathException.
		/// </summary>
		public static XmlNamespaceManager EipNamespaces;

		/// <summary>
		/// Runs once before the first use of the type, so EipNamespaces is filled before any
		/// request is cleaned.
		/// </summary>
		static XeroxEipHelper()
		{
			EipNamespaces = new XmlNamespaceManager(new NameTable());
			//namespace des web services
			EipNamespaces.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
			EipNamespaces.AddNamespace("XSA", "http://www.xerox.com/webservices/office/smart_auth/1");
		}

		#region V20

		/// <summary>
		/// Builds bundle "Js_{action}" at "~/Bundles/{action}.js". Tools.js and
		/// json2_compatibility.js come from a separate V20 Scripts resource provider, the other
		/// files from the given provider. For "Jobs" the files are added as Tools.js,
		/// json2_compatibility.js, Layout.js, Common.js, then Jobs.js; "Base" gets the shared files
		/// only.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var jsBundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);
			var js = new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(XeroxEipHelper).Assembly);
			jsBundle.AddFile("~/Tools.js", js);
			jsBundle.AddFile("~/json2_compatibility.js", js);
			jsBundle.AddFiles("~/Content/V20/Scripts/Layout.js", "~/Content/V20/Scripts/Common.js");
			if (action != "Base")
				jsBundle.AddFile("~/Content/V20/Scripts/" + action + ".js");

			return jsBundle;
		}

		#endregion

		private static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// Capacity is only a hint; the list grows if CommonJsFiles holds more than 15 entries.
			var l = new List<string>((paths?.Length ?? 0) + (includeCommon ? 15 : 0));

			if (includeCommon)
			{
				// Drops the leading two characters and prefixes "~/V30/", e.g.
				// "~/Content/Scripts/A.js" becomes "~/V30/Content/Scripts/A.js"; an entry shorter
				// than two characters would make Substring throw.
				l.AddRange(Wes30Helper.CommonJsFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray());
				l.Add("~/V30/Content/Scripts/ConfigNoTouch.js");
			}

			if (paths != null) l.AddRange(paths);

			// Everything gathered so far is resolved by commonProvider, while the V30 Common.js is
			// passed as the specific part and resolved by provider.
			return StrictCreateScriptBundle30(action, l, new List<string> { @"~/Content/V30/Scripts/Common.js" }, minify, commonProvider, provider);
		}

		/// <summary>
		/// Names the bundle "Js_{action}_30" at "~/Bundles/{action}_30.js". Common paths use the
		/// bundle's default provider (commonProvider) and specific paths use provider; either list
		/// may be null and is then skipped.
		/// </summary>
		private static IDspContentBundle StrictCreateScriptBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var jsBundle = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);

			if (commonPaths != null)
				jsBundle.AddFiles(commonPaths);
			if (specificPaths != null)
				jsBundle.AddFiles(specificPaths, provider);

			return jsBundle;
		}

		/// <summary>
		/// One-file CSS bundle "Css_{action}" built from "~/Content/V20/CSS/{action}.css"; the bool
		/// is passed on as the minify flag.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var cssBundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			cssBundle.AddFile("~/Content/V20/CSS/" + action + ".css");
			return cssBundle;
		}

		private static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// Capacity falls back to 1 when commonPaths is null; like the script version it is
			// only a hint.
			var l = new List<string>((commonPaths?.Length ?? 1) + (includeCommon ? 5 : 0));

			if (includeCommon)
			{
				l.AddRange(Wes30Helper.CommonCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray());
			}

			if (commonPaths != null) l.AddRange(commonPaths);

			// Order in the bundle is common V30 CSS first (when includeCommon is set), then
			// commonPaths, then specificPaths from provider.
			return StrictCreateStyleBundle30(action, l, specificPaths, minify, commonProvider, provider);
		}

		private static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var cssBundle = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, commonProvider);

			if (commonPaths != null)
				cssBundle.AddFiles(commonPaths);
			if (specificPaths != null)
				cssBundle.AddFiles(specificPaths, provider);

			return cssBundle;
		}

		/// <summary>
		/// Rejects a null context or appPath before anything is built, then assembles bundles,
		/// folders and controllers on one application and returns it.
		/// </summary>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			// The application gets its own service provider built from the context's registered
			// services.
			var provider = context.GetServices().BuildServiceProvider();
			var application = new MvcApplication("XeroxEip", appPath, null, null, provider);

			// Two resource roots: the Xerox site root serves this application's own content, and
			// the shared WES Web root serves the common bundle files.
			var contentProvider = new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Xerox.EIP.SiteRoot", typeof(XeroxEipHelper).Assembly);
			var commonProvider = new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(XeroxEipHelper).Assembly);

			application.ContentProvider = contentProvider;
			// All bundles are collected by this factory and only registered with the dispatcher
			// once, after every Publish call.
			var bundles = new MvcBundleControllerFactory();

			const bool isMinify = false;
			const bool includeCommon = true;

			#region V20

			// Each V20 screen gets one script bundle and three style bundles named std, 10inch and
			// 5inch, the same size names GetImagesManager chooses from request headers.
			bundles.Publish(CreateScriptBundle20("Jobs", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("Jobs_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("Jobs_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("Jobs_5inch", includeCommon, contentProvider));

			bundles.Publish(CreateScriptBundle20("JobDetails", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobDetails_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobDetails_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobDetails_5inch", includeCommon, contentProvider));

			bundles.Publish(CreateScriptBundle20("JobZoom", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobZoom_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobZoom_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobZoom_5inch", includeCommon, contentProvider));

			bundles.Publish(CreateScriptBundle20("JobEdit", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobEdit_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobEdit_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("JobEdit_5inch", includeCommon, contentProvider));

			bundles.Publish(CreateScriptBundle20("LoginUser", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("LoginUser_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("LoginUser_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("LoginUser_5inch", includeCommon, contentProvider));

			bundles.Publish(CreateScriptBundle20("BillingCodes", isMinify, contentProvider));
			bundles.Publish(CreateStyleBundle20("BillingCodes_std", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("BillingCodes_10inch", includeCommon, contentProvider));
			bundles.Publish(CreateStyleBundle20("BillingCodes_5inch", includeCommon, contentProvider));
			#endregion

			#region V30

			// Each jQuery version is its own bundle from the common provider, with no specific
			// files.
			bundles.Publish(StrictCreateScriptBundle30("JQuery_320", new[] { "~/V30/Content/Scripts/JQuery-3.2.0.js" }, null, isMinify, commonProvider, contentProvider));
			bundles.Publish(StrictCreateScriptBundle30("JQuery_360", new[] { "~/V30/Content/Scripts/JQuery-3.6.0.js" }, null, isMinify, commonProvider, contentProvider));
			bundles.Publish(StrictCreateScriptBundle30("JQuery_371", new[] { "~/V30/Content/Scripts/JQuery-3.7.1.js" }, null, isMinify, commonProvider, contentProvider));

			// With includeCommon set, Jobs CSS combines the common V30 CSS, the Jobs CSS list
			// rewritten under "~/V30/", then the site-root Jobs.css.
			bundles.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), new[] { "~/Content/V30/CSS/Jobs.css" }, true, includeCommon, commonProvider, contentProvider));
			// Small-screen variants go through the strict builder, so they receive no common V30
			// CSS, only their own list.
			bundles.Publish(StrictCreateStyleBundle30("JobsSmallScreen", Wes30Helper.JobsSmallScreenCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), includeCommon, isMinify, commonProvider, contentProvider));

			bundles.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, true, includeCommon, commonProvider, contentProvider));
			bundles.Publish(StrictCreateStyleBundle30("JobCuttingSmallScreen", Wes30Helper.JobCuttingSmallScreenCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), true, isMinify, commonProvider, contentProvider));

			bundles.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, true, includeCommon, commonProvider, contentProvider));
			bundles.Publish(StrictCreateStyleBundle30("JobBrowsingSmallScreen", Wes30Helper.JobBrowsingSmallScreenCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), true, isMinify, commonProvider, contentProvider));

			bundles.Publish(StrictCreateStyleBundle30("BillingCodes", new[] { "~/V30/Content/CSS/BillingCodes/BillingCodes.css" }, null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(StrictCreateStyleBundle30("BillingCodesSmallScreen", new[] { "~/V30/Content/CSS/SmallScreen/BillingCodes.css" }, null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(StrictCreateScriptBundle30("BillingCodes", new[] { "~/V30/Content/Scripts/BillingCodes/BillingCodes.js" }, null, isMinify, commonProvider, contentProvider));

			bundles.Publish(StrictCreateStyleBundle30("SmallScreen", Wes30Helper.SmallScreenCssFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, includeCommon, commonProvider, contentProvider));
			bundles.Publish(StrictCreateScriptBundle30("SmallScreen", Wes30Helper.SmallScreenJsFiles.Select(p => @"~/V30/" + p.Substring("~/".Length)).ToArray(), null, isMinify, commonProvider, contentProvider));

			// Built directly instead of through a helper, giving the name "Css_10inch_30" with the
			// site-root file only.
			var css10inch30 = TextFilesBundle.Css("Css_10inch_30", "~/Bundles/10inch_30.css", includeCommon, provider: contentProvider);
			css10inch30.AddFile("~/Content/V30/CSS/10inch.css");
			bundles.Publish(css10inch30);

			// No common paths here: the bundle holds only the Versalink CSS from the site root.
			bundles.Publish(StrictCreateStyleBundle30("XeroxVersalink", null, new[] { "~/Content/V30/CSS/XeroxVersalink.css" }, includeCommon, commonProvider, contentProvider));
			#endregion

			// Scan scripts come from WesScanHelper plus ConfigNoTouch.js via the common provider,
			// followed by CommonScan.js from the site root.
			bundles.Publish(StrictCreateScriptBundle30("Scan", Renvolia.WES.Scan.WesScanHelper.GetScanJsFiles().Concat(new[] { "~/V30/Content/Scripts/ConfigNoTouch.js" } ), new[] { "~/Content/V30/Scripts/CommonScan.js" }, isMinify, commonProvider, contentProvider));
			// Unlike the other lists, scan CSS paths are prefixed with "~/Scan/" as they are,
			// without stripping a leading "~/".
			bundles.Publish(StrictCreateStyleBundle30("Scan", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new[] { "~/Content/V30/CSS/ScanSettings.css" }, includeCommon, commonProvider, contentProvider));

			application.Dispatcher.RegisterController(bundles);

			// Static folders are served with a one-hour expiration; this one reads images from the
			// shared V30 web resources.
			application.Dispatcher.MapFolder("~/Content/Images", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(XeroxEipHelper).Assembly));
			// Maps the virtual folder "~/Content/Xerox/ScanImages" onto "~/Content/V30/ScanImages"
			// inside the Xerox site root.
			application.Dispatcher.MapFolder("~/Content/Xerox/ScanImages", "~/Content/V30/ScanImages", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Xerox.EIP.SiteRoot", typeof(XeroxEipHelper).Assembly));

			application.Dispatcher.MapFolder("~/Content/V20", expiration: content => TimeSpan.FromHours(1), contentProvider: contentProvider);
			application.Dispatcher.MapFolder("~/Content/ScanImages", expiration: content => TimeSpan.FromHours(1), contentProvider: new EmbeddedResourceContentProvider(@"Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(XeroxEipHelper).Assembly));

			// SOAP endpoints for authentication and job limits, followed by the V20, V30 and scan
			// controllers.
			application.Dispatcher.RegisterWebService<EipAuthController>();
			application.Dispatcher.RegisterWebService<JbaJobLimitsController>();

			application.Dispatcher.RegisterController<EipWeb20Controller>();
			application.Dispatcher.RegisterController<EipRpc20Controller>();

			application.Dispatcher.RegisterController<EipRpcController30>();
			application.Dispatcher.RegisterController<EipWebController30>();

			application.Dispatcher.RegisterController<Renvolia.Watchdoc.SpoolMonitor.WES.Xerox.EIP.Controllers.EipScanRpcController>();

			// A factory is used so each request gets an images controller whose manager matches
			// that request's headers and deviceId.
			application.Dispatcher.RegisterController<WES.Controllers.WesImagesController>((ctx) =>
			{
				var img = GetImagesManager(ctx);
				return new WES.Controllers.WesImagesController(img);
			});

			return application;
		}

		/// <summary>Supprime les informations privées de la requête envoyée</summary>
		public static XmlDocument RemoveSecretsFromRequest(XmlDocument originalDoc)
		{
			// Works on a copy re-parsed from OuterXml, so the caller's document is untouched; a
			// null originalDoc throws NullReferenceException here.
			XmlDocument cleanDoc = new XmlDocument();
			cleanDoc.LoadXml(originalDoc.OuterXml);

			//on récupère le dernier champ rempli pour tirer partie du fait que certains
			//champs sont très probablement sensibles
			var lastField = cleanDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/XSA:ValidateAndContinueRequest/XSA:LastFieldID", EipNamespaces);
			// A request with LastFieldID is handled as a ValidateAndContinue step and returned
			// from this branch, so AuthDetailXml is never examined for it.
			if (lastField != null)
			{
				// Comparison is exact and case-sensitive; any field id not in the list leaves
				// LastFieldValue visible.
				var lastFieldValue = lastField.InnerText;
				//on masque les champs qu'on sait sensibles
				if (lastFieldValue == "puk"
					|| lastFieldValue == "pin"
					|| lastFieldValue == "printpass"
					|| lastFieldValue == "password"
					|| lastFieldValue == "selfregpin"
					|| lastFieldValue == "selfregprintpass"
					|| lastFieldValue == "selfreg" // aka pin
					|| lastFieldValue == "secondauth")
				{
					var lastValue = cleanDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/XSA:ValidateAndContinueRequest/XSA:LastFieldValue", EipNamespaces);
					if (lastValue != null)
					{
						// The mask has a fixed length, so the length of the original value does
						// not show.
						lastValue.InnerText = "******";
					}
				}
				return cleanDoc;
			}

			// Otherwise an InitAuthenticationSessionRequest may carry a whole XML document as the
			// text of AuthDetailXml.
			var AuthDetailXmlNode = cleanDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/XSA:InitAuthenticationSessionRequest/XSA:AuthDetailXml", EipNamespaces);
			if (AuthDetailXmlNode != null
				&& !String.IsNullOrEmpty(AuthDetailXmlNode.InnerText))
			{
				XmlDocument authDetailDoc = new XmlDocument();
				// Text that is not well-formed XML makes LoadXml throw XmlException, which
				// propagates to the caller.
				authDetailDoc.LoadXml(AuthDetailXmlNode.InnerText);
				// The path has no prefixes, so it only matches elements that are in no namespace.
				var proxDataNode = authDetailDoc.SelectSingleNode("cardDataPayload/cardData/proximityCardData/proxData");
				if (proxDataNode != null)
				{
					proxDataNode.InnerText = "******";
				}
				// The masked inner document is serialized again, encoded with HtmlEncode, and
				// written back as the node's text.
				AuthDetailXmlNode.InnerText = System.Web.HttpUtility.HtmlEncode(authDetailDoc.OuterXml);
			}

			return cleanDoc;
		}

		/// <summary>Récupère le StateHandler associé à une Queue</summary>
		public async static ValueTask<WesDeviceSessionHandler> GetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			// Cancellation is checked before any lookup starts.
			ct.ThrowIfCancellationRequested();

			var (handler, error) = await TryGetSessionHandler(context, queueId, ct);
			// Turns the tuple result into an exception, using the error text from the lookup or a
			// generic message when it is null.
			if (handler == null) throw new InvalidOperationException(error ?? "Failed to get session handler for device " + queueId);
			return handler;
		}

		/// <summary>Récupère le StateHandler associé à une Queue</summary>
		public async static ValueTask<(WesDeviceSessionHandler Handler, string Error)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			// Reports configuration problems as (null, message) rather than throwing; the lookup
			// order is the local queue, then the proxy manager when the queue is missing or of
			// Proxy type.
			if (Sioux.IsProfile)
			{
				Sioux.Profile("Trying to find session handler for EIP Device " + queueId);
			}

			var q = context.GetQueue(queueId, required: false);
			if (q is null or { Type: QueueType.Proxy })
			{
				if (context.ClusterManager.ProxyQueueManager != null)
				{
					// q takes whatever queue the manager returns; queueFound is not consulted, and
					// a null result leads to the error below.
					var (queueFound, queue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					q = queue;
				}
			}

			if (q == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Invalid Configuration: No corresponding " + Renvolia.Oem.Watchdoc.Name + " Queue could be found for id='" + queueId + "'.");
				}
				return (null, "Invalid Configuration: No corresponding " + Renvolia.Oem.Watchdoc.Name + " Queue could be found for id='" + queueId + "'.");
			}

			// Only a JobQueue carries a DeviceSessionHandler; any other queue type is reported
			// with its type.
			if (q is not Renvolia.Watchdoc.Queues.JobQueue jq)
			{
				// unsupported?
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Invalid configuration: invalid type '{q.Type}' found for queue '{q.Id}'");
				}
				return (null, $"Invalid configuration: invalid queue type found {q.Type}");
			}

			// A job queue without a session handler cannot serve the device, so the lookup fails
			// with a message.
			if (jq.DeviceSessionHandler == null)
			{
				//aucun detail Watchdoc pour cet equipement, on ne permet pas l'utilisation
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Could not find or create a session handler for queue " + q.Id);
				}
				return (null, "Could not find or create a session handler for queue " + q.Id);
			}

			return (jq.DeviceSessionHandler, null);
		}

		/// <summary>
		/// Screen size defaults to "std". "1024x600" in any case gives "10inch"; another resolution
		/// with display-physical-size exactly 5" gives "5inch". Without a resolution header the
		/// result stays "std" whatever the physical size says.
		/// </summary>
		internal static WesImagesManager GetImagesManager(MvcControllerContext context)
		{
			// note: context.Resolver is the currently executing DI scope
			var watchdoc = context.Resolver.Requires<WatchdocContext>();

			string screenSize = "std";
			var resolution = context.Request.Headers.Get("device-ui-resolution"); // on Xerox 5inch: "1024x768", on 10inch: "1024x600"
			if (!string.IsNullOrEmpty(resolution))
			{
				if (resolution.ToLowerInvariant() == "1024x600")
				{
					screenSize = "10inch";
				}
				else if (context.Request.Headers.Get("display-physical-size") == "5\"")
				{
					screenSize = "5inch";
				}
			}

			// pour les images personnalisées, on aura besoin de trouver le StateHandler
			var deviceId = context.Request.Params["deviceId"];
			string customPath = null;
			if (!string.IsNullOrEmpty(deviceId))
			{
				// Blocks on the asynchronous lookup; a failed lookup is not reported, and
				// customPath stays null so default images are used.
				var sh = TryGetSessionHandler(watchdoc, deviceId, context.Cancellation).GetAwaiter().GetResult().Handler;
				if (sh != null)
				{
					customPath = sh.WesInstance.CustomImagesPath;
				}
			}

			// Key examples: no deviceId and a 1024x600 screen give ":10inch"; a custom path P on a
			// standard screen gives "P:std".
			var key = customPath + ":" + screenSize;
			// GetOrAdd may run the factory more than once under contention, but only one manager
			// is stored and returned for each key.
			return s_imageManagers.GetOrAdd(key, (k) => new WesImagesManager(watchdoc, "Xerox", screenSize, customPath));
		}

		/// <summary>
		/// Shared across all requests with ordinal key comparison; this code never removes entries.
		/// </summary>
		private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new(StringComparer.Ordinal);
	}
}
