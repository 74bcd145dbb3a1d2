/*
 * Extracts print-job metadata from a PDF held in a BufferedBinaryStream and writes it onto a
 * JobDocument. StartDoc binds the document and stream, ProcessDoc does the work and EndDoc
 * releases both, so ProcessDoc has to run between the other two. ProcessDoc copies the remaining
 * bytes into memory and records the version and Info entries. It then walks the pages, deriving
 * each page's paper format from its MediaBox, scanning its content for colour and adding one job
 * page per PDF page.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System;
	using System.IO;
	using Renvolia.IO;
	using Renvolia.Text;
	using Renvolia.Tools;

	/// <summary>Analyzer for PDF (Portable Document Format) Postscript dialect</summary>
	public class PdfAnalyser
	{
		// References:
		// - https://www.adobe.com/content/dam/acom/en/devnet/pdf/pdfs/PDF32000_2008.pdf

		public ILanguageParser Parser { get; }

		public PdfAnalyser(ILanguageParser parser)
		{
			this.Parser = parser;
		}

		public void Init()
		{
			//no-op
		}

		public void StartDoc(JobDocument document, BufferedBinaryStream stream)
		{
			this.m_document = document;
			this.m_stream = stream;

			document.MetaSetBool("PDF", true);
		}

		public void EndDoc()
		{
			m_stream = null;
			m_document = null;
		}

		private static readonly bool debugData;
		private JobDocument m_document;
		private BufferedBinaryStream m_stream;
		private bool m_blackforced;

		public bool ProcessDoc()
		{
			// Records where the PDF data begins in the spool stream, before the copy below
			// advances the position.
			this.m_document.MetaSetInt64("$PDF_START", this.m_stream.Position);

			// When the job is forced to black, colour detection is switched off for every page
			// parser.
			this.m_blackforced = this.m_document.MetaGetBool("DEVICE_BLACK", false);
			// checked makes data longer than int.MaxValue bytes throw OverflowException instead of
			// wrapping to a negative buffer size.
			var size = checked((int)(m_stream.Length - m_stream.Position));
			var ms = new MemoryStream(size);
			m_stream.CopyTo(ms);
			// The slice is limited to size because GetBuffer returns the whole underlying array,
			// which can be longer than the bytes written.
			var document = new PdfDocument(new MemoryDocumentReader(ms.GetBuffer().AsMemory(0, size)));
			var ver = document.ReadPdfVersionSignature();
			if (ver != null)
			{
				this.m_document.MetaSetString("$PDF_VERSION", ver.ToString());
			}

			document.ReadTrailer();
			var info = document.GetInfo();
			if (info != null)
			{
				if (info.Creator is { } creator && !string.IsNullOrWhiteSpace(creator))
				{
					this.m_document.MetaSetString("$PDF_INFO_CREATOR", creator.Trim());
				}
				if (info.Producer is { } producer && !string.IsNullOrWhiteSpace(producer))
				{
					this.m_document.MetaSetString("$PDF_INFO_PRODUCER", producer.Trim());
				}
				if (info.Author is { } author && !string.IsNullOrWhiteSpace(author))
				{
					this.m_document.MetaSetString("$PDF_INFO_AUTHOR", author.Trim());
				}

				if (info.Title is { } title && !string.IsNullOrWhiteSpace(title))
				{
					title = title.Trim();
					this.m_document.MetaSetString("$PDF_INFO_TITLE", title);
					// The job title is replaced only if it is empty or a prefix of the PDF title:
					// job title "Report" with PDF title "Report final" becomes "Report final",
					// while a job title "Invoice" is kept.
					if (string.IsNullOrEmpty(this.m_document.Title) || title.StartsWith(this.m_document.Title, StringComparison.Ordinal))
					{
						this.m_document.Title = title;
					}
				}
			}

			var pages = document.GetPages();

			foreach(var page in pages)
			{
				PageFormat format;
				var box = page.GetMediaBox();
				if (box is { } b)
				{
					// Convert points to centimeters
					double ml = b.Left;
					double mb = b.Bottom;
					double mr = b.Right;
					double mt = b.Top;
					mr -= ml;
					mt -= mb;
					// 28.3464... is points per centimetre (72 / 2.54), so an A4 box of 595 x 842
					// points gives about 20.99 x 29.70 cm.
					mr = mr / 28.346456692913385;
					mt = mt / 28.346456692913385;
					format = PageFormat.FromSize(mr, mt);
				}
				else
				{
					// Pages without a usable four-number MediaBox fall back to A4.
					format = PageFormat.A4;
				}
				int dpiX = 600;
				int dpiY = 600;

				// On save l'analyse de la couleur de la page dans les raisons
				var parser = new PdfPageMetadataParser(page);
				parser.SearchForColors = !this.m_blackforced;
				parser.Parse();

				if (this.m_document.NbLogicalPages == 0)
				{
					this.m_document.MetaSetString("MEDIA", format.Name);
					if (format.IsLandscape)
					{
						this.m_document.MetaSetBool("LANDSCAPE", true);
					}

					// Set default format with first page
					this.m_document.DefaultFormat = format;
				}

				var jobPage = this.m_document.StartNewPage(this.Parser.LanguageClass, format, dpiX, dpiY);
				// Byte positions stay zero because pages are parsed from the in-memory copy, not
				// located in the spool stream.
				jobPage.PosStart = 0;
				jobPage.PosEnd = 0;
				jobPage.CreateReason = "PdfPage";

				if (parser.ContainsColor)
				{
					jobPage.ColorFound = true;
					jobPage.ColorReason = parser.ColorHint;
					this.m_document.ColorFound = true; // If one page is in color the document is considered in color
				}
			}

			return true;
		}
	}
}
