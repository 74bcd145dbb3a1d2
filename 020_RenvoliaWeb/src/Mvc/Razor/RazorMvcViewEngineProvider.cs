/*
 * Ties the generic view engine provider to MVC controller contexts and the Razor engine. Each view
 * is rendered with an MvcViewContext built from the controller context, which carries the view,
 * the engine and this provider.
 */
using System.Collections.Concurrent;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Mvc.Views;
using Renvolia.Web.Views;

namespace Renvolia.Web.Mvc.Razor
{
	/// <summary>View engine provider for RazorEngine (ASP.NET)</summary>
	public class RazorMvcViewEngineProvider : ViewEngineProvider<MvcControllerContext, IView<MvcViewContext>, MvcViewContext>
	{

		public RazorMvcViewEngineProvider([NotNull] IDspContentProvider contentProvider, [NotNull] RazorMvcViewEngine engine, string viewsPath = null, string sharedFolder = null)
			: base(contentProvider, engine, viewsPath, sharedFolder)
		{
		}

		protected override MvcViewContext CreateViewContext(MvcControllerContext context, IView<MvcViewContext> view)
		{
			return new MvcViewContext(context)
			{
				View = view,
				Engine = (RazorMvcViewEngine)this.Engine,
				Provider = this
			};
		}

	}
}
