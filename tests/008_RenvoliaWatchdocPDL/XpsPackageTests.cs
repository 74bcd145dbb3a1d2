/*
 * Builds small XPS packages in memory and checks them through the XPS reader, the language factory
 * and the job processing of XpsManager. Package writes the minimal set of parts through
 * XpsPackageFactory.Create: the content types, a root relationship to one document sequence, one
 * fixed document, and one page part per page. The tests then open these bytes, analyse them, cut
 * pages from them or recolor them. Each test starts with Config.LoadEmpty, so the package code
 * runs with the default settings.
 */
using System;
using System.IO;
using System.Text;
using Renvolia.Configuration;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>XPS packages as the XPS writer zips them and the reader opens them (through the ZipStorer stand-in), parts parsed to their content</summary>
	public class XpsPackageTests
	{
		/// <summary>
		/// The default content is one closed red triangle; a caller can pass any page markup, which
		/// goes inside each FixedPage unchanged.
		/// </summary>
		private static byte[] Package(int pages, string content = "<Path Data=\"M 10,10 L 100,10 100,100 Z\" Fill=\"#FFFF0000\"/>")
		{
			var parts = new System.Collections.Generic.Dictionary<string, string>
			{
				["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
					"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
					"<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>" +
					"<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>" +
					"<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>",
				["_rels/.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
					"<Relationship Id=\"R0\" Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/FixedDocSeq.fdseq\"/></Relationships>",
				["FixedDocSeq.fdseq"] = "<FixedDocumentSequence xmlns=\"http://schemas.microsoft.com/xps/2005/06\"><DocumentReference Source=\"/Documents/1/FixedDoc.fdoc\"/></FixedDocumentSequence>",
			};
			// Pages are numbered from 1 in their part names and listed in order in the fixed
			// document, whose part is added only after the loop has listed them all.
			var doc = new StringBuilder("<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\">");
			for (int i = 1; i <= pages; i++)
			{
				doc.Append("<PageContent Source=\"/Documents/1/Pages/" + i + ".fpage\"/>");
				parts["Documents/1/Pages/" + i + ".fpage"] = "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"793.76\" Height=\"1122.56\" xml:lang=\"en-US\">" + content + "</FixedPage>";
			}
			parts["Documents/1/FixedDoc.fdoc"] = doc.Append("</FixedDocument>").ToString();

			var zip = new MemoryStream();
			// The bytes are taken only after the using block disposes the writer, so the archive
			// is finished; calling ToArray inside the block could give an incomplete zip.
			using (var writer = XpsPackageFactory.Create(zip))
			{
				foreach (var part in parts)
				{
					// the writer takes absolute part names
					writer.Add("/" + part.Key, new MemoryStream(Encoding.UTF8.GetBytes(part.Value)));
				}
			}
			return zip.ToArray();
		}

		[Fact]
		public void A_Package_Is_Opened_And_Its_Pages_Are_Found()
		{
			// the zip library is chosen by the configuration; an empty one gives the default
			Config.LoadEmpty();
			var stream = new BufferedBinaryStream(new MemoryStream(Package(3)));
			using (var package = XpsPackageFactory.Open(new JobDocument("xps"), stream))
			{
				var document = package.XpsDocument;
				// In this three-page package, pages are indexed from 0, so index 2 is the last
				// page and index 3 is refused.
				Assert.True(document.XpsFixedDocumentSequence.TryGetFixedDocument(0, out var fixedDocument));
				Assert.Equal(3, fixedDocument.PagesContentCount);
				Assert.True(fixedDocument.TryGetFixedPage(2, out _));
				Assert.False(fixedDocument.TryGetFixedPage(3, out _));
			}
		}

		[Fact]
		public void A_Job_Is_Analysed_Through_The_Language_Factory_And_Gives_Its_Pages()
		{
			Config.LoadEmpty();
			LanguageFactory.LoadDefaultParsers();
			var stream = new BufferedBinaryStream(new MemoryStream(Package(2)));
			// Detection has to pick XpsManager from the zip bytes alone, and the same stream then
			// goes to Analyse.
			var parser = LanguageFactory.AutoDetect(stream);
			Assert.IsType<XpsManager>(parser);

			var document = new JobDocument("xps");
			Assert.True(parser.Analyse(document, stream));
			Assert.Equal(2, document.NbLogicalPages);
		}

		[Fact]
		public void Deleting_The_Pages_After_The_Second_Keeps_Two_And_A_Job_That_Cannot_Be_Read_Is_Refused()
		{
			Config.LoadEmpty();
			var parser = new XpsManager();
			// The same package bytes are wrapped in a new stream for each of Analyse and Process,
			// so each call reads the spool from its start.
			var package = Package(5);
			var document = new JobDocument("xps");
			Assert.True(parser.Analyse(document, new BufferedBinaryStream(new MemoryStream(package))));
			var program = new JobProcessingProgram();
			// DeletePagesAfter with "2" keeps pages 1 and 2 of the five.
			program.AddCommand(JobProcessingCommand.DeletePagesAfter, "2");
			var output = new MemoryStream();
			parser.Process(document, new BufferedBinaryStream(new MemoryStream(package)), program, output);

			var processed = new JobDocument("xps");
			// The output is itself a package, and it is analysed again to count what is left.
			Assert.True(parser.Analyse(processed, new BufferedBinaryStream(new MemoryStream(output.ToArray()))));
			Assert.Equal(2, processed.NbLogicalPages);

			// the job keeps its spool when its transformation fails
			Assert.Throws<InvalidOperationException>(() => parser.Process(document, new BufferedBinaryStream(new MemoryStream(Encoding.ASCII.GetBytes("PK not a package"))), program, new MemoryStream()));
		}

		[Fact]
		public void A_Rewritten_Page_Keeps_The_Property_Elements_Before_The_Other_Children()
		{
			Config.LoadEmpty();
			var parser = new XpsManager();
			// Each element here lists its clip, data or gradient stops before its transform, the
			// reverse of the order checked below, so the assertions pass only if the rewrite moves
			// the transforms first.
			var package = Package(1, "<Canvas><Canvas.Clip><PathGeometry Figures=\"M 0,0 L 200,0 200,200 Z\"/></Canvas.Clip>" +
				"<Canvas.RenderTransform><MatrixTransform Matrix=\"1,0,0,1,2,2\"/></Canvas.RenderTransform><Path Fill=\"#FFFF0000\"><Path.Data><PathGeometry><PathGeometry.Transform><MatrixTransform Matrix=\"1,0,0,1,5,5\"/></PathGeometry.Transform>" +
				"<PathFigure StartPoint=\"10,10\"><PolyLineSegment Points=\"100,10 100,100\"/></PathFigure></PathGeometry></Path.Data><Path.RenderTransform><MatrixTransform Matrix=\"1,0,0,1,5,5\"/></Path.RenderTransform></Path></Canvas>" +
				"<Path Data=\"M 10,10 L 100,10 100,100 Z\"><Path.Fill><RadialGradientBrush Center=\"50,50\" GradientOrigin=\"50,50\" MappingMode=\"Absolute\" RadiusX=\"40\" RadiusY=\"40\">" +
				"<RadialGradientBrush.Transform><MatrixTransform Matrix=\"1,0,0,1,5,5\"/></RadialGradientBrush.Transform><RadialGradientBrush.GradientStops>" +
				"<GradientStop Color=\"#FFFF0000\" Offset=\"0\"/><GradientStop Color=\"#FF0000FF\" Offset=\"1\"/></RadialGradientBrush.GradientStops></RadialGradientBrush></Path.Fill></Path>" +
				"<Path Data=\"M 10,10 L 100,10 100,100 Z\"><Path.Fill><LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"100,0\" MappingMode=\"Absolute\">" +
				"<LinearGradientBrush.Transform><MatrixTransform Matrix=\"1,0,0,1,5,5\"/></LinearGradientBrush.Transform><LinearGradientBrush.GradientStops>" +
				"<GradientStop Color=\"#FFFF0000\" Offset=\"0\"/><GradientStop Color=\"#FF0000FF\" Offset=\"1\"/></LinearGradientBrush.GradientStops></LinearGradientBrush></Path.Fill></Path>");
			var document = new JobDocument("xps");
			Assert.True(parser.Analyse(document, new BufferedBinaryStream(new MemoryStream(package))));
			var program = new JobProcessingProgram();
			// ToBlack takes no parameter, hence the null; it is the processing whose rewritten
			// page is inspected below.
			program.AddCommand(JobProcessingCommand.ToBlack, null);
			var output = new MemoryStream();
			parser.Process(document, new BufferedBinaryStream(new MemoryStream(package)), program, output);

			string page;
			// The output is read with ZipArchive directly; its entry names have no leading slash,
			// unlike the part names given to the writer.
			using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(output.ToArray())))
			using (var reader = new StreamReader(zip.GetEntry("Documents/1/Pages/1.fpage").Open()))
			{
				page = reader.ReadToEnd();
			}
			// the schema puts the transforms before the clip, the data, the figures and the gradient stops
			Assert.InRange(page.IndexOf("<Canvas.RenderTransform"), 0, page.IndexOf("<Canvas.Clip"));
			// InRange(a, 0, b) holds when a is found (not -1) and lies at or before b in the text.
			Assert.InRange(page.IndexOf("<Path.RenderTransform"), 0, page.IndexOf("<Path.Data"));
			// The page text is the assertion message, so a failure shows the rewritten markup.
			Assert.True(page.IndexOf("<PathGeometry.Transform") < page.IndexOf("<PathFigure"), page);
			Assert.True(page.IndexOf("<RadialGradientBrush.Transform") < page.IndexOf("<RadialGradientBrush.GradientStops"), page);
			Assert.True(page.IndexOf("<LinearGradientBrush.Transform") < page.IndexOf("<LinearGradientBrush.GradientStops"), page);
		}
	}
}
