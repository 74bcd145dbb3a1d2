namespace Renvolia.Web.Views
{
	using System.Web;

	/// <summary>Renders the tags that include scripts</summary>
	public interface IScriptsHelper
	{
		/// <summary>Format of the tag ({0} is the URL), or null for the default</summary>
		string TagFormat { get; set; }

		IHtmlString Render(params string[] paths);
	}

}
