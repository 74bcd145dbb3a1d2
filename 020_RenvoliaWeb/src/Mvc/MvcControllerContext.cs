using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Web.Hosting;

namespace Renvolia.Web.Mvc
{

	/// <summary>État du traitement d'une requête dans le serveur web</summary>
	[DebuggerDisplay("Verb={m_verb}, VirtualUri={m_virtualUri}, Action={this.Action.FullName}")]
	public class MvcControllerContext
	{

		#region Private Structure ...

		private readonly HttpVerb m_verb;
		private readonly string m_virtualUri;
		private readonly IDspWebContext m_httpContext;
		private readonly DspWebRequest m_request;
		private readonly DspWebResponse m_response;

		private string m_randomTag;

		#endregion

		#region Constructors...

		public MvcControllerContext()
		{
		}

		public MvcControllerContext(IDspWebContext webContext)
		{
			Contract.NotNull(webContext, nameof(webContext));

			var virtualUri = webContext.VirtualUri;
			if (String.IsNullOrEmpty(virtualUri))
			{
				// VirtualUri is never null or empty, so the StartsWith and Equals checks made on
				// it during request handling never see null.
				virtualUri = "~/";
			}
			m_httpContext = webContext;
			m_request = webContext.Request;
			m_response = webContext.Response;
			m_verb = m_request.HttpVerb;
			m_virtualUri = virtualUri;
			this.DebugMode = webContext.DebugMode;
		}

		internal MvcControllerContext(HttpVerb verb, string virtualUri, DspWebContext webContext)
		{
			Contract.NotNull(webContext, nameof(webContext));

			if (String.IsNullOrEmpty(virtualUri))
			{
				virtualUri = "~/";
			}
			// Ensures the '~' prefix: "/home" becomes "~/home", while "home" becomes "~home".
			if (virtualUri[0] != '~')
			{
				virtualUri = "~" + virtualUri;
			}

			m_verb = verb;
			m_virtualUri = virtualUri;
			m_httpContext = webContext;
			m_request = webContext.Request;
			m_response = webContext.Response;
			this.DebugMode = webContext.DebugMode;
		}

		/// <summary>
		/// Copies the request state and invocation details, but not Executor or the random tag. The
		/// copy has a null Executor and generates its own tag.
		/// </summary>
		protected MvcControllerContext(MvcControllerContext context)
		{
			Contract.NotNull(context, nameof(context));
			m_verb = context.m_verb;
			m_virtualUri = context.m_virtualUri;
			m_httpContext = context.m_httpContext;
			m_request = context.m_request;
			m_response = context.m_response;
			this.Action = context.Action;
			this.Controller = context.Controller;
			this.ControllerFactory = context.ControllerFactory;
			this.Arguments = context.Arguments;
			this.Culture = context.Culture;
			this.LangPack = context.LangPack;
			this.DebugMode = context.DebugMode;
		}

		[Conditional("DEBUG")]
		private void CheckCtorInvariants()
		{
		}

		/// <summary>Verb HTTP de la requête</summary>
		public HttpVerb Verb => m_verb;

		/// <summary>URI virtuelle de la requête</summary>
		public string VirtualUri => m_virtualUri;

		public string Uri => m_request.Uri;

		public IDspWebContext HttpContext => m_httpContext;

		public DspWebRequest Request => m_request;

		public DspWebResponse Response => m_response;

		public IServiceProvider Resolver => m_httpContext.RequestServices;

		public Renvolia.Web.Hosting.Profiling.IProfiler Profiler => m_httpContext.Profiler;

		public CancellationToken Cancellation => m_httpContext.Cancellation;

		#endregion

		#region Execution...

		/// <summary>Action handler associé à cette requête</summary>
		public IMvcAction Action { get; private set; }

		/// <summary>Factory du controller qui gèrera cette requête</summary>
		public IMvcControllerFactory ControllerFactory { get; private set; }

		/// <summary>Instance du controller qui gère la requête en cours</summary>
		public MvcController Controller { get; private set; }

		/// <summary>Executeur de la requête en cours</summary>
		public IMvcActionInvoker Executor { get; private set; }

		/// <summary>Arguments utilisés pour l'invocation de la méthode</summary>
		public object[] Arguments { get; internal set; }

		/// <summary>
		/// Throws InvalidCastException when the hosting application is not an MvcApplication.
		/// </summary>
		public MvcApplication Application => (MvcApplication)m_httpContext.ApplicationInstance;

		#region Contextual...

		/// <summary>Culture de la requête</summary>
		public string Culture { get; internal set; }

		/// <summary>Contient les paramètres liés aux packs de langue</summary>
		public string LangPack { get; internal set; }

		#endregion

		/// <summary>Etat du mode de debug</summary>
		public DspDebugMode DebugMode { get; protected set; }

		/// <summary>Change l'état du flag du Debug</summary>
		/// <param name="enabled">True pour forcer le flag a True, False pour le forcer a False</param>
		public void ForceDebugMode(bool enabled)
		{
			// Passing false sets Disabled; it does not restore the mode taken from the web
			// context.
			this.DebugMode = enabled ? DspDebugMode.Forced : DspDebugMode.Disabled;
		}

		/// <summary>
		/// Détermine si le mode de debug est actif
		/// </summary>
		public bool IsDebugMode => this.DebugMode == DspDebugMode.Forced;

		/// <summary>
		/// le Tag généré spécifiquement pour cette Request afin de bypasser le cache navigateur du client
		/// </summary>
		public string RandomTag
		{
			// Generated on first read and then kept, so every use within one context sees the same
			// tag. The internal setter can replace it.
			get => m_randomTag ?? (m_randomTag = GenerateRandomTag(m_httpContext));
			internal set => m_randomTag = value;
		}

		private static string GenerateRandomTag(IDspWebContext context)
		{
			// the tag is generated once, and cached for this request
			long code = DateTime.UtcNow.Ticks;
			var conn = context.Connection;
			if (conn != null)
			{
				// Mixes the current UTC ticks with the connection's serial id and usage count, so
				// requests in the same tick on different or reused connections get different tags.
				code = ((code << 13) | (code >> 18)) ^ conn.SerialId;
				code = ((code << 13) | (code >> 18)) ^ conn.UsageCount;
			}
			// Folds 64 bits into 32 by XORing the high and low halves. For example,
			// 0x0000000100000002 gives 3, which is formatted "00000003". A negative result prints
			// as its 8-digit two's-complement hex.
			int h = unchecked((int) (((code & 0xFFFFFFFFL) ^ (code >> 32))));
			return h.ToString("x8");
		}

		/// <summary>Affecte les propriétés de contexte lié a une invocation d'Action</summary>
		internal void ConfigureAction(IMvcAction action, IMvcControllerFactory factory, MvcController controller, IMvcActionInvoker invoker = null)
		{
			this.Action = action;
			this.ControllerFactory = factory;
			this.Controller = controller;
			this.Executor = invoker;
		}

		#endregion

		#region URL Binding...

		/// <summary>Generate a valid URL that can be used in various attributes (like href,src, ...)</summary>
		/// <param name="href">Content href</param>
		/// <param name="parameters">Optional arguments injected in the URL</param>
		/// <returns>URL that can dereference this content</returns>
		public string GenerateContentUrl(string href, object parameters = null)
		{
			if (string.IsNullOrEmpty(href))
			{
				throw new ArgumentException("Content URL cannot be null or empty", nameof(href));
			}

			// resolve virtual paths
			if (href[0] == '~' && m_httpContext != null)
			{
				// Only hrefs starting with '~' are expanded; others are used as given. Parameters
				// are bound after expansion.
				href = m_httpContext.ExpandVirtualPath(href);
			}

			// inject parameters if needed
			if (parameters != null)
			{
				href = UrlTemplateBinder.Bind(href, parameters);
			}

			return href;
		}

		/// <summary>Génère l'url pour une action située dans le même Controller que cette request</summary>
		/// <param name="actionName">Nom de l'action a invoquer (ex : Login,Account,HelloWorld)</param>
		/// <param name="controllerName">Nom du controller a utiliser, ou null pour la Controller courant</param>
		/// <param name="routeValues">Liste de paramètres qui seront tjr injecté comme paramètre dans la route (ambiguités)</param>
		/// <returns>Url relative de cette action avec ce Controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName = null, object routeValues = null)
		{
			return GenerateActionUrl(actionName, controllerName, routeValues != null ? PropertiesIndexer.ToDictionary(routeValues, StringComparer.OrdinalIgnoreCase) : null);
		}

		/// <summary>Génère l'url pour une action située dans le même Controller que cette request</summary>
		/// <param name="actionName">Nom de l'action a invoquer (ex : Login,Account,HelloWorld)</param>
		/// <param name="controllerName">Nom du controller a utiliser, ou null pour la Controller courant</param>
		/// <param name="routeValues">Liste de paramètres qui seront tjr injecté comme paramètre dans la route (ambiguités)</param>
		/// <returns>Url relative de cette action avec ce Controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName, IDictionary<string, object> routeValues)
		{
			// Null, empty or "." means the current controller. Only in that case does an empty or
			// "." action name default to the current action. Defaulting requires ConfigureAction
			// to have set ControllerFactory and Action.
			if (String.IsNullOrEmpty(controllerName) || controllerName == ".")
			{
				controllerName = this.ControllerFactory.ControllerName;
				if (String.IsNullOrEmpty(actionName) || actionName == ".")
				{
					actionName = this.Action.Name;
				}
			}

			var virtualUri = this.Application.GetActionVirtualUri(actionName, controllerName, routeValues);

			// On a pas de RootApp, l'application DSP se charge d'ajouter le prefixe d'app
			return this.HttpContext.ExpandVirtualPath(virtualUri);
		}

		/// <summary>Génère l'url pour une action située dans le même Controller que cette request</summary>
		/// <param name="actionName">Nom de l'action a invoquer (ex : Login,Account,HelloWorld)</param>
		/// <param name="controllerName">Nom du controller a utiliser, ou null pour la Controller courant</param>
		/// <param name="applicationName">Nom du l'application pour cette action</param>
		/// <param name="routeValues">Liste de paramètres qui seront tjr injecté comme paramètre dans la route (ambiguités)</param>
		/// <returns>Url relative de cette action avec ce Controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName, string applicationName, object routeValues)
		{
			return GenerateActionUrl(actionName, controllerName, applicationName, routeValues != null ? PropertiesIndexer.ToDictionary(routeValues, StringComparer.OrdinalIgnoreCase) : null);
		}

		/// <summary>Génère l'url pour une action située dans le même Controller que cette request</summary>
		/// <param name="actionName">Nom de l'action a invoquer (ex : Login,Account,HelloWorld)</param>
		/// <param name="controllerName">Nom du controller a utiliser, ou null pour la Controller courant</param>
		/// <param name="applicationName">Nom du l'application pour cette action</param>
		/// <param name="routeValues">Liste de paramètres qui seront tjr injecté comme paramètre dans la route (ambiguités)</param>
		/// <returns>Url relative de cette action avec ce Controller</returns>
		public string GenerateActionUrl(string actionName, string controllerName, string applicationName, IDictionary<string, object> routeValues)
		{
			if (String.IsNullOrEmpty(controllerName) || controllerName == ".")
			{
				controllerName = this.ControllerFactory.ControllerName;
				if (String.IsNullOrEmpty(actionName) || actionName == ".")
				{
					actionName = this.Action.Name;
				}
			}

			MvcApplication app;
			if (!string.IsNullOrEmpty(applicationName))
			{
				// A named application must exist on the same server and be an MvcApplication. The
				// URL is then expanded with that application's path, not the current one.
				app = (MvcApplication)this.HttpContext.Server.GetApplication(applicationName);
				if (app == null) throw new ArgumentException("The application " + applicationName + " does not exist", nameof(applicationName));
			}
			else
			{
				app = this.Application;
			}

			// Resolve the route node for the expected view (either custom, or default)
			var virtualUri = app.GetActionVirtualUri(actionName, controllerName, routeValues);

			return this.HttpContext.ExpandVirtualPath(virtualUri, app);
		}

		/// <summary>Retourne les route values utilisés pour la génération de l'URL de cette requête</summary>
		internal IDictionary<string, object> GetRouteValues(bool onlyRequired)
		{
			// Throws until ConfigureAction has set Action.
			var action = this.Action;
			if (action == null)
				throw new InvalidOperationException("No valid Action defined in this Context");

			// A new dictionary is built on each call.
			var routeValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			// l'Action en cours d'exécution peut avoir des authentifications, qui ont pu modifier la valeur des paramètres
			var route = action.Route;
			if (route != null)
			{
				// Only arguments bound to a path segment are kept. Arguments must be filled and
				// indexed like route.Arguments. A null value falls back to the argument's default.
				foreach (var arg in route.Arguments)
				{
					// seuls les arguments du route template nous intéressent, pas les injection par le QueryString
					object value = this.Arguments[arg.Index];
					if (arg.PathPosition.HasValue)
					{
						routeValues[arg.Name] = value ?? arg.DefaultValue;
					}
				}
			}

			if (!onlyRequired)
			{
				// QueryString toujours valide ?
				var qs = this.Request.QueryString;
				if (!qs.IsEmpty)
				{
					foreach (string key in this.Request.QueryString.Keys)
					{
						// Route arguments win over query-string keys of the same name, compared
						// without case.
						if (!routeValues.ContainsKey(key))
						{
							routeValues[key] = qs.Get(key);
						}
					}
				}
			}

			return routeValues;
		}

		#endregion

	}

}
