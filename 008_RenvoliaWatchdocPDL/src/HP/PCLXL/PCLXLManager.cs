namespace Renvolia.Watchdoc.PDL.HP.PCLXL
{
	using System;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using Renvolia.Diagnostics;
	using Renvolia.IO;
	using Renvolia.Tools;

	/// <summary>
	/// Language parser for PCL XL (PCL 6) jobs: detects the stream header, extracts the job
	/// metadata and renders page previews.
	/// </summary>
	public sealed class PCLXLManager : ILanguageParser
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLManager");

		#region ILanguageParser interface

		public string LanguageName
		{
			get { return "PCL XL"; }
		}

		/// <summary>The class that PJL's ENTER LANGUAGE names, once its spellings are folded</summary>
		public string LanguageClass
		{
			get { return "PCL-XL"; }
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
				case LanguageParserProperty.jobPreview: return PCLXLAnalyzer.CanPreview;
				case LanguageParserProperty.langAutoDetect: return true;
				case LanguageParserProperty.langBranching: return true;
				case LanguageParserProperty.debugTest: return true;
				default: return false;
			}
		}

		/// <summary>
		/// A PCL XL stream opens with its binding tag (an apostrophe or a parenthesis) and " HP-PCL XL;"
		/// </summary>
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			if (stream.IsEof) return LanguageParserConfidence.HoustonWeHaveAProblem;

			if (stream.CheckMagic(") HP-PCL XL;") || stream.CheckMagic("( HP-PCL XL;") || stream.CheckMagic("' HP-PCL XL;"))
				return LanguageParserConfidence.ItsMineAndOthersAreLiars;
			// KPDL prefix before the binding tag
			if (stream.CheckMagic("!R!SIR2;EXIT;") || stream.CheckMagic("!R!"))
				return LanguageParserConfidence.SoFarSoGood;
			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			if (document == null) throw new ArgumentNullException("document");
			if (stream == null) throw new ArgumentNullException("stream");

			using (var analyzer = new PCLXLAnalyzer(document))
			{
				long pos1 = stream.Position;
				long tms = HiPerfTimer.Ticks;

				bool ok = analyzer.Analyse(stream, this, document.MetaGetBool("PROFILE_SPOOL", false));

				tms = HiPerfTimer.Ticks - tms;
				pos1 = stream.Position - pos1;

				if (Sioux.IsInfo)
					Sioux.Info("PCL-XL analysis: " + KTL.FormatSize(pos1) +
						" in " + HiPerfTimer.FormatDurationMs(tms, 1) +
						" [" + Math.Round(HiPerfTimer.BandwidthM(tms, pos1), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
						" for Job[" + document.SpoolId + "]");

				if (ok) document.CanPreview = PCLXLAnalyzer.CanPreview;
				return ok;
			}
		}

		/// <summary>
		/// Renders one page (zero-based): the job is read again up to the page so that the fonts it
		/// downloads are known, then the page is drawn from its start to its end.
		/// </summary>
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			if (document == null) throw new ArgumentNullException("document");
			if (stream == null) throw new ArgumentNullException("stream");
			if (page < 0) throw new ArgumentException("Le numéro de page ne peut être négatif!", "page");

			JobPage p = document.GetPage(page);
			if (p == null || !(p.ParserParams is PCLXLPageParameters)) return null;

			using (var analyzer = new PCLXLAnalyzer(new JobDocument(document.SpoolId)))
			{
				stream.Seek(document.MetaGetInt64("$PCLXL_HEADER_START", 0L), SeekOrigin.Begin);
				analyzer.Analyse(stream, this, false);

				using (var renderer = new PCLXLPage(analyzer))
				{
					if (!renderer.Deserialize(p.ParserParams)) return null;
					return renderer.RenderImage(stream, width, height, keepRatio, showMargins, quality);
				}
			}
		}

		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotImplementedException("PCL-XL jobs processing is not implemented!");
		}

		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotImplementedException("PCL-XL jobs disassembly is not implemented!");
		}

		#endregion
	}
}
