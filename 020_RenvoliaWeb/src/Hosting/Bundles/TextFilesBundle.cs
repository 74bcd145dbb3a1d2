using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Web.Hosting.Bundles
{

	/// <summary>Bundle of text files (scripts or style sheets) concatenated into one, and minified if asked</summary>
	public class TextFilesBundle : ResourceBundleBase
	{
		/// <summary>Transformation applied to the text of each file, or null</summary>
		public ITextBundleTransform Transform { get; }

		public TextFilesBundle(string name, string path, string contentType, IDspContentProvider provider, ITextBundleTransform transform = null)
			: base(name, path, contentType, provider)
		{
			this.Transform = transform;
		}

		/// <summary>Bundle of scripts, minified if <paramref name="minify"/> is true (unless another <paramref name="transform"/> is given)</summary>
		public static TextFilesBundle JavaScript(string name, string path, bool minify, IDspContentProvider provider, ITextBundleTransform transform = null)
		{
			return new TextFilesBundle(name, path, "application/javascript", provider, transform ?? (minify ? BundleTransforms.JavaScriptMinify : null));
		}

		/// <summary>Bundle of style sheets, minified if <paramref name="minify"/> is true (unless another <paramref name="transform"/> is given)</summary>
		public static TextFilesBundle Css(string name, string path, bool minify, IDspContentProvider provider, ITextBundleTransform transform = null)
		{
			return new TextFilesBundle(name, path, "text/css", provider, transform ?? (minify ? BundleTransforms.CssMinify : null));
		}

		/// <summary>Writes the text of each file in UTF-8, in order, each one ending with a line break</summary>
		protected override async Task InternalCompileAsync(IEnumerable<IDspContentMetadata> components, MemoryStream output, CancellationToken cancellationToken)
		{
			var utf8 = new UTF8Encoding(false);
			foreach (var component in components)
			{
				string text;
				using (var stream = await component.OpenAsync(cancellationToken).ConfigureAwait(false))
				using (var reader = new StreamReader(stream, Encoding.UTF8, true))
				{
					text = await reader.ReadToEndAsync().ConfigureAwait(false);
				}
				if (this.Transform != null)
				{
					text = await this.Transform.TransformAsync(component, text, cancellationToken).ConfigureAwait(false);
				}
				var bytes = utf8.GetBytes(text + "\n");
				output.Write(bytes, 0, bytes.Length);
			}
		}
	}

}
