namespace Renvolia.Watchdoc.PDL.Epson.ESCP2.Parse
{
	/// <summary>
	/// ESC/P 2 commands, packed as BC &lt;&lt; 8 | X (see ESCP2Parser.GetESCP2OperatorCode): Ec X for
	/// the one-byte commands, Ec ( X with its parameter length BC for the extended ones
	/// </summary>
	public enum ESCP2Operator
	{
		/// <summary>Ec \ : relative horizontal position</summary>
		Spacing = 0x005C,
		/// <summary>Ec . : raster graphics, RLE or not</summary>
		RasterCompressed = 0x002E,
		/// <summary>Ec i : raster graphics of one colour</summary>
		RasterColor = 0x0069,
		/// <summary>Ec ( G, 1 byte: graphics mode</summary>
		GraphicMode = 0x0147,
		/// <summary>Ec ( v, 2 bytes: relative vertical position</summary>
		AdvanceCursor = 0x0276,
		/// <summary>Ec ( r, 2 bytes: ink density and colour</summary>
		InkColor2 = 0x0272,
		/// <summary>Ec ( R, 8 bytes: enter remote mode (ESC/P-R)</summary>
		RemoteEnter = 0x0852,
	}
}
