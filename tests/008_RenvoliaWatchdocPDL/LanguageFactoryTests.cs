/*
 * Tests LanguageFactory as the registry of parsers. The default parsers are loaded, a job's bytes
 * are auto-detected to a parser identified by its LanguageClass, and that parser then analyses the
 * same stream for pages and copies. The tests also check line reading past a binary marker, a ZX
 * spool whose section offset points back to its start, and lookup by class name.
 * LoadDefaultParsers is called before each detection or lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>A job's language found by the registered parsers, as the server's job analysis asks for it</summary>
	public class LanguageFactoryTests
	{
		private static BufferedBinaryStream Stream(string job)
		{
			// Code page 28591 (ISO-8859-1) turns each character below 256 into the byte of the
			// same value, so escape and control characters reach the parser as written.
			return new BufferedBinaryStream(new MemoryStream(Encoding.GetEncoding(28591).GetBytes(job)));
		}

		/// <summary>A PJL job holding two pages of PCL 5, printed twice</summary>
		private const string PjlJob = "\x1B%-12345X@PJL JOB NAME=\"report\"\r\n@PJL SET COPIES=2\r\n@PJL ENTER LANGUAGE=PCL\r\n"
			+ "\x1B" + "E\x1B&l26AHello\fWorld\f\x1B" + "E\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X";

		[Fact]
		public void A_PJL_Job_Is_Detected_And_Its_PCL_Pages_And_Copies_Are_Counted()
		{
			var config = new XmlDocument();
			config.LoadXml("<config/>");
			// A blank configuration is loaded for the analysis, and LoadEmpty in the finally block
			// replaces it even when an assertion fails.
			Config.Load(config);
			try
			{
				LanguageFactory.LoadDefaultParsers();
				var stream = Stream(PjlJob);
				var parser = LanguageFactory.AutoDetect(stream);
				Assert.Equal("PJL", parser.LanguageClass);

				var document = new JobDocument("pjl");
				Assert.True(parser.Analyse(document, stream));
				Assert.Equal(2, document.NbLogicalPages);
				Assert.Equal(2, document.NbCopies);
			}
			finally
			{
				Config.LoadEmpty();
			}
		}

		[Fact]
		public void Lines_Are_Read_Past_The_Whole_Binary_Data_Marker()
		{
			var stream = Stream("@PJL JOB\r\n\x1B\0\x1B\x1\x1B\x2\x1B:WDData Begin\r\n@PJL EOJ\r\n");
			var lines = new List<string>();
			for (string line; (line = stream.ReadLine()) != null; ) lines.Add(line);
			Assert.Equal(new[] { "@PJL JOB", "", "", "@PJL EOJ" }, lines);
		}

		/// <summary>A ZX spool: its signature, then one section header (SDPIPE) that gives the offset of the next section</summary>
		private static byte[] ZxSpool(uint nextSectionOffset)
		{
			// The spool is 36 bytes: the four ASCII signature bytes, then eight 32-bit words that
			// BinaryWriter writes little-endian.
			var spool = new MemoryStream();
			var writer = new BinaryWriter(spool);
			writer.Write(Encoding.ASCII.GetBytes("ZIMF"));
			// signature, next section, link and preview sizes, message, misc, process id, no blocks
			foreach (var value in new uint[] { 0xDCA99ACD, nextSectionOffset, 0, 0, 0, 0, 0, 0 })
			{
				writer.Write(value);
			}
			return spool.ToArray();
		}

		[Fact]
		public void A_ZX_Spool_Is_Analysed_And_One_Whose_Section_Leads_Back_To_Itself_Is_Refused()
		{
			LanguageFactory.LoadDefaultParsers();
			var stream = new BufferedBinaryStream(new MemoryStream(ZxSpool(32)));
			var parser = LanguageFactory.AutoDetect(stream);
			Assert.Equal("ZX", parser.LanguageClass);
			Assert.True(parser.Analyse(new JobDocument("zx"), stream));

			var corrupted = Task.Run(() => parser.Analyse(new JobDocument("zx"), new BufferedBinaryStream(new MemoryStream(ZxSpool(0)))));
			// The analysis runs on its own task with a 30-second limit, so a loop over the
			// self-referencing section fails the test instead of hanging the run.
			Assert.True(corrupted.Wait(TimeSpan.FromSeconds(30)), "the analysis does not end");
			Assert.False(corrupted.Result);
		}

		[Fact]
		public void Parsers_Are_Found_By_Class_And_An_Unknown_Class_Is_Refused()
		{
			LanguageFactory.LoadDefaultParsers();
			Assert.Equal("PCL-XL", LanguageFactory.GetParser("PCL-XL").LanguageClass);
			Assert.Null(LanguageFactory.GetParser("NOT-A-LANGUAGE"));
			Assert.ThrowsAny<ArgumentException>(() => LanguageFactory.GetParser(""));
		}
	}
}
