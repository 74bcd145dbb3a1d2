/*
 * Draws one TrueType glyph, scaled by its font outline, onto a Graphics surface and moves a pen
 * position past it. A simple glyph builds its scaled path once at the origin, and each draw then
 * shifts those points to the cursor and fills them. A compound glyph draws each component's
 * outline, taken from the font outline, at that component's offset.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	[DebuggerDisplay("Glyph={m_glyph.Code}@{m_glyph.Position}, Compound?={m_glyph.IsCompound}, Size={m_fontOutline.m_pxSizeX}x{m_fontOutline.m_pxSizeY} px")]
	public sealed class TtGlyphOutline
	{
		private readonly TtFontOutline m_fontOutline;
		private readonly TtGlyph m_glyph;
		/// <summary>
		/// Advance in pixels, fixed at construction. A zero AdvanceWidth falls back to UnitsPerEm,
		/// so 2048 units per em at ScaleX 0.01 moves the cursor 20.48 px.
		/// </summary>
		private readonly float m_advanceX;

		// cached data
		private PathData m_pathData;
		/// <summary>
		/// Scratch buffer with one slot per cached path point, rewritten on each draw under the
		/// instance lock.
		/// </summary>
		private PointF[] m_pointsCache;

		#region Constructor

		/// <summary>Crée un contour de glyphe à la bonne taille</summary>
		/// <param name="fontOutline">Rendu de la police (taille des pixels, offsets, etc...)</param>
		/// <param name="glyph">Glyph dont ont veut avoir le rendu</param>
		internal TtGlyphOutline(TtFontOutline fontOutline, TtGlyph glyph)
		{
			if (fontOutline == null) throw new ArgumentNullException("fontOutline");
			if (glyph == null) throw new ArgumentNullException("glyph");
			if (!glyph.IsValid) throw new ArgumentException("The specified glyph is invalid", "glyph");

			m_fontOutline = fontOutline;
			m_glyph = glyph;

			m_advanceX = m_glyph.AdvanceWidth != 0 ? m_glyph.AdvanceWidth : m_glyph.Font.UnitsPerEm;
			m_advanceX *= m_fontOutline.ScaleX;
		}
		#endregion

		#region Drawing

		public PointF Draw(Graphics gfx, Brush brush, PointF position)
		{
			PointF cursor = position;
			Draw(gfx, brush, ref cursor);
			return cursor;
		}

		/// <summary>
		/// A glyph with no contours draws nothing but still advances the cursor.
		/// </summary>
		public void Draw(Graphics gfx, Brush brush, ref PointF cursor)
		{
			if (m_glyph == null) throw new ObjectDisposedException(typeof(TtGlyphOutline).Name);

			if (!m_glyph.IsValid)
			{ // on dessine un rectangle
				float size = m_glyph.YMax * m_fontOutline.ScaleY;
				gfx.FillRectangle(Brushes.Silver, cursor.X, cursor.Y - size, m_glyph.XMax * m_fontOutline.ScaleX, size - m_glyph.YMin * m_fontOutline.ScaleY);
			}
			else if (m_glyph.IsCompound)
			{ // on dessine tous les glyphes
				TtSubGlyph[] components = m_glyph.Components;
				for (int n = 0; n < components.Length; n++)
				{
					TtSubGlyph comp = components[n];
					TtGlyph g = comp.Glyph;
					if (g == null)
					{
						g = m_glyph.Font.GetGlyphById(comp.Index);
						if (g == null) continue;
						// The resolved glyph is written back into the components array; components
						// that cannot be resolved, or are invalid, are skipped without drawing.
						components[n].Glyph = g;
					}
					if (!g.IsValid) continue;

					TtGlyphOutline subOutline = m_fontOutline.GetGlyphOutline(g);
					// Each component draws from its own copy of the cursor, so its advance never
					// moves this one. dy is subtracted because screen Y grows downward, e.g. dy
					// 100 at ScaleY 0.01 lifts the component 1 px.
					PointF subPos = cursor;
					int dx = comp.Arg1;
					int dy = comp.Arg2;
					if (dx != 0 || dy != 0)
					{
						subPos.X += dx * m_fontOutline.ScaleX;
						subPos.Y -= dy * m_fontOutline.ScaleY;
					}
					subOutline.Draw(gfx, brush, ref subPos);
				}
			}
			else if (m_glyph.NumContours != 0)
			{
				// Double-checked lock, so the path and the buffer are built once per instance.
				if (null == this.m_pathData)
				{
					lock (this)
					{
						if (null == this.m_pathData)
						{
							using (GraphicsPath p = m_glyph.GetPath(0, 0, m_fontOutline.ScaleX, m_fontOutline.ScaleY))
							{
								this.m_pathData = p.PathData;
								this.m_pointsCache = new PointF[this.m_pathData.Points.Length];
							}
						}
					}
				}
				using(GraphicsPath p = GetTranslatedPath(cursor.X, cursor.Y))
				{
					gfx.FillPath(brush, p);
				}
			}

			// avance le curseur du AdvanceX
			cursor.X += m_advanceX;
		}

		private GraphicsPath GetTranslatedPath(float x, float y)
		{
			lock (this)
			{
				PointF[] pointsCache = this.m_pathData.Points;
				PointF[] pointsNew = this.m_pointsCache;

				for (int n = 0; n < pointsCache.Length; n++)
				{
					pointsNew[n].X = pointsCache[n].X + x;
					pointsNew[n].Y = pointsCache[n].Y + y;
				}

				return new GraphicsPath(pointsNew, this.m_pathData.Types, FillMode.Alternate);
			}
		}

		#endregion
	}
}
