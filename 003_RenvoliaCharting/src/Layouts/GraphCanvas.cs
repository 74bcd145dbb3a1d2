/*
 * Wraps a GDI+ bitmap and its Graphics in a drawing surface whose logical y axis grows upward from
 * the bottom row. Each coordinate is translated to GDI+'s top-down pixel rows before drawing.
 * Pens, brushes, fonts and string formats are created on demand and cached by key, so components
 * can ask for them repeatedly and share instances, and the canvas disposes the cached objects
 * itself. Components are registered with AddComponent and drawn in registration order by Paint,
 * which first supplies a default font if none is set. After Dispose, the fields are null, and the
 * methods that check the Graphics throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Renvolia.Charting.Renderers;

// ReSharper disable once CheckNamespace
namespace Renvolia.Charting.Layouts
{
	public class GraphCanvas : IDisposable
	{
		/// <summary>
		/// Fixed at construction; ToPhysicalY and the corner properties depend on the height.
		/// </summary>
		private int m_width;
		private int m_height;

		/// <summary>
		/// Either created by the canvas or supplied by the caller; m_ownsBitmap decides whether
		/// Dispose releases it.
		/// </summary>
		private Bitmap m_bmp;

		private Graphics m_gfx;
		/// <summary>
		/// A stock brush that is not held in the cache, so Dispose only drops the reference to it.
		/// </summary>
		private Brush m_defaultTextBrush = Brushes.Black;
		/// <summary>
		/// Stays null until a caller sets it or until Paint runs with at least one component.
		/// </summary>
		private Font m_defaultTextFont;

		/// <summary>
		/// Each key is built from the creation parameters, so equal requests return the same shared
		/// instance; callers should leave disposal to the canvas, which disposes every entry in
		/// Dispose.
		/// </summary>
		private Dictionary<string, Pen> m_pens = new Dictionary<string, Pen>();
		private Dictionary<string, Brush> m_brushes = new Dictionary<string, Brush>();
		private Dictionary<string, Font> m_fonts = new Dictionary<string, Font>();
		/// <summary>
		/// Keyed by the integer value of the alignment.
		/// </summary>
		private Dictionary<int, StringFormat> m_stringFormats = new Dictionary<int, StringFormat>();
		private List<IGraphComponent> m_components = new List<IGraphComponent>();

		private bool m_ownsBitmap;

		public GraphCanvas(int width, int height)
			: this(width, height, Color.White)
		{ }

		/// <summary>
		/// The new bitmap is owned by the canvas and cleared to the background color.
		/// </summary>
		public GraphCanvas(int width, int height, Color background)
		{
			m_width = width;
			m_height = height;

			m_bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			m_ownsBitmap = true;

			InitGraphics(background);
		}

		/// <summary>
		/// The caller keeps ownership of the bitmap; passing Transparent makes InitGraphics skip
		/// the clear, so the existing pixels remain.
		/// </summary>
		public GraphCanvas(Bitmap bmp)
		{
			m_bmp = bmp;
			m_width = bmp.Width;
			m_height = bmp.Height;
			m_ownsBitmap = false;

			// Keep the bitmap's background color
			InitGraphics(Color.Transparent);
		}

		/// <summary>
		/// Color.Transparent is treated as "do not clear", so any other color paints the whole
		/// bitmap first.
		/// </summary>
		private void InitGraphics(Color clear)
		{
			m_gfx = Graphics.FromImage(m_bmp);
			if (clear != Color.Transparent) m_gfx.Clear(clear);
			// Surfaces 32 pixels tall or less use HighSpeed smoothing; taller ones use
			// HighQuality.
			m_gfx.SmoothingMode = m_height <= 32 ? SmoothingMode.HighSpeed : SmoothingMode.HighQuality;
			m_gfx.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
		}

		/// <summary>
		/// On the finalizer path, Dispose(false) only drops references and disposes no managed
		/// objects.
		/// </summary>
		~GraphCanvas()
		{
			Dispose(false);
		}

		#region Properties...

		/// <summary>Gauche de la zone en coordonnées logiques</summary>
		public int Left
		{
			// The logical origin is the bottom-left pixel, so Left and Bottom are always zero.
			get { return 0; }
		}

		/// <summary>Bas de la zone en coordonnées logiques</summary>
		public int Bottom
		{
			get { return 0; }
		}

		/// <summary>Droite de la zone en coordonnées logiques</summary>
		public int Right
		{
			// Right and Top are the last pixel indices: a width of 200 gives a Right of 199.
			get { return m_width - 1; }
		}

		/// <summary>Haut de la zone en coordonnées logiques</summary>
		public int Top
		{
			get { return m_height - 1; }
		}

		/// <summary>Largeur de la zone en coordonnées logiques</summary>
		public int Width
		{
			get { return m_width; }
		}

		/// <summary>Hauteur de la zone en coordonnées logiques</summary>
		public int Height
		{
			get { return m_height; }
		}

		/// <summary>Bitmap associé</summary>
		public Bitmap Bitmap
		{
			get { return m_bmp; }
		}

		/// <summary>Graphics associé</summary>
		public Graphics Graphics
		{
			get { return m_gfx; }
		}

		/// <summary>Indique si le bitmap est libéré avec le canevas (true) ou si il reste libre après (false)</summary>
		public bool OwnsBitmap
		{
			get { return m_ownsBitmap; }
		}

		#endregion

		/// <summary>Sauvegarde l'image associée au format indiqué</summary>
		/// <param name="path">Chemin complet du fichier</param>
		/// <param name="format">Format image (PNG, JPEG, GIF, ...)</param>
		public void Save(string path, ImageFormat format)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (path == null) throw new ArgumentNullException("path");
			if (format == null) throw new ArgumentNullException("format");

			m_bmp.Save(path, format);
		}

		/// <summary>Extrait le bitmap associé au canevas, en le libérant</summary>
		public Image ExtractImage()
		{
			// after that, we'll no longer own the bitmap!
			m_ownsBitmap = false;
			// Ownership is cleared, so a later Dispose leaves the returned bitmap alive, but the
			// canvas's Graphics keeps drawing into it until Dispose.
			return m_bmp;
		}

		#region Coordinates System Conversion...

		/// <summary>Coin en haut à gauche de la zone, en coordonnées internes</summary>
		public Point TopLeft
		{
			// These corners are in logical coordinates, where the top row has y = height - 1.
			get { return new Point(0, m_height - 1); }
		}

		/// <summary>Coin en haut à droite de la zone, en coordonnées internes</summary>
		public Point TopRight
		{
			get { return new Point(m_width - 1, m_height - 1); }
		}

		/// <summary>Coin en bas à gauche de la zone, en coordonnées internes</summary>
		public Point BottomLeft
		{
			get { return new Point(0, 0); }
		}

		/// <summary>Coin en bas à droite de la zone, en coordonnées internes</summary>
		public Point BottomRight
		{
			get { return new Point(m_width - 1, 0); }
		}

		public Point GetPoint(int x, int y)
		{
			return new Point(x, y);
		}

		/// <summary>
		/// Flips the row: with a height of 100, logical 0 maps to 99 and logical 99 maps to 0.
		/// Applying it twice returns the original value.
		/// </summary>
		public int ToPhysicalY(int y)
		{
			return m_height - y - 1;
		}

		/// <summary>
		/// Columns are the same in both systems.
		/// </summary>
		public int ToPhysicalX(int x)
		{
			return x;
		}

		public float ToPhysicalY(float y)
		{
			return m_height - y - 1.0f;
		}

		public float ToPhysicalX(float x)
		{
			return x;
		}

		public Point ToPhysical(Point p)
		{
			return new Point(p.X, Height - p.Y - 1);
		}

		public PointF ToPhysical(PointF p)
		{
			return new PointF(p.X, Height - p.Y - 1);
		}

		/// <summary>
		/// Only Y is converted; X, Width and Height are copied unchanged.
		/// </summary>
		public Rectangle ToPhysical(Rectangle r)
		{
			return new Rectangle(r.X, Height - r.Y - 1, r.Width, r.Height);
		}

		/// <summary>
		/// Returns a new array, and the input array is left untouched; the same holds for the
		/// PointF overload.
		/// </summary>
		public Point[] ToPhysical(Point[] points)
		{
			var res = new Point[points.Length];
			for (int i = 0; i < points.Length; i++)
			{
				res[i] = ToPhysical(points[i]);
			}
			return res;
		}

		public PointF[] ToPhysical(PointF[] points)
		{
			var res = new PointF[points.Length];
			for (int i = 0; i < points.Length; i++)
			{
				res[i] = ToPhysical(points[i]);
			}
			return res;
		}

		#endregion

		#region Graphics Functions...

		public void Clear(Color color)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			m_gfx.Clear(color);
		}

		public void SetPixel(Color color, int x, int y)
		{
			// Writes straight to the bitmap, with no disposal check.
			m_bmp.SetPixel(this.ToPhysicalX(x), ToPhysicalY(y), color);
		}

		public void DrawLine(Pen pen, Point from, Point to)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			// Unlike the int overload, this overload passes a null pen on to GDI+ instead of
			// skipping it.
			m_gfx.DrawLine(pen, from.X, ToPhysicalY(from.Y), to.X, ToPhysicalY(to.Y));
		}

		public void DrawLine(Pen pen, int x1, int y1, int x2, int y2)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (pen == null) return; // strange, but happens :(
			m_gfx.DrawLine(pen, x1, ToPhysicalY(y1), x2, ToPhysicalY(y2));
		}

		public void DrawLines(Pen pen, Point[] points)
		{
			// The line, curve and circle methods have no disposal check; they convert every point
			// and then call GDI+.
			m_gfx.DrawLines(pen, ToPhysical(points));
		}

		public void DrawLines(Pen pen, PointF[] points)
		{
			m_gfx.DrawLines(pen, ToPhysical(points));
		}

		public void DrawCurves(Pen pen, Point[] points, float tension)
		{
			m_gfx.DrawCurve(pen, ToPhysical(points), tension);
		}

		public void DrawCurves(Pen pen, PointF[] points, float tension)
		{
			m_gfx.DrawCurve(pen, ToPhysical(points), tension);
		}

		public void FillRectangle(Brush brush, Rectangle rectangle)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (brush == null) throw new ArgumentNullException("brush");

			// Y is the logical bottom row, so the top row Y + Height - 1 is flipped to get the
			// GDI+ top. For example, with a height of 100, Y = 10 and Height = 20, the top row is
			// logical 29, which is physical 70, and the filled area is (Width - 1) by 19.
			m_gfx.FillRectangle(brush, rectangle.X, ToPhysicalY(rectangle.Y + rectangle.Height - 1), rectangle.Width - 1, rectangle.Height - 1);
		}

		public void FillRectangle(Brush brush, int x1, int y1, int width, int height)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (brush == null) throw new ArgumentNullException("brush");

			m_gfx.FillRectangle(brush, x1, ToPhysicalY(y1 + height - 1), width - 1, height - 1);
		}

		public void DrawRectangle(Pen pen, Rectangle rectangle)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (pen == null) throw new ArgumentNullException("pen");

			// A one-pixel GDI+ outline covers width + 1 columns, so passing Width - 1 makes the
			// outline span exactly Width pixels. In the same example, it spans physical rows 70 to
			// 89, which are logical rows 10 to 29.
			m_gfx.DrawRectangle(pen, rectangle.X, ToPhysicalY(rectangle.Y + rectangle.Height - 1), rectangle.Width - 1, rectangle.Height - 1);
		}

		public void DrawRectangle(Pen pen, int x1, int y1, int width, int height)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (pen == null) throw new ArgumentNullException("pen");

			m_gfx.DrawRectangle(pen, x1, ToPhysicalY(y1 + height - 1), width - 1, height - 1);
		}

		public void FillCircle(Brush brush, Point center, float rayon)
		{
			// The center is converted, then shifted by the radius, to give the top-left corner of
			// the bounding square.
			m_gfx.FillEllipse(brush, this.ToPhysicalX(center.X) - rayon, this.ToPhysicalY(center.Y) - rayon, rayon * 2, rayon * 2);
		}

		public void FillCircle(Brush brush, PointF center, float rayon)
		{
			m_gfx.FillEllipse(brush, this.ToPhysicalX(center.X) - rayon, this.ToPhysicalY(center.Y) - rayon, rayon * 2, rayon * 2);
		}

		public void DrawDot(Pen pen, Point p, int r)
		{
			// Draws a plus-shaped cross through p, with arms r pixels long in each direction.
			DrawLine(pen, p.X - r, p.Y, p.X + r, p.Y);
			DrawLine(pen, p.X, p.Y + r, p.X, p.Y - r);
		}

		public void DrawSquare(Pen pen, Brush brush, Point p, int r)
		{
			// Using 2r + 1 centers the square on p: r = 2 gives 5 pixels, from p - 2 to p + 2. The
			// fill is drawn before the outline so the outline stays on top, and a null brush or
			// pen is skipped.
			int w = 1 + (2 * r);
			if (brush != null) FillRectangle(brush, p.X - r, p.Y - r, w, w);
			if (pen != null) DrawRectangle(pen, p.X - r, p.Y - r, w, w);
		}

		public void WriteString(Font font, Brush brush, string text, int x, int y)
		{
			// Defaults to Bottom alignment with no rotation.
			WriteString(font, brush, text, x, y, GraphTextAlign.Bottom, 0.0f);
		}

		public void WriteString(Font font, Brush brush, string text, int x, int y, GraphTextAlign textAlign)
		{
			WriteString(font, brush, text, x, y, textAlign, 0.0f);
		}

		public void WriteString(Font font, Brush brush, string text, int x, int y, GraphTextAlign textAlign, float rotation)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (font == null) throw new ArgumentNullException("font");
			if (brush == null) throw new ArgumentNullException("brush");
			if (text == null) throw new ArgumentNullException("text");

			// Empty text returns before any transform is applied.
			if (text.Length == 0) return;
			if (text.Length == 1 && text[0] == ' ') return; // doesn't draw anything visible

			x = this.ToPhysicalX(x);
			y = this.ToPhysicalY(y);

			GraphicsState state = null;
			// For rotation, the state is saved, the origin is moved to the anchor, the drawing is
			// rotated by the given degrees and drawn at the new origin, and the state is restored
			// so later drawing is unaffected.
			if (rotation != 0.0f)
			{
				state = m_gfx.Save();
				m_gfx.TranslateTransform(x, y);
				m_gfx.RotateTransform(rotation);
				x = y = 0;
			}
			m_gfx.DrawString(text, font, brush, x, y, GetStringFormat(textAlign));
			if (rotation != 0.0f) m_gfx.Restore(state);
		}

		public void WriteString(Font font, Brush brush, string text, Rectangle region, GraphTextAlign textAlign, float rotation)
		{
			if (m_gfx == null) throw new ObjectDisposedException(typeof(GraphCanvas).Name);
			if (font == null) throw new ArgumentNullException("font");
			if (brush == null) throw new ArgumentNullException("brush");
			if (text == null) throw new ArgumentNullException("text");

			if (text.Length == 0) return;
			if (text.Length == 1 && text[0] == ' ') return; // doesn't draw anything visible

			// region.Y is flipped as the rectangle's top row, and the rectangle then extends
			// downward by Height physical pixels.
			RectangleF rect = new RectangleF(
				this.ToPhysicalX(region.X),
				this.ToPhysicalY(region.Y),
				region.Width,
				region.Height);

			GraphicsState state = null;
			if (rotation != 0.0f)
			{
				state = m_gfx.Save();
				m_gfx.TranslateTransform(rect.X, rect.Y);
				m_gfx.RotateTransform(rotation);
				rect.X = rect.Y = 0.0f;
			}
			m_gfx.DrawString(text, font, brush, rect, GetStringFormat(textAlign));
			if (rotation != 0.0f) m_gfx.Restore(state);
		}

		#endregion

		#region Resource Management...

		internal string GetFontKey(string fontName, float fontSize)
		{
			// The size is turned into text with the current culture, so the key uses that
			// culture's number format.
			return fontName + "_" + fontSize;
		}

		public Font GetFont(string fontName, float fontSize)
		{
			string key = GetFontKey(fontName, fontSize);

			Font font;
			if (m_fonts.TryGetValue(key, out font)) return font;

			font = new Font(fontName, fontSize);
			m_fonts.Add(key, font);
			return font;
		}

		public Brush DefaultTextBrush
		{
			get { return m_defaultTextBrush; }
			set { m_defaultTextBrush = value; }
		}

		public void SetDefaultTextColor(Color color)
		{
			this.DefaultTextBrush = GetSolidBrush(color);
		}

		public Font DefaultTextFont
		{
			get { return m_defaultTextFont; }
			set { m_defaultTextFont = value; }
		}

		public void SetDefaultTextFont(string name, float emSize)
		{
			this.DefaultTextFont = GetFont(name, emSize);
		}

		public void SetDefaultText(string name, float emSize, Color color)
		{
			SetDefaultTextFont(name, emSize);
			SetDefaultTextColor(color);
		}

		public StringFormat GetStringFormat(GraphTextAlign textAlign)
		{
			// Top is never cached; it returns null, so text drawn with Top alignment gets no
			// format object.
			if (textAlign == GraphTextAlign.Top) return null;

			int key = (int)textAlign;

			// On retourne le pen existant si on l'a déjà crée
			StringFormat format;
			if (m_stringFormats.TryGetValue(key, out format)) return format;

			// sinon on en crée un tout neuf :)
			format = new StringFormat(StringFormat.GenericDefault);
			// Bit 8 selects Far, otherwise bit 4 selects Center, otherwise Near; vertically, bit 2
			// selects Near, otherwise bit 1 selects Center, otherwise Far. For example, a value of
			// 5 gives Center horizontally (bit 4) and Center vertically (bit 1).
			format.Alignment = (((int)textAlign & 8) > 0 ? StringAlignment.Far : (((int)textAlign & 4) > 0 ? StringAlignment.Center : StringAlignment.Near));
			format.LineAlignment = (((int)textAlign & 2) > 0 ? StringAlignment.Near : (((int)textAlign & 1) > 0 ? StringAlignment.Center : StringAlignment.Far));

			m_stringFormats[key] = format;
			return format;
		}

		public Brush GetSolidBrush(Color color)
		{
			// The key uses the color's string form, so equal colors share one brush; the "s_" and
			// "h_" prefixes keep solid and hatched brushes apart in the shared dictionary.
			string key = "s_" + color;

			// On retourne le pen existant si on l'a déjà crée
			Brush brush;
			if (m_brushes.TryGetValue(key, out brush)) return brush;

			// sinon on en crée un tout neuf :)
			brush = new SolidBrush(color);
			m_brushes[key] = brush;
			return brush;
		}

		public Brush GetHatchedBrush(HatchStyle hatchstyle, Color foreColor, Color backColor)
		{
			string key = "h_" + hatchstyle + "_" + foreColor + "_" + backColor;

			// On retourne le pen existant si on l'a déjà crée
			Brush brush;
			if (m_brushes.TryGetValue(key, out brush)) return brush;

			// sinon on en crée un tout neuf :)
			brush = new HatchBrush(hatchstyle, foreColor, backColor);
			m_brushes[key] = brush;
			return brush;
		}

		public Pen GetPen(Color color)
		{
			return GetPen(color, 1.0f);
		}

		public Pen GetPen(Color color, float lineWidth)
		{
			// Calcul de la clef de recherche
			string key = "p_" + lineWidth + "_" + color;

			// On retourne le pen existant si on l'a déjà crée
			Pen pen;
			if (m_pens.TryGetValue(key, out pen)) return pen;

			// sinon on en crée un tout neuf :)
			pen = new Pen(color, lineWidth);

			m_pens[key] = pen;
			return pen;
		}

		public Pen GetDashedPen(DashStyle dashStyle, Color color, float lineWidth)
		{
			string key = "d_" + dashStyle + "_" + lineWidth + "_" + color;

			Pen pen;
			if (m_pens.TryGetValue(key, out pen)) return pen;

			pen = new Pen(color, lineWidth);
			pen.DashStyle = dashStyle;

			m_pens[key] = pen;
			return pen;
		}

		public Pen GetHatchedPen(HatchStyle hatchstyle, Color foreColor, Color backColor, float lineWidth)
		{
			// Calcul de la clef de recherche
			string key = "h_" + hatchstyle + "_" + lineWidth + "_" + foreColor + "_" + backColor;

			// On retourne le pen existant si on l'a déjà crée
			Pen pen;
			if (m_pens.TryGetValue(key, out pen)) return pen;

			// The hatch brush is created inside the pen rather than taken from the brush cache.
			pen = new Pen(new HatchBrush(hatchstyle, foreColor, backColor), lineWidth);
			m_pens[key] = pen;
			return pen;
		}

		#endregion

		#region Components...

		public void AddComponent(IGraphComponent component, Point position)
		{
			if (component == null) throw new ArgumentNullException("component");
			// The component must have been created for this exact canvas instance; any earlier
			// position is overwritten.
			if (component.Canvas != this) throw new ArgumentException("Component is from a different canvas");

			component.Position = position;
			m_components.Add(component);

		}

		public void Paint()
		{
			// With no components, Paint returns before the default font is assigned.
			if (m_components.Count == 0)
			{
				return;
			}

			// On initialise les valeurs par défaut
			if (m_defaultTextFont == null)
			{
				// Arial 7 is assigned only when no default font was set, and it comes from the
				// font cache so Dispose releases it.
				m_defaultTextFont = GetFont("Arial", 7.0f);
			}

			// Components paint in the order they were added, so later ones draw over earlier ones.
			foreach (var c in m_components)
			{
				c.Paint();
			}
		}

		#endregion

		#region IDispose Members...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only an explicit Dispose releases the Graphics, an owned bitmap, every cached
			// resource and each component that implements IDisposable.
			if (disposing)
			{
				if (m_gfx != null) m_gfx.Dispose();
				if (m_bmp != null && m_ownsBitmap) m_bmp.Dispose();
				if (m_fonts != null && m_fonts.Count > 0)
				{
					foreach (Font font in m_fonts.Values)
					{
						font.Dispose();
					}
				}
				if (m_brushes != null && m_brushes.Count > 0)
				{
					foreach (Brush brush in m_brushes.Values)
					{
						brush.Dispose();
					}
				}
				if (m_pens != null && m_pens.Count > 0)
				{
					foreach (Pen pen in m_pens.Values)
					{
						pen.Dispose();
					}
				}
				if (m_components != null)
				{
					foreach (IGraphComponent component in m_components)
					{
						var d = component as IDisposable;
						if (d != null) d.Dispose();
					}
				}

				if (m_stringFormats != null && m_stringFormats.Count > 0)
				{
					foreach (StringFormat format in m_stringFormats.Values)
					{
						format.Dispose();
					}
				}
			}

			// References are cleared on both paths, so a second Dispose finds nothing to release,
			// and the methods that check the Graphics then throw ObjectDisposedException.
			m_gfx = null;
			m_bmp = null;
			m_fonts = null;
			m_brushes = null;
			m_stringFormats = null;
			m_pens = null;
			m_components = null;
			m_defaultTextBrush = null;
			m_defaultTextFont = null;
		}

		#endregion
	}
}
