/*
 * Wraps a compiled Razor template found by the view engine as an MVC view. Rendering runs that
 * template as a RazorViewPage seeded with the context's model and the context itself, and passes
 * the context's cancellation token along.
 */
namespace Renvolia.Web.Mvc.Razor
{
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Templating.Razor;
	using Renvolia.Web.Views;

	/// <summary>MVC view rendered with the Razor Engine</summary>
	[PublicAPI]
	[DebuggerDisplay("Name={m_name}, Template={m_template.TypeName}")]
	public class RazorMvcView : IView<MvcViewContext>
	{
		private readonly RazorMvcViewEngine m_engine;

		private readonly string m_name;
		private readonly RazorCompiledTemplate m_template;

		internal RazorMvcView(RazorMvcViewEngine engine, string name, RazorCompiledTemplate template)
		{
			m_engine = engine;
			m_name = name;
			m_template = template;
		}

		public string Name => m_name;

		public RazorMvcViewEngine Engine => m_engine;

		internal RazorCompiledTemplate Template => m_template;

		public void Render(MvcViewContext context, TextWriter output)
		{
			Contract.NotNull(context);
			Contract.NotNull(output);

			// The page takes its view data and HTTP context from this context, while output goes
			// to the supplied writer.
			m_engine.Engine.ExecuteTemplate<RazorViewPage>(m_template, output, (page) => page.SetupPage(context.Model, context), context.Cancellation);
		}

	}
}
