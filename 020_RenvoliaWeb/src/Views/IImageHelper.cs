namespace Renvolia.Web.Views
{
	using System.Web;

	/// <summary>Renders images inlined in the page</summary>
	public interface IImageHelper
	{
		/// <summary>Format of the tag, or null for the default</summary>
		string TagFormat { get; set; }

		IHtmlString Render(string path, string cssClass, string cssStyle);

		IHtmlString Render(byte[] bImage, string cssClass, string cssStyle);
	}

}
