using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Web.Hosting
{

	/// <summary>Serves content files from a physical folder on disk</summary>
	[PublicAPI]
	public sealed class VirtualPathContentProvider : ContentProviderBase
	{

		/// <summary>Create a new Virtual Path content provider</summary>
		/// <param name="physicalPath">Physical folder on disk</param>
		/// <param name="etagAlgorithm">Optional algorithm that generate the ETag associated with each file</param>
		/// <param name="allowedPath">Optional list of physical paths that are allowed (only children files will be served)</param>
		public VirtualPathContentProvider(string physicalPath, Func<FileInfo, string>? etagAlgorithm = null, IEnumerable<string>? allowedPath = null)
		{
			Contract.NotNull(physicalPath);

			this.PhysicalPath = physicalPath;
			// When no ETag algorithm is given, ComputeFileETag is used, so ETagAlgorithm is never
			// null.
			this.ETagAlgorithm = etagAlgorithm ?? ComputeFileETag;
			this.AllowedPath = [ ];

			if (allowedPath != null)
			{ // sanitize them
				// Allowed paths are mapped to physical paths under PhysicalPath, so they can be
				// compared directly with mapped request paths.
				AllowOnly(allowedPath);
			}

		}

		/// <summary>
		/// GetFullPath resolves a relative path against the process's current directory, so the
		/// stored PhysicalPath is always absolute.
		/// </summary>
		public static VirtualPathContentProvider Create(string path)
		{ // convert to physical path first, to help with debugging !
			return new VirtualPathContentProvider(System.IO.Path.GetFullPath(path));
		}

		public Func<FileInfo, string> ETagAlgorithm { get; }

		public List<string> AllowedPath { get; set; }

		/// <summary>
		/// Replaces the whole allow list rather than adding to it, and returns this so calls can be
		/// chained.
		/// </summary>
		public VirtualPathContentProvider AllowOnly(IEnumerable<string> allowedPaths)
		{
			Contract.NotNull(allowedPaths);
			// The list is cleared first, so a second call replaces the first list instead of
			// merging with it.
			AllowedPath.Clear();
			foreach (var path in allowedPaths)
			{
				AllowedPath.Add(VirtualPathUtility.ToPhysical(path, this.PhysicalPath));
			}
			return this;
		}

		/// <inheritdoc />
		protected override bool InternalHasContent(string virtualPath, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var physicalPath = VirtualPathUtility.ToPhysical(virtualPath, this.PhysicalPath);
			// A denied path is reported exactly like a missing file, so callers cannot tell the
			// two cases apart.
			if (!PathIsAllowed(physicalPath))
			{ // hard fail
				return false;
			}

			return File.Exists(physicalPath);
		}

		/// <inheritdoc />
		protected override IDspContentMetadata? InternalGetContent(string virtualPath, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			var physicalPath = VirtualPathUtility.ToPhysical(virtualPath, this.PhysicalPath);
			if (!PathIsAllowed(physicalPath))
			{ // hard fail
				return null;
			}

			var fi = new FileInfo(physicalPath);
			if (!fi.Exists)
			{
				return null;
			}

			return new Metadata(this, fi, virtualPath);
		}

		/// <summary>
		/// An empty or null list allows every path. Otherwise the path must equal one of the
		/// entries or lie beneath it, using a case-sensitive ordinal comparison, so "C:\Site" does not match
		/// "c:\site\a.css".
		/// </summary>
		private bool PathIsAllowed(string physical)
		{
			var filter = this.AllowedPath;
			if (filter == null || filter.Count == 0)
			{ // no filter
				return true;
			}

			foreach (string prefix in this.AllowedPath)
			{
				if (physical.StartsWith(prefix, StringComparison.Ordinal)
					&& (physical.Length == prefix.Length
						|| prefix.EndsWith(Path.DirectorySeparatorChar.ToString()) || prefix.EndsWith(Path.AltDirectorySeparatorChar.ToString())
						|| physical[prefix.Length] == Path.DirectorySeparatorChar || physical[prefix.Length] == Path.AltDirectorySeparatorChar))
				{
					return true;
				}
			}
			return false;
		}

		[DebuggerDisplay("VirtualPath={VirtualPath}, Size={Size}")]
		private sealed class Metadata : IDspContentMetadata
		{

			internal Metadata(VirtualPathContentProvider provider, FileInfo info, string virtualPath)
			{
				this.Provider = provider;
				this.Info = info;
				this.VirtualPath = virtualPath;
			}

			private VirtualPathContentProvider Provider { get; }

			private FileInfo Info { get; }

			public string VirtualPath { get; }

			public string Name => this.Info.Name;

			public DspResourceType Type => DspResourceType.File;

			public string PhysicalPath => this.Info.FullName;

			public string ContentType => MimeType.GuessFromUri(this.Info.Name);

			public long? Size => this.Info.Exists ? this.Info.Length : null;

			public DateTime? LastModifiedUtc => this.Info.Exists ? this.Info.LastWriteTimeUtc : null;

			public TimeSpan? Expiration => null;

			public string? ETag => this.Provider.ETagAlgorithm(this.Info);

			public bool Static => false;

			public bool InMemory => false;

			/// <summary>
			/// Content is never held in memory here, so callers must fall back to Open or
			/// OpenAsync.
			/// </summary>
			public bool TryReadAllBytes(out Slice bytes)
			{
				bytes = default;
				return false;
			}

			public Stream Open(CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();
				if (!this.Info.Exists)
				{
					throw new FileNotFoundException("File not found", this.Info.FullName);
				}
				// FileShare.Read lets other readers open the file at the same time, but writers
				// are refused while this stream is open.
				return File.Open(this.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}

			public Task<Stream> OpenAsync(CancellationToken ct)
			{
				if (!this.Info.Exists)
				{
					// A missing file yields a faulted task instead of a synchronous throw.
					return Task.FromException<Stream>(new FileNotFoundException("File not found", this.Info.FullName));
				}
				// The file is opened synchronously, so the returned task is already complete.
				return Task.FromResult((Stream) File.Open(this.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read));
			}
		}
	}

}
