namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	/// <summary>Content provider that exposes embedded resources in an assembly</summary>
	public class EmbeddedResourceContentProvider : ContentProviderBase
	{
		/// <summary>
		/// Resource names are listed once, here. Resources matching the prefix are stored with the
		/// prefix stripped, and the filter sees those stripped names.
		/// </summary>
		public EmbeddedResourceContentProvider([NotNull] string baseName, [NotNull] Assembly assembly, [CanBeNull] Func<string, string> etagAlgorithm = null, [CanBeNull] Func<string, bool> ressourcesFilter = null)
		{
			Contract.NotNullOrEmpty(baseName, nameof(baseName));
			Contract.NotNull(assembly, nameof(assembly));

			this.BaseName = baseName;
			this.Assembly = assembly;
			this.PhysicalPath = "$:\\" + baseName + "\\";

			// Forcing a trailing dot keeps "App" from matching "AppX.file". With baseName
			// "App.Web", the resource "App.Web.index.html" is stored as "index.html".
			string prefix = baseName[baseName.Length - 1] == '.' ? baseName : baseName + ".";

			// pre-compute all names inside the assembly
			this.NamePrefix = prefix;
			this.MetadataCache = new ConcurrentDictionary<string, Metadata>(StringComparer.Ordinal);

			var ver = KTL.GetAssemblyFileVersion(assembly);
			// Tags carry the assembly file version, so a resource's tag changes when that version
			// changes.
			this.ETagSuffix = "-" + ver.ToString().GetHashCode().ToString("x");
			// The default algorithm hashes the resource name, not its bytes. Changed content keeps
			// its tag unless the file version changes.
			this.ETagAlgorithm = etagAlgorithm ?? ComputeETag;

			var cache = new HashSet<string>(StringComparer.Ordinal);
			var found = assembly.GetManifestResourceNames()
				.Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
				.Select(name => name.Substring(prefix.Length));
			if (ressourcesFilter != null)
			{
				found = found.Where(ressourcesFilter);
			}
			foreach (var name in found)
			{
				cache.Add(name);
			}
			this.NameCache = cache;
		}

		/// <summary>Create in instance of the <see cref="EmbeddedResourceContentProvider"/> class</summary>
		/// <param name="baseName">Prefix used to lookup resources in the assembly. Every resource name will be '{baseName}{resource}'</param>
		/// <param name="assembly">Assembly that contains the resources</param>
		/// <returns>Content provider for this assemly</returns>
		public static EmbeddedResourceContentProvider Create(string baseName, [NotNull] Assembly assembly)
		{
			return new EmbeddedResourceContentProvider(baseName, assembly, null, null);
		}

		/// <summary>Create in instance of the <see cref="EmbeddedResourceContentProvider"/> class</summary>
		/// <param name="baseName">Prefix used to lookup resources in the assembly. Every resource name will be '{baseName}{resource}'</param>
		/// <param name="beaconType">Any type that lives in the assembly that contains the resources</param>
		/// <returns>Content provider for the assembly the type lives in</returns>
		public static EmbeddedResourceContentProvider Create(string baseName, [NotNull] Type beaconType)
		{
			return new EmbeddedResourceContentProvider(baseName, beaconType.Assembly, null, null);
		}

		public string BaseName { get; }

		public Assembly Assembly { get; }

		public Func<string, string> ETagAlgorithm { get; }

		private HashSet<string> NameCache { get; }

		private ConcurrentDictionary<string, Metadata> MetadataCache { get; }

		private string NamePrefix { get; }

		private string ETagSuffix { get; }

		/// <summary>Opens a stream over an embedded resource</summary>
		/// <param name="resourceName">Embedded resource name</param>
		/// <returns>Stream over the resource data</returns>
		protected virtual Stream GetResourceStream(string resourceName)
		{
			return this.Assembly.GetManifestResourceStream(this.NamePrefix + resourceName);
		}

		/// <summary>Compute the embedded ressource's name from its virtual path</summary>
		/// <returns>
		/// "/path/nested/file.ext" => "path.nested.file.ext"
		/// "/path/nested/file" => "path.nested.file"
		/// "/path/nested/" => "path.nested"
		/// "/file" => "file"
		/// </returns>
		private static string GetResourceNameFromPath(string virtualPath)
		{
			// remove app root
			string name = VirtualPathUtility.UnpackPathFolder(virtualPath, out string extension);
			if (name.Length > 1)
			{ // remove leading slash
				// In the folder part, '/' becomes '.' and '-' becomes '_'. The extension is
				// appended unchanged.
				name = name.Substring(2).Replace('/', '.').Replace('-', '_');
				return name + "." + extension;
			}
			else
			{
				return extension;
			}
		}

		protected override bool InternalHasContent(string virtualPath, CancellationToken ct)
		{
			string name = GetResourceNameFromPath(virtualPath);
			// Checks only the precomputed name set, without touching the assembly.
			return this.NameCache.Contains(name);
		}

		protected override IDspContentMetadata InternalGetContent(string virtualPath, CancellationToken ct) => GetEmbeddedContent(virtualPath);

		protected Metadata GetEmbeddedContent([NotNull] string virtualPath)
		{
			string name = GetResourceNameFromPath(virtualPath);

			// Concurrent callers may each build a Metadata. TryAdd keeps the first, and the other
			// is still returned to its own caller.
			if (this.MetadataCache.TryGetValue(name, out var metadata))
			{
				return metadata;
			}

			if (!this.NameCache.Contains(name))
			{ // no such resource
				return null;
			}

			// The stream is opened here to read its Length. It is then kept for the first reader
			// instead of being discarded.
			var stream = GetResourceStream(name);

			metadata = new Metadata(this, virtualPath, name, stream);
			this.MetadataCache.TryAdd(name, metadata);

			return metadata;
		}

		public string ComputeETag(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			return "\"" + name.GetHashCode().ToString("x") + this.ETagSuffix + "\"";
		}

		/// <summary>
		/// Describes one embedded resource. Size and ETag are fixed when the entry is first cached.
		/// </summary>
		[DebuggerDisplay("Name={" + nameof(Name) + "}, Size={" + nameof(Size) + "}, ContentType={" + nameof(ContentType) + "}")]
		protected sealed class Metadata : IDspContentMetadata
		{

			public Metadata(EmbeddedResourceContentProvider provider, string virtualPath, string resourceName, Stream stream)
			{
				this.Provider = provider;
				this.ResourceName = resourceName;
				this.VirtualPath = virtualPath;
				this.PhysicalPath = provider.PhysicalPath + resourceName;
				this.Name = Path.GetFileName(virtualPath);
				this.Size = stream.Length;
				this.ContentType = MimeType.GuessFromUri(this.Name);
				this.ETag = provider.ETagAlgorithm(resourceName);
				m_cachedStream = stream;
			}

			public EmbeddedResourceContentProvider Provider { get; }

			public string ResourceName { get;  }

			public string Name { get; }

			public DspResourceType Type => DspResourceType.File;

			public string VirtualPath { get; }

			public string PhysicalPath { get; }

			public string ContentType { get; }

			public long? Size { get; }

			public DateTime? LastModifiedUtc => null;

			public TimeSpan? Expiration => null;

			public string ETag { get; }

			/// <summary>
			/// Always static, so ValidateContentCache accepts any cached copy of an embedded
			/// resource.
			/// </summary>
			public bool Static { get { return true; } }

			private Stream m_cachedStream;

			private Stream GetStream()
			{
				// Exchange hands the cached stream to exactly one caller. Every later call opens a
				// fresh stream. Each caller owns and disposes the stream it gets.
				var stream = Interlocked.Exchange(ref m_cachedStream, null);
				if (stream != null) return stream;

				// stream already consumed, abort and reload it from the assembly
				return this.Provider.GetResourceStream(ResourceName);
			}

			public bool InMemory { get { return true; } }

			public bool TryReadAllBytes(out Slice bytes)
			{
				using (var stream = GetStream())
				{
					// checked throws OverflowException for resources longer than int.MaxValue.
					var length = checked((int) stream.Length);
					var data = new byte[length];
					// A single Read is used. A short read reports failure rather than partial
					// data, and ReadAllBytes turns that into EndOfStreamException.
					if (stream.Read(data, 0, length) != data.Length)
					{
						bytes = default(Slice);
						return false;
					}
					bytes = data.AsSlice(0, length);
					return true;
				}
			}

			public Slice ReadAllBytes()
			{
				if (!TryReadAllBytes(out var bytes))
				{
					throw new EndOfStreamException("Failed to read embedded resource");
				}
				return bytes;
			}

			public string ReadAllText(Encoding encoding)
			{
				using (var stream = GetStream())
				{
					using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
					{
						return reader.ReadToEnd();
					}
				}
			}

			public Stream Open(CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();
				return GetStream();
			}

			public Task<Stream> OpenAsync(CancellationToken ct)
			{
				if (ct.IsCancellationRequested) return Task.FromCanceled<Stream>(ct);
				return Task.FromResult(GetStream());
			}
		}
	}

}
