/*
 * Renders identicons from a 32-bit hash and checks three things: the image has the requested pixel
 * size, a second render of the same hash gives identical bytes while another hash differs, and the
 * data-URL form holds a PNG.
 */
using System.Drawing;
using System.IO;
using Renvolia.Web.Mvc.Html;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>Users without a picture get an identicon drawn from the hash of their name</summary>
	public class IdenticonTests
	{
		[Fact]
		public void A_hash_is_drawn_into_a_png_of_the_asked_size_and_other_hashes_look_otherwise()
		{
			byte[] png = IdenticonHelper.Render(0x12345678u, 48, System.Drawing.Imaging.ImageFormat.Png);
			using (var bmp = new Bitmap(new MemoryStream(png)))
			{
				Assert.Equal(48, bmp.Width);
				Assert.Equal(48, bmp.Height);
			}
			Assert.Equal(png, IdenticonHelper.Render(0x12345678u, 48, System.Drawing.Imaging.ImageFormat.Png));
			Assert.NotEqual(png, IdenticonHelper.Render(0x87654321u, 48, System.Drawing.Imaging.ImageFormat.Png));
			// The prefix checks both the MIME type and that the base64 payload opens the way a PNG
			// does.
			Assert.StartsWith("data:image/png;base64,iVBOR", IdenticonHelper.RenderToDataUrl(7u, 16));
		}
	}
}
