using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Fonts.TrueType;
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

		/// <summary>The job in PJL, as a driver sends it, rewritten by a program as the server's job processing (Job.ProcessProgram) runs it: the parser that detects it analyses it, then rewrites it; the result is analysed again</summary>
		private static JobDocument Processed(JobProcessingCommand command, object param)
		{
			var config = new XmlDocument();
			config.LoadXml("<config/>");
			Config.Load(config);
			try
			{
				LanguageFactory.LoadDefaultParsers();
				var job = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL JOB NAME=\"report\"\r\n@PJL ENTER LANGUAGE=PCLXL\r\n").Concat(Job()).Concat(Encoding.ASCII.GetBytes("\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X")).ToArray();
				var document = new JobDocument("pclxl");
				var stream = Stream(job);
				var parser = LanguageFactory.AutoDetect(stream);
				Assert.True(parser.Analyse(document, stream));
				var program = new JobProcessingProgram();
				program.AddCommand(command, param);
				var output = new MemoryStream();
				parser.Process(document, stream, program, output);

				var result = new JobDocument("processed");
				stream = Stream(output.ToArray());
				Assert.True(LanguageFactory.AutoDetect(stream).Analyse(result, stream));
				Assert.EndsWith("\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X", Encoding.ASCII.GetString(output.ToArray()));
				return result;
			}
			finally
			{
				Config.Unload();
			}
		}

		[Fact]
		public void A_Job_Is_Rewritten_Without_The_Pages_Deleted_And_A_Processing_The_Parser_Does_Not_Take_Is_Refused()
		{
			Assert.True(new PCLXLManager().IsSupported(LanguageParserProperty.jobProcessing));

			// the second page deleted: the first, in grey, is left
			var first = Processed(JobProcessingCommand.DeletePages, new[] { true, false });
			Assert.Equal(1, first.NbLogicalPages);
			Assert.False(first.GetPage(0).ColorFound);
			// the first page deleted: the second, in red, is left with its two copies
			var second = Processed(JobProcessingCommand.DeletePages, new[] { false, true });
			Assert.Equal(1, second.NbLogicalPages);
			Assert.True(second.GetPage(0).ColorFound);
			Assert.Equal(2, second.NbCopies);

			Assert.Throws<NotSupportedException>(() => Processed(JobProcessingCommand.DeletePagesAfter, "1"));
		}

		[Fact]
		public void A_Soft_Font_Compound_Glyph_Moves_Its_Component_By_Signed_Byte_Offsets()
		{
			// a class 0 character of glyph 3: a compound (-1 contours, its box) of glyph 1 moved by the bytes -5 and -2
			var charDef = new byte[] { 0x01, 0x00, 0x00, 0x16, 0x00, 0x03, 0xFF, 0xFF, 0, 0, 0, 0, 0, 10, 0, 10, 0x00, 0x00, 0x00, 0x01, 0xFB, 0xFE };
			var glyph = new TtFont("soft").LoadPCLGlyph(65, charDef.AsSlice(), 0);

			Assert.True(glyph.IsValid && glyph.IsCompound);
			Assert.Equal(-5, glyph.Components[0].Arg1);
			Assert.Equal(-2, glyph.Components[0].Arg2);
		}
	}
}
