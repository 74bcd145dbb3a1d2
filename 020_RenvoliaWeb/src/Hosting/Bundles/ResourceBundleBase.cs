/*
 * Builds one compiled resource from an ordered list of files, each served by a content provider,
 * and keeps the result in memory. AddFile and AddFiles append to Items and clear both the per-file
 * metadata and the compiled result. GetContentAsync reuses the compiled result while every
 * component still validates against its provider. Otherwise it calls CompileAsync, which fetches
 * each file, records its ETag and timestamp in the shared Components array, and passes the fetched
 * list to the subclass's InternalCompileAsync to write the output. The output bytes get an ETag
 * computed from their content and are wrapped in an in-memory content object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;

namespace Renvolia.Web.Hosting.Bundles
{

	[DebuggerDisplay("Path={Path}, ContentType={ContentType}, Items={Items.Count}")]
	public abstract class ResourceBundleBase : IDspContentBundle
	{

		/// <summary>
		/// Name, path and provider must be non-null, while contentType is stored as given. The
		/// provider is the default for any file added without its own.
		/// </summary>
		protected ResourceBundleBase(string name, string path, string contentType, IDspContentProvider provider)
		{
			Contract.NotNull(name, nameof(name));
			Contract.NotNull(path, nameof(path));
			Contract.NotNull(provider, nameof(provider));

			this.Name = name;
			this.Path = path;
			this.Provider = provider;
			this.ContentType = contentType;
			// Items is the ordered list of registered files, and Components is rebuilt from it on
			// demand.
			this.Items = new List<BundleItem>();
		}

		public string Name { get; private set; }

		public DspResourceType Type => DspResourceType.Bundle;

		public string Path { get; private set; }

		public string ContentType { get; private set; }

		/// <summary>UTC timestamp of the latest rebuild of the bundle</summary>
		public DateTime? LastCompilationUtc { get; private set; }

		public IDspContentProvider Provider { get; }

		protected List<BundleItem> Items { get; }

		/// <summary>
		/// Metadata array matched to Items by index. GetComponents creates it and
		/// ResolveComponentsMetadata updates its entries in place; null means it must be rebuilt.
		/// </summary>
		protected BundleItemMetadata[] Components { get; private set;} // caches les métadata pour pas devoir les lire de la DB a chaque fois

		/// <summary>
		/// Last compiled output; null forces a recompile on the next GetContentAsync.
		/// </summary>
		protected CompiledBundleContent CachedResult { get; private set; }

		/// <summary>Expiration window of the compiled result of this bundle</summary>
		public TimeSpan? Expiration { get; set; }

		#region Configuration...

		/// <summary>Add an extra file to this bundle</summary>
		/// <param name="virtualPath">Relative path of the file to include</param>
		/// <param name="customProvider">Optional: alternative content provider used to get this file (if belonging to another web app)</param>
		public void AddFile(string virtualPath, IDspContentProvider  customProvider = null)
		{
			// GetComponents takes the same lock when it builds the metadata array, so it sees
			// Items either before or after this add, never halfway.
			lock(this)
			{
				this.Items.Add(new BundleItem(virtualPath, customProvider ?? this.Provider));
				// Clearing the metadata and the compiled result makes the next request rebuild
				// both from the new Items.
				InvalidateContent();
			}
		}

		/// <summary>Add multiple files to this bundle</summary>
		/// <param name="virtualPaths">Relative paths of the files to include</param>
		/// <param name="customProvider">Optional: alternative content provider used to get these files (if belonging to another web app)</param>
		public void AddFiles(IEnumerable<string> virtualPaths, IDspContentProvider customProvider = null)
		{
			lock (this)
			{
				// One provider is shared by every path of this call; without one, the bundle's
				// default provider is used.
				customProvider = customProvider ?? this.Provider;
				// AddRange enumerates the Select inside the lock, so a null virtualPaths throws
				// here before anything is invalidated.
				this.Items.AddRange(virtualPaths.Select(path => new BundleItem(path, customProvider)));
				InvalidateContent();
			}
		}

		public void AddFiles(params string[] virtualPaths)
		{
			// Passing null lets the bundle's default provider serve every path.
			AddFiles(virtualPaths, null);
		}

		#endregion

		[DebuggerDisplay("VirtualPath={VirtualPath}")]
		protected struct BundleItem
		{
			public readonly string VirtualPath;
			public readonly IDspContentProvider Provider;

			public BundleItem(string virtualPath, IDspContentProvider customProvider)
			{
				this.VirtualPath = virtualPath;
				this.Provider = customProvider;
			}

		}

		[DebuggerDisplay("VirtualPath={this.VirtualPath}, NotFound={NotFound}, LastRetrievedUtc={LastRetrievedUtc}, ETag={ETag}")]
		protected struct BundleItemMetadata
		{

			public string VirtualPath;
			public bool NotFound;
			public DateTime LastRetrievedUtc;
			public string ETag;
			public IDspContentProvider Provider;

			/// <summary>
			/// A new entry starts as NotFound with no ETag and the minimum timestamp, so
			/// RevalidateComponents treats it as stale until it has been fetched once.
			/// </summary>
			public BundleItemMetadata(string path, IDspContentProvider provider)
			{
				this.VirtualPath = path;
				this.NotFound = true;
				this.ETag = null;
				this.LastRetrievedUtc = DateTime.MinValue;
				this.Provider = provider;
			}

			/// <summary>
			/// Builds an entry marked as found, holding the content's ETag and the current UTC time
			/// as retrieval time.
			/// </summary>
			public BundleItemMetadata(IDspContentMetadata content, IDspContentProvider provider)
			{
				this.VirtualPath = content.VirtualPath;
				this.NotFound = false;
				this.ETag = content.ETag;
				this.LastRetrievedUtc = DateTime.UtcNow;
				this.Provider = provider;
			}
		}

		public IReadOnlyList<string> EnumerateFiles()
		{
			lock(this)
			{
				// Returns a copy, so callers can enumerate it while other threads add files.
				return this.Items.Select(item => item.VirtualPath).ToList();
			}
		}

		public async Task<IDspContentMetadata> GetContentAsync(bool rebuild, CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();

			// With rebuild set, the cache is ignored and the bundle is always recompiled.
			var cached = rebuild ? null : CachedResult;

			if (cached != null) // on a un résultat en cache
			{ // on check quand même si les composants n'ont pas changés d'heures entre temps

				// A cached result is still checked against every provider. Any missing or changed
				// component drops the cache so that the code below recompiles.
				if (!RevalidateComponents(cancellationToken))
				{ // un des composants a changé
					cached = null;
					this.CachedResult = null;
				}
			}

			if (cached == null)
			{ // on va tout ramener, concatener

				// Compiling refetches every component, which also refreshes the ETags and
				// timestamps that later revalidation compares against.
				var buffer = await CompileAsync(cancellationToken).ConfigureAwait(false);

				cancellationToken.ThrowIfCancellationRequested();

				// The ETag is derived from the compiled bytes, so it changes whenever the output
				// changes.
				var etag = ContentProviderBase.ComputeBinaryEtag(buffer);

				cached = new CompiledBundleContent
				{
					Name = Name,
					VirtualPath = Path,
					LastModifiedUtc = DateTime.UtcNow,
					Expiration = Expiration,
					ETag = etag,
					ContentType = ContentType,
					Size = buffer.Count,
					Static = false,
					Data = buffer
				};

				this.LastCompilationUtc = DateTime.UtcNow;
				// Later calls reuse this result for as long as RevalidateComponents returns true.
				this.CachedResult = cached;
			}

			if (cached == null) throw new InvalidOperationException("An unexpected error occurred while generating bundle " + this.Name + " : nothing to return");

			return cached;
		}

		/// <summary>
		/// In-memory result handed to callers. It is never static and has no physical path.
		/// </summary>
		protected class CompiledBundleContent : IDspContentMetadata
		{
			public string Name { get; set; }

			public DspResourceType Type => DspResourceType.File;

			public string VirtualPath { get; set; }

			public string PhysicalPath => null;

			public DateTime? LastModifiedUtc { get; set; }

			public TimeSpan? Expiration { get; set; }

			public string ETag { get; set; }

			public string ContentType { get; set; }

			public long? Size { get; set; }

			public bool Static { get; set; }

			public Slice Data { get; set; }

			public bool InMemory => true;

			public bool TryReadAllBytes(out Slice bytes)
			{
				bytes = this.Data;
				// Returns false when Data has no backing array, as with a default Slice.
				return bytes.Array != null;
			}

			public Stream Open(CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();

				var data = this.Data;
				if (data.Array == null) throw new InvalidOperationException("Bundle is empty");

				// Read-only stream over the compiled buffer. publiclyVisible lets readers get the
				// underlying array through GetBuffer.
				return new MemoryStream(data.Array, 0, data.Count, writable: false, publiclyVisible: true);
			}

			public Task<Stream> OpenAsync(CancellationToken ct)
			{
				// A cancelled token gives a cancelled task instead of throwing synchronously.
				if (ct.IsCancellationRequested) return Task.FromCanceled<Stream>(ct);
				return Task.FromResult(Open(ct));
			}
		}

		/// <summary>
		/// Subclasses write the combined output to the stream. The components arrive already
		/// fetched, in the order the files were added.
		/// </summary>
		protected abstract Task InternalCompileAsync(IEnumerable<IDspContentMetadata> components, MemoryStream output, CancellationToken cancellationToken);

		/// <summary>
		/// Called under the instance lock by AddFile and AddFiles. An override can clear its own
		/// caches too.
		/// </summary>
		protected virtual void InvalidateContent()
		{
			this.Components = null;
			this.CachedResult = null;
		}

		public async Task<Slice> CompileAsync(CancellationToken ct = default(CancellationToken))
		{
			// Throws InvalidOperationException listing every missing path before any output is
			// written.
			var components = ResolveComponentsMetadata(ct);
			using (var ms = new MemoryStream(4096))
			{
				await InternalCompileAsync(components, ms, ct).ConfigureAwait(false);
				return ms.ToSlice();
			}
		}

		/// <summary>
		/// Double-checked lazy build: the unlocked read is the fast path, and the second read under
		/// the lock stops two threads from each building an array. Every fresh entry is NotFound,
		/// so it fails revalidation until it is resolved.
		/// </summary>
		protected BundleItemMetadata[] GetComponents()
		{
			var components = this.Components;
			if (components == null)
			{
				lock(this)
				{
					components = this.Components;
					if (components == null)
					{
						components = new BundleItemMetadata[this.Items.Count];
						for (int i = 0; i < components.Length; i++)
						{
							components[i] = new BundleItemMetadata(this.Items[i].VirtualPath, this.Items[i].Provider);
						}
						this.Components = components;
					}
				}
			}
			return components;
		}

		/// <summary>
		/// Returns false at the first component that is marked not found or that its provider no
		/// longer accepts for the stored ETag and retrieval time. An empty bundle returns true.
		/// </summary>
		internal bool RevalidateComponents(CancellationToken ct)
		{
			var components = this.GetComponents();

			foreach(var comp in components)
			{
				if (comp.NotFound) return false;

				if (!comp.Provider.ValidateContentCache(comp.VirtualPath, comp.LastRetrievedUtc, comp.ETag, ct))
				{ // un des composants a changé
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Fetches every component in order and writes the results straight into the array elements
		/// of the shared Components array. Writing into the elements updates the array itself,
		/// because BundleItemMetadata is a struct.
		/// </summary>
		internal List<IDspContentMetadata> ResolveComponentsMetadata(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();

			var now = DateTime.UtcNow;
			var components = this.GetComponents();

			var list = new List<IDspContentMetadata>(components.Length);

			List<string> missing = null;

			// on refetch tout nos morceaux
			for(int i = 0; i < components.Length; i++)
			{
				cancellationToken.ThrowIfCancellationRequested();

				string path = components[i].VirtualPath;

				var res = components[i].Provider.GetContent(path, cancellationToken);
				if (res == null)
				{
					components[i].NotFound = true;

					if (missing == null) missing = new List<string>();
					missing.Add(path);
				}
				else
				{
					// When the provider gives no last-modified time, the fetch time is used
					// instead.
					components[i].LastRetrievedUtc = res.LastModifiedUtc ?? now;
					components[i].ETag = res.ETag;
					components[i].NotFound = false;
				}

				// Null results are added too, so positions in the list stay aligned with
				// components. The throw below stops such a list from being returned.
				list.Add(res);
			}

			if (missing != null)
			{
				// For example, missing a.js and b.js in bundle X gives "...from bundle 'X' :
				// 'a.js', 'b.js'".
				throw new InvalidOperationException("The following components are missing from bundle '" + this.Name + "' : '" + String.Join("', '", missing) + "'");
			}

			return list;
		}


	}

}
