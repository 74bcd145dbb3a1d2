/*
 * Plugs PDF into the print-job language framework: it reports supported features, recognises PDF
 * data in a spool stream and runs a PdfAnalyser over it to fill in job metadata. AutoDetect
 * inspects the stream and can leave it repositioned. Analyse drives the analyser through Init,
 * StartDoc, ProcessDoc and EndDoc, times the run and logs throughput. Rendering, processing and
 * dumping throw.
 */
namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Tools;

	/// <summary>Adobe PDF(ADobe Portable Document Format) Parser</summary>
	public sealed class PdfManager : ILanguageParser
	{
		// References:
		// - https://www.adobe.com/content/dam/acom/en/devnet/pdf/pdfs/PDF32000_2008.pdf

		public string LanguageName => "PDF";
		public string LanguageClass => "PDF";

		private static readonly SiouxSink Sioux = new("PDF", "PdfManager");

		public bool IsSupported(LanguageParserProperty property)
		{
			switch (property)
			{
				case LanguageParserProperty.metaPages: return true;
				case LanguageParserProperty.metaCopies: return true;
				case LanguageParserProperty.metaPaper: return true;
				case LanguageParserProperty.metaColor: return true; // Only for colors
				case LanguageParserProperty.metaOrientation: return true;
				case LanguageParserProperty.metaFullText: return false;
				case LanguageParserProperty.jobPreview: return false;
				case LanguageParserProperty.jobProcessing: return false;
				case LanguageParserProperty.jobPartialPrint: return false;
				case LanguageParserProperty.langAutoDetect: return true;
				case LanguageParserProperty.langBranching: return true; // Looking for Info dictionary Producer and Creator
				case LanguageParserProperty.debugTest: return true;
				case LanguageParserProperty.debugDump: return false;
				default: return false;
			}
		}

		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			Contract.NotNull(stream);

			if (stream.IsEof)
			{
				// A stream already at its end gives HoustonWeHaveAProblem rather than a verdict on
				// the format.
				return LanguageParserConfidence.HoustonWeHaveAProblem;
			}

			// PDF magic: %PDF-1.xxxx%<0D0A 1A0A>0 obj; EOF: %%EOF

			if (stream.CheckMagic("%PDF-"))
			{
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;
			}

			// Prior garbage

			var max = (int)Math.Min(1024, stream.Length - stream.Position);
			// Leading bytes before the header are tolerated: up to 1024 bytes ahead, or fewer when
			// less data remains, are searched for "%PDF-", and only a positive offset is treated
			// as a hit.
			int p = stream.FindNext(PdfSignatureToken, max);

			if (p > 0)
			{
				// Absolute position of the signature, used to reposition the stream once the
				// trailer check is done.
				long start = stream.Position + p;
				try
				{
					// See 7.5.5, "File Trailer" for the end-of-file marker,
					// we need to look in the last 1024 characters at most.

					stream.Seek(-6, SeekOrigin.End);
					// Full confidence needs the last six bytes to be "%EOF" followed by CR LF; any
					// other ending, such as a bare LF, gives SoFarSoGood.
					if (stream.CheckMagic("%EOF\r\n"))
					{
						// The finally block still runs after this return, leaving the stream on
						// the signature so the leading garbage is skipped when analysis starts.
						return LanguageParserConfidence.ItsMineAndOthersAreLiars;
					}
					else
					{
						return LanguageParserConfidence.SoFarSoGood;
					}
				}
				finally
				{
					// Start of the PDF signature
					stream.Seek(start, SeekOrigin.Begin);
				}
			}
			else
			{
				return LanguageParserConfidence.HonestlyItsNotMine;
			}
		}

		private static readonly byte[] PdfSignatureToken = Encoding.ASCII.GetBytes("%PDF-");

		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			var analyser = new PdfAnalyser(parser: this);
			analyser.Init();
			// start and t0 are reused: after the analysis they hold the bytes the stream advanced
			// by and the elapsed ticks for the log line.
			long start = stream.Position;
			long t0 = HiPerfTimer.Ticks;
			analyser.StartDoc(document, stream);
			analyser.ProcessDoc();
			analyser.EndDoc();
			t0 = HiPerfTimer.Ticks - t0;
			start = stream.Position - start;

			// Bandwidth is rounded to two decimals and formatted with the invariant culture, so
			// the log text does not depend on the server locale.
			if (Sioux.IsInfo) Sioux.Info($"PDF analysis: {KTL.FormatSize(start)} in {HiPerfTimer.FormatDurationMs(t0)} [{Math.Round(HiPerfTimer.BandwidthM(t0, start), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)} MBps] [i/o: {stream.ProfilingIoCount}; seek: {stream.ProfilingSeekCount}] for Job[{document.SpoolId}]");

			// No preview is offered, since RenderImage always throws.
			document.CanPreview = false;
			return true;
		}

		public Image RenderImage(JobDocument document,
			BufferedBinaryStream stream,
			int page,
			int width, int height,
			int dpiX, int dpiY,
			bool keepRatio, bool showMargins,
			PageRenderingQuality quality)
		{
			throw new NotSupportedException("RenderImage not supported for PostScript DSC!");
		}

		public void Process(
			JobDocument document,
			BufferedBinaryStream stream,
			JobProcessingProgram program,
			Stream output)
		{
			throw new NotImplementedException("Postscript jobs processing is not implemented!");
		}

		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotImplementedException("Postscript jobs disassembly is not implemented!");
		}
	}
}
