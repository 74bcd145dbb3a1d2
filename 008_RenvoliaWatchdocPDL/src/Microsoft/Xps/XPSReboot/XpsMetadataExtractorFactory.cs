/*
 * Picks the XPS metadata extractor for a job: parser mode 1 selects the WPF-based parser, and any
 * other value, including the default 0 when the setting is absent, selects the WD parser.
 */
using Renvolia.Configuration;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public static class XpsMetadataExtractorFactory
	{
		private static int ParserMode
		{
			get
			{
				return Config.GetInt("languages/languages-config/xps/parser-mode", 0);
			}
		}

		public static XpsMetadataExtractor Create(JobDocument jobDocument)
		{
			return Create(jobDocument, ParserMode);
		}

		public static XpsMetadataExtractor Create(JobDocument jobDocument, int parserMode)
		{
			switch (parserMode)
			{
				case 1:
					return new XpsMetadataExtractorWPFParsing(jobDocument);
				default:
					return new XpsMetadataExtractorWDParsing(jobDocument);
			}
		}
	}
}
