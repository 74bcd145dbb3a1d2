using System;

namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	/// <summary>What a glyph raster draws beside the glyph</summary>
	[Flags]
	public enum TtRasterFlags
	{
		Border = 1,
		Outline = 2,
		DrawPoints = 4,
	}
}
