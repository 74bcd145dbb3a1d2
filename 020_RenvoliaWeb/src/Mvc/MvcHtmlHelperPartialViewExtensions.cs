namespace Renvolia.Web.Mvc
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Templating;
	using System;
	using System.IO;
	using Renvolia.Serialization;
	using JetBrains.Annotations;

	[PublicAPI]
	public static class MvcHtmlHelperPartialViewExtensions
	{

		[NotNull]
		public static HelperResult Partial([NotNull] this MvcHtmlHelper helper, string viewName)
		{
			// Uses the current view's ViewData, with no model.
			return PartialInternal(helper.ViewContext, viewName, helper.ViewContext.ViewData, null);
		}

		[NotNull]
		public static HelperResult Partial([NotNull] this MvcHtmlHelper helper, string viewName, object model)
		{
			return PartialInternal(helper.ViewContext, viewName, helper.ViewContext.ViewData, model);
		}

		/// <summary>Renders a partial view using its own cloned ViewData dictionary</summary>
		/// <param name="helper">HtmlHelper that was extended</param>
		/// <param name="viewName">Name of the partial view. Can be null to use the same name as the current view.</param>
		/// <param name="viewData">Alternate view data dictionary that will be used to render the partial view, and that will be cloned to avoid altering the parent view. If null, the original dictionary will be used, but the "Model" property will still be separated for the child view.</param>
		/// <returns>An instance of HelperResult that holds the rendered HTML.</returns>
		[NotNull]
		public static HelperResult Partial([NotNull] this MvcHtmlHelper helper, string viewName, [CanBeNull] ViewDataDictionary viewData)
		{
			// A null viewData falls back to the current view's ViewData.
			return PartialInternal(helper.ViewContext, viewName, viewData, null);
		}

		[NotNull]
		public static HelperResult Partial([NotNull] this MvcHtmlHelper helper, string viewName, [CanBeNull] ViewDataDictionary viewData, object model)
		{
			return PartialInternal(helper.ViewContext, viewName, viewData, model);
		}

		/// <summary>
		/// The view is resolved and its context set up now, so a missing view throws at the call
		/// site. Rendering waits until the HelperResult is written.
		/// </summary>
		[NotNull]
		internal static HelperResult PartialInternal(MvcViewContext viewContext, string viewName, [CanBeNull] ViewDataDictionary viewData, object model)
		{
			Contract.NotNullOrEmpty(viewName, nameof(viewName));

			MvcViewContext partialViewContext;
			using (viewContext.Profiler.Step("MVC.ResolvePartialView", ProfiledAction.Rendering))
			{
				partialViewContext = viewContext.Provider.FindView(viewContext, viewName, viewContext.Cancellation);
				if (partialViewContext == null) throw new InvalidOperationException("Failed to find Partial View '" + viewName + "' referenced by View '" + viewContext.View.Name + "' in Action '" + viewContext.Action.Name + "'");

				// Model is always replaced, even by null, so the partial never inherits the
				// parent's model.
				partialViewContext.Model = model;
				// A new dictionary built from the given ViewData, or from the parent's when none
				// is given, so the partial never holds the parent's instance itself.
				partialViewContext.ViewData = new ViewDataDictionary(viewData ?? viewContext.ViewData);
			}

			// Rendering is timed under its own profiler step, apart from resolution.
			return HelperResult.Defer((TextWriter output) =>
			{
				using (partialViewContext.Profiler.Step("MVC.RenderPartialView", ProfiledAction.Rendering))
				{
					partialViewContext.View.Render(partialViewContext, output);
				}
			});
		}

		/// <summary>Render a partial view directly to the response, using the current ViewData</summary>
		/// <param name="helper">HtmlHelper that was extended.</param>
		/// <param name="viewName">Name of the partial view. Can be null to use the same name as the current view.</param>
		public static void RenderPartial([NotNull] this MvcHtmlHelper helper, string viewName)
		{
			// Writes to the current view's Writer at the point of the call.
			RenderPartialInternal(helper.ViewContext, viewName, helper.ViewContext.ViewData, null, helper.ViewContext.Writer);
		}

		/// <summary>Render a partial view directly to the response, using the current ViewData</summary>
		/// <param name="helper">HtmlHelper that was extended.</param>
		/// <param name="viewName">Name of the partial view. Can be null to use the same name as the current view.</param>
		/// <param name="model">Model that will be used to render this view.</param>
		public static void RenderPartial([NotNull] this MvcHtmlHelper helper, string viewName, object model)
		{
			RenderPartialInternal(helper.ViewContext, viewName, helper.ViewContext.ViewData, model, helper.ViewContext.Writer);
		}

		/// <summary>Render a partial view directly to the response, using its own cloned ViewData dictionary.</summary>
		/// <param name="helper">HtmlHelper that was extended.</param>
		/// <param name="viewName">Name of the partial view. Can be null to use the same name as the current view.</param>
		/// <param name="viewData">Alternate view data dictionary that will be used to render the partial view, and that will be cloned to avoid altering the parent view. If null, the original dictionary will be used, but the "Model" property will still be separated for the child view.</param>
		public static void RenderPartial([NotNull] this MvcHtmlHelper helper, string viewName, [CanBeNull] ViewDataDictionary viewData)
		{
			RenderPartialInternal(helper.ViewContext, viewName, viewData, null, helper.ViewContext.Writer);
		}

		/// <summary>Render a partial view directly to the response, using its own cloned ViewData dictionary that holds the specified instance</summary>
		/// <param name="helper">HtmlHelper that was extended.</param>
		/// <param name="viewName">Name of the partial view. Can be null to use the same name as the current view.</param>
		/// <param name="viewData">Alternate view data dictionary that will be used to render the partial view, and that will be cloned to avoid altering the parent view. If null, the original dictionary will be used, but the "Model" property will still be separated for the child view.</param>
		/// <param name="model">Model that will be used to render this view.</param>
		public static void RenderPartial([NotNull] this MvcHtmlHelper helper, string viewName, [CanBeNull] ViewDataDictionary viewData, object model)
		{
			RenderPartialInternal(helper.ViewContext, viewName, viewData, model, helper.ViewContext.Writer);
		}

		/// <summary>
		/// Follows the same resolution and model rules as PartialInternal, but renders into writer
		/// at once instead of returning a deferred result.
		/// </summary>
		internal static void RenderPartialInternal(MvcViewContext viewContext, string viewName, [CanBeNull] ViewDataDictionary viewData, object model, TextWriter writer)
		{
			Contract.NotNullOrEmpty(viewName, nameof(viewName));

			MvcViewContext partialViewContext;
			using (viewContext.Profiler.Step("MVC.ResolvePartialView", ProfiledAction.Rendering))
			{
				partialViewContext = viewContext.Provider.FindView(viewContext, viewName, viewContext.Cancellation);
				if (partialViewContext == null) throw new InvalidOperationException("Failed to find Partial View '" + viewName + "' referenced by View '" + viewContext.View.Name + "' in Action '" + viewContext.Action.Name + "'");

				partialViewContext.Model = model;
				partialViewContext.ViewData = new ViewDataDictionary(viewData ?? viewContext.ViewData);
			}

			using (partialViewContext.Profiler.Step("MVC.RenderPartialView", ProfiledAction.Rendering))
			{
				partialViewContext.View.Render(partialViewContext, writer);
			}
		}
	}
}
