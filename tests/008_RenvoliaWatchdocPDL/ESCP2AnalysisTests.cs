using System.IO;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Epson.ESCP2;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>Epson jobs (an EJL header, then ESC/P 2) as the ESC/P 2 language parser analyses them</summary>
	public class ESCP2AnalysisTests
	{
		private static BufferedBinaryStream Stream(string job)
		{
			return new BufferedBinaryStream(new MemoryStream(Encoding.GetEncoding(28591).GetBytes(job)));
		}

		/// <summary>Two pages of text, two copies, duplex, sent by user bob</summary>
		private const string Job = "\x1B\x01@EJL \n@EJL SET CO=2 DX=ON\n@EJL JI USER=\"bob\"\n@EJL EN LA=ESC/P2\n"
			+ "\x1B@Hello\fWorld\f";

		[Fact]
		public void A_Job_Gives_Its_Pages_Copies_Duplex_And_User()
		{
			var manager = new ESCP2Manager();
			var stream = Stream(Job);
			Assert.Equal(LanguageParserConfidence.ItsMineAndOthersAreLiars, manager.AutoDetect(stream));

			var document = new JobDocument("escp2");
			Assert.True(manager.Analyse(document, stream));
			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(2, document.NbCopies);
			Assert.True(document.Duplex);
			Assert.Equal("bob", document.UserName);
		}

		[Fact]
		public void An_ESC_P_R_Job_Is_Refused_With_A_Fatal_Error()
		{
			var document = new JobDocument("escpr");
			Assert.False(new ESCP2Manager().Analyse(document, Stream("\x1B@\x1B(R\x08\x00\x00REMOTE1\x1B\x00\x00\x00")));
			Assert.True(document.ParseError.IsFatal);
		}

		/// <summary>Two pages, each opened by a vertical move and printing one line of raster in magenta</summary>
		private const string ColourJob = "\x1B\x01@EJL \n@EJL EN LA=ESC/P2\n\x1B@"
			+ "\x1B(v\x02\x00\x10\x00\x1Bi\x01\x00\x01\x01\x00\x01\x00\x00\f"
			+ "\x1B(v\x02\x00\x10\x00\x1Bi\x01\x00\x01\x01\x00\x01\x00\x00\f";

		[Fact]
		public void Each_Page_Printed_In_Colour_Is_Marked_As_Colour()
		{
			var document = new JobDocument("escp2");
			Assert.True(new ESCP2Manager().Analyse(document, Stream(ColourJob)));
			Assert.Equal(2, document.NbLogicalPages);
			Assert.True(document.GetPage(0).ColorFound);
			Assert.True(document.GetPage(1).ColorFound);
		}

		/// <summary>Two ESC/Page pages, each opened by a move of the cursor and ejected by a form feed, three copies, duplex</summary>
		private const string PageJob = "\x1B\x01@EJL \n@EJL SET CO=3 DX=ON\n@EJL EN LA=ESC/PAGE\n"
			+ "\x1D" + "100H\x1D" + "200X\f\x1D" + "100H\f";

		[Fact]
		public void An_ESC_Page_Job_Gives_Its_Pages_Copies_And_Duplex()
		{
			var document = new JobDocument("escpage");
			Assert.True(new ESCP2Manager().Analyse(document, Stream(PageJob)));
			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(3, document.NbCopies);
			Assert.True(document.Duplex);
		}
	}
}
