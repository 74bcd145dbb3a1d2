/*
 * Record type numbers, text option flags and the GDI structures that enhanced metafile records
 * carry, with WinGdi reading each structure from a byte array at a given offset. EmfParser.Exec
 * fills an EMR from the first two dwords of each record and chooses a record class by its EMRTYPE.
 * ENHMETAHEADER.ReadFromBuffer and the WinGdi readers then take fields at fixed byte distances, so
 * the buffer must hold the whole structure past the offset or BitConverter throws.
 */
using System;
using System.Drawing;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse
{
	/// <summary>Types of the records of an enhanced metafile (EMR_*)</summary>
	public enum EMRTYPE : uint
	{
		/// <summary>
		/// EmfParser.Exec always hands on an EOF record, even when other types are filtered out,
		/// and stops reading after it.
		/// </summary>
		HEADER = 1,
		EOF = 14,
		SETBKCOLOR = 25,
		SETTEXTCOLOR = 24,
		MOVETOEX = 27,
		SELECTOBJECT = 37,
		CREATEPEN = 38,
		CREATEBRUSHINDIRECT = 39,
		LINETO = 54,
		STRETCHDIBITS = 81,
		EXTTEXTOUTW = 84,
		SETCOLORSPACE = 100,
		SMALLTEXTOUT = 108,
	}

	/// <summary>Options of a text output</summary>
	[Flags]
	public enum ETO_FLAGS : uint
	{
		ETO_GLYPH_INDEX = 0x0010,
		SMALLTEXT_TYPE_WITHOUT_CLIP = 0x0100,
		SMALLTEXT_TYPE_ANSI = 0x0200,
	}

	/// <summary>Type and size of a record</summary>
	public struct EMR
	{
		/// <summary>
		/// nSize counts the whole record, including these 8 bytes. Exec rejects any size below 8
		/// and skips nSize - 8 bytes for a filtered record.
		/// </summary>
		public EMRTYPE iType;
		public int nSize;
	}

	public struct POINTL
	{
		public int x;
		public int y;

		public POINTL(int x, int y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct SIZEL
	{
		public int cx;
		public int cy;
	}

	public struct RECTL
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	public struct LOGPEN
	{
		public uint lopnStyle;
		/// <summary>
		/// GetLOGPEN reads 16 bytes: the style at 0, this point at 4 to 11, and the COLORREF at 12.
		/// </summary>
		public POINTL lopnWidth;
		public Color lopnColor;
	}

	/// <summary>Text of an ExtTextOut record</summary>
	public struct EMRTEXT
	{
		/// <summary>
		/// GetEmrText reads 40 bytes: the point at 0, nChars at 8, offString at 12, fOptions at 16,
		/// rcl at 20 to 35, and offDx at 36.
		/// </summary>
		public POINTL ptlReference;
		public uint nChars;
		public uint offString;
		public ETO_FLAGS fOptions;
		public RECTL rcl;
		public uint offDx;
	}

	/// <summary>Header of an enhanced metafile, after its record type and size</summary>
	public struct ENHMETAHEADER
	{
		public RECTL rclBounds;
		public RECTL rclFrame;
		public uint dSignature;
		public uint nVersion;
		public uint nBytes;
		public uint nRecords;
		public SIZEL szlDevice;
		public SIZEL szlMillimeters;

		/// <summary>
		/// The offset points at rclBounds. The buffer needs offset + 72 bytes, and the 8 bytes from
		/// offset + 48 are not read.
		/// </summary>
		public static ENHMETAHEADER ReadFromBuffer(byte[] buffer, int offset)
		{
			return new ENHMETAHEADER
			{
				rclBounds = WinGdi.GetRECTL(buffer, offset),
				rclFrame = WinGdi.GetRECTL(buffer, offset + 16),
				dSignature = BitConverter.ToUInt32(buffer, offset + 32),
				nVersion = BitConverter.ToUInt32(buffer, offset + 36),
				nBytes = BitConverter.ToUInt32(buffer, offset + 40),
				nRecords = BitConverter.ToUInt32(buffer, offset + 44),
				szlDevice = new SIZEL { cx = BitConverter.ToInt32(buffer, offset + 56), cy = BitConverter.ToInt32(buffer, offset + 60) },
				szlMillimeters = new SIZEL { cx = BitConverter.ToInt32(buffer, offset + 64), cy = BitConverter.ToInt32(buffer, offset + 68) },
			};
		}
	}

	/// <summary>Reads the GDI structures of the records, little endian</summary>
	public static class WinGdi
	{
		/// <summary>COLORREF (0x00bbggrr) to a colour</summary>
		public static Color ConvertColor(uint colorRef)
		{
			// For 0x00336699, red is 0x99, green 0x66 and blue 0x33. The top byte is dropped, and
			// FromArgb with three values gives alpha 255.
			return Color.FromArgb((int)(colorRef & 0xFF), (int)((colorRef >> 8) & 0xFF), (int)((colorRef >> 16) & 0xFF));
		}

		public static POINTL GetPOINTL(byte[] buffer, int offset)
		{
			return new POINTL(BitConverter.ToInt32(buffer, offset), BitConverter.ToInt32(buffer, offset + 4));
		}

		public static RECTL GetRECTL(byte[] buffer, int offset)
		{
			// Reads four consecutive Int32 values, 16 bytes in all.
			return new RECTL { left = BitConverter.ToInt32(buffer, offset), top = BitConverter.ToInt32(buffer, offset + 4), right = BitConverter.ToInt32(buffer, offset + 8), bottom = BitConverter.ToInt32(buffer, offset + 12) };
		}

		public static LOGPEN GetLOGPEN(byte[] buffer, int offset)
		{
			return new LOGPEN { lopnStyle = BitConverter.ToUInt32(buffer, offset), lopnWidth = GetPOINTL(buffer, offset + 4), lopnColor = ConvertColor(BitConverter.ToUInt32(buffer, offset + 12)) };
		}

		public static EMRTEXT GetEmrText(byte[] buffer, int offset)
		{
			return new EMRTEXT
			{
				ptlReference = GetPOINTL(buffer, offset),
				nChars = BitConverter.ToUInt32(buffer, offset + 8),
				offString = BitConverter.ToUInt32(buffer, offset + 12),
				fOptions = (ETO_FLAGS)BitConverter.ToUInt32(buffer, offset + 16),
				rcl = GetRECTL(buffer, offset + 20),
				offDx = BitConverter.ToUInt32(buffer, offset + 36),
			};
		}
	}
}
