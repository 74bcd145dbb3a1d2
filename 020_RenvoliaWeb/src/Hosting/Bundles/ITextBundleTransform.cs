namespace Renvolia.Web.Hosting.Bundles
{
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Transformation of the text of a bundled file (minification, ...)</summary>
	public interface ITextBundleTransform
	{
		/// <summary>Returns the transformed text of <paramref name="item"/></summary>
		Task<string> TransformAsync(IDspContentMetadata item, string inputText, CancellationToken cancellationToken);
	}

}
