/*
 * Turns images into byte buffers for the device. The first is a raw bitmap, scaled to fit within
 * 280 pixels and stored as RGB triplets. The second is a 48x48 palette icon built from PNG chunks.
 * Both outputs begin with the 5-byte header from WriteHeader, and the bitmap path fills the rest
 * through WriteBitmapData, which reads 24bpp pixels. The path overloads load the file and dispose
 * the Bitmap once it is converted.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Renvolia.Tools;

namespace Renvolia.WES.KonicaMinolta.OpenAPI
{
	public class KmBitmapConverter 
	{
		public static byte[] ConvertToBitmap(string path)
		{
			using (Bitmap bitmap = new Bitmap(path))
			{
				return ConvertToBitmap(bitmap);
			}
		}

		public static byte[] ConvertToBitmap(Image image)
		{
			if (image == null) throw new ArgumentNullException("image");
			int width = image.Width;
			int height = image.Height;
			// Any source not already 24bpp RGB is redrawn even when no resize is needed, because
			// WriteBitmapData copies raw 24bpp rows.
			bool isResamplingNeeded = image.PixelFormat != PixelFormat.Format24bppRgb;

			//resize the image so we can ship it to the device
			if (image.Width > 280 || image.Height > 280)
			{
				isResamplingNeeded = true;
				// The longer side becomes 280 and the other shrinks by integer division: 560x420
				// gives 280x210, and 300x900 gives 93x280.
				if (width >= height)
				{
					height = height * 280 / width;
					width = 280;
				}
				else
				{
					width = width * 280 / height;
					height = 280;
				}
			}

			// The buffer holds 5 header bytes plus 3 bytes per pixel, so 280x210 needs 5 + 176400
			// = 176405 bytes.
			byte[] imageData = new byte[5 + width * height * 3];

			WriteHeader(imageData, 0, width, height, 24);

			//resample is needed, or format conversion is needed
			if (isResamplingNeeded)
			{
				using (Bitmap resampled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
				{
					using (Graphics g = Graphics.FromImage(resampled))
					{
						g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
						g.DrawImage(image, 0, 0, width, height);
					}

					WriteBitmapData(resampled, imageData, 5);
				}
			}
			else
			{
				//write directly
				WriteBitmapData((Bitmap)image, imageData, 5);
			}

			return imageData;
		}

		public static byte[] ConvertToIcon(string path)
		{
			using (Bitmap bmp = new Bitmap(path))
			{
				return ConvertToIcon(bmp);
			}
		}

		public static byte[] ConvertToIcon(Bitmap image)
		{
			if (image == null) throw new ArgumentNullException("image");
			int width = image.Width;
			int height = image.Height;
			if (width != 48 || height != 48) throw new ArgumentException("Icons must be exactly 48x48 in size", "image");
			if (image.PixelFormat != PixelFormat.Format8bppIndexed) throw new ArgumentException("Icons must use a 256-color palette", "image");

			// convert the image to png in-memory, and keep only the IDAT and IEND chunks

			byte[] bytes = null;
			using (MemoryStream stream = new MemoryStream(16 * 1024))
			{
				// The palette image is encoded as PNG in memory, but only its IDAT and IEND chunks
				// are kept below, so no other PNG chunk reaches the output.
				image.Save(stream, ImageFormat.Png);
				bytes = stream.ToArray();
			}

			//skip the 8-byte PNG signature
			int p = 8;
			int imgSize = 0, imgStart = 0, endSize = 0, endStart = 0;

			//we must find IDAT and IEND
			while (p <= bytes.Length - 3 * 4)
			{
				// Each PNG chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, so
				// one chunk spans length + 12 bytes. The loop stops when fewer than 12 bytes
				// remain. A later IDAT overwrites the recorded start and size, and IEND ends the
				// scan.
				int chunkHeaderSize = BitFlobuler.ToInt32BE(bytes, p + 0);
				string chunkType = Encoding.ASCII.GetString(bytes, p + 4, 4);
				uint chunkHeaderCrc = BitFlobuler.ToUInt32BE(bytes, p + chunkHeaderSize + 4);
				if (chunkType == "IDAT")
				{
					imgStart = p;
					imgSize = chunkHeaderSize + 12;
				}
				else if (chunkType == "IEND")
				{
					endStart = p;
					endSize = chunkHeaderSize + 12;
					break;                //PNGIEND
				}
				p += chunkHeaderSize + 12;
			}

			if (imgSize == 0)
			{
				throw new InvalidOperationException("Internal Error: failed to find IDAT chunk in PNG image");
			}

			if (endSize == 0)
			{
				throw new InvalidOperationException("Internal Error: failed to find IEND chunk in PNG image");
			}

			// The icon buffer holds the 5-byte header, the IDAT chunk, the IEND chunk, then 4
			// trailing bytes that receive the IDAT CRC, hence 9 extra bytes.
			byte[] png = new byte[9 + imgSize + endSize];

			//add the icon header
			WriteHeader(png, 0, width, height, 8);

			//copy the data
			Array.Copy(bytes, imgStart, png, 5, imgSize);
			//copy the end
			Array.Copy(bytes, endStart, png, 5 + imgSize, endSize);
			//copy the last 4 bytes of IDAT as the icon's checksum
			Array.Copy(bytes, imgStart + imgSize - 4, png, png.Length - 4, 4);

			return png;
		}

		private static unsafe void WriteBitmapData(Bitmap bmp, byte[] buffer, int offset)
		{
			int w = bmp.Width;
			int h = bmp.Height;
			if (offset + w * h * 3 > buffer.Length) throw new ArgumentException("Buffer is too small", "buffer");

			BitmapData bitmapData = null;
			try
			{
				bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

				int rowSize = w * 3;
				// GDI+ pads each row to a multiple of 4 bytes. A 10-pixel row of 30 bytes has a
				// stride of 32, so rows are copied one by one; when width*3 is already a multiple
				// of 4, one bulk copy suffices.
				if (bitmapData.Stride != rowSize)
				{ //copy row by row because of memory alignement
					int pOffset = offset;
					for (int y = 0; y < h; y++)
					{
						IntPtr src = new IntPtr(bitmapData.Scan0.ToInt64() + (y * bitmapData.Stride));
						Marshal.Copy(src, buffer, pOffset, rowSize);
						pOffset += rowSize;
					}
				}
				else
				{
					//bulk copy
					Marshal.Copy(bitmapData.Scan0, buffer, offset, h * rowSize);
				}

				//swap BGR > RGB
				fixed (byte* ptr = buffer)
				{
					byte* p = ptr + offset;
					int size = h * w;
					// Locked 24bpp pixels are stored blue, green, red, so swapping bytes 0 and 2
					// of each triplet leaves the buffer in red, green, blue order.
					while (size-- > 0)
					{
						byte temp = p[0];
						p[0] = p[2];
						p[2] = temp;
						p += 3;
					}
				}
			}
			finally
			{
				if (bitmapData != null)
				{
					bmp.UnlockBits(bitmapData);
				}
			}
		}

		/// <summary>
		/// Width and height are written big-endian in two bytes each: 280 becomes 0x01, 0x18.
		/// </summary>
		private static void WriteHeader(byte[] buffer, int offset, int width, int height, int bitDepth)
		{
			//simple 5-byte header for width (2 bytes), height (2 bytes), depth (1 byte)

			buffer[0] = (byte)(width >> 8);
			buffer[1] = (byte)(width & 255);
			buffer[2] = (byte)(height >> 8);
			buffer[3] = (byte)(height & 255);
			buffer[4] = (byte)(bitDepth);
		}
	}
}
