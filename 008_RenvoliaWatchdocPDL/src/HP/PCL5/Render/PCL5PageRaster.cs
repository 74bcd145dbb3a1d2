/*
 * Renders one PCL5 page into a 24-bit bitmap as a parser subclass: the base parser calls Command,
 * CommandHPGL2 and Text for each element it reads, and these update cursor, font, margin and
 * raster state in a PCL5GraphicState that draws through the shared Graphics. The constructor sizes
 * the bitmap from the requested size and quality and sets a zoom that maps page pixels at the real
 * raster DPI onto it. End rescales to the requested size when the two differ, and DC hands out the
 * result. Commands outside the handled set are ignored, and raster images are drawn as a grey
 * placeholder box.
 */
namespace Renvolia.Watchdoc.PDL.HP.PCL5.Render
{
	using Renvolia.IO;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.Drawing.Text;

	/// <summary>PCL5 Page Bitmp Rendering Graphics Context</summary>
	internal sealed class PCL5PageRaster : PCL5Parser
	{
		private JobDocument m_document;
		private int m_width, m_height;
		private bool m_keepRatio;
		private PageRenderingQuality m_quality;
		private int m_rasterWidth, m_rasterHeight;
		private int m_xDPI, m_yDPI;
		//Real Raster Coorditates
		private int m_xRealDPI, m_yRealDPI;
		private bool m_penDown;

		private Bitmap m_image;
		private Graphics m_gfx;
		private PCL5GraphicState m_gs;
		private PCL5PageParameters m_pageParams;

		public PCL5PageRaster(JobDocument document, PageFormat pageFormat, PCL5PageParameters pageParams, int width, int height, bool keepRatio, PageRenderingQuality quality)
		{
			m_document = document;
			m_width = width;
			m_height = height;
			m_keepRatio = keepRatio;
			m_quality = quality;
			m_pageParams = pageParams;

			// UltraLowQuality renders at half size and UltimateQuality at double; End rescales
			// both to the requested size. The other listed qualities render at exactly that size.
			switch (quality)
			{
				case PageRenderingQuality.UltraLowQuality:
					m_rasterWidth = width / 2;
					m_rasterHeight = height / 2;
					break;

				case PageRenderingQuality.LowQuality:
					m_rasterWidth = width;
					m_rasterHeight = height;
					break;

				case PageRenderingQuality.MediumQuality:
					m_rasterWidth = width;
					m_rasterHeight = height;
					break;

				case PageRenderingQuality.HighQuality:
					m_rasterWidth = width;
					m_rasterHeight = height;
					break;

				case PageRenderingQuality.UltraHighQuality:
					m_rasterWidth = width;
					m_rasterHeight = height;
					break;

				case PageRenderingQuality.UltimateQuality:
					m_rasterWidth = width * 2;
					m_rasterHeight = height * 2;
					break;

				case PageRenderingQuality.PageCoverage:
					m_rasterWidth = width;
					m_rasterHeight = height;
					break;
			}

			m_xRealDPI = m_pageParams.RasterDPI;
			m_yRealDPI = m_pageParams.RasterDPI;
			if (pageFormat.IsEmpty)
			{
				pageFormat = m_document.DefaultFormat;
			}

			// Page size in pixels at the real raster DPI; the 2.54 divisor takes the format size
			// as centimetres, e.g. 21 cm at 300 DPI gives (int)2480.3 = 2480.
			int pWidth = (int)(pageFormat.Width * m_xRealDPI / 2.54);
			int pHeight = (int)(pageFormat.Height * m_yRealDPI / 2.54);

			// Integer DPI that maps the full page onto the bitmap, e.g. an 827-pixel raster for
			// 2480 page pixels at 300 DPI gives 827*300/2480 = 100.
			m_xDPI = m_rasterWidth * m_xRealDPI / pWidth;
			m_yDPI = m_rasterHeight * m_yRealDPI / pHeight;

			//We always use 24ppbRGB for high-quality rendering

			m_image = new Bitmap(m_rasterWidth, m_rasterHeight, PixelFormat.Format24bppRgb);
			m_image.SetResolution(m_xDPI, m_yDPI);

			m_gs = new PCL5GraphicState(m_image, pWidth, pHeight, m_xRealDPI);
			m_gfx = m_gs.Graphics;
			// Zoom lets drawing use page pixels at the real DPI; with the numbers above it is
			// 100/300 horizontally.
			m_gs.SetZoom(((float)m_xDPI / m_xRealDPI), ((float)m_yDPI / m_yRealDPI));

			m_gfx.Clear(Color.White);
		}

		public override bool Start(BufferedBinaryStream stream)
		{
			return base.Start(stream);
		}
		public override bool End(BufferedBinaryStream stream)
		{

			// The graphic state is released before the bitmap is read for rescaling.
			m_gs.Dispose();
			// Sizes differ only for the qualities that halve or double the raster.
			if (m_rasterWidth != m_width || m_rasterHeight != m_height)
			{
				//Resize and Add Trial Watermark
				Bitmap bmp = new Bitmap(m_width, m_height, PixelFormat.Format24bppRgb);
				Graphics gfx = Graphics.FromImage(bmp);
				gfx.InterpolationMode = InterpolationMode.High;
				gfx.DrawImage(m_image, new Rectangle(0, 0, m_width, m_height));
				// Pen width is 8 pixels, or 4 for images 100 pixels wide or less; insetting by
				// half the width keeps the whole stroke inside the image.
				int border = (m_width > 100) ? 8 : 4;
				gfx.DrawRectangle(new Pen(new HatchBrush(HatchStyle.ZigZag, Color.Red, Color.Transparent), border), border / 2, border / 2, m_width - border, m_height - border);
				gfx.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
				gfx.DrawString("EXPERIMENTAL", new Font("Verdana", ((m_width > 100) ? 8 : 6)), Brushes.Red, border * 2, border * 2);
				gfx.Dispose();
				// The working bitmap is replaced, so DC returns the rescaled image.
				m_image.Dispose();
				m_image = bmp;
			}
			return base.End(stream);
		}
		public override bool Command(PCL5Operator command, char[] val, int count, byte[] data, long position)
		{
			switch (command)
			{
				case PCL5Operator.EnterHPGL2:
					// m_HPGL2 is a base-class field; switching language only flips it here and
					// draws nothing.
					m_HPGL2 = true;
					return true;
				case PCL5Operator.EnterPCL:
					m_HPGL2 = false;
					return true;
				case PCL5Operator.HorizontalCursorPCL:
					if (count > 0)
					{
						//add relative move
						if (val[0] == '+' || val[0] == '-')
						{
							m_gs.X += GetPCLValueInt(val, count);
						}
						else
						{
							m_gs.X = (GetPCLValueInt(val, count));
						}
					}
					break;

				case PCL5Operator.HorizontalCursorDP:
					if (count > 0)
					{
						if (val[0] == '+' || val[0] == '-')
						{
							// Decipoint values are converted to pixels by the graphic state before
							// being applied.
							m_gs.X += m_gs.DeciPointToPixel(GetPCLValueInt(val, count));
						}
						else
						{
							m_gs.X = m_gs.DeciPointToPixel(GetPCLValueInt(val, count));
						}
					}
					break;

				case PCL5Operator.VerticalCursorPCL:
					if (count > 0)
					{
						if (val[0] == '+' || val[0] == '-')
						{
							m_gs.Y += GetPCLValueInt(val, count);
						}
						else
						{
							m_gs.Y = (GetPCLValueInt(val, count));
						}
					}
					break;

				case PCL5Operator.VerticalCursorDP:
					if (count > 0)
					{
						if (val[0] == '+' || val[0] == '-')
						{
							m_gs.Y += m_gs.DeciPointToPixel(GetPCLValueInt(val, count));
						}
						else
						{
							m_gs.Y = m_gs.DeciPointToPixel(GetPCLValueInt(val, count));
						}
					}
					break;

				case PCL5Operator.VerticalCursorRow:
					// Adding 0.75 of a row puts the cursor on the baseline of the row instead of
					// its top.
					m_gs.Y = m_gs.RowToY((0.75f) + GetPCLValueInt(val, count));//on baseline
					break;
				case PCL5Operator.HorizontalCursorCol:
					m_gs.X = m_gs.ColToX(GetPCLValueInt(val, count));
					break;
				case PCL5Operator.TopMargin:
					// Margins are given in rows or columns and stored as distances by multiplying
					// by the current motion index, so a later index change does not move a margin
					// already set.
					m_gs.TopMargin = GetPCLValueFloat(val, count) * m_gs.VerticalMotionIndex;
					break;
				case PCL5Operator.LeftMargin:
					m_gs.LeftMargin = GetPCLValueFloat(val, count) * m_gs.HorizontalMotionIndex;
					break;
				case PCL5Operator.VerticalMotionIndex:
					m_gs.VerticalMotionIndex = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.HorizontalMotionIndex:
					m_gs.HorizontalMotionIndex = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.UnitOfMeasure:
					m_gs.UnitOfMeasure = GetPCLValueInt(val, count);
					break;
				case PCL5Operator.PrimaryHeight:
					m_gs.PrimaryHeight = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.PrimaryPitch:
					m_gs.PrimaryPitch = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.PrimarySpacing:
					m_gs.PrimarySpacing = GetPCLValueInt(val, count);
					break;
				case PCL5Operator.PrimaryTypeFaceFamily:
					int ttf = GetPCLValueInt(val, count);
					string strTTF = "Verdana";//Default (Sans Serif)
					// Values from 4096 upwards are folded back by subtracting their range base
					// before lookup. For example, 16901 - 16384 = 517, which maps to Times New
					// Roman. Values that don't match a case keep the Verdana default.
					if (ttf >= 4096)
					{
						// Each range is reduced by its base, e.g. 4101 - 4096 = 5 gives "Times
						// Roman"; values of 28672 and up subtract 28672.
						if (ttf < 8192) ttf -= 4096;
						else if (ttf < 8192 + 4096) ttf -= 8192;
						else if (ttf < 12288 + 4096) ttf -= 12288;
						else if (ttf < 16384 + 4096) ttf -= 16384;
						else if (ttf < 20480 + 8192) ttf -= 20480;
						else ttf -= 28672;
					}
					switch (ttf)
					{
						//Lucida 0 
						//Courier 3
						//Helvetica 4
						//Times Roman 5
						//Palatino 15
						//Mincho 80
						//Garamond 101
						//Lucid 193
						//Lucida Sans 196
						//Arial 218
						//Times New Roman 517
						case 0: strTTF = "Lucida Console"; break;
						case 3: strTTF = "Courier"; break;
						case 4: strTTF = "Helvetica"; break;
						case 5: strTTF = "Times Roman"; break;
						case 15: strTTF = "Palatino"; break;
						case 80: strTTF = "Mincho"; break;
						case 101: strTTF = "Garamond"; break;
						case 193: strTTF = "Lucida"; break;
						case 196: strTTF = "Lucida Sans"; break;
						case 218: strTTF = "Arial"; break;
						case 517: strTTF = "Times New Roman"; break;
					}
					m_gs.PrimaryTypeFaceFamily = strTTF;
					break;
				case PCL5Operator.HorizontalRecSizePCL:
					// Stored for the next fill-rectangle command, which draws at the current
					// cursor with this width and height.
					m_gs.RectangleWidth = GetPCLValueInt(val, count);
					return true;
				case PCL5Operator.VerticalRecSizePCL:
					m_gs.RectangleHeight = GetPCLValueInt(val, count);
					return true;
				case PCL5Operator.FillRectangularArea:
					//0:Solid Black, 1:White
					Brush br = Brushes.Red;//for test
					string param = GetPCLValue(val, count);
					// Only "0" (black) and "1" (white) select a colour; any other pattern value
					// fills in red.
					switch (param)
					{
						case "0":
							br = Brushes.Black;
							break;
						case "1":
							br = Brushes.White;
							break;
					}
					m_gfx.FillRectangle(br, m_gs.X, m_gs.Y, m_gs.RectangleWidth, m_gs.RectangleHeight);
					return true;
				case PCL5Operator.SetCompressionMethod:
					m_gs.Raster.CompressionMode = GetPCLValueInt(val, count);
					break;
				case PCL5Operator.RasterWidth:
					m_gs.Raster.SrcWidth = (GetPCLValueInt(val, count));
					break;
				case PCL5Operator.RasterYOffset:
					m_gs.Raster.AddYOffset(GetPCLValueInt(val, count));
					break;
				case PCL5Operator.RasterStart:
					m_gs.Raster.Start(GetPCLValueInt(val, count));
					break;//at cursor*
				case PCL5Operator.TransferRasterData:
					m_gs.Raster.AddRaster(GetPCLValueInt(val, count), data);
					break;
				case PCL5Operator.RasterEndB:
					//*[SrcWidth x SrcHeight] to [DstWidth x DstHeight] =Keep Aspect(Fit) :Stretch X/Y
					if (!m_gs.Raster.IsTransfering)
					{
						break;
					}
					m_gs.Raster.EndRaster();
					if (m_gs.Raster.SrcWidth == 0)
					{
						// Without an explicit raster width the source width is scaled from page
						// pixels to raster resolution.
						m_gs.Raster.SrcWidth = m_gs.SourceWidth * m_gs.RasterResolution / m_xRealDPI;
					}
					// Image size in page pixels, e.g. a 600-dot source width at 150 dots per inch
					// on a 300 DPI page gives 600*300/150 = 1200.
					float pwidth = m_gs.Raster.SrcWidth * m_xRealDPI / m_gs.RasterResolution;
					float pheight = m_gs.Raster.SrcHeight * m_yRealDPI / m_gs.RasterResolution;

					// The image content is not drawn; a silver box with a gray outline and both
					// diagonals marks its area.
					m_gs.FillRectangle(Brushes.Silver, pwidth, pheight);
					m_gs.DrawRectangle(Pens.Gray, pwidth, pheight);
					m_gs.DrawLine(Pens.Gray, 0, 0, pwidth, pheight);
					m_gs.DrawLine(Pens.Gray, pwidth, 0, 0, pheight);
					break;
				case PCL5Operator.RasterEndC:
					m_gs.Raster.EndRaster();
					// This end variant also resets compression and graphics margin, unlike
					// RasterEndB.
					m_gs.Raster.CompressionMode = 0;
					m_gs.Raster.GraphicsMargin = 0;
					break;
				case PCL5Operator.RasterResolution:
					m_gs.RasterResolution = GetPCLValueInt(val, count);
					break;
				case PCL5Operator.DestinationRasterWidth:
					m_gs.RasterDstWidth = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.DestinationRasterHeight:
					m_gs.RasterDstHeight = GetPCLValueFloat(val, count);
					break;
				case PCL5Operator.RasterHeight:
					m_gs.Raster.SrcHeight = GetPCLValueInt(val, count);
					break;
				default:
					//Do Not Support Now
					break;
			}

			return true;
		}

		public override bool CommandHPGL2(HPGL2Operator command, char[] buffer, int count, long position)
		{
			switch (command)
			{
				// Pen state is tracked only; no vector drawing reads it in this class.
				case HPGL2Operator.PenUp:
					m_penDown = false;
					break;
				case HPGL2Operator.PenDown:
					m_penDown = true;
					break;
				case HPGL2Operator.Label:
					string label = PCL5Parser.GetPCLValue(buffer, count);
					m_gs.DrawText(label);
					// Each label is followed by a fixed horizontal advance of 40 units, regardless
					// of label length.
					m_gs.X += 40.0f;
					break;
				case HPGL2Operator.PolylineEncoded:
					//too complex
					break;
			}

			return true;
		}
		public override bool Text(char[] text, int count, long position)
		{
			// An empty text run draws nothing.
			if (count == 0)
			{
				return true;
			}
			string label = PCL5Parser.GetPCLValue(text, count);
			m_gs.DrawText(label);
			return true;
		}

		public Image DC
		{
			get { return m_image; }
		}

		/// <summary>
		/// Graphics and graphic state are disposed only when disposing; the bitmap reference is
		/// dropped without being disposed here, so DC returns null afterwards.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_gfx != null)
				{
					m_gfx.Dispose();
				}
				if (m_gs != null)
				{
					m_gs.Dispose();
				}
			}
			this.m_gfx = null;
			this.m_image = null;
			this.m_gs = null;
			this.m_document = null;

			base.Dispose(disposing);
		}
	}
}
