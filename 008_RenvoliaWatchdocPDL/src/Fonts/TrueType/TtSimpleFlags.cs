using System;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	/// <summary>Flags of a point of a TrueType simple glyph</summary>
	[Flags]
	public enum TtSimpleFlags : byte
	{
		OnCurve = 0x01,
		/// <summary>The x coordinate is one byte</summary>
		ShortX = 0x02,
		/// <summary>The y coordinate is one byte</summary>
		ShortY = 0x04,
		/// <summary>The next byte tells how many times this flag repeats</summary>
		Repeat = 0x08,
		/// <summary>With ShortX, the byte is positive; without it, x is the same as the previous one</summary>
		SameX = 0x10,
		/// <summary>With ShortY, the byte is positive; without it, y is the same as the previous one</summary>
		SameY = 0x20,
	}
}
