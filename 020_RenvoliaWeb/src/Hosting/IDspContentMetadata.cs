namespace Renvolia.Web.Hosting
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>A resource found by a content provider: what the server needs to answer and cache it</summary>
	public interface IDspContentMetadata
	{
		string Name { get; }

		DspResourceType Type { get; }

		string VirtualPath { get; }

		/// <summary>Path of the file on disk, or null if the resource is not a file</summary>
		string PhysicalPath { get; }

		DateTime? LastModifiedUtc { get; }

		/// <summary>How long clients may keep the resource, or null for the server's default</summary>
		TimeSpan? Expiration { get; }

		string ETag { get; }

		string ContentType { get; }

		long? Size { get; }

		/// <summary>True if the resource never changes while the server runs</summary>
		bool Static { get; }

		/// <summary>True if the bytes are held in memory, so TryReadAllBytes succeeds</summary>
		bool InMemory { get; }

		bool TryReadAllBytes(out Slice bytes);

		Stream Open(CancellationToken ct);

		Task<Stream> OpenAsync(CancellationToken ct);
	}

}
