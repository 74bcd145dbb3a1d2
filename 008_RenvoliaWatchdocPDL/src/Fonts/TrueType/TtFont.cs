/*
 * Reads a font's table directory and its 'head' table, or an Apple 'bhed' table, into font-wide
 * metrics, then holds the glyphs loaded later, keyed both by id and by char code. Glyph data
 * arrives three ways (raw glyph data, PCL character definitions or a whole file), and all of it
 * passes through AddGlyph. One char code can hold several glyphs registered at different
 * positions, and GetGlyph picks the one that applies to a given position. Outlines created here
 * read UnitsPerEm when they are built, so ParseHeader should run first. After Dispose, GetGlyph
 * and AddGlyph throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.IO;
using Renvolia.Memory;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	[DebuggerDisplay("Name={m_name}, Revision={m_fontRevision}, Modified={m_modified}")]
	public sealed class TtFont : IDisposable
	{
		private readonly string m_name;

		/// <summary>
		/// Reset to false at the start of ParseHeader and set to true only after a 'head' or 'bhed'
		/// table has been found and fully read.
		/// </summary>
		private bool m_valid;

		private long m_scalerType;
		private int m_numTables;
		private Version m_version;
		private Version m_fontRevision;
		private DateTime m_created;
		private DateTime m_modified;
		private Rectangle m_bounds;
		/// <summary>
		/// Set by ParseHeader when the font has no 'head' table and 'bhed' is used in its place.
		/// </summary>
		private bool m_isBitmapHead;

		/// <summary>
		/// Maps each char code to the glyphs registered for it, kept in the order they were added
		/// so they can be chosen by position.
		/// </summary>
		private Dictionary<int, TtGlyphCodeRow> m_glyphCodeMap = new Dictionary<int, TtGlyphCodeRow>();
		/// <summary>
		/// Maps glyph id to glyph; adding a glyph whose id is already present replaces the earlier
		/// entry here.
		/// </summary>
		private Dictionary<int, TtGlyph> m_glyphs = new Dictionary<int, TtGlyph>();
		/// <summary>
		/// Feeds NewGlyphId, whose successive calls return 0, -1, -2 and so on.
		/// </summary>
		private int m_idCounter = 0;

		/// <summary>
		/// Default used until ParseHeader reads the real value from the header table.
		/// </summary>
		private int m_unitsPerEm = 2048;

		public TtFont(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			m_name = name;
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public Version Version
		{
			get
			{
				return m_version;
			}
		}

		public Version FontRevision
		{
			get
			{
				return m_fontRevision;
			}
		}

		public int UnitsPerEm
		{
			get
			{
				return m_unitsPerEm;
			}
		}

		public DateTime DateCreated
		{
			get
			{
				return m_created;
			}
		}

		public DateTime DateModified
		{
			get
			{
				return m_modified;
			}
		}

		public Rectangle Bounds
		{
			get
			{
				return m_bounds;
			}
		}

		public bool IsValid
		{
			get
			{
				return m_valid;
			}
		}

		public bool IsBitmapFont
		{
			get
			{
				return m_isBitmapHead;
			}
		}

		public bool ParseHeader(System.Slice data)
		{
			var reader = data.ToSliceReader();
			return ParseHeader(ref reader);
		}

		public bool ParseHeader(ref SliceReader reader)
		{
			// Empty input throws rather than returning false, unlike the short-input cases below.
			if (reader.Remaining == 0)
			{
				throw new ArgumentNullException("reader");
			}
			m_valid = false;

			// Table offsets count from the start of the font data, so the 'head' offset is later
			// added to this position.
			int startPosition = reader.Position;
			// check remaining data
			if (reader.Remaining < 12)
			{ // we need at least
				// Twelve bytes hold the 32-bit scaler type and the four 16-bit fields read next.
				return false;
			}

			// read header
			long scalerType = reader.ReadFixed32BE();
			int numTables = reader.ReadFixed16BE();
			// These three values are read only to move the reader past them to the table records.
			int searchRange = reader.ReadFixed16BE();
			int entrySelector = reader.ReadFixed16BE();
			int rangeShift = reader.ReadFixed16BE();
			m_scalerType = scalerType;
			m_numTables = numTables;

			// read tables
			Dictionary<string, TtTableHeader> tables = new Dictionary<string, TtTableHeader>(StringComparer.Ordinal);
			// check remaining data
			if (reader.Remaining < (m_numTables * 16))
			{ // we need at least
				// Each table record takes 16 bytes (tag, checksum, offset, length), so for example
				// 10 tables need 160 bytes.
				return false;
			}
			for (int t = 0; t < numTables; t++)
			{
				TtTableHeader table = new TtTableHeader();
				var tagBytes = reader.ReadBytes(4);
				table.Tag = tagBytes.ToStringAscii();
				table.Crc = reader.ReadFixed32BE();
				table.Offset = reader.ReadFixed32BE();
				table.Length = reader.ReadFixed32BE();
				// If a tag appears twice, the later record wins.
				tables[table.Tag] = table;
			}

			TtTableHeader head;
			if (!tables.TryGetValue("head", out head))
			{ // maybe it's a Apple bitmap font?
				if (tables.TryGetValue("bhed", out head))
				{
					m_isBitmapHead = true;
				}
			}

			// check tables in here
			if (head != null)
			{ // read 'head' info
				// 54 bytes is exactly what is read below: four 32-bit values, two 16-bit values,
				// two 64-bit dates and nine 16-bit values (16 + 4 + 16 + 18).
				if (head.Length < 54)
				{ // not enough data
					return false;
				}
				reader.Position = startPosition + (int)head.Offset;
				// Guards against a table offset or length that runs past the end of the data.
				if (reader.Remaining < head.Length)
				{
					return false;
				}
				long headVersion = reader.ReadFixed32BE();
				long fontRevision = reader.ReadFixed32BE();
				long checkSumAdjustment = reader.ReadFixed32BE();
				long magicNumber = reader.ReadFixed32BE();
				int flags = reader.ReadFixed16BE();
				int unitsPerEm = reader.ReadFixed16BE();
				ulong dateCreated = reader.ReadFixed64BE();
				ulong dateModified = reader.ReadFixed64BE();
				// Casting to short sign-extends the bounds, so 0xFFF6 becomes -10.
				int xMin = (short)reader.ReadFixed16BE();
				int yMin = (short)reader.ReadFixed16BE();
				int xMax = (short)reader.ReadFixed16BE();
				int yMax = (short)reader.ReadFixed16BE();
				int macStyle = reader.ReadFixed16BE();
				int lowestRecPPEM = reader.ReadFixed16BE();
				int fontDirectionHint = (short)reader.ReadFixed16BE();
				int indextToLocFormat = (short)reader.ReadFixed16BE();
				int glyphDataFormat = (short)reader.ReadFixed16BE();

				// save relevant info
				m_version = TtTools.ToVersion((int)headVersion);
				m_fontRevision = TtTools.ToVersion((int)fontRevision);
				m_unitsPerEm = unitsPerEm;
				m_created = TtTools.ToLongDateTime(dateCreated);
				m_modified = TtTools.ToLongDateTime(dateModified);
				// Width and height come from max minus min, e.g. xMin -10 and xMax 1000 give a
				// width of 1010.
				m_bounds = Rectangle.FromLTRB(xMin, yMin, xMax, yMax);
			}
			else
			{
				// When neither 'head' nor 'bhed' is found the font stays invalid, though the
				// scaler type and table count have already been stored.
				return false;
			}

			// ready to go
			m_valid = true;
			return true;
		}

		/// <summary>Load a glyph code from a stream</summary>
		/// <param name="id"></param>
		/// <param name="code">Char code that matched this glyph</param>
		/// <param name="data"></param>
		/// <param name="position">Offset within 'glyf' table</param>
		/// <returns></returns>
		public TtGlyph LoadGlyph(int id, int code, System.Slice data, long position)
		{
			// creating the glyph will load its data
			TtGlyph glyph = new TtGlyph(this, id, code, data, position);
			// store it
			AddGlyph(code, glyph);
			return glyph;
		}

		/// <summary>
		/// Byte 0 must be 1 and byte 1 selects the class. Class 0 has the glyph index at byte 4 and
		/// glyph data from byte 6. Class 1 adds left side bearing at 4 and advance width at 6,
		/// moving the index to 8 and the data to 10. Class 2 also has top side bearing at 8, with
		/// the index at 10 and the data at 12. When the definition ends right where the data would
		/// start, an empty glyph with that index is registered instead.
		/// </summary>
		public TtGlyph LoadPCLGlyph(int code, System.Slice charDef, long position)
		{
			if (charDef.IsNull)
			{
				throw new ArgumentNullException("charDef");
			}

			if (charDef.Count == 0)
			{ // empty glyph
				// An empty definition has no index, so the empty glyph gets id -1.
				return AddGlyph(code, TtGlyph.CreateEmptyGlyph(this, -1, code, position));
			}

			// class == 1;
			if (charDef[0] != 0x01)
			{
				throw new ArgumentException("Invalid TrueType character definition for glyph " + code.ToString(), "charDef");
			}
			// extract attributes
			int clazz = charDef[1];
			switch (clazz)
			{
				case 0x00: // class == 0x0100; no attributes
					{
						// Big-endian 16-bit value, e.g. bytes 0x00 0x2A give glyph index 42.
						int index = charDef.Substring(4, 2).ToUInt16BE();
						// data offset
						return (charDef.Count == 6 ? AddGlyph(code, TtGlyph.CreateEmptyGlyph(this, index, code, position)) : LoadGlyph(index, code, charDef.Substring(6), position));
					}
				case 0x01: // class == 0x0101; metric attributes
					{
						int index = charDef.Substring(8, 2).ToUInt16BE(); // data offset
						TtGlyph glyph = (charDef.Count == 10 ? AddGlyph(code, TtGlyph.CreateEmptyGlyph(this, index, code, position)) : LoadGlyph(index, code, charDef.Substring(10), position));

						// Metrics are set after the glyph is built and registered, so they apply
						// to both empty and loaded glyphs.
						glyph.LeftSideBearing = charDef.Substring(4, 2).ToInt16BE();
						glyph.AdvanceWidth = charDef.Substring(6, 2).ToInt16BE();
						return glyph;
					}
				case 0x02: // class == 0x0102; metric with vertical attributes
					{
						int index = charDef.Substring(10, 2).ToUInt16BE();
						TtGlyph glyph = (charDef.Count == 12 ? AddGlyph(code, TtGlyph.CreateEmptyGlyph(this, index, code, position)) : LoadGlyph(index, code, charDef.Substring(12), position));

						glyph.LeftSideBearing = charDef.Substring(4, 2).ToInt16BE();
						glyph.AdvanceWidth = charDef.Substring(6, 2).ToInt16BE();
						glyph.TopSideBearing = charDef.Substring(8, 2).ToInt16BE();
						return glyph;
					}
				default: // not supported
					throw new ArgumentException("Unsupported class (" + charDef[1].ToString() + ") in TrueType character definition for glyph " + code.ToString(), "charDef");
			}
		}

		public int NewGlyphId()
		{
			return -m_idCounter++;
		}

		/// <summary>
		/// Returns null for an unknown code. Otherwise the row returns the last glyph added before
		/// the first one whose position is greater than the requested position. For example, with
		/// glyphs at 100 and 500, positions 50 and 300 give the first glyph and 600 gives the
		/// second.
		/// </summary>
		public TtGlyph GetGlyph(int code, long position)
		{
			if (m_glyphCodeMap == null)
			{
				throw new ObjectDisposedException("TtFont[" + m_name + "]");
			}

			TtGlyphCodeRow row;
			if (!m_glyphCodeMap.TryGetValue(code, out row))
			{
				return null;
			}
			else
			{
				return row.GetGlyph(position);
			}
		}

		/// <summary>
		/// A code's row is searched in the order glyphs were added, so glyphs for one code are
		/// expected to be added in increasing position.
		/// </summary>
		public TtGlyph AddGlyph(int code, TtGlyph glyph)
		{

			if (m_glyphCodeMap == null)
			{
				throw new ObjectDisposedException("TtFont[" + m_name + "]");
			}
			if (glyph == null)
			{
				throw new ArgumentNullException("glyph");
			}

			// store by id
			m_glyphs[glyph.Id] = glyph;

			// store by code
			TtGlyphCodeRow row;
			if (!m_glyphCodeMap.TryGetValue(code, out row))
			{
				m_glyphCodeMap[code] = new TtGlyphCodeRow(glyph);
			}
			else
			{
				row.Add(glyph);
			}
			return glyph;
		}

		public TtGlyph GetGlyphById(int id)
		{
			TtGlyph res;
			if (!m_glyphs.TryGetValue(id, out res))
			{
				return null;
			}
			return res;
		}

		/// <summary>
		/// The sizes give the em square in pixels.
		/// </summary>
		public TtFontOutline CreateOutlineInPixel(float pxWidth, float pxHeight)
		{
			return new TtFontOutline(this, pxWidth, pxHeight);
		}

		/// <summary>
		/// Point sizes are converted to pixels at 72 points per inch.
		/// </summary>
		public TtFontOutline CreateOutlineInPoint(float emSizeX, float emSizeY, float dpiX, float dpiY)
		{
			return new TtFontOutline(this, emSizeX, emSizeY, dpiX, dpiY);
		}

		public TtFontOutline CreateOutlineInPoint(float emSize, float dpi)
		{
			return CreateOutlineInPoint(emSize, emSize, dpi, dpi);
		}

		public void LoadHeaderFrom(string path)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(path, "path");

			// The whole file is read into memory, and ParseHeader's return value is discarded, so
			// check IsValid afterwards.
			var bytes = File.ReadAllBytes(path);
			ParseHeader(bytes.AsSlice());
		}

		public TtGlyph LoadGlyphFrom(int code, string path)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNullOrEmpty(path, "path");

			var bytes = File.ReadAllBytes(path);
			// The glyph gets a fresh id from NewGlyphId and position 0.
			TtGlyph glyph = new TtGlyph(this, NewGlyphId(), code, bytes.AsSlice(), 0);
			AddGlyph(code, glyph);
			return glyph;
		}

		public override string ToString()
		{
			return "TtFont['" + m_name + "']";
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Both maps are set to null on every call, so later use reports the object as disposed;
		/// the null checks let Dispose run twice.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_glyphCodeMap != null)
				{
					m_glyphCodeMap.Clear();
				}
				if (m_glyphs != null)
				{
					m_glyphs.Clear();
				}
			}
			m_glyphCodeMap = null;
			m_glyphs = null;
		}

		#endregion

	}

}
