using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using Renvolia.Watchdoc.PDL.HP.PCL5.Render;

namespace Renvolia.Watchdoc.PDL.HP.PCL5.Render
{
	/// <summary>
	/// PCL5 graphic state
	/// </summary>
	internal sealed class PCL5GraphicState : IDisposable
	{
		/// <summary>
		/// Created from the target image and disposed with this state. The image itself stays with
		/// the caller.
		/// </summary>
		private Graphics m_gfx;

		private int m_width;
		private int m_height;
		private int m_sourceWidth;
		private int m_sourceHeight;

		private int m_dpi;

		private float m_xCursor;
		private float m_yCursor;

		string m_primaryTypeFaceFamily = "Verdana";
		int m_primarySpacing = 0;
		float m_primaryHeight = 12f;

		int m_rasterResolution = 600;

		float m_recSizeH = 0f, m_recSizeV = 0f;

		float m_rasterDstWidth = 0f, m_rasterDstHeight = 0f;

		/// <summary>
		/// Margins and motion indexes are in 1/48 inch. Defaults: top 24 (half an inch), left 12 (a
		/// quarter), VMI 8 (6 lines per inch), HMI 4 (12 characters per inch).
		/// </summary>
		float m_topMargin = 24f, m_leftMargin = 12f;
		float m_verticalMotionIndex = 8f, m_horizontalMotionIndex = 4f;

		private PCL5RasterObject m_raster;

		/// <summary>
		/// Constructor from pseudo static image
		/// </summary>
		/// <param name="img"></param>
		public PCL5GraphicState(Image img, int sourceWidth, int sourceHeight, int dpi)
		{
			m_width = img.Width;
			m_height = img.Height;
			// A non-positive dpi falls back to 600, so the unit conversions never divide by zero.
			m_dpi = (dpi <= 0) ? 600 : dpi;
			m_gfx = Graphics.FromImage(img);
			m_sourceWidth = sourceWidth;
			m_sourceHeight = sourceHeight;

			Reset();
		}

		public Graphics Graphics { get { return m_gfx; } }

		public void Reset()
		{
			// Typeface family and spacing keep their values across Reset. The raster object is
			// replaced and its resolution follows the current dpi.
			m_xCursor = 0f;
			m_yCursor = 0f;

			m_primaryHeight = 12f;
			m_recSizeH = 0f;
			m_recSizeV = 0f;

			m_topMargin = 24f; m_leftMargin = 12f;
			m_verticalMotionIndex = 8f; m_horizontalMotionIndex = 4f;

			m_raster = new PCL5RasterObject(this);
			m_rasterResolution = m_dpi;
			m_rasterDstWidth = m_rasterDstHeight = 0f;
		}

		public float DeciPointToPixel(float value)
		{
			// 720 decipoints per inch, e.g. 720 decipoints at 300 dpi gives 300 px.
			return value * m_dpi / 720;
		}

		public float PointToPixel(float value)
		{
			return value * m_dpi / 72;
		}

		public float PixelToDeciPoint(float value)
		{
			return value * 720 / m_dpi;
		}

		/// <summary>
		/// Prepend makes each new transform apply before those already set, so it acts in page
		/// coordinates.
		/// </summary>
		public void SetZoom(float x, float y) { m_gfx.ScaleTransform(x, y, MatrixOrder.Prepend); }
		public void SetOrigin(float x, float y) { m_gfx.TranslateTransform(x, y, MatrixOrder.Prepend); }
		public void SetScale(float x, float y) { m_gfx.ScaleTransform(x, y, MatrixOrder.Prepend); }
		public void SetRotation(float angle) { m_gfx.RotateTransform(angle, MatrixOrder.Prepend); }

		public void SetCursor(float x, float y) { m_xCursor = x; m_yCursor = y; }
		public float X { get { return m_xCursor; } set { m_xCursor = value; } }
		public float Y { get { return m_yCursor; } set { m_yCursor = value; } }

		/// <summary>Largeur totale de la surface de dessin d'origine (avant scaling via le stockage dans un backbuffer)</summary>
		public int SourceWidth { get { return m_sourceWidth; } }
		/// <summary>Hauteur totale de la surface de dessin d'origine (avant scaling via le stockage dans un backbuffer)</summary>
		public int SourceHeight { get { return m_sourceHeight; } }

		/// <summary>Primary Height</summary>
		public float PrimaryHeight
		{
			get { return m_primaryHeight; }
			set
			{
				m_primaryHeight = value;
				ClearFont();
			}
		}

		/// <summary>Primary Pitch</summary>
		public float PrimaryPitch
		{
			get
			{
				// Pitch is 48 / HMI characters per inch, e.g. HMI 4 gives 12. A zero HMI reports
				// 8.
				if (m_horizontalMotionIndex == 0f)
					return 8f;
				else
					return 48f / m_horizontalMotionIndex;
			}
			set
			{
				// Only applies with spacing 0. A zero pitch is treated as 8, e.g. pitch 10 sets
				// HMI 4.8.
				if (m_primarySpacing == 0)
				{
					if (value == 0f)
						value = 8f;
					m_horizontalMotionIndex = 48f / value;
				}
			}
		}

		/// <summary>
		///  Primary type face family
		/// </summary>
		public string PrimaryTypeFaceFamily
		{
			get { return m_primaryTypeFaceFamily; }
			set
			{
				m_primaryTypeFaceFamily = value;
				ClearFont();
			}
		}

		/// <summary>Primary Spacing</summary>
		public int PrimarySpacing
		{
			get { return m_primarySpacing; }
			set { m_primarySpacing = value; }
		}

		/// <summary>Unit of measure</summary>
		public int UnitOfMeasure
		{
			get { return m_dpi; }
			set
			{
				// Every conversion uses this value. A font already cached keeps the size computed
				// from the old one.
				m_dpi = value;
			}
		}

		/// <summary>Get render width by resolution (unused for now)</summary>
		public int RasterResolution
		{
			get { return m_rasterResolution; }
			set { m_rasterResolution = value; }
		}

		public float TopMargin { get { return m_topMargin; } set { m_topMargin = value; } }
		public float LeftMargin { get { return m_leftMargin; } set { m_leftMargin = value; } }
		public float VerticalMotionIndex { get { return m_verticalMotionIndex; } set { m_verticalMotionIndex = value; } }
		public float HorizontalMotionIndex { get { return m_horizontalMotionIndex; } set { m_horizontalMotionIndex = value; } }

		public float RowToY(float value)
		{
			// Example at 600 dpi with defaults: row 2 gives (24 + 2*8) * 600 / 48 = 500 px.
			float pos = m_topMargin + value * m_verticalMotionIndex;
			return pos * m_dpi / 48;
		}

		public float ColToX(float value)
		{
			float pos = m_leftMargin + value * m_horizontalMotionIndex;
			return pos * m_dpi / 48;
		}

		/// <summary>
		/// Adds the margin in pixels, e.g. the left margin 12 at 600 dpi adds 150 px.
		/// </summary>
		public float PageX(float x) { return x + m_leftMargin * m_dpi / 48; }
		public float PageY(float y) { return y + m_topMargin * m_dpi / 48; }

		private System.Drawing.Font m_font;
		private float m_fontHeight;
		private float m_fontWidth;

		/// <summary>Release the current font so that it is recreated on next drawing</summary>
		private void ClearFont()
		{
			if (m_font != null) m_font.Dispose();
			m_font = null;
		}

		/// <summary>Drawing text and setting the correct position for the next characters</summary>
		public void DrawText(string text)
		{
			// The font is built lazily: 12 pt at 600 dpi gives 100 px. Row and column steps are
			// cached with it, so VMI/HMI changes apply only once the font is cleared.
			if (m_font == null)
			{
				m_font = new System.Drawing.Font(m_primaryTypeFaceFamily, m_primaryHeight * m_dpi / 72, System.Drawing.GraphicsUnit.Pixel);
				m_fontHeight = m_verticalMotionIndex * m_dpi / 48;
				m_fontWidth = m_horizontalMotionIndex * m_dpi / 48;
			}

			// Without CR the whole string is drawn in one call and the cursor does not move.
			if (text.IndexOf('\r') < 0)
			{
				// I have to raise the position of that characters by the height of one row, since the starting point is not the same.
				// Drawing string specify x,y as the top left corner of the string, whereas in PCL5, x,y is the beginning of (almost half)
				// the string. Anyway, it looks better this way...
				m_gfx.DrawString(text, m_font, Brushes.Black, m_xCursor, m_yCursor <= 0 ? 0 : m_yCursor - m_fontHeight);
			}
			else
			{
				// PJL + nom de fichier = génération de CR

				float x = m_xCursor + m_leftMargin * m_dpi / 48;
				float fontHeight = m_fontHeight;
				float fontWidth = m_fontWidth;
				float y = m_yCursor;

				// Each character is drawn separately at a fixed pitch. CR returns to the left
				// margin, LF moves down one row, and a space only advances.
				for (int i = 0; i < text.Length; i++)
				{
					char input = text[i];
					if (input == '\r')
					{
						m_xCursor = 0;
						x = m_leftMargin * m_dpi / 48;
					}
					else if (input == '\n')
					{
						y += fontHeight;
						m_yCursor += m_fontHeight;
					}
					else if (input == ' ')
					{
						x += fontWidth;
						m_xCursor += m_fontWidth;
					}
					else
					{
						m_gfx.DrawString(new string(input, 1), m_font, Brushes.Black, x, y - fontHeight);

						x += fontWidth;
						m_xCursor += m_fontWidth;
					}
				}
			}
		}

		#region Rectangle

		/// <summary>Rectangle width</summary>
		public float RectangleWidth
		{
			get { return m_recSizeH; }
			set { m_recSizeH = value; }
		}

		/// <summary>Rectangle height</summary>
		public float RectangleHeight
		{
			get { return m_recSizeV; }
			set { m_recSizeV = value; }
		}

		/// <summary>Tracé d'un cadre</summary>
		public void DrawRectangle(Pen pen, float width, float height)
		{
			// Position comes from the cursor plus margins. Width and height are used as given, in
			// pixels.
			m_gfx.DrawRectangle(pen, PageX(m_xCursor), PageY(m_yCursor), width, height);
		}

		/// <summary>Remplissage d'un cadre</summary>
		public void FillRectangle(Brush brush, float width, float height)
		{
			m_gfx.FillRectangle(brush, PageX(m_xCursor), PageY(m_yCursor), width, height);
		}

		/// <summary>Tracé d'une ligne</summary>
		public void DrawLine(Pen pen, float tlX, float tlY, float brX, float brY)
		{
			float x = PageX(m_xCursor);
			float y = PageY(m_yCursor);

			m_gfx.DrawLine(pen, x + tlX, y + tlY, x + brX, y + brY);
		}

		#endregion Rectangle

		/// <summary>Raster destination width</summary>
		public float RasterDstWidth
		{
			get { return m_rasterDstWidth; }
			set { m_rasterDstWidth = value; }
		}

		/// <summary>Raster destination height</summary>
		public float RasterDstHeight
		{
			get { return m_rasterDstHeight; }
			set { m_rasterDstHeight = value; }
		}

		public PCL5RasterObject Raster
		{
			get { return m_raster; }
		}

		#region IDisposable Members

		public void Dispose()
		{
			// dispose
			Dispose(true);

			// tell the GB it needs to continue finalization work, if any
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Get rid of managed resources
			if (disposing)
			{
				if (m_font != null) m_font.Dispose();
				if (m_gfx != null) m_gfx.Dispose();
				if (m_raster != null) m_raster.Dispose();

				Reset();
			}
			// Get rid of unmanaged resources, if any
			m_gfx = null;
			m_font = null;
		}

		#endregion
	}
}
