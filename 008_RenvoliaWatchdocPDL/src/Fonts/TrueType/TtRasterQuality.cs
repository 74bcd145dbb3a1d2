namespace Renvolia.Watchdoc.PDL.Fonts.TrueType
{
	/// <summary>Quality of a glyph raster</summary>
	public enum TtRasterQuality
	{
		LowQuality,
		MidQuality,
		HighQuality,
	}
}
