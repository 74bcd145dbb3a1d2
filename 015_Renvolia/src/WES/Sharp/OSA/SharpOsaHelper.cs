/*
 * Builds the MVC application that serves the device-facing pages and resolves which queue and
 * session handler a calling device belongs to. CreateHandler publishes script and style bundles
 * through the bundle helpers, maps embedded static folders and registers the controllers and SOAP
 * service. The images controller it registers gets its manager from GetImagesManager, which calls
 * TryGetSessionHandler to find a per-device custom images path. TryGetSessionHandler tries the
 * device ID, then the proxy queue manager, then the caller IP, and saves an IP match into the
 * queue configuration. Managers for known screen sizes are shared through a process-wide cache.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Bundles;
using Renvolia.Web.Mvc;
using Renvolia.Web.Soap;
using Renvolia.WES.Controllers;
using Renvolia.WES.Scan;
using Renvolia.WES.V30;
using Renvolia.Injection;
using System.Threading;

namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>Utility class for registering the controllers and resources of the SHARP OSA submodule</summary>
	internal static class SharpOsaHelper
	{
		/// <summary>
		/// Default root path for hosting the application; CreateHandler itself takes the path as a
		/// parameter and does not read this field.
		/// </summary>
		public static readonly string DefaultApplicationPath = "/dsp/Sharp/Osa";

		/// <summary>
		/// Logging sink for this class; TryGetSessionHandler writes its lookup failures to it as
		/// warnings.
		/// </summary>
		static readonly SiouxSink Sioux = new SiouxSink("WESSHARP", nameof(SharpOsaHelper));

		/// <summary>
		/// Assigned once in the static constructor and exposed through SharpOsaNamespace, so XPath
		/// queries can use the osa, xsi and xsd prefixes.
		/// </summary>
		internal static readonly XmlNamespaceManager NS;

		/// <summary>
		/// The same URI is bound to the "osa" prefix in NS and is the default namespace of
		/// DefaultAclsList and DefaultLimitsList, so XPath over those documents must select their
		/// elements through the "osa:" prefix.
		/// </summary>
		public const string SharpOsaBodyNS = "urn:schemas-sc-jp:mfp:osa-1-1";

		public static readonly string DefaultMfpServicePath = "/MfpWebServices/MFPCoreWS.asmx";

		/// <summary>
		/// The runtime runs this once, before the first access to any static member, so NS is set
		/// before any caller can read it.
		/// </summary>
		static SharpOsaHelper()
		{
			var nt = new NameTable();
			var ns = new XmlNamespaceManager(nt);
			ns.AddNamespace("osa", SharpOsaBodyNS);
			ns.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
			NS = ns;
		}

		/// <summary>
		/// Default access control document: every mfp-feature and sub-feature carries allow="true",
		/// every setting and detail element is true, and account-id under user-info is nil. Being a
		/// const string, it must be parsed before its nodes can be queried with NS.
		/// </summary>
		public const string DefaultAclsList = "<?xml version='1.0'?><xml-doc-acl xmlns=\"urn:schemas-sc-jp:mfp:osa-1-1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><user-info><account-id xsi:nil=\"true\" /></user-info><mfp-feature sys-name=\"COMMON\" allow=\"true\"><setting-constraints><property sys-name=\"duplex-mode\"><setting sys-name=\"SIMPLEX\">true</setting><setting sys-name=\"DUPLEX\">true</setting></property><property sys-name=\"finishing\"><setting sys-name=\"STAPLE\">true</setting><setting sys-name=\"PUNCH\">true</setting><setting sys-name=\"FOLD\">true</setting><setting sys-name=\"SADDLE-STITCH\">true</setting></property></setting-constraints></mfp-feature><mfp-feature sys-name=\"PRINT\" allow=\"true\"><setting-constraints><property sys-name=\"color-mode\"><setting sys-name=\"MONOCHROME\">true</setting><setting sys-name=\"SINGLE-COLOR\">true</setting><setting sys-name=\"DUAL-COLOR\">true</setting><setting sys-name=\"TRIPLE-COLOR\">true</setting><setting sys-name=\"FULL-COLOR\">true</setting></property></setting-constraints><sub-feature sys-name=\"FTP-PULL-PRINT\" allow=\"true\" /><sub-feature sys-name=\"USB-DIRECT-PRINT\" allow=\"true\" /><sub-feature sys-name=\"SMB-PULL-PRINT\" allow=\"true\" /></mfp-feature><mfp-feature sys-name=\"COPY\" allow=\"true\"><setting-constraints><property sys-name=\"color-mode\"><setting sys-name=\"MONOCHROME\">true</setting><setting sys-name=\"FULL-COLOR\">true</setting><setting sys-name=\"SINGLE-COLOR\">true</setting><setting sys-name=\"DUAL-COLOR\">true</setting></property></setting-constraints><sub-feature sys-name=\"SPECIAL-MODES\" allow=\"true\" /></mfp-feature><mfp-feature sys-name=\"IMAGE-SEND\" allow=\"true\"><setting-constraints><property sys-name=\"color-mode\"><setting sys-name=\"FULL-COLOR\">true</setting></property></setting-constraints><sub-feature sys-name=\"DIRECT-ADDRESS-ENTRY\" allow=\"true\"><details><detail sys-name=\"EMAIL-SEND\">true</detail><detail sys-name=\"IFAX-SEND\">true</detail><detail sys-name=\"FAX-SEND\">true</detail></details></sub-feature><sub-feature sys-name=\"LOCAL-ADDRESS-BOOK\" allow=\"true\"><details><detail sys-name=\"EMAIL-SEND\">true</detail><detail sys-name=\"IFAX-SEND\">true</detail><detail sys-name=\"FAX-SEND\">true</detail></details></sub-feature><sub-feature sys-name=\"GLOBAL-ADDRESS-BOOK\" allow=\"true\"><details><detail sys-name=\"ADDRESS-BOOK-1\">true</detail><detail sys-name=\"ADDRESS-BOOK-2\">true</detail><detail sys-name=\"ADDRESS-BOOK-3\">true</detail><detail sys-name=\"ADDRESS-BOOK-4\">true</detail><detail sys-name=\"ADDRESS-BOOK-5\">true</detail><detail sys-name=\"ADDRESS-BOOK-6\">true</detail><detail sys-name=\"ADDRESS-BOOK-7\">true</detail></details></sub-feature><sub-feature sys-name=\"EMAIL-SEND\" allow=\"true\" /><sub-feature sys-name=\"FAX-SEND\" allow=\"true\" /><sub-feature sys-name=\"FAX2-SEND\" allow=\"true\" /><sub-feature sys-name=\"IFAX-SEND\" allow=\"true\" /><sub-feature sys-name=\"FTP-SEND\" allow=\"true\" /><sub-feature sys-name=\"NETWORK-FOLDER\" allow=\"true\" /><sub-feature sys-name=\"PC-FAX-SEND\" allow=\"true\" /><sub-feature sys-name=\"PC-IFAX-SEND\" allow=\"true\" /><sub-feature sys-name=\"REMOTE-PC-SCAN\" allow=\"true\" /><sub-feature sys-name=\"USB\" allow=\"true\" /><sub-feature sys-name=\"DESKTOP\" allow=\"true\" /><sub-feature sys-name=\"SPECIAL-MODES\" allow=\"true\" /></mfp-feature><mfp-feature sys-name=\"SCAN-TO-HDD\" allow=\"true\"><setting-constraints><property sys-name=\"color-mode\"><setting sys-name=\"MONOCHROME\">true</setting><setting sys-name=\"FULL-COLOR\">true</setting><setting sys-name=\"DUAL-COLOR\">true</setting></property></setting-constraints><sub-feature sys-name=\"SPECIAL-MODES\" allow=\"true\" /></mfp-feature><mfp-feature sys-name=\"DOC-FILING-PRINT\" allow=\"true\"><setting-constraints><property sys-name=\"color-mode\"><setting sys-name=\"MONOCHROME\">true</setting><setting sys-name=\"FULL-COLOR\">true</setting><setting sys-name=\"DUAL-COLOR\">true</setting></property></setting-constraints><sub-feature sys-name=\"SPECIAL-MODES\" allow=\"true\" /><sub-feature sys-name=\"PREVIEW\" allow=\"true\" /></mfp-feature><mfp-feature sys-name=\"SHARP-OSA\" allow=\"true\"><sub-feature sys-name=\"STANDARD-APPLICATION\" allow=\"true\"><details><detail sys-name=\"APPLICATION-1\">true</detail><detail sys-name=\"APPLICATION-2\">true</detail><detail sys-name=\"APPLICATION-3\">true</detail><detail sys-name=\"APPLICATION-4\">true</detail><detail sys-name=\"APPLICATION-5\">true</detail><detail sys-name=\"APPLICATION-6\">true</detail><detail sys-name=\"APPLICATION-7\">true</detail><detail sys-name=\"APPLICATION-8\">true</detail></details></sub-feature></mfp-feature><mfp-feature sys-name=\"SETTINGS\" allow=\"true\"><sub-feature sys-name=\"SYSTEM-SETTINGS\" allow=\"true\"><details><detail sys-name=\"JOB-PROGRAM-STORE\">true</detail><detail sys-name=\"TOTAL-COUNT\">true</detail><detail sys-name=\"DISPLAY-CONTRAST\">true</detail><detail sys-name=\"CLOCK\">true</detail><detail sys-name=\"KEYBOARD-SELECT\">true</detail><detail sys-name=\"LIST-PRINT-USER\">true</detail><detail sys-name=\"BYPASS-TRAY-EXCLUDED\">true</detail><detail sys-name=\"BYPASS-TRAY\">true</detail><detail sys-name=\"ADDRESS-CONTROL\">true</detail><detail sys-name=\"FAX-DATA-RECEIVE\">true</detail><detail sys-name=\"PRINTER-DEFAULT-SETTINGS\">true</detail><detail sys-name=\"PCL-SETTINGS\">true</detail><detail sys-name=\"PS-SETTINGS\">true</detail><detail sys-name=\"DOC-FILING-CONTROL\">true</detail><detail sys-name=\"USB-DEVICE-CHECK\">true</detail><detail sys-name=\"USER-CONTROL\">true</detail><detail sys-name=\"ENERGY-SAVE\">true</detail><detail sys-name=\"OPERATION-SETTINGS\">true</detail><detail sys-name=\"DEVICE-SETTINGS\">true</detail><detail sys-name=\"COPY-SETTINGS\">true</detail><detail sys-name=\"NETWORK-SETTINGS\">true</detail><detail sys-name=\"PRINTER-SETTINGS\">true</detail><detail sys-name=\"IMAGESEND-OPERATION-SETTINGS\">true</detail><detail sys-name=\"IMAGESEND-SCANNER-SETTINGS\">true</detail><detail sys-name=\"IMAGESEND-FAX-SETTINGS\">true</detail><detail sys-name=\"IMAGESEND-IFAX-SETTINGS\">true</detail><detail sys-name=\"DOC-FILING-SETTINGS\">true</detail><detail sys-name=\"LIST-PRINT-ADMIN\">true</detail><detail sys-name=\"SECURITY-SETTINGS\">true</detail><detail sys-name=\"PRODUCT-KEY\">true</detail><detail sys-name=\"ESCP-SETTINGS\">true</detail><detail sys-name=\"ENABLE-DISABLE-SETTINGS\">true</detail><detail sys-name=\"FIELD-SUPPORT-SYSTEM\">true</detail><detail sys-name=\"CHANGE-ADMIN-PASSWORD\">true</detail><detail sys-name=\"RETENTION-CALLING\">true</detail><detail sys-name=\"OSA-SETTINGS\">true</detail></details></sub-feature><sub-feature sys-name=\"WEB-SETTINGS\" allow=\"true\"><details><detail sys-name=\"DISPLAY-DEVICE\">true</detail><detail sys-name=\"POWER-RESET\">true</detail><detail sys-name=\"MACHINE-ID\">true</detail><detail sys-name=\"APPLICATION-SETTINGS\">true</detail><detail sys-name=\"REGISTER-PRE-SET-TEXT\">true</detail><detail sys-name=\"EMAIL-ALERT\">true</detail><detail sys-name=\"JOB-LOG\">true</detail><detail sys-name=\"PORT-SETTINGS\">true</detail><detail sys-name=\"STORAGE-BACKUP\">true</detail><detail sys-name=\"CUSTOM-LINKS\">true</detail><detail sys-name=\"OPERATION-MANUAL-DOWNLOAD\">true</detail></details></sub-feature></mfp-feature></xml-doc-acl>";
		/// <summary>
		/// Default limits document in the same namespace: one limits element per feature name, each
		/// with a color-mode property whose limit elements all hold the same value.
		/// </summary>
		public const string DefaultLimitsList = "<?xml version='1.0'?><xml-doc-limits xmlns=\"urn:schemas-sc-jp:mfp:osa-1-1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><limits sys-name=\"COPY\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"SINGLE-COLOR\">9999</limit><limit sys-name=\"DUAL-COLOR\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits><limits sys-name=\"PRINT\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"SINGLE-COLOR\">9999</limit><limit sys-name=\"DUAL-COLOR\">9999</limit><limit sys-name=\"TRIPLE-COLOR\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits><limits sys-name=\"LIST-PRINT\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits><limits sys-name=\"FAX-SEND\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit></property></limits><limits sys-name=\"FAX2-SEND\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit></property></limits><limits sys-name=\"I-FAX-SEND\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit></property></limits><limits sys-name=\"SCANNER\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits><limits sys-name=\"DOC-FILING-PRINT\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"DUAL-COLOR\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits><limits sys-name=\"SCAN-TO-HDD\"><property sys-name=\"color-mode\"><limit sys-name=\"MONOCHROME\">9999</limit><limit sys-name=\"DUAL-COLOR\">9999</limit><limit sys-name=\"FULL-COLOR\">9999</limit></property></limits></xml-doc-limits>";

		public static int DefaultSessionIdForReservedAccount = 32666;

		/// <summary>
		/// Source characters for CorrectsCardNumber: the character at index i is replaced by the
		/// character at the same index in goodChr, so the two strings must stay the same length (22
		/// characters each) or the lookup would index past the end of goodChr.
		/// </summary>
		private const string badChrFR = "&\u00c9\"'(-\u00c8_\u00c7\u00c0abcdefqQ\u00e9\u00e8\u00e7\u00e0";
		private const string badChrUS = "!@#$%^&*()abcdefqQ";
		/// <summary>
		/// Replacement characters by index: '&amp;' at index 0 becomes '1', 'a' at index 10 becomes
		/// 'A', and 'q' at index 16 also becomes 'A'.
		/// </summary>
		private const string goodChr = "1234567890ABCDEFAA2790";

		#region Resource Bundles

		/// <summary>
		/// Builds a 2.0 page script bundle named "Js_" + action and served at
		/// "~/Bundles/{action}.js". Files are added in a fixed order: the two embedded helper
		/// scripts, then the layout and common scripts, then the page script for the action.
		/// Example: action "Jobs" ends with "~/Content/V20/Scripts/Jobs.js", while action "Base"
		/// gets only the shared files.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle20(string action, bool minify, IDspContentProvider provider)
		{
			// The caller decides minification per bundle; CreateHandler passes true for every 2.0
			// bundle.
			var jsJobs = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider);

			// The helper scripts are read from this assembly's embedded resources, not from the
			// provider passed in, so they are present whatever provider the caller supplies.
			var jsProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(SharpOsaHelper).Assembly);

			jsJobs.AddFile("~/Tools.js", jsProvider);
			jsJobs.AddFile("~/json2.js", jsProvider);
			// Added without an explicit provider, unlike the two helper files above.
			jsJobs.AddFiles("~/Content/V20/Scripts/Layout.js", "~/Content/V20/Scripts/Common.js");
			if (action != "Base") jsJobs.AddFile("~/Content/V20/Scripts/" + action + ".js");

			return jsJobs;
		}

		/// <summary>Create a JS Content Bundle</summary>
		public static IDspContentBundle CreateScriptBundle30(string action, string[] paths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{

			// The initial capacity is only a sizing hint: the 15 extra slots for the common files
			// do not cap the list, which grows if Wes30Helper.CommonJsFiles holds more entries.
			var bundle = new List<string>((paths != null ? paths.Length : 0) + (includeCommon ? 15 : 0));
			if (includeCommon)
			{
				// Substring(2) drops the first two characters of each shared path before "~/V30/"
				// is prefixed, e.g. "~/Scripts/A.js" becomes "~/V30/Scripts/A.js"; every entry
				// must be at least two characters long or Substring throws.
				bundle.AddRange(Wes30Helper.CommonJsFiles.Select(p => "~/V30/" + p.Substring(2)));
				// Appended after the shared files, so it sits between them and any caller-supplied
				// paths.
				bundle.Add("~/V30/Content/Scripts/ConfigTouchEnabled.js");
			}
			if (paths != null)
			{
				bundle.AddRange(paths);
			}

			// Everything gathered so far becomes the common part. The touch-events and
			// session-manager scripts are always added as the specific part, from provider, after
			// the common ones.
			return StrictCreateScriptBundle30(action, bundle, new List<string>() { "~/Content/V30/Scripts/WithTouchEvents.js", "~/Content/V30/Scripts/OsaSessionManager.js" }, minify, commonProvider, provider);
		}

		/// <summary>
		/// Creates a 3.0 script bundle named "Js_{action}_30" at "~/Bundles/{action}_30.js". The
		/// "_30" suffix keeps it apart from the 2.0 bundle of the same action, e.g. CreateHandler
		/// publishes both "Js_Login" and "Js_Login_30". Common paths are added first without an
		/// explicit provider, then specific paths from provider; a null list is skipped.
		/// </summary>
		public static IDspContentBundle StrictCreateScriptBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var jsJobs = TextFilesBundle.JavaScript("Js_" + action + "_30", "~/Bundles/" + action + "_30.js", minify, commonProvider);

			if (commonPaths != null)
			{
				jsJobs.AddFiles(commonPaths);
			}
			if (specificPaths != null)
			{
				jsJobs.AddFiles(specificPaths, provider);
			}

			// Only the "Login" action gets these extra scripts, appended after the common and
			// specific paths. When reached through CreateScriptBundle30, the no-touch
			// configuration and events scripts therefore come after WithTouchEvents.js, which that
			// method always adds.
			if (action == "Login")
			{
				// The extra files come from three sources: ConfigNoTouch from commonProvider,
				// NoTouchEvents from provider, and the two helper scripts from this assembly's
				// embedded V20 Scripts resources.
				var jsProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(SharpOsaHelper).Assembly);
				jsJobs.AddFile("~/V30/Content/Scripts/ConfigNoTouch.js", commonProvider);
				jsJobs.AddFile("~/Content/V30/Scripts/NoTouchEvents.js", provider);
				jsJobs.AddFile("~/json2.js", jsProvider);
				jsJobs.AddFile("~/Tools.js", jsProvider);
			}

			return jsJobs;
		}

		/// <summary>
		/// Builds a 2.0 stylesheet bundle holding one file named after the action, e.g. "Jobs_svga"
		/// gives "Css_Jobs_svga" at "~/Bundles/Jobs_svga.css", built from
		/// "~/Content/V20/CSS/Jobs_svga.css".
		/// </summary>
		private static IDspContentBundle CreateStyleBundle20(string action, bool minify, IDspContentProvider provider)
		{
			var css = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider);
			css.AddFile("~/Content/V20/CSS/" + action + ".css");
			return css;
		}

		/// <summary>Create a CSS Content Bundle</summary>
		public static IDspContentBundle CreateStyleBundle30(string action, string[] commonPaths, string[] specificPaths, bool includeCommon, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			// The capacity is a hint only; with commonPaths null it reserves one slot. The shared
			// CSS files, remapped to "~/V30/" the same way as in CreateScriptBundle30, come before
			// commonPaths, and specificPaths are passed on untouched.
			var bundle = new List<string>((commonPaths != null ? commonPaths.Length : 1) + (includeCommon ? 5 : 0));

			if (includeCommon)
			{
				bundle.AddRange(Wes30Helper.CommonCssFiles.Select(p => "~/V30/" + p.Substring(2)));
			}

			if (commonPaths != null)
			{
				bundle.AddRange(commonPaths);
			}

			return StrictCreateStyleBundle30(action, bundle, specificPaths, minify, commonProvider, provider);
		}

		/// <summary>
		/// Creates a 3.0 stylesheet bundle "Css_{action}_30" at "~/Bundles/{action}_30.css". Common
		/// paths are added without an explicit provider and specific paths from provider, in that
		/// order; null lists are skipped, so a call with both lists null yields an empty bundle.
		/// </summary>
		public static IDspContentBundle StrictCreateStyleBundle30(string action, IEnumerable<string> commonPaths, IEnumerable<string> specificPaths, bool minify, IDspContentProvider commonProvider, IDspContentProvider provider)
		{
			var css = TextFilesBundle.Css("Css_" + action + "_30", "~/Bundles/" + action + "_30.css", minify, commonProvider);

			if (commonPaths != null)
			{
				css.AddFiles(commonPaths);
			}
			if (specificPaths != null)
			{
				css.AddFiles(specificPaths, provider);
			}

			return css;
		}

		#endregion

		/// <summary>Create and initializes an instance of <see cref="MvcApplication" /> hosting all the WES Sharp controllers</summary>
		/// <param name="context">Current WatchDoc instance</param>
		/// <param name="appPath">Root path of the application</param>
		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			// Context: event though SharpOSA controllers are derived from WatchdocController, we cannot guarantee the prefined DSP controller common context.
			// -> we must use the same prefined DSP controller common context for manage Spools in others queues (such as Spools in assigned queues for pull printing)
			IServiceProvider containerBuilder = context.GetServices().BuildServiceProvider();

			// Each call builds a new service provider from the context's registrations, and the
			// application is created with it, so services resolved by these controllers come from
			// that container.
			var handler = new MvcApplication("SharpOsa20", appPath, null, null, containerBuilder);

			// SYSTEM DSP WEB CONTENTS AS EMBEDDED RESOURCES: Default\Bundles, Content\Styles...

			var systemContent = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Sharp.SiteRoot", typeof(SharpOsaHelper).Assembly);
			// dspContent, the shared Web resource namespace, is the commonProvider of every 3.0
			// bundle below. systemContent, the site root resources, provides the page-specific
			// files and all 2.0 bundles.
			var dspContent = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web", typeof(SharpOsaHelper).Assembly);
			handler.ContentProvider = systemContent;

			// The factory collects every bundle published below and is registered as a controller
			// only after the last Publish call.
			var bundleFactory = new MvcBundleControllerFactory();

			// Minified
			bool minifyJS = true; bool minifyCSS = true;

			// Each 2.0 page gets one script bundle and one stylesheet per screen size suffix
			// (svga, wvga, wxga). The suffix is part of the action name, so it selects
			// "~/Content/V20/CSS/{page}_{size}.css".
			bundleFactory.Publish(CreateScriptBundle20("Jobs", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Jobs_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Jobs_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Jobs_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("JobDetails", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobDetails_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobDetails_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobDetails_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("JobZoom", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobZoom_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobZoom_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobZoom_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("JobEdit", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobEdit_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobEdit_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("JobEdit_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("Login", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Login_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Login_wvga", minifyCSS, systemContent));
			// Login and SelfReg also get a "Noname" stylesheet, which is the size name
			// GetImagesManager assigns to a "480x272" resolution.
			bundleFactory.Publish(CreateStyleBundle20("Login_Noname", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Login_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("Choice", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Choice_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Choice_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Choice_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateStyleBundle20("SelfReg_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("SelfReg_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("SelfReg_Noname", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("SelfReg", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("SelfReg_wxga", minifyCSS, systemContent));

			bundleFactory.Publish(CreateScriptBundle20("Error", minifyJS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Error_svga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Error_wvga", minifyCSS, systemContent));
			bundleFactory.Publish(CreateStyleBundle20("Error_wxga", minifyCSS, systemContent));

			//NEW 30
			bundleFactory.Publish(StrictCreateScriptBundle30("JQuery_320", new string[] { "~/V30/Content/Scripts/JQuery-3.2.0.js" }, null, minifyJS, dspContent, systemContent));
			// Each jQuery version is its own bundle with one common file and no specific files,
			// e.g. action "JQuery_360" is served at "~/Bundles/JQuery_360_30.js".
			bundleFactory.Publish(StrictCreateScriptBundle30("JQuery_360", new string[] { "~/V30/Content/Scripts/JQuery-3.6.0.js" }, null, minifyJS, dspContent, systemContent));
			bundleFactory.Publish(StrictCreateScriptBundle30("JQuery_371", new string[] { "~/V30/Content/Scripts/JQuery-3.7.1.js" }, null, minifyJS, dspContent, systemContent));

			// The 3.0 login script omits the shared files (includeCommon is false). It carries the
			// two listed scripts, the touch and session scripts, and, because the action is
			// "Login", the extra no-touch and helper scripts.
			bundleFactory.Publish(CreateScriptBundle30("Login", new string[] { "~/V30/Content/Scripts/EnumsAndModels.js", "~/V30/Content/Scripts/LoginNoJQuery.js" }, false, minifyJS, dspContent, systemContent));
			// These stylesheets pass the screen-specific file as specificPaths, read from
			// systemContent, after the shared CSS files that includeCommon adds.
			bundleFactory.Publish(CreateStyleBundle30("Login_svga", null, new[] { "~/Content/V30/CSS/Login_svga.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("Login_wvga", null, new[] { "~/Content/V30/CSS/Login_wvga.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("Login_wxga", null, new[] { "~/Content/V30/CSS/Login_wxga.css" }, true, minifyCSS, dspContent, systemContent));

			// Page file lists from Wes30Helper get the same "~/V30/" remapping before they are
			// passed on, and includeCommon places the shared scripts ahead of them.
			bundleFactory.Publish(CreateScriptBundle30("Jobs", Wes30Helper.JobsJsFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), true, minifyJS, dspContent, systemContent));
			// The base "Jobs" stylesheet adds Icons.css as its specific file. The per-size bundles
			// carry the size-specific files instead, and only the svga one also adds Svga.css.
			bundleFactory.Publish(CreateStyleBundle30("Jobs", Wes30Helper.JobsCssFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Icons.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("Jobs_svga", null, new[] { "~/Content/V30/CSS/Jobs_svga.css", "~/Content/V30/CSS/Svga.css", }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("Jobs_wvga", null, new[] { "~/Content/V30/CSS/Jobs_wvga.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("Jobs_wxga", null, new[] { "~/Content/V30/CSS/Jobs_wxga.css" }, true, minifyCSS, dspContent, systemContent));

			// JobCutting and, below it, JobBrowsing follow the same pattern as Jobs: one script
			// bundle, a base stylesheet with Icons.css, and three per-size stylesheets.
			bundleFactory.Publish(CreateScriptBundle30("JobCutting", Wes30Helper.JobCuttingJsFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), true, minifyJS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobCutting", Wes30Helper.JobCuttingCssFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Icons.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobCutting_svga", null, new[] { "~/Content/V30/CSS/JobCutting_svga.css", "~/Content/V30/CSS/Svga.css", }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobCutting_wvga", null, new[] { "~/Content/V30/CSS/JobCutting_wvga.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobCutting_wxga", null, new[] { "~/Content/V30/CSS/JobCutting_wxga.css" }, true, minifyCSS, dspContent, systemContent));

			bundleFactory.Publish(CreateScriptBundle30("JobBrowsing", Wes30Helper.JobBrowsingJsFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), true, minifyJS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobBrowsing", Wes30Helper.JobBrowsingCssFiles.Select((p) => "~/V30/" + p.Substring(2)).ToArray(), new string[] { "~/Content/V30/CSS/Icons.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobBrowsing_svga", null, new[] { "~/Content/V30/CSS/JobBrowsing_svga.css", "~/Content/V30/CSS/Svga.css", }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobBrowsing_wvga", null, new[] { "~/Content/V30/CSS/JobBrowsing_wvga.css" }, true, minifyCSS, dspContent, systemContent));
			bundleFactory.Publish(CreateStyleBundle30("JobBrowsing_wxga", null, new[] { "~/Content/V30/CSS/JobBrowsing_wxga.css" }, true, minifyCSS, dspContent, systemContent));

			// Scan
			bundleFactory.Publish(StrictCreateScriptBundle30("nx2", null, new[] { "~/Content/V30/Scripts/nx2.js" }, minifyJS, dspContent, systemContent));

			// The scan bundle uses the WesScanHelper file list as it is, with no "~/V30/"
			// remapping, followed by the touch configuration. The scan script and the session
			// manager are added from systemContent.
			bundleFactory.Publish(StrictCreateScriptBundle30("Scan", WesScanHelper.GetScanJsFiles().Concat(new[] { "~/V30/Content/Scripts/ConfigTouchEnabled.js" }), new string[] { "~/Content/V30/Scripts/CommonScan.js", "~/Content/V30/Scripts/OsaSessionManager.js" }, minifyJS, dspContent, systemContent));
			// Shared scan stylesheets are prefixed with "~/Scan/" by plain concatenation, so these
			// entries must be relative paths without "~/", e.g. "Content/CSS/A.css" becomes
			// "~/Scan/Content/CSS/A.css".
			bundleFactory.Publish(StrictCreateStyleBundle30("Scan", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new[] { "~/Content/V30/CSS/ScanSettings.css" }, minifyCSS, dspContent, systemContent));

			// The next-page scan bundle lists its shared scripts explicitly (an easing library,
			// models and base views) instead of taking the full scan file list.
			bundleFactory.Publish(StrictCreateScriptBundle30("ScanNextPage", new[] { "~/Scan/Content/Scripts/Libs/jquery.easing-1.4.1.min.js", "~/Scan/Content/Scripts/EnumsAndModels.js", "~/Scan/Content/Scripts/UI/Components/Base/BaseView.js", "~/Scan/Content/Scripts/UI/Components/TopBarView.js", "~/Scan/Content/Scripts/UI/Components/Base/ModalWindowView.js", "~/Scan/Content/Scripts/UI/Components/LoadingWindow/LoadingModalWindowView.js" }, new string[] { "~/Content/V30/Scripts/ScanNext.js" }, minifyJS, dspContent, systemContent));
			bundleFactory.Publish(StrictCreateStyleBundle30("ScanNextPage", Wes30Helper.CommonScanCssFiles.Select(p => "~/Scan/" + p), new[] { "~/Content/V30/CSS/ScanNextPage.css" }, minifyCSS, dspContent, systemContent));

			// Gallery

			var galleryCssBundle = TextFilesBundle.Css("Css_Gallery", "~/Bundles/Gallery.css", false, systemContent);
			// The gallery bundles are created with minification off, unlike the minifyJS and
			// minifyCSS flags used above.
			galleryCssBundle.AddFile("~/Content/Gallery/CSS/gallery.css");
			bundleFactory.Publish(galleryCssBundle);

			var galleryScriptBundle = TextFilesBundle.JavaScript("Js_Gallery", "~/Bundles/Gallery.js", false, systemContent);
			galleryScriptBundle.AddFile("~/Content/Gallery/Scripts/app-login.js");

			var promisePolyfillScriptBundle = TextFilesBundle.JavaScript("Js_PromisePolyfill", "~/Bundles/PromisePolyfill.js", false, systemContent);
			promisePolyfillScriptBundle.AddFile("~/Content/Gallery/Scripts/promise-polyfill.js");

			// The promise polyfill bundle is published before the gallery script bundle.
			bundleFactory.Publish(promisePolyfillScriptBundle);
			bundleFactory.Publish(galleryScriptBundle);
			// Registered only after every Publish call above, so the factory holds the complete
			// bundle set.
			handler.Dispatcher.RegisterController(bundleFactory);

			// Dynamic compression is switched off for this application.
			handler.DynamicCompressionMode = DspDynamicCompressionMode.None;

			// STATIC CONTENT MAPPING 

			handler.Dispatcher.MapFolder("~/Content/Images", contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V30", typeof(SharpOsaHelper).Assembly), expiration: (content) => TimeSpan.FromHours(1));
			// Each folder mapping serves embedded resources from its own namespace with a one-hour
			// expiration; "~/Content/ScanImages" and "~/Content/Fonts" both read from the same
			// Web.Scan resource namespace.
			handler.Dispatcher.MapFolder("~/Content/ScanImages", contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(SharpOsaHelper).Assembly), expiration: (content) => TimeSpan.FromHours(1));
			handler.Dispatcher.MapFolder("~/Content/CSS/images/login", contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Gallery", typeof(SharpOsaHelper).Assembly), expiration: (content) => TimeSpan.FromHours(1));
			// This mapping also answers under the alias "~/Content/V30/ScanImages", both backed by
			// the site root resources.
			handler.Dispatcher.MapFolder("~/Content/Sharp/ScanImages", alias: "~/Content/V30/ScanImages", contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Sharp.SiteRoot", typeof(SharpOsaHelper).Assembly), expiration: (content) => TimeSpan.FromHours(1));
			handler.Dispatcher.MapFolder("~/Content/Fonts", contentProvider: new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.Scan", typeof(SharpOsaHelper).Assembly), expiration: (content) => TimeSpan.FromHours(1));
			// "~/Content/V20" is served from systemContent, the same provider the 2.0 bundles read
			// from.
			handler.Dispatcher.MapFolder("~/Content/V20", contentProvider: systemContent, expiration: (content) => TimeSpan.FromHours(1));

			// CONTROLLERS

			//v20
			handler.Dispatcher.RegisterController<SharpOsaWebController20>();

			//v30
			handler.Dispatcher.RegisterController<SharpOsaWebController30>();
			// The 3.0 web and RPC controllers are registered beside the 2.0 controller, so one
			// application serves both generations of pages.
			handler.Dispatcher.RegisterController<SharpOsaRpcController30>();

			//shared
			handler.Dispatcher.RegisterController<SharpOsaRpcController>();

			//soap
			handler.Dispatcher.RegisterWebService<SharpOsaSoapService>();
			// The SOAP service is registered as a web service rather than a controller, alongside
			// a redirect controller.
			handler.Dispatcher.RegisterController<SharpOsaRedirectController>();

			// Scan
			handler.Dispatcher.RegisterController<SharpOsaScanRpcController>();

			//images
			handler.Dispatcher.RegisterController<WesImagesController>((MvcControllerContext ctx) => new WesImagesController(GetImagesManager(ctx)));
			// The images controller registered just above is built through a factory that calls
			// the synchronous GetImagesManager overload, which blocks on the queue lookup each
			// time a controller is created.
			return handler;
		}

		/// <summary>Returns the SharpOsaSessionHandler associated with a JobQueue</summary>
		/// <param name="id">ID received from the User-Agent</param>
		/// <remarks>Not safe: throws is the queue does not exists... Use TryGetSessionHandler instead!</remarks>
		internal static async ValueTask<SharpOsaSessionHandler> GetSessionHandler(WatchdocContext context, string deviceId, string deviceIp, CancellationToken ct)
		{
			// Fails fast on an already cancelled token. Any failure reason from
			// TryGetSessionHandler becomes the message of an InvalidOperationException, so callers
			// can tell a missing queue from a wrong queue type only by that message.
			ct.ThrowIfCancellationRequested();
			var (handler, reason) = await TryGetSessionHandler(context, deviceId, deviceIp, ct);
			if (handler == null)
			{
				throw new InvalidOperationException(reason);
			}
			return handler;
		}

		/// <summary>Returns the SharpOsaSessionHandler associated with a JobQueue</summary>
		/// <param name="id">ID received from the User-Agent</param>
		/// <remarks>ATTN: can returns null is not found, and the reason: you can't , in this case, throw an error because you don't know if the user does not have rights, or the queue was not found!) the reason is returned if it returns null.</remarks>
		public static async ValueTask<(SharpOsaSessionHandler SessionHandler, string Reason)> TryGetSessionHandler(WatchdocContext context, string deviceId, string deviceIp, CancellationToken ct)
		{
			// Holds the message returned with a null handler; on success the reason is null.
			string error;

			// First lookup: the queue matched by net pod ID. A proxy-type queue found here is not
			// used directly but goes on to the proxy queue manager.
			PrinterQueue? queue = context.GetQueueByNetPodId(deviceId, false);
			if (queue == null || queue.Type == QueueType.Proxy)
			{ //lookup in proxy manager?
				// The proxy path runs only when both the proxy queue manager and the JSON queue
				// store exist; otherwise queue keeps the result of the first lookup, which may
				// still be a proxy queue.
				if (context.ClusterManager.ProxyQueueManager != null && context.JsonDbQueues != null)
				{
					//is it managed by the proxy manager?
					string qid = context.ClusterManager.ProxyQueueManager.MapBoxIdToQueueId(deviceId);
					if (qid != null)
					{
						// If MapBoxIdToQueueId returned a queue ID, queue is replaced by the
						// document the proxy manager returns for it; otherwise the earlier value
						// stays.
						var (found, qdoc) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(qid, ct).ConfigureAwait(false);
						queue = qdoc;
					}
				}
			}

			// The IP fallback runs only when the ID lookups left no queue and the caller supplied
			// an IP address; this warning is logged without the IsWarning check used below.
			if (queue == null && !string.IsNullOrEmpty(deviceIp))
			{ // before to emit an error test if user does not know its ID, try with his IP
				Sioux.Warning($"Invalid configuration: cannot find the queue associated with device ID '{deviceId}'.");

				queue = context.GetQueueByIpAddress(deviceIp);
				// When the IP match succeeds and an ID was given, the device ID is written under
				// netpod/box-id, the WES app error is cleared, association-done is set, the app
				// report is cleared, and Config.SaveLater is called.
				if (queue != null && !String.IsNullOrEmpty(deviceId))
				{
					var cfg = queue.ConfigNode;
					cfg.SetString("netpod/box-id", deviceId);
					cfg.SetBoolean("netpod/wes/app-error", false);
					cfg.SetBoolean("netpod/wes/association-done", true);
					cfg.SetString("netpod/wes/app-report", null);

					Config.SaveLater();
				}
			}

			// From here each failure returns a null handler with a reason, in this order: no
			// queue, not a JobQueue, no device session handler, handler not a
			// SharpOsaSessionHandler. Example: a queue found by IP whose DeviceSessionHandler is
			// null returns (null, "Invalid Configuration: Could not create Sharp Osa session
			// handler for this device").
			if (queue == null)
			{
				error = $"Invalid Configuration: No corresponding Queue could be found for id='{deviceId}' and ip='{deviceIp}'.";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			if (!(queue is JobQueue queueEx))
			{ // we can't have a handler here because of missing proprties, client can tell the user than his configuration is wrong (basically reject the session)
				error = $"Invalid Configuration: Queue type is invalid";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return  (null, error);
			}

			var deviceSessionHandler = queueEx.DeviceSessionHandler;
			if (deviceSessionHandler == null)
			{ // we can't have a handler here because of missing proprties, client can tell the user than his configuration is wrong (basically reject the session)

				error = $"Invalid Configuration: Could not create Sharp Osa session handler for this device";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			if (!(deviceSessionHandler is SharpOsaSessionHandler osaSessionHandler))
			{

				error = $"Invalid Configuration: Queue is not in OSA mode!";
				if (Sioux.IsWarning) Sioux.Warning(error);
				return (null, error);
			}

			// Sets the device ID on the handler's OsaDevice only when it is empty, so an ID that
			// is already set is kept; a null OsaDevice is left alone.
			if (osaSessionHandler.OsaDevice != null && string.IsNullOrEmpty(osaSessionHandler.OsaDevice.DeviceId)) osaSessionHandler.OsaDevice.DeviceId = deviceId;

			return (osaSessionHandler, null);
		}

		/// <summary>Namespace manager including all the namespaces declared by the SHARP OSA main service</summary>
		public static XmlNamespaceManager SharpOsaNamespace => NS;

		/// <summary>Corrects the ID of an user card regarding to a keyboard definition</summary>
		/// <param name="cardNumber">The ID of the user card</param>
		/// <param name="kbd">The corresponding keyboard definition (FR for French, US for American, ...)</param>
		/// <returns>The user card number corrected with the rules defined by the keyboard definitions</returns>
		/// <remarks>
		/// No other keyboard definitions are available for the moment, showing an informational message when the corresponding option is required.
		/// </remarks>
		public static string CorrectsCardNumber(string cardNumber, string kbd = "FR")
		{
			// Strips one leading "X" or "x", then replaces each character found in badChrFR by the
			// character at the same index in goodChr and copies every other character unchanged,
			// so the output is as long as the stripped input. Example: "X&é(7" becomes "&é(7",
			// then "1257". A null cardNumber throws at StartsWith, and an input of just "X"
			// returns an empty string.
			if (cardNumber.StartsWith("X", StringComparison.OrdinalIgnoreCase)) cardNumber = cardNumber.Substring(1);

			char[] res = new char[cardNumber.Length];
			string bc = badChrFR;
			int j = 0;
			foreach (char c in cardNumber)
			{
				int i = bc.IndexOf(c);
				res[j++] = i != -1 ? goodChr[i] : c;
			}
			return new string(res);
		}

		/// <summary>
		/// Returns false for null rights instead of throwing; otherwise returns the result of
		/// HasRight(Rights.Admin).
		/// </summary>
		public static bool CheckAdminQueue(Persona rights)
		{
			return rights != null && rights.HasRight(Rights.Admin);
		}


		/// <summary>
		/// Shared across requests and threads. Keys are "{customPath}:{screenSize}" compared
		/// ordinally; only the known screen sizes reach this cache.
		/// </summary>
		static readonly ConcurrentDictionary<string, WesImagesManager> s_imageManagers = new ConcurrentDictionary<string, WesImagesManager>(StringComparer.Ordinal);

		/// <summary>
		/// Returns the customized images list for the queue
		/// If a device-Id is passed, try to determine the
		/// WES instance, then try to retrieve the custom list
		/// Finally, if without a device ID, or if the queue does
		/// not exists/is not running in OSA mode, get the platform
		/// startup list.
		/// </summary>
		internal static async Task<WesImagesManager> GetImagesManager(MvcControllerContext controllerContext, string deviceId, CancellationToken ct)
		{
			// The resolution comes from the X-BC-Resolution header, else from the ScreenSize
			// parameter; a literal "null" parameter (any case) becomes "wvga", and an empty value
			// becomes "Wide-VGA". The switch lowercases only for matching, so an unmatched value
			// keeps its case. Example: "Wide-XGA" gives "wxga"; parameter "null" gives "wvga",
			// which reaches the default case unchanged.
			WatchdocContext watchdoc = controllerContext.Resolver.Requires<WatchdocContext>();
			string screenSize, resolution = controllerContext.Request.Headers["X-BC-Resolution"];
			if (string.IsNullOrEmpty(resolution))
			{
				resolution = controllerContext.Request.Params["ScreenSize"];
				if (String.Equals(resolution, "null", StringComparison.OrdinalIgnoreCase))
				{
					resolution = "wvga";
				}
			}
			if (String.IsNullOrEmpty(resolution)) resolution = "Wide-VGA";

			// "480x272" maps to the size name "Noname"; any other value, including short forms
			// such as "wvga", is used as given.
			switch (resolution.ToLowerInvariant())
			{
				case "wide-svga":
					screenSize = "svga";
					break;
				case "wide-vga":
					screenSize = "wvga";
					break;
				case "wide-xga":
					screenSize = "wxga";
					break;
				case "half-vga":
					screenSize = "hvga";
					break;
				case "vga":
					screenSize = "vga";
					break;
				case "480x272":
					screenSize = "Noname";
					break;
				default:
					screenSize = resolution;
					break;
			}

			string deviceIp = controllerContext.Request.RemoteAddress;
			string customPath = null;
			// The session lookup runs even without a device ID, and TryGetSessionHandler can then
			// still fall back to the caller's IP. The custom path is taken only when a device ID
			// was given and a handler was found; otherwise it stays null.
			var (sessionHandler, _) = await TryGetSessionHandler(watchdoc, deviceId, deviceIp, ct);
			if (!string.IsNullOrEmpty(deviceId) && sessionHandler != null)
			{
				customPath = sessionHandler.WesInstance.CustomImagesPath;
			}

			// Unknown sizes get a new, uncached manager on every call, so size strings sent by
			// clients never add cache entries.
			if (!IsKnownScreenSize(screenSize))
			{
				return new WesImagesManager(watchdoc, "Sharp", screenSize, customPath);
			}

			// A null customPath concatenates as empty, so every caller without custom images on a
			// wvga screen shares the key ":wvga".
			string customKey = customPath + ":" + screenSize;

			// Under concurrent first requests GetOrAdd may run the factory more than once, but
			// only one manager is stored and returned to all callers. That manager keeps the
			// WatchdocContext of the request that created it.
			return s_imageManagers.GetOrAdd(customKey, (k) => new WesImagesManager(watchdoc, "Sharp", screenSize, customPath));
		}

		/// <summary>
		/// A case-sensitive check against exactly the short names the switch in GetImagesManager
		/// produces; "Noname" must keep its capital N.
		/// </summary>
		private static bool IsKnownScreenSize(string screenSize)
		{
			switch (screenSize)
			{
				case "svga":
				case "wvga":
				case "wxga":
				case "hvga":
				case "vga":
				case "Noname":
					return true;
				default:
					return false;
			}
		}
		/// <summary>
		/// The device ID is the first non-empty value among the X-WES-DeviceID header, the deviceId
		/// parameter and the queueId parameter, and it may still be empty when passed on. The async
		/// lookup is awaited with GetAwaiter().GetResult() using the request's cancellation token;
		/// this blocks the calling thread and rethrows the original exception rather than an
		/// AggregateException.
		/// </summary>
		public static WesImagesManager GetImagesManager(MvcControllerContext controllerContext)
		{
			string deviceId = controllerContext.Request.Headers.GetAsString("X-WES-DeviceID", null);

			//fallback "old" SpoolsProcessus mode: deviceId refers to the queue ID ?
			if (String.IsNullOrEmpty(deviceId)) deviceId = controllerContext.Request.Params["deviceId"];

			//still no deviceId ? fallback cndl (lets just assume its a queueId for now)
			if (String.IsNullOrEmpty(deviceId)) {
				deviceId = controllerContext.Request.Params["queueId"];
			}

			return GetImagesManager(controllerContext, deviceId, controllerContext.Cancellation).GetAwaiter().GetResult();
		}


	}
}
