/*
 * A catch-all parser that never claims a stream on auto-detection, accepts any document it is
 * given by flagging it with a FAILSAFE metadata boolean, and throws NotSupportedException for
 * dumping, processing and rendering.
 */
using System;
using System.Drawing;
using System.IO;
using Renvolia.IO;

namespace Renvolia.Watchdoc.PDL
{

	public sealed class FailSafeParser : ILanguageParser
	{

		#region Public Singleton instance...

		/// <summary>Static readonly instance of the FailSafe language parser.</summary>
		public static readonly FailSafeParser Instance = new FailSafeParser();

		#endregion

		#region ILanguageParser Members

		/// <inheritdoc />
		public string LanguageClass
		{
			get { return "FAILSAFE"; }
		}

		/// <inheritdoc />
		public string LanguageName
		{
			get { return "FailSafe"; }
		}

		/// <inheritdoc />
		public bool IsSupported(LanguageParserProperty property)
		{
			// Only page, paper, orientation and copies metadata report as supported; every other
			// property falls to false.
			switch (property)
			{
				case LanguageParserProperty.metaPages:
				case LanguageParserProperty.metaPaper:
				case LanguageParserProperty.metaOrientation:
				case LanguageParserProperty.metaCopies:
					return true;

				default:
					return false;
			}
		}

		/// <inheritdoc />
		public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
		{
			// Declining every stream means this parser never wins auto-detection, whatever the
			// content.
			return LanguageParserConfidence.HonestlyItsNotMine;
		}

		/// <inheritdoc />
		public bool Analyse(JobDocument document, BufferedBinaryStream stream)
		{
			// The stream is neither read nor moved.
			document.MetaSetBool("FAILSAFE", true);
			return true;
		}

		/// <inheritdoc />
		public bool Dump(BufferedBinaryStream stream, TextWriter output)
		{
			// This throw, and those in Process and RenderImage, match the false answers
			// IsSupported gives for dumping, processing and preview.
			throw new NotSupportedException();
		}

		/// <inheritdoc />
		public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
		{
			throw new NotSupportedException();
		}

		/// <inheritdoc />
		public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
		{
			throw new NotSupportedException();
		}

		#endregion

	}


}
