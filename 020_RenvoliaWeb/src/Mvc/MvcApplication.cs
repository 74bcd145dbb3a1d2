using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;
using Renvolia.Collections;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc.Razor;
using Renvolia.Serialization;

namespace Renvolia.Web.Mvc
{

	/// <summary>Application gérée par le Web Server, contenant des Routes, des Controller et des Actions</summary>
	public class MvcApplication : DspWebApplicationHandlerBase, IDisposable
	{

		#region Private Fields...

		private MvcDispatcher m_dispatcher;
		private IDictionary<string, object> m_settings;

		#endregion

		/// <summary>Creates an application that routes the requests below <paramref name="appPath"/> to the actions of its controllers</summary>
		public MvcApplication(string appName, string appPath, IDictionary<string, object> settings = null, IMvcControllerFactory controllerFactory = null, IServiceProvider resolver = null, IDspContentProvider contentProvider = null)
			: base(appName, appPath, contentProvider, resolver)
		{
			m_settings = settings ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			m_dispatcher = new MvcDispatcher();
			if (controllerFactory != null) m_dispatcher.RegisterController(controllerFactory);
		}

		#region Public Properties...

		public MvcDispatcher Dispatcher { get { return m_dispatcher; } }

		public MvcBundleControllerFactory Bundles { get { return m_dispatcher.Bundles; } }

		public IDictionary<string, object> Settings { get { return m_settings; } }

		/// <summary>
		/// Authentication runs inside InternalProcessRequestAsync after routing, because the
		/// matched action's SecurityMode decides whether it is needed.
		/// </summary>
		protected override bool WillProcessAuthenticationLater { get => true; }

		/// <summary>If this application does not handle a Request, look for a Content provider</summary>
		public bool UseContentProviderIfNoMatch { get; set; }

		/// <summary>
		/// The default handler returns null, so without a custom handler every "~/favicon" request
		/// goes on to routing.
		/// </summary>
		public Func<IDspWebContext, Task<DspResult>> OnFaviconRequest = (ctx) => null;

		/// <summary>Si FALSE (default), déclenche une erreur HTTP 405 Method Not Allowed si l'URL existe mais avec un autre verb HTTP</summary>
		/// <remarks>Si TRUE, déclenche une erreur HTTP 404 Not Found</remarks>
		public bool DoNotCheckForMethodMismatch { get; set; }

		/// <summary>Active le handling de la request favicon.ico avec la version par défaut</summary>
		public bool UseDefaultFavicon { get; set; }

		/// <summary>Action that will be called on a 'favicon.ico' request</summary>
		protected virtual Task<DspResult> HandleFaviconRequest(IDspWebContext webContext)
		{
			var handler = this.OnFaviconRequest;
			// Covers both a null delegate and a delegate returning a null task. Null means the
			// request is not handled, and routing continues.
			return handler?.Invoke(webContext) ?? Task.FromResult<DspResult>(null);
		}

		/// <summary>Favicon.ico file for this application (optional)</summary>
		/// <remarks>If set to NULL, then a call to "~/favicon.ico" will try to find a matching action, or 404</remarks>
		public byte[] Favicon { get; set; }

		#endregion

		#region Public Methods...

		/// <summary>Return the Action defined in this Application for the specified Controller and Action</summary>
		/// <param name="controller">Name of the target Controller for this action</param>
		/// <param name="action">Name of the action to lookup</param>
		/// <returns>Action found for this application, or NULL if not found</returns>
		public IMvcAction GetAction(string controller, string action)
		{
			Contract.NotNull(controller, nameof(controller));
			Contract.NotNull(action, nameof(action));

			// Full names are "controller.action", so GetAction("Home", "Index") looks up
			// "Home.Index".
			return GetAction(controller + "." + action);
		}

		/// <summary>Return the Action defined in this Application by its full name</summary>
		/// <param name="name">Full name of the action (if from C#, "Ns.Controller.Action") to lookup</param>
		/// <returns>Action found for this application, or NULL if not found</returns>
		public IMvcAction GetAction(string name)
		{
			Contract.NotNull(name, nameof(name));

			return m_dispatcher.Actions.FirstOrDefault(x => x.FullName == name);
		}

		/// <summary>Generate an URL to a specific Action in a Controller of this Application</summary>
		/// <param name="actionName">Name of the action to use (ie: Login, Account, HelloWorld)</param>
		/// <param name="controllerName">Name of the controller that will receive this action</param>
		/// <param name="routeValues">Optional list of arguments that will be injected in the route to resolve ambiguities</param>
		/// <returns>Relative URL to this action with a given controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName, object routeValues = null)
		{
			// Route values taken from an object get keys compared without case, so "Id" and "id"
			// name the same value. A null object stays null.
			return GenerateActionUrl(actionName, controllerName, routeValues != null ? PropertiesIndexer.ToDictionary(routeValues, StringComparer.OrdinalIgnoreCase) : null);
		}

		/// <summary>Generate an URL to a specific Action in a Controller of this Application</summary>
		/// <param name="actionName">Name of the action to use (ie: Login, Account, HelloWorld)</param>
		/// <param name="controllerName">Name of the controller that will receive this action</param>
		/// <param name="routeValues">Optional list of arguments that will be injected in the route to resolve ambiguities</param>
		/// <returns>Relative URL to this action with a given controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName, IDictionary<string, object> routeValues)
		{
			return this.ExpandVirtualPath(this.GetActionVirtualUri(actionName, controllerName, routeValues));
		}

		/// <summary>Generate an URL to a specific Action in a Controller of this Application</summary>
		/// <param name="actionName">Name of the action to use (ie: Login, Account, HelloWorld)</param>
		/// <param name="controllerName">Name of the controller that will receive this action</param>
		/// <param name="routeValues">Optional list of arguments that will be injected in the route to resolve ambiguities</param>
		/// <returns>Relative URL to this action with a given controller</returns>
		public string GetActionVirtualUri(string actionName, string controllerName, object routeValues)
		{
			return GetActionVirtualUri(actionName, controllerName, routeValues != null ? PropertiesIndexer.ToDictionary(routeValues, StringComparer.OrdinalIgnoreCase) : null);
		}

		/// <summary>Generate an URL to a specific Action in a Controller of this Application</summary>
		/// <param name="actionName">Name of the action to use (ie: Login, Account, HelloWorld)</param>
		/// <param name="controllerName">Name of the controller that will receive this action</param>
		/// <param name="routeValues">Optional list of arguments that will be injected in the route to resolve ambiguities</param>
		/// <returns>Relative URL to this action with a given controller</returns>
		public string GetActionVirtualUri(string actionName, string controllerName, IDictionary<string, object> routeValues)
		{
			// Only controllerName is required. A null or empty actionName is passed to the
			// dispatcher unchanged.
			Contract.NotNullOrEmpty(controllerName, nameof(controllerName));

			string extension = null;
			if (!string.IsNullOrEmpty(actionName))
			{
				// The extension is handed to the route binder below and is not part of the action
				// name looked up.
				actionName = ExtractFileExtension(actionName, out extension);
			}

			var action = this.Dispatcher.GetAction(controllerName, actionName);
			if (action == null)
			{
				// Unknown controller/action pairs throw, so this method never returns null.
				throw new InvalidOperationException("There is no Action " + actionName + " in Controller " + controllerName + " for application " + this.Id);
			}

			string virtualPath;
			if (action.Route != null)
			{
				virtualPath = action.Route.BindUrl(routeValues, extension);
			}
			else
			{
				// An action without a route cannot be linked to and also throws.
				throw new NotSupportedException("Cannot generate URL to Action without a valid route");
			}

			return virtualPath;
		}

		/// <summary>Replace initial ~ in virtual path with the application's virtual path (or VirtualRoot otherwise)</summary>
		public string ExpandVirtualPath(string virtualPath)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));
			// An empty path returns ApplicationPath as is, without the "/" fallback used below.
			if (virtualPath.Length == 0) return this.ApplicationPath;
			if (virtualPath[0] != '~') throw new ArgumentException("Virtual path must start with '~'", nameof(virtualPath));

			// For example, "~/home/index" combines ApplicationPath with "/home/index". A null
			// ApplicationPath falls back to "/".
			return UrlUtility.Combine(this.ApplicationPath ?? "/", virtualPath.Substring(1));
		}

		/// <summary>
		/// Splits an optional "[.ext]" suffix off an action name: "Index[.html]" gives "Index" and
		/// ".html". Throws if the name has a '[' but does not end with ']', or if the bracketed
		/// part does not start with '.', so "Index[]" and "Index[html]" both throw.
		/// </summary>
		private static string ExtractFileExtension(string text, out string extension)
		{
			extension = null;
			int p = text.IndexOf('[');
			if (p < 0)
			{
				return text;
			}
			if (!text.EndsWith("]", StringComparison.Ordinal))
			{
				throw new InvalidOperationException("Missing ']' after the extension");
			}
			// Takes the characters between '[' and the final ']'. In "Index[.html]", p=5 and the
			// length is 12, so Substring(6, 5) is ".html".
			extension = text.Substring(p + 1, text.Length - p - 2);
			if (!extension.StartsWith(".", StringComparison.Ordinal))
			{
				throw new InvalidOperationException("You must specify the '.' for the file extension");
			}
			return text.Substring(0, p);
		}

		/// <summary>Configuration et route vers un Controller</summary>
		public MvcApplication Configure(Action<MvcApplication> configure)
		{
			Contract.NotNull(configure, nameof(configure));

			configure(this);

			// Bundles are compiled after the callback so that bundles registered inside it are
			// included. Each Configure call compiles again.
			m_dispatcher.CompileBundles();

			return this;
		}

		/// <summary>Utilise un provider de contenu spécifique pour cette application</summary>
		public void UseContentProvider(IDspContentProvider provider)
		{
			Contract.NotNull(provider, nameof(provider));

			this.ContentProvider = provider;
		}

		/// <summary>Utilise un provider de contenu pointant sur les fichiers d'un dossier local</summary>
		/// <param name="physicalPath">Chemin vers le dossier contenant les fichiers</param>
		/// <example>app.UseVirtualPathContentProvider(@".\Content");</example>
		public void UseVirtualPathContentProvider(string physicalPath)
		{
			Contract.NotNullOrEmpty(physicalPath, nameof(physicalPath));

			this.ContentProvider = VirtualPathContentProvider.Create(physicalPath);
		}

		/// <summary>Utilise un provider de contenu pointant sur des ressources incluses en 'embedded resources' dans les assemblies</summary>
		/// <param name="baseName">Namespace racine des ressources à charger</param>
		/// <param name="beaconType">Type qui sert de point de référence à l'assembly de base qui contient les ressources</param>
		public void UseEmbeddedResourceContentProvider(string baseName, Type beaconType)
		{
			Contract.NotNullOrEmpty(baseName, nameof(baseName));
			Contract.NotNull(beaconType, nameof(beaconType));

			this.ContentProvider = EmbeddedResourceContentProvider.Create(baseName, beaconType);
		}

		/// <summary>Utilise un provider de contenu pointant sur des ressources incluses en 'embedded resources' dans les assemblies</summary>
		/// <param name="folder">Dossier de l'assembly à utiliser comme base (null = racine de l'assembly)</param>
		public void UseEmbeddedResourceContentProvider<TBeacon>(string folder = null)
		{
			// Resources are looked up under TBeacon's namespace plus the folder, with '/' and '\'
			// turned into '.'. Namespace "App.Web" with folder "Views/Shared" gives
			// "App.Web.Views.Shared".
			var beacon = typeof(TBeacon);
			var ns = beacon.Namespace;
			if (folder != null) ns += "." + folder.Replace('/', '.').Replace('\\', '.');
			this.ContentProvider = EmbeddedResourceContentProvider.Create(ns, beacon.Assembly);
		}

		/// <summary>Register a controller in this application with default settings.</summary>
		/// <typeparam name="TController">Type implementing <see cref="MvcController"/></typeparam>
		/// <param name="controllerName">Controller name, or null for default</param>
		/// <param name="virtualPath">Routing prefix used to map request to this controller, or null for default</param>
		/// <returns>Controller factory for this controller</returns>
		public IMvcControllerFactory UseController<TController>(string controllerName = null, string virtualPath = null)
			where TController : MvcController
		{
			return this.Dispatcher.RegisterController<TController>(controllerName, virtualPath);
		}

		/// <summary>Register a controller in this application with default settings.</summary>
		/// <param name="controllerType">Type that implements <see cref="MvcController"/></param>
		/// <param name="controllerName">Controller name, or null for default</param>
		/// <param name="virtualPath">Routing prefix used to map request to this controller, or null for default</param>
		/// <returns>Controller factory for this controller</returns>
		public IMvcControllerFactory UseController(Type controllerType, string controllerName = null, string virtualPath = null)
		{
			return this.Dispatcher.RegisterController(controllerType, controllerName, virtualPath);
		}

		/// <summary>Ajoute les dossiers "~/Content" et "~/Scripts" au routage de l'application</summary>
		public void MapDefaultFolders()
		{
			this.Dispatcher.MapScripts();
			this.Dispatcher.MapContent();
		}

		/// <summary>Active des réglages de l'application pour le mode développement</summary>
		public void EnableDevelopmentMode()
		{
			// Reading ViewProvider creates the provider from the current ContentProvider when
			// missing, so the content provider should be chosen before this call.
			if (this.ViewProvider != null)
			{ // recompile le template à chaque fois 
				this.ViewProvider.RevalidateCachedViews = true;
			}
			// Only promotes modes that are not Disabled. A disabled profiler or debug mode stays
			// disabled.
			if (this.ProfilingMode != DspProfilingMode.Disabled)
			{	
				this.ProfilingMode = DspProfilingMode.Enabled;
			}
			if (this.DebugMode != DspDebugMode.Disabled)
			{
				this.DebugMode = DspDebugMode.Forced;
			}
		}

		#endregion

		#region Request Handling...

		/// <summary>
		/// Order is verb check, favicon hook, routing, fallbacks for unmatched URLs,
		/// authentication, then the action. Authentication runs only for a matched action, so
		/// static content, the favicon, 404 and 405 are answered without it.
		/// </summary>
		protected override async Task<DspResult> InternalProcessRequestAsync(DspWebContext webContext)
		{
			var dispatcher = m_dispatcher;
			// m_dispatcher is null only after Dispose, so requests on a disposed application fail
			// here.
			if (dispatcher == null) throw ThrowHelper.ObjectDisposedException(this);

			var context = new MvcControllerContext(webContext);
			var profiler = context.Profiler;

			// pas de mapping pour cette méthode ? 
			if (context.Verb == HttpVerb.Invalid)
			{ //NOT IMPLEMENTED

				return DspResult.AsHttp(System.Net.HttpStatusCode.NotImplemented, "Method Not Supported");
			}

			// Ordinal prefix check, so "~/favicon.png" also reaches the hook while "~/Favicon.ico"
			// does not. A null result falls through to normal routing.
			if (context.VirtualUri.StartsWith("~/favicon", StringComparison.Ordinal))
			{
				var res = await HandleFaviconRequest(webContext).ConfigureAwait(false);
				if (res != null) return res;
			}

			// on cherche le handler qui correspond à cette requête

			IMvcAction handler;
			using (profiler.Step("MVC.RouteAction", ProfiledAction.Framework))
			{
				// find a route, and matching action
				handler = dispatcher.FindHandlerForRequest(context);
				if (handler == null)
				{

					// Content is looked up only after routing fails, so an action whose route
					// matches the same URI always wins over a file.
					if (this.UseContentProviderIfNoMatch && this.ContentProvider != null)
					{ // peut-être un fichier servi par le content provider ?
						var content = this.ContentProvider.GetContent(context.VirtualUri, context.Cancellation);
						if (content != null)
						{
							// on a trouvé !
							var ctx = context.HttpContext;

							// gérer le cache
							if (ctx.PerformClientCacheValidation(content.LastModifiedUtc, content.ETag, out var result) && result != null)
							{
								return result;
							}

							return new DspMetadataResult(content);
						}
					}

					// Reached only when no action matched and the content provider gave nothing.
					// Unlike the hook above, this comparison ignores case. An explicit Favicon
					// wins over the server default, and UseDefaultFavicon matters only when
					// Favicon is null.
					if (String.Equals(context.VirtualUri, "~/favicon.ico", StringComparison.OrdinalIgnoreCase))
					{ // recherche speciale pour la favicon.ico "par defaut" (si le user ne l'a pas encore redéfinie)
						profiler.Stop(allowDiscard: true);
						byte[] favicon = this.Favicon ?? (this.UseDefaultFavicon ? webContext.Server.DefaultFavicon : null);
						if (favicon != null)
						{
							return new DspBinaryResult(favicon, "image/x-icon");
						}
					}

					// on sait pas quoi faire de cette URL
					if (!this.DoNotCheckForMethodMismatch)
					{
						// quelqu'un d'autre gère l'URL ?
						var alternatives = dispatcher.ListHandlersForSpecificUri(context);
						// Any handler for the same URI under another verb turns the 404 into a
						// 405. DoNotCheckForMethodMismatch skips this lookup.
						if (alternatives.Count > 0)
						{
							return DspResult.AsHttp(System.Net.HttpStatusCode.MethodNotAllowed, "Method Not Allowed");
						}
					}

					return DspResult.AsHttp(HttpStatusCode.NotFound, "Method Not Found");
				}
			}

			#region Authentication...

			if (this.Authentication != null)
			{ // web server supporting authentication

				var mode = handler.SecurityMode;
				if (mode == Security.MvcSecurityMode.Default)
				{
					// A Default action inherits the application's mode: Active authentication maps
					// to ActiveRequired, anything else to PassiveRequired.
					mode = this.AuthenticationMode == DspAuthenticationMode.Active ? Security.MvcSecurityMode.ActiveRequired : Security.MvcSecurityMode.PassiveRequired;
				}

				// Anonymous actions skip the call to AuthenticateAsync entirely.
				if (mode != Security.MvcSecurityMode.Anonymous)
				{
					using (profiler.Step("MVC.ProcessAuthentication", ProfiledAction.Framework))
					{
						var authResult = await webContext.Authentication.AuthenticateAsync().ConfigureAwait(false);
						// A non-null result from authentication ends the request with that result,
						// and the action never runs.
						if (authResult != null)
						{
							return authResult;
						}

						// Only the Required mode answers 401 here. With ActiveRequired or
						// PassiveRequired an unauthenticated user still reaches the action unless
						// AuthenticateAsync returned a result above.
						if (!webContext.User.Identity.IsAuthenticated && mode == Security.MvcSecurityMode.Required)
						{ // not authenticated -> unauthorized
							return DspResult.Unauthorized;
						}
					}
				}
			}

			#endregion

			// appel du Controller
			using (profiler.Step("MVC.ExecuteAction", ProfiledAction.Framework))
			{ // exécute l'action intelligente
				return await handler.ExecuteAsync(context).ConfigureAwait(false);
			}
		}

		#endregion

		#region View Engines...

		/// <summary>Provider de view engine pour cette application</summary>
		private RazorMvcViewEngineProvider m_viewEngines;

		public RazorMvcViewEngineProvider ViewProvider
		{
			// Created on first read from whatever ContentProvider is set at that moment. Later
			// changes to ContentProvider do not reach an existing provider. Setting null makes the
			// next read create a new one.
			get => m_viewEngines ?? (m_viewEngines = InitializeViewEngines());
			set => m_viewEngines = value;
		}

		/// <summary>Create and configure the view engine provider for this application</summary>
		/// <returns>Preconfigured view engine provider</returns>
		protected virtual RazorMvcViewEngineProvider InitializeViewEngines()
		{
			return RazorMvcViewEngine.CreateProvider(this.ContentProvider);
		}

		#endregion

		#region Toxic dump...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_dispatcher?.Dispose();
			}
			// After this, request processing throws ObjectDisposedException, and Dispatcher and
			// Settings return null.
			m_dispatcher = null;
			m_settings = null;
		}

		public TController CreateControllerInstance<TController>(IMvcControllerFactory factory, DspWebContext ctx) 
			where TController : MvcController
		{
			Contract.NotNull(factory, nameof(factory));
			Contract.NotNull(ctx, nameof(ctx));

			var mvcCtx = new MvcControllerContext(ctx);
			// The cast throws InvalidCastException when the factory creates a different controller
			// type.
			var controller = (TController) factory.CreateController(mvcCtx);
			controller.PrepareContext(mvcCtx);
			return controller;
		}

		public MvcControllerContext CreateTestContext(DspWebContext webContext)
		{
			webContext.SetApplication(this);
			return new MvcControllerContext(webContext);
		}

		/// <summary>Converti une URL relative vers une application, en URL relative vers le serveur</summary>
		private string GetAbsoluteUrl(string relativeUrl)
		{
			// "~/a" with ApplicationPath "/app" gives "/app/a". A path starting with '/' is
			// already server-relative and kept. Any other path is appended to ApplicationPath with
			// no separator inserted.
			if (relativeUrl.StartsWith("~", StringComparison.Ordinal))
			{
				return ApplicationPath + relativeUrl.Substring(1);
			}
			if (relativeUrl.StartsWith("/", StringComparison.Ordinal))
			{
				return relativeUrl;
			}
			return ApplicationPath + relativeUrl;
		}

		public MvcControllerContext CreateGetContext(DspWebServer server, string relativeUrl, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateGet(GetAbsoluteUrl(relativeUrl), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		public MvcControllerContext CreateGetContext(DspWebServer server, MvcActionHandler handler, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateGet(GetAbsoluteUrl(handler.RoutePath), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP HEAD pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="relativeUrl">Url relative de la requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreateHeadContext(DspWebServer server, string relativeUrl, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateHead(GetAbsoluteUrl(relativeUrl), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP HEAD pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="handler">Action handler de cette requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreateHeadContext(DspWebServer server, MvcActionHandler handler, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateHead(GetAbsoluteUrl(handler.RoutePath), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP OPTIONS pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="relativeUrl">Url relative de la requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreateOptionsContext(DspWebServer server, string relativeUrl, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateOptions(GetAbsoluteUrl(relativeUrl), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP OPTIONS pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="handler">Action handler de cette requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreateOptionsContext(DspWebServer server, MvcActionHandler handler, string queryString = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulateOptions(GetAbsoluteUrl(handler.RoutePath), queryString, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP POST pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="relativeUrl">Url relative de la requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="body">Corps de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreatePostContext(DspWebServer server, string relativeUrl, string queryString = null, string body = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulatePost(GetAbsoluteUrl(relativeUrl), queryString, body, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP POST pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="handler">Action handler de cette requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="body">Corps de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreatePostContext(DspWebServer server, MvcActionHandler handler, string queryString = null, string body = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulatePost(GetAbsoluteUrl(handler.RoutePath), queryString, body, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP PUT pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="relativeUrl">Url relative de la requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="body">Corps de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreatePutContext(DspWebServer server, string relativeUrl, string queryString = null, string body = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulatePut(GetAbsoluteUrl(relativeUrl), queryString, body, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		/// <summary>Fabrique une fausse requête HTTP PUT pour une action de ce contrôleur</summary>
		/// <param name="server">Web Server hosting tout ça</param>
		/// <param name="handler">Action handler de cette requête JSON</param>
		/// <param name="queryString">Arguments de la requête</param>
		/// <param name="body">Corps de la requête</param>
		/// <param name="headers">Headers supplémentaires (optionnels)</param>
		/// <returns>Une requête HTTP simulant la requête</returns>
		public MvcControllerContext CreatePutContext(DspWebServer server, MvcActionHandler handler, string queryString = null, string body = null, ICollection<string> headers = null)
		{
			var ctx = server.SimulatePut(GetAbsoluteUrl(handler.RoutePath), queryString, body, headers);
			ctx.SetApplication(this);
			return new MvcControllerContext(ctx);
		}

		#endregion

	}

}
