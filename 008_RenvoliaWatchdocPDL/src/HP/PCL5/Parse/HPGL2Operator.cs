namespace Renvolia.Watchdoc.PDL.HP.PCL5.Parse
{
	/// <summary>HP-GL/2 mnemonics, packed as first &lt;&lt; 8 | second (see PCL5Parser.GetHPGL2OperatorCode)</summary>
	public enum HPGL2Operator
	{
		/// <summary>AT</summary>
		AbsoluteArc3Pt = 0x4154,
		/// <summary>PG</summary>
		AdvanceFullPage = 0x5047,
		/// <summary>AA</summary>
		ArcAbsolute = 0x4141,
		/// <summary>AR</summary>
		ArcRelative = 0x4152,
		/// <summary>BP</summary>
		BP = 0x4250,
		/// <summary>BZ</summary>
		BezierAbsolute = 0x425A,
		/// <summary>BR</summary>
		BezierRelative = 0x4252,
		/// <summary>CI</summary>
		Circle = 0x4349,
		/// <summary>LB</summary>
		Label = 0x4C42,
		/// <summary>PS</summary>
		PaperSize = 0x5053,
		/// <summary>PC</summary>
		PenColor = 0x5043,
		/// <summary>PD</summary>
		PenDown = 0x5044,
		/// <summary>PU</summary>
		PenUp = 0x5055,
		/// <summary>PE</summary>
		PolylineEncoded = 0x5045,
		/// <summary>RP</summary>
		Replot = 0x5250,
		/// <summary>SP</summary>
		SelectPen = 0x5350,
	}
}
