/*
 * Resolves view names to compiled Razor templates through the wrapped RazorEngine and wraps each
 * hit in a RazorMvcView. Lookup, resolution and cache validation are delegated to the provider's
 * callbacks. Disposal disposes the engine and clears it, and every lookup checks for that first.
 */
namespace Renvolia.Web.Mvc.Razor
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Web.Templating.Razor;
	using Renvolia.Web.Views;
	using System;

	/// <summary>MVC View engine using the Razor parser and code engine</summary>
	[PublicAPI]
	public class RazorMvcViewEngine : IViewEngine<MvcControllerContext, IView<MvcViewContext>, MvcViewContext>, IDisposable
	{
		public static readonly string[] DefaultExtensions = { ".cshtml" };

		public RazorMvcViewEngine(RazorEngine? engine = null, IEnumerable<string>? extensions = null)
		{
			this.Engine = engine ?? new RazorEngine();
			// ToArray copies the sequence, so later changes to the caller's collection do not
			// alter the extensions used.
			this.FileExtensions = (extensions ?? DefaultExtensions).ToArray();
		}

		public string Name => "Razor";

		internal RazorEngine Engine { get; private set; }

		public string[] FileExtensions { get; }

		public IView<MvcViewContext>? FindView(ViewEngineProvider<MvcControllerContext, IView<MvcViewContext>, MvcViewContext> provider, MvcControllerContext context, string name, CancellationToken ct)
		{
			Contract.NotNull(name);
			ThrowIfDisposed();

			RazorCompiledTemplate? template = null;

			ct.ThrowIfCancellationRequested();

			// For example, "Home/Index.cshtml" gives ".cshtml" and "Index" gives an empty string.
			string? extension = Path.GetExtension(name);

			if (!string.IsNullOrEmpty(extension))
			{
				// A name with an unlisted extension, such as "Index.aspx", is not looked up at all
				// and ends as null; no listed extension is appended to it.
				if (this.FileExtensions.Contains(extension))
				{ // name already has a valid extension, so look for it explicitly
					template = GetTemplate(name, false, provider, context, ct);
				}
			}
			else
			{ // this name does not have any well-known extension so try them one by one ...

				// Extensions are tried in array order and the first match wins, so "Index" becomes
				// "Index.cshtml" with the defaults.
				foreach (var ext in this.FileExtensions)
				{
					template = GetTemplate(name + ext, false, provider, context, ct);
					if (template != null) break;
				}
			}

			if (template == null)
			{
				return null;
			}

			return new RazorMvcView(this, name, template);
		}

		/// <summary>
		/// The profiler comes from the controller context, and FindView always asks for a
		/// non-layout template.
		/// </summary>
		private RazorCompiledTemplate? GetTemplate(string name, bool isLayout, ViewEngineProvider<MvcControllerContext, IView<MvcViewContext>, MvcViewContext> provider, MvcControllerContext context, CancellationToken ct)
		{
			ThrowIfDisposed();
			return this.Engine.GetTemplate(
				name,
				provider.FindView,
				provider.ResolveView,
				provider.ValidateCachedView,
				isLayout,
				ct,
				context.Profiler
			);
		}

		public static RazorMvcViewEngineProvider CreateProvider(IDspContentProvider contentProvider, RazorMvcViewEngine? engine = null, string? viewsPath = null, string? sharedFolder = null)
		{
			return new RazorMvcViewEngineProvider(contentProvider, engine ?? new RazorMvcViewEngine(), viewsPath, sharedFolder);
		}

		#region IDisposable...

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The null-conditional call lets a second Dispose pass without calling into a
				// cleared engine.
				this.Engine?.Dispose();
			}
			// The engine is cleared even when disposing is false, so ThrowIfDisposed still trips
			// afterwards.
			this.Engine = null!;
		}

		private void ThrowIfDisposed()
		{
			if (this.Engine == null) ThrowHelper.ThrowObjectDisposedException(this);
		}

		#endregion

	}

}
