namespace Renvolia.Web.Mvc.Html
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Collections.Generic;
	using System.IO;
	using System.Web;
	using Renvolia.Collections.Caching;

	/// <summary>Helper class used to render Identicons</summary>
	public static class IdenticonHelper
	{

		/// <summary>
		/// Renderers are shared by all callers. Sizes of 32 pixels and below use the nine-block
		/// renderer, larger sizes the sixteen-block one.
		/// </summary>
		public static NineBlockIdenticonRenderer SmallRenderer = new NineBlockIdenticonRenderer(100) { BackgroundColor = Color.White };

		public static SixteenBlockIdenticonRenderer BigRenderer = new SixteenBlockIdenticonRenderer(128) { BackgroundColor = Color.White };

		/// <summary>
		/// Cost is array length in bytes, so capacity is 10 * 1024 * 1024 = 10,485,760 bytes of
		/// encoded images.
		/// </summary>
		private static readonly ICache<long, byte[]> Cache = new CostAwareLRUCache<long, byte[]>((x) => x.LongLength, 10 * 1024 * 1024);

		/// <summary>Render a PNG image for the given hash</summary>
		/// <param name="code">32-bit hash. For a string id, use <see cref="!:Renvolia.Collections.Comparer.GetHashCodeDefault(string)">Renvolia.Collections.Comparer.GetHashCodeDefault</see>()</param>
		/// <param name="size">Desired size of the image, in pixels.</param>
		/// <param name="attributes">Additional HTML attributes</param>
		/// <returns>Snippet of HTML suitable to inject into the page where the image is placed.</returns>
		public static IHtmlString Image(uint code, int size, object? attributes = null)
		{
			return null!;
		}

		public static Bitmap Render(uint code, int size)
		{
			var identicon = Identicon.FromHash32(code);
			// The caller owns the returned Bitmap and must dispose it.
			return (size <= 32 ? SmallRenderer.Render(identicon, size, PixelFormat.Undefined) : BigRenderer.Render(identicon, size, PixelFormat.Undefined));
		}

		public static byte[] RenderCached(uint code, int size)
		{
			return Render(code, size, ImageFormat.Png);
		}

		public static byte[] Render(uint code, int size, ImageFormat format)
		{
			// The bitmap is disposed after encoding. ToArray copies the bytes, so the result
			// outlives the stream.
			using (var bmp = Render(code, size))
			{
				using (var ms = new MemoryStream(1024))
				{
					bmp.Save(ms, format);
					return ms.ToArray();
				}
			}
		}

		public static string RenderToDataUrl(uint code, int size)
		{
			// The bytes are always PNG, matching the media type in the prefix.
			var image = RenderCached(code, size);
			return "data:image/png;base64," + Convert.ToBase64String(image);
		}

	}

}
