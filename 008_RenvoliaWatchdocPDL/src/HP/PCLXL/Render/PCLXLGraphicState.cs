using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Render
{
	/// <summary>
	/// PCL XL graphic state: the page transformation, the current path, the clip, the pen, the
	/// brush and the character attributes, drawn on the page bitmap.
	/// </summary>
	internal sealed class PCLXLGraphicState : IDisposable
	{
		/// <summary>What PushGS saves beside the transformation and the clip</summary>
		private sealed class SavedState
		{
			public GraphicsState Graphics;
			public Pen Pen;
			public Brush Brush;
			public Color TextColor;
			public float CharAngle, CharScaleX, CharScaleY, CharShearX, CharShearY, CharBoldValue, CharSize;
			public int SymbolSet, ROP3;
			public FillMode FillMode, ClipMode;
		}

		/// <summary>Created from the page bitmap and disposed with this state; the bitmap stays with the caller</summary>
		private Graphics m_gfx;
		private readonly Stack<SavedState> m_saved = new Stack<SavedState>();
		private readonly Dictionary<(string, long), object> m_outlines = new Dictionary<(string, long), object>();
		private Pen m_pen;
		private FillMode m_fillMode;
		private FillMode m_clipMode;
		private float m_zoomX = 1f, m_zoomY = 1f;
		private float m_charShearX, m_charShearY;

		public PCLXLGraphicState(Image img)
		{
			m_gfx = Graphics.FromImage(img);
			this.GraphicsPath = new GraphicsPath();
			Reset(true);
		}

		public Graphics Surface { get { return m_gfx; } }

		/// <summary>Current path, in user units</summary>
		public GraphicsPath GraphicsPath { get; private set; }

		/// <summary>Cursor, in user units</summary>
		public float X { get; set; }
		public float Y { get; set; }

		public Color[] Palette { get; set; }
		/// <summary>Number of colours of the palette given by SetColorSpace, -1 when none was given</summary>
		public int PaletteCount { get; set; }
		public int ROP3 { get; private set; }
		public Brush Brush { get; private set; }
		public Color TextColor { get; private set; }

		public float CharSize { get; set; }
		public int SymbolSet { get; set; }
		public float CharAngle { get; private set; }
		public float CharScaleX { get; private set; }
		public float CharScaleY { get; private set; }
		public float CharBoldValue { get; set; }

		/// <summary>Full resets the whole state, as at BeginPage; otherwise only the page transformation goes back to its default</summary>
		public void Reset(bool full)
		{
			m_gfx.ResetTransform();
			m_gfx.ScaleTransform(m_zoomX, m_zoomY);
			if (!full) return;

			m_gfx.ResetClip();
			m_saved.Clear();
			ResetPath();
			this.X = this.Y = 0f;
			this.Palette = new Color[256];
			this.PaletteCount = -1;
			this.ROP3 = 252;
			this.Brush = Brushes.Black;
			this.TextColor = Color.Black;
			m_pen = new Pen(Color.Black);
			m_fillMode = FillMode.Winding;
			m_clipMode = FillMode.Winding;
			this.CharSize = 0f;
			this.SymbolSet = 0;
			this.CharAngle = 0f;
			this.CharScaleX = this.CharScaleY = 1f;
			m_charShearX = m_charShearY = 0f;
			this.CharBoldValue = 0f;
		}

		/// <summary>Pixels per user unit; user units are the session's units of measure</summary>
		public void SetZoom(float x, float y)
		{
			m_zoomX = x;
			m_zoomY = y;
			m_gfx.ScaleTransform(x, y, MatrixOrder.Append);
		}

		public void SetOrigin(float x, float y) { m_gfx.TranslateTransform(x, y, MatrixOrder.Prepend); }
		public void SetScale(float x, float y) { m_gfx.ScaleTransform(x, y, MatrixOrder.Prepend); }
		public void SetRotation(float angle) { m_gfx.RotateTransform(angle, MatrixOrder.Prepend); }

		public void SetCursor(float x, float y) { this.X = x; this.Y = y; }
		public void MoveCursor(float x, float y) { SetCursor(x, y); }

		public void SetROP(int rop) { this.ROP3 = rop; }
		public void SetPen(Pen pen) { m_pen = pen == null ? null : new Pen(pen.Color, m_pen?.Width ?? 1f); }
		public void SetPenWidth(int width) { if (m_pen != null) m_pen.Width = width; }
		public void SetBrush(Brush brush) { this.Brush = brush; }
		public void SetTextColor(Color color) { this.TextColor = color; }
		public void SetLineDash(bool dashed) { if (m_pen != null) m_pen.DashStyle = dashed ? DashStyle.Dash : DashStyle.Solid; }
		public void SetFillMode(bool evenOdd) { m_fillMode = evenOdd ? FillMode.Alternate : FillMode.Winding; }
		public void SetClipMode(int mode) { m_clipMode = mode == 1 ? FillMode.Alternate : FillMode.Winding; }

		public void SetCharAngle(float angle) { this.CharAngle = angle; }
		public void SetCharScale(float x, float y) { this.CharScaleX = x; this.CharScaleY = y; }
		public void SetCharShear(float x, float y) { m_charShearX = x; m_charShearY = y; }

		#region Path

		public void ResetPath()
		{
			this.GraphicsPath.Reset();
		}

		/// <summary>Line from the cursor to the point, which becomes the cursor</summary>
		public void AddLinePath(float x, float y)
		{
			this.GraphicsPath.AddLine(this.X, this.Y, x, y);
			SetCursor(x, y);
		}

		/// <summary>Bezier curve from the cursor through two control points to the end point, which becomes the cursor</summary>
		public void AddBezierPath(float x1, float y1, float x2, float y2, float x3, float y3)
		{
			this.GraphicsPath.AddBezier(this.X, this.Y, x1, y1, x2, y2, x3, y3);
			SetCursor(x3, y3);
		}

		/// <summary>Closed rectangle of a bounding box given by two corners</summary>
		public void AddRectanglePath(float left, float top, float right, float bottom)
		{
			this.GraphicsPath.StartFigure();
			this.GraphicsPath.AddRectangle(RectangleF.FromLTRB(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom)));
			SetCursor(left, top);
		}

		/// <summary>Ellipse inscribed in a bounding box given by two corners</summary>
		public void AddEllipsePath(float left, float top, float right, float bottom)
		{
			this.GraphicsPath.StartFigure();
			this.GraphicsPath.AddEllipse(RectangleF.FromLTRB(Math.Min(left, right), Math.Min(top, bottom), Math.Max(left, right), Math.Max(top, bottom)));
			SetCursor(left, top);
		}

		public void CloseSubPath()
		{
			this.GraphicsPath.CloseFigure();
		}

		/// <summary>Fills the current path with the brush and strokes it with the pen; the path stays</summary>
		public void PaintPath()
		{
			if (this.GraphicsPath.PointCount == 0) return;
			this.GraphicsPath.FillMode = m_fillMode;
			if (this.Brush != null) m_gfx.FillPath(this.Brush, this.GraphicsPath);
			if (m_pen != null) m_gfx.DrawPath(m_pen, this.GraphicsPath);
		}

		#endregion

		#region Clip

		/// <summary>Replaces the clip by the path, in user units</summary>
		public void SetClip(GraphicsPath path)
		{
			path.FillMode = m_clipMode;
			m_gfx.SetClip(path, CombineMode.Replace);
		}

		public void ResetClip()
		{
			m_gfx.ResetClip();
		}

		#endregion

		#region Save / Restore

		public void Save()
		{
			m_saved.Push(new SavedState
			{
				Graphics = m_gfx.Save(),
				Pen = m_pen == null ? null : (Pen)m_pen.Clone(),
				Brush = this.Brush,
				TextColor = this.TextColor,
				CharAngle = this.CharAngle, CharScaleX = this.CharScaleX, CharScaleY = this.CharScaleY,
				CharShearX = m_charShearX, CharShearY = m_charShearY, CharBoldValue = this.CharBoldValue, CharSize = this.CharSize,
				SymbolSet = this.SymbolSet, ROP3 = this.ROP3,
				FillMode = m_fillMode, ClipMode = m_clipMode,
			});
		}

		/// <summary>A PopGS without a PushGS before it is ignored</summary>
		public void Restore()
		{
			if (m_saved.Count == 0) return;
			var s = m_saved.Pop();
			m_gfx.Restore(s.Graphics);
			m_pen = s.Pen;
			this.Brush = s.Brush;
			this.TextColor = s.TextColor;
			this.CharAngle = s.CharAngle; this.CharScaleX = s.CharScaleX; this.CharScaleY = s.CharScaleY;
			m_charShearX = s.CharShearX; m_charShearY = s.CharShearY; this.CharBoldValue = s.CharBoldValue; this.CharSize = s.CharSize;
			this.SymbolSet = s.SymbolSet; this.ROP3 = s.ROP3;
			m_fillMode = s.FillMode; m_clipMode = s.ClipMode;
		}

		#endregion

		/// <summary>Draws an image at a point, at the given size, in user units</summary>
		public void DrawImage(float x, float y, Image image, int width, int height, bool glyph)
		{
			m_gfx.DrawImage(image, x, y, width, height);
		}

		/// <summary>Outline of a font at one size, kept for the life of the page</summary>
		public T GetCachedOutline<T>(string fontName, long key) where T : class
		{
			return m_outlines.TryGetValue((fontName, key), out var outline) ? outline as T : null;
		}

		public void SetCachedOutline<T>(string fontName, long key, T outline) where T : class
		{
			m_outlines[(fontName, key)] = outline;
		}

		public void Dispose()
		{
			this.GraphicsPath?.Dispose();
			this.GraphicsPath = null;
			m_pen?.Dispose();
			m_pen = null;
			m_gfx?.Dispose();
			m_gfx = null;
		}
	}
}
