namespace Renvolia.Web.Hosting
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	/// <summary>Base class for implementing a content provider based on a file system or data store</summary>
	[PublicAPI]
	public abstract class ContentProviderBase : IDspContentProvider
	{

		/// <summary>
		/// Probes only this provider. The public wrappers validate the path and walk the fallback
		/// chain.
		/// </summary>
		protected abstract bool InternalHasContent([NotNull] string virtualPath, CancellationToken ct);

		protected abstract IDspContentMetadata InternalGetContent([NotNull] string virtualPath, CancellationToken ct);

		/// <summary>
		/// Only one fallback can be attached, and a provider may not name itself as its own
		/// fallback.
		/// </summary>
		public void FallbackTo(IDspContentProvider inner)
		{
			if (this.InnerProvider != null)
			{
				throw new InvalidOperationException("There is already a fallback provider defined");
			}

			if (object.ReferenceEquals(inner, this))
			{
				throw new InvalidOperationException("Provider cannot fallback to itself !");
			}

			this.InnerProvider = inner;
		}

		public IDspContentProvider InnerProvider { get; protected set; }

		public string PhysicalPath { get; protected set; }

		public bool HasContent([NotNull] string virtualPath, CancellationToken ct)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));

			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Virtual path required", nameof(virtualPath));

			// This provider's own entries are checked first, so they hide a fallback entry at the
			// same path.
			if (this.InternalHasContent(virtualPath, ct)) return true;

			return this.InnerProvider != null && this.InnerProvider.HasContent(virtualPath, ct);
		}

		public async Task<bool> HasContentAsync([NotNull] string virtualPath, CancellationToken ct)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));

			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Virtual path required", nameof(virtualPath));

			if (await this.InternalHasContentAsync(virtualPath, ct).ConfigureAwait(false)) return true;

			return this.InnerProvider != null && await this.InnerProvider.HasContentAsync(virtualPath, ct).ConfigureAwait(false);
		}

		public IDspContentMetadata GetContent([NotNull] string virtualPath, CancellationToken ct)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));

			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Virtual path required", nameof(virtualPath));

			IDspContentMetadata content = this.InternalGetContent(virtualPath, ct);
			if (content != null) return content;

			// Null only when neither this provider nor any fallback in the chain has the path.
			return this.InnerProvider?.GetContent(virtualPath, ct);
		}

		public async Task<IDspContentMetadata> GetContentAsync([NotNull] string virtualPath, CancellationToken ct)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));

			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Virtual path required", nameof(virtualPath));

			IDspContentMetadata content = await this.InternalGetContentAsync(virtualPath, ct).ConfigureAwait(false);
			if (content != null) return content;

			return this.InnerProvider != null ? await this.InnerProvider.GetContentAsync(virtualPath, ct).ConfigureAwait(false) : null;
		}

		public virtual async Task<bool> ValidateContentCacheAsync([NotNull] string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct)
		{
			var content = await this.GetContentAsync(virtualPath, ct).ConfigureAwait(false);
			return ValidateContentCache(content, lastRetrievedDateUtc, lastRetrievedEtag);
		}

		public virtual bool ValidateContentCache([NotNull] string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct)
		{
			return ValidateContentCache(this.GetContent(virtualPath, ct), lastRetrievedDateUtc, lastRetrievedEtag);
		}

		/// <summary>
		/// Returns true when the client's cached copy may be reused. Missing content is never
		/// fresh, and static content always is. An ETag, when given, decides alone; otherwise the
		/// modification date decides.
		/// </summary>
		protected bool ValidateContentCache(IDspContentMetadata content, DateTime lastRetrievedDateUtc, string lastRetrievedEtag)
		{
			if (content == null) return false;
			if (content.Static) return true; // can always been re-used!
			// if we have a Etag, then we use this to check freshness
			if (!string.IsNullOrEmpty(lastRetrievedEtag))
			{
				// Quotes are added only when the tag has a quote at neither end, so abc becomes
				// "abc" and can match the quoted ETags this class produces. The comparison is
				// ordinal and exact.
				if (lastRetrievedEtag[0] != '\"' && lastRetrievedEtag[lastRetrievedEtag.Length - 1] != '\"') lastRetrievedEtag = '\"' + lastRetrievedEtag + '\"';
				return lastRetrievedEtag == content.ETag;
			}
			// else, we check for down-level modified vs the last retrieve date
			if (content.LastModifiedUtc.HasValue && content.LastModifiedUtc.Value > lastRetrievedDateUtc)
			{ // document was modified after our last response
				return false;
			}
			return true;
		}

		/// <summary>Asynchronously determines if this instance has as content at the specified virtual path</summary>
		/// <param name="virtualPath">Virtual path of the file or directory</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Task that indicate <see langword="true"/> if the resource exists in this provider, or <see langword="false"/>.</returns>
		protected virtual Task<bool> InternalHasContentAsync([NotNull] string virtualPath, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled<bool>(ct);
			}
			// Runs the synchronous probe inline. Override this when the store has real
			// asynchronous I/O.
			return TaskHelpers.FromResult(this.InternalHasContent(virtualPath, ct));
		}

		/// <summary>Asynchronously retrieves the content at the specified virtual path</summary>
		/// <param name="virtualPath">Virtual path of the file or directory</param>
		/// <param name="ct">Cancellation token</param>
		/// <returns>Task that is either <see langword="null"/> if the resource does not exist; otherwise, a <see cref="IDspContentMetadata"/> object metadata.</returns>
		protected virtual Task<IDspContentMetadata> InternalGetContentAsync([NotNull] string virtualPath, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled<IDspContentMetadata>(ct);
			}
			return Task.FromResult(this.InternalGetContent(virtualPath, ct));
		}

		public static string ComputeStringETag(string text)
		{
			// A null string has no tag, but an empty string still gets a hash.
			if (text == null) return null;

			var data = Slice.FromStringUtf8(text);
			return ComputeBinaryEtag(data);
		}

		public static string ComputeFileETag(FileInfo info)
		{
			// The tag depends on the write time and length, not the bytes. An edit that keeps both
			// leaves the tag unchanged.
			if (info == null || !info.Exists) return null;

			var modified = info.LastWriteTimeUtc;
			var size = info.Length;
			return ComputeETag(modified, size);
		}

		/// <summary>ETag is computed from a hash of the binary content</summary>
		/// <param name="data">Binary content</param>
		/// <returns>Hash computed from the content</returns>
		public static string ComputeBinaryEtag(Slice data)
		{
			if (data.Array == null) return null;
			var hash = Renvolia.IO.Hashing.Fnv1Hash64.FromBytes(data);
			// The 64-bit FNV hash is written as lowercase hex inside double quotes, so it is ready
			// for an ETag header.
			return "\"" + hash.ToString("x") + "\"";
		}

		public static string ComputeETag(DateTime modified, long size)
		{
			// An unset time means unknown, so no tag is produced. Otherwise both parts are hex: a
			// size of 255 gives "<ticks>-ff".
			if (modified == default(DateTime)) return null;
			return "\"" + modified.Ticks.ToString("x", CultureInfo.InvariantCulture) + '-' + size.ToString("x", CultureInfo.InvariantCulture) +  "\"";
		}
	}

}
