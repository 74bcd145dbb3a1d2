/*
 * An in-memory content provider keeps a dictionary from virtual path to content metadata, filled
 * by the AddContent overloads and looked up by the base class through InternalHasContent and
 * InternalGetContent. The byte-array and text overloads end in the slice overload, which builds a
 * private Metadata item. It fills in content type, ETag, modification date and expiration from the
 * provider's settings when they are not given. Adding to an existing path replaces the earlier
 * entry.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	public sealed class MemoryContentProvider : ContentProviderBase
	{

		public MemoryContentProvider([CanBeNull] Func<Slice, string> etagAlgorithm = null, DateTime? defaultModifiedUtc = null)
		{
			// Keys are compared ordinally and stored exactly as given, so paths that differ only
			// in case are separate entries.
			this.Contents = new Dictionary<string, IDspContentMetadata>(StringComparer.Ordinal);
			this.ETagAlgorithm = etagAlgorithm ?? ComputeBinaryEtag;
			this.DefaultModifiedUtc = defaultModifiedUtc;
		}

		internal IDictionary<string, IDspContentMetadata> Contents { get;  }

		public Func<Slice, string> ETagAlgorithm { get;  }

		public DateTime? DefaultModifiedUtc { get; }

		/// <summary>
		/// This is read when each item is added, so setting it later leaves existing items
		/// unchanged.
		/// </summary>
		public TimeSpan? DefaultExpiration { get; set; }

		public void AddContent([NotNull] string virtualPath, [NotNull] byte[] data, [CanBeNull] string contentType = null, [CanBeNull] string etag = null, DateTime? lastModidifedUtc = null, bool? canChange = null, TimeSpan? expiration = null)
		{
			Contract.NotNull(data, nameof(data));
			AddContent(virtualPath, data.AsSlice(), contentType, etag, lastModidifedUtc, canChange, expiration);
		}

		public void AddContent([NotNull] string virtualPath, Slice data, [CanBeNull] string contentType = null, [CanBeNull] string etag = null, DateTime? lastModidifedUtc = null, bool? canChange = null, TimeSpan? expiration = null)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));
			Contract.NotNull(data.Array, nameof(data));

			if (!VirtualPathUtility.IsApplicationRelativePath(virtualPath)) throw new ArgumentException("Path must be relative to the application", nameof(virtualPath));
			// An explicit ETag must already be quoted, because ValidateContentCache in the base
			// class quotes a client's unquoted ETag before comparing it with this stored value.
			if (!string.IsNullOrEmpty(etag))
			{
				if (!etag.StartsWith("\"", StringComparison.Ordinal) || !etag.EndsWith("\"", StringComparison.Ordinal)) throw new ArgumentException("Etag must starts and end with a double-quote", nameof(etag));
			}

			// When canChange is null or false the item is Static, which the base
			// ValidateContentCache treats as always fresh. Only canChange true makes it compare
			// ETags or dates. Without an etag argument, the ETag comes from ETagAlgorithm over the
			// bytes, by default ComputeBinaryEtag.
			var item = new Metadata(data, Path.GetFileName(virtualPath))
			{
				VirtualPath = virtualPath,
				PhysicalPath = null,
				Size = data.Count,
				ContentType = contentType ?? MimeType.GuessFromUri(virtualPath),
				LastModifiedUtc = lastModidifedUtc ?? this.DefaultModifiedUtc,
				Expiration = expiration ?? this.DefaultExpiration,
				ETag = etag ?? this.ETagAlgorithm(data),
				Static = !canChange.GetValueOrDefault()
			};

			this.Contents[virtualPath] = item;
		}

		public void AddContent([NotNull] string virtualPath, string text, string contentType = null, Encoding encoding = null, string etag = null, DateTime? lastModidifedUtc = null, bool? canChange = null)
		{
			var data = (encoding ?? Encoding.UTF8).GetBytes(text).AsSlice();
			AddContent(virtualPath, data, contentType, etag, lastModidifedUtc, canChange, null);
		}

		public void AddContent([NotNull] string virtualPath, IDspContentMetadata content)
		{
			Contract.NotNull(virtualPath, nameof(virtualPath));
			Contract.NotNull(content, nameof(content));

			// Stores the given metadata as is, without the application-relative path check that
			// the other overloads make.
			this.Contents[virtualPath] = content;
		}

		protected override bool InternalHasContent(string virtualPath, CancellationToken ct)
		{
			return this.Contents.ContainsKey(virtualPath);
		}

		protected override IDspContentMetadata InternalGetContent(string virtualPath, CancellationToken ct)
		{
			return this.Contents.TryGetValue(virtualPath, out var content) ? content : null;
		}

		[DebuggerDisplay("VirtualPath={" + nameof(VirtualPath) + "}, Size={" + nameof(Size) + "}, ContentType={" + nameof(ContentType) + "}")]
		private sealed class Metadata : IDspContentMetadata
		{

			public Metadata(Slice data, string name)
			{
				Data = data;
				Name = name;
			}

			private Slice Data { get; }

			public string Name { get; }

			public DspResourceType Type => DspResourceType.File;

			public string VirtualPath { get; internal set; }

			public string PhysicalPath { get; internal set; }

			public DateTime? LastModifiedUtc { get; internal set; }

			public TimeSpan? Expiration { get; internal set; }

			public string ETag { get; internal set; }

			public string ContentType { get; internal set; }

			public long? Size { get; internal set; }

			public bool Static { get; internal set; }

			public bool InMemory { get { return true; } }

			public bool TryReadAllBytes(out Slice bytes)
			{
				bytes = this.Data;
				// Items built by AddContent always have a non-null array, because the slice
				// overload rejects a null one, so this returns true for them.
				return bytes.Array != null;
			}

			public Stream Open(CancellationToken ct)
			{
				ct.ThrowIfCancellationRequested();
				var data = this.Data;
				// Each call returns a new read-only stream over the same slice, so the item can be
				// opened any number of times.
				return new MemoryStream(data.Array, data.Offset, data.Count, writable: false, publiclyVisible: true);
			}

			public Task<Stream> OpenAsync(CancellationToken ct)
			{
				if (ct.IsCancellationRequested) return Task.FromCanceled<Stream>(ct);
				return Task.FromResult(Open(ct));
			}
		}

	}

}
