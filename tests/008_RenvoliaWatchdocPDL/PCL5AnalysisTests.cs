/*
 * Runs PCL 5 jobs written as strings through the PCL5 parser and checks pages, copies, duplex,
 * paper format and colour. Further tests cover a bad escape sequence and a cut-off job, and the
 * rendering of a page preview once a configuration enabling it has been loaded.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.HP.PCL5;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>PCL 5 jobs as the PCL5 language parser analyses and renders them</summary>
	public class PCL5AnalysisTests
	{
		private static BufferedBinaryStream Stream(string job)
		{
			// Code page 28591 maps each character from 0 to 255 to one byte of the same value, so
			// escape and control characters reach the parser unchanged.
			return new BufferedBinaryStream(new MemoryStream(Encoding.GetEncoding(28591).GetBytes(job)));
		}

		/// <summary>Two pages of text, two copies, duplex long edge, on A4</summary>
		private const string Job = "\x1B" + "E\x1B&l2X\x1B&l1S\x1B&l26A\x1B&l0OHello\fWorld\f\x1B" + "E";

		[Fact]
		public void A_Job_Gives_Its_Pages_Copies_And_Duplex()
		{
			var document = new JobDocument("pcl5");
			Assert.True(new PCL5Manager().Analyse(document, Stream(Job)));

			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(2, document.NbCopies);
			Assert.True(document.Duplex);
			Assert.Equal("A4", document.DefaultFormat.Name);
			Assert.False(document.ColorFound);
		}

		[Fact]
		public void A_Colour_Mode_Marks_The_Page_As_Colour()
		{
			var document = new JobDocument("pcl5");
			// The test expects the escape sequence before the form feed to mark both the document
			// and its only page as colour.
			new PCL5Manager().Analyse(document, Stream("\x1B" + "EHello\x1B*r-3U\f\x1B" + "E"));

			Assert.True(document.ColorFound);
			Assert.True(document.GetPage(0).ColorFound);
		}

		[Fact]
		public void An_Invalid_Sequence_Is_Reported_And_The_Job_Goes_On()
		{
			var document = new JobDocument("pcl5");
			// The malformed sequence yields a single non-fatal protocol error; parsing goes on, so
			// both pages are still counted and Analyse returns true.
			Assert.True(new PCL5Manager().Analyse(document, Stream("\x1B" + "E\x1B&l2\x01Hello\fWorld\f")));

			var message = Assert.Single(document.ParseError.Messages);
			Assert.Equal(JobParseErrorCode.ProtocolError, message.Code);
			Assert.False(message.IsFatal);
			Assert.Equal(2, document.NbLogicalPages);
		}

		[Fact]
		public void A_Truncated_Job_Keeps_The_Pages_Read_So_Far()
		{
			var document = new JobDocument("pcl5");
			// The job stops in the middle of an escape sequence without a last form feed, yet both
			// pages are counted and the copy count set before the text is kept.
			Assert.True(new PCL5Manager().Analyse(document, Stream("\x1B" + "E\x1B&l3XHello\fWorld\x1B&l")));

			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(3, document.NbCopies);
		}

		[Fact]
		public void A_Page_Preview_Is_Rendered_When_The_Configuration_Enables_It()
		{
			var config = new XmlDocument();
			config.LoadXml("<config><languages><languages-config><pcl5><preview-enabled>true</preview-enabled></pcl5></languages-config></languages></config>");
			// The configuration is global; the finally block loads an empty one so the other tests
			// do not see previews enabled.
			Config.Load(config);
			try
			{
				var manager = new PCL5Manager();
				var document = new JobDocument("pcl5");
				var stream = Stream(Job);
				manager.Analyse(document, stream);

				// The same stream is analysed first and then used to render page 1; the image's
				// width is expected to equal the 210 passed in.
				using (var image = manager.RenderImage(document, stream, 1, 210, 297, 72, 72, true, false, PageRenderingQuality.HighQuality))
				{
					Assert.NotNull(image);
					Assert.Equal(210, image.Width);
				}
				// Page 5 of a two-page job is out of range.
				Assert.Throws<System.ArgumentOutOfRangeException>(() => manager.RenderImage(document, stream, 5, 210, 297, 72, 72, true, false, PageRenderingQuality.HighQuality));
			}
			finally
			{
				Config.LoadEmpty();
			}
		}
	}
}
