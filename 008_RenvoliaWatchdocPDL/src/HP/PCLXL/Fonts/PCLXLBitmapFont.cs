using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Renvolia.Diagnostics;
using Renvolia.Memory;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Render;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts
{
	/// <summary>Bitmap Font in PCLXL</summary>
	[System.Diagnostics.DebuggerDisplay("Name={m_fontName}, Mapping={m_mapping}, Chars={m_numChars}, Compile={m_compiled}")]
	internal sealed partial class PCLXLBitmapFont : IPCLXLFont
	{
		#region Private Constants...

		private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLBitmapFont");

		#endregion

		#region Private Fields...

		private readonly string m_fontName;
		private int m_mapping;
		private int m_numChars;

		/// <summary>
		/// Maps a character code to its definitions in the order ReadChar received them. Text
		/// relies on that order matching ascending stream position.
		/// </summary>
		private Dictionary<int, List<BitmapCharDef>> m_chars;

		private bool m_compiled;

		private SliceWriter Pool;

		#endregion

		#region Constructor...

		public PCLXLBitmapFont(string fontName, int mapping, int noc, byte[] data)
		{
			m_fontName = fontName;
			m_mapping = mapping;
			m_numChars = noc;

			m_chars = new Dictionary<int, List<BitmapCharDef>>(noc);
		}

		~PCLXLBitmapFont()
		{
			Dispose(false);
		}

		#endregion

		#region IPCLXLFont

		public string Name { get { return m_fontName; } }

		public bool ReadChar(int code, Slice data, long position)
		{
			if (code < 0 || code > 65535) throw new ArgumentOutOfRangeException("code", code, "Bitmap character code out of range");
			List<BitmapCharDef> set;
			if (!m_chars.TryGetValue(code, out set))
			{
				set = new List<BitmapCharDef>(1);
				m_chars[code] = set;
			}
			// A redefinition whose bytes equal the latest one is dropped, so a list only grows
			// when the glyph really changes.
			if (set.Count > 0 && data.Equals(set[set.Count - 1].Data))
			{ // same as previous glyph
				return true;
			}
			var buff = Pool.AppendBytes(data);
			BitmapCharDef def = new BitmapCharDef(buff, position);
			set.Add(def);
			// Once the font is compiled, later glyphs are compiled on arrival, because Text will
			// not compile again.
			if (m_compiled) def.Compile();
			return true;
		}

		public void Text(PCLXLGraphicState gs, PCLXLValue text, PCLXLValue xSpacing, PCLXLValue ySpacing, long position)
		{
			if (!m_compiled) Compile();

			// ColorPalette des bitmaps
			Color tColor = gs.TextColor;

			for (int i = 0; i < text.Count; i++)
			{
				BitmapCharDef bitmapDef = null;
				int charCode = (int)text[i];
				List<BitmapCharDef> defSet;
				if (m_chars.TryGetValue(charCode, out defSet) && defSet != null)
				{
					if (defSet.Count == 1)
					{
						bitmapDef = defSet[0];
					}
					else
					{
						// errp ends on the last definition whose position is not after the text.
						// With definitions at 100, 500 and 900 and text at 600, it stops at 1, the
						// definition from 500. Text at 50 leaves -1, and nothing is drawn.
						int errp = -1;
						foreach (BitmapCharDef def in defSet)
						{
							if (def.Position > position)
							{
								break;
							}
							errp++;
						}
						if (errp >= 0 && errp < defSet.Count)
						{
							bitmapDef = defSet[errp];
						}
					}
				}

				if (bitmapDef != null)
				{
					System.Drawing.Bitmap bitmap = bitmapDef.Image;
					if (bitmap != null)
					{
						// The bitmap is shared by every text run that uses this glyph, so the
						// palette change and the drawing happen under one lock. Palette returns a
						// copy, which is why it is assigned back.
						lock (bitmap)
						{
							ColorPalette palette = bitmap.Palette;
							if (palette.Entries[1] != tColor)
							{ // couleurs differentes
								palette.Entries[1] = tColor;
								bitmap.Palette = palette;
							}
							gs.DrawImage(gs.X + bitmapDef.Left, gs.Y - bitmapDef.Top, bitmap, bitmapDef.Width, bitmapDef.Height, true);
						}
					}
				}

				// On avance le curseur pour le glyph suivant
				gs.X += xSpacing != null ? xSpacing[i] : bitmapDef != null ? bitmapDef.Width : 0;
				if (ySpacing != null) gs.Y += ySpacing[i];
			}
		}

		public void ClearCache()
		{
			// Nothing special to do
		}

		#endregion

		#region Compile / Decompile...

		internal void Compile()
		{
			if (m_compiled) return;
			lock (this)
			{
				// Checked again under the lock so that two threads calling Text on an uncompiled
				// font compile it only once.
				if (m_compiled) return;
				CompileInternal();
			}
		}

		private void CompileInternal()
		{
			try
			{
				foreach (List<BitmapCharDef> set in m_chars.Values)
				{
					if (set != null)
					{
						foreach (BitmapCharDef def in set)
						{
							def?.Compile();
						}
					}
				}
			}
			finally
			{
				// Set in finally, so a glyph whose Compile throws still marks the font compiled,
				// and compilation is not retried on every Text.
				m_compiled = true;
			}
		}

		internal void Decompile()
		{
			if (!m_compiled) return;
			lock (this)
			{
				if (m_compiled)
				{
					m_compiled = false;
					foreach (List<BitmapCharDef> set in m_chars.Values)
					{
						if (set != null)
						{
							foreach (BitmapCharDef def in set)
							{
								def?.Dispose();
							}
						}
					}
				}
			}
		}

		#endregion

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_chars != null && m_compiled) Decompile();
			}
			m_chars = null;
		}

		#endregion

		#region BitmapCharDef...

		/// <summary>Definition of a single bitmap glyph</summary>
		private sealed partial class BitmapCharDef : IDisposable
		{
			public readonly long Position;
			public readonly int Width;
			public readonly int Height;
			public readonly int Left;
			public readonly int Top;
			public Slice Data;
			public System.Drawing.Bitmap Image;

			public BitmapCharDef(Slice data, long position)
			{
				// A glyph header is 10 bytes: two zero bytes, then big-endian Left, Top, Width and
				// Height. Bytes FF FE for Left give -2 through the short cast, while 00 10 for
				// Width gives 16.
				if (data[0] != 0 || data[1] != 0) throw new ArgumentException("Invalid bitmap character data!", "data");

				// signed 16-bit big endian offsets
				Left = (short)((data[2] << 8) | data[3]);
				Top = (short)((data[4] << 8) | data[5]);
				// unsigned 16-bit big endian size
				Width = (data[6] << 8) | data[7];
				Height = (data[8] << 8) | data[9];

				Data = data;
				Position = position;
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				if (disposing)
				{
					Image?.Dispose();
				}
				Image = null;
				Data = Slice.Nil;
			}
		}

		#endregion

	}
}
