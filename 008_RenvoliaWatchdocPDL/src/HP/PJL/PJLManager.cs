namespace Renvolia.Watchdoc.PDL.HP.PJL
{
    using Renvolia.Collections;
    using Renvolia.Configuration;
    using Renvolia.Diagnostics;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.IO;
    using Renvolia.Tools;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;

    using PJLEditionFact = Renvolia.Watchdoc.PDL.PJL.PJLEditionFact;

    /// <summary>
    /// Parses the PJL job header wrapped around another page description language. It recognises
    /// driver-specific prefixes, records header and footer offsets in document metadata, and lets
    /// the parser of the embedded pages handle them.
    /// </summary>
    public sealed class PJLManager : ILanguageParser
    {

	    private static readonly SiouxSink Sioux = new SiouxSink("PJL", nameof(PJLManager));

        /// <summary>The location inside the config file where all settings related to this language should appear.</summary>
        internal const string CONFIG_XPATH = "languages/languages-config/pjl";

        #region Private Members ...

        /// <summary>
        /// Edition facts reach the analyzer only when profile-for-edit is enabled. Either
        /// collection may be null.
        /// </summary>
        private readonly Dictionary<string, Trie<List<string>, string, PJLEditionFact>> m_classicalPjlEditionFacts;
        private readonly List<PJLEditionFact> m_xcptEditionFacts;

        #endregion Private Members ...

        #region ILanguageParser Members ...

        /// <inheritdoc/>
        public string LanguageName
        {
            get { return "PJL"; }
        }

        /// <inheritdoc/>
        public string LanguageClass
        {
            get { return "PJL"; }
        }

        /// <inheritdoc/>
        public bool IsSupported(LanguageParserProperty property)
        {
            // Any property not listed here falls through to the false below.
            switch (property)
            {
                case LanguageParserProperty.metaPages:
                case LanguageParserProperty.metaCopies:
                case LanguageParserProperty.metaPaper:
                case LanguageParserProperty.metaColor:
                case LanguageParserProperty.metaOrientation:
                case LanguageParserProperty.langAutoDetect:
                case LanguageParserProperty.langBranching:
                case LanguageParserProperty.debugTest:
                case LanguageParserProperty.debugDump:
                    return true;

                case LanguageParserProperty.metaFullText:
                case LanguageParserProperty.jobPreview:
                case LanguageParserProperty.jobProcessing:
                case LanguageParserProperty.jobPartialPrint:
                    return false;
            }

            return false;
        }

        /// <summary>Constructs a PJL language parser object.</summary>
        public PJLManager(Dictionary<string, Trie<List<string>, string, PJLEditionFact>> classicalPjlEditionFacts = null, List<PJLEditionFact> xcptEditionFacts = null)
        {
            m_classicalPjlEditionFacts = classicalPjlEditionFacts;
            m_xcptEditionFacts = xcptEditionFacts;
        }

        /// <inheritdoc/>
        public LanguageParserConfidence AutoDetect(BufferedBinaryStream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            // ok, look at the header signature
            if (stream.PeekByte() == '\x1B')
            {
                // Optional PCL5 'reset-to-default-in-case-of-cancel' escape sequence
                // There can be dozens of bullshits before and after that
                // like <ESC>&l0H (set to single sheet single bin), iso140 language set, courier pitch and height (12.50 cpi), etc...
                // optionally followed by <ESC>E (to soft-switch from hex printing to EBCDIC)
                if (stream.CheckMagic("\x1B%-12345X@PJL"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("\u001BE\x1B%-12345X@PJL"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("\u001BE\x1B(0N\x1B%-12345X@PJL"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("\x1B*o5W"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("\x1B%0B;\x0003\x1B%0A\u001BE\x1B%-12345X@PJL"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
            }
            else
            {
                // Without a leading ESC, prefixes are tested in order. The exact KPDL prefix must
                // come before the shorter "!R!" test.
                if (stream.CheckMagic("!R!SEM6;EXIT;\x1B%-12345X@PJL"))
                {
                    // Kyocera/Mita KPDL Header
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("!R!"))
                {
                    // Any other KPDL header qualifies only if ";EXIT;" followed by a UEL and @PJL
                    // appears within the next 512 bytes. Otherwise detection stays open with
                    // SoFarSoGood.
                    if (stream.FindNext(";EXIT;\x1B%-12345X@PJL", 512) >= 0)
                    {
                        return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                    }
                    return LanguageParserConfidence.SoFarSoGood;
                }
                else if (stream.CheckMagic("@PJL "))
                {
                    //with MS print drivers
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!DOCTYPE xpif SYSTEM \"xpif-v"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
                else if (stream.CheckMagic("*OceJobBegin\r\n"))
                {
                    return LanguageParserConfidence.ItsMineAndOthersAreLiars;
                }
            }

            return LanguageParserConfidence.HonestlyItsNotMine;
        }

        /// <inheritdoc/>
        public bool Analyse(JobDocument document, BufferedBinaryStream stream)
        {
            Contract.NotNull(stream, "stream");

            // Defaults to true when the setting is absent. False disables editing by passing no
            // edition facts to the analyzer.
            var enableEdition = Config.GetBoolean(PJLManager.CONFIG_XPATH + "/profile-for-edit", true);

            var pjlManager = new PJLAnalyzer(document, this,
                enableEdition ? m_classicalPjlEditionFacts : null,
                enableEdition ? m_xcptEditionFacts : null
            );

            // PJL spooling start HERE !!!
            document.MetaSetInt64("$PJL_HEADER_START", stream.Position);

            // Initialize Metadata supplied by XPP_Jsa.dll
            document.MetaSetInt64("$PJL_ENTER_COUNT", 0L);

            // True means no UEL (ESC%-12345X) is expected before the PJL lines, so the UEL check
            // below is skipped.
            bool inArray = false;

            // ok, look at the header signature
            if (stream.PeekByte() != '\x1B')
            {
                if (stream.CheckMagic("!R!"))
                {
                    // Kyocera/Mita KPDL Header
                    document.MetaSetBool("KYOCERA_MITA", true);
                    document.Vendor = "KYOCERA_MITA";

                    if (stream.CheckMagic("!R!SEM6;EXIT;"))
                    {
                        // "!R!SEM6;EXIT;" is 13 bytes, so this seek lands on the UEL that follows
                        // it.
                        stream.Seek(13, SeekOrigin.Current);
                    }
                    else
                    {
                        // Any other KPDL prefix is read as one whole line, which must end in
                        // ";EXIT;".
                        string header = stream.ReadLine();
                        if (!header.EndsWith(";EXIT;", StringComparison.Ordinal))
                        {
                            document.ParseError.AddMessage(true, JobParseErrorCode.CorruptionError, "Invalid KPDL header: EXIT not found!", null, stream.Position, LanguageClass);
                            return false;
                        }
                    }
                }
                else if (stream.CheckMagic("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<!DOCTYPE xpif SYSTEM \"xpif-v"))
                {
                    // XPIF is an XML dialect similar to PJL
                    document.MetaSetBool("XPIF", true);

                    // Look for either a PJL stream or a PostScript file ...
                    using (var ms = new MemoryStream())
                    {
                        int pos;

                        // Offset where the XPIF text starts, passed to ProcessXPIF with the
                        // collected bytes.
                        long rpos = stream.Position;
                        // Each pass copies everything up to the next '<' (searched within 32 KB),
                        // then that '<' itself. The loop stops at a UEL, which is not copied, or
                        // after the 7 bytes of "</xpif>" are copied.
                        while ((pos = stream.FindNext((byte)'<', 32768)) >= 0)
                        {
                            if (stream.CheckMagic("\x1B%-12345X"))
                            {
                                // found it

                                break;
                            }
                            else if (pos > 0)
                            {
                                // got everything between the last occurence of '<' and the next one
                                stream.Copy(pos, ms);
                            }

                            if (stream.CheckMagic("</xpif>"))
                            {
                                stream.Copy(7, ms);
                                break;
                            }
                            else
                            {
                                stream.Copy(1, ms);
                            }
                        }

                        // When nothing was collected, parsing continues with the escape checks
                        // below from the current position.
                        if (ms.Length > 0)
                        {
                            if (!pjlManager.ProcessXPIF(ms, rpos))
                            {
                                return false;
                            }

                            // A PostScript job after the XPIF has no UEL, so the UEL check is
                            // skipped.
                            if (stream.CheckMagic("%!PS-Adobe"))
                            {
                                inArray = true;
                            }
                        }
                    }
                }
                else if (stream.CheckMagic("*OceJobBegin\r\n"))
                {
                    document.MetaSetBool("OCE", true);
                    document.MetaSetBool("OCE_JOB_TICKET", true);

                    // skip job ticket
                    int pos = stream.FindNext("*OceJobData\n", 32768);
                    // "*OceJobData\n" is 12 bytes, so the seek lands just after it. If the marker
                    // is not found, the ticket is not skipped.
                    if (pos > 0)
                    {
                        stream.Seek(pos + 12, SeekOrigin.Current);
                    }
                    // OCE Work Center 4120
                    if (stream.CheckMagic("\x1B%0B"))
                    {
                        document.MetaSetBool("HPGL2_RAW", true);

                        ILanguageParser parser = LanguageFactory.GetParser("PCL5");

                        // Simulate processing as if the stream passed directly as PCL5.
                        document.MetaSetInt64("$PJL_HEADER_END", stream.Position);
                        // Increments the nested-parser entry counter that was initialised to 0
                        // above.
                        document.MetaSetInt64("$PJL_ENTER_COUNT", document.MetaGetInt64("$PJL_ENTER_COUNT", 0L) + 1L);
                        if (!parser.Analyse(document, stream))
                        {
                            // A generic error is added only if the PCL5 parser left none, so its
                            // specific message stays the only one.
                            if (document.ParseError.Count == 0)
                                document.ParseError.AddMessage(true, JobParseErrorCode.SystemError, "Internal error while branching from OceJobTicker to PCL5", null, stream.RealPosition, parser.LanguageClass);
                            return false;
                        }
                        // This path returns without reading any PJL lines, and no footer end is
                        // recorded.
                        return true;
                    }
                }
                else if (stream.CheckMagic("@PJL "))
                {
                    //with MS print drivers
                    inArray = true;
                }
                else
                {
                    // returns false and jump to spooling exit code after pushing an error message !
                    document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "[ESC] code expected ! Does not seem to be a valid PJL stream.", null, stream.RealPosition, LanguageClass);
                    return false;
                }
            }
            // ELSE continue !

            // Optional PCL5 'reset-to-default-in-case-of-cancel' escape sequence
            // There can be dozens of bullshits before and after that
            // like <ESC>&l0H (set to single sheet single bin), iso140 language set, courier pitch and height (12.50 cpi), etc...
            // optionally followed by <ESC>E (to soft-switch from hex printing to EBCDIC)
            if (stream.CheckMagic("\u001BE"))
            {
                // some drivers (HP) insert a PCL 'soft-switch back to ASCII', others (Brother?) are missing it ...
                stream.SkipFast(2);
            }

            // This 4-byte character set selection may follow the 2-byte reset skipped above.
            if (stream.CheckMagic("\x1B(0N"))
            {
                // look like some drivers (HP/Brother?) insert a PCL 'soft-switch to default ISO8859-1' just after the switch to ASCII.
                stream.SkipFast(4);
            }

            if (stream.CheckMagic("\x1B*o5W"))
            {
                // Brother inserts a OutputData command after the correct characters set
                // (ISO 8859-1 useful when printing in french !)

                // Skip the command header (16 bytes)
                stream.SkipFast(16);

                // the dconfig content should be ended by '@PJL JOB' followed by a '\x1B%-12345X' ESC.
                // However, this may be broken by some drivers that add more bullshit to the configuration.
                // For example, a OfficeJet J4500 driver will add a pack of '\x1BES' after the '@PJL JOB'
                // We will scan the next 96KB block to look for the next occurrence of the \x1B ESC byte.
                int len = Math.Min(stream.BufferSize, 96 << 10/*96 KB*/);

                // The search window is capped by both the buffer size and 96 KB (98304 bytes).
                int p = stream.FindNext(27/*'\x1B'*/, len);
                if (p < 0)
                {
                    // No '\x1B' found, maybe their still at another '@' ?
                    p = stream.FindNext(64/*'@'*/, len);
                    if (p < 0)
                    {
                        // Still no '@'. Look for the next ESC byte in the following block.
                        long previousPosition = stream.Position;
                        // The second search covers the window starting len bytes after the
                        // OutputData header, since the first window held neither ESC nor '@'.
                        stream.Seek(0, SeekOrigin.End);

                        // Reposition after the header
                        stream.Seek(previousPosition + len, SeekOrigin.Begin);

                        // Scan forward until the first 27/ESC
                        p = stream.FindNext(27/*'\x1B'*/, len);
                        // On failure, the position is restored to the end of the OutputData header
                        // before the error is reported.
                        if (p < 0)
                        {
                            stream.Seek(previousPosition, SeekOrigin.Begin);
                            document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "Bogus PCL DriverConfiguration command found before PJL job!", null, stream.RealPosition, LanguageClass);
                            return false;
                        }
                    }
                }

                // p is relative to the current position, which on the fallback path is the start
                // of the second window. If no UEL follows, the @PJL check below runs directly at
                // this byte.
                stream.Seek(p, SeekOrigin.Current);

                // because of the possible pack of bullshit inside the in dconfig, the '@@' may actually be missing, so we will only check for the '\x1B%-12345X' signature
                inArray = !stream.CheckMagic("\x1B%-12345X");
            }

            if (stream.CheckMagic("\x1B%0B;\x0003\x1B%0A\u001BE\x1B%-12345X@PJL"))
            {
                // Ricoh inserts a dummy OceJobTicket command after the correct charcters set
                stream.SkipFast(12);
            }

            if (!inArray)
            {
                if (!stream.CheckMagic("\x1B%-12345X"))
                {
                    // returns false and jump to spooling exit code after pushing an error message !
                    document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "[ESC]%-1235X code expected ! Does not seems to be a valid PJL stream.", null, stream.RealPosition, LanguageClass);
                    return false;
                }
                // The UEL is 9 bytes long.
                stream.SkipFast(9);
            }

            if (!stream.CheckMagic("@PJL"))
            {
                // A PostScript start is accepted in place of @PJL. The PJL flag is set only when
                // @PJL is present.
                if (!stream.CheckMagic("%!PS-Adobe"))
                {
                    // returns false and jump to spooling exit code after pushing an error message !
                    document.ParseError.AddMessage(true, JobParseErrorCode.ProtocolError, "'@PJL' command expected ! Does not seem to be a valid PJL stream.", null, stream.RealPosition, LanguageClass);
                    return false;
                }
            }
            else
            {
                document.MetaSetBool(LanguageClass, true);
            }

            // PJL_Init
            bool breakUne = false;
            string line;

            // starts analyzing line by line ...
            while (!stream.IsEof)
            {
                // Offset of the line start, taken before ReadLine advances the stream.
                long linepos = stream.RealPosition;
                line = stream.ReadLine();
                // Stop at end of data, or at an empty line followed by an ESC that is neither a
                // UEL nor a reset. The bytes that follow are page data, not PJL.
                if (line == null || (line.Length == 0 && stream.PeekByte() == /*'\x1B'*/ 0x1B && !stream.CheckMagic("\x1B%-12345X") && !stream.CheckMagic("\u001BE")))
                {
                    break; // not a PJL secure-tag Stream !
                }
                else
                {
                    try
                    {
                        // A false result from the analyzer ends the loop and makes Analyse fail.
                        if (!pjlManager.ProcessLine(line, stream, linepos))
                        {
                            breakUne = true;
                            break;
                        }
                    }
                    catch (Exception e) when (!e.IsFatalError())
                    {
                        // Fatal errors pass through uncaught. Other errors are logged with the
                        // offset and the current line, then rethrown unchanged.
                        Sioux.Warning($"Internal error while parsing PJL spool {stream.Path} before 0x{stream.Position:X}: {e.Message}{Environment.NewLine}Current line: {line}");
                        throw;
                    }
                }
            }                                         // while ici

            // The footer ends wherever the line loop stopped.
            document.MetaSetInt64("$PJL_FOOTER_END", stream.Position);
            return breakUne == false;
        }

        /// <inheritdoc/>
        public Image RenderImage(JobDocument document, BufferedBinaryStream stream, int page, int width, int height, int dpiX, int dpiY, bool keepRatio, bool showMargins, PageRenderingQuality quality)
        {
            throw new NotSupportedException("AWDLanguagePJL::RenderImage not supported!");
        }

        /// <inheritdoc/>
        public void Process(JobDocument document, BufferedBinaryStream stream, JobProcessingProgram program, Stream output)
        {
            Contract.NotNull(stream, "stream");

            // Always output all the bytes between the beginning of the file before the PJL header,
            // and the end of the last logical (probably first) "page" (i.e stream top-level language).

            long before = document.MetaGetInt64("$PJL_HEADER_START", 0L);
            // Any missing offset defaults to 0.
            long after = document.MetaGetInt64("$PJL_HEADER_END", 0L);
            long footerStart = document.MetaGetInt64("$PJL_FOOTER_START", 0L);
            long faterEnd = document.MetaGetInt64("$PJL_FOOTER_END", 0L);

            stream.Seek(before, SeekOrigin.Begin);
            // The header span is [HEADER_START, HEADER_END). The int cast limits each copied span
            // to int.MaxValue bytes.
            stream.Copy((int)(after - before), output);

            // copy first page !
            {
                // Only page 0 is copied, and it goes through its own parser.
                if (document.NbLogicalPages > 0)
                {
                    JobPage page0 = document.GetPage(0);

                    if (page0 != null)
                    {
                        ILanguageParser language = LanguageFactory.GetParser(page0.Parser);

                        if (language == null)
                        {
                            document.ParseError.AddMessage(true, JobParseErrorCode.NotSupportedError, "The spool language '" + page0.Parser + "' is unknown or not supported. Missing plugin or incompatible driver.", null, stream.RealPosition, page0.Parser);
                            throw new Exception("Job processing failure: unable to retrieve the plugin " + page0.Parser + " referenced by the first page !?");
                        }

                        // If the first page's parser were this one, Process would call itself on
                        // the same stream without end.
                        if (language == this)
                        {
                            throw new InvalidOperationException("First Page of PJL Spool File cannot also use PJL as its language!");
                        }

                        language.Process(document, stream, program, output);
                    }
                }
            }

            // The footer span [FOOTER_START, FOOTER_END) is copied after the page.
            stream.Seek(footerStart, SeekOrigin.Begin);
            stream.Copy((int)(faterEnd - footerStart), output);
        }

        /// <inheritdoc/>
        public bool Dump(BufferedBinaryStream stream, TextWriter output)
        {
            var dump = new PJLDisassembler(output);
            return dump.Exec(stream);
        }

        #endregion ILanguageParser Members ...
    }

}
