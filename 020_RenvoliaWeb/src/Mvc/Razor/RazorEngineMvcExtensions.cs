namespace Renvolia.Web.Mvc.Razor
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Text;
	using System.Threading;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Templating.Razor;
	using Renvolia.Web.Templating;

	/// <summary>Provides extension methods for the <see cref="RazorEngine"/> type.</summary>
	[PublicAPI]
	public static class RazorEngineMvcExtensions
	{
		/// <summary>Executes a compiled template.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="template">The compiled template to execute.</param>
		/// <param name="output">The TextWriter which should receive the output from the template execution.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		/// <returns>The <see cref="TextWriter"/> supplied as <paramref name="output"/>.</returns>
		public static TextWriter ExecuteTemplateWithModel(this RazorEngine engine, RazorCompiledTemplate template, TextWriter output, object model, CancellationToken ct = default)
		{
			// Passing a null view context makes SetupPage create an empty MvcViewContext, so the
			// page gets no ViewData and no HTTP context. Request, Response, Server and User then
			// return null.
			return engine.ExecuteTemplate<RazorViewPage>(template, output, page => page.SetupPage(model, null), ct);
		}

		/// <summary>Executes a compiled template.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="template">The compiled template to execute.</param>
		/// <param name="output">The TextWriter which should receive the output from the template execution.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="viewContext">The MVC view context which will be assigned to the view.</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		/// <returns>The <see cref="TextWriter"/> supplied as <paramref name="output"/>.</returns>
		public static TextWriter ExecuteTemplateWithModel(this RazorEngine engine, RazorCompiledTemplate template, TextWriter output, object model, MvcViewContext viewContext, CancellationToken ct = default)
		{
			return engine.ExecuteTemplate<RazorViewPage>(template, output, page => page.SetupPage(model, viewContext), ct);
		}

		/// <summary>Processes a template and write the response to a text writer.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="writer">The TextWriter which should receive the output from the template execution.</param>
		/// <param name="name">The name of the template to execute.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		public static void RenderTo(this RazorEngine engine, TextWriter writer, string name, object? model = null, CancellationToken ct = default)
		{
			// Name lookup uses the engine's default finder, resolver and validator, and no layout
			// flag is passed.
			var compiledTemplate = engine.GetTemplate(name, ct: ct);
			_ = engine.ExecuteTemplate<RazorViewPage>(compiledTemplate, writer, (page) => page.SetupPage(model, null), ct);
		}

		/// <summary>Processes a template and write the response to a text writer.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="writer">The TextWriter which should receive the output from the template execution.</param>
		/// <param name="name">The name of the template to execute.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="culture">The culture used to execute the template.</param>
		/// <param name="langpack">The language pack used to execute the template.</param>
		/// <param name="viewData">The data which will be exposed to the template.</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		public static void RenderTo(this RazorEngine engine, TextWriter writer, string name, object? model = null, string? culture = null, string? langpack = null, ViewDataDictionary? viewData = null, CancellationToken ct = default)
		{
			// Culture and language pack travel through the view context. An empty culture falls
			// back to the request culture in GetCultureCode, and with no HTTP context to
			// WmlMessages.DefaultCultureCode.
			var template = engine.GetTemplate(name, ct: ct);
			var viewContext = new MvcViewContext
			{
				LangPack = langpack,
				Culture = culture,
				ViewData = viewData,
			};
			_ = engine.ExecuteTemplate<RazorViewPage>(template, writer, (page) => page.SetupPage(model, viewContext), ct);
		}

		/// <summary>Processes a template and write the response to a stream.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="stream">The stream which should receive the output from the template execution.</param>
		/// <param name="name">The name of the template to execute.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="encoding">The encoding used to write the output (UTF-8 by default).</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		public static void RenderTo(this RazorEngine engine, Stream stream, string name, object? model = null, Encoding? encoding = null, CancellationToken ct = default)
		{
			// Checked before the writer is created, so a cancelled call writes nothing to the
			// stream.
			ct.ThrowIfCancellationRequested();
			// The writer is disposed when this method returns, after rendering has finished.
			using var writer = new DspHttpWriter(stream, encoding ?? Encoding.UTF8);
			RenderTo(engine, writer, name, model, ct);
		}

		/// <summary>Processes a template and returns the output as a string.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="name">The name of the template to execute.</param>
		/// <param name="model">The model which should be used when executing the template.</param>
		/// <param name="culture">The culture used to execute the template.</param>
		/// <param name="langpack">The language pack used to execute the template.</param>
		/// <param name="viewData">The data which will be exposed to the template.</param>
		/// <param name="ct">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		public static string Render(this RazorEngine engine, string name, object? model = null, string? culture = null, string? langpack = null, ViewDataDictionary? viewData = null, CancellationToken ct = default)
		{
			// Checked before any buffer is allocated.
			ct.ThrowIfCancellationRequested();
			// This culture becomes the writer's FormatProvider. RazorViewPage passes it on to its
			// own buffer, so it governs formatting of the whole page. It is the invariant culture
			// when the engine has none.
			using var writer = new ChunkedStringWriter(engine.Culture ?? System.Globalization.CultureInfo.InvariantCulture);
			engine.RenderTo(writer, name, model, culture, langpack, viewData, ct);
			return writer.ToString();
		}

		/// <summary>Retrieves an instance of the Layout page from the given name.</summary>
		/// <param name="engine">The implementation of the Razor templating engine to use.</param>
		/// <param name="name">The name of the layout page to retrieve an instance of.</param>
		/// <param name="childTemplate">The child page</param>
		/// <param name="cancellationToken">Optional <see cref="CancellationToken">cancellation token</see> that can be used to cancel the operation, if supported.</param>
		public static RazorLayoutPage GetLayoutInstance(this RazorEngine engine, string name, RazorCompiledTemplate? childTemplate, CancellationToken cancellationToken = default)
		{
			// Layouts are looked up with the child template's finder, resolver and validator, so
			// they resolve the same way as the page that names them. The `true` argument marks the
			// lookup as a layout. A null child passes null for all three.
			Contract.NotNull(name);

			RazorCompiledTemplate template = engine.GetTemplate(name, childTemplate?.Finder, childTemplate?.Resolver, childTemplate?.Validator, true, cancellationToken)
				?? throw new InvalidOperationException("Could not find Layout " + name + " referenced by child template");
			// The generated instance must derive from RazorLayoutPage. Any other page type throws
			// here rather than failing later during rendering.
			RazorLayoutPage page = template.Generator() as RazorLayoutPage ?? throw new InvalidOperationException("Failed to create an instance of type " + template.TypeName + " for layout " + template.Id);
			// The instance must be initialized with the engine and template before SetupLayout and
			// ExecutePageHierarchy run.
			page.Initialize(engine, template);
			return page;
		}

	}

}
