using System;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	/// <summary>Flags of a component of a TrueType compound glyph</summary>
	[Flags]
	public enum TtCompoundFlags
	{
		/// <summary>The arguments are words, not bytes</summary>
		f1_Word = 0x0001,
		/// <summary>One scale for both axes</summary>
		f3_Scale = 0x0008,
		/// <summary>Another component follows</summary>
		f5_More = 0x0020,
		/// <summary>One scale for each axis</summary>
		f5_ScaleXY = 0x0040,
		/// <summary>A 2x2 transformation</summary>
		f6_MatrixScale = 0x0080,
	}
}
