namespace Renvolia.Web.Mvc.Views
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Profiling;
	using Renvolia.Web.Mvc.Razor;
	using Renvolia.Web.Templating;
	using JetBrains.Annotations;

	/// <summary>Result d'une Action MVC</summary>
	public class MvcViewResult : DspContentResult
	{
		/// <summary>
		/// The content type defaults to "text/html" and the encoding to UTF-8 when they are not
		/// given.
		/// </summary>
		public MvcViewResult(RazorMvcViewEngineProvider provider, MvcControllerContext context, [CanBeNull] string name = null, object model = null, [CanBeNull] ViewDataDictionary viewData = null, [CanBeNull] string contentType = null, [CanBeNull] Encoding encoding = null, HttpStatusCode statusCode = HttpStatusCode.OK, [CanBeNull] string statusMessage = null)
			: base(contentType ?? "text/html", encoding ?? Encoding.UTF8, statusCode, statusMessage)
		{
			this.Provider = provider;
			this.CallContext = context;
			this.Name = name;
			this.Model = model;
			this.ViewData = viewData;
		}

		public RazorMvcViewEngineProvider Provider { get; }

		public MvcControllerContext CallContext { get; }

		/// <summary>
		/// The whole view is rendered into memory before anything is sent, so a render failure can
		/// still replace the body and status with an error report.
		/// </summary>
		public override async Task ExecuteAsync(DspWebResponse response, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			MvcViewContext context = null;

			using (this.CallContext.Profiler.Step("MVC.ResolveView", ProfiledAction.Rendering))
			{
				Exception error = null;
				try
				{
					context = this.ResolveView(ct);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// ignore: on enregistre le message d'erreur
					error = e;
				}

				// A lookup failure sends a 500 error page and then rethrows, so the caller still
				// sees the request as failed.
				if (error != null)
				{
					const string ERROR_LABEL = "Failed to find or build the Template associated to the View '{0}'";

					// s'il y a une inner-exception, on la déplie
					if (error is InvalidOperationException && error.InnerException != null)
					{
						// ResolveView wraps provider failures in an InvalidOperationException, so
						// the page shows the provider's own exception instead of the wrapper.
						error = error.InnerException;
					}

					await response.SendFormattedErrorAsync(HttpStatusCode.InternalServerError, string.Format(ERROR_LABEL, this.ResolvedViewName), error).ConfigureAwait(false);
					throw error;
				}
			}

			this.PrepareHeaders(response);
			response.ContentEncoding = null;

			// Buffering is what lets Content-Length be set before the first byte is sent.
			using (ChunkedStringWriter writer = new ChunkedStringWriter())
			{

				using (this.CallContext.Profiler.Step("MVC.RenderView", ProfiledAction.Rendering))
				{
					try
					{
						this.Render(context, writer);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						const string ERROR_LABEL = "An error occurred during the execution of View '{0}' referenced by Action '{1}'";

						// => le content-type peut déjà a été envoyé, on n'y touche plus
						// => il faut remplacer le contenu du output avec une rapport d'erreur pour le debugging

						response.StatusCode = HttpStatusCode.InternalServerError;
						response.StatusDescription = "View execution failed";
						// Drops any partial view output so that the report replaces it rather than
						// being appended to it.
						writer.Clear();
						writer.Write(DspWebResponse.CreateHtmlErrorReport(response.Context.Server, response.BodyEncoding, response.StatusCode, string.Format(ERROR_LABEL, this.ResolvedViewName, this.CallContext.Action.FullName), e));
					}
				}

				using (this.CallContext.Profiler.Step("MVC.SendToClient", ProfiledAction.IO))
				{
					// Content-Length is counted with the same encoding that is used to send, so
					// the two always agree.
					var encoding = response.BodyEncoding ?? Encoding.UTF8;
					response.ContentLength = writer.GetBytesCount(encoding);
					await response.SendWriterResultAsync(writer, encoding).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public object Model { get; }

		[CanBeNull]
		private string Name { get; }

		[CanBeNull]
		private ViewDataDictionary ViewData { get; }

		/// <summary>
		/// With action Controller "Home": Name null gives "Home/&lt;action&gt;", Name "Index" gives
		/// "Home/Index", and "Shared/Menu" is kept as is.
		/// </summary>
		[CanBeNull]
		protected virtual string ResolvedViewName
		{
			get
			{
				// première tentative: on prend le nom que l'on a reçu en paramètre
				var name = this.Name;

				// il n'y a pas de nom spécifié, on prend simplement le controller et l'action courante
				if (string.IsNullOrEmpty(name) && this.CallContext != null)
				{
					var action = this.CallContext.Action;
					return action != null ? action.Controller + "/" + action.Name : null;
				}

				// s'il n'y a pas de '/', on le mets pour avoir Controleur/Action
				if (name.IndexOf('/') < 0 && this.CallContext.Action != null)
				{
					return this.CallContext.Action.Controller + "/" + name;
				}
				return name;
			}
		}

		protected virtual MvcViewContext ResolveView(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			string name = this.ResolvedViewName;
			if (string.IsNullOrEmpty(name))
			{
				throw new InvalidOperationException("The name of the View could not be determined from the call context");
			}

			// When no provider was passed, the application's view provider is used.
			var provider = this.Provider ?? this.CallContext.Application.ViewProvider;
			MvcViewContext context;
			try
			{
				context = provider.FindView(this.CallContext, name, ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new InvalidOperationException($"Internal server error while compiling view '{name ?? "???"}'", e);
			}
			if (context == null)
			{
				throw new InvalidOperationException("Could not find a matching View for this action");
			}

			// Model is set after lookup and overrides whatever FindView put on the context,
			// including null; ViewData overrides it only when one was given, and is never null.
			context.Model = this.Model;
			context.ViewData = this.ViewData ?? context.ViewData ?? new ViewDataDictionary();
			return context;
		}

		protected virtual void Render(MvcViewContext context, TextWriter output)
		{
			context.View.Render(context, output);
		}

	}

}
