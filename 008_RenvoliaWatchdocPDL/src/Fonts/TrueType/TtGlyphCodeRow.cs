using System.Diagnostics;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	/// <summary>
	/// All glyphs stored under one char code, in insertion order, with their positions. Lookup
	/// assumes positions were added in ascending order.
	/// </summary>
	[DebuggerDisplay("Length={m_length}, First={m_glyphs[0]}")]
	internal sealed class TtGlyphCodeRow
	{
		private int m_length = 0;
		private long[] m_positions;
		private TtGlyph[] m_glyphs;

		internal TtGlyphCodeRow(TtGlyph glyph)
		{
			m_positions = new long[2]; // most char codes use 1 definition, 2 definitions being the next most likely case
			m_glyphs = new TtGlyph[2];
			m_length = 1;
			m_positions[0] = glyph.Position;
			m_glyphs[0] = glyph;
		}

		public void Add(TtGlyph glyph)
		{
			if (m_length == m_positions.Length)
			{ // need to increase size
				// Capacity doubles each time: 2, 4, 8, ...
				long[] positions = new long[m_positions.Length << 1];
				System.Array.Copy(m_positions, 0, positions, 0, m_positions.Length);
				TtGlyph[] glyphs = new TtGlyph[m_glyphs.Length << 1];
				System.Array.Copy(m_glyphs, 0, glyphs, 0, m_glyphs.Length);
				m_positions = positions;
				m_glyphs = glyphs;
			}
			m_positions[m_length] = glyph.Position;
			m_glyphs[m_length++] = glyph;
		}

		/// <summary>
		/// Returns the definition in effect at the position. With positions {0, 100, 500}, a query
		/// of 250 yields the glyph at 100. Positions before the first give the first glyph, and
		/// those past the last give the last.
		/// </summary>
		public TtGlyph GetGlyph(long position)
		{
			if (m_length == 1)
			{ // only 1 glyph, no need for lookup
				return m_glyphs[0];
			}
			for (int p = 1; p < m_length; p++)
			{
				if (m_positions[p] > position)
				{ // found the last glyph prior of higher position
					return m_glyphs[p - 1];
				}
			}
			// not found
			return m_glyphs[m_length - 1];
		}

		public int Count
		{
			get
			{
				return m_length;
			}
		}

		public override string ToString()
		{
			return "TtGlyphCodeRow[" + m_length.ToString() + "/" + m_glyphs.Length.ToString() + "]";
		}
	}
}
