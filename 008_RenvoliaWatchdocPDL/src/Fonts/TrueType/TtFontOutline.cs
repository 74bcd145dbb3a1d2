/*
 * Binds a TtFont to one pixel size and turns font units into pixels with scale = pixel em size /
 * UnitsPerEm. It caches one TtGlyphOutline per glyph id, so each glyph's outline is built once per
 * size. Lookups by code or by id go through the font and then GetGlyphOutline. DrawString walks an
 * array of char codes, draws each valid glyph at the cursor and returns the cursor left after the
 * last code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	[DebuggerDisplay("Font={m_font.Name}, Size={m_pxSizeX}x{m_pxSizeY} px, Glyphs={m_glyphs.Count}")]
	public sealed class TtFontOutline
	{
		/// <summary>Font used to build this outline</summary>
		private TtFont m_font;
		/// <summary>Size of EM square in pixels</summary>
		private float m_pxSizeX, m_pxSizeY;
		private long m_key;

		/// <summary>Dictionary of all cached glyph outlines</summary>
		private Dictionary<int, TtGlyphOutline> m_glyphs;
		// scale factors from font unit to pixels
		private float m_scaleX;
		/// <summary>
		/// Example: 2048 units per em at 32 px gives 0.015625 px per unit, so a 1024-unit advance
		/// becomes 16 px.
		/// </summary>
		private float m_scaleY;

		internal TtFontOutline(TtFont font, float pxSizeX, float pxSizeY)
		{
			if (font == null)
			{
				throw new ArgumentNullException("font");
			}
			// Zero, negative, NaN and infinite sizes are all rejected.
			if (pxSizeX <= 0 || float.IsNaN(pxSizeX) || float.IsInfinity(pxSizeX))
			{
				throw new ArgumentException("pxSizeX must be a positive decimal number", "pxSizeX");
			}
			if (pxSizeY <= 0 || float.IsNaN(pxSizeY) || float.IsInfinity(pxSizeY))
			{
				throw new ArgumentException("pxSizeX must be a positive decimal number", "pxSizeY");
			}
			m_font = font;
			m_pxSizeX = pxSizeX;
			m_pxSizeY = pxSizeY;
			m_key = TtTools.GetOutlineKey(m_pxSizeX, m_pxSizeY);
			// figure out the scale
			m_scaleX = pxSizeX / font.UnitsPerEm;
			m_scaleY = pxSizeY / font.UnitsPerEm;
			m_glyphs = new Dictionary<int, TtGlyphOutline>();
		}

		/// <summary>
		/// Example: 12 pt at 300 dpi gives 12 * 300 / 72 = 50 px.
		/// </summary>
		internal TtFontOutline(TtFont font, float emSizeX, float emSizeY, float dpiX, float dpiY)
			: this(font, emSizeX * dpiX / 72, emSizeY * dpiY / 72)
		{
		}

		public long Key
		{
			get
			{
				return m_key;
			}
		}

		public float SizeX
		{
			get
			{
				return m_pxSizeX;
			}
		}

		public float SizeY
		{
			get
			{
				return m_pxSizeY;
			}
		}

		public float ScaleX
		{
			get
			{
				return m_scaleX;
			}
		}

		public float ScaleY
		{
			get
			{
				return m_scaleY;
			}
		}

		public TtGlyphOutline GetByCode(int code, long position)
		{
			TtGlyph glyph = m_font.GetGlyph(code, position);
			if (glyph == null)
			{ // Glyph not found
				return null;
			}
			return GetGlyphOutline(glyph);
		}

		public TtGlyphOutline GetById(int id)
		{
			TtGlyph glyph = m_font.GetGlyphById(id);
			if (glyph == null)
			{ // Glyph not found
				return null;
			}
			return GetGlyphOutline(glyph);
		}

		/// <summary>Get the outline of a glyph (and cache it)</summary>
		/// <param name="glyph"></param>
		/// <returns></returns>
		public TtGlyphOutline GetGlyphOutline(TtGlyph glyph)
		{
			if (m_glyphs == null)
			{ // disposed ?
				throw new ObjectDisposedException(typeof(TtFontOutline).Name);
			}
			if (glyph == null)
			{ // invalid glyph
				throw new ArgumentNullException("glyph");
			}

			TtGlyphOutline glyphOutline;
			if (!m_glyphs.TryGetValue(glyph.Id, out glyphOutline))
			{
				// Invalid glyphs are not cached, so they are checked again on every call.
				if (!glyph.IsValid)
				{ // Avoid creating outline for invalid glyphs
					return null;
				}
				glyphOutline = new TtGlyphOutline(this, glyph);
				m_glyphs[glyph.Id] = glyphOutline;
			}
			return glyphOutline;
		}

		/// <summary>
		/// The cursor moves only by the per-code offsets, not by glyph metrics, and it moves even
		/// for codes with no valid glyph. Offset arrays that are not null need at least as many
		/// entries as codes.
		/// </summary>
		public PointF DrawString(Graphics gfx, int[] codes, long position, Brush brush, PointF cursor, float[] xOffsets, float[] yOffsets, float charAngle = 0)
		{
			if (gfx == null)
			{
				throw new ArgumentNullException("gfx");
			}
			if (codes == null)
			{
				throw new ArgumentNullException("codes");
			}

			for (int i = 0; i < codes.Length; i++)
			{
				int code = codes[i];
				TtGlyph glyph = m_font.GetGlyph(code, position);
				if (glyph != null && glyph.IsValid)
				{
					TtGlyphOutline outline = GetGlyphOutline(glyph);
					outline.Draw(gfx, brush, cursor);
				}
				cursor.X += (xOffsets != null ? xOffsets[i] : 0);
				cursor.Y += (yOffsets != null ? yOffsets[i] : 0);
			}
			return cursor;
		}

		/// <summary>
		/// The outline's Draw moves the cursor by reference, while a code with no valid glyph
		/// leaves it where it was.
		/// </summary>
		public PointF DrawString(Graphics gfx, int[] codes, long position, Brush brush, PointF cursor, float charAngle = 0)
		{
			if (gfx == null)
			{
				throw new ArgumentNullException("gfx");
			}
			if (codes == null)
			{
				throw new ArgumentNullException("codes");
			}

			for (int i = 0; i < codes.Length; i++)
			{
				int code = codes[i];
				TtGlyph glyph = m_font.GetGlyph(code, position);
				if (glyph != null && glyph.IsValid)
				{
					TtGlyphOutline outline = GetGlyphOutline(glyph);
					outline.Draw(gfx, brush, ref cursor);
				}
				else
				{
					cursor.X += 0f;
				}
			}
			return cursor;
		}

		public override string ToString()
		{
			// A null font is shown as "<disposed>".
			return string.Format("TtFontOutline['{0}', {1}x{2} px]", m_font?.Name ?? "<disposed>", m_pxSizeX, m_pxSizeY);
		}
	}
}
