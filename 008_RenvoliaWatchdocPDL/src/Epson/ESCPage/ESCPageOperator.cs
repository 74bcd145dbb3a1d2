namespace Renvolia.Watchdoc.PDL.Epson.ESCPage
{
	/// <summary>
	/// ESC/Page commands ([GS] parameters, then lower case letters and one upper case letter),
	/// packed one byte a letter (see ESCP2Parser.ProcessESCPage). The commands named by their use
	/// have codes below 0x20, which no command packs to: their letters are not known here.
	/// </summary>
	public enum ESCPageOperator : long
	{
		/// <summary>[GS] ecE</summary>
		ECe = 0x656345,
		/// <summary>[GS] cuI</summary>
		CUi = 0x637549,
		/// <summary>[GS] scrI</summary>
		SCRi = 0x73637249,
		/// <summary>[GS] H</summary>
		H = 0x48,
		/// <summary>[GS] X</summary>
		X = 0x58,
		Offset = 0x01,
		MovePoint = 0x02,
		LineTo = 0x03,
		CurveTo = 0x04,
		ClosePath = 0x05,
		DoRectangle = 0x06,
		Rectangle = 0x07,
		BeginPath = 0x08,
		EndPath = 0x09,
		ClippingAdd = 0x0A,
		DrawPath = 0x0B,
		PolygonDraw = 0x0C,
		DataBlock = 0x0D,
		ColorDataBlock = 0x0E,
		Raster = 0x0F,
		ColorRaster = 0x10,
		ColorRasterPages03 = 0x11,
		SetGlyphColor = 0x12,
	}
}
