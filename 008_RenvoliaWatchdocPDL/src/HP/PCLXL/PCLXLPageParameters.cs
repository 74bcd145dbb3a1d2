namespace Renvolia.Watchdoc.PDL.HP.PCLXL
{
	/// <summary>What the analysis keeps of a PCL XL page (JobPage.ParserParams), so that it can be rendered later</summary>
	internal sealed class PCLXLPageParameters
	{
		public long PosStart;
		public long PosEnd;
		public string MediaSize;
		public string Tray;
		public string Paper;
		/// <summary>Size of the page, in cm</summary>
		public double Width;
		public double Height;
		public bool Landscape;
		public int NbCopies;
		public double ImageSurface;
		public int TextLength;
		public object Fonts;
	}
}
