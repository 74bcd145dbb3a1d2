namespace Renvolia.Web.Views
{
	using System.Web;

	/// <summary>Renders links to the static content of an application</summary>
	public interface IContentRenderingHelper
	{
		/// <summary>Renders one tag per path, with <paramref name="tagFormat"/> ({0} is the URL)</summary>
		IHtmlString RenderFormat(string tagFormat, params string[] paths);

		/// <summary>URL of a piece of content</summary>
		string Url(string virtualPath);
	}

}
