using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Globalization;

using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.IO;
using Renvolia.Configuration;
using Renvolia.Watchdoc.PDL.HP.PCL5.Render;
using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;
using Renvolia.Watchdoc.PDL.HP.PCL5.Convert;

namespace Renvolia.Watchdoc.PDL.HP.PCL5
{
	/// <summary>
	/// Language parser for PCL5 jobs. It detects the format, extracts job metadata, dumps commands
	/// as text, can render page previews when enabled in configuration, and rewrites jobs to delete
	/// pages or print in black.
	/// </summary>
	public class PCL5Manager : ILanguageParser
	{
		/// <summary>
		/// Root of this parser's configuration. The preview switch is read from
		/// "&lt;root&gt;/preview-enabled".
		/// </summary>
		internal const string ConfigXPath = "languages/languages-config/pcl5";

		/// <summary>
		/// Configuration indiquant si le prévisualisateur pour ce langage est actif ou non.<br />
		/// Note : Le prévisualisateur de ce langage est actuellement désactivé par défaut et sa configuration dans les fichiers INI est ignorée.<br />
		///	Pour l'activer, dans la balise [Languages] du fichier RenvoliaConfig.xml il faut indiquer : &lt;pcl5 preview-enabled="true" /&gt;
		/// </summary>
		/// <example>&lt;pcl5 preview-enabled="true" /&gt;</example>
		private static bool IsPreviewEnabled
		{
			get
			{
				// An invalid or missing configuration leaves preview off. The setting is evaluated
				// on every access and not cached here.
				return Config.IsValid && Config.GetBoolean(ConfigXPath + "/preview-enabled", false);
			}
		}

		private static readonly SiouxSink Sioux = new SiouxSink("PCL5", "PCL5Manager");

		#region ILanguageParser interface

		public string LanguageName
		{
			get { return "PCL5"; }
		}
		public string LanguageClass
		{
			get { return "PCL5"; }
		}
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
				// Preview support follows the configuration at the time of the call.
				case LanguageParserProperty.jobPreview: return IsPreviewEnabled;
				case LanguageParserProperty.jobProcessing: return false;
				case LanguageParserProperty.jobPartialPrint: return false;
				case LanguageParserProperty.langAutoDetect: return true;
				case LanguageParserProperty.langBranching: return true;
				case LanguageParserProperty.debugTest: return true;
				case LanguageParserProperty.debugDump: return true;
				default: return false;
			}
		}
		/// <summary>
		/// Guesses whether the stream is PCL5 by peeking at its leading bytes. The stream must not
		/// be null. An empty stream gives HoustonWeHaveAProblem rather than a plain rejection.
		/// </summary>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			// Offset of the byte after the ESC that opens the first command. It is 1 when the
			// stream starts with ESC, 2 after one CR, and 3 after CR LF.
			int pos = 1;
			int b;

			if (stream == null) throw new ArgumentNullException("stream");

			if (stream.IsEof) // rien à détecter = on n'a pas de quoi se fouetter!
				return LanguageParserConfidence.HoustonWeHaveAProblem;

			b = stream.PeekByte();
			// When the stream does not start with ESC, only the prefixes tested below are
			// considered. Anything else is rejected.
			if (b != 27) // ESC recommand├® par la sp├®cification
			{
				// ESC-less thing about, or reset commands
				if (stream.CheckMagic("\xCD\xCA\x10")) // -ESC%
					return LanguageParserConfidence.HonestlyItsNotMine; // DW
				else if (stream.PeekByte() == 13)  // CR CR CR ... ESC%-12345X /* @PJL */ E[ESC]...
				{
					if (stream.PeekAt(1) == 27)
					{
						pos = 2;
					}
					else if (stream.PeekAt(1) == 10 && stream.PeekAt(2) == 27)
					{
						pos = 3;
					}
					else if (stream.PeekAt(2) == 13) // CR CR CR ...
					{
						// For a run of CRs, look for "ESC&l" within the first 256 bytes. Every
						// byte from offset 3 up to the match must be CR, otherwise the answer is
						// ICantSay. No match in that window means rejection.
						int iUel = stream.FindNext("\x1B&l", 256);
						if (iUel >= 0)
						{
							for (int i = 3; i < iUel; i++)
							{
								if (stream.PeekAt(i) != 13)
									return LanguageParserConfidence.ICantSay;
							}
							return LanguageParserConfidence.SoFarSoGood;
						}
						else
						{
							return LanguageParserConfidence.HonestlyItsNotMine;
						}
					}
					else
					{
						return LanguageParserConfidence.HonestlyItsNotMine;
					}
				}
				else if (stream.CheckMagic("!R!CRES;")) // Hp OXPd2100
				{
					return LanguageParserConfidence.SoFarSoGood; // c'est du PCL
				}
				else if (stream.CheckMagic("BP")) // Kyocera PRESCRIBE Command, plus chiant qu'un PJL sur 3 jours
				{
					int d = stream.PeekAt(2);
					// This prefix is accepted only when its third byte is a decimal digit.
					if (d >= '0' && d <= '9') // test pour PJ pas plus pertinent que ça...
						return LanguageParserConfidence.SoFarSoGood;
					return LanguageParserConfidence.HonestlyItsNotMine;
				}
				else
				{
					return LanguageParserConfidence.HonestlyItsNotMine;
				}
			}

			// R├¸record des patterns des familles de symboles en PCL5 :
			/*
			 * Primary family symbol -- !"#$%&'()*+,-./0123456789:;<=>? 33-63
				Escape sequence control commands -- @ABCDEFGHIJKLMNO 64-79
				Macro control -- Pdef defines and del defines 80-95
				Parameterized sequences:
				Mandatory Parameter/No intermediate characters -- P-Z[\]^_ (80-95)
				Optional Parameter/No intermediate characters -- `abcdefghijklmno (96-111)
				Mandatory Parameter/Intermediate present -- pqrstuvwxyz{|}~ (112-127)
				Optional Parameter/Intermediate present -- 17-31 then 65-79
			 */
			b = stream.PeekAt(pos);
			// The command byte after ESC must be printable ASCII (33..126). Control bytes, DEL and
			// high bytes reject the stream.
			if (b < 33 || b > 126) // Primary family symbol
				return LanguageParserConfidence.HonestlyItsNotMine; // forbidden
			else if (b == 91) // [
				return LanguageParserConfidence.HonestlyItsNotMine; // PJ
			else if (b == 80) // P en PJL : due "%-" ou "-"
			{
				int d = stream.PeekByte();
				if (char.IsDigit((char)d) || d == 27) // may not as a check for PJ, anymore ?
					return LanguageParserConfidence.HonestlyItsNotMine;
			}
			else if (b == 42) // Hp OXPd2100
			{
				if (stream.CheckMagic("\x1B*o5W") && stream.PeekAt(16) == 0)
				{
					stream.PeekAt(32); // override magic check length
					return LanguageParserConfidence.SoFarSoGood; // c'est du PCL
				}
				else
				{
					return LanguageParserConfidence.SoFarSoGood; // Hp CP6025 osef;
				}
			}
			else
			{
				return LanguageParserConfidence.SoFarSoGood;
			}

			// Reached only from the 'P' branch when that branch does not reject.
			return LanguageParserConfidence.SoFarSoGood;
		}

		/// <summary>
		/// Real parsing of a newly inserted job.
		/// - Although this parsing may never fail, it is the responsibility of the manager to fill in available properties
		/// in the JobDocument parameter).
		/// - BufferedBinaryStream parameter is placed at INFINITY after function call.
		/// </summary>
		/// <param name="document">The JobDocument the stream is attached to</param>
		/// <param name="stream">The opened stream (non-null)</param>
		/// <returns>false if parsing failed for unexpected reasons. Usually, returns true</returns>
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			using (var extractor = new PCL5MetaExtractor(document))
			{
				// Bytes consumed and elapsed ticks are measured only for the info log line.
				long startPos = stream.Position;
				long tms = HiPerfTimer.Ticks;

				bool ok = extractor.Exec(stream);

				tms = HiPerfTimer.Ticks - tms;
				startPos = stream.Position - startPos;

				if (Sioux.IsInfo)
					Sioux.Info("PCL5 analysis: " + KTL.FormatSize(startPos) +
						" in " + HiPerfTimer.FormatDurationMs(tms, 1) +
						" [" + Math.Round(HiPerfTimer.BandwidthM(tms, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
						" [i/o: " + stream.ProfilingIoCount.ToString() + "; seek: " + stream.ProfilingSeekCount.ToString() + "]" +
						" for Job[" + document.SpoolId + "]");

				// CanPreview is set only when extraction succeeds, and then mirrors the
				// configuration flag. On failure it is left as it was.
				if (ok) document.CanPreview = IsPreviewEnabled;
				return ok;
			}
		}

		/// <summary>
		/// Render a page (i.e to an image, prior to its final area... so AnyConversion!)<br />
		///	Rendering concerns which layers/pictures are valid, visible, printable... and produces an image sequence
		/// from file data. As this operation may produce noticeable, but not recordable alterations, it owns its own
		/// and independant API.<br />
		/// - Although this operation may fail, it can not result in file/data corruption.<br />
		/// - BufferedBinaryStream parameter is placed at INFINITY after function call (with seek via JobDocument structure).
		/// - if the image size is unknown, it will be deduced from the width/height and dpi.
		/// </summary>
		/// <remarks>Keep in mind the page number is zero-based</remarks>
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			// Preview off returns null before any argument check, so null arguments do not throw
			// in that case.
			if (!IsPreviewEnabled)
				return null;

			if (document == null)
				throw new ArgumentNullException("document");

			if (stream == null)
				throw new ArgumentNullException("stream");

			if (page < 0)
				throw new ArgumentException("Le numéro de page ne peut être négatif!", "page");

			// For a segmented job, page offsets are read through the document's segment list.
			// Segmentation is switched off again after rendering.
			if (document.Segments != null)
			{
				stream.SetSegmentList(new FileSegmentList(document.Segments));
			}

			JobPage p = document.GetPage(page);
			if (p == null)
				return null;

			// A short seek aborts with a warning. The page number is logged 1-based.
			if (stream.Seek(p.PosStart, SeekOrigin.Begin) != p.PosStart)
			{
				Sioux.Warning("Seeking to page " + (page + 1).ToString() + " (0x" + p.PosStart.ToString("X") + ") failed!");
				return null;
			}

			object paramObj = p.ParserParams;

			// Only pages parsed with PCL5 parameters can be rendered.
			if (paramObj == null || !(paramObj is PCL5PageParameters))
				return null;

			PCL5PageParameters param = (PCL5PageParameters)paramObj;

			//inverse si landscape
			if (p.Format.IsLandscape)
			{
				int i = width;
				width = height;
				height = i;
			}

			using (PCL5PageRaster render = new PCL5PageRaster(document, p.Format, param, width, height, keepRatio, quality))
			{
				Image image = null;

				long tms = DateTime.Now.Ticks;

				// Renders from the current position up to the page end. The image is taken only if
				// Exec succeeds.
				if (render.Exec(stream, -1L, p.PosEnd))
					image = render.DC;

				tms = DateTime.Now.Ticks - tms;

				if (document.Segments != null)
				{
					stream.IsSegmented = false;
				}

				if (image == null)
				{
					if (Sioux.IsWarning)
						Sioux.Debug("PCL5 RenderImage failure! " + width.ToString() + "x" + height.ToString() + " in " + (tms / TimeSpan.TicksPerMillisecond).ToString() + " ms on page " + page.ToString() + " [" + quality.ToString() + "]");
					return null;
				}

				if (Sioux.IsVerbose)
					Sioux.Verbose("PCL5 RenderImage ticks: " + width.ToString() + "x" + height.ToString() + " in " + (tms / TimeSpan.TicksPerMillisecond).ToString() + " ms on page " + page.ToString() + " [" + quality.ToString() + "]");

				return image;
			}
		}

		/// <summary>
		/// Convert a Job to an image sequence (that will be converted later into a RenderImage)<br />
		///	Processing concerns the way pages will eventually be shown/printed, so does impact file/data coherence!<br />
		/// - Processing should never fail, and is terminated on an user's abort request;<br />
		///	- Stream may points to a segmented file on Process() return (required feature for progress analysis
		/// - output file should not be segmented.
		/// - The job complete success is NOT guaranteed on unhandled failure/abort and it is the manager's
		/// responsibilty to clear the output in such cases.
		/// </summary>
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			if (document == null)
				throw new ArgumentNullException("document");

			if (stream == null)
				throw new ArgumentNullException("stream");

			if (program == null)
				throw new ArgumentNullException("program");

			if (output == null)
				throw new ArgumentNullException("output");

			if (Sioux.IsVerbose)
				Sioux.Verbose("PCL5: Process." + program[0].Command.ToString() + "(" + stream.Path + ")");

			// Rewriting starts at the header offset stored in job metadata. A missing value means
			// offset 0.
			long headerStart = document.MetaGetInt64("$PCL5_HEADER_START", 0L);
			stream.Seek(headerStart, SeekOrigin.Begin);

			BufferedBinaryStream outBuff = new BufferedBinaryStream(output);
			PCL5Compositer composer = new PCL5Compositer(outBuff);
			PCL5StreamTranscoder transcoder = null;

			// Only the first program step is used, so the program must hold at least one. For
			// DeletePages its Param must be a bool array.
			if (program[0].Command == JobProcessingCommand.DeletePages)
			{
				PCL5PageRemover remover = new PCL5PageRemover((bool[])program[0].Param);
				transcoder = new PCL5StreamTranscoder(composer, remover);
			}
			else if (program[0].Command == JobProcessingCommand.ToBlack)
			{
				PCL5BlackConverter blaker = new PCL5BlackConverter();
				transcoder = new PCL5StreamTranscoder(composer, blaker);
			}

			try
			{
				long tms = HiPerfTimer.Ticks;
				transcoder.Exec(stream);
				tms = HiPerfTimer.Ticks - tms;

				if (Sioux.IsVerbose)
					Sioux.Verbose("PCL5 Processing ticks: " + HiPerfTimer.FormatDurationMs(tms, 1) + " for " + program.ToString());
			}
			finally
			{
				// The transcoder is disposed even when Exec throws.
				if (transcoder != null)
				{
					transcoder.Dispose();
				}
			}
		}

		/// <summary>
		/// Always returns true. Failures surface only as exceptions from the disassembler.
		/// </summary>
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			using (var dumper = new PCL5Disassembler(output))
			{
				long startPos = stream.Position;
				long tms = HiPerfTimer.Ticks;
				dumper.Exec(stream);
				tms = HiPerfTimer.Ticks - tms;
				startPos = stream.Position - startPos;
				if (Sioux.IsVerbose)
					Sioux.Verbose("PCL5 Dump ticks: " + HiPerfTimer.FormatDurationMs(tms, 1)
						+ " [" + Math.Round(HiPerfTimer.BandwidthM(tms, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]");
				return true;

			}
		}

		#endregion ILanguageParser interface


	}
}
