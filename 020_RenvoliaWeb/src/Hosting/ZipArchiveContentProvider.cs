/*
 * Serves files from a zip archive obtained through a source delegate. Listing opens the archive
 * once, turns each entry into metadata under "~/", and then disposes it; each later read opens a
 * fresh archive and finds the entry by name. With in-memory prefetch, the whole archive is copied
 * into a buffer on the first listing, and later opens read from that buffer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using JetBrains.Annotations;
namespace Renvolia.Web.Hosting
{
	/// <summary>Content provider powered by a ZIP Archive</summary>
	public class ZipArchiveContentProvider : ArchiveContentProviderBase
	{

		/// <summary>Content provider backed by a zip archive</summary>
		/// <param name="name">Name of the archive</param>
		/// <param name="source">Stream that contains the archive</param>
		/// <param name="prefetchInMemory">Preload content of some resources in memory</param>
		/// <param name="maxCachedSize">Maximum size in bytes of resources that can be prefetched in memory. If <see langword="null"/>, use default value.</param>
		/// <param name="etagAlgorithm">Algorithm used to calculate separate ETAGs for Head and Body</param>
		public ZipArchiveContentProvider([NotNull] string name, [NotNull] Func<Stream> source, bool prefetchInMemory, int? maxCachedSize, [CanBeNull] Func<string, long?, DateTime?, int?, string> etagAlgorithm = null) : base($@"$:\{name}\", etagAlgorithm)
		{
			// The base path becomes "$:\name\", so name "site" gives "$:\site\", which ends in the
			// separator the base expects.
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(source, nameof(source));

			this.Source = source;
			this.PrefetchInMemory = prefetchInMemory;
			this.MaxCachedSize = maxCachedSize;
		}

		public static ZipArchiveContentProvider FromEmbeddedFile<TBeacon>(string name, string embeddedPath, bool prefetchInMemory, int? maxCachedSize, Func<string, long?, DateTime?, int?, string> etagAlgorithm = null)
		{
			Contract.NotNull(embeddedPath, nameof(embeddedPath));

			var fullPath = typeof(TBeacon).Namespace + "." + embeddedPath;
			return new ZipArchiveContentProvider(name, () => typeof(TBeacon).Assembly.GetManifestResourceStream(fullPath), prefetchInMemory, maxCachedSize, etagAlgorithm);
		}

        public Func<Stream> Source { get; }

        public bool PrefetchInMemory { get; }

        public int? MaxCachedSize { get; }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
	        try
	        {
		        base.Dispose(disposing);
	        }
	        finally
	        {
		        // Clearing the buffer in finally drops it even when base disposal throws.
		        this.m_inMemory = default;
	        }
        }

        protected override async Task<Metadata[]> RetrieveMetadataFromArchive()
		{
			ZipArchive za = null;
			try
			{
				if (this.PrefetchInMemory)
				{
					if (this.m_inMemory.Array == null)
					{
						// The buffer is sized from the stream's length, and the checked cast
						// throws for archives over int.MaxValue bytes.
						using (var fs = this.Source())
						using (var ms = new MemoryStream(checked((int)fs.Length)))
						{
							await fs.CopyToAsync(ms);
							this.m_inMemory = ms.ToSlice();
						}
					}
					za = new ZipArchive(new MemoryStream(this.m_inMemory.Array, this.m_inMemory.Offset, this.m_inMemory.Count));
				}
				else
				{
					za = new ZipArchive(this.Source());
				}

				// ToArray runs the projection before the finally block disposes the archive, while
				// the entries can still be read. No CRC is passed, so the default ETag uses name,
				// size and date.
				return za.Entries.Select(entry =>
					new Metadata(
						this,
						MapRelativePathToVirtualPath(entry.FullName),
						entry.FullName,
						ShouldPrefetch(entry),
						entry.Length,
						entry.LastWriteTime.UtcDateTime,
						null
					)
				).ToArray();
			}
			finally
			{
				za?.Dispose();
			}
		}

		protected virtual bool ShouldPrefetch(ZipArchiveEntry entry)
		{
			// Without a size limit nothing is prefetched. With a limit of 65536, a 40000-byte
			// entry qualifies and a 70000-byte one does not.
			if (this.MaxCachedSize.HasValue)
			{
				return entry.Length <= this.MaxCachedSize.Value;
			}
			return false;
		}

		protected override Stream RetrieveResourceStreamFromArchive(Metadata data)
		{
			ZipArchive za = null;
			try
			{
				if (this.m_inMemory.Array != null)
				{
					za = new ZipArchive(new MemoryStream(this.m_inMemory.Array, this.m_inMemory.Offset, this.m_inMemory.Count));
				}
				else
				{
					za = new ZipArchive(this.Source());
				}

				var entry = za.GetEntry(data.ResourceName);
				if (entry == null)
				{
					throw new FileNotFoundException("The specified resource was not found in this archive resource pack");
				}

				// On success the archive goes to the wrapper along with the entry stream instead
				// of being disposed, since that stream reads from it.
				return new WrapperStream(entry.Open(), StreamClosingMode.CloseUnderlying, za);
			}
			catch (Exception)
			{
				// Only a failed lookup or open disposes the archive here.
				za?.Dispose();
				throw;
			}
		}

        private Slice m_inMemory;

	}

}
