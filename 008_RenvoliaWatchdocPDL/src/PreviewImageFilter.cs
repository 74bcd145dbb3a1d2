/*
 * Image filters for preview pictures. Most methods take a GDI+ Bitmap and return a new Bitmap:
 * grayscale conversion, level mapping through lookup tables with a per-pixel checkerboard dither,
 * 24-bit conversion, rotation and 3D page borders. RenderDisabled and OverlayPageNumber instead
 * draw directly onto the image they receive. The pointer-walking converters share one pattern:
 * check the pixel format, create an output of the same size and format, lock both bitmaps, walk
 * rows with byte pointers reset from the row start plus Stride, unlock in finally, and dispose the
 * output if anything throws. ConvertImageToRaw24 only accepts 24bpp input, which ConvertToRgb24
 * can produce, and IsGrayScale inspects pixels or palette without producing an image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL {
	public static class PreviewImageFilter {

		/// <summary>
		/// Used by ConvertToGrayscaleMapped and ConvertToXeroxPinehurstLCD, which pass any
		/// exception to Sioux.Warning before rethrowing it.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("PDL", "PreviewImageFilter");


		#region DisabledFilter...

		/// <summary>
		/// Hatch foreground, hatch background and cross colour all have an alpha below 255, so the
		/// underlying picture still shows through the overlay.
		/// </summary>
		private static readonly Color s_renderDisabledBrush1 = Color.FromArgb(128, 255, 64, 64);
		private static readonly Color s_renderDisabledBrush2 = Color.FromArgb(64, 64, 64, 128);
		private static readonly Color s_renderDisabledColor = Color.FromArgb(192, 255, 0, 0);

		/// <summary>Add a "DISABLED" red X pattern on top of an image</summary>
		/// <param name="image"></param>
		/// <remarks>The source image is actually modified!</remarks>
		public static void RenderDisabled(Image image)
		{
			// Draws onto the caller's image in place and returns nothing. Graphics.FromImage
			// cannot open indexed pixel formats, so such images cannot be used here.
			Contract.NotNull(image, nameof(image));

			using (Graphics graphics = Graphics.FromImage(image))
			{
				graphics.SmoothingMode = SmoothingMode.HighQuality;

				using (var brush = new HatchBrush(HatchStyle.BackwardDiagonal, s_renderDisabledBrush1, s_renderDisabledBrush2))
				using (var pen = new Pen(s_renderDisabledColor, 6.0f))
				{
					// The hatch covers the whole surface first and the two diagonals are stroked
					// on top of it; the -1 puts each end point on the last pixel column and row.
					graphics.FillRectangle(brush, 0, 0, image.Width, image.Height);
					graphics.DrawLine(pen, 0, 0, image.Width - 1, image.Height - 1);
					graphics.DrawLine(pen, image.Width - 1, 0, 0, image.Height - 1);
				}
			}
		}

		#endregion

		/// <summary>Convert a colored image to a grayscale image</summary>
		/// <param name="input"></param>
		public static unsafe Image ConvertToGrayscale(Image input)
		{
			// Returns a new Bitmap in the input's pixel format and only reads the input. Only 8bpp
			// indexed, 24bpp and the three 32bpp formats are accepted; any other format throws
			// NotSupportedException.
			Contract.NotNull(input, nameof(input));

			// Only a Bitmap can be locked for direct pixel access, so other Image types are
			// refused.
			var src = input as Bitmap;
			if (src == null) throw new ArgumentException("Input image must be of type 'Bitmap'", nameof(input));

			PixelFormat srcFormat = src.PixelFormat;

			switch (srcFormat)
			{
				// For indexed input only the palette changes: the pixel indexes are copied byte
				// for byte and the palette entries are rewritten, without touching each pixel.
				case PixelFormat.Format8bppIndexed:
					{ // Indexed image : most probably grayscale (LCD Preview uses that), just need to process the palette...
						Bitmap res = null;
						try
						{
							var rect = new Rectangle(0, 0, src.Width, src.Height);

							BitmapData srcData = null;
							BitmapData dstData = null;
							try
							{
								// We will move the same data around, and just fix the indexes in the palette

								srcData = src.LockBits(rect, ImageLockMode.ReadOnly, srcFormat);
								res = new Bitmap(src.Width, src.Height, srcData.Stride, srcFormat, IntPtr.Zero);

								dstData = res.LockBits(rect, ImageLockMode.WriteOnly, srcFormat);
								// The single MemoryCopy below is only valid if both buffers hold
								// Stride*Height bytes, so a size mismatch throws rather than
								// copying. Example: width 10 gives Stride 12, and with height 5
								// both buffers hold 60 bytes.
								uint srcSize = (uint)(srcData.Stride * srcData.Height);
								uint dstSize = (uint)(dstData.Stride * dstData.Height);
								if (dstSize != srcSize) throw new InvalidOperationException("Bitmap buffer size mismatch while converting 8-bit image to greyscale");
								Buffer.MemoryCopy(srcData.Scan0.ToPointer(), dstData.Scan0.ToPointer(), dstSize, srcSize);
							}
							finally
							{
								// Both locks are released even if allocation or copying fails; res
								// has not been returned yet, so the outer catch can still dispose
								// it.
								if (dstData != null) res.UnlockBits(dstData);
								if (srcData != null) src.UnlockBits(srcData);
							}

							// We simple have to convert the palette

							var pal = src.Palette;
							var entries = pal.Entries;
							for (int i = 0; i < entries.Length; i++)
							{
								Color clr = entries[i];
								// Entries for which KTL.ColorIsGray returns true are kept. The
								// others get a luminance from integer weights that sum to 255,
								// shifted right by 8. Example: pure red (255,0,0) gives 76*255 =
								// 19380, and 19380 >> 8 = 75. FromArgb(r,g,b) makes each rewritten
								// entry fully opaque.
								if (!KTL.ColorIsGray(clr))
								{
									int l = (76 * clr.R + 150 * clr.G + 29 * clr.B) >> 8;
									entries[i] = Color.FromArgb(l, l, l);
								}
							}
							// The edited palette only takes effect on res once it is assigned back
							// through the Palette property.
							res.Palette = pal;
							return res;
						}
						catch
						{
							// res is disposed only when an exception escapes; on success the
							// caller owns it.
							if (res != null) res.Dispose();
							throw;
						}
					}

				// These formats fall through to the pointer loops below; every other format,
				// including 1bpp, 4bpp and 16bpp, is refused.
				case PixelFormat.Format24bppRgb:
				case PixelFormat.Format32bppRgb:
				case PixelFormat.Format32bppArgb:
				case PixelFormat.Format32bppPArgb:
					break;
				default:

					throw new NotSupportedException("Cannot convert to grayscale images with format " + srcFormat.ToString());

			}

			// Try to make this little faster

			Bitmap dst = null;
			try
			{
				// The output keeps the input's pixel format, so the 32-bit loop writes four bytes
				// per pixel and the 24-bit loop writes three.
				dst = new Bitmap(src.Width, src.Height, src.PixelFormat);

				BitmapData dstd = null;
				BitmapData srcd = null;
				try
				{
					srcd = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
					dstd = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.WriteOnly, src.PixelFormat);

					int w, width = src.Width;

					byte* sptr = (byte*)(void*)srcd.Scan0;
					byte* dptr = (byte*)(void*)dstd.Scan0;

					int h = src.Height;

					// Locked 24bpp pixels are stored blue, green, red, so sptr[2] gets the red
					// weight and sptr[0] the blue weight. Example: bytes (50,100,200) give
					// 0.299*200 + 0.587*100 + 0.114*50 = 124.2, which truncates to 124 and is
					// written to all three channels.
					if (srcFormat == PixelFormat.Format24bppRgb)
					{
						byte l;
						while (h-- > 0)
						{
							byte* pstart = sptr;
							byte* dstart = dptr;
							w = width;
							while (w-- > 0)
							{
								l = (byte)(0.299f * sptr[2] + 0.587f * sptr[1] + 0.114f * *(sptr + 0));

								*(dptr++) = l;
								*(dptr++) = l;
								*(dptr++) = l;
								sptr += 3;
							}
							// Each row advances from its saved start by Stride, not by the bytes
							// consumed, because rows are padded to a multiple of 4 bytes. A
							// 5-pixel 24bpp row uses 15 bytes, but its Stride is 16.
							sptr = pstart + srcd.Stride;
							dptr = dstart + dstd.Stride;
						}
					}
					else
					{
						byte l;
						// 32-bit formats put the same luminance into the first three bytes and
						// copy the fourth byte unchanged. That byte is alpha for Argb and PArgb,
						// and unused for Rgb.
						while (h-- > 0)
						{
							byte* pstart = sptr;
							byte* dstart = dptr;
							w = width;
							while (w-- > 0)
							{
								l = (byte)(0.299f * sptr[2] + 0.587f * sptr[1] + 0.114f * *(sptr + 0));

								*(dptr++) = l;
								*(dptr++) = l;
								*(dptr++) = l;

								sptr += 3;
								*(dptr++) = *(sptr++); // alpha
							}
							sptr = pstart + srcd.Stride;
							dptr = dstart + dstd.Stride;
						}
					}
				}
				finally
				{
					// Each unlock is guarded because either LockBits call may not have happened;
					// both complete before dst is returned or disposed.
					if (srcd != null) src.UnlockBits(srcd);
					if (dstd != null) dst.UnlockBits(dstd);
				}

				return dst;
			}
			catch
			{
				if (dst != null) dst.Dispose();
				throw;
			}
		}

		/// <summary>Convert a colored image to a grayscale image following the black extraction curves used by the Xerox Conjurer LCD</summary>
		/// <param name="input"></param>
		public static Image ConvertToXeroxConjurerLCD(Image input)
		{
			// Both wrappers pass a 64-entry table to ConvertToGrayscaleMapped and differ only in
			// the table they choose.
			return ConvertToGrayscaleMapped(input, s_conjurerLCDLevelsMap);
		}

		/// <summary>Convert a colored image to a grayscale image following the black extraction curves used by the Xerox Elise LCD</summary>
		/// <param name="input"></param>
		public static Image ConvertToXeroxEliseLCD(Image input)
		{
			return ConvertToGrayscaleMapped(input, s_eliseLCDLevelsMap);
		}

		/// <summary>
		/// Each table is two halves of 32 entries. mapBase 0 selects the first half and 32 the
		/// second, and within a half the index is the luminance shifted right by 3, giving 0..31.
		/// </summary>
		private static readonly byte[] s_conjurerLCDLevelsMap = new byte[]
		{
			0x00,0x00,0x11,0x11,0x22,0x22,0x33,0x33,0x44,0x44,0x55,0x55,0x66,0x66,0x77,0x77,0x88,0x88,0x99,0x99,0xaa,0xaa,0xbb,0xbb,0xcc,0xcc,0xcc,0xcc,0xff,0xff,0xff,0xff,
			0x00,0x00,0x00,0x11,0x11,0x22,0x22,0x33,0x33,0x44,0x44,0x55,0x55,0x66,0x66,0x77,0x77,0x88,0x88,0x99,0x99,0xaa,0xaa,0xaa,0xbb,0xbb,0xbb,0xcc,0xcc,0xcc,0xff,0xff,
		};

		/// <summary>
		/// Same 64-entry, two-half layout as the table above.
		/// </summary>
		private static readonly byte[] s_eliseLCDLevelsMap = new byte[]
		{
			0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xff,0xff,0xff,0xff,0xff,
			0x00,0x00,0x00,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,
		};


		/// <summary>
		/// Works like the 24/32-bit path of ConvertToGrayscale, but each luminance is quantised
		/// through levelMap. Indexes reach 32 + 31 = 63, so levelMap needs at least 64 entries.
		/// Indexed formats are not accepted here.
		/// </summary>
		private static unsafe Image ConvertToGrayscaleMapped(Image input, byte[] levelMap)
		{
			if (input == null) throw new ArgumentNullException(nameof(input));

			var src = input as Bitmap;
			if (src == null) throw new ArgumentException("Input image must be of type 'Bitmap'", nameof(input));

			PixelFormat srcFormat = src.PixelFormat;

			switch (srcFormat)
			{
				case PixelFormat.Format24bppRgb:
				case PixelFormat.Format32bppRgb:
				case PixelFormat.Format32bppArgb:
				case PixelFormat.Format32bppPArgb:
					break;
				default:
					throw new NotSupportedException("Cannot convert to grayscale images with format " + srcFormat.ToString());
			}

			// Try to make this little faster

			Bitmap dst = new Bitmap(src.Width, src.Height, src.PixelFormat);
			try
			{
				BitmapData srcData = null;
				BitmapData dstData = null;
				try
				{
					srcData = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
					dstData = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.WriteOnly, src.PixelFormat);

					int w, width = src.Width;
					byte* sptr = (byte*)(void*)srcData.Scan0;
					byte* dptr = (byte*)(void*)dstData.Scan0;

					int h = src.Height;

					if (srcFormat == PixelFormat.Format24bppRgb)
					{
						int mapBase;
						byte l;
						while (h-- > 0)
						{
							byte* pstart = sptr;
							byte* dstart = dptr;
							// mapBase starts each row at 0 or 32 from the parity of the row
							// counter and flips with XOR 0x20 after every pixel, so neighbouring
							// pixels use alternate table halves in a checkerboard. Example with
							// Height 3: h is 2, 1, 0 for the three rows, giving starting halves 0,
							// 32, 0. A luminance of 124 then reads index 15 or 47.
							mapBase = (h & 1) << 5;
							w = width;
							while (w-- > 0)
							{
								l = (byte)(0.299f * sptr[2] + 0.587f * sptr[1] + 0.114f * *(sptr + 0));
								// map the luminance to the output format
								l = levelMap[mapBase + (l >> 3)];
								mapBase ^= 0x20;

								*(dptr++) = l;
								*(dptr++) = l;
								*(dptr++) = l;

								sptr += 3;
							}
							sptr = pstart + srcData.Stride;
							dptr = dstart + dstData.Stride;
						}
					}
					else
					{
						//alpha pixel
						int mapBase;
						byte l;
						// The 32-bit rows are mapped the same way, and the fourth byte is copied
						// unchanged so transparency survives the quantisation.
						while (h-- > 0)
						{
							byte* pstart = sptr;
							byte* dstart = dptr;
							mapBase = (h & 1) << 5;
							w = width;
							while (w-- > 0)
							{
								l = (byte)(0.299f * sptr[2] + 0.587f * sptr[1] + 0.114f * *(sptr + 0));
								// map the luminance to the output format
								l = levelMap[mapBase + (l >> 3)];
								mapBase ^= 0x20;

								*(dptr++) = l;
								*(dptr++) = l;
								*(dptr++) = l;
								sptr += 3;
								*(dptr++) = *(sptr++);
							}
							sptr = pstart + srcData.Stride;
							dptr = dstart + dstData.Stride;
						}
					}
				}
				finally
				{
					if (srcData != null) src.UnlockBits(srcData);
					if (dstData != null) dst.UnlockBits(dstData);
				}

				return dst;
			}
			catch (Exception e)
			{
				// On failure the partly written output is disposed, the exception goes to
				// Sioux.Warning, and throw; rethrows it with its original stack.
				if (dst != null) dst.Dispose();

				Sioux.Warning("ConvertToConjurerLCD error : ", e);
				throw;
			}
		}

		/// <summary>
		/// Unlike the grayscale mappers, this keeps colour. Each of the three colour bytes is
		/// reduced to 0..31 and looked up on its own: pixels whose three reduced values are equal
		/// use the K table, and all others use C1 and C2. The same row parity and per-pixel XOR as
		/// in ConvertToGrayscaleMapped choose the table half.
		/// </summary>
		public static unsafe Image ConvertToXeroxPinehurstLCD(Image input)
		{
			Contract.NotNull(input, nameof(input));

			var src = input as Bitmap;
			if (src == null) throw new ArgumentException("Input image must be of type 'Bitmap'", nameof(input));

			PixelFormat srcFormat = src.PixelFormat;

			switch (srcFormat)
			{
				case PixelFormat.Format24bppRgb:
				case PixelFormat.Format32bppRgb:
				case PixelFormat.Format32bppArgb:
				case PixelFormat.Format32bppPArgb:
					break;
				default:
					throw new NotSupportedException("Cannot convert to grayscale images with format " + srcFormat.ToString());
			}

			// Try to make this little faster

			Bitmap dst = new Bitmap(src.Width, src.Height, src.PixelFormat);
			try
			{
				BitmapData srcData = null;
				BitmapData dstData = null;
				try
				{
					srcData = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
					dstData = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.WriteOnly, src.PixelFormat);

					int w, width = src.Width;
					byte* sptr = (byte*)(void*)srcData.Scan0;
					byte* dptr = (byte*)(void*)dstData.Scan0;

					int h = src.Height;

					// 24bpp has no fourth byte; every other accepted format has one, which is
					// copied through below.
					bool alphaPixel = !(srcFormat == PixelFormat.Format24bppRgb);

					while (h-- > 0)
					{
						byte* pstart = sptr;
						byte* dstart = dptr;
						int mapBase = (h & 1) << 5;
						w = width;

						while (w-- > 0)
						{
							// The first and third bytes both go through C2 and the middle byte
							// through C1, so the result does not depend on which outer byte holds
							// red. Because the comparison uses the values after >> 3, near-gray
							// pixels count as gray: (64,66,70) become 8, 8, 8 and use the K table.
							byte r = (byte)(*sptr >> 3);
							byte g = (byte)(sptr[1] >> 3);
							byte b = (byte)(sptr[2] >> 3);

							if (r != g || r != b)
							{
								r = s_pinehurstLCDLevelsMapC2[mapBase + r];
								g = s_pinehurstLCDLevelsMapC1[mapBase + g];
								b = s_pinehurstLCDLevelsMapC2[mapBase + b];
							}
							else
							{
								r = s_pinehurstLCDLevelsMapK[mapBase + r];
								g = s_pinehurstLCDLevelsMapK[mapBase + g];
								b = s_pinehurstLCDLevelsMapK[mapBase + b];
							}

							// Flipped once per pixel whichever table was used, which keeps the
							// checkerboard aligned across both cases.
							mapBase ^= 0x20;

							*(dptr++) = r;
							*(dptr++) = g;
							*(dptr++) = b;

							sptr += 3;
							if (alphaPixel)
							{
								*(dptr++) = *(sptr++); // alpha
							}
						}
						sptr = pstart + srcData.Stride;
						dptr = dstart + dstData.Stride;
					}
				}
				finally
				{
					if (srcData != null) src.UnlockBits(srcData);
					if (dstData != null) dst.UnlockBits(dstData);
				}

				return dst;
			}
			catch (Exception e)
			{
				if (dst != null) dst.Dispose();

				Sioux.Warning("ConvertToConjurerLCD error : ", e);
				throw;
			}
		}

		/// <summary>
		/// All three tables share the 64-entry, two-half layout. K serves gray pixels; for coloured
		/// pixels, C1 serves the middle byte and C2 the outer bytes.
		/// </summary>
		private static readonly byte[] s_pinehurstLCDLevelsMapK = new byte[]
		{
			0x00,0x00,0x11,0x11,0x22,0x22,0x33,0x33,0x44,0x44,0x55,0x55,0x66,0x66,0x77,0x77,0x88,0x88,0x99,0x99,0xaa,0xaa,0xbb,0xbb,0xcc,0xcc,0xdd,0xdd,0xee,0xee,0xff,0xff,
			0x00,0x00,0x00,0x11,0x11,0x22,0x22,0x33,0x33,0x44,0x44,0x55,0x55,0x66,0x66,0x77,0x77,0x88,0x88,0x99,0x99,0xaa,0xaa,0xbb,0xbb,0xcc,0xcc,0xdd,0xdd,0xee,0xee,0xff,
		};

		private static readonly byte[] s_pinehurstLCDLevelsMapC1 = new byte[]
		{
			0x00,0x00,0x00,0x00,0x20,0x20,0x20,0x20,0x44,0x44,0x44,0x44,0x66,0x66,0x66,0x66,0x88,0x88,0x88,0x88,0xaa,0xaa,0xaa,0xaa,0xcc,0xcc,0xcc,0xcc,0xff,0xff,0xff,0xff,
			0x00,0x00,0x22,0x22,0x22,0x22,0x44,0x44,0x44,0x44,0x66,0x66,0x66,0x66,0x88,0x88,0x88,0x88,0xaa,0xaa,0xaa,0xaa,0xcc,0xcc,0xcc,0xcc,0xee,0xee,0xee,0xee,0xff,0xff,
		};

		private static readonly byte[] s_pinehurstLCDLevelsMapC2 = new byte[]
		{
			0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x40,0x40,0x40,0x40,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0x80,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xff,0xff,0xff,0xff,
			0x00,0x00,0x00,0x00,0x40,0x40,0x40,0x40,0x40,0x40,0x40,0x40,0x80,0x80,0x80,0x80,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xc0,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,
		};

		/// <summary>Convert any image to a 24 bits RGB image, stripping any alpha channel</summary>
		public static Image ConvertToRgb24(Image image)
		{
			// Always returns a new Bitmap, even for input that is already 24bpp, so the caller
			// owns the result separately from the input.
			if (image == null) throw new ArgumentNullException(nameof(image));

			if (image.PixelFormat == PixelFormat.Format24bppRgb)
			{
				return new Bitmap(image);
			}

			// Drawing into a 24bpp surface, which has no alpha channel, drops the source's alpha;
			// the source is drawn once at the origin.
			Image dst = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
			using (Graphics gfx = Graphics.FromImage(dst))
			{
				gfx.DrawImageUnscaled(image, 0, 0, image.Width, image.Height);
			}
			return dst;
		}

		/// <summary>Convert an image into a raw pixel buffer</summary>
		public static unsafe byte[] ConvertImageToRaw24(Image image, bool asBGR)
		{
			// Produces a tightly packed buffer of width*height*3 bytes with no row padding. The
			// image must already be 24bpp.
			Contract.NotNull(image, nameof(image));

			if (image.PixelFormat != PixelFormat.Format24bppRgb)
			{
				throw new ArgumentException("Image must be in 24 bits format", nameof(image));
			}

			// We always have to work on a Bitmap, since there are no other way to get RGB values
			int width = image.Width;
			int height = image.Height;

			byte[] raw = new byte[width * height * 3];

			Bitmap src = null;
			BitmapData data = null;
			bool mustDisposeBitmap = false;

			try
			{
				// A non-Bitmap image is copied into a temporary Bitmap so it can be locked.
				// mustDisposeBitmap ensures only that temporary copy is disposed, never the
				// caller's bitmap.
				src = image as Bitmap;

				if (src == null)
				{
					src = new Bitmap(image);
					mustDisposeBitmap = true;
				}

				data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

				int rawStride = width * 3;
				// Locked rows are padded to a multiple of 4 bytes, so when Stride differs from
				// width*3 each row is copied separately and the padding is skipped. Example: width
				// 5 gives rawStride 15 and Stride 16; width 4 gives 12 and 12, so a single copy
				// suffices.
				if (data.Stride != rawStride)
				{ // not a direct copy possible

					int ofs = 0;
					for (int i = 0; i < height; i++)
					{
						IntPtr scanLine = new IntPtr(data.Scan0.ToInt64() + i * data.Stride);
						Marshal.Copy(scanLine, raw, ofs, rawStride);
						ofs += rawStride;
					}
				}
				else
				{
					Marshal.Copy(data.Scan0, raw, 0, height * rawStride);
				}

			}
			finally
			{
				// UnlockBits runs only if LockBits succeeded, and the null-conditional covers a
				// failure before src was assigned.
				if (data != null) src?.UnlockBits(data);
				if (mustDisposeBitmap) src?.Dispose();
			}

			// Swaps the first and third byte of every 3-byte pixel in place. Locked 24bpp data is
			// stored blue first, so after the swap the buffer is red first.
			if (asBGR)
			{ // swap the R & B

				fixed (byte* ptr = raw)
				{
					byte* p = ptr;
					int c = height * width;
					while (c-- > 0)
					{
						byte t = *p;
						*p = p[2];
						p[2] = t;
						p += 3;
					}
				}
			}

			return raw;
		}

		/// <summary>Rotate an image to the left or to the right</summary>
		public static Image RotateImage(Image input, bool clockwise)
		{
			// The rotation runs on a private copy, so the input is unchanged. That copy is
			// disposed by the using block, which is why a second new Bitmap is returned. Both
			// turns swap width and height.
			Contract.NotNull(input, nameof(input));

			using (var src = new Bitmap(input))
			{
				src.RotateFlip(clockwise ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone);
				return new Bitmap(src);
			}
		}

		/// <summary>Render a "3D" border around the source image</summary>
		public static Image Thickness3DStairs(Image input, int count, bool reversed, Color borderColor, Color paperColor, Color background)
		{
			Contract.NotNull(input, nameof(input));

			// The canvas grows by 2*count on each axis, and layer i is offset by 2*i, so the
			// deepest layer's frame ends on the last column. Example: count 3 gives a canvas
			// width+6 wide and offsets 4, 2, 0; the frame at offset 4 ends at x = width+5. The
			// result keeps the input's pixel format, which must be one Graphics.FromImage can draw
			// into.
			if (count < 1 || count > 1024) throw new ArgumentOutOfRangeException(nameof(count), count, "Count must be between 1 and 1024");

			// rendering size
			int width = input.Width;
			int height = input.Height;
			var res = new Bitmap(width + count * 2, height + count * 2, input.PixelFormat);
			using (Graphics gfx = Graphics.FromImage(res))
			{
				if (!background.IsEmpty) gfx.Clear(background);

				// Empty colours fall back to defaults. The second pen of each pair is the given
				// colour scaled to 80% for the border or 90% for the paper, and is fully opaque.
				using (Pen pen = new Pen(borderColor.IsEmpty ? Color.Black : borderColor))
				using (Pen pen25 = new Pen(borderColor.IsEmpty ? Color.DarkGray : Color.FromArgb((int)(borderColor.R * 0.8), (int)(borderColor.G * 0.8), (int)(borderColor.B * 0.8))))
				using (Pen penPaper = new Pen(paperColor.IsEmpty ? Color.WhiteSmoke : paperColor))
				using (Pen penPaper25 = new Pen(paperColor.IsEmpty ? Color.Silver : Color.FromArgb((int)(paperColor.R * 0.9), (int)(paperColor.G * 0.9), (int)(paperColor.B * 0.9))))
				{
					if (!reversed)
					{
						// Layers are drawn from the largest offset to the smallest so that nearer
						// layers overwrite farther ones. The picture goes in the layer at offset
						// 0, shifted by 1 to sit inside its frame.
						for (int i = count - 1; i >= 0; i--)
						{ // we need to draw the pages backward
							int x = 2 * i;
							int y = 2 * i;
							if (i == 0)
							{ // draw frame arount the original image
								gfx.DrawImage(input, x + 1, y + 1, width, height);
								gfx.DrawRectangle(pen25, x + 0, y + 0, width + 1, height + 1);
							}
							else
							{
								// A back layer shows only a paper-coloured right edge, a darker
								// bottom edge and its outline; layers drawn afterwards cover
								// everything else.
								gfx.DrawLine(penPaper, x + width + 0, y + 1, x + width + 0, y + height + 0);
								gfx.DrawLine(penPaper25, x + 1, y + height + 0, x + width + 0, y + height + 0);
								gfx.DrawRectangle(pen, x + 0, y + 0, width + 1, height + 1);
							}
						}
					}
					else
					{
						// In reversed order, layers go from offset 0 outward, the picture sits in
						// the last layer at offset 2*(count-1), and back layers show their top and
						// left edges instead.
						for (int i = 0; i < count; i++)
						{
							int x = 2 * i;
							int y = 2 * i;
							if (i == count - 1)
							{ // draw frame arount the original image
								gfx.DrawImage(input, x + 1, y + 1, width, height);
								gfx.DrawRectangle(pen25, x + 0, y + 0, width + 1, height + 1);
							}
							else
							{
								gfx.DrawLine(penPaper, x + 1, y + 1, x + width, y + 1);
								gfx.DrawLine(penPaper25, x + 1, y + 1, x + 1, y + height);
								gfx.DrawRectangle(pen, x + 0, y + 0, width + 1, height + 1);
							}
						}
					}
				}
			}

			return res;
		}

		/// <summary>Simulate a "3D" border arount the input image</summary>
		public static Image Thickness3DSolid(Image input, int size, bool reversed, Color borderColor, Color paperColor, Color background)
		{
			Contract.NotNull(input, nameof(input));

			// The canvas grows by size+3 on each axis, and t = size+1 is the depth of the slanted
			// faces. Example: size 10 gives t 11 and a canvas width+13 wide, with the far face
			// corner at x = width+t+1 = width+12, the last column. Size 0 still draws one-pixel
			// faces.
			if (size < 0 || size > 2048) throw new ArgumentOutOfRangeException(nameof(size), size, "Size must be between 0 and 2048");

			// rendering size
			int width = input.Width;
			int height = input.Height;
			var res = new Bitmap(width + size + 3, height + size + 3, input.PixelFormat);
			using (Graphics gfx = Graphics.FromImage(res))
			{
				if (!background.IsEmpty) gfx.Clear(background);

				using (Pen pen = new Pen(borderColor.IsEmpty ? Color.Black : borderColor))
				using (Pen pen25 = new Pen(borderColor.IsEmpty ? Color.DarkGray : Color.FromArgb((int)(borderColor.R * 0.8), (int)(borderColor.G * 0.8), (int)(borderColor.B * 0.8))))
				using (Brush bPaper = new SolidBrush(paperColor.IsEmpty ? Color.WhiteSmoke : paperColor))
				using (Brush bPaper25 = new SolidBrush(paperColor.IsEmpty ? Color.Silver : Color.FromArgb((int)(paperColor.R * 0.9), (int)(paperColor.G * 0.9), (int)(paperColor.B * 0.9))))
				{
					int t = size + 1;

					// When not reversed, the picture sits at (1,1) and the faces hang off its
					// right and bottom edges. The right face uses the paper colour and the bottom
					// face the darker paper colour; each is filled, then outlined.
					if (!reversed)
					{
						// edges
						using (var path = new GraphicsPath())
						{
							var pts = new[] { new Point(width + 1, 0), new Point(width + t + 1, t), new Point(width + t + 1, height + t + 1), new Point(width + 1, height + 1), new Point(width + 1, 0) };
							path.AddLines(pts);

							gfx.FillPath(bPaper, path);
							gfx.DrawPath(pen, path);
						}
						using (var path = new GraphicsPath())
						{
							var pts = new[] { new Point(0, height + 1), new Point(width + 1, height + 1), new Point(width + t + 1, height + t + 1), new Point(t, height + t + 1), new Point(0, height + 1) };
							path.AddLines(pts);

							gfx.FillPath(bPaper25, path);
							gfx.DrawPath(pen, path);
						}
						// Each of the first two pairs runs from a near bottom corner to an inner
						// point and on to the matching far corner. The fifth line joins the two
						// inner points at y = height+2+size/2.
						gfx.DrawLine(pen, new Point(0, height + 1), new Point(t + size, height + 2 + size / 2));
						gfx.DrawLine(pen, new Point(t + size, height + 2 + size / 2), new Point(t + 0, height + t + 1));
						gfx.DrawLine(pen, new Point(width + 1, height + 1), new Point(width - t, height + 2 + size / 2));
						gfx.DrawLine(pen, new Point(width - t, height + 2 + size / 2), new Point(width + t + 1, height + t + 1));
						gfx.DrawLine(pen, new Point(t + size, height + 2 + size / 2), new Point(width - t, height + 2 + size / 2));

						// The top and left edges of the picture get the darker border pen.
						gfx.DrawLine(pen25, 0, 0, width + 1, 0);
						gfx.DrawLine(pen25, 0, 0, 0, height + 1);
						gfx.DrawImage(input, 1, 1, width, height);
					}
					else
					{
						// edges
						using (var path = new GraphicsPath())
						{
							// When reversed, the faces sit on the left and top, the fold lines are
							// mirrored to the top face, the picture moves to (t+1,t+1), and its
							// bottom and right edges get the darker border line.
							var pts = new[] { new Point(0, 0), new Point(t, t), new Point(t, height + t + 1), new Point(0, height + 1), new Point(0, 0) };
							path.AddLines(pts);

							gfx.FillPath(bPaper25, path);
							gfx.DrawPath(pen, path);
						}
						using (var path = new GraphicsPath())
						{
							var pts = new[] { new Point(0, 0), new Point(width + 1, 0), new Point(width + t + 1, t), new Point(t, t), new Point(0, 0) };
							path.AddLines(pts);

							gfx.FillPath(bPaper, path);
							gfx.DrawPath(pen, path);
						}
						gfx.DrawLine(pen, new Point(0, 0), new Point(t + size, 1 + size / 2));
						gfx.DrawLine(pen, new Point(t + size, 1 + size / 2), new Point(t + 0, t + 0));
						gfx.DrawLine(pen, new Point(width + 1, 0), new Point(width - t, 1 + size / 2));
						gfx.DrawLine(pen, new Point(width - t, 1 + size / 2), new Point(width + t + 1, t + 0));
						gfx.DrawLine(pen, new Point(t + size, 1 + size / 2), new Point(width - t, 1 + size / 2));

						gfx.DrawLine(pen25, 0 + t, 0 + t + height + 1, width + t + 1, t + height + 1);
						gfx.DrawLine(pen25, t + width + 1, 0 + t, t + width + 1, height + t + 1);
						gfx.DrawImage(input, t + 1, t + 1, width, height);
					}
				}
			}

			return res;
		}

		/// <summary>Draw a page number on the bottom right corner of an image</summary>
		public static void OverlayPageNumber(Image input, int pageNum, float emSize, Color textColor, Color maskColor)
		{
			// Draws onto the caller's image in place. The number is built as a path at the origin
			// and measured. The Graphics is then translated so the path's right and bottom bounds
			// land margin pixels inside the bottom-right corner, where margin is half the path's
			// bottom coordinate. Example: bounds Right 30 and Bottom 20 on an 800x600 image give
			// margin 10 and a translation of (760,570).
			Contract.NotNull(input, nameof(input));

			int width = input.Width;
			int height = input.Height;
			string text = pageNum.ToString();

			using (Graphics gfx = Graphics.FromImage(input))
			{
				gfx.SmoothingMode = SmoothingMode.HighQuality;
				using (Font font = new Font("Arial", emSize))
				{
					var format = StringFormat.GenericTypographic;
					using (var path = new GraphicsPath())
					{
						path.AddString(text, font.FontFamily, (int)font.Style, font.Size, Point.Empty, format);
						RectangleF rect = path.GetBounds();

						float margin = rect.Bottom / 2.0f;

						gfx.TranslateTransform(width - rect.Right - margin, height - rect.Bottom - margin);
						// The mask is stroked first with a 2.5-wide, round-joined pen so the text
						// filled afterwards sits on an outline. An empty colour skips that layer.
						if (!maskColor.IsEmpty)
						{
							using (var mask = new Pen(maskColor, 2.5f) { LineJoin = LineJoin.Round })
							{
								gfx.DrawPath(mask, path);
							}
						}
						if (!textColor.IsEmpty)
						{
							using (var brush = new SolidBrush(textColor))
							{
								gfx.FillPath(brush, path);
								gfx.FillPath(brush, path);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// HandleProcessCorruptedStateExceptions lets the catch blocks below receive
		/// AccessViolationException on .NET Framework. 16bpp grayscale returns true without reading
		/// any pixels, and any format not handled below returns false.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		public static unsafe bool IsGrayScale(Bitmap bitmap)
		{	// WARNING!!! may throw System.AccessViolationException

			Contract.NotNull(bitmap, nameof(bitmap));

			PixelFormat format = bitmap.PixelFormat;

			if (format == PixelFormat.Format16bppGrayScale)
			{
				return true;
			}
			else if (format == PixelFormat.Format24bppRgb)
			{
				// Pixels are read blue, green, red, and the first pixel whose three bytes differ
				// ends the scan with false.
				var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
				byte* scan = (byte*)(void*)data.Scan0;
				try
				{
					for (int y = 0; y < bitmap.Height; y++)
					{
						byte* pixel = scan;
						for (int x = 0; x < bitmap.Width; x++)
						{

							byte b = *(pixel++);
							byte g = *(pixel++);
							byte r = *(pixel++);

							if (b != g || g != r)
							{
								return false;
							}

						}
						scan += data.Stride;
					}

					return true;
				}
				catch (AccessViolationException)
				{ // ouch
					// A debugger, if attached, stops here; otherwise the image is reported as not
					// grayscale.
					if (Debugger.IsAttached) Debugger.Break();
					return false;
				}
				finally
				{
					// The lock is released on every exit path, including the early return of
					// false.
					bitmap.UnlockBits(data);
				}
			}
			else if (format == PixelFormat.Format8bppIndexed)
			{
				// Only the palette is checked, not which entries the pixels use, and entries with
				// alpha 0 are ignored. A palette holding an unused, opaque coloured entry
				// therefore gives false.
				bool someColor = false;
				foreach (Color entry in bitmap.Palette.Entries)
				{
					// only take into account non transparent pixels
					if (entry.A != 0)
					{
						if (entry.R != entry.G || entry.G != entry.B)
						{
							someColor = true;
							break;
						}
					}
				}

				if (!someColor)
				{
					return true;
				}

				return false;
			}
			else if (format == PixelFormat.Format32bppRgb
					|| format == PixelFormat.Format32bppPArgb
					|| format == PixelFormat.Format32bppArgb)
			{
				// Each pixel is read as one int, decoded with Color.FromArgb, and skipped if fully
				// transparent. The loop walks Width*Height ints from Scan0 as a single run, which
				// relies on each 32-bit row occupying exactly Width*4 bytes.
				var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
				int* scan = (int*)(void*)data.Scan0;
				try
				{
					for (int i = 0; i < data.Height * data.Width; i++)
					{
						int color = scan[i];
						var ncolor = Color.FromArgb(color);
						// only take into account non transparent pixels
						if (ncolor.A != 0)
						{
							if (ncolor.R != ncolor.G || ncolor.G != ncolor.B)
							{
								return false;
							}
						}
					}

					return true;
				}
				catch (AccessViolationException)
				{ // ouch
					if (Debugger.IsAttached) Debugger.Break();
					return false;
				}
				finally
				{
					bitmap.UnlockBits(data);
				}
			}

			return false;

		}

	}

}
