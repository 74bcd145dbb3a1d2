/*
 * Recognises PostScript print data from its opening comment bytes and reads page, copy, paper,
 * color and orientation metadata through a DSC analyzer. AutoDetect only peeks at the buffered
 * stream and returns a confidence level. Analyse runs the analyzer over the stream, logs size and
 * throughput, and marks the document as not previewable. Preview, processing and dump are reported
 * as unsupported, and their methods throw.
 */
using System;
using System.Globalization;
using System.IO;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Adobe.PostScript.DSC;
using System.Drawing;

namespace Renvolia.Watchdoc.PDL.Adobe.PostScript
{
	public sealed class PSManager : ILanguageParser
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PS", "PSManager");

		#region ILanguageParser Members...

		public string LanguageName
		{
			get { return "PostScript"; }
		}

		public string LanguageClass
		{
			get { return "POSTSCRIPT"; }
		}

		/// <summary>
		/// Each capability answered false matches a member below that throws: jobPreview for
		/// RenderImage, jobProcessing for Process and debugDump for Dump. Values not listed also
		/// give false.
		/// </summary>
		public bool IsSupported(LanguageParserProperty property)
		{
			switch (property)
			{
				case LanguageParserProperty.metaPages: { return true; }
				case LanguageParserProperty.metaCopies: { return true; }
				case LanguageParserProperty.metaPaper: { return true; }
				case LanguageParserProperty.metaColor: { return true; }
				case LanguageParserProperty.metaOrientation: { return true; }
				case LanguageParserProperty.metaFullText: { return false; }
				case LanguageParserProperty.jobPreview: { return false; }
				case LanguageParserProperty.jobProcessing: { return false; }
				case LanguageParserProperty.jobPartialPrint: { return false; }
				case LanguageParserProperty.langAutoDetect: { return true; }
				case LanguageParserProperty.langBranching: { return true; }
				case LanguageParserProperty.debugTest: { return true; }
				case LanguageParserProperty.debugDump: { return false; }
				default: { return false; }
			}
		}

		/// <summary>
		/// An empty stream is rejected, and one that starts with the standard DSC header is claimed
		/// outright; otherwise the first '%' found decides.
		/// </summary>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			if (stream.IsEof) return LanguageParserConfidence.HoustonWeHaveAProblem;

			// quickie ?
			if (!stream.CheckMagic("%!PS-Adobe-"))
			{ // essaye de trouver un commentaire qui ressemble à un DSC

				// recherche le premier caractère '%'
				int pos = stream.FindNext((byte)'%', 16);
				// A '%!' followed by 'P', or by one other fixed four-byte marker, is claimed. Any
				// other '%!' is left to other parsers. A '%%' is a likely DSC comment and gets the
				// middle confidence, and anything else is not ours.
				if (pos != -1)
				{
					switch (stream.PeekAt(pos + 1))
					{
						case (byte)'!':
							{ // header PostScript DSC standard ?
								if (stream.PeekAt(pos + 2) == (byte)'P') return LanguageParserConfidence.ItsMineAndOthersAreLiars;
								if (stream.PeekAt(pos + 2) == (byte)'O' && stream.PeekAt(pos + 3) == (byte)'C' && stream.PeekAt(pos + 4) == (byte)'E' && stream.PeekAt(pos + 5) == (byte)' ') return LanguageParserConfidence.ItsMineAndOthersAreLiars;

								// par défaut, on dit que c'est qu'un poteau qui traine par là, on laisse les autres essayer
								return LanguageParserConfidence.HonestlyItsNotMine;
							}
						case (byte)'%':
							{ // commentaire '%%' : probablement du PostScript
								return LanguageParserConfidence.SoFarSoGood;
							}
					}
				}
				return LanguageParserConfidence.HonestlyItsNotMine;
			}

			return LanguageParserConfidence.ItsMineAndOthersAreLiars;
		}

		/// <summary>
		/// Always returns true, so analyzer failures surface only as exceptions. Position and ticks
		/// are sampled before StartDoc, so the logged size is the number of bytes the analyzer
		/// consumed.
		/// </summary>
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			IPostScriptAnalyzer analyzer = null;

			analyzer = new PostScriptDSCAnalyzer(this);

			// intialize the parser graph
			analyzer.Init();

			// analyse the file
			long ofs = stream.Position;
			long dt = HiPerfTimer.Ticks;

			// Only StartDoc receives the document and stream, so the analyzer keeps them for
			// ProcessDoc and EndDoc.
			analyzer.StartDoc(document, stream);
			analyzer.ProcessDoc();
			analyzer.EndDoc();

			// Both deltas include EndDoc. The bandwidth is logged to two decimals rounded away
			// from zero, e.g. 3.125 becomes 3.13, with '.' as separator whatever the culture.
			dt = HiPerfTimer.Ticks - dt;
			ofs = stream.Position - ofs;

			// affiche les stats
			if (Sioux.IsInfo) Sioux.Info(
				  "PostScript analysis: "
				+ KTL.FormatSize(ofs)
				+ " in " + HiPerfTimer.FormatDurationMs(dt, 1)
				+ " [" + Math.Round(HiPerfTimer.BandwidthM(dt, ofs), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]"
				+ " [i/o: " + stream.ProfilingIoCount
				+ "; seek: " + stream.ProfilingSeekCount
				+ "] for Job[" + document.SpoolId + "]"
				);

			// marque le document comme non previewable
			// (peut être réactivé plus tard par le code RJE qui récupère les previews depuis la JobStore)
			document.CanPreview = false;

			return true;
		}

		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException("RenderImage not supported for PostScript DSC!");
		}

		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotImplementedException("Postscript jobs processing is not implemented!");
		}

		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotImplementedException("Postscript jobs disassembly is not implemented!");
		}

		#endregion
	}
}
