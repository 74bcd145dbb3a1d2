/*
 * Wraps a TtFont built from a downloaded PCL XL TrueType soft font header and draws text with it.
 * The constructor strips the 8-byte header, joins the payloads of the data units that follow, and
 * hands them to ParseHeader. Glyphs arrive later through ReadChar, tagged with their stream
 * position. Text converts the PCL XL values to arrays, takes an outline sized from the graphic
 * state, draws through it, and moves the cursor to where drawing ended.
 */
using System;
using System.Drawing;
using Renvolia.Watchdoc.PDL.Fonts.TrueType;
using Renvolia.Memory;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Render;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	/// <summary>TrueType Font in PCLXL</summary>
	[System.Diagnostics.DebuggerDisplay("Name={m_fontName}")]
	internal sealed class PCLXLTrueTypeSoftFont : IPCLXLFont
	{
		#region Private Fields...

		private string m_fontName;
		private int m_mapping;
		private int m_noc;
		private TtFont m_font;

		#endregion

		#region Constructor...

		public PCLXLTrueTypeSoftFont(string fontName, int mapping, int noc, byte[] data)
		{
			m_fontName = fontName;
			m_mapping = mapping;
			m_noc = noc;

			// TtFont constructor
			m_font = new TtFont(fontName);
			SliceReader mm = new SliceReader(data);
			SliceWriter rm = new SliceWriter(data.Length);
			mm.Skip(8);
			long offset = 8;
			// Each data unit is a 2-byte id and a 4-byte big-endian length, followed by that many
			// bytes. The loop stops at id 0xFFFF with length 0, or at the end of the data.
			while (mm.HasMore)
			{
				// data stored in data unit
				int ssid = mm.ReadFixed16BE();
				uint length = mm.ReadFixed32BE();
				offset += 6;
				if (ssid == 0xFFFF && length == 0)
				{// termination data unit
					break;
				}
				// offset counts the bytes consumed. With 100 bytes of data and one unit header
				// read (offset 14), a length of 90 exceeds the 86 bytes left and throws.
				if (length > data.Length - offset)
				{
					throw new FormatException("Font data unit length exceeds the font header data");
				}
				rm.WriteBytes(mm.ReadBytes((int)length));
				offset += length;
			}
			m_font.ParseHeader(rm.ToSlice());
		}

		#endregion

		#region IPCLXLFont...

		public string Name { get { return m_fontName; } }

		public bool ReadChar(int charCode, Slice data, long position)
		{
			TtGlyph glyph = m_font.LoadPCLGlyph(charCode, data, position);
			return glyph.IsValid;
		}

		public void Text(PCLXLGraphicState gs, PCLXLValue text, PCLXLValue xSpacing, PCLXLValue ySpacing, long position)
		{
			
			int len = text.Count;
			if (len == 0) return;

			float charSize = gs.CharSize;			
			// A negative character size is used as its absolute value.
			if (charSize < 0) charSize = -charSize;

			// Adapter le type
			int[] chars = new int[len];
			for (int i = 0; i < chars.Length; i++) chars[i] = (int) text[i];
			float[] dx = null, dy = null;
			// Empty spacing lists are passed on as null, the same as absent ones.
			if (xSpacing != null && xSpacing.Count > 0)
			{
				dx = new float[xSpacing.Count];
				for (int i = 0; i < dx.Length; i++) dx[i] = xSpacing[i];
			}
			if (ySpacing != null && ySpacing.Count > 0)
			{
				dy = new float[ySpacing.Count];
				for (int i = 0; i < dy.Length; i++) dy[i] = ySpacing[i];
			}

			TtFontOutline outline = GetOutline(gs, charSize*gs.CharScaleX, charSize*gs.CharScaleY);
			PointF caret = new PointF(gs.X, gs.Y);
			caret = outline.DrawString(gs.Surface, chars, position, gs.Brush, caret, dx, dy, gs.CharAngle);

			// Mettre a jour la position courante
			gs.MoveCursor(caret.X, caret.Y);
		}

		#endregion

		/// <summary>
		/// Outlines are cached in the graphic state by font name and by a width/height key, so each
		/// size is built once by CreateOutlineInPixel and then reused.
		/// </summary>
		private TtFontOutline GetOutline(PCLXLGraphicState gs, float charWidth, float charHeight)
		{
			// Calculer la size utilisee
			long key = TtTools.GetOutlineKey(charWidth, charHeight);

			// Dans le cache ?
			TtFontOutline outline = gs.GetCachedOutline<TtFontOutline>(m_fontName, key);
			if (outline != null) return outline;

			// Recreer outline
			outline = m_font.CreateOutlineInPixel(charWidth, charHeight);

			// Mise a jour du cache
			gs.SetCachedOutline(m_fontName, key, outline);

			return outline;
		}

		public void ClearCache()
		{
			// Nothing special to do
		}

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				ClearCache();
				if (m_font != null) m_font.Dispose();
			}
			m_font = null;
		}

		#endregion
	}
}
