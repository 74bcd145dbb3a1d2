namespace Renvolia.Web.Mvc.Razor
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Views;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Web.Templating.Razor;

	/// <summary>Base type for Razor page that can be rendered as a full page</summary>
	[PublicAPI]
	public abstract class RazorViewPage : RazorWebTemplateBase
	{

		#region Private Members ...

		private object? m_model;

		#endregion

		/// <summary>Gets the model used to populate the <see cref="RazorViewPage"/>.</summary>
		public object? Model => m_model;

		internal override void ExecutePageHierarchy(TextWriter writer, CancellationToken ct)
		{
			Contract.NotNull(writer);

			ct.ThrowIfCancellationRequested();

			var profiler = m_httpContext?.Profiler;
			bool hasProfiler = profiler != null;
			// Redirect output to a string writer so we can get the output and evaluate the layout
			var parentOutput = Output;
			// Output is buffered because Layout is only known after Execute runs. The body must
			// then be either copied as-is or wrapped by the layout.
			using (var localWriter = new ChunkedStringWriter(writer.FormatProvider))
			{
				Output = localWriter;
				// The step is disposed in finally so the profiler entry closes even when the
				// template throws.
				var step = profiler.Step(hasProfiler, m_template.Id);
				try
				{
					Execute();
				}
				finally
				{
					step?.Dispose();
				}

				// Checked after execution and before anything reaches the real writer, so a
				// cancelled page emits no partial output.
				ct.ThrowIfCancellationRequested();

				string? layout = this.Layout;
				if (string.IsNullOrEmpty(layout))
				{ // directly copy our content to the output ...
					localWriter.Replay(writer);
				}
				else
				{ // find layout page and render it with a context full of our content...

					RazorLayoutPage layoutPage;

					using (profiler.Step(hasProfiler, "Razor.FindLayout"))
					{
						layoutPage = m_engine.GetLayoutInstance(layout!, m_template, ct);
					}

					// A layout of the same type would render itself again without end.
					if (layoutPage.GetType() == this.GetType())
					{
						throw new InvalidOperationException($"Template type {this.GetType()} cannot use itself for the Layout ({layout})");
					}

					// Replay is deferred until the layout writes RenderBody(). localWriter is
					// still alive at that point because the layout runs inside this using block.
					var body = new HelperResult(w => localWriter.Replay(w));
					layoutPage.SetupLayout(this, body, this.SectionWriters);
					// The view context is shared with the layout, so this also sends any section
					// writers run from the layout to the final writer instead of the buffer.
					Output = writer;
					layoutPage.ExecutePageHierarchy(writer, ct);
				}
			}

			// Restore the original output
			Output = parentOutput;
		}

		internal void SetupPage(object? model, MvcViewContext? viewContext)
		{
			// A missing context is replaced with an empty one so Output works. ViewData and HTTP
			// context are left as they were.
			m_viewContext = viewContext ?? new MvcViewContext();
			if (viewContext != null)
			{
				m_viewData = viewContext.ViewData;
				m_httpContext = viewContext.HttpContext;
			}

			if (model != null)
			{
				// Non-null models are wrapped before SetModel sees them, so a typed page checks
				// the wrapped value against TModel.
				model = AnonymousTypeDynamicHelper.WrapObject(model);
			}

			// Called for null models too, so a typed page can reject null.
			SetModel(model);
		}

		/// <summary>Initialize the model of the page</summary>
		/// <param name="value">Model instance</param>
		/// <remarks>Called by SetupPage(..) before initialization</remarks>
		protected virtual void SetModel(object? value)
		{
			m_model = value;
		}

		/// <summary>Dispose the object and release all of the resources that it has been using.</summary>
		protected override void Dispose(bool disposing)
		{
			m_model = null;

			base.Dispose(disposing);
		}


	}

	/// <summary>Base type for a Razor page that has a know model type</summary>
	/// <remarks>WebViewPage{TModel}</remarks>
	[PublicAPI]
	public abstract class RazorViewPage<TModel> : RazorViewPage where TModel : class
	{
		/// <summary>
		/// Computed once for each closed TModel type.
		/// </summary>
		public static readonly bool ModelTypeAllowsNull = TypeHelper.CanAssignNull(typeof(TModel));

		#region Private Members ...

		private TModel? m_model;

		#endregion

		/// <summary>Gets the model used to populate the <see cref="RazorViewPage{TModel}"/>.</summary>
		public new TModel? Model => m_model;

		protected override void SetModel(object? value)
		{
			// An instance of TModel is accepted, and so is null when TModel allows null. Anything
			// else throws below.
			if (value is TModel || (value == null && ModelTypeAllowsNull))
			{
				m_model = (TModel?) value;
				if (value != null)
				{
					// Only non-null models are copied into ViewData["Model"]. A null model leaves
					// any earlier entry in place.
					ViewData["Model"] = value;
				}
				base.SetModel(value);
			}
			else if (value == null)
			{
				throw ThrowHelper.InvalidOperationException($"Null values are not allowed by expected type {TypeHelper.GetFriendlyName(typeof (TModel))}");
			}
			else
			{
				throw ThrowHelper.InvalidOperationException($"Specified Model value of type {TypeHelper.GetFriendlyName(value.GetType())} is not compatible with expected type {TypeHelper.GetFriendlyName(typeof(TModel))}");
			}
		}

		/// <summary>Dispose the object and release all of the resources that it has been using.</summary>
		protected override void Dispose(bool disposing)
		{
			m_model = default;

			base.Dispose(disposing);
		}

	}

}
