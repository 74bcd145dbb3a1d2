namespace Renvolia.Web.Hosting
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Set of files (scripts, style sheets) served as one resource</summary>
	public interface IDspContentBundle
	{
		/// <summary>Name of the bundle (unique on its controller)</summary>
		string Name { get; }

		/// <summary>Virtual path at which the bundle is served</summary>
		string Path { get; }

		/// <summary>Content type of the combined files</summary>
		string ContentType { get; }

		/// <summary>Combined content of the files (built again if <paramref name="rebuild"/> is true, or if a file has changed)</summary>
		Task<IDspContentMetadata> GetContentAsync(bool rebuild, CancellationToken cancellationToken = default(CancellationToken));
	}

}
