/*
 * Plugs the XPS format into the language-parser interface: it claims streams, reports which
 * features it supports and hands each operation to a dedicated helper. Analyse delegates to a
 * metadata extractor from XpsMetadataExtractorFactory, RenderImage to a page renderer from
 * XpsPageToImageRendererFactory, and Process to XpsJobProgramProcessor. Each helper is created per
 * call and disposed by a using block. Preview support is read from configuration on every access,
 * so IsSupported and the CanPreview flag follow the current settings.
 */
using System;
using System.Globalization;
using System.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.Configuration;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    /// <summary>
    /// Language XPS. C'est une spec urbaine. C'est un langage vecteur par dessus un fichier ZIP
    /// </summary>
    public class XpsManager : ILanguageParser
    {
        /// <summary>
        /// Logger for this class; Analyse only builds its timing message when the info level is on.
        /// </summary>
        static readonly SiouxSink Sioux = new SiouxSink("XPS", "XpsManager");
        internal const string ConfigXPath = "languages/languages-config/xps";

        static bool IsPreviewEnabled
        {
            get
            {
                // False when the configuration is invalid or the key is absent, so preview is off
                // by default.
                return Config.IsValid && Config.GetBoolean(ConfigXPath + "/preview-enabled", false);
            }
        }

        public string LanguageName
        {
            get { return "XPS"; }
        }

        public string LanguageClass
        {
            get { return "XPS"; }
        }

        public bool IsSupported(LanguageParserProperty property)
        {
            // Properties not listed fall to the default case and are reported as unsupported.
            switch (property)
            {
                // analyse du fichier
                case LanguageParserProperty.metaPages: return true;
                case LanguageParserProperty.metaCopies: return true;
                case LanguageParserProperty.metaPaper: return true;
                case LanguageParserProperty.metaColor: return true;
                case LanguageParserProperty.metaOrientation: return true;

                // analyse full-text pour indexation
                case LanguageParserProperty.metaFullText:
                    return false;

                // Preview support depends on configuration, not on the document.
                case LanguageParserProperty.jobPreview:
                    return IsPreviewEnabled;

                case LanguageParserProperty.jobProcessing:
                    return true;

                case LanguageParserProperty.jobPartialPrint:
                    return false;

                case LanguageParserProperty.langAutoDetect:
                    return true;

                case LanguageParserProperty.langBranching:
                    return true;

                // outils de debug
                case LanguageParserProperty.debugTest:
                    return true;
                case LanguageParserProperty.debugDump:
                    // Matches Dump, which throws NotSupportedException.
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// Only the leading "PK" is checked, so any ZIP archive is claimed with
        /// ItsMineAndOthersAreLiars, not only XPS packages.
        /// </summary>
        public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
        {
            Contract.NotNull(stream, "stream");

            // Un fichier de type XPS est un fichier ZIP.
            // Et un fichier ZIP commence par PK
            if (!stream.CheckMagic("PK"))
                return LanguageParserConfidence.HonestlyItsNotMine;

            return LanguageParserConfidence.ItsMineAndOthersAreLiars;
        }

        public bool Analyse(JobDocument document, BufferedBinaryStream stream)
        {
            Contract.NotNull(document, "document");
            Contract.NotNull(stream, "stream");

            using (var xpsMetadataExtractor = XpsMetadataExtractorFactory.Create(document))
            {
                // Position and timer ticks are sampled around Extract so the log line can report
                // size, duration and bandwidth.
                long position = stream.Position;
                long ticksStart = HiPerfTimer.Ticks;

                // Extraction reads from the inner stream rather than the buffered wrapper.
                var success = xpsMetadataExtractor.Extract(stream.InnerStream);

                long ticksCompute = HiPerfTimer.Ticks - ticksStart;

                // From here on, position holds the change in the buffered stream's position across
                // extraction, not an absolute offset.
                position = stream.Position - position;

                if (Sioux.IsInfo)
                {
                    Sioux.Info(
                        "XPS analysis: " +
                        KTL.FormatSize(position) + " in " +
                        HiPerfTimer.FormatDurationMs(ticksCompute, 1) + " [" +
                        Math.Round(HiPerfTimer.BandwidthM(ticksCompute, position), 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " MBps]" +
                        " [i/o: " + stream.ProfilingIoCount + "; seek: " + stream.ProfilingSeekCount + "] for Job[" + document.SpoolId + "]");
                }

                // Eh ben en fait, si on sait analyser le fichier, c'est qu'on peut peut-être le preview...
                if (success)
                    document.CanPreview = IsPreviewEnabled;

                // On failure CanPreview is left as it was, and false goes back to the caller.
                return success;
            }
        }

        public bool Dump(BufferedBinaryStream stream, TextWriter output)
        {
            throw new NotSupportedException();
        }

        public System.Drawing.Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
        {
            Contract.NotNull(document, "document");
            Contract.NotNull(stream, "stream");

            // With preview disabled, null is returned before the page number is checked, so even a
            // negative page gives null rather than an exception.
            if (!IsPreviewEnabled)
                return null;

            if (page < 0)
                throw new ArgumentException("Le numéro de page ne peut être négatif!", "page");

            using (var xpsPageToImageRenderer = XpsPageToImageRendererFactory.Create(document))
            {
                // DPI values of zero or below fall back to 96; for example, dpiX 0 and dpiY 300
                // give 96 by 300.
                var context = new XpsPageToImageRenderer.Context
                {
                    Document = document,
                    Stream = stream,
                    Page = page,
                    Width = width,
                    Height = height,
                    KeepRatio = keepRatio,
                    ShowMargins = showMargins,
                    Quality = quality,
                    DpiX = dpiX > 0 ? dpiX : 96,
                    DpiY = dpiY > 0 ? dpiY : 96
                };

                return xpsPageToImageRenderer.RenderImage(context);
            }
        }

        /// <summary>
        /// A false result from Transform becomes an InvalidOperationException, and the using block
        /// still disposes the processor.
        /// </summary>
        public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, System.IO.Stream output)
        {
            using (var processor = new XpsJobProgramProcessor(document))
                if (!processor.Transform(program, stream, output))
                    throw new InvalidOperationException("XPS job processing failed");
        }
    }
}
