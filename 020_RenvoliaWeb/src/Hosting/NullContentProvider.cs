/*
 * A content provider that holds nothing: every lookup reports no content, GetContent yields null
 * and cache validation always fails. This holds both for the synchronous methods and for the
 * already-completed tasks returned by the async ones.
 */
namespace Renvolia.Web.Hosting
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;

	public sealed class NullContentProvider : IDspContentProvider
	{

		/// <summary>
		/// The private constructor leaves Instance as the only way to obtain one.
		/// </summary>
		private NullContentProvider()
		{ }

		public static readonly IDspContentProvider Instance = new NullContentProvider();

		public bool HasContent(string virtualPath, CancellationToken ct)
		{
			return false;
		}

		public IDspContentMetadata GetContent(string virtualPath, CancellationToken ct)
		{
			return null;
		}

		public bool ValidateContentCache(string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct)
		{
			// Returning false means a client's cached copy is never treated as still valid.
			return false;
		}

		public Task<bool> HasContentAsync(string virtualPath, CancellationToken ct)
		{
			return TaskHelpers.False;
		}

		public Task<IDspContentMetadata> GetContentAsync(string virtualPath, CancellationToken ct)
		{
			return TaskHelpers.Default<IDspContentMetadata>();
		}

		public Task<bool> ValidateContentCacheAsync(string virtualPath, DateTime lastRetrievedDateUtc, string lastRetrievedEtag, CancellationToken ct)
		{
			return TaskHelpers.False;
		}

		public string PhysicalPath => null;
	}

}
