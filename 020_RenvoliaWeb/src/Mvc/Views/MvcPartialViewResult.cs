/*
 * Adds no behaviour of its own. The constructor forwards every argument unchanged to
 * MvcViewResult, so view resolution, rendering and error reporting are the same; the separate type
 * only marks a partial result.
 */
namespace Renvolia.Web.Mvc.Views
{
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Razor;
	using Renvolia.Web.Templating;
	using System.Net;
	using System.Text;
	using JetBrains.Annotations;

	/// <summary>Résultat d'une Action MVC qui retourne un résultat partiel (template traité avec le layout)</summary>
	[PublicAPI]
	public class MvcPartialViewResult : MvcViewResult
	{
		public MvcPartialViewResult(RazorMvcViewEngineProvider provider, MvcControllerContext context, string name = null, object model = null, ViewDataDictionary viewData = null, string contentType = null, Encoding encoding = null, HttpStatusCode statusCode = HttpStatusCode.OK, string statusMessage = null)
			: base(provider, context, name, model, viewData, contentType, encoding, statusCode, statusMessage)
		{ }

	}

}
