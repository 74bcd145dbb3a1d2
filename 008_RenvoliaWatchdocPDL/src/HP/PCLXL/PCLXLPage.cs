/*
 * Renders one PCL XL page and keeps the page's layout facts. BeginPage reads the page attributes
 * from the attribute stack into media name, tray, paper type and centimetre size, and records
 * where the page starts in the stream. EndPage records the end offset and copy count, and
 * Serialize/Deserialize carry these values between runs. RenderImage seeks back to the recorded
 * start and builds a bitmap and a graphic state. It then decodes tag bytes until EndPage, sending
 * each operator to a handler that reads its attributes from the stack and updates the shared
 * graphic state m_gs. Images flow through BeginImage, then any number of ReadImage blocks, then
 * EndImage, sharing m_image, the source size, color mapping, depth and m_row.
 */
namespace Renvolia.Watchdoc.PDL.HP.PCLXL
{
	using Renvolia.Memory;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.Drawing.Text;
	using System.Globalization;
	using System.IO;
	using System.Runtime.InteropServices;
	using Renvolia.IO;
	using Renvolia.Diagnostics;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Render;

	/// <summary>Represents a PCLXL document page.</summary>
	internal sealed class PCLXLPage : IDisposable
	{
		/// <summary>
		/// Shared log sink for warnings and errors raised while decoding image data.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink(nameof(PCLXL), nameof(PCLXLPage));

		/// <summary>
		/// Render target created by RenderImage; it is either returned to the caller or disposed
		/// after downscaling, and the field is cleared in both cases.
		/// </summary>
		private Bitmap m_bitmap;
		/// <summary>
		/// Graphic state drawing onto m_bitmap; it exists only while RenderImage runs, so every
		/// operator handler depends on RenderImage having created it.
		/// </summary>
		private PCLXLGraphicState m_gs;

		#region -- members --

		/// <summary>
		/// Supplies the document, the source DPI used for zoom, the message log and the font
		/// processor.
		/// </summary>
		internal PCLXLAnalyzer m_analyzer;
		/// <summary>
		/// Set by SetColorSpace and reset to true by BeginPage; BeginImage and ReadImage use it to
		/// choose direct 24-bit RGB, three bytes per pixel and grayscale conversion of JPEG/PNG
		/// blocks.
		/// </summary>
		private bool m_isRGB = true;

		#region Page-related members

		/// <summary>
		/// Raw orientation value: 1 swaps width and height in BeginPage and sets Landscape in
		/// Serialize, while IsLandscape also accepts 3.
		/// </summary>
		private int m_orientation;
		/// <summary>
		/// Either a table name, the text of an array MediaSize, a built "C…X…" or "P…X…" custom
		/// name, the document default or "A4".
		/// </summary>
		private string m_mediasize;
		/// <summary>
		/// True only when CustomMediaSize came with a recognised unit; the centimetre size then
		/// comes from the attribute instead of the format table.
		/// </summary>
		private bool m_isCustomMediaSize;
		internal string m_mediatype;
		internal string m_inputtray;
		/// <summary>
		/// Page size in centimetres; RenderImage uses it for the kept aspect ratio and to derive
		/// the render DPI.
		/// </summary>
		internal double m_cmWidth;
		internal double m_cmHeight;
		/// <summary>
		/// Derived in RenderImage from the pixel size and the centimetre size, not read from the
		/// job.
		/// </summary>
		internal double m_xDPI, m_yDPI; // in pixels per inch
		/// <summary>
		/// Overwritten in EndPage only when PageCopies is present.
		/// </summary>
		internal int m_nbCopies = 1; // By default, a page is printed only once
		/// <summary>
		/// Pixel size of the render bitmap, including the quality scale factor.
		/// </summary>
		private int m_pxWidth, m_pxHeight;
		/// <summary>
		/// Cleared only for UltraLowQuality; images are then drawn as placeholder boxes and
		/// SelfTest markers are ignored.
		/// </summary>
		private bool m_renderImages = true;
		#endregion

		#region Statistics and such
		/// <summary>
		/// Page statistics carried through Serialize and Deserialize.
		/// </summary>
		internal double m_surfImages; // in square inch
		internal int m_textLength;
		#endregion

		#region Graphic state
		/// <summary>
		/// Last PageAngle seen; the graphic state receives its negation.
		/// </summary>
		private float m_pageAngle;
		/// <summary>
		/// Zero selects direct color in BeginImage and ReadImage; any other value uses the palette.
		/// </summary>
		private int m_colorMapping;
		/// <summary>
		/// 0 builds a 1-bit bitmap, 1 a 4-bit bitmap and any other value an 8-bit bitmap in
		/// BeginImage; 2 also triggers the in-place R/B swap in raw mode.
		/// </summary>
		private int m_colorDepth;
		/// <summary>
		/// Dimensions of the encoded image data, which size m_image and its locked rows.
		/// </summary>
		private int m_pxSourceWidth, m_pxSourceHeight;
		/// <summary>
		/// Drawn size of the image on the page; EndImage stretches m_image to it.
		/// </summary>
		private int m_pxImageWidth, m_pxImageHeight;
		/// <summary>
		/// Image assembled between BeginImage and EndImage; EndImage disposes it, and RenderImage
		/// disposes any image left over after a malformed page.
		/// </summary>
		private Bitmap m_image;
		#endregion

		#region Fonts
		/// <summary>
		/// Taken from the analyzer; SetFont asks it for a font by name.
		/// </summary>
		private PCLXLFontProcessor m_fontProcessor;
		/// <summary>
		/// Font chosen by SetFont; Text refuses to draw while it is null.
		/// </summary>
		internal IPCLXLFont m_currentFont;
		#endregion

		#region Image
		/// <summary>
		/// Delta-row seed row, kept across ReadImage calls because each row only patches the
		/// previous one; EndImage clears it so the next image starts from zeros.
		/// </summary>
		private byte[] m_row;
		#endregion

		/// <summary>
		/// Stream offsets of the page; RenderImage seeks to m_posStart before parsing.
		/// </summary>
		private long m_posStart, m_posEnd;

		public const int MAX_PATH_SIZE = 2048;

		#endregion

		/// <summary>
		/// Only stores references; no drawing resources exist until RenderImage.
		/// </summary>
		public PCLXLPage(PCLXLAnalyzer document)
		{
			m_analyzer = document;
			m_fontProcessor = document.FontProcessor;
		}

		/// <summary>Sérialise les informations de la page</summary>
		public object Serialize()
		{
			// Landscape is true only for orientation 1, and Fonts is always null.
			return new PCLXLPageParameters
			{
				PosStart = m_posStart,
				PosEnd = m_posEnd,
				MediaSize = m_mediasize,
				Tray = m_inputtray,
				Paper = m_mediatype,
				Width = m_cmWidth,
				Height = m_cmHeight,
				Landscape = (m_orientation == 1),
				NbCopies = m_nbCopies,
				ImageSurface = m_surfImages,
				TextLength = m_textLength,
				Fonts = null
			};
		}

		/// <summary>Désérialise les informations de la page</summary>
		public bool Deserialize(object data)
		{
			// Requires the exact parameter type, so subclasses return false; a null argument
			// throws NullReferenceException from GetType.
			if (data.GetType() != typeof(PCLXLPageParameters))
				return false;

			// Tray, paper type and orientation are not restored, so they keep their current field
			// values.
			var dataPage = (PCLXLPageParameters)data;
			m_posStart = dataPage.PosStart;
			m_posEnd = dataPage.PosEnd;
			m_mediasize = dataPage.MediaSize;
			m_cmWidth = dataPage.Width;
			m_cmHeight = dataPage.Height;
			m_nbCopies = dataPage.NbCopies;
			m_surfImages = dataPage.ImageSurface;
			m_textLength = dataPage.TextLength;
			return true;
		}

		/// <summary>Traitment d'un BeginPage (fin du précédant)</summary>
		public bool BeginPage(PCLXLStack stack)
		{
			// Saved so RenderImage can seek back and replay this page's operators.
			m_posStart = stack.Position;

			PCLXLValue valOrientation = stack.GetValue(PCLXLAttribute.Orientation);
			PCLXLValue valMediaSize = stack.GetValue(PCLXLAttribute.MediaSize);
			PCLXLValue valMediaType = stack.GetValue(PCLXLAttribute.MediaType);
			PCLXLValue valInputTray = stack.GetValue(PCLXLAttribute.MediaSource);
			PCLXLValue valSimplexMode = stack.GetValue(PCLXLAttribute.SimplexPageMode);
			PCLXLValue valDuplexMode = stack.GetValue(PCLXLAttribute.DuplexPageMode);
			// Cleared on every call, so a page only counts as custom when this BeginPage supplies
			// a usable custom size.
			this.m_isCustomMediaSize = false;

			// Orientation defaults to 0 when the attribute is missing; the float value is
			// truncated.
			this.m_orientation = valOrientation == null ? 0 : (int)valOrientation.x;
			if (valMediaSize == null)
			{
				// With no MediaSize, CustomMediaSize supplies width (a) and height (b) in the
				// units given by CustomMediaSizeUnits.
				var msValue = stack.GetValue(PCLXLAttribute.CustomMediaSize);
				var msUnit = stack.GetValue(PCLXLAttribute.CustomMediaSizeUnits);
				if (msValue != null)
				{
					var msX = msValue.a;
					var msY = msValue.b;
					// When no units attribute is present, unit code 1 is assumed; a code matching
					// none of the cases leaves the flag false, so the page falls back to the
					// default format below.
					var msC = msUnit == null ? 1 : msUnit.x;
					switch ((PCLUnit)msC)
					{
						case PCLUnit.Inch: //inch
							// An inch value of 8.5 gives 8.5 × 2.54 = 21.59 cm.
							m_cmWidth = msX * 2.54;
							m_cmHeight = msY * 2.54;
							m_isCustomMediaSize = true;
							break;
						case PCLUnit.Millimeter: //mm
							// 210 mm becomes 21 cm.
							m_cmWidth = msX / 10.0;
							m_cmHeight = msY / 10.0;
							m_isCustomMediaSize = true;
							break;
						case PCLUnit.TenthsOfAMillimeter: //0.1mm
							// 2100 tenths of a millimetre become 21 cm.
							m_cmWidth = msX / 100.0;
							m_cmHeight = msY / 100.0;
							m_isCustomMediaSize = true;
							break;
					}
					if (m_isCustomMediaSize)
					{
						// A known format name is preferred; failing that, a name is built from
						// whole or fractional source values. For example, 100 × 150 mm gives
						// "C10X15", and 4.5 × 6.5 inches gives "P4.5X6.5" because neither value
						// has a zero tenth.
						m_mediasize = PageFormat.GetNameBySize(m_cmWidth, m_cmHeight);
						if (String.IsNullOrEmpty(m_mediasize))
							if ((Math.Round(msX, 1, MidpointRounding.AwayFromZero) * 10) % 10 == 0 || (Math.Round(msY, 1, MidpointRounding.AwayFromZero) * 10) % 10 == 0)//if some rounded values are not divisable by 10s then it is presumed of being in centimeters
								m_mediasize = "C" + Math.Round(m_cmWidth, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "X" + Math.Round(m_cmHeight, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
							else m_mediasize = "P" + Math.Round(m_cmWidth / 2.54, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "X" + Math.Round(m_cmHeight / 2.54, 1, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);//inches
					}
				}
			}
			else if (valMediaSize.IsArray)
				m_mediasize = valMediaSize.Text;
			else
			{
				// Enumerated size codes map to names; several codes share a name, such as 15 and
				// 16 for A5, and unknown codes leave the name null so the default chain below
				// applies.
				switch ((int)valMediaSize.x)
				{
					case 0:
						m_mediasize = "LETTER";
						break;
					case 1:
						m_mediasize = "LEGAL";
						break;
					case 2:
						m_mediasize = "A4";
						break;
					case 3:
						m_mediasize = "EXECUTIVE";
						break;
					case 4:
						m_mediasize = "LEDGER";
						break;
					case 5:
						m_mediasize = "A3";
						break;
					case 10:
						m_mediasize = "B4";
						break;
					case 11:
						m_mediasize = "B5";
						break;
					case 15:
						m_mediasize = "A5";
						break;
					case 16:
						m_mediasize = "A5";
						break;
					case 17:
						m_mediasize = "A6";
						break;
					case 18:
						m_mediasize = "B6";
						break;
					case 20:
						m_mediasize = "A6";
						break;
					case 105: //jis 16k executive
						m_mediasize = "EXECUTIVE";
						break;
					case 106: //jis 8k letter
						m_mediasize = "LETTER";
						break;
					case 107: //jis 16k legal
						m_mediasize = "LEGAL";
						break;
					case 108: //jis 8k A4
						m_mediasize = "A4";
						break;
					case 109: //jis 32k B5
						m_mediasize = "B5";
						break;
					case 110: //jis 8k A3
						m_mediasize = "A3";
						break;
					case 111: //jis 16k B4
						m_mediasize = "B4";
						break;
					case 112: //jis 16k ledger
						m_mediasize = "LEDGER";
						break;
					case 113: //jis 32k A5
						m_mediasize = "A5";
						break;
					case 114: //jis 32k A6
						m_mediasize = "A6";
						break;
					case 115: //jis 32k B6
						m_mediasize = "B6";
						break;
					case 118:
						m_mediasize = "B5";
						break;
					case 151: //jis folio ?
						m_mediasize = "FOLIO";
						break;
					default:
						m_mediasize = null;
						break;
				}
			}

			// Named sizes fall back first to the document default format and then to "A4". The
			// centimetre size then comes from the format table, and only orientation 1 swaps it,
			// so a 21 × 29.7 format becomes 29.7 wide and 21 high.
			if (!m_isCustomMediaSize)
			{
				if (String.IsNullOrEmpty(m_mediasize))
					m_mediasize = m_analyzer.Document.DefaultFormat.Name;
				if (String.IsNullOrEmpty(m_mediasize))
					m_mediasize = "A4";
				var (width, height) = PageFormat.GetFormatSize(m_mediasize);
				if (m_orientation == 1)
				{
					m_cmWidth = height;
					m_cmHeight = width;
				}
				else
				{
					m_cmWidth = width;
					m_cmHeight = height;
				}
			}

			// Tray codes above 7 map to numbered extension trays, so code 9 gives "EXTTRAY2";
			// without MediaSource the previous tray value is kept.
			if (valInputTray != null)
			{
				switch ((int)valInputTray.x)
				{
					case 0:
						m_inputtray = "DEFAULT";
						break;
					case 1:
						m_inputtray = "AUTOSELECT";
						break;
					case 2:
						m_inputtray = "MANUALFEED";
						break;
					case 3:
						m_inputtray = "MULTIPURPOSE";
						break;
					case 4:
						m_inputtray = "UPPER";
						break;
					case 5:
						m_inputtray = "LOWER";
						break;
					case 6:
						m_inputtray = "ENVELOPE";
						break;
					case 7:
						m_inputtray = "THIRD";
						break;
					default:
						m_inputtray = "EXTTRAY" + (valInputTray.x - 7).ToString();
						break;
				}
			}
			// Media type is only overwritten when present, so an earlier value survives otherwise.
			if (valMediaType != null)
			{
				m_mediatype = valMediaType.Text;
			}

			// The duplex attribute wins when both are present; with neither, the document's
			// setting stays unchanged.
			if (valDuplexMode != null)
			{
				m_analyzer.Document.Duplex = true;
			}
			else if (valSimplexMode != null)
			{
				m_analyzer.Document.Duplex = false;
			}

			// Each page starts in RGB until SetColorSpace says otherwise.
			m_isRGB = true;

			// A live graphic state exists only during RenderImage; resetting it keeps the new page
			// from inheriting the previous page's drawing state.
			if (m_gs != null)
				m_gs.Reset(true);

			return true;
		}

		public bool EndPage(PCLXLStack stack)
		{
			// The end offset marks the page's extent for serialization.
			m_posEnd = stack.Position;

			var valNbCopies = stack.GetValue(PCLXLAttribute.PageCopies);
			// The copy count is truncated to int and only replaced when PageCopies is given.
			if (valNbCopies != null)
				m_nbCopies = (int)valNbCopies.x;

			return true;
		}

		public void Dispose()
		{
			this.Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposable members are released only when called from Dispose; the references are
		/// cleared in every case.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose disposable resources held by the instance

				m_bitmap?.Dispose();
				m_gs?.Dispose();
				m_image?.Dispose();
			}

			m_analyzer = null;
			m_image = null;
			m_gs = null;
			m_bitmap = null;
			m_currentFont = null;
			m_fontProcessor = null;
			m_row = null;
		}

		#region Rendering

		/// <summary>
		/// Returns a new image owned by the caller, or null when the stream cannot be positioned or
		/// the page contains a fatal tag. Requires BeginPage to have set m_posStart and the
		/// centimetre size.
		/// </summary>
		public Image RenderImage(BufferedBinaryStream stream, int width, int height, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			var pixelFormat = PixelFormat.Format24bppRgb;

			int computedHeight = height;
			// Keeping the ratio derives the height from the page shape. For example, width 850 on
			// a 21 × 29.7 cm page gives 850 × 29.7 / 21 = 1202.1, truncated to 1202.
			if (keepRatio)
				computedHeight = (int)(width * m_cmHeight / m_cmWidth);
			m_renderImages = true;
			int scale;
			TextRenderingHint trh;
			SmoothingMode sm;
			InterpolationMode im;
			CompositingQuality cq;
			PixelOffsetMode pom;
			// Each quality level picks GDI+ hints and a pixel format. Only UltimateQuality renders
			// at twice the size and is downscaled later, and renders under 256 pixels high switch
			// to a different interpolation mode.
			switch (quality)
			{
				case PageRenderingQuality.UltraLowQuality:
					scale = 1;
					trh = TextRenderingHint.SingleBitPerPixel;
					sm = SmoothingMode.None;
					im = InterpolationMode.NearestNeighbor;
					cq = CompositingQuality.HighSpeed;
					pom = PixelOffsetMode.None;
					m_renderImages = false;
					break;
				case PageRenderingQuality.LowQuality:
					scale = 1;
					trh = (computedHeight < 256) ? TextRenderingHint.SingleBitPerPixel : TextRenderingHint.SingleBitPerPixelGridFit;
					sm = SmoothingMode.HighSpeed;
					im = (computedHeight < 256) ? InterpolationMode.Low : InterpolationMode.NearestNeighbor;
					cq = CompositingQuality.HighSpeed;
					pom = PixelOffsetMode.HighSpeed;
					break;
				case PageRenderingQuality.MediumQuality:
					scale = 1;
					trh = TextRenderingHint.AntiAlias;
					sm = SmoothingMode.AntiAlias;
					im = (computedHeight < 256) ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBilinear;
					cq = CompositingQuality.HighSpeed;
					pom = PixelOffsetMode.HighSpeed;
					pixelFormat = PixelFormat.Format32bppArgb;
					break;
				case PageRenderingQuality.UltraHighQuality:
					scale = 1;
					trh = TextRenderingHint.AntiAlias;
					sm = SmoothingMode.HighQuality;
					im = computedHeight < 256 ? InterpolationMode.HighQualityBilinear : InterpolationMode.HighQualityBicubic;
					cq = CompositingQuality.AssumeLinear;
					pom = PixelOffsetMode.HighQuality;
					pixelFormat = PixelFormat.Format32bppPArgb;
					break;
				case PageRenderingQuality.UltimateQuality:
					scale = 2;
					trh = TextRenderingHint.AntiAliasGridFit;
					sm = SmoothingMode.HighQuality;
					im = (computedHeight < 256) ? InterpolationMode.Bilinear : InterpolationMode.Bicubic;
					cq = CompositingQuality.AssumeLinear;
					pom = PixelOffsetMode.HighQuality;
					pixelFormat = PixelFormat.Format32bppPArgb;
					break;
				case PageRenderingQuality.PageCoverage:
					scale = 1;
					trh = TextRenderingHint.AntiAlias;
					sm = SmoothingMode.HighQuality;
					im = InterpolationMode.Low;
					cq = CompositingQuality.HighSpeed;
					pom = PixelOffsetMode.HighSpeed;
					pixelFormat = PixelFormat.Format32bppArgb;
					break;
				default:
					scale = 1;
					trh = TextRenderingHint.AntiAlias;
					sm = SmoothingMode.HighQuality;
					im = (computedHeight < 256) ? InterpolationMode.Bilinear : InterpolationMode.Bicubic;
					cq = CompositingQuality.AssumeLinear;
					pom = PixelOffsetMode.HighQuality;
					pixelFormat = PixelFormat.Format32bppPArgb;
					break;
			}
			// For example, 850 px on 21 cm gives 2.54 × 850 / 21 ≈ 102.8 DPI.
			m_pxWidth = width * scale;
			m_pxHeight = computedHeight * scale;
			m_xDPI = 2.54 * m_pxWidth / m_cmWidth;
			m_yDPI = 2.54 * m_pxHeight / m_cmHeight;

			// The graphic state draws on this bitmap, and every operator handler goes through it.
			m_bitmap = new Bitmap(m_pxWidth, m_pxHeight, pixelFormat);
			m_gs = new PCLXLGraphicState(m_bitmap);

			Graphics g = m_gs.Surface;
			// A silver background makes the page edge visible when margins are shown; otherwise
			// the page starts white.
			g.Clear(showMargins ? Color.Silver : Color.White);
			g.TextRenderingHint = trh;
			g.SmoothingMode = sm;
			g.InterpolationMode = im;
			g.CompositingQuality = cq;
			g.PixelOffsetMode = pom;

			// The zoom maps job units to render pixels; a 600 DPI job drawn at 102.8 DPI gets
			// about 0.171 on that axis.
			m_gs.SetZoom((float)m_xDPI / m_analyzer.DpiX, (float)m_yDPI / m_analyzer.DpiY);

			if (stream.Seek(m_posStart, SeekOrigin.Begin) != m_posStart)
				return null;

			// Holds the last decoded data value until an attribute tag binds it into the stack.
			PCLXLValue currentValue = null;
			PCLXLStack stack = new PCLXLStack(stream);

			int currentByte;
			int currentByteType;
			// Loop flag; the EndPage operator sets it false to stop after the current byte.
			bool eop = true;

			while (eop && (currentByte = stream.ReadByte()) != -1)
			{
				// The parser's table classifies each byte as data value, attribute tag, operator,
				// embedded-data length or stream binding; any other class aborts the render with
				// null.
				currentByteType = PCLXLParser.HP_tagValueMap[currentByte];
				switch (currentByteType)
				{
					case 0x02: // DataVal
						// ReadValue consumes the value's own bytes, so the next byte read is the
						// following tag.
						currentValue = stack.ReadValue(currentByte, stream);
						continue;
					case 0x08: // AttrUByte
						if (currentValue == null)
						{
							m_analyzer.AddMessage(true, JobParseErrorCode.ProtocolError, "AttrUByte found without preceding DataVal", stream.RealPosition - 1);
							return null;
						}
						// The attribute id is the next byte; currentValue is not cleared, so a
						// second attribute tag would bind the same value.
						int attrId = stream.ReadByte();
						stack[attrId] = currentValue;
						continue;
					case 0x01: // Operator
						// Operators run one at a time. Session or page boundaries inside a page
						// abort with null, EndPage ends the loop and unknown operators are
						// ignored.
						try
						{
							switch (currentByte)
							{
								case (int)PCLXLOperator.BeginSession: // BeginSession
									m_analyzer.AddMessage(true, JobParseErrorCode.LogicalError, "BeginSession cannot be present inside a page declaration!", stream.RealPosition - 1);
									return null;
								case (int)PCLXLOperator.EndSession: // EndSession
									m_analyzer.AddMessage(true, JobParseErrorCode.LogicalError, "EndSession cannot be present inside a page declaration!", stream.RealPosition - 1);
									return null;
								case (int)PCLXLOperator.BeginPage: // BeginPage
									m_analyzer.AddMessage(true, JobParseErrorCode.LogicalError, "BeginPage cannot be present inside a page declaration!", stream.RealPosition - 1);
									return null;
								case (int)PCLXLOperator.EndPage:
									eop = false;
									break;
								case (int)PCLXLOperator.SelfTesting:
									SelfTest(stack, stream);
									break;
								case (int)PCLXLOperator.PopGS:
									PopGS(stack);
									break;
								case (int)PCLXLOperator.PushGS:
									PushGS(stack);
									break;
								case (int)PCLXLOperator.SetClipReplace:
									SetClipReplace(stack);
									break;
								case (int)PCLXLOperator.SetBrushSource:
									SetBrushSource(stack);
									break;
								case (int)PCLXLOperator.SetCharAngle:
									SetCharAngle(stack);
									break;
								case (int)PCLXLOperator.SetCharScale:
									SetCharScale(stack);
									break;
								case (int)PCLXLOperator.SetCharShear:
									SetCharShear(stack);
									break;
								case (int)PCLXLOperator.SetColorSpace:
									SetColorSpace(stack);
									break;
								case (int)PCLXLOperator.SetClipRectangle:
									SetClipRectangle(stack);
									break;
								case (int)PCLXLOperator.SetClipToPage:
									SetClipToPage(stack);
									break;
								case (int)PCLXLOperator.SetCursor:
									SetCursor(stack);
									break;
								case (int)PCLXLOperator.SetFillMode:
									SetFillMode(stack);
									break;
								case (int)PCLXLOperator.SetFont:
									SetFont(stack);
									break;
								case (int)PCLXLOperator.SetLineDash:
									SetLineDash(stack);
									break;
								case (int)PCLXLOperator.SetPageDefaultCTM:
									SetPageDefaultCTM(stack);
									break;
								case (int)PCLXLOperator.SetPageOrigin:
									SetPageOrigin(stack);
									break;
								case (int)PCLXLOperator.SetPageRotation:
									SetPageRotation(stack);
									break;
								case (int)PCLXLOperator.SetPageScale:
									SetPageScale(stack);
									break;
								case (int)PCLXLOperator.SetPenSource:
									SetPenSource(stack);
									break;
								case (int)PCLXLOperator.SetPenWidth:
									SetPenWidth(stack);
									break;
								case (int)PCLXLOperator.SetROP:
									SetRop(stack);
									break;
								case (int)PCLXLOperator.SetCharBoldValue:
									SetCharBoldValue(stack);
									break;
								case (int)PCLXLOperator.SetClipMode:
									SetClipMode(stack);
									break;
								case (int)PCLXLOperator.RectanglePath:
									RectanglePath(stack);
									break;
								case (int)PCLXLOperator.ClosePath:
									CloseSubPath(stack);
									break;
								case (int)PCLXLOperator.NewPath:
									NewPath(stack);
									break;
								case (int)PCLXLOperator.PaintPath:
									PaintPath(stack);
									break;
								case (int)PCLXLOperator.BezierPath:
									BezierPath(stack);
									break;
								case (int)PCLXLOperator.BezierRelPath:
									BezierRelPath(stack);
									break;
								case (int)PCLXLOperator.EllipsePath:
									EllipsePath(stack);
									break;
								case (int)PCLXLOperator.LinePath:
									LinePath(stack);
									break;
								case (int)PCLXLOperator.LineRelPath:
									LineRelPath(stack);
									break;
								case (int)PCLXLOperator.Rectangle:
									Rectangle(stack);
									break;
								case (int)PCLXLOperator.Ellipse:
									Ellipse(stack);
									break;
								case (int)PCLXLOperator.Text:
									this.Text(stack);
									break;
								case (int)PCLXLOperator.BeginImage:
									BeginImage(stack);
									break;
								case (int)PCLXLOperator.ReadImage:
									ReadImage(stack);
									break;
								case (int)PCLXLOperator.EndImage:
									EndImage(stack);
									break;
								default:
									break;
							}
						}
						catch (System.Threading.ThreadAbortException)
						{
							throw;
						}
						catch (Exception)
						{
						}
						// Clearing the stack after every operator, even a failed one, keeps its
						// attributes from leaking into the next operator.
						stack.Reset();
						continue;
					// Embedded data that no operator consumed is skipped; a byte-length tag
					// followed by 0x10 skips 16 bytes.
					case 0x07: // Embedded Data Byte Length
						int dataLength = stream.ReadByte();
						stream.Seek(dataLength, SeekOrigin.Current);
						continue;
					case 0x06: // Embedded Data UInt32 Length
						// The four-byte length form skips larger blocks the same way.
						dataLength = (int)stream.ReadDWord();
						stream.Seek(dataLength, SeekOrigin.Current);
						continue;
					case 0x05: // Stream Binding ID
						m_analyzer.AddMessage(true, JobParseErrorCode.LogicalError, "There can be only one Stream Binding ID per document!", stream.RealPosition - 1);
						return null;
					default:
						return null;
				}
			} // while byte != -1

			// Only a BeginImage without a matching EndImage leaves an image behind here.
			if (m_image != null) // Can only occur on a malformed page.
				m_image.Dispose();
			m_image = null;

			// The graphic state is released before m_bitmap is read or handed out, so drawing on
			// it is finished.
			m_gs.Dispose();
			m_gs = null;
			Bitmap outputImage = null;
			// A fresh bitmap of width × computedHeight is drawn from the render bitmap whenever
			// the scale is 2 or the height changed; with scale 2 this halves both dimensions.
			if ((computedHeight != height) || (scale != 1))
			{
				outputImage = new Bitmap(width, computedHeight, pixelFormat);
				using (Graphics gOut = Graphics.FromImage(outputImage))
				{
					// LowQuality downsamples bilinearly; every other level uses high-quality
					// bicubic.
					gOut.InterpolationMode = (quality == PageRenderingQuality.LowQuality) ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic;
					gOut.DrawImage(m_bitmap, 0, 0, width, computedHeight);
					m_bitmap.Dispose();
					m_bitmap = null;
				}
			}
			else
			{
				// The render bitmap itself is returned, and the field is cleared so Dispose does
				// not free the caller's image.
				outputImage = m_bitmap;
				m_bitmap = null;
			}

			return outputImage;
		}

		#endregion

		#region Routines de traitement des des operateurs

		#region Path contrôl

		/// <summary>
		/// Adds absolute line segments. An embedded point list is used when NumberOfPoints and
		/// PointType are both present, then EndPoint if given, so both forms can appear in one
		/// call. Missing embedded data logs an error and also skips EndPoint.
		/// </summary>
		private void LinePath(PCLXLStack stack)
		{
			PCLXLValue valEndPoint = stack.GetValue(PCLXLAttribute.EndPoint);
			PCLXLValue valNumberOfPoints = stack.GetValue(PCLXLAttribute.NumberOfPoints);
			PCLXLValue valPointType = stack.GetValue(PCLXLAttribute.PointType);
			if (valNumberOfPoints != null && valPointType != null)
			{
				Slice embedded = stack.ReadEmbeddedData();
				if (embedded.IsNull)
				{
					m_analyzer.AddMessage(true, JobParseErrorCode.ProtocolError, "LineRelPath error: expected embedded data bloc not found!", stack.Position);
					return;
				}

				int nbpoints = (int)valNumberOfPoints.x;
				int type = (int)valPointType.x;
				var reader = embedded.ToSliceReader();
				// Each point is decoded with the encoding given by PointType.
				for (int ptnum = 0; ptnum < nbpoints; ptnum++)
				{
					ConvertPointData(ref reader, type, out long xx, out long yy);
					m_gs.AddLinePath(xx, yy);
				}
			}
			if (valEndPoint != null)
			{
				var xx = valEndPoint.a;
				var yy = valEndPoint.b;
				m_gs.AddLinePath(xx, yy);
			}
		}

		/// <summary>
		/// Each embedded point is an offset from the previous point, starting from the cursor read
		/// before the loop. A cursor at (100,100) with deltas (10,0) and (0,5) adds (110,100) and
		/// (110,105).
		/// </summary>
		private void LineRelPath(PCLXLStack stack)
		{
			PCLXLValue valEndPoint = stack.GetValue(PCLXLAttribute.EndPoint);
			PCLXLValue valNumberOfPoints = stack.GetValue(PCLXLAttribute.NumberOfPoints);
			PCLXLValue valPointType = stack.GetValue(PCLXLAttribute.PointType);
			if (valNumberOfPoints != null && valPointType != null)
			{
				Slice embedded = stack.ReadEmbeddedData();
				if (embedded.IsNull)
				{
					m_analyzer.AddMessage(true, JobParseErrorCode.ProtocolError, "LineRelPath error: expected embedded data bloc not found!", stack.Position);
					return;
				}

				int nbpoints = (int)valNumberOfPoints.x;
				int type = (int)valPointType.x;
				float firstX = m_gs.X;
				float firstY = m_gs.Y;
				var reader = embedded.ToSliceReader();
				for (int ptnum = 0; ptnum < nbpoints; ptnum++)
				{
					ConvertPointData(ref reader, type, out long xx, out long yy);
					firstX += xx;
					firstY += yy;
					m_gs.AddLinePath(firstX, firstY);
				}
			}
			// EndPoint is offset from m_gs.X and m_gs.Y as they stand after any embedded points
			// were added.
			if (valEndPoint != null)
			{
				var xx = m_gs.X + valEndPoint.a;
				var yy = m_gs.Y + valEndPoint.b;
				m_gs.AddLinePath(xx, yy);
			}
		}

		/// <summary>
		/// Without NumberOfPoints, one curve is built from ControlPoint1, ControlPoint2 and
		/// EndPoint. A missing attribute throws, and RenderImage's catch drops the operator.
		/// </summary>
		private void BezierPath(PCLXLStack stack)
		{
			PCLXLValue valNumberOfPoints = stack.GetValue(PCLXLAttribute.NumberOfPoints);

			if (valNumberOfPoints == null)
			{
				var ctrlPoint1 = stack.GetValue(PCLXLAttribute.ControlPoint1);
				var ctrlPoint2 = stack.GetValue(PCLXLAttribute.ControlPoint2);
				var endPoint = stack.GetValue(PCLXLAttribute.EndPoint);

				m_gs.AddBezierPath(ctrlPoint1.a, ctrlPoint1.b, ctrlPoint2.a, ctrlPoint2.b, endPoint.a, endPoint.b);

				return;
			}

			var valPointType = stack.GetValue(PCLXLAttribute.PointType);

			Slice embedded = stack.ReadEmbeddedData();

			int nbpoints = (int)valNumberOfPoints.x;
			int type = (int)valPointType.x;

			var reader = embedded.ToSliceReader();

			// Each iteration consumes three points for one curve, so a count of 6 yields two
			// curves in absolute coordinates.
			for (int ptnum = 0; ptnum < nbpoints; ptnum += 3)
			{
				ConvertPointData(ref reader, type, out long xx1, out long yy1);
				ConvertPointData(ref reader, type, out long xx2, out long yy2);
				ConvertPointData(ref reader, type, out long xx3, out long yy3);
				m_gs.AddBezierPath(xx1, yy1, xx2, yy2, xx3, yy3);
			}
		}

		/// <summary>
		/// All three points of a curve are offsets from that curve's start, and the next curve
		/// starts at the previous curve's end.
		/// </summary>
		private void BezierRelPath(PCLXLStack stack)
		{
			PCLXLValue valNumberOfPoints = stack.GetValue(PCLXLAttribute.NumberOfPoints);
			if (valNumberOfPoints == null)
			{
				var ctrlPoint1 = stack.GetValue(PCLXLAttribute.ControlPoint1);
				var ctrlPoint2 = stack.GetValue(PCLXLAttribute.ControlPoint2);
				var endPoint = stack.GetValue(PCLXLAttribute.EndPoint);

				float firstX = m_gs.X;
				float firstY = m_gs.Y;
				m_gs.AddBezierPath(firstX + ctrlPoint1.a, firstY + ctrlPoint1.b, firstX + ctrlPoint2.a, firstY + ctrlPoint2.b, firstX + endPoint.a, firstY + endPoint.b);

				return;
			}

			var valPointType = stack.GetValue(PCLXLAttribute.PointType);

			Slice embedded = stack.ReadEmbeddedData();

			int nbpoints = (int)valNumberOfPoints.x;
			int type = (int)valPointType.x;

			var reader = embedded.ToSliceReader();

			float currentX = m_gs.X;
			float currentY = m_gs.Y;

			// For example, starting at (0,0) with end offset (30,0), the next triple is measured
			// from (30,0).
			for (int ptnum = 0; ptnum < nbpoints; ptnum += 3)
			{
				ConvertPointData(ref reader, type, out long xx1, out long yy1);
				ConvertPointData(ref reader, type, out long xx2, out long yy2);
				ConvertPointData(ref reader, type, out long xx3, out long yy3);
				m_gs.AddBezierPath(currentX + xx1, currentY + yy1, currentX + xx2, currentY + yy2, currentX + xx3, currentY + yy3);
				currentX += xx3;
				currentY += yy3;
			}
		}

		/// <summary>
		/// Decodes one x,y pair in the given PointType encoding; signed forms use two's complement,
		/// so byte 200 becomes −56 and 65535 becomes −1. Unknown types throw, which makes
		/// RenderImage skip the operator.
		/// </summary>
		private static void ConvertPointData(ref SliceReader reader, int type, out long x, out long y)
		{
			long val;
			switch (type)
			{
				case 0x00: // UBYTE
					x = reader.ReadByte();
					y = reader.ReadByte();
					break;
				case 0x01: // SBYTE
					val = reader.ReadByte();
					x = val > 127 ? val - 256 : val;
					val = reader.ReadByte();
					y = val > 127 ? val - 256 : val;
					break;
				case 0x02: // UINT16
					x = reader.ReadFixed16();
					y = reader.ReadFixed16();
					break;
				case 0x03: // SINT16
					val = reader.ReadFixed16();
					x = val > 32767 ? val - 65536 : val;
					val = reader.ReadFixed16();
					y = val > 32767 ? val - 65536 : val;
					break;
				default:
					throw new NotSupportedException("Cannot decode Point Data of this type");
			}
		}

		#endregion

		private void SetPageDefaultCTM(PCLXLStack stack)
		{
			// Returns the graphic state to its default page transform through Reset(false).
			m_gs.Reset(false);
		}

		private bool SetPageOrigin(PCLXLStack stack)
		{
			PCLXLValue valPageOrigin = stack.GetValue(PCLXLAttribute.PageOrigin);
			// Uses the x,y pair of the PageOrigin value.
			m_gs.SetOrigin(valPageOrigin.x, valPageOrigin.y);
			return true;
		}

		private bool SetPageRotation(PCLXLStack stack)
		{
			PCLXLValue valPageAngle = stack.GetValue(PCLXLAttribute.PageAngle);
			m_pageAngle = valPageAngle.a;
			// The stored angle keeps the job's sign, while the graphic state receives the negated
			// angle.
			m_gs.SetRotation(-valPageAngle.a);
			return true;
		}

		private void SetPageScale(PCLXLStack stack)
		{
			PCLXLValue valPageScale = stack.GetValue(PCLXLAttribute.PageScale);
			m_gs.SetScale(valPageScale.a, valPageScale.b);
		}

		/// <summary>
		/// Sets the color space and fills the shared palette in place. Other color spaces only
		/// clear m_isRGB and leave the palette unchanged. A PaletteCount of -1 marks that no
		/// palette was supplied.
		/// </summary>
		private void SetColorSpace(PCLXLStack stack)
		{
			PCLXLValue valColorSpace = stack.GetValue(PCLXLAttribute.ColorSpace);
			PCLXLValue valPaletteData = stack.GetValue(PCLXLAttribute.PaletteData);
			PCLXLValue valPaletteDepth = stack.GetValue(PCLXLAttribute.PaletteDepth);

			m_isRGB = (valColorSpace.x == (int)PCLXLColorSpace.RGB);

			Color[] palette = m_gs.Palette;
			if (valColorSpace.x == (int)PCLXLColorSpace.Gray)
			{
				if (valPaletteData != null) // Palette is supplied
				{
					// A two-entry gray palette under ROP3 0x88 becomes a mask: a value of 255 maps
					// to transparent and any other value to black.
					if (valPaletteData.Count == 2 && m_gs.ROP3 == 0x88)
					{
						int valGray0 = valPaletteData.GetByteAt(0);
						int valGray1 = valPaletteData.GetByteAt(1);
						palette[0] = (valGray0 == 255) ? Color.Transparent : Color.Black;
						palette[1] = (valGray1 == 255) ? Color.Transparent : Color.Black;
						m_gs.PaletteCount = 2;
					}
					else
					{
						// Otherwise each gray byte becomes an opaque gray entry, limited to the
						// palette length.
						int clindex = Math.Min(palette.Length, valPaletteData.Count);
						for (int i = 0; i < clindex; ++i)
						{
							int themap = valPaletteData.GetByteAt(i);
							palette[i] = Color.FromArgb(themap, themap, themap);
						}
						m_gs.PaletteCount = clindex;
					}
				}
				else
				{
					// With no palette data the count is always -1 here, and a full 256-step gray
					// ramp is written, which needs a palette of at least 256 entries.
					m_gs.PaletteCount = (valPaletteData == null) ? -1 : valPaletteData.Count;
					for (int i = 0; i < 256; ++i)
						palette[i] = Color.FromArgb(i, i, i);
				}
			}
			else if (valColorSpace.x == (int)PCLXLColorSpace.RGB)
			{
				if (valPaletteData != null)
				{
					// Palette is supplied
					int numRGBValues = valPaletteData.Count;
					// Six RGB bytes under ROP3 0x88 give the two-color form taken from offsets 0
					// and 3.
					if (numRGBValues == 6 && m_gs.ROP3 == 0x88)
					{
						int rgb0 = valPaletteData.GetColorAt(0);
						int rgb1 = valPaletteData.GetColorAt(3);
						palette[0] = Color.FromArgb(rgb0);
						palette[1] = Color.FromArgb(rgb1);
						m_gs.PaletteCount = 2;
					}
					else
					{
						// Each three-byte group becomes one entry, so 12 bytes give four entries
						// and a count of 4.
						int off = 0;
						for (int i = 0; off < numRGBValues; off += 3, ++i)
							palette[i] = Color.FromArgb(valPaletteData.GetColorAt(off));
						m_gs.PaletteCount = numRGBValues / 3;
					}
				}
				else
					m_gs.PaletteCount = -1;
			}

			// The modified array is assigned back so the graphic state sees the new palette.
			m_gs.Palette = palette;
		}

		/// <summary>Replaces the clip region with the current path.</summary>
		private void SetClipReplace(PCLXLStack stack)
		{
			// Only the Normal clip region replaces the clip; other values leave both the clip and
			// the path untouched.
			PCLXLValue clipMode = stack.GetValue(PCLXLAttribute.ClipRegion);

			if (clipMode.x != (int)PCLXLClipMode.Normal)
				return;
			using (GraphicsPath gp = new GraphicsPath())
			{
				// An empty current path becomes an empty rectangle, so nothing remains drawable
				// until the clip is reset.
				if (m_gs.GraphicsPath.PointCount == 0)
					gp.AddRectangle(RectangleF.Empty);
				else
					gp.AddPath(m_gs.GraphicsPath, false);
				m_gs.SetClip(gp);
			}
			// The path is consumed by the clip, so later path operators start fresh.
			m_gs.ResetPath();
		}

		private void SetClipToPage(PCLXLStack stack)
		{
			// Clipping to the page also discards the pending path.
			m_gs.ResetClip();
			m_gs.ResetPath();
		}

		private void SetClipRectangle(PCLXLStack stack)
		{
			PCLXLValue bbox = stack.GetValue(PCLXLAttribute.BoundingBox);
			using (GraphicsPath gp = new GraphicsPath())
			{
				// The bounding box is left, top, right, bottom; (100,200,300,400) clips to a 200 ×
				// 200 area at (100,200).
				gp.AddRectangle(RectangleF.FromLTRB(bbox.a, bbox.b, bbox.c, bbox.d));
				m_gs.SetClip(gp);
			}
			m_gs.ResetPath();
		}

		private void PushGS(PCLXLStack stack)
		{
			// Saves the graphic state; PopGS restores the most recent save.
			m_gs.Save();
		}

		private void PopGS(PCLXLStack stack)
		{
			m_gs.Restore();
		}

		private void SetRop(PCLXLStack stack)
		{
			// SetColorSpace checks ROP3 0x88, so the ROP must be set before the color space for
			// the two-color mask palettes to apply.
			PCLXLValue valROP3 = stack.GetValue(PCLXLAttribute.ROP3);
			m_gs.SetROP((int)valROP3.x);
		}

		private void SetCursor(PCLXLStack stack)
		{
			PCLXLValue valPoint = stack.GetValue(PCLXLAttribute.Point);
			m_gs.SetCursor(valPoint.a, valPoint.b);
		}

		private void SetPenSource(PCLXLStack stack)
		{
			PCLXLValue valRGBColor;
			PCLXLValue valGrayLevel;
			PCLXLValue valNullPen;

			valRGBColor = stack.GetValue(PCLXLAttribute.RGBColor);
			valGrayLevel = stack.GetValue(PCLXLAttribute.GrayLevel);
			valNullPen = stack.GetValue(PCLXLAttribute.NullPen);

			// Precedence is NullPen, then gray, then RGB, then black when none is given.
			if (valNullPen != null)
			{ // transparent
				m_gs.SetPen(null);
			}
			else if (valGrayLevel != null)
			{ // gray
				int clmap = (int)valGrayLevel.x;
				m_gs.SetPen(new Pen(Color.FromArgb(clmap, clmap, clmap)));
			}
			else if (valRGBColor != null)
			{ // rgb
				// Components above 255 make Color.FromArgb throw, and RenderImage then drops the
				// operator.
				m_gs.SetPen(new Pen(Color.FromArgb((int)valRGBColor[0], (int)valRGBColor[1], (int)valRGBColor[2])));
			}
			else
				m_gs.SetPen(new Pen(Color.Black));
		}

		private void SetPenWidth(PCLXLStack stack)
		{
			PCLXLValue valPenWidth;
			valPenWidth = stack.GetValue(PCLXLAttribute.PenWidth);
			// Pen width is truncated to an integer.
			m_gs.SetPenWidth((int)valPenWidth.x);
		}

		private void SetCharAngle(PCLXLStack stack)
		{
			PCLXLValue valCharAngle;
			valCharAngle = stack.GetValue(PCLXLAttribute.CharAngle);
			m_gs.SetCharAngle(valCharAngle.a);
		}

		private void SetCharScale(PCLXLStack stack)
		{
			PCLXLValue valCharScale;
			valCharScale = stack.GetValue(PCLXLAttribute.CharScale);
			m_gs.SetCharScale(valCharScale.a, valCharScale.b);
		}

		private void SetCharShear(PCLXLStack stack)
		{
			PCLXLValue valCharShear;
			valCharShear = stack.GetValue(PCLXLAttribute.CharShear);
			m_gs.SetCharShear(valCharShear.a, valCharShear.b);
		}

		private void SetCharBoldValue(PCLXLStack stack)
		{
			PCLXLValue valCharBoldValue;
			valCharBoldValue = stack.GetValue(PCLXLAttribute.CharBoldValue);
			m_gs.CharBoldValue = valCharBoldValue.a;
		}

		private void SetLineDash(PCLXLStack stack)
		{
			PCLXLValue valNoDash = stack.GetValue(PCLXLAttribute.SolidLine);
			if (valNoDash == null)
			{
				// Dash style and offset are read but not used; the graphic state only learns
				// dashed versus solid.
				_ = stack.GetValue(PCLXLAttribute.LineDashStyle);
				_ = stack.GetValue(PCLXLAttribute.DashOffset);
				m_gs.SetLineDash(true);
			}
			else
				m_gs.SetLineDash(false);
		}


		private void SetFillMode(PCLXLStack stack)
		{
			PCLXLValue valFillMode = stack.GetValue(PCLXLAttribute.FillMode);
			// FillMode 1 selects true, and every other value selects false.
			if (valFillMode.x == 1)
				m_gs.SetFillMode(true);
			else
				m_gs.SetFillMode(false);
		}

		private void SetBrushSource(PCLXLStack stack)
		{
			// Protects against Null Brush.
			PCLXLValue valNoBrush = stack.GetValue(PCLXLAttribute.NullBrush);
			// A null brush also resets the text color to black, so text stays visible.
			if (valNoBrush != null)
			{
				m_gs.SetBrush(null);
				m_gs.SetTextColor(Color.Black);
				return;
			}

			PCLXLValue valGrayLevel = stack.GetValue(PCLXLAttribute.GrayLevel);
			PCLXLValue valRGBColor = stack.GetValue(PCLXLAttribute.RGBColor);
			PCLXLValue valPrimaryArray = stack.GetValue(PCLXLAttribute.PrimaryArray);
			PCLXLValue valPrimaryDepth = stack.GetValue(PCLXLAttribute.PrimaryDepth);
			PCLXLValue valPatternSelectID = stack.GetValue(PCLXLAttribute.PatternSelectID);

			// Precedence is gray, RGB, primary array, pattern and then a dark red fallback; text
			// color always follows the brush color.
			if (valGrayLevel != null)
			{
				int clmap = (int)valGrayLevel.x;
				Color clr = Color.FromArgb(clmap, clmap, clmap);
				m_gs.SetBrush(new SolidBrush(clr));
				m_gs.SetTextColor(clr);
			}
			else if (valRGBColor != null)
			{
				Color clr = Color.FromArgb((int)valRGBColor[0], (int)valRGBColor[1], (int)valRGBColor[2]);
				m_gs.SetBrush(new SolidBrush(clr));
				m_gs.SetTextColor(clr);
			}
			else if ((valPrimaryArray != null) && (valPrimaryDepth != null))
			{ // Primary array
				Color clr;
				// Three or more primaries give RGB, a single primary gives gray, and any other
				// count falls back to red.
				if (valPrimaryArray.Count >= 3)
					clr = Color.FromArgb((int)valPrimaryArray[0], (int)valPrimaryArray[1], (int)valPrimaryArray[2]);
				else if (valPrimaryArray.Count == 1)
				{
					int clv = (int)valPrimaryArray.x;
					clr = Color.FromArgb(clv, clv, clv);
				}
				else
					clr = Color.Red;
				m_gs.SetBrush(new SolidBrush(clr));
				m_gs.SetTextColor(clr);
			}
			else if (valPatternSelectID != null)
			{
				// Pattern: use the palette's second color when available
				Color clr = Color.Transparent;
				// Patterns are approximated with palette entry 1, entry 0 when only one exists, or
				// black.
				if (m_gs.PaletteCount >= 2)
					clr = m_gs.Palette[1];
				else if (m_gs.PaletteCount == 1)
					clr = m_gs.Palette[0];
				else
					clr = Color.Black;
				m_gs.SetBrush(new SolidBrush(clr));
				m_gs.SetTextColor(clr);
			}
			else
			{
				m_gs.SetBrush(Brushes.DarkRed);
				m_gs.SetTextColor(Color.Red);
			}
		}

		#region Font & Text

		private void SetFont(PCLXLStack stack)
		{
			PCLXLValue valFontName = stack.GetValue(PCLXLAttribute.FontName);
			PCLXLValue valCharSize = stack.GetValue(PCLXLAttribute.CharSize);
			PCLXLValue valSymbolSet = stack.GetValue(PCLXLAttribute.SymbolSet);

			string font_name = valFontName.Text;
			// The font is fetched only when the name changes; size and symbol set are updated on
			// every call.
			if (m_currentFont?.Name != font_name)
				m_currentFont = m_fontProcessor.GetFont(font_name);

			m_gs.CharSize = valCharSize.a;
			m_gs.SymbolSet = (int)valSymbolSet.x;
		}

		/// <summary>
		/// Text is delegated to the current font together with the graphic state, both spacing
		/// arrays and the operator's start position.
		/// </summary>
		private void Text(PCLXLStack stack)
		{
			PCLXLValue valText = stack.GetValue(PCLXLAttribute.TextData);
			PCLXLValue valDeltaX = stack.GetValue(PCLXLAttribute.XSpacingData);
			PCLXLValue valDeltaY = stack.GetValue(PCLXLAttribute.YSpacingData);

			if (m_currentFont == null)
			{
				m_analyzer.AddMessage(true, JobParseErrorCode.LogicalError, "Cannot output text without a selected font !", stack.Position);
				return;
			}

			m_currentFont.Text(m_gs, valText, valDeltaX, valDeltaY, stack.StartPosition);
		}

		#endregion

		private void NewPath(PCLXLStack stack)
		{
			m_gs.ResetPath();
		}

		private void CloseSubPath(PCLXLStack stack)
		{
			m_gs.CloseSubPath();
		}

		private void PaintPath(PCLXLStack stack)
		{
			m_gs.PaintPath();
		}

		private void Rectangle(PCLXLStack stack)
		{
			// Rectangle and Ellipse discard any pending path, add their own shape and paint it at
			// once.
			NewPath(stack);
			RectanglePath(stack);
			PaintPath(stack);
		}

		private void RectanglePath(PCLXLStack stack)
		{
			PCLXLValue valBoundingBox = stack.GetValue(PCLXLAttribute.BoundingBox);
			m_gs.AddRectanglePath(valBoundingBox.a, valBoundingBox.b, valBoundingBox.c, valBoundingBox.d);
		}

		private void Ellipse(PCLXLStack stack)
		{
			NewPath(stack);
			EllipsePath(stack);
			PaintPath(stack);
		}

		private void EllipsePath(PCLXLStack stack)
		{
			PCLXLValue valBoundingBox = stack.GetValue(PCLXLAttribute.BoundingBox);
			m_gs.AddEllipsePath(valBoundingBox.a, valBoundingBox.b, valBoundingBox.c, valBoundingBox.d);
		}

		/// <summary>
		/// Reads two attributes through the stack indexer. Three marker values select: recording
		/// the source size into both source and image sizes, filling a hatched block below the
		/// cursor at StartLine with height BlockHeight, or outlining the image area. Markers are
		/// ignored when images are not rendered.
		/// </summary>
		private void SelfTest(PCLXLStack stack, BufferedBinaryStream stream)
		{
			var comment = stack[PCLXLAttribute.ReservedForSwathKeyData];
			var length = stack[PCLXLAttribute.DataLength];
			var value = (comment == null) ? -1 : (m_renderImages ? comment.x : -1);
			if (value == 0x68704000)
			{
				var valSourceWidth = stack.GetValue(PCLXLAttribute.SourceWidth);
				var valSourceHeight = stack.GetValue(PCLXLAttribute.SourceHeight);
				m_pxImageWidth = m_pxSourceWidth = (int)valSourceWidth.x;
				m_pxImageHeight = m_pxSourceHeight = (int)valSourceHeight.x;
			}
			else if (value == 0x68704001)
			{
				var valModY = stack.GetValue(PCLXLAttribute.StartLine);
				var valModH = stack.GetValue(PCLXLAttribute.BlockHeight);
				float px = m_gs.X;
				float py = m_gs.Y + valModY.x;
				float pw = m_pxImageWidth;
				float ph = valModH.x;
				m_gs.Surface.FillRectangle(new HatchBrush(HatchStyle.BackwardDiagonal, Color.Red, Color.Silver), px, py, pw, ph);
			}
			else if (value == 0x68704002)
			{
				m_gs.Surface.DrawRectangle(Pens.Red, m_gs.X, m_gs.Y, m_pxImageWidth - 1, m_pxImageHeight - 1);
			}
			// Any DataLength bytes are skipped in the stream, so the parser resumes after them.
			if (length != null && length.x > 0)
			{
				stream.Seek(length.x, SeekOrigin.Current);
			}
		}

		#region Image

		/// <summary>
		/// DestinationSize is stored even when images are off, so EndImage can draw a placeholder
		/// of the right size.
		/// </summary>
		private void BeginImage(PCLXLStack stack)
		{
			var valImageSize = stack.GetValue(PCLXLAttribute.DestinationSize);
			m_pxImageWidth = (int)valImageSize.x;
			m_pxImageHeight = (int)valImageSize.y;

			if (m_renderImages)
			{
				PCLXLValue valSclType, valColorDepth, valInputWidth, valInputHeight;
				valSclType = stack.GetValue(PCLXLAttribute.ColorMapping);
				valColorDepth = stack.GetValue(PCLXLAttribute.ColorDepth);
				valInputWidth = stack.GetValue(PCLXLAttribute.SourceWidth);
				valInputHeight = stack.GetValue(PCLXLAttribute.SourceHeight);

				m_colorMapping = (int)valSclType.x;
				m_colorDepth = (int)valColorDepth.x;
				m_pxSourceWidth = (int)valInputWidth.x;
				m_pxSourceHeight = (int)valInputHeight.x;

				// Direct color with RGB uses a 24-bit bitmap and needs no palette.
				if (m_colorMapping == 0 && m_isRGB)
				{
					m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format24bppRgb);
					return;
				}
				if (m_colorDepth == 0)
				{
					// One-bit images take two palette entries. A -1 count with a 256-entry palette
					// means no palette was supplied, so black and white are used.
					m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format1bppIndexed);
					// Image.Palette returns a copy, so each edited palette is assigned back to the
					// bitmap.
					ColorPalette curPal = m_image.Palette;
					Color[] imgPal = m_gs.Palette;
					if (imgPal.Length == 256 && m_gs.PaletteCount == -1)
					{
						curPal.Entries[0] = Color.Black;
						curPal.Entries[1] = Color.White;
					}
					else if (imgPal.Length >= 2)
					{
						curPal.Entries[0] = imgPal[0];
						curPal.Entries[1] = imgPal[1];
					}
					else
					{
						curPal.Entries[0] = Color.Black;
						curPal.Entries[1] = Color.White;
					}
					m_image.Palette = curPal;
				}
				else if (m_colorDepth == 1)
				{
					// Four-bit images copy the first 16 palette entries.
					m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format4bppIndexed);
					ColorPalette curPal = m_image.Palette;
					Color[] imgPal = m_gs.Palette;
					for (int i = 0; i < 16; ++i)
						curPal.Entries[i] = imgPal[i];
					m_image.Palette = curPal;
				}
				else
				{
					m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format8bppIndexed);
					ColorPalette curPal = m_image.Palette;
					// Eight-bit direct gray gets a linear ramp; otherwise the 256 palette entries
					// are copied.
					if (m_colorMapping == 0 && !m_isRGB)
					{
						for (int i = 0; i < 256; ++i)
							curPal.Entries[i] = Color.FromArgb(i, i, i);
					}
					else
					{
						Color[] imgPal = m_gs.Palette;
						for (int i = 0; i < 256; ++i)
							curPal.Entries[i] = imgPal[i];
					}
					m_image.Palette = curPal;
				}
			}
		}

		/// <summary>Reads RAW image or PJL formatted images from embedded data.</summary>
		private unsafe void ReadImage(PCLXLStack stack)
		{
			if (m_renderImages)
			{
				if (m_image == null)
					throw new InvalidOperationException("ReadImage called without BeginImage");

				var valBlockY = stack.GetValue(PCLXLAttribute.StartLine);
				var valBlockNbRows = stack.GetValue(PCLXLAttribute.BlockHeight);
				var valEncoding = stack.GetValue(PCLXLAttribute.CompressMode);
				var valPad = stack.GetValue(PCLXLAttribute.PadBytesMultiple);
				var embeddedData = stack.ReadEmbeddedData();
				if (embeddedData.IsNull)
				{
					m_analyzer.AddMessage(true, JobParseErrorCode.ProtocolError, "ReadImage error: expected embedded data bloc not found!", stack.Position);
					return;
				}

				// Row padding defaults to 4, and a pad of 0 is treated as 4.
				int pcl_pad = (valPad == null) ? 4 : (int)valPad.x;
				if (pcl_pad == 0)
					pcl_pad = 4;

				int dataWidth = m_pxSourceWidth;
				int lblockNbRows = (int)valBlockNbRows.x;
				int lblockY = (int)valBlockY.x;

				int dataIndex = 0;
				int blockLength = embeddedData.Count;
				// 3 for direct RGB, 0 for depth 0 where pixels are bit-packed, and 1 otherwise.
				int pixelsPerByte = (m_isRGB && m_colorMapping == 0) ? 3 : ((m_colorDepth == 0) ? 0 : 1);
				PixelFormat destPixFmt = m_image.PixelFormat;

				switch (valEncoding.x)
				{
					case 0: // RAW "uncompressed"
						{
							// If each line is not pad-aligned, make it so :
							int bytesPerLine = pixelsPerByte == 0 ? ((dataWidth + 7) >> 3) : (dataWidth * pixelsPerByte);
							if (pcl_pad == 4)
							{
								if ((bytesPerLine & 0x03) > 0)
									bytesPerLine += 4 - (bytesPerLine & 0x03);
							}
							else
							{
								if ((bytesPerLine % pcl_pad) > 0)
									bytesPerLine += pcl_pad - (bytesPerLine % pcl_pad);
							}

							// The 24-bit bitmap stores bytes as blue, green, red, so RGB rows are
							// swapped in place in the embedded buffer, row by padded row, stopping
							// at the first row that would run past the data.
							if (m_colorDepth == 2)
							{
								// Oops perform RGB swap!!!
								if (pixelsPerByte == 3)
								{
									int source = 0;
									int spaceLen = m_pxSourceWidth * 3;
									fixed (byte* rawDataPtr = &embeddedData.DangerousGetPinnableReference())
									{
										for (int i = 0; i < lblockNbRows; ++i)
										{
											int endPos = source + spaceLen;
											if (endPos > embeddedData.Count)
												break;
											for (int j = source; j < endPos; j += 3)
											{
												byte tmprgb = rawDataPtr[j];
												rawDataPtr[j] = rawDataPtr[j + 2];
												rawDataPtr[j + 2] = tmprgb;
											}
											source += bytesPerLine;
										}
									}
								}
								Rectangle lockbox = new Rectangle(0, lblockY, m_pxSourceWidth, lblockNbRows);
								var bitmapData = m_image.LockBits(lockbox, ImageLockMode.WriteOnly, destPixFmt);
								IntPtr scan0 = bitmapData.Scan0;
								if (scan0 == IntPtr.Zero)
								{
									Sioux.Warning("Null scan0 detected for Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with raw compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")");
								}
								else
								{
									try
									{
										// The block is copied in one piece only when it fits in
										// the locked rows; since GDI+ aligns strides to four
										// bytes, rows line up with the default padding.
										if (embeddedData.Count <= (long)bitmapData.Height * bitmapData.Stride)
										{
											embeddedData.CopyTo(scan0, embeddedData.Count);
										}
										else
										{
											Sioux.Warning("RAW image error: data size does not match (" + embeddedData.Count + "!=" + (bitmapData.Height * bitmapData.Stride) + ")");
										}
									}
									catch (Exception ex)
									{
										Sioux.Error("Marshall Copy(" + embeddedData + "," + embeddedData.Count + "," + scan0 + ") failed for Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with raw compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")", ex);
									}
								}
								m_image.UnlockBits(bitmapData);
							}
							else /* 8-bit or 1 bit raw*/
							{
								Rectangle lockbox = new Rectangle(0, lblockY, m_pxSourceWidth, lblockNbRows);
								var bitmapData = m_image.LockBits(lockbox, ImageLockMode.WriteOnly, destPixFmt);
								IntPtr scan0 = bitmapData.Scan0;
								try
								{
									// For 8-bit and 1-bit raw data, the copy length is the locked
									// area's size rather than the embedded length.
									embeddedData.CopyTo(scan0, (long)bitmapData.Height * bitmapData.Stride);
								}
								catch (Exception ex)
								{
									Sioux.Error("Marshall Copy(" + embeddedData + "," + embeddedData.Count + "," + scan0 + ") failed for Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with raw compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")", ex);
								}
								m_image.UnlockBits(bitmapData);
							}
						}
						break;
					case 1: // RLE
						{
							// One-bit rows pack 8 pixels per byte, and depth 1 stores two pixels
							// per byte, so 101 pixels need 51 bytes before padding.
							int destWidth = pixelsPerByte == 0 ? (dataWidth + 7) / 8 : dataWidth * pixelsPerByte;
							int decodedLineLength = m_colorDepth == 1 ? ((destWidth + 1) >> 1) : destWidth;
							if (pcl_pad > 1)
							{
								if (pcl_pad == 4)
									decodedLineLength = (decodedLineLength + 3) & ~3;
								else
								{
									if ((decodedLineLength % pcl_pad) > 0)
										decodedLineLength += pcl_pad - (decodedLineLength % pcl_pad);
								}
							}

							// decodedLineLength contains now the line length in bytes of the uncompressed data.
							int decodedLength = decodedLineLength * lblockNbRows;

							byte[] decodedData = new byte[decodedLength];
							int dstOffset = 0;

							try
							{
								// RLE control bytes: 0x80 is ignored; a byte above 0x80 repeats
								// the next byte 0x101 − c times, so 0xFF gives 2 and 0x81 gives
								// 128; a lower byte copies c + 1 literal bytes, so 0x7F copies
								// 128.
								while (dataIndex < blockLength)
								{
									int c = embeddedData[dataIndex++];
									// Spare Bytes
									if (c == 0x80)
										continue;
									// RLE
									else if (c > 0x80)
									{
										int runsLenght = 0x101 - c;
										byte clr = embeddedData[dataIndex++];
										for (int i = runsLenght; i > 0; --i)
											decodedData[dstOffset++] = clr;
									}
									// Literal
									else
									{
										int dataLength = c + 1;
										for (int i = dataLength; i > 0; --i)
											decodedData[dstOffset++] = embeddedData[dataIndex++];
									}
								}
								// RGB rows are swapped to blue, green, red within each padded row;
								// an overrun only logs a warning.
								if (pixelsPerByte == 3)
								{ // Swap R and B for RGB modes
									int source = 0;
									int spaceLen = m_pxSourceWidth * 3;
									try
									{
										for (int i = 0; i < lblockNbRows; ++i)
										{
											int endPos = source + spaceLen;
											for (int j = source; j < endPos; j += 3)
											{
												byte tmprgb = decodedData[j];
												decodedData[j] = decodedData[j + 2];
												decodedData[j + 2] = tmprgb;
											}
											source += decodedLineLength;
										}
									}
									catch (IndexOutOfRangeException)
									{
										Sioux.Warning("overflow at offset=" + source);
									}
								}
							}
							catch (Exception ex) when (!ex.IsFatalError()) // overflow on encoding error
							{
							}

							Rectangle lockbox = new Rectangle(0, lblockY, m_pxSourceWidth, lblockNbRows);
							var bitmapData = m_image.LockBits(lockbox, ImageLockMode.WriteOnly, destPixFmt);
							IntPtr scan0 = bitmapData.Scan0;
							if (scan0 == IntPtr.Zero)
							{
								Sioux.Warning("Null scan0 detected for Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with RLE compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")");
							}
							else
							{
								try
								{
									// When the bitmap stride is wider than a decoded row, rows are
									// copied one by one; for example 10 eight-bit pixels with pad
									// 1 make 10-byte rows placed at a 12-byte stride.
									if (bitmapData.Stride > decodedLineLength)
									{
										int offsetSrc = 0;
										var offsetDest = scan0;
										while (offsetSrc < dstOffset)
										{
											int currlen = Math.Min(decodedLineLength, dstOffset - offsetSrc);
											if (currlen < 0) break;
											Marshal.Copy(decodedData, offsetSrc, offsetDest, currlen);
											offsetSrc += decodedLineLength;
											offsetDest += bitmapData.Stride;
										}
									}
									else if (dstOffset <= bitmapData.Stride * bitmapData.Height)
									{
										Marshal.Copy(decodedData, 0, scan0, dstOffset);
									}
									else if (Sioux.IsInfo)
									{
										Sioux.Warning("RLE decompression error: uncompressed data size does not match (" + dstOffset + "!=" + (bitmapData.Stride * bitmapData.Height) + ")");
									}
								}
								catch (Exception ex) when (!ex.IsFatalError())
								{
									Sioux.Error("Marshall Copy failed for RLE Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with RLE compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")", ex);
								}
							}
							m_image.UnlockBits(bitmapData);
						}
						break;
					case 2: // JPEG / PNG
						{
							// Compressed picture blocks need a 32-bit ARGB bitmap, so an image in
							// another format is replaced and its earlier rows are lost.
							if (m_image != null && m_image.PixelFormat != PixelFormat.Format32bppArgb)
							{
								m_image.Dispose();
								m_image = null;
							}

							if (m_image == null)
								m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format32bppArgb);
							Image jImg = null;
							try
							{
								using (var substream = new MemoryStream(embeddedData.Array, embeddedData.Offset, embeddedData.Count, false))
									jImg = new Bitmap(substream);
								// For a non-RGB color space, the decoded picture is turned to
								// grayscale unless it is already 8-bit indexed.
								if (!m_isRGB && jImg.PixelFormat != PixelFormat.Format8bppIndexed)
								{
									Image bImg = PreviewImageFilter.ConvertToGrayscale(jImg);
									jImg.Dispose();
									jImg = bImg;
								}

								using (Graphics gx = Graphics.FromImage(m_image))
									gx.DrawImage(jImg, 0, lblockY, m_image.Width, jImg.Height);
							}
							finally
							{
								if (jImg != null)
									jImg.Dispose();
								jImg = null;
							}
						}
						break;
					case 3: // Delta row
						{
							// Depth 1 halves the byte count, matching two pixels per byte.
							int bytesPerLine = pixelsPerByte == 0 ? ((dataWidth + 7) >> 3) : (dataWidth * pixelsPerByte);
							if (m_colorDepth == 1)
								bytesPerLine >>= 1;
							// Seed row width rounds bytesPerLine + 7 down to a multiple of four:
							// 30 gives 36 and 33 gives 40.
							int lineWidth = (bytesPerLine + 7) & 0x7FFFFFFC; // Align on padding 4
							if (m_row == null || m_row.Length != lineWidth)
								m_row = new byte[lineWidth];

							byte[] workdata = m_row;
							byte[] linedata;
							// RGB rows need a separate buffer for the swapped bytes; other formats
							// copy the seed row directly.
							if (pixelsPerByte == 3)
								linedata = new byte[dataWidth * pixelsPerByte + 4];
							else
								linedata = workdata;

							// Rows are emitted until the embedded data runs out; BlockHeight only
							// appears in log messages on this path.
							while (dataIndex < blockLength)
							{
								int skip, skipped;
								unsafe
								{
									fixed (byte* rawDataPtr = &embeddedData.DangerousGetPinnableReference(), rowPtr = workdata, linePtr = linedata)
									{
										byte* cmdPtr = rawDataPtr + dataIndex;
										byte* dataEndPtr = rawDataPtr + embeddedData.Count;
										byte* rowEndPtr = rowPtr;
										byte* rowEndComputedPtr = rowEndPtr + workdata.Length;

										if ((cmdPtr + 2) > dataEndPtr)
											throw new InvalidOperationException("Invalid DRC encoded image: row header exceeds encoded data");

										// Each row starts with a two-byte count of command bytes,
										// low byte first; a count of 0 repeats the seed row
										// unchanged.
										skip = (*cmdPtr++);
										skip |= (*cmdPtr++) << 8;

										if (skip != 0)
										{
											if ((dataIndex + skip + 2) > embeddedData.Count)
												throw new InvalidOperationException("Invalid DRC encoded image: rowSize is greater than encoded data! Format may not be supported");
											for (skipped = 0; skipped < skip; )
											{
												// A command byte holds an offset in its low 5 bits
												// and a replacement count of 1 to 8 in its top 3
												// bits; 0x45 moves 5 bytes forward and then replaces
												// 3 bytes.
												int code = (*cmdPtr++);
												++skipped;
												int length = (code & 0x1F);
												int skipLength = (code >> 5) + 1;
												// An offset of 31 continues in the following bytes,
												// adding each one and carrying on while a byte
												// equals 255.
												if (length == 31)
												{
													if (cmdPtr >= dataEndPtr)
														throw new InvalidOperationException("Invalid DRC encoded image: source buffer seems to be corrupted");
													int extraSkip = (*cmdPtr++);
													++skipped;
													while ((extraSkip == 255) && (skipped < skip))
													{
														length += 255;
														extraSkip = (*cmdPtr++);
														++skipped;
													}
													length += extraSkip;
												}
												rowEndPtr += length;
												// Moving past the end of the seed row throws, which
												// abandons the rest of the block.
												if ((rowEndPtr + skipLength) > rowEndComputedPtr)
													throw new InvalidOperationException("Invalid DRC encoded image: source buffer seems to be corrupted");
												// Replacement bytes are copied only while enough
												// counted command bytes remain for them.
												if (skip - skipped >= skipLength)
													for (int i = skipLength; i > 0; --i)
														*rowEndPtr++ = *cmdPtr++;
												skipped += skipLength;
											}
										}

										// The next row header begins right after this row's
										// commands.
										dataIndex = (int)(cmdPtr - rawDataPtr);

										if (pixelsPerByte == 3)
										{
											// Swap R/B color
											byte* src = rowPtr;
											byte* dst = linePtr;
											// Writes each pixel as blue, green, red from the seed
											// row's red, green, blue.
											for (int j = dataWidth; j > 0; --j)
											{
												byte r = *src++;
												byte g = *src++;
												*dst++ = *src++;
												*dst++ = g;
												*dst++ = r;
											}
										}
									}
								}
								// Each decoded row is written to one bitmap row, and lblockY then
								// advances to the next row.
								Rectangle lockbox = new Rectangle(0, lblockY, m_pxSourceWidth, 1);
								var bitmapData = m_image.LockBits(lockbox, ImageLockMode.WriteOnly, destPixFmt);
								try
								{
									if (linedata.Length >= bytesPerLine)
										Marshal.Copy(linedata, 0, bitmapData.Scan0, bytesPerLine);
									else
										Sioux.Warning("Delta Row decompression error, uncompressed data size does not match (" + linedata.Length + "!=" + bytesPerLine + ")");
								}
								catch (Exception ex) when (!ex.IsFatalError())
								{
									Sioux.Error("Marshall Copy failed for DRC Image (" + m_pxSourceWidth + "x" + m_pxSourceHeight + ") with Delta Row compression (depth=" + m_colorDepth + ", block y=" + lblockY + " height=" + lblockNbRows + ")", ex);
								}
								finally
								{
									m_image.UnlockBits(bitmapData);
								}
								++lblockY;
							} // while available data)
						}
						break;
					default:
						if (m_image != null)
						{
							m_image.Dispose();
							m_image = null;
						}
						// Unsupported compression replaces the image with a silver box, a red
						// border and a label giving its size.
						m_image = new Bitmap(m_pxSourceWidth, m_pxSourceHeight, PixelFormat.Format24bppRgb);
						using (Graphics gx = Graphics.FromImage(m_image))
						{
							gx.FillRectangle(Brushes.Silver, 0, 0, m_image.Width, m_image.Height);
							gx.DrawRectangle(Pens.Red, 0, 0, m_image.Width - 1, m_image.Height - 1);
							gx.DrawString("Image " + m_pxSourceWidth + "x" + m_pxSourceHeight, new Font("Arial", 8), Brushes.Black, 10, 10);
						}
						break;
				}
			}
		}

		private void EndImage(PCLXLStack stack)
		{
			// Clearing the seed row keeps delta rows of the next image from building on this one.
			m_row = null;
			try
			{
				if (m_renderImages)
				{
					if (m_image != null)
						m_gs.DrawImage(m_gs.X, m_gs.Y, m_image, m_pxImageWidth, m_pxImageHeight, false);
				}
				else
				{
					// With images off, a silver box of the destination size marks where the image
					// would be.
					m_gs.Surface.FillRectangle(Brushes.Silver, m_gs.X, m_gs.Y, m_pxImageWidth, m_pxImageHeight);
					m_gs.Surface.DrawRectangle(Pens.Gray, m_gs.X, m_gs.Y, m_pxImageWidth, m_pxImageHeight);
				}
			}
			finally
			{
				// Cleanup image
				if (m_image != null)
					m_image.Dispose();
				// The image is released even if drawing throws, so the next BeginImage starts
				// clean.
				m_image = null;
			}
		}

		#endregion

		private void SetClipMode(PCLXLStack stack)
		{
			PCLXLValue clipMode = stack.GetValue(PCLXLAttribute.ClipMode);
			int mode = (int)clipMode.x;
			// Only modes 0 and 1 are passed on; any other value leaves the clip mode unchanged.
			if (mode == 0 || mode == 1)
				m_gs.SetClipMode(mode);
		}

		#endregion

		#region Props

		public string MediaSize => m_mediasize;
		public bool IsCustomMediaSize => m_isCustomMediaSize;
		public double CmWidth => m_cmWidth;
		public double CmHeight => m_cmHeight;
		/// <summary>
		/// Orientation 3 also counts as landscape here, although BeginPage swaps width and height
		/// only for orientation 1.
		/// </summary>
		public bool IsLandscape => m_orientation == 1 || m_orientation == 3;

		#endregion

	}

}
