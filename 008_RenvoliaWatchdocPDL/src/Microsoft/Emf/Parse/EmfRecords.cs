/*
 * Decides whether a bitmap record or a brush record carries colour. Each constructor reads the
 * record body after its 8-byte type and size. The bitmap record finds its info header and pixels
 * through offsets in the body, and stops at the first non-grey palette entry or pixel. The brush
 * record keeps its style and colour and tests them when asked.
 */
using System;

using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse
{
	/// <summary>Draws a device independent bitmap</summary>
	public sealed class EmrStretchDiBits : EmfRecord
	{
		/// <summary>True when a colour of the palette, or a pixel of a bitmap without palette, is not a grey</summary>
		public bool IsColor;

		public EmrStretchDiBits(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			byte[] c = bs.ReadBuffer(emr.nSize - 8);
			// offsets in the record count its type and size
			int offBmi = BitConverter.ToInt32(c, 40) - 8;
			int offBits = BitConverter.ToInt32(c, 48) - 8;
			int cbBits = BitConverter.ToInt32(c, 52);
			// When the offset leaves no room for a 40-byte header, IsColor stays false.
			if (offBmi < 0 || offBmi + 40 > c.Length) return;
			int headerSize = BitConverter.ToInt32(c, offBmi);
			int bitCount = BitConverter.ToInt16(c, offBmi + 14);
			if (bitCount <= 8)
			{
				int colors = BitConverter.ToInt32(c, offBmi + 32);
				// A colour count of zero means the full palette, so 4 bits gives 1 << 4 = 16
				// entries.
				if (colors == 0) colors = 1 << bitCount;
				for (int i = 0, p = offBmi + headerSize; i < colors && p + 3 <= c.Length; i++, p += 4)
				{
					if (!KTL.ColorIsGray(c[p + 2], c[p + 1], c[p])) { IsColor = true; return; }
				}
			}
			else if (bitCount == 24 || bitCount == 32)
			{
				int step = bitCount / 8;
				// Pixels are read as blue, green, red bytes, 3 apart at 24 bits and 4 apart at 32;
				// other bit counts leave IsColor false.
				for (int p = Math.Max(offBits, 0); p + 2 < Math.Min(c.Length, offBits + cbBits); p += step)
				{
					if (!KTL.ColorIsGray(c[p + 2], c[p + 1], c[p])) { IsColor = true; return; }
				}
			}
		}
	}

	/// <summary>Creates a logical brush</summary>
	public sealed class EmrCreateIndirectBrush : EmfRecord
	{
		private const uint BS_NULL = 1;

		public int ihBrush;
		public uint lbStyle;
		public uint lbColor;

		public bool IsColor
		{
			get
			{
				var color = WinGdi.ConvertColor(lbColor);
				// A null brush paints nothing, so it never counts as colour, whatever lbColor
				// holds.
				return lbStyle != BS_NULL && !KTL.ColorIsGray(color.R, color.G, color.B);
			}
		}

		public EmrCreateIndirectBrush(EMR emr, BufferedBinaryStream bs) : base(emr)
		{
			byte[] c = bs.ReadBuffer(emr.nSize - 8);
			ihBrush = BitConverter.ToInt32(c, 0);
			lbStyle = BitConverter.ToUInt32(c, 4);
			lbColor = BitConverter.ToUInt32(c, 8);
		}
	}
}
