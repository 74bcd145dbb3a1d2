/*
 * Connects the Epson ESC-P2/ESCPAGE format to the generic language-parser contract. It states
 * which metadata and job features it supports and scores a stream's first bytes for
 * auto-detection. Analysis goes to ESCP2MetaExtractor and dumping to ESCP2Disassembler, both
 * reading the stream they are given. Analyse times the extractor run, logs the throughput, then
 * may turn on preview from configuration. Rendering and processing always throw
 * NotSupportedException.
 */
namespace Renvolia.Watchdoc.PDL.Epson.ESCP2
{
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.Globalization;
	using System.IO;

	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.IO;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Watchdoc.PDL.Epson.ESCP2.Parse;

	/// <summary>Implémente un parser ESC-P2/ESCPAGE</summary>
	public class ESCP2Manager : ILanguageParser
	{
		// champs

		internal const string CONFIG_XPATH = "languages/languages-config/escp2";

		/// <summary>
		/// One static log sink for all instances, used only by the info trace in Analyse.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("EPSON", "ESCP2Manager");

		#region ILanguageParser Membres...

		public string LanguageName
		{
			get { return "Epson ESC-P2/PAGE"; }
		}

		public string LanguageClass
		{
			get { return "EPSON"; }
		}

		/// <summary>
		/// The preview flag is read from configuration on every call and defaults to false; any
		/// property not listed here also gives false.
		/// </summary>
		public bool IsSupported(LanguageParserProperty property)
		{
			switch(property)
			{
				case LanguageParserProperty.metaPages: return true;
				case LanguageParserProperty.metaCopies: return true;
				case LanguageParserProperty.metaPaper: return true;
				case LanguageParserProperty.metaColor: return true;
				case LanguageParserProperty.metaOrientation: return true;
				case LanguageParserProperty.metaFullText: return false;
				case LanguageParserProperty.jobPreview: return Config.GetBoolean(CONFIG_XPATH + "/preview-enabled", false);
				case LanguageParserProperty.jobProcessing: return false;
				case LanguageParserProperty.jobPartialPrint: return false;
				case LanguageParserProperty.langAutoDetect: return true;
				case LanguageParserProperty.langBranching: return true;
				case LanguageParserProperty.debugTest: return true;
				case LanguageParserProperty.debugDump: return true;
			}
			return false;
		}

		/// <summary>
		/// Longer prefixes are tested before shorter ones, so a stream matching a specific header
		/// gets the strongest confidence before the generic test runs.
		/// </summary>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			// HDR Longue commune EJL et PJL
			if (stream.CheckMagic("\0\0\0\x1b\x01@EJL")) return LanguageParserConfidence.ItsMineAndOthersAreLiars;

			// HDR Longue commune ESC/P
			if (stream.CheckMagic("\x1b\x01@EJL")) return LanguageParserConfidence.ItsMineAndOthersAreLiars;

			// The longer sequence begins with this prefix, so it is tested inside this branch;
			// without the inner test such streams would only score SoFarSoGood.
			if (stream.CheckMagic("\x1B@\x1B"))
			{
				// Ne pas prendre ESC-P2 avec le prefix ESC@<ESC>@<ESC>(R√
				if (stream.CheckMagic("\x1B@\x1B@\x1B(R")) return LanguageParserConfidence.ItsMineAndOthersAreLiars;

				// HDR simple ESC-P2 seule
				return LanguageParserConfidence.SoFarSoGood;
			}

			// C'est pas mien ca !
			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			var extractor = new ESCP2MetaExtractor(document);

			// The position is read before and after the extractor runs, so bytesRead counts only
			// what analysis consumed. For example, a start at 100 and an end at 5100 log 5000
			// bytes.
			long startPos = stream.Position;
			long perfAnalyse = HiPerfTimer.Ticks;
			bool rc = extractor.Exec(stream);
			perfAnalyse = HiPerfTimer.Ticks - perfAnalyse;
			long bytesRead = stream.Position - startPos;

			// The message is built only when info logging is on, so the formatting costs nothing
			// otherwise.
			if (Sioux.IsInfo)
			{
				Sioux.Info(
					"ESC-P/2 analysis: " + KTL.FormatSize(bytesRead) +
					" in " + HiPerfTimer.FormatDurationMs(perfAnalyse, 1) +
					" [" + Math.Round(HiPerfTimer.BandwidthM(perfAnalyse, bytesRead), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
					" [i/o: " + stream.ProfilingIoCount.ToString() + "; seek: " + stream.ProfilingSeekCount.ToString() + "]" +
					" for Job[" + document.SpoolId + "]"
				);
			}

			// A CanPreview already set to true stays true, for example after the extractor
			// branched to PCL-XL. Otherwise it needs a valid configuration and the preview-enabled
			// flag.
			if (!document.CanPreview) document.CanPreview = Config.IsValid && Config.GetBoolean(CONFIG_XPATH + "/preview-enabled", false);

			return rc;
		}

		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException("Document preview is not supported for ESC-P/2");
		}

		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotSupportedException("Document transformation is not supported for ESC-P/2");
		}

		/// <summary>
		/// The disassembler writes its text to output, and its Exec result is returned unchanged.
		/// </summary>
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			var parser = new ESCP2Disassembler(output);
			return parser.Exec(stream);
		}

		#endregion
	}
}
