/*
 * Plugs the CPCA job format into the language framework. It claims streams that begin with the
 * three CPCA header bytes and reports which capabilities it offers. Analyse runs a
 * CpcaMetaExtractor over the stream to fill the JobDocument, then logs how many bytes were covered
 * and at what bandwidth. Dump runs a CpcaDisassembler that writes a text listing. Rendering and
 * processing are not offered and throw.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using Renvolia.Tools;
using Renvolia.IO;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.PDL.Canon.CPCA.Parse;

namespace Renvolia.Watchdoc.PDL.Canon.CPCA
{
	// ReSharper disable once InconsistentNaming
	public class CPCAManager : ILanguageParser
	{

		#region | Configuration |

		internal const string CONFIG_XPATH = "languages/languages-config/cpca";

		#endregion

		#region | ILanguageParser Members |

		private static readonly SiouxSink Sioux = new SiouxSink("CPCA", "CPCAManager");

		public string LanguageName { get { return "CPCA"; } }

		public string LanguageClass { get { return "CPCA"; } }

		/// <summary>
		/// Claimed: the page, copy, paper, colour and orientation metadata, auto-detection,
		/// branching into an embedded language, and both debug modes. Not claimed: full text,
		/// preview, processing, partial print and any unlisted property.
		/// </summary>
		public bool IsSupported(LanguageParserProperty property)
		{
			switch (property)
			{
				case LanguageParserProperty.metaPages: return true;
				case LanguageParserProperty.metaCopies: return true;
				case LanguageParserProperty.metaPaper: return true;
				case LanguageParserProperty.metaColor: return true;
				case LanguageParserProperty.metaOrientation: return true;
				case LanguageParserProperty.metaFullText: return false;
				case LanguageParserProperty.jobPreview: return false;
				case LanguageParserProperty.jobProcessing: return false;
				case LanguageParserProperty.jobPartialPrint: return false;
				case LanguageParserProperty.langAutoDetect: return true;
				case LanguageParserProperty.langBranching: return true;
				case LanguageParserProperty.debugTest: return true;
				case LanguageParserProperty.debugDump: return true;
				default: return false;
			}
		}

		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// Only the first three bytes are checked. A match returns the strongest confidence
			// value and anything else is declined.
			if (stream.CheckMagic("\u00CD\u00CA\u0010"))
			{
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;
			}

			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		/// <summary>
		/// Analyses a stream and accumulates information about the Job in the JobDocument
		/// </summary>
		/// <param name="document"></param>
		/// <param name="stream"></param>
		/// <returns></returns>
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// A new extractor is built per call because it holds the segment list of one job.
			var cpcaMetaExtractor = new CpcaMetaExtractor(document);

			long originalPosition = stream.Position;
			long ticks = HiPerfTimer.Ticks;

			bool ret = cpcaMetaExtractor.Exec(stream);

			ticks = HiPerfTimer.Ticks - ticks;
			// originalPosition is reused here as the number of bytes the extractor moved over,
			// which feeds both the size and the MBps figure below.
			originalPosition = stream.Position - originalPosition;

			// The log string is only built when info logging is enabled, so analysis costs nothing
			// extra otherwise.
			if (Sioux.IsInfo)
			{
				Sioux.Info("CPCA analysis: " + KTL.FormatSize(originalPosition)
					+ " in " + HiPerfTimer.FormatDurationMs(ticks, 1)
					+ " [" + Math.Round(HiPerfTimer.BandwidthM(ticks, originalPosition), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)
					+ " MBps] for Job[" + document.SpoolId + "]"
					);
			}
			return ret;
		}

		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException("AWDLanguagePJL::RenderImage not supported!");
		}

		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotImplementedException("CPCAPlugin.Process() not implemented!");
		}

		/// <summary>
		/// The listing goes straight to the writer, and the result is the disassembler's overall
		/// success, including any embedded dump.
		/// </summary>
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			var disasm = new CpcaDisassembler(output);
			return disasm.Exec(stream);
		}

		#endregion
	}

}
