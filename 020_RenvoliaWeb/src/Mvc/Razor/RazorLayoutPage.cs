namespace Renvolia.Web.Mvc.Razor
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Templating.Razor;

	/// <summary>Base type for a Razor template that can serve as the layout of a content page</summary>
	[PublicAPI]
	public abstract class RazorLayoutPage : RazorWebTemplateBase
	{

		#region Private Members ...

		private IHtmlStringWriter m_bodyWriter = null!;

		#endregion

		/// <summary>
		/// The layout takes the child's view context, HTTP context and ViewData. Because Output is
		/// stored on the view context, the layout and the child write through the same writer slot.
		/// </summary>
		internal void SetupLayout(RazorViewPage childPage, IHtmlStringWriter body, Dictionary<string, Action>? sectionWriters)
		{
			m_viewContext = childPage.ViewContext;
			m_httpContext = childPage.Context;
			m_viewData = childPage.ViewData;
			m_bodyWriter = body;
			SectionWriters = sectionWriters;
		}

		/// <summary>Renders the content body of the child page</summary>
		/// <remarks>WebPagesTextControl.get_RenderBody</remarks>
		public IHtmlStringWriter RenderBody()
		{
			// The returned writer replays the child's buffered output each time it is written.
			// Calling RenderBody twice emits the body twice.
			return m_bodyWriter;
		}

		internal override void ExecutePageHierarchy(TextWriter writer, CancellationToken ct)
		{
			Contract.NotNull(writer);
			ct.ThrowIfCancellationRequested();

			// The view context is shared with the child page, so the previous writer must be put
			// back once the layout has run.
			var prevOutput = Output;
			Output = writer;

			var profiler = m_httpContext?.Profiler;
			bool hasProfiler = profiler != null;
			using(profiler.Step(hasProfiler, m_template.Id))
			{
				Execute();
			}

			Output = prevOutput;
		}

		/// <summary>Dispose the object and release all of the resources that it has been using.</summary>
		protected override void Dispose(bool disposing)
		{
			// Drops the reference to the child's buffered body so it can be collected once the
			// page is done.
			m_bodyWriter = null!;

			base.Dispose(disposing);
		}

	}

}
