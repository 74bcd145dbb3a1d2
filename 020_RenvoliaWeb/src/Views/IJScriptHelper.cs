/*
 * Declares the helpers that write JavaScript text, JSON values, script blocks and variable
 * declarations into a page. Each returns an IHtmlString, so Razor writes the result as it is,
 * without HTML-encoding it.
 */
namespace Renvolia.Web.Views
{
	using System.Collections.Generic;
	using System.Web;
	using Renvolia.Serialization.Json;

	/// <summary>Writes JavaScript values and blocks into a page</summary>
	public interface IJScriptHelper
	{
		IHtmlString Escape(string text);

		IHtmlString Jsonify(object value, CrystalJsonSettings settings = null, CrystalJsonTypeResolver customResolver = null);

		IHtmlString BeginScript(string type = null);

		IHtmlString EndScript();

		IHtmlString Declare(string name, object value);

		IHtmlString DeclareVariables(IDictionary<string, object> variables);

		IHtmlString DeclareVariables(object variables);

		IHtmlString EncodeObject(object data);
	}

}
