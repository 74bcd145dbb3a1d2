namespace Renvolia.Web.Templating
{
	using System;
	using System.IO;
	using System.Web;
	using Renvolia;
	using Renvolia.Threading.Tasks;
	using Renvolia.Serialization;

	/// <summary>Methodes utilitaires pour encoder les chaines de caractères</summary>
	public static class HtmlUtility
	{

		/// <summary>
		/// Null writes nothing, and the same writer is always returned so calls can be chained.
		/// </summary>
		public static TextWriter WriteTo(TextWriter output, object value)
		{
			if (value == null) return output;
			var html = value as IHtmlStringWriter;
			if (html != null)
			{ // délégation pour les objets spécialisés pouvant écrire leur propre HTML
				html.WriteHtmlTo(output);
				return output;
			}

			// An empty encoded result writes nothing.
			string encodedHtml = HtmlEncoder.EncodeObject(value);
			if (!String.IsNullOrEmpty(encodedHtml)) output.Write(encodedHtml);
			return output;
		}

		internal static IHtmlString ToHtmlString(object value)
		{
			if (value == null) return null;
			var html = value as IHtmlStringWriter;
			if (html != null)
			{ // délégation pour les objets spécialisés pouvant écrire leur propre HTML
				// Uses the writer's ToString output as is, without passing it through HtmlEncoder.
				return DspHtmlString.Create(html.ToString());
			}

			return DspHtmlString.Create(HtmlEncoder.EncodeObject(value));
		}

	}
}
