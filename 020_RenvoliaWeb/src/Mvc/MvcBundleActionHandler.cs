namespace Renvolia.Web.Mvc
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using Renvolia.Web.Mvc.Security;

	/// <summary>Action Handler that returns files from a Content Bundle</summary>
	public class MvcBundleActionHandler : IMvcAction
	{
		private readonly MvcBundleControllerFactory m_factory;
		private readonly IDspContentBundle m_bundle;
		private readonly string m_virtualPath;

		/// <summary>Creates an action handler that will return the content of a single content bundle</summary>
		/// <param name="factory">Factory</param>
		/// <param name="bundle">Bundle</param>
		public MvcBundleActionHandler(MvcBundleControllerFactory factory, IDspContentBundle bundle)
		{
			var virtualPath = bundle.Path;
			// Only application-relative bundle paths are accepted. The path is used unchanged as
			// the route prefix.
			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Application relative path expected", nameof(bundle));

			m_factory = factory;
			m_bundle = bundle;
			m_virtualPath = virtualPath;
		}

		/// <summary>Bundle name</summary>
		public string Name => m_bundle.Name;

		/// <summary>Name of the Controller</summary>
		public string Controller => m_factory.ControllerName;

		/// <summary>Full Name of the Bundle ("{Controller}:{Name}")</summary>
		public string FullName => m_factory.ControllerName + ':' + m_bundle.Name;

		/// <summary>Application-relative virtual root path of the bundle</summary>
		public string RoutePath => m_virtualPath;

		/// <summary>Type of the associated Controller</summary>
		public Type ControllerType => m_factory.ControllerType;

		/// <summary>Default security policy used that bundle</summary>
		public MvcSecurityMode SecurityMode => MvcSecurityMode.Inherit;

		/// <summary>Route associated with this action</summary>
		public RouteDefinition Route => null;

		/// <summary>Test si la requete correspond a ce bundle</summary>
		/// <param name="context"></param>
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

			// This is an ordinal, case-sensitive prefix test. No final slash is added to the
			// bundle path.
			if (!uri.StartsWith(m_virtualPath, StringComparison.Ordinal)) return MvcRouteMatch.StaticUriNoMatch;

			return MvcRouteMatch.Accepted;
		}

		public async Task<DspResult> ExecuteAsync(MvcControllerContext context)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));

			context.Cancellation.ThrowIfCancellationRequested();
			
			var controller = m_factory.CreateController(context) as MvcBundleController;
			if (controller == null)
			{ // should not happen unless the factory has been disposed
				throw new ObjectDisposedException(this.FullName);
			}

			// The finally block releases the context before handing the controller back, because
			// the factory disposes disposable controllers.
			try
			{
				// remember the bundle
				controller.Bundle = m_bundle;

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

	/// <summary>Controller that return a file embedded in a Content Bundle (JS+CSS)</summary>
	public class MvcBundleController : MvcController
	{

		internal IDspContentBundle Bundle { get; set; }

		/// <summary>
		/// Serves the bundle's whole content; the part of the URI after the bundle path does not
		/// select a file.
		/// </summary>
		internal override async Task<DspResult> ExecuteAsync()
		{
			var context = this.ControllerContext;
			context.Cancellation.ThrowIfCancellationRequested();

			var path = context.VirtualUri;

			IDspContentMetadata content;
			try
			{
				// Errors other than fatal ones become an error result that keeps the bundle's
				// content type.
				content = await this.Bundle.GetContentAsync(false, context.Cancellation).ConfigureAwait(false);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// most probably a file not found exception
				this.Response.ContentType = this.Bundle.ContentType;
				return Error(e);
			}

			// When the client's copy matches LastModifiedUtc or the ETag, the result produced by
			// the validation is returned instead of the content.
			if (this.HttpContext.PerformClientCacheValidation(content.LastModifiedUtc, content.ETag, out DspResult cachedResult))
			{
				return cachedResult;
			}

			return new DspMetadataResult(content, System.Net.HttpStatusCode.OK);
		}

	}
}
