using System.Drawing;
using System.Drawing.Imaging;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	internal sealed partial class PCLXLBitmapFont
	{
		private sealed partial class BitmapCharDef
		{
			/// <summary>Header of a bitmap character: format, class, left, top, width and height</summary>
			private const int HeaderSize = 10;

			/// <summary>
			/// Decodes the raster that follows the header, one row of (Width + 7) / 8 bytes per line,
			/// into a 1-bit image whose colour 0 is transparent and colour 1 the text colour
			/// </summary>
			public void Compile()
			{
				if (this.Image != null || this.Width == 0 || this.Height == 0) return;
				int stride = (this.Width + 7) / 8;
				var image = new Bitmap(this.Width, this.Height, PixelFormat.Format1bppIndexed);
				var palette = image.Palette;
				palette.Entries[0] = Color.Transparent;
				palette.Entries[1] = Color.Black;
				image.Palette = palette;
				var bits = image.LockBits(new Rectangle(0, 0, this.Width, this.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
				try
				{
					var row = new byte[stride];
					for (int y = 0; y < this.Height; y++)
					{
						int start = HeaderSize + y * stride;
						if (start + stride > this.Data.Count) break;
						for (int x = 0; x < stride; x++) row[x] = this.Data[start + x];
						System.Runtime.InteropServices.Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, stride);
					}
				}
				finally
				{
					image.UnlockBits(bits);
				}
				this.Image = image;
			}
		}
	}
}
