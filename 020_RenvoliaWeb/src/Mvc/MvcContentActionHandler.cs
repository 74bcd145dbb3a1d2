namespace Renvolia.Web.Mvc
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Security;

	/// <summary>Action handler that serves static content from a virtual directory</summary>
	public class MvcContentActionHandler : IMvcAction
	{
		private readonly MvcContentControllerFactory m_factory;
		private readonly MvcContentFolder m_folder;
		private readonly string m_virtualPath;

		/// <summary>Handles a content folder</summary>
		/// <param name="factory">Content controller factory</param>
		/// <param name="folder">Folder to serve</param>
		public MvcContentActionHandler(MvcContentControllerFactory factory, MvcContentFolder folder)
		{
			string virtualPath = folder.Path;
			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Application relative path expected", nameof(folder));

			m_factory = factory;
			m_folder = folder;
			// The final slash makes the prefix test stop at a folder boundary. "~/static/" matches
			// "~/static/a.css" but not "~/staticfiles/a.css", nor "~/static" itself. Name and
			// FullName keep the path without the slash.
			m_virtualPath = UrlUtility.EnsureFinalSlash(virtualPath);
		}

		/// <summary>Folder</summary>
		public string Name => m_folder.Path;

		/// <summary>Controller</summary>
		public string Controller => m_factory.ControllerName;

		/// <summary>Full name of the folder ("{controller}:{path}")</summary>
		public string FullName => m_factory.ControllerName + ':' + m_folder.Path;

		/// <summary>Virtual path of the folder in the hierarchy</summary>
		public string RoutePath => m_virtualPath;

		/// <summary>Controller type</summary>
		public Type ControllerType => m_factory.ControllerType;

		/// <summary>Security mode</summary>
		/// <remarks>Inherits from the controller</remarks>
		public MvcSecurityMode SecurityMode => MvcSecurityMode.Inherit;

		/// <summary>Route information</summary>
		public RouteDefinition Route => null;

		/// <summary>Test si la requete correspond a ce dossier</summary>
		/// <param name="context"></param>
		/// <param name="ignoreVerb"></param>
		public MvcRouteMatch IsMatch(MvcControllerContext context, bool ignoreVerb)
		{
			var verb = context.Verb;
			// Only GET and HEAD match, unless the caller asks to ignore the verb.
			if (!ignoreVerb && verb != HttpVerb.GET && verb != HttpVerb.HEAD)
			{
				return MvcRouteMatch.BadHttpVerb;
			}

			return InternalMatch(context);
		}

		/// <summary>Perform dispatch against this action</summary>
		/// <param name="context">Request context</param>
		protected virtual MvcRouteMatch InternalMatch(MvcControllerContext context)
		{
			string uri = context.VirtualUri;
			if (uri == null || uri.Length == 0)
			{
				return MvcRouteMatch.EmptyUri;
			}

			// This is an ordinal, case-sensitive prefix test.
			if (!uri.StartsWith(m_virtualPath, StringComparison.Ordinal)) return MvcRouteMatch.StaticUriNoMatch;

			return MvcRouteMatch.Accepted;
		}

		public async Task<DspResult> ExecuteAsync(MvcControllerContext context)
		{
			Contract.NotNull(context, nameof(context));

			context.Profiler.Stop(true);

			var controller = m_factory.CreateController(context) as MvcContentController;
			if (controller == null)
			{ // should not happen unless the factory has been disposed !
				throw new ObjectDisposedException(this.FullName);
			}

			// The finally block calls ReleaseContext before ReleaseController hands the controller
			// back to the factory.
			try
			{
				// remember the folder
				controller.ContentFolder = m_folder;

				context.ConfigureAction(this, m_factory, controller);

				// We are about to transfer ownership of the controller to the context
				controller.PrepareContext(context);

				return await controller.ExecuteAsync();
			}
			finally
			{
				//note: context still manages the controller's lifetime for a little longer (ex: for DCU, etc...)
				controller.ReleaseContext();

				// Give the controller back to the factory ...
				m_factory.ReleaseController(controller);
			}
		}

		public void BindArguments(MvcControllerContext context)
		{
			// no argument
		}
	}
}
