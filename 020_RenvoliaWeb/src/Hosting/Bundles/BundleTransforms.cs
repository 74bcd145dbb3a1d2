using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NUglify;
using NUglify.Css;
using NUglify.JavaScript;

namespace Renvolia.Web.Hosting.Bundles
{
	public static class BundleTransforms
	{
		public static readonly ITextBundleTransform JavaScriptMinify = new JavaScriptMinifier();

		public static readonly ITextBundleTransform CssMinify = new StylesheetMinifier();

		/// <summary>
		/// Error messages go inside a block comment, so the text that follows still parses as
		/// script or CSS.
		/// </summary>
		internal static StringBuilder GenerateErrorReport(UglifyResult result)
		{
			var builder = new StringBuilder();

			builder.AppendLine("/* Minify Error Report:");
			foreach (var err in result.Errors)
			{
				builder.AppendLine(err.Message);
			}
			builder.AppendLine(" */");
			
			return builder;
		}

		internal sealed class JavaScriptMinifier : ITextBundleTransform
		{

			public Task<string> TransformAsync(IDspContentMetadata item, string inputText, CancellationToken cancellationToken)
			{
				// The token only stops the work from starting; a minify already running is not
				// interrupted.
				return Task.Run(() => Transform(inputText), cancellationToken);
			}

			public static string Transform(string text)
			{
				var settings = new CodeSettings
				{
					MinifyCode = true, // on supprime tous les espaces inutiles
					OutputMode = OutputMode.SingleLine, // tout sur une seule ligne
					StripDebugStatements = true, // supprime les expressions console.log(..) ou debugger
				};

				var res = Uglify.Js(text, settings);
				// On errors the unminified source is served with the error block in front instead
				// of throwing, so the bundle still works.
				if (res.HasErrors)
				{
					var builder = GenerateErrorReport(res);
					builder.Append(text);
					return builder.ToString(); // on retourne le texte original en erreur, avec le bloc de commentaires en début
				}

				return res.Code;
			}

		}

		internal sealed class StylesheetMinifier : ITextBundleTransform
		{

			public Task<string> TransformAsync(IDspContentMetadata item, string inputText, CancellationToken cancellationToken)
			{
				return Task.Run(() => Transform(inputText), cancellationToken);
			}

			public static string Transform(string text)
			{
				// Colors are written as hex, only important comments are kept, and everything is
				// on one line.
				var settings = new CssSettings
				{
					ColorNames = CssColor.Hex,
					OutputMode = OutputMode.SingleLine,
					CommentMode = CssComment.Important,
				};

				var res = Uglify.Css(text, settings);
				if (res.HasErrors)
				{
					var builder = GenerateErrorReport(res);
					builder.Append(text);
					return builder.ToString(); // on retourne le texte original en erreur, avec le bloc de commentaires en début
				}

				return res.Code;
			}

		}
	}

}
