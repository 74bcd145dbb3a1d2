/*
 * Feeds PostScript jobs as ASCII text through PSManager and checks what the analysis records from
 * DSC comments and setpagedevice: page count, media, copies, duplex and the colour of each page.
 * Further tests cover the fallback to the declared %%Pages count, the error recorded for a job cut
 * short, and the confidence that AutoDetect returns for different stream starts.
 */
using System.IO;
using System.Linq;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Adobe.PostScript;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>PostScript jobs as the PostScript language parser reads their DSC comments</summary>
	public class PostScriptAnalysisTests
	{
		private static BufferedBinaryStream Stream(string job)
		{
			return new BufferedBinaryStream(new MemoryStream(Encoding.ASCII.GetBytes(job)));
		}

		/// <summary>
		/// The job declares two pages and Letter media, asks for three copies and duplex through
		/// setpagedevice, and draws its first page in black and its second in red.
		/// </summary>
		private const string Job =
			"%!PS-Adobe-3.0\n%%Pages: 2\n%%DocumentMedia: Letter 612 792 0 () ()\n%%EndComments\n" +
			"<< /NumCopies 3 /Duplex true >> setpagedevice\n" +
			"%%Page: 1 1\n0 0 0 setrgbcolor\nshowpage\n%%Page: 2 2\n1 0 0 setrgbcolor\nshowpage\n%%EOF\n";

		[Fact]
		public void A_Job_Gives_Its_Pages_Media_Copies_Duplex_And_Colour()
		{
			var document = new JobDocument("ps");
			Assert.True(new PSManager().Analyse(document, Stream(Job)));

			Assert.Equal(2, document.NbLogicalPages);
			// The media named Letter in %%DocumentMedia is reported under the upper-case name
			// LETTER.
			Assert.Equal("LETTER", document.DefaultFormat.Name);
			Assert.Equal(3, document.NbCopies);
			Assert.True(document.Duplex);
			Assert.False(document.GetPage(0).ColorFound);
			Assert.True(document.GetPage(1).ColorFound);
			Assert.False(document.HasParseErrors);
		}

		[Fact]
		public void A_Job_Without_Page_Comments_Takes_The_Declared_Count()
		{
			var document = new JobDocument("ps");
			// No %%Page comment appears, so the count of 4 can come only from %%Pages; the single
			// showpage does not set it.
			new PSManager().Analyse(document, Stream("%!PS-Adobe-3.0\n%%Pages: 4\nshowpage\n%%EOF\n"));

			Assert.Equal(4, document.NbLogicalPages);
		}

		[Fact]
		public void A_Truncated_Job_Is_Reported_And_Keeps_Its_Pages()
		{
			var document = new JobDocument("ps");
			// The job is cut just before %%Page: 2 and so has no %%EOF; Analyse still returns
			// true, keeps the one page already read and records exactly one EOFError.
			Assert.True(new PSManager().Analyse(document, Stream(Job.Substring(0, Job.IndexOf("%%Page: 2", System.StringComparison.Ordinal)))));

			Assert.Equal(1, document.NbLogicalPages);
			var message = Assert.Single(document.ParseError.Messages);
			Assert.Equal(JobParseErrorCode.EOFError, message.Code);
		}

		[Fact]
		public void Detection_Claims_Adobe_Headers_And_Leaves_Other_Streams()
		{
			var manager = new PSManager();
			Assert.Equal(LanguageParserConfidence.ItsMineAndOthersAreLiars, manager.AutoDetect(Stream(Job)));
			// Without the %!PS header, a stream holding only a DSC-style comment gets the middle
			// confidence.
			Assert.Equal(LanguageParserConfidence.SoFarSoGood, manager.AutoDetect(Stream("\n%%Title: x\n")));
			// A stream that starts with an escape byte and no percent sign is disowned.
			Assert.Equal(LanguageParserConfidence.HonestlyItsNotMine, manager.AutoDetect(Stream("\x1B" + "E\x1B&l1X")));
		}
	}
}
