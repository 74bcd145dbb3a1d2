using System.IO;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.HP.PCL5;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>HP-GL/2 drawings inside a PCL 5 page, as the PCL5 language parser analyses them</summary>
	public class HPGL2AnalysisTests
	{
		private static JobDocument Analyse(string hpgl2)
		{
			var job = "\x1B" + "EPlan:\x1B%1B" + hpgl2 + "\x1B%0A\f\x1B" + "E";
			var document = new JobDocument("hpgl2");
			Assert.True(new PCL5Manager().Analyse(document, new BufferedBinaryStream(new MemoryStream(Encoding.GetEncoding(28591).GetBytes(job)))));
			return document;
		}

		[Fact]
		public void A_Red_Pen_Marks_The_Page_As_Colour_And_A_Grey_One_Does_Not()
		{
			var red = Analyse("IN;PC1,255,0,0;SP1;PU100,100;LBHello\x03;");
			Assert.Equal(1, red.NbLogicalPages);
			Assert.True(red.ColorFound);
			// the page's text is its PCL text and its label, not the plotter's parameters
			Assert.Equal("Plan:".Length + "Hello".Length, red.Pages[0].TextLength);

			var grey = Analyse("IN;PC1,128,128,128;SP1;PU100,100;LBHello\x03;");
			Assert.Equal(1, grey.NbLogicalPages);
			Assert.False(grey.ColorFound);
		}

		[Fact]
		public void A_Plot_Ended_By_Its_Page_Advance_Then_A_Form_Feed_Is_One_Page()
		{
			// a plotter job without PCL around it, as PJL's ENTER LANGUAGE=HPGL2 hands it on
			var document = new JobDocument("hpgl2");
			document.MetaSetBool("HPGL2_RAW", true);
			var job = Encoding.GetEncoding(28591).GetBytes("BPIN;SP1;PU100,100;PD200,200;PG;\f");
			Assert.True(new PCL5Manager().Analyse(document, new BufferedBinaryStream(new MemoryStream(job))));
			Assert.Equal(1, document.NbLogicalPages);
		}
	}
}
