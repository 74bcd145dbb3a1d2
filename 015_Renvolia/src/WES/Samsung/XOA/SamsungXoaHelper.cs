/*
 * Builds the MVC web application that serves the Samsung XOA device pages and endpoints.
 * CreateHandler creates the app over embedded resources and publishes, through one controller
 * factory, a script bundle and four style bundles for each of four screens. It then maps the
 * Content folder with one-hour caching and registers the controllers. Finally, it registers an
 * entry point that answers device lookups whose PlatformId is Samsung_XOA with a URL for each
 * action. The two bundle helpers combine shared files with per-action files.
 */
namespace Renvolia.WES.Samsung.XOA
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.WES.Java;
	using Renvolia.Web;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;

	public static class SamsungXoaHelper
	{

		/// <summary>
		/// Serves both as the MVC application id and as the key of the registered entry point.
		/// </summary>
		public static readonly string AppId = "SamsungXoa";

		public static readonly string Version10 = "1.0";

		public static readonly string DefaultApplicationPath = "/dsp/Samsung/Xoa";

		/// <summary>
		/// Builds the bundle "Js_&lt;action&gt;" served at ~/Bundles/&lt;action&gt;.js. The files
		/// go in this order: Tools.js and json2.js from the shared embedded scripts, then Common.js
		/// and Layout.js, then the action's own script. For "Jobs", the bundle ends with
		/// ~/Content/Scripts/Jobs.js.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle(string action, bool minify, IDspContentProvider provider)
		{
			// Version 1 resource bundle
			var bundle = TextFilesBundle.JavaScript(
				"Js_" + action,
				"~/Bundles/" + action + ".js",
				minify,
				provider
				);
			// HACKHACK: on backdoor le provider de content pour ajouter des ressources embarqués
			var contentProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Web.V20.Scripts", typeof(SamsungXoaHelper).Assembly);

			// These two files resolve through a second embedded provider, not through the bundle's
			// own provider.
			bundle.AddFile("~/Tools.js", contentProvider);
			bundle.AddFile("~/json2.js", contentProvider);

			bundle.AddFiles(
				"~/Content/Scripts/Common.js",
				"~/Content/Scripts/Layout.js"
				);

			// "Base" carries only the shared files.
			if (action != "Base")
				bundle.AddFile("~/Content/Scripts/" + action + ".js");

			return bundle;
		}

		/// <summary>
		/// Each style bundle holds a single file; for example, "Jobs-svga" serves
		/// ~/Content/CSS/Jobs-svga.css at ~/Bundles/Jobs-svga.css.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle(string action, bool minify, IDspContentProvider provider)
		{
			// Version 1 resource bundle
			var bundle = TextFilesBundle.Css(
				"Css_" + action,
				"~/Bundles/" + action + ".css",
				minify,
				provider
				);

			// fallback sur la website root
			bundle.AddFile("~/Content/CSS/" + action + ".css");

			return bundle;
		}

		public static MvcApplication CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(appPath, nameof(appPath));

			// Création de l'application
			var app = new MvcApplication(AppId, appPath, resolver: context.GetServices().BuildServiceProvider());

			// The same provider is handed to every bundle, so their ~/Content paths resolve inside
			// this embedded site root.
			var contentProvider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Samsung.XOA.SiteRoot", typeof(SamsungXoaHelper).Assembly);
			app.ContentProvider = contentProvider;

			// Création et configuration du controller factory
			var pfCtrlFactory = new MvcBundleControllerFactory();
			bool defaultMinify = true; // HACK: pour l'instant ca casse en debug!
			bool defaultStyleMinify = true;

			// Each of the four screens gets one script bundle and style bundles for svga, pvga,
			// wvga and superui; only the order of the variants differs between screens.
			pfCtrlFactory.Publish(CreateScriptBundle("Jobs", minify: defaultMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("Jobs-svga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("Jobs-pvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("Jobs-wvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("Jobs-superui", minify: defaultStyleMinify, provider: contentProvider));

			pfCtrlFactory.Publish(CreateScriptBundle("JobDetails", minify: defaultMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobDetails-svga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobDetails-wvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobDetails-pvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobDetails-superui", minify: defaultStyleMinify, provider: contentProvider));

			pfCtrlFactory.Publish(CreateScriptBundle("JobZoom", minify: defaultMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobZoom-svga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobZoom-wvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobZoom-pvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobZoom-superui", minify: defaultStyleMinify, provider: contentProvider));

			pfCtrlFactory.Publish(CreateScriptBundle("JobEdit", minify: defaultMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobEdit-wvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobEdit-pvga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobEdit-svga", minify: defaultStyleMinify, provider: contentProvider));
			pfCtrlFactory.Publish(CreateStyleBundle("JobEdit-superui", minify: defaultStyleMinify, provider: contentProvider));

			// The factory is registered only after every bundle has been published to it.
			app.Dispatcher.RegisterController(pfCtrlFactory);

			// Mapping de /Content/* vers ~/Content/*, à la Visual Studio
			app.Dispatcher.MapFolder("~/Content", null, null, (content) => TimeSpan.FromHours(1));

			// MvcControllerFactory V3.0
			app.Dispatcher.RegisterController<WesJavaConfigController>();
			app.Dispatcher.RegisterController<Renvolia.Watchdoc.SpoolMonitor.WES.Samsung.XOA.Controllers.XoaSamsungAccountingController>();
			app.Dispatcher.RegisterController<XoaSamsungWebPrintController>();
			app.Dispatcher.RegisterController<XoaSamsungRpcPrintController>();
			app.Dispatcher.RegisterController<XoaSamsungAuthController>();

			{ // registers a device type lookup that will handle all "Samsung_XOA" device
				// The descriptor lambda captures app and builds its URLs from it on each lookup.
				// The controller names given to GenerateActionUrl, such as XoaWeb10 for the web
				// print controller, must match the names the registered controllers declare.
				WesJavaHelper.RegisterEntryPoint(
					AppId,
					(lookup, _) => string.Equals(lookup.PlatformId, "Samsung_XOA", StringComparison.OrdinalIgnoreCase),
					(lookup, _) => new()
					{
						ProtocolVersion = "1.0",
						Actions = new System.Collections.Generic.Dictionary<string, string>
						{
							{ "config", app.GenerateActionUrl("Config", "WesJavaConfig10") },
							{ "ping", app.GenerateActionUrl("Ping", "WesJavaConfig10") },
							{ "langpacks", app.GenerateActionUrl("LangPacks", "WesJavaConfig10", new { fileFilters = "properties" }) },
					        { "login", app.GenerateActionUrl("Login", "XOAAuth10") },
							{ "logout", app.GenerateActionUrl("Logout", "XOAAuth10") },
							{ "selfreg", app.GenerateActionUrl("SelfReg", "XOAAuth10") },
							{ "billingcode", app.GenerateActionUrl("SelectBillingCode", "XOAAuth10") },
							{ "accounting", app.GenerateActionUrl("Accounting", "XoaAccounting10") },
							{ "jobs", app.GenerateActionUrl("Jobs", "XoaWeb10") },
						},
					});
			}

			// The entry point stays registered under AppId after the app is returned.
			return app;
		}

	}

}
