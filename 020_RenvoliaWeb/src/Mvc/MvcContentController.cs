/*
 * Serves one static resource from a mapped content folder. ExecuteAsync maps the request's virtual
 * URI through the folder, and a null mapping gives NotFound. GetResourceAsync then uses the
 * folder's provider, or the application's when the folder has none, to fetch the resource
 * metadata. Per-folder handlers can replace the response at that point. Otherwise the folder's
 * expiration callback sets caching, client cache validation may answer the request, and the
 * resource's metadata result is returned. Every path completes synchronously through
 * Task.FromResult.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Mvc
{
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Views;

	public class MvcContentController : MvcController
	{
		internal MvcContentFolder ContentFolder { get; set; }

		internal override Task<DspResult> ExecuteAsync()
		{
			var ctx = this.ControllerContext;

			// Cancellation is checked before any lookup, so a cancelled request throws
			// OperationCanceledException instead of producing a NotFound result.
			ctx.Cancellation.ThrowIfCancellationRequested();

			string uri = this.ContentFolder.MapUri(ctx.VirtualUri);
			if (uri == null)
			{
				return Task.FromResult(this.NotFound());
			}

			return this.GetResourceAsync(uri, ctx.Cancellation);
		}

		protected virtual Task<DspResult> GetResourceAsync(string uri, CancellationToken ct)
		{
			var provider = this.ContentFolder.CustomProvider ?? this.ControllerContext.Application.ContentProvider;
			if (provider == null)
			{ // no provider installed!
				return Task.FromResult(this.NotFound());
			}

			var resource = provider.GetContent(uri, ct);
			if (resource == null)
			{ // not found
				return Task.FromResult(this.NotFound());
			}

			// check for custom handlers
			var result = ProcessCustomHandlers(uri, resource);
			// A non-null handler result, such as Forbidden for a .config resource, replaces the
			// normal response and skips the expiration and cache validation steps.
			if (result != null)
			{
				return Task.FromResult(result);
			}

			// apply expiration handler, if any
			var expfu = this.ContentFolder.ExpirationHandler;
			if (expfu != null)
			{
				// A null duration leaves the cache parameters untouched.
				TimeSpan? duration = expfu(resource);
				if (duration != null)
				{
					this.SetCacheParameters(duration);
				}
			}

			// If validation succeeds but yields no result, execution falls through and the full
			// resource metadata result is still returned.
			if (this.HttpContext.PerformClientCacheValidation(resource.LastModifiedUtc, resource.ETag, out result))
			{ // client cache ok
				if (result != null) return Task.FromResult(result);
			}

			// done !
			result = new DspMetadataResult(resource);

			return Task.FromResult(result);
		}

		/// <summary>
		/// Lookup order is extension, then content type, then the "*" catch-all, and the first
		/// match wins. An extension handler therefore hides any content-type handler for the same
		/// resource. Example: with the default table, "notes.BAK" matches ".bak" case-insensitively
		/// and returns Forbidden before its content type is examined.
		/// </summary>
		protected virtual DspResult ProcessCustomHandlers(string uri, IDspContentMetadata resource)
		{
			var handlers = this.ContentFolder.CustomHandlers;
			if (handlers == null || handlers.Count == 0) return null;

			// first check if there is a handler for the resource's (virtual) extension
			Func<MvcControllerContext, IDspContentMetadata, DspResult> handler;
			// The extension comes from resource.Name, not from the request URI, and includes the
			// leading dot as in ".css". A name without a dot gives an empty string and skips this
			// step.
			string ext = Path.GetExtension(resource.Name);
			if (!string.IsNullOrEmpty(ext) && handlers.TryGetValue(ext, out handler))
			{
				return handler(this.ControllerContext, resource);
			}

			// then check if there is a handler for the resource's content-type
			if (!string.IsNullOrEmpty(resource.ContentType) && handlers.TryGetValue(resource.ContentType, out handler))
			{
				return handler(this.ControllerContext, resource);
			}

			// check for a catch-all handler
			if (handlers.TryGetValue("*", out handler))
			{
				return handler(this.ControllerContext, resource);
			}

			// no special handler
			return null;
		}
	}

}
