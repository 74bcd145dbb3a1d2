/*
 * Builds minimal Windows spool files in memory from 32-bit words and runs them through the EMF
 * parser: a full job with a title, a copy count and two one-page metafiles, a file that is not a
 * spool file at all, and a spool file cut inside its header. The tests check the title, pages,
 * copies, per-page colour, default format and error codes.
 */
using System;
using System.IO;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Microsoft.Emf;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>EMF spool files of the Windows spooler as the EMF language parser analyses them</summary>
	public class EmfSpoolAnalysisTests
	{
		/// <summary>
		/// The value is cast to uint and written as four bytes in the machine's byte order; a value
		/// outside the uint range wraps.
		/// </summary>
		private static void Dword(Stream s, long value) => s.Write(BitConverter.GetBytes((uint)value), 0, 4);

		/// <summary>A metafile of one page: a header on A4, the text colour, the end record</summary>
		private static byte[] Page(uint textColor)
		{
			var s = new MemoryStream();
			// The 88 is the whole record: 8 bytes of type and size, 64 zero bytes, 8 for the two
			// sizes and 8 more zero bytes.
			Dword(s, 1); Dword(s, 88);                 // EMR_HEADER
			s.Write(new byte[64], 0, 64);
			Dword(s, 210); Dword(s, 297);              // szlMillimeters
			s.Write(new byte[8], 0, 8);
			Dword(s, 24); Dword(s, 12); Dword(s, textColor); // EMR_SETTEXTCOLOR
			// The end record's size of 20 is its 8-byte type and size plus 12 zero bytes.
			Dword(s, 14); Dword(s, 20); s.Write(new byte[12], 0, 12); // EMR_EOF
			return s.ToArray();
		}

		/// <summary>SPL header with the document name, a DEVMODE for two copies, then two pages, the second in red</summary>
		private static byte[] Job()
		{
			var s = new MemoryStream();
			// UTF-16 with a terminating NUL, 14 bytes; the title read back is "Report" without the
			// NUL.
			var title = Encoding.Unicode.GetBytes("Report\0");
			// The second word is 16 + 14 = 30, where the title ends after the four 16 bytes of
			// words; the third, 16, is where it starts.
			Dword(s, 0x00010000); Dword(s, 16 + title.Length); Dword(s, 16); Dword(s, 0);
			s.Write(title, 0, title.Length);
			var devmode = new byte[156];
			BitConverter.GetBytes((short)2).CopyTo(devmode, 86);
			Dword(s, 3); Dword(s, devmode.Length); s.Write(devmode, 0, devmode.Length);
			foreach (var page in new[] { Page(0x000000), Page(0x0000FF) })
			{
				// Each page goes in as a type word and a length word followed by the metafile
				// bytes.
				Dword(s, 12); Dword(s, page.Length); s.Write(page, 0, page.Length);
			}
			return s.ToArray();
		}

		private static BufferedBinaryStream Stream(byte[] bytes) => new BufferedBinaryStream(new MemoryStream(bytes));

		[Fact]
		public void A_Spool_File_Gives_Its_Title_Pages_Copies_And_Colour()
		{
			var document = new JobDocument("emf");
			var manager = new EmfManager();
			// Detection and analysis each get their own stream over a new copy of the job, so
			// neither starts from a position the other left.
			Assert.Equal(LanguageParserConfidence.ItsMineAndOthersAreLiars, manager.AutoDetect(Stream(Job())));
			Assert.True(manager.Analyse(document, Stream(Job())));

			Assert.Equal("Report", document.Title);
			Assert.Equal(2, document.NbLogicalPages);
			Assert.Equal(2, document.NbCopies);
			Assert.False(document.GetPage(0).ColorFound);
			Assert.True(document.GetPage(1).ColorFound);
			// The header's 210 by 297 millimetres gives A4.
			Assert.Equal("A4", document.DefaultFormat.Name);
		}

		[Fact]
		public void A_File_That_Is_Not_A_Spool_File_Is_Refused_With_A_Fatal_Error()
		{
			var document = new JobDocument("emf");
			Assert.False(new EmfManager().Analyse(document, Stream(Encoding.ASCII.GetBytes("%PDF-1.4\n"))));

			Assert.True(document.ParseError.IsFatal);
			Assert.Equal(JobParseErrorCode.ProtocolError, document.ParseError.Code);
		}

		[Fact]
		public void A_Spool_File_Cut_In_Its_Header_Is_Reported_As_Truncated()
		{
			var document = new JobDocument("emf");
			var job = Job();
			// Twenty bytes hold the 16-byte header and part of the title, which runs to byte 30,
			// so the file ends inside the header rather than being malformed.
			Assert.False(new EmfManager().Analyse(document, Stream(job.AsSpan(0, 20).ToArray())));

			Assert.Equal(JobParseErrorCode.EOFError, document.ParseError.Code);
		}
	}
}
