namespace Renvolia.Web.Hosting
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Source of the static resources of a web application (files, embedded resources, archives, memory)</summary>
	public interface IDspContentProvider
	{
		bool HasContent(string virtualPath, CancellationToken ct);

		/// <summary>The resource at the path, or null if there is none</summary>
		IDspContentMetadata GetContent(string virtualPath, CancellationToken ct);

		/// <summary>Returns true if a copy retrieved at that date with that ETag is still current</summary>
		bool ValidateContentCache(string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct);

		Task<bool> HasContentAsync(string virtualPath, CancellationToken ct);

		Task<IDspContentMetadata> GetContentAsync(string virtualPath, CancellationToken ct);

		Task<bool> ValidateContentCacheAsync(string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct);

		/// <summary>Root folder on disk, or null if the provider does not read files</summary>
		string PhysicalPath { get; }
	}

}
