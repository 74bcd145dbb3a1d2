namespace Renvolia.Watchdoc.PDL.HP.PCLXL
{
	using System;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using Renvolia.Diagnostics;
	using Renvolia.IO;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Convert;
	using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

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
				case LanguageParserProperty.jobProcessing: return true;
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
				long startPos = stream.Position;
				long tms = HiPerfTimer.Ticks;

				bool ok = analyzer.Analyse(stream, this, document.MetaGetBool("PROFILE_SPOOL", false));

				tms = HiPerfTimer.Ticks - tms;
				startPos = stream.Position - startPos;

				if (Sioux.IsInfo)
					Sioux.Info("PCL-XL analysis: " + KTL.FormatSize(startPos) +
						" in " + HiPerfTimer.FormatDurationMs(tms, 1) +
						" [" + Math.Round(HiPerfTimer.BandwidthM(tms, startPos), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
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

		/// <summary>
		/// Rewrites the job through the converter of the first step of the program (deleting pages,
		/// printing in black, in duplex): the stream header is kept as is, then each operator goes with
		/// its attributes to the converter, or as it came when the converter does not take it.
		/// </summary>
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			if (document == null) throw new ArgumentNullException("document");
			if (stream == null) throw new ArgumentNullException("stream");
			if (program == null) throw new ArgumentNullException("program");
			if (output == null) throw new ArgumentNullException("output");

			if (Sioux.IsVerbose)
				Sioux.Verbose("PCL-XL: Process." + program[0].Command.ToString() + "(" + stream.Path + ")");

			PCLXLConverter converter;
			switch (program[0].Command)
			{
				case JobProcessingCommand.DeletePages: converter = new PCLXLPageRemover((bool[])program[0].Param); break;
				case JobProcessingCommand.ToBlack: converter = new PCLXLBlackConverter(); break;
				case JobProcessingCommand.ToDuplex: converter = new PCLXLDuplexConverter(PCLXLDuplexConverter.DuplexMode.DuplexLongEdge); break;
				default: throw new NotSupportedException("PCL-XL jobs processing does not support " + program[0].Command.ToString() + "!");
			}

			stream.Seek(document.MetaGetInt64("$PCLXL_HEADER_START", 0L), SeekOrigin.Begin);
			long tms = HiPerfTimer.Ticks;
			converter.Start(document);
			Transcode(stream, converter, new PCLXLCompositer(new BufferedBinaryStream(output)));
			converter.End(document);
			tms = HiPerfTimer.Ticks - tms;

			if (Sioux.IsVerbose)
				Sioux.Verbose("PCL-XL Processing ticks: " + HiPerfTimer.FormatDurationMs(tms, 1) + " for " + program.ToString());
		}

		/// <summary>Copies the stream header, then hands each operator to the converter, until the end of the stream or the universal exit sequence</summary>
		private static void Transcode(BufferedBinaryStream stream, PCLXLConverter converter, PCLXLCompositer output)
		{
			int value;
			// the binding and its " HP-PCL XL;..." line (after a KPDL prefix, if any)
			while ((value = stream.ReadByte()) != -1)
			{
				output.PassThrough(new[] { (byte)value });
				if (value == 0x0A) break;
			}

			var stack = new PCLXLStack(stream);
			var commands = converter.Commands;
			PCLXLValue dataValue = null;
			while ((value = stream.ReadByte()) != -1)
			{
				switch (PCLXLParser.HP_tagValueMap[value])
				{
					case (int)PCLXLTag.NothingTag:
						break;
					case (int)PCLXLTag.DataValue:
						dataValue = stack.ReadValue(value, stream);
						break;
					case (int)PCLXLTag.AttributeByte:
						stack[stream.ReadByte()] = dataValue;
						break;
					case (int)PCLXLTag.OperatorTag:
						var command = (PCLXLOperator)value;
						if (commands == null || Array.IndexOf(commands, command) >= 0)
							converter.Convert(command, stack, stream.Position - 1, output);
						else
							output.Write(command, stack);
						stack.Reset();
						// the embedded data that the converter did not take follows its operator as it came
						if (stack.IsDataFollows) output.WriteData(stack.ReadEmbeddedData().GetBytes());
						break;
					case (int)PCLXLTag.TagPrefix:
						// only the universal exit sequence leaves PCL-XL, as the analysis reads it
						stream.SkipFast(8);
						output.UEL();
						return;
					default:
						throw new InvalidOperationException("PCL-XL unexpected tag 0x" + value.ToString("X") + " found at 0x" + KTL.Hex(stream.Position - 1));
				}
			}
		}

		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			throw new NotImplementedException("PCL-XL jobs disassembly is not implemented!");
		}

		#endregion
	}
}
