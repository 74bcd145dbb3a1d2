/*
 * Builds small PDF files in memory and checks what PdfManager.Analyse records on a JobDocument
 * from them. Document lays out numbered objects, a cross-reference table of their offsets and a
 * trailer, and Content wraps operators in a stream of the right length. The test reads back the
 * version, title, page count, default format and the colour of each page.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.PDL.Adobe.PDF;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>PDF documents as the PDF language parser reads their structure and pages</summary>
	public class PdfAnalysisTests
	{
		/// <summary>A document whose objects are given in order, with its cross-reference table and trailer</summary>
		private static byte[] Document(params string[] objects)
		{
			// The header goes first so that every object's offset counts it; offsets are character
			// positions, which equal byte positions because the text is encoded as ASCII at the
			// end.
			var text = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				offsets.Add(text.Length);
				// Objects are numbered from 1 in argument order, so the first argument must be the
				// catalog (1 0 R) and the second the info dictionary (2 0 R) that the trailer
				// names.
				text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
			}
			int xref = text.Length;
			// The subsection starts at object 0, the free entry, so it holds objects.Length + 1
			// entries; seven objects give "0 8".
			text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
			// Each in-use entry is a ten-digit zero-padded offset with generation 00000, e.g.
			// offset 9 becomes 0000000009.
			foreach (var offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
			text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R /Info 2 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			return Encoding.ASCII.GetBytes(text.ToString());
		}

		/// <summary>
		/// /Length is the character count of the operators, which matches their byte length only
		/// for ASCII text.
		/// </summary>
		private static string Content(string operators) => "<< /Length " + operators.Length + " >>\nstream\n" + operators + "\nendstream";

		[Fact]
		public void A_Document_Gives_Its_Version_Title_Pages_Format_And_Colour()
		{
			var pdf = Document(
				"<< /Type /Catalog /Pages 3 0 R >>",
				"<< /Title (Quarterly report) /Producer (tests) >>",
				"<< /Type /Pages /Kids [4 0 R 5 0 R] /Count 2 /MediaBox [0 0 595 842] >>",
				"<< /Type /Page /Parent 3 0 R /MediaBox [0 0 595 842] /Contents 6 0 R >>",
				"<< /Type /Page /Parent 3 0 R /MediaBox [0 0 595 842] /Contents 7 0 R >>",
				Content("0 G BT (Hello) Tj ET"),
				Content("1 0 0 rg BT (Hello) Tj ET"));
			var document = new JobDocument("pdf");
			Assert.True(new PdfManager().Analyse(document, new BufferedBinaryStream(new MemoryStream(pdf))));

			Assert.Equal("1.4", document.MetaGetString("$PDF_VERSION", null));
			Assert.Equal("Quarterly report", document.Title);
			Assert.Equal(2, document.NbLogicalPages);
			// The 595 by 842 media box is reported as the A4 format.
			Assert.Equal("A4", document.DefaultFormat.Name);
			// The first page only sets a grey stroke with 0 G, while the second sets the fill to 1
			// 0 0 rg, so only the second page is found in colour.
			Assert.False(document.GetPage(0).ColorFound);
			Assert.True(document.GetPage(1).ColorFound);
		}
	}
}
