namespace Renvolia.Web.Hosting.WebDav
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Security;
	using JetBrains.Annotations;

	/// <summary>Web Application that is hosting WebDav requests</summary>
	public class WebDavApplication : DspWebApplicationHandlerBase, IDisposable
	{

		/// <summary>
		/// One dispatcher per application. It is created in the constructor and cleared in Dispose.
		/// </summary>
		private WebDavDispatcher m_dispatcher;

		/// <summary>Create a new WebDav application instance</summary>
		/// <param name="id">Identifier of this application inside the server (default is Null)</param>
		/// <param name="applicationPath">Virtual path corresponding to the application root folder</param>
		/// <param name="provider">Content provider that should be used to translate virtual URIs to an application resources (optional)</param>
		/// <param name="services">Application services</param>
		public WebDavApplication([CanBeNull] string id, string applicationPath, [CanBeNull] IDspContentProvider provider = null, [CanBeNull] IServiceProvider services = null) : base(id, applicationPath, provider, services)
		{
			m_dispatcher = new WebDavDispatcher();
		}

		/// <summary>Handle an incoming request</summary>
		protected override async Task<DspResult> InternalProcessRequestAsync(DspWebContext context)
		{
			var profiler = context.Profiler;

			// Match the request to a controller
			var controller = m_dispatcher.FindHandlerForRequest(context.VirtualUri, context);
			// A new controller is created for each request by the first factory whose Matches
			// accepts the URI. No match ends the request with 404.
			if (controller == null)
			{ // oops
				return DspResult.AsHttp(System.Net.HttpStatusCode.NotFound, "Could not map basepath");
			}

			// Without an Authentication handler, every request skips authentication, whatever the
			// controller's security mode.
			if (Authentication != null)
			{ // The application support authentication
				var securityMode = controller.GetSecurityMode(context.VirtualUri);

				// Inherit becomes Required only when the application mode is Active. Otherwise it
				// becomes Optional, and anonymous requests continue with an unauthenticated User.
				if (securityMode == MvcSecurityMode.Inherit)
				{ // Use the application default setting
					securityMode = AuthenticationMode == DspAuthenticationMode.Active ? MvcSecurityMode.Required : MvcSecurityMode.Optional;
				}

				if (securityMode != MvcSecurityMode.Anonymous)
				{ // we must look for an authentication (HTTP or payload?)
					using (profiler.Step("WEBDAV.ProcessAuthentication", ProfiledAction.Framework))
					{
						// Any non-null result from authentication ends the request and is returned
						// as is.
						var authResult = await context.Authentication.AuthenticateAsync().ConfigureAwait(false);
						if(authResult != null) return authResult;
						// In Optional mode an unauthenticated user goes on to the controller.
						if (!context.User.Identity.IsAuthenticated && securityMode == MvcSecurityMode.Required)
						{ // oops !
							return DspResult.Unauthorized;
						}
					}
				}
			}

			// PrepareContext must run before ExecuteAsync, because every request property of the
			// controller reads Context. The finally runs after both results and exceptions,
			// clearing the context and disposing the controller when it implements IDisposable.
			try
			{
				controller.PrepareContext(context);
				return await controller.ExecuteAsync();
			}
			finally
			{
				controller.ReleaseContext();
				m_dispatcher.ReleaseController(controller);
			}
		}

		/// <summary>Register a single WebDav Controller</summary>
		/// <typeparam name="TController">Controller type</typeparam>
		/// <param name="controllerName">Optional custom name to use for routing, or that the controller type name minus the 'Controller' suffix will be used.</param>
		/// <param name="virtualPath">Override the controller base virtual path. If null, the default is "~/" + the name of the controller</param>
		public void RegisterController<TController>(string controllerName = null, string virtualPath = null)
			where TController : WebDavController
		{
			m_dispatcher.RegisterController<TController>(controllerName, virtualPath);
		}

		/// <summary>Register a single WebDav Controller, with a custom creation callback</summary>
		/// <typeparam name="TController">Controller type</typeparam>
		/// <param name="generator">Ownership of the generated controller is transfered to the routing system to test them</param>
		/// <param name="controllerName">Optional custom name to use for routing, or that the controller type name minus the 'Controller' suffix will be used.</param>
		/// <param name="virtualPath">Override the controller base virtual path. If null, the default is "~/" + the name of the controller</param>
		public void RegisterController<TController>(Func<DspWebContext, TController> generator, string controllerName = null, string virtualPath = null)
			where TController : WebDavController
		{
			m_dispatcher.RegisterController<TController>(generator, controllerName, virtualPath);
		}

		/// <summary>Format the specified virtual paths into a full URL</summary>
		/// <param name="controllerName">Name of the controller</param>
		/// <param name="pathSegments">Segment(s) to append to the base url of the controller (must NOT be null)</param>
		/// <returns>Full URL to the corresponding controller</returns>
		/// <exception cref="System.ArgumentException">If <paramref name="controllerName"/> refers to a controller that does not exist.</exception>
		public string GenerateUrl(string controllerName, params string[] pathSegments)
		{
			if (controllerName == null) throw new ArgumentNullException(nameof(controllerName));

			// Lookup is by exact, case-sensitive name.
			var factory = m_dispatcher.GetControllerFactory(controllerName);
			if (factory == null)
			{
				throw new ArgumentException("could not find controller with name " + controllerName + "...");
			}

			// A default factory path is "~/{name}", which ExpandVirtualPath accepts. A custom
			// virtual path that does not start with '~' makes it throw.
			var url = UrlUtility.Combine(factory.VirtualPath, pathSegments);

			return ExpandVirtualPath(url);
		}

		/// <summary>Apply the control expressions found in the virtual paths (like "~/...") into real paths that are usable in HTML/CSS/JS</summary>
		/// <param name="virtualPath">Virtual path that starts with the '~' control and that needs to be expanded</param>
		/// <returns>If virtualPath starts with the '~' char, then it will be converted using the application path to a valid URL. If it is empty, the application path is returned.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="virtualPath"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="virtualPath"/> does not start with the '~' character</exception>
		/// <example>ExpandVirtualPath("~/Foo/") => "/App/Foo/" (if we are currently inside the application "/App/")</example>
		public string ExpandVirtualPath(string virtualPath)
		{
			if (virtualPath == null) throw new ArgumentNullException(nameof(virtualPath));

			// An empty path means the application root.
			if (virtualPath.Length == 0)
			{ // current path
				return ApplicationPath;
			}

			if (virtualPath[0] != '~')
			{
				throw new ArgumentException("Virtual path must start with '~'", nameof(virtualPath));
			}

			// "~/Foo/" with ApplicationPath "/App/" gives Combine("/App/", "/Foo/") = "/App/Foo/".
			// A null ApplicationPath falls back to "/".
			return UrlUtility.Combine(ApplicationPath ?? "/", virtualPath.Substring(1));
		}

		/// <summary>Dispose this instance</summary>
		public void Dispose()
		{
			// Clears the registered factories, so no controller can be resolved afterwards.
			m_dispatcher.Dispose();
		}

	}
}
