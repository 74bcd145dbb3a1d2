using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using JetBrains.Annotations;
namespace Renvolia.Web.Hosting
{
	/// <summary>
	/// Base class for content providers that read from a Binary Archive
	/// </summary>
	public abstract class ArchiveContentProviderBase : ContentProviderBase, IDisposable
	{

		/// <summary>
		/// Content provider based on a Zip/Jar/SMA Archive
		/// </summary>
		/// <param name="physicalPath">Fake physical path for the archive. Must end by a directory separator</param>
		/// <param name="etagAlgorithm">Rule used to calculate the ETAG of files in the archive (defaults to an algorithm using the filename, crc and last modified date of the file)</param>
		protected ArchiveContentProviderBase([NotNull] string physicalPath, [CanBeNull] Func<string, long?, DateTime?, int?, string> etagAlgorithm = null)
		{
			// physicalPath is prefixed as-is to each resource name, so it must end with a
			// separator, e.g. "$:\site\" plus "css/a.css".
			Contract.NotNullOrEmpty(physicalPath, nameof(physicalPath));
			this.PhysicalPath = physicalPath;
			this.ETagAlgorithm = etagAlgorithm ?? ComputeETag;
		}

		/// <summary>
		/// Lazy-loader for the root folder.
		/// </summary>
		private Task<Dictionary<string, Metadata>> m_initTask;
		private bool m_initFlag; // thunk for the initialization re-entrance check.
		private object m_initSyncLock;

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.ClearCache();
				this.MetadataCache = null;
			}
		}

		/// <summary>
		/// Blocks the calling thread until the archive metadata has been read.
		/// </summary>
		protected Dictionary<string, Metadata> EnsureInitialized()
		{
			return EnsureInitializedAsync().GetAwaiter().GetResult();
		}

        /// <summary>
        /// Ensure that the archive metadata has been extracted.
        /// If this has not already been done, this will trigger the initialization of the cache,
        /// otherwise this does nothing.
        /// </summary>
        protected Task<Dictionary<string, Metadata>> EnsureInitializedAsync()
		{
			// The flag and lock make the factory run once. The stored task, faulted or not, is
			// returned to every later caller until ClearCache resets the flag.
			return LazyInitializer.EnsureInitialized(
				ref m_initTask!,
				ref m_initFlag,
				ref m_initSyncLock!,
				GetMetadataFactory
			);

			Task<Dictionary<string, Metadata>> GetMetadataFactory()
			{
				return LoadContentsAsync();
			}
		}

		private async Task<Dictionary<string, Metadata>> LoadContentsAsync()
		{
			// When MetadataCache is already set, the archive is not read again.
			var cache = this.MetadataCache;
			if (cache == null)
			{
				var files = await RetrieveMetadataFromArchive().ConfigureAwait(false);

				cache = new Dictionary<string, Metadata>(StringComparer.Ordinal);

				foreach (var file in files)
				{
					// Keys compare ordinally, so paths are case-sensitive. When two entries map to
					// the same virtual path, the later one wins.
					cache[file.VirtualPath] = file;
				}

				this.MetadataCache = cache;

				// Replaces the pending task with a completed one holding the same dictionary.
				m_initTask = Task.FromResult(cache);
			}

			return cache;
		}

		public async Task PrefetchAsync()
		{
			await EnsureInitializedAsync();
		}

		/// <summary>
		/// Resets the lazy initializer so the next EnsureInitializedAsync runs the factory again.
		/// </summary>
		public void ClearCache()
		{
			m_initFlag = false;
			m_initTask = null!;
			m_initTask = null!;
		}

		/// <summary>Map a resource name from the archive to a virtual path that will be used to serve this file</summary>
		/// <remarks>This can be overriden for example to move files around, etc...</remarks>
		protected string MapRelativePathToVirtualPath(string relPath)
		{
			// "" gives "~", "img\logo.png" gives "~/img/logo.png", and "/a.css" gives "~/a.css".
			// Only one leading slash is stripped.
			if (string.IsNullOrEmpty(relPath)) return "~";
			relPath = relPath.Replace('\\', '/');
			if (relPath[0] == '/') relPath = relPath.Substring(1);
			return "~/" + relPath;
		}

		/// <summary>Algorithm used to calculate the ETAG that will represents a specific revision of an file</summary>
        public Func<string, long?, DateTime?, int?, string?>? ETagAlgorithm { get; }

		private Dictionary<string, Metadata>? MetadataCache { get; set; }

		protected override bool InternalHasContent(string virtualPath, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			// Reading MetadataCache first skips the initializer once loading has finished.
			var cache = this.MetadataCache ?? EnsureInitialized();
			return cache.ContainsKey(virtualPath);
		}

		protected override IDspContentMetadata? InternalGetContent(string virtualPath, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			var cache = this.MetadataCache ?? EnsureInitialized();
			cache.TryGetValue(virtualPath, out var file);
			return file;
		}

        /// <summary>Reads binary archive headers, and registers all the resources available inside</summary>
		[ItemNotNull]
        protected abstract Task<Metadata[]> RetrieveMetadataFromArchive();

        /// <summary>Opens a read-only stream on the data of a resource</summary>
        /// <param name="data">Metadata associated with the resource</param>
        /// <returns>A read-only stream that points to the start of the data</returns>
        protected abstract Stream RetrieveResourceStreamFromArchive([NotNull] Metadata data);

		/// <summary>
		/// Returns a quoted hex tag: the name hash as eight digits, then a dash and the marker of
		/// size, date and crc when that marker is non-zero. For example, hash 0x1a2b with marker
		/// 0x5f gives "00001a2b-5f" in quotes. An empty name gives null.
		/// </summary>
		public string ComputeETag(string name, long? size, DateTime? lastModified, int? crc)
		{
			if (string.IsNullOrEmpty(name)) return null!;
			var hash = name.GetHashCode();
			var marker = 0;
			if (size.HasValue) marker = unchecked(marker * 31 + size.Value.GetHashCode());
			if (lastModified.HasValue) marker = unchecked(marker * 31 + lastModified.Value.GetHashCode());
			if (crc.HasValue) marker = unchecked(marker * 31 + crc.Value);
			var tmp = hash.ToString("x08", CultureInfo.InvariantCulture);
			if (marker != 0) tmp += "-" + marker.ToString("x", CultureInfo.InvariantCulture);
			return "\"" + tmp + "\"";
		}

        /// <summary>
        /// Immutable description of one archive entry. Only the cached bytes change, filled by the
        /// first Open on a prefetchable entry.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("Name={" + nameof(Name) + "}, Size={" + nameof(Size) + "}, ContentType={" + nameof(ContentType) + "}")]
		protected sealed class Metadata : IDspContentMetadata
		{
			private Slice m_cachedBytes;

			/// <summary>Metadata data for a resource in the binary archive</summary>
			/// <param name="provider">Reference to the content provider instance</param>
			/// <param name="virtualPath">Virtual path in the hosted site</param>
			/// <param name="resourceName">Name the resource, in the binary archive</param>
			/// <param name="prefetch">If <see langword="true"/>, content can be prefetched in memory</param>
			/// <param name="size">Size of the resource (uncompressed)</param>
			/// <param name="lastModifiedUtc">Date the resource was last modified (UTC)</param>
			/// <param name="crc">Checksum of the resource</param>
			public Metadata([NotNull] ArchiveContentProviderBase provider, string virtualPath, string resourceName, bool prefetch, long size, DateTime? lastModifiedUtc, int? crc)
			{
				this.Provider = provider;
				this.ResourceName = resourceName;

				this.VirtualPath = virtualPath;
				this.PhysicalPath = provider.PhysicalPath + resourceName;

				this.Name = Path.GetFileName(virtualPath);
				this.CanPrefetch = prefetch;
				this.Size = size;
				this.LastModifiedUtc = lastModifiedUtc;
				this.Crc = crc;

				this.ContentType = MimeType.GuessFromUri(this.Name);
				// The ETag is computed from the resource name, not the virtual path, so remapping
				// paths does not change tags.
				this.ETag = provider.ETagAlgorithm!(resourceName, size, lastModifiedUtc, crc);
			}

            /// <summary>Reference to the Content Provider instance the owns the resource</summary>
            public ArchiveContentProviderBase Provider { get; }

			/// <summary>Name of the uncompressed resource, as it appear in the binary archive</summary>
			public string ResourceName { get; }

			/// <summary>Display name of the resource</summary>
			public string Name { get; }

            /// <inheritdoc />
            public DspResourceType Type => DspResourceType.File;

			public string VirtualPath { get; }

			public string PhysicalPath { get; }

			public string ContentType { get; }

			public bool CanPrefetch { get; }

			public long? Size { get; }

			public int? Crc { get; }

			public DateTime? LastModifiedUtc { get; }

            /// <inheritdoc />
            public TimeSpan? Expiration => null;

			/// <summary>Tag d'entité</summary>
			public string ETag { get; }

            /// <inheritdoc />
            public bool Static => true;

			/// <summary>Open an on-demand stream to the content of this file</summary>
			/// <returns></returns>
			private Stream GetStream()
			{
				return this.Provider.RetrieveResourceStreamFromArchive(this);
			}

            public bool InMemory => true;

            public bool TryReadAllBytes(out Slice bytes)
            {
                bytes = this.m_cachedBytes;
                // A default Slice has a null array, which marks bytes not yet loaded. A loaded
                // empty file still has an array and counts as cached.
                return bytes.Array is not null;
            }

            /// <summary>Open the resource, then stream its content</summary>
            /// <returns>On-demand stream to the file content</returns>
            public Stream Open(CancellationToken ct)
			{
				if (this.m_cachedBytes.Array == null)
				{ // pas encore dans le cache
					var source = GetStream();

					if (!this.CanPrefetch)
					{
						// Entries that cannot be prefetched hand the archive stream to the caller,
						// who must dispose it.
						return source;
					}

					// The archive stream is closed once copied, and later calls serve from the
					// cached bytes.
					using (source)
					{
						this.Prefetch(source);
					}
				}

				// Read-only view over the cached buffer. The buffer is shared across streams, not
				// copied.
				return new MemoryStream(m_cachedBytes.Array, m_cachedBytes.Offset, m_cachedBytes.Count, false, publiclyVisible: true);
			}

			private void Prefetch(Stream stream)
			{
				// Reads exactly Size bytes. A missing Size is treated as 0, and extra bytes in the
				// stream are ignored.
				int size = (int)(this.Size ?? 0);

				// The buffer may be larger than Size, but the cached slice covers only the first
				// Size bytes.
				var data = new byte[BitFlobuler.NextPowerOfTwo(size)];
				int p = 0;
				int r = size;
				while (r > 0)
				{
					int n = stream.Read(data, p, r);
					if (n == 0) break;
					p += n;
					r -= n;
				}

				// A stream that ends before Size bytes leaves the cache empty and throws, so a
				// later Open retries.
				if (r > 0)
				{
					throw new InvalidOperationException("Truncated read for embedded archive resource");
				}

				m_cachedBytes = data.AsSlice(0, size);
			}

            /// <summary>Open the resource, then stream its content</summary>
            /// <returns>On-demand stream to the file content</returns>
            public async Task<Stream> OpenAsync(CancellationToken ct)
			{
				if (this.m_cachedBytes.Array == null)
				{ // pas encore dans le cache
					var source = GetStream();

					if (!this.CanPrefetch)
					{
						return source;
					}

					using (source)
					{
						await this.PrefetchAsync(source);
					}
				}

				return new MemoryStream(m_cachedBytes.Array, m_cachedBytes.Offset, m_cachedBytes.Count, false, publiclyVisible: true);
			}

			/// <summary>
			/// Same steps as Prefetch, reading asynchronously.
			/// </summary>
			private async Task PrefetchAsync(Stream stream)
			{
				int size = (int) (this.Size ?? 0);

				var data = new byte[BitFlobuler.NextPowerOfTwo(size)];
				int p = 0;
				int r = size;
				while (r > 0)
				{
					int n = await stream.ReadAsync(data, p, r).ConfigureAwait(continueOnCapturedContext: false);
					if (n == 0) break;
					p += n;
					r -= n;
				}

				if (r > 0)
				{
					throw new InvalidOperationException("Truncated read for embedded archive resource");
				}

				m_cachedBytes = data.AsSlice(0, size);
			}
		}

	}

}
