using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.HP.PCLXL;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>PCL XL jobs as the PCL XL language parser analyses and renders them</summary>
	public class PCLXLAnalysisTests
	{
		/// <summary>
		/// A session at 600 dpi with two A4 pages in duplex, two copies each: the first filled in
		/// grey, the second in red
		/// </summary>
		private static byte[] Job(bool truncated = false)
		{
			var job = new List<byte>(Encoding.ASCII.GetBytes(") HP-PCL XL;2;0;Comment tests\n"));
			job.AddRange(new byte[] { 0xD1, 0x58, 0x02, 0x58, 0x02, 0xF8, 0x89, 0xC0, 0x00, 0xF8, 0x86, 0x41 });   // UnitsPerMeasure, Measure, BeginSession
			foreach (var brush in new byte[][] { new byte[] { 0xC0, 0x80, 0xF8, 0x09 }, new byte[] { 0xC8, 0xC0, 0x03, 0xFF, 0x00, 0x00, 0xF8, 0x0B } })
			{
				job.AddRange(new byte[] { 0xC0, 0x00, 0xF8, 0x28, 0xC0, 0x02, 0xF8, 0x25, 0xC0, 0x01, 0xF8, 0x35, 0x43 }); // Orientation, A4, DuplexPageMode, BeginPage
				job.AddRange(brush); job.Add(0x63);                                                                    // SetBrushSource
				job.AddRange(new byte[] { 0xE1, 0x64, 0x00, 0x64, 0x00, 0xE8, 0x03, 0xE8, 0x03, 0xF8, 0x42, 0xA0 });  // BoundingBox, Rectangle
				job.AddRange(new byte[] { 0xC1, 0x02, 0x00, 0xF8, 0x31, 0x44 });                                      // PageCopies, EndPage
			}
			if (truncated) return job.Take(job.Count - 3).ToArray();
			job.Add(0x42);                                                                                             // EndSession
			return job.ToArray();
		}

		private static BufferedBinaryStream Stream(byte[] job) => new BufferedBinaryStream(new MemoryStream(job));

		[Fact]
		public void A_Job_Gives_Its_Pages_Copies_Duplex_And_Colour()
		{
			var document = new JobDocument("pclxl");
			var manager = new PCLXLManager();
			Assert.Equal(LanguageParserConfidence.ItsMineAndOthersAreLiars, manager.AutoDetect(Stream(Job())));
			Assert.True(manager.Analyse(document, Stream(Job())));

			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(2, document.NbCopies);
			Assert.True(document.Duplex);
			Assert.Equal("A4", document.GetPage(0).Format.Name);
			Assert.False(document.GetPage(0).ColorFound);
			Assert.True(document.GetPage(1).ColorFound);
		}

		[Fact]
		public void A_Page_Preview_Is_Rendered()
		{
			var document = new JobDocument("pclxl");
			var manager = new PCLXLManager();
			var stream = Stream(Job());
			manager.Analyse(document, stream);

			using (var image = manager.RenderImage(document, stream, 1, 105, 148, 72, 72, true, false, PageRenderingQuality.HighQuality))
			{
				Assert.NotNull(image);
				Assert.Equal(105, image.Width);
			}
		}

		[Fact]
		public void An_Unknown_Tag_Ends_The_Analysis_With_A_Protocol_Error()
		{
			var job = Job().ToList();
			job.Insert(job.Count - 1, 0xF0);
			var document = new JobDocument("pclxl");
			Assert.False(new PCLXLManager().Analyse(document, Stream(job.ToArray())));

			Assert.Equal(JobParseErrorCode.ProtocolError, document.ParseError.Code);
			Assert.Equal(2, document.NbLogicalPages);
		}

		[Fact]
		public void A_Truncated_Job_Keeps_The_Pages_Read_So_Far()
		{
			var document = new JobDocument("pclxl");
			new PCLXLManager().Analyse(document, Stream(Job(truncated: true)));

			Assert.Equal(2, document.NbLogicalPages);
		}
	}
}
