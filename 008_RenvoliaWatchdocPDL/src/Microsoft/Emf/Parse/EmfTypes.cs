/*
 * Typed views of single EMF records. Each constructor receives the already-read EMR header (type
 * and total size) and a stream positioned at the payload, which is nSize minus the 8 header bytes.
 * Most records read the payload whole into a buffer and decode fields at fixed offsets. Small
 * value records read only their 4 or 8 bytes, and EmrGeneric skips whatever payload there is. Text
 * records decode their strings as UTF-16 or in the system default ANSI code page.
 */
using System;
using System.Drawing;

using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse
{
	/// <summary>Base EMF record</summary>
	public abstract class EmfRecord
	{
		protected EMR emr;
		protected EmfRecord(EMR emr) { this.emr = emr; }

		public EMRTYPE Type { get { return emr.iType; } }
		public long Size { get { return emr.nSize; } }
	}

	public class EmrGeneric : EmfRecord
	{
		public EmrGeneric(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			// A record of 8 bytes or less has no payload, so nothing is skipped.
			if (emr.nSize > 8)
				bs.SkipFast(emr.nSize - 8);
		}
	}

	/// <summary>EMR with a single 32-bit value</summary>
	public class EmrValue32 : EmfRecord
	{
		public int value;

		public EmrValue32(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			value = (int) bs.ReadDWord();
		}
	}

	/// <summary>EMR with a single 64-bit value</summary>
	public class EmrValuePoint : EmfRecord
	{
		public POINTL ptl;
		public EmrValuePoint(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			ptl = new POINTL((int)bs.ReadDWord(), (int)bs.ReadDWord());
		}
	}

	public class EmrColor : EmfRecord
	{
		public Color crColor;

		public EmrColor(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			uint c = (uint) bs.ReadDWord();
			crColor = WinGdi.ConvertColor(c);
		}
	}

	/// <summary>Header de Métafile Ameliorée (MetaFile et MetaFileData EMR records)</summary>
	public sealed class EmrMetaHeader : EmfRecord
	{
		public ENHMETAHEADER Header;

		public EmrMetaHeader(EMR emr, BufferedBinaryStream bs)
			: base(emr)
		{
			// Decoding starts at offset 0 of the payload, so ENHMETAHEADER fields are taken
			// relative to the first byte after the type and size.
			byte[] header = bs.ReadBuffer(emr.nSize - 8);
			Header = ENHMETAHEADER.ReadFromBuffer(header, 0);
		}
	}

	/// <summary>EOF marker</summary>
	public sealed class EmrEof : EmfRecord
	{
		public EmrEof(EMR emr, BufferedBinaryStream bs)
			: base(emr)
		{
			bs.ReadBuffer(emr.nSize - 8);
		}
	}

	/// <summary>Selects a logical pen or brush</summary>
	public sealed class EmrSelectObject : EmrValue32
	{
		public EmrSelectObject(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}

	public sealed class EmrSetColorSpace : EmrValue32
	{
		public EmrSetColorSpace(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}
	
	/// <summary>specifies the moved to position</summary>
	public sealed class EmrMoveToEx : EmrValuePoint
	{
		public EmrMoveToEx(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}

	public sealed class EmrLineTo : EmrValuePoint
	{
		public EmrLineTo(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}

	public sealed class EmrCreatePen : EmfRecord
	{
		public int ihPen;
		public LOGPEN lopn;

		public EmrCreatePen(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			byte[] c = bs.ReadBuffer(emr.nSize - 8);
			// The pen handle index comes first, followed by the LOGPEN at payload offset 4.
			ihPen = BitConverter.ToInt32(c, 0);
			lopn = WinGdi.GetLOGPEN(c, 4);
		}
	}

	public sealed class EmrSetTextColor : EmrColor
	{
		public EmrSetTextColor(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}

	public sealed class EmrSetBkColor : EmrColor
	{
		public EmrSetBkColor(EMR emr, BufferedBinaryStream bs) : base(emr, bs) { }
	}

	public sealed class EmrSmallTextOut : EmfRecord
	{
		public POINTL ptlReference;
		public int nChars;
		public ETO_FLAGS fuOptions;
		public int iGraphicsMode;
		public float exScale;
		public float eyScale;
		public RECTL rclClip;
		public string text;

		/// <summary>
		/// A clear ANSI flag means UTF-16 text, and a clear without-clip flag means a clip
		/// rectangle is present.
		/// </summary>
		public bool IsUnicode { get { return (fuOptions & ETO_FLAGS.SMALLTEXT_TYPE_ANSI) == 0; } }
		public bool IsClip { get { return (fuOptions & ETO_FLAGS.SMALLTEXT_TYPE_WITHOUT_CLIP) == 0; } }

		public EmrSmallTextOut(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			byte[] c = bs.ReadBuffer(emr.nSize - 8);
			this.ptlReference = WinGdi.GetPOINTL(c, 0);
			this.nChars = BitConverter.ToInt32(c, 8);
			this.fuOptions = (ETO_FLAGS) BitConverter.ToUInt32(c, 12);
			this.iGraphicsMode = BitConverter.ToInt32(c, 16);
			this.exScale = BitConverter.ToSingle(c, 20);
			this.eyScale = BitConverter.ToSingle(c, 24);

			// The fixed fields end at payload offset 28, and the optional 16-byte clip rectangle
			// moves the text to 44. For example, a 5-character Unicode string occupies bytes 28 to
			// 37 without a clip and 44 to 53 with one.
			int pos = 28;
			if (IsClip)
			{
				this.rclClip = WinGdi.GetRECTL(c, pos);
				pos += 16;
			}

			if (IsUnicode)
				text = System.Text.Encoding.Unicode.GetString(c, pos, nChars*2);
			else
				text = System.Text.Encoding.Default.GetString(c, pos, nChars);
		}
	}

	public sealed class EmrExtTextOut : EmfRecord
	{
		public RECTL rclBounds;
		public int iGraphicsMode;
		public float exScale;
		public float eyScale;
		public EMRTEXT emrtext;
		public string text;

		/// <summary>
		/// Only the EXTTEXTOUTW type is treated as Unicode; any other type built as this class
		/// decodes its text as ANSI.
		/// </summary>
		public bool IsUnicode { get { return emr.iType == EMRTYPE.EXTTEXTOUTW; } }
		public bool IsGlyphIndex { get { return (emrtext.fOptions & ETO_FLAGS.ETO_GLYPH_INDEX) != 0; } }

		public unsafe EmrExtTextOut(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			byte[] c = bs.ReadBuffer(emr.nSize - 8);
			this.rclBounds = WinGdi.GetRECTL(c, 0);
			this.iGraphicsMode = BitConverter.ToInt32(c, 16);
			this.exScale = BitConverter.ToSingle(c, 20);
			this.eyScale = BitConverter.ToSingle(c, 24);
			// The EMRTEXT structure starts at payload offset 28, after the bounds rectangle, the
			// graphics mode and the two scale factors.
			this.emrtext = WinGdi.GetEmrText(c, 28);
			// For Unicode text without glyph indices, nChars × 2 bytes are taken from offString
			// minus 8. ANSI text takes one byte per character from the same place.
			if (IsUnicode)
			{
				if (IsGlyphIndex)
				{ // I don't know why the glyph indices are shifted by 0x1d
					int nChars = (int)emrtext.nChars;
					// offString is counted from the record start, so 8 is subtracted to index the
					// payload buffer. For example, offString 76 with 3 glyphs reads payload bytes
					// 68 to 73.
					int offset = ((int)emrtext.offString) - 8;
					// Before allocating, this rejects a negative count or offset and any run of
					// 2-byte indices that would extend past the buffer.
					if (nChars < 0 || offset < 0 || offset > c.Length || nChars > (c.Length - offset) / 2)
						throw new ArgumentOutOfRangeException("emr", "EMR_EXTTEXTOUTW glyph indices exceed the record size");
					char[] glyphs = new char[nChars];
					for (int i = 0; i < nChars; i++)
					{
						// Each 16-bit index is read as signed, 0x1d is added, and the result is
						// truncated back to 16 bits, so 0xFFF0 becomes 0x000D.
						glyphs[i] = (char)(ushort)(BitConverter.ToInt16(c, offset) + 0x1d);
						offset += 2;
					}
					this.text = new string(glyphs, 0, nChars);
				}
				else
					this.text = System.Text.Encoding.Unicode.GetString(c, (int)emrtext.offString - 8, (int)emrtext.nChars * 2);
			}
			else
				this.text = System.Text.Encoding.Default.GetString(c, (int)emrtext.offString - 8, (int)emrtext.nChars);
		}
	}
}
