/*
 * Parses a PCL-XL spool stream token by token and fills a JobDocument with pages, formats, copy
 * count, text and image amounts, colour use and font data for preview. The constructor reads
 * document flags that decide whether colour checks start bypassed and whether font data is
 * processed. Analyse checks an optional embedded prefix and the stream binding line, then loops:
 * data values become attributes on a PCLXLStack, and each operator byte consumes them before the
 * stack is reset. Page operators open and close document pages, colour-related operators call
 * ColorFound, which stops further checks until the next page starts, and font operators feed a
 * PCLXLFontProcessor that Dispose releases. Header and footer stream offsets are stored as
 * document metadata along the way.
 */
using System;
using System.Text;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Fonts;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using Renvolia.Diagnostics;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL
{
    /// <summary>
    /// One analyzer serves one JobDocument; Analyse can succeed once, and Dispose clears the
    /// document, the font processor and the analysis state.
    /// </summary>
    internal sealed class PCLXLAnalyzer : IDisposable
    {
        /// <summary>
        /// Static diagnostic sink shared by all analyzers, used for warnings that do not stop
        /// parsing, such as an operator that throws or an EndPage without a page.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("PCLXL", "PCLXLAnalyzer");

        #region * Constructor *

        /// <summary>
        /// Only reads document metadata here; nothing is parsed until Analyse is called.
        /// </summary>
        public PCLXLAnalyzer(JobDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");

            m_document = document;
            // When the device is forced to black, m_blackForced makes every page start with
            // m_bypassColorCheck set, so no colour detection runs for the job.
            if (document.MetaGetBool("DEVICE_BLACK", false))
            {
                m_blackForced = true;
            }

            // Font handling is switched off up front when preview is disabled in configuration or
            // the document asks for it; VendorUnique can also switch it off later during parsing.
            if (!CanPreview || document.MetaGetBool("SKIP_PREVIEW", false))
            {
                m_skipPreviewData = true;
            }
        }

        #endregion

        #region * Class methods *

        /// <summary>
        /// Every message goes to the document's ParseError list with the "PCL-XL" source; when
        /// debugging is enabled it is also echoed to the debug stream with the position in hex,
        /// e.g. position 4096 prints "at 0x1000".
        /// </summary>
        internal void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
        {
            if (m_document.IsDebugEnabled)
            {
                m_document.DebugStream.WriteLine("# " + (fatal ? "ERROR" : "WARNING") + " " + code.ToString() + " : " + message + " at 0x" + position.ToString("X"));
            }
            m_document.ParseError.AddMessage(fatal, code, message, null, position, "PCL-XL");
        }

        #endregion

        #region * Class properties *

        /// <summary>
        /// Returns true when the configuration is not valid, and otherwise reads the
        /// preview-enabled key, which also defaults to true when absent.
        /// </summary>
        public static bool CanPreview
        {
            get
            {
                if (!Renvolia.Configuration.Config.IsValid) return true;

                return Renvolia.Configuration.Config.GetBoolean("languages/languages-config/pclxl/preview-enabled", true);
            }
        }

        /// <summary>
        /// Set only by a successful Analyse; a failed run leaves it false, so Analyse would parse
        /// again if called again.
        /// </summary>
        public bool IsAnalyzed
        {
            get { return m_analyzed; }
        }

        /// <summary>
        /// Reflects the current value of m_skipPreviewData, which VendorUnique can set during
        /// parsing, so it is final only after Analyse.
        /// </summary>
        public bool HasPreviewData
        {
            get { return !m_skipPreviewData; }
        }

        public JobDocument Document
        {
            get { return m_document; }
        }

        public int DpiX
        {
            get { return m_xDPI; }
        }

        public int DpiY
        {
            get { return m_yDPI; }
        }

        #endregion

        #region * Spool analysis *


        /// <summary>Dédectecte les informations d'un fichier de spool avec ses paramètres d'impression</summary>
        /// <param name="stream">Contenu binaire du spool</param>
        /// <param name="parser">Réference au langage utilisé pour le parsing</param>
        public bool Analyse(BufferedBinaryStream stream, ILanguageParser parser, bool profileSpool)
        {
            // A second call after success returns at once without touching the stream or the
            // document.
            if (m_analyzed) return true;

            int value;

            bool hasErrors = false;
            PCLXLPage page = null;
            PCLXLValue dataValue = null;
            PCLXLStack stack = null;

            // Marks the document as PCL-XL before any validation, so the flag is set even when
            // parsing then fails.
            m_document.MetaSetBool("PCLXL", true);

            m_nbPages = 0;
            // Colour checks start bypassed only when the device is forced to black; BeginPage
            // resets this the same way for every page.
            m_bypassColorCheck = m_blackForced;

            // The header region runs from here to the first BeginPage, whose operator position is
            // stored as $PCLXL_HEADER_END.
            m_document.MetaSetInt64("$PCLXL_HEADER_START", stream.Position);

            // The first byte must be the stream binding id, unless it is the first character of an
            // embedded prefix handled just below.
            value = stream.ReadByte();
            if (value == -1)
            {
                AddMessage(true, JobParseErrorCode.EOFError, "PCL-XL Stream Binding Id expected", stream.RealPosition);
                hasErrors = true;
            }
            else
            {
                if (value == (char)0x21)
                {
                    // Parse String, Data Format and Version a la KPDL
                    if (stream.CheckMagic("R!SIR2;EXIT;"))
                    {
                        // CheckMagic does not consume the sequence, so this seek moves past its 12
                        // bytes and the next byte read is tested as the binding id.
                        stream.Seek(12, System.IO.SeekOrigin.Current);
                        value = stream.ReadByte();

                    }
                    // Parse String, Data Format and Version a la GL/2
                    else
                    {
                        // Looks up to 512 bytes ahead; the offset returned is relative to the
                        // current position, and adding 6 (the length of ";EXIT;") lands on the
                        // byte that follows, which is then read as the binding id.
                        int nextPos = stream.FindNext(";EXIT;) HP", 512);
                        if (nextPos >= 0)
                        {
                            stream.Seek(nextPos + 6, System.IO.SeekOrigin.Current);
                            value = stream.ReadByte();
                        }
                        else
                        {
                            AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid KPDL code embedded in PCL-XL stream!", stream.RealPosition);
                            hasErrors = true;
                            goto EndOfParse;
                        }
                    }
                }

                // The tag map classifies each possible byte value; anything but the binding-id
                // class here is fatal.
                if (PCLXLParser.HP_tagValueMap[value] != (int)PCLXLTag.StreamBindingIDAndTypeByte)
                {
                    AddMessage(true, JobParseErrorCode.ProtocolError, "PCL-XL Stream Binding Id expected", stream.RealPosition);
                    hasErrors = true;
                }
                else
                {
                    // The binding line is text terminated by a line end, so line reading is
                    // enabled just for it and the previous mode is restored afterwards.
                    bool switchMode = stream.BinaryMode;
                    stream.BinaryMode = false; // On est en binary mode, mais on a besoin de lire une ligne
                    m_streamId = stream.ReadLine();
                    stream.BinaryMode = switchMode;

                    // The line is split on semicolons: with a line like ") HP-PCL XL;2;0;Comment
                    // text", elements 1 and 2 give version "2.0" and element 3 gives "Comment
                    // text".
                    string[] elements = m_streamId.Split(';');
                    if (elements.Length >= 3)
                    {
                        m_document.MetaSet("PCLXL_VERSION", elements[1] + "." + elements[2]);
                    }

                    if (elements.Length > 3)
                    {
                        string copy = elements[3];

                        // The "comment " prefix is matched without regard to case and its 8
                        // characters are removed, so "Comment text" is stored as "text".
                        if (copy.ToLower().StartsWith("comment "))
                        {
                            copy = copy.Substring(8);
                        }

                        m_document.MetaSet("PCLXL_COPYRIGHT", copy);

                        if (copy.IndexOf("WINNT-5.", StringComparison.Ordinal) >= 0) m_document.StationOS = OsClass.WinNT5;
                        else if (copy.IndexOf("WINNT-6.", StringComparison.Ordinal) >= 0) m_document.StationOS = OsClass.WinNT6;
                    }

                    // on peut attaquer le contenu PCL-XL. Logiquement on devrait être aligné au mot.
                    dataValue = null;
                    // The stack collects attribute values until the next operator consumes them;
                    // it is shared across the whole loop and reset after each operator.
                    stack = new PCLXLStack(stream);
                    bool session = false;
                    page = new PCLXLPage(this);

                    // This document flag enables the ReadImage colour check, which is skipped
                    // otherwise.
                    bool brotherQ = m_document.MetaGetBool("BROTHERXL2HB", false);

                    // opPosition and realPosition hold where the current token started; every
                    // handled token falls through to NothingTag, which moves them to the start of
                    // the next token, so messages and page offsets point at the operator byte.
                    long opPosition = stream.Position;
                    long realPosition = stream.RealPosition;

                    // On boucle jusqu'à la fin du stream pour décoder les commandes et ceci jusqu'à la fin du stream
                    while ((value = stream.ReadByte()) != -1)
                    {
                        // The tag class picks the handler; operator bytes are then dispatched
                        // again on their raw value inside the OperatorTag case.
                        int valueType = PCLXLParser.HP_tagValueMap[value];
                        switch (valueType)
                        {
                            case (int)PCLXLTag.DataValue:
                                {
                                    // A data value is held until an attribute byte names the slot
                                    // it belongs to; a second data value before that replaces the
                                    // first.
                                    dataValue = stack.ReadValue(value, stream);
                                    goto case (int)PCLXLTag.NothingTag;
                                }
                            case (int)PCLXLTag.AttributeByte:
                                {
                                    // An attribute id with no pending value is fatal, as is
                                    // reaching end of stream before the id byte.
                                    if (dataValue == null)
                                    {
                                        AddMessage(true, JobParseErrorCode.ProtocolError, "AttrUByte found without preceding DataVal", opPosition);
                                        hasErrors = true;
                                        goto EndOfParse;
                                    }
                                    int att = stream.ReadByte();
                                    if (att == -1)
                                    {
                                        AddMessage(true, JobParseErrorCode.EOFError, "Unexpected end of file while parsing AttrUByte", stream.RealPosition);
                                        hasErrors = true;
                                        goto EndOfParse;
                                    }
                                    // The attribute id indexes the stack directly, and the pending
                                    // value is cleared so that the next attribute must be preceded
                                    // by its own value.
                                    stack[att] = dataValue;
                                    dataValue = null;
                                    goto case (int)PCLXLTag.NothingTag;
                                }
                            case (int)PCLXLTag.OperatorTag:
                                {
                                    // Any exception thrown while handling one operator is logged
                                    // as a warning and parsing continues with the next token; the
                                    // stack is still reset below.
                                    try
                                    {
                                        switch (value)
                                        {
                                            // Sessions cannot nest; a second BeginSession before
                                            // EndSession is fatal, while EndSession without an
                                            // open session is accepted.
                                            case (int)PCLXLOperator.BeginSession:
                                                if (session)
                                                {
                                                    AddMessage(true, JobParseErrorCode.LogicalError, "Cannot open two session at the same time", opPosition);
                                                    hasErrors = true;
                                                    goto EndOfParse;
                                                }
                                                BeginSession(stack);
                                                session = true;
                                                break;
                                            case (int)PCLXLOperator.EndSession:
                                                EndSession(stack);
                                                session = false;
                                                break;
                                            case (int)PCLXLOperator.BeginPage:
                                                if (!session)
                                                {
                                                    AddMessage(true, JobParseErrorCode.LogicalError, "Cannot begin a new page without opening a session first", opPosition);
                                                    hasErrors = true;
                                                    goto EndOfParse;
                                                }
                                                // Work done for the first page only: the end of the
                                                // header is recorded, and when profiling, the duplex
                                                // fact is true if either of attribute slots 52 or 53
                                                // is set.
                                                if (m_nbPages == 0)
                                                {
                                                    m_document.MetaSetInt64("$PCLXL_HEADER_END", opPosition);
                                                    if (profileSpool)
                                                    {
                                                        m_document.MetaSetBool("fact.HasPCL-XLDuplexInfos",
                                                                               stack[53] != null ||
                                                                               stack[52] != null);
                                                    }
                                                }

                                                // Per-page counters are cleared after BeginPage so
                                                // that Text and BeginImage accumulate only into the
                                                // current page until EndPage reads them.
                                                page.BeginPage(stack);
                                                page.m_surfImages = 0;
                                                page.m_textLength = 0;

                                                // The tray is taken from the first page that names
                                                // one and is never overwritten, whereas the paper
                                                // type below is replaced on every page that names
                                                // one, so the last one wins.
                                                if (page.m_inputtray != null && String.IsNullOrEmpty(m_document.Tray))
                                                {
                                                    m_document.Tray = page.m_inputtray.ToUpper();
                                                }

                                                if (page.m_mediatype != null)
                                                {
                                                    m_document.Paper = page.m_mediatype.ToUpper();
                                                }

                                                PageFormat format;
                                                // A custom media size builds the format from the
                                                // centimetre dimensions; a named size uses its name
                                                // and the landscape flag.
                                                if (page.IsCustomMediaSize)
                                                {
                                                    format = PageFormat.FromSize(page.MediaSize, page.CmWidth, page.CmHeight);
                                                }
                                                else
                                                {
                                                    format = PageFormat.FromName(page.MediaSize, page.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait);
                                                }

                                                // On prend en compte le format de la première page pour le tout
                                                if (m_document.NbLogicalPages == 0)
                                                {
                                                    // These values are written only while no logical
                                                    // page exists yet, i.e. before StartNewPage for the
                                                    // first page, so the first page's format becomes the
                                                    // document default.
                                                    m_document.MetaSetString("MEDIA", page.MediaSize);

                                                    if (page.IsLandscape)
                                                    {
                                                        m_document.MetaSetBool("LANDSCAPE", true);
                                                    }

                                                    m_document.DefaultFormat = format;
                                                }

                                                // Creates the document page that CurrentPage then
                                                // refers to; the offsets set next tie it to this
                                                // BeginPage operator and to the start of its
                                                // attribute list.
                                                m_document.StartNewPage(parser.LanguageClass, format, m_xDPI, m_yDPI);
                                                m_document.CurrentPage.PosStart = opPosition;
                                                m_document.CurrentPage.RealStartPosition = realPosition;
                                                m_document.CurrentPage.BeginPageStackStart = stack.RealStartPosition;
                                                m_document.CurrentPage.CreateReason = "PCLXL-BeginPage";
                                                // Colour detection restarts on each page unless the
                                                // device is forced to black, so a colour found on
                                                // one page does not hide colour on later pages.
                                                m_bypassColorCheck = m_blackForced;
                                                m_nbPages++;

                                                break;
                                            case (int)PCLXLOperator.EndPage:
                                                page.EndPage(stack);

                                                // The page surface in square centimetres, e.g. 21 x
                                                // 29.7 = 623.7; a zero surface keeps this page's
                                                // image area out of the totals and skips the ratio
                                                // below.
                                                double surf = page.m_cmWidth * page.m_cmHeight;

                                                if (surf > 0)
                                                {
                                                    m_document.ImagesSurface += page.m_surfImages;
                                                }

                                                if (page.m_textLength > 0)
                                                {
                                                    m_document.TextLength += page.m_textLength;
                                                }

                                                // An EndPage with no open page still gets a document
                                                // page, created as A4 and marked with its own
                                                // reason, so that the offsets and counts below have
                                                // a page to go on.
                                                if (m_document.CurrentPage == null)
                                                {
                                                    m_document.StartNewPage(parser.LanguageClass, PageFormat.A4, m_xDPI, m_yDPI);
                                                    m_document.CurrentPage.CreateReason = "PCLXL-HPMissingPageBig";
                                                    Sioux.Warning("Invalid PCL-XL spool file '" + stream.Path + "' at 0x" + stream.RealPosition.ToString("X") + " : BeginPage command missing! This job will *NOT* be printed properly by the device!!!");
                                                    m_bypassColorCheck = m_blackForced;
                                                }

                                                m_document.CurrentPage.PosEnd = stream.Position;
                                                m_document.CurrentPage.EndPageStackStart = stack.RealStartPosition;
                                                m_document.CurrentPage.RealEndPosition = realPosition;

                                                // Once the copies fact has been set true it is not
                                                // rechecked; while it is false, each EndPage
                                                // recomputes it from attribute slot 49.
                                                if (profileSpool && !m_document.MetaGetBool("fact.HasPCL-XLCopiesInfos", false))
                                                {
                                                    m_document.MetaSet("fact.HasPCL-XLCopiesInfos", stack[49] != null);
                                                }

                                                // The document keeps the largest copy count above 1
                                                // seen on any page; pages with one copy leave it
                                                // unchanged.
                                                if (page.m_nbCopies > 1 && m_document.NbCopies < page.m_nbCopies)
                                                {
                                                    m_document.NbCopies = page.m_nbCopies;
                                                }

                                                // Stores the share of the page covered by images:
                                                // with 62.37 cm² of images on a 623.7 cm² page the
                                                // ratio is 0.1.
                                                if (surf > 0) m_document.CurrentPage.ImagesSurface = (page.m_surfImages / surf);
                                                m_document.CurrentPage.TextLength = page.m_textLength;
                                                m_document.CurrentPage.ParserParams = page.Serialize();

                                                // Rewritten at each EndPage, so after parsing it
                                                // holds the position just after the last page.
                                                m_document.MetaSetInt64("$PCLXL_FOOTER_START", stream.Position);

                                                break;
                                            case (int)PCLXLOperator.VendorUnique:
                                                {
                                                    // After the vendor operator is handled, a positive
                                                    // value in attribute slot 146 is skipped forward in
                                                    // the stream by that many bytes.
                                                    VendorUnique(stack);
                                                    PCLXLValue cmt = stack[146];
                                                    if (cmt != null && cmt.x > 0)
                                                    {
                                                        stream.Seek(cmt.x, System.IO.SeekOrigin.Current);
                                                    }
                                                    break;
                                                }
                                            case (int)PCLXLOperator.BeginFontHeader:
                                                BeginFontHeader(stack);
                                                break;
                                            case (int)PCLXLOperator.ReadFontHeader:
                                                ReadFontHeader(stack);
                                                break;
                                            case (int)PCLXLOperator.EndFontHeader:
                                                EndFontHeader(stack);
                                                break;
                                            case (int)PCLXLOperator.BeginChar:
                                                BeginChar(stack);
                                                break;
                                            case (int)PCLXLOperator.ReadChar:
                                                ReadChar(stack);
                                                break;
                                            case (int)PCLXLOperator.EndChar:
                                                EndChar(stack);
                                                break;
                                            case (int)PCLXLOperator.RemoveFont:
                                                RemoveFont(stack);
                                                break;
                                            // Check commands
                                            case (int)PCLXLOperator.SetBrushSource:
                                                // Uses attribute 11 when present; otherwise
                                                // attribute 14 is used only when it has at least
                                                // three components, taken as red, green and blue.
                                                if (!m_bypassColorCheck)
                                                {
                                                    PCLXLValue c = stack.GetValue(11);
                                                    if (c == null)
                                                    {
                                                        c = stack.GetValue(14);
                                                        if (c != null && c.Count < 3)
                                                        {
                                                            c = null;
                                                        }
                                                    }
                                                    if (c != null)
                                                    {
                                                        int red = (int)c[0];
                                                        int green = (int)c[1];
                                                        int blue = (int)c[2];
                                                        if (!KTL.ColorIsGray(red, green, blue))
                                                        {
                                                            ColorFound("SetBrushSource");
                                                        }
                                                    }
                                                }
                                                break;
                                            case (int)PCLXLOperator.SetColorSpace:
                                                // Attribute 3 with value 2 marks the document as
                                                // ColorAuto, which BeginImage also requires; the
                                                // table in attribute 6 is then read as byte triples
                                                // and the scan stops at the first non-gray entry.
                                                if (!m_bypassColorCheck)
                                                {
                                                    PCLXLValue cs = stack.GetValue(3);
                                                    if (cs.x == 2)
                                                    {
                                                        m_document.ColorAuto = true;

                                                        PCLXLValue data = stack.GetValue(6);
                                                        if (data != null)
                                                        {
                                                            bool isColor = false;
                                                            for (int datai = 0; !isColor && datai < data.Count; datai += 3)
                                                            {
                                                                int red = data.GetByteAt(datai);
                                                                int green = data.GetByteAt(datai + 1);
                                                                int blue = data.GetByteAt(datai + 2);
                                                                if (!KTL.ColorIsGray(red, green, blue))
                                                                {
                                                                    isColor = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (isColor)
                                                            {
                                                                ColorFound("SetColorSpace");
                                                            }
                                                        }
                                                    }
                                                }
                                                break;
                                            case (int)PCLXLOperator.Text:
                                                {
                                                    // The text length grows by the element count of
                                                    // attribute 171, added to the current page's
                                                    // counter.
                                                    PCLXLValue str = stack.GetValue(171);
                                                    if (str != null) page.m_textLength += str.Count;
                                                    break;
                                                }
                                            case (int)PCLXLOperator.BeginImage:
                                                {
                                                    // The image size from attribute 103 is in device
                                                    // pixels and becomes centimetres through the session
                                                    // DPI: 600 x 300 pixels at 600 dpi gives 2.54 x 1.27
                                                    // cm, adding about 3.23 cm² to the page.
                                                    PCLXLValue isize = stack.GetValue(103);
                                                    double iwidth = (isize.x * 2.54) / m_xDPI;
                                                    double iheight = (isize.y * 2.54) / m_yDPI;
                                                    page.m_surfImages += (iwidth * iheight);

                                                    if (!m_bypassColorCheck)
                                                    {
                                                        // An image counts as colour only when attribute 100
                                                        // is 0, attribute 98 is 2 and SetColorSpace has
                                                        // already set ColorAuto.
                                                        PCLXLValue mapping = stack.GetValue(100);
                                                        PCLXLValue color = stack.GetValue(98);
                                                        if (mapping != null && mapping.x == 0 && color != null && color.x == 2 && m_document.ColorAuto)
                                                        {
                                                            ColorFound("BeginImageRgb");
                                                        }
                                                    }
                                                    break;
                                                }
                                            case (int)PCLXLOperator.ReadImage:
                                                if (!m_bypassColorCheck)
                                                {
                                                    // Only when the document flag read before the loop
                                                    // is set, a positive value in attribute 129 marks
                                                    // the page as colour.
                                                    if (brotherQ)
                                                    {
                                                        PCLXLValue raster = stack.GetValue(129);
                                                        if (raster != null && raster.x > 0)
                                                        {
                                                            ColorFound("BeginImage");
                                                        }
                                                    }
                                                }
                                                break;
                                        }

                                        // MaybeEmpty starts on the page and is cleared by the
                                        // first operator that may print; once false it stays false
                                        // for that page.
                                        if (m_document.CurrentPage != null)
                                        {
                                            m_document.CurrentPage.MaybeEmpty &= !CommandPrintsSomething(value);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The operator name comes from the operator map and the
                                        // position from the start of the operator byte.
                                        Sioux.Warning("PCLXL command " + PCLXLParser.HP_OpValueMap[value] + " failure at 0x" + KTL.Hex(opPosition) + ": " + ex.Message);
                                    }

                                    // Attributes are consumed by the operator that follows them,
                                    // so the stack is emptied whether or not handling succeeded.
                                    stack.Reset();
                                    goto case (int)PCLXLTag.NothingTag;
                                }
                            case (int)PCLXLTag.EmbeddedData1Byte:
                                {
                                    // One length byte, 0 to 255, then that many bytes of payload
                                    // are skipped without being read.
                                    int length = stream.ReadByte();
                                    if (length == -1)
                                    {
                                        AddMessage(true, JobParseErrorCode.EOFError, "Unexpected end of file while parsing embedded data length", stream.RealPosition);
                                        hasErrors = true;
                                        goto EndOfParse;
                                    }
                                    stream.SkipFast(length);
                                    goto case (int)PCLXLTag.NothingTag;
                                }
                            case (int)PCLXLTag.EmbeddedData4Byte:
                                {
                                    // The four-byte length is cast to int, so values above
                                    // int.MaxValue come out negative and stop parsing as a
                                    // protocol error.
                                    int length = (int)stream.ReadDWord();
                                    if (length < 0)
                                    {
                                        AddMessage(true, JobParseErrorCode.ProtocolError, "Invalid embedded data length", opPosition);
                                        hasErrors = true;
                                        goto EndOfParse;
                                    }
                                    stream.SkipFast(length);
                                    goto case (int)PCLXLTag.NothingTag;
                                }
                            case (int)PCLXLTag.StreamBindingIDAndTypeByte:
                                AddMessage(true, JobParseErrorCode.LogicalError, "There can be only one Stream Binding ID per document!", opPosition);
                                hasErrors = true;
                                goto EndOfParse;
                            case (int)PCLXLTag.TagPrefix: // Escape
                                // The escape byte must be followed by this exact 8-byte sequence,
                                // which is then skipped and parsing ends with no error, leaving
                                // the rest of the stream to other parsers.
                                if (!stream.CheckMagic("%-12345X"))
                                {
                                    AddMessage(true, JobParseErrorCode.LogicalError, "PCL-XL can only be escaped by the (ESC)%-12345X sequence", opPosition);
                                    hasErrors = true;
                                    goto EndOfParse;
                                }
                                stream.SkipFast(8);
                                goto EndOfParse;
                            default:
                                // An unknown tag class records the end position and stops parsing
                                // as a protocol error.
                                m_posEnd = stream.Position;
                                AddMessage(true, JobParseErrorCode.ProtocolError, "PCL-XL unexpected tag 0x" + value.ToString("X") + " found", opPosition);
                                hasErrors = true;
                                goto EndOfParse;
                            case (int)PCLXLTag.NothingTag:
                                // Reached after every token that was handled, and also for bytes
                                // of this class, which are otherwise ignored.
                                opPosition = stream.Position;
                                realPosition = stream.RealPosition;
                                break;
                        }
                    }
                }
            }

            // Every exit, with or without errors, passes here so that the stack and page are
            // released and the end offsets are recorded.
            EndOfParse:

            if (stack != null)
            {
                stack.Reset();
            }

            if (page != null)
            {
                page.Dispose();
            }

            // The footer region runs from the last $PCLXL_FOOTER_START to this position, where
            // parsing stopped.
            m_document.MetaSetInt64("$PCLXL_FOOTER_END", stream.Position);

            m_posEnd = stream.Position;

            // On error the method returns false before m_analyzed is set, so the metadata and
            // pages written so far stay in the document.
            if (hasErrors)
            {
                return false;
            }

            m_analyzed = true;
            return true;

        }

        #endregion

        #region * Command parsing helpers *


        /// <summary>
        /// Operators listed here set up state without marking the page; any other operator,
        /// including unlisted ones, counts as possibly printing and clears MaybeEmpty.
        /// </summary>
        public bool CommandPrintsSomething(int command)
        {
            switch ((PCLXLOperator)command)
            {
                case PCLXLOperator.BeginPage:
                case PCLXLOperator.EndPage:
                case PCLXLOperator.SetColorTreatment:
                case PCLXLOperator.SetClipReplace:
                case PCLXLOperator.SetColorSpace:
                case PCLXLOperator.SetHalftoneMethod:
                case PCLXLOperator.SetPageOrigin:
                case PCLXLOperator.SetPageScale:
                case PCLXLOperator.SetPenSource:
                case PCLXLOperator.SetROP:
                case PCLXLOperator.SetSourceTxMode:
                case PCLXLOperator.SetNeutralAxids:
                    return false; // these commands can never leave ink on a page
                default:
                    return true;  // maybe
            }
        }

        #endregion

        #region * IDisposable *

        /// <summary>
        /// Public disposal releases the font processor and clears state, and no finalizer run is
        /// needed afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The font processor is disposed only on explicit disposal; references and counters are
        /// cleared in every case, so afterwards IsAnalyzed is false and Document is null.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_fontProcessor != null)
                {
                    m_fontProcessor.Dispose();
                }
            }

            // Cleared after disposal so that the FontProcessor property returns null rather than a
            // disposed instance.
            m_fontProcessor = null;
            m_document = null;
            m_streamId = null;

            m_analyzed = false;
            m_nbPages = 0;
        }
        #endregion

        #region * Anciennement Statics (variables de classe en C#) *

        /// <summary>Instance du font processor PCL-XL</summary>
        private PCLXLFontProcessor m_fontProcessor = new PCLXLFontProcessor();

        /// <summary>
        /// Gives access to the font data collected by the font operators during Analyse; it holds
        /// nothing when preview data was skipped.
        /// </summary>
        internal PCLXLFontProcessor FontProcessor
        {
            get
            {
                return m_fontProcessor;
            }
        }

        #endregion

        #region * Internal parsing routines *

        /// <summary>
        /// Reads the resolution pair from attribute 137; a missing attribute or a zero or negative
        /// component keeps the previous value, which is 600 at the start.
        /// </summary>
        private bool BeginSession(PCLXLStack stack)
        {
            PCLXLValue xy = stack.GetValue(137);
            if (xy == null) return true;

            int xDpi = (int)xy.x;
            int yDpi = (int)xy.y;
            if (xDpi > 0) m_xDPI = xDpi;
            if (yDpi > 0) m_yDPI = yDpi;
            return true;
        }

        private bool EndSession(PCLXLStack stack)
        {
            return true;
        }

        private bool OpenDataSource(PCLXLStack stack)
        {
            PCLXLValue x = stack.GetValue(130);
            m_isLowEndian = x.x == 1;
            return true;
        }

        /// <summary>
        /// True when font data must not be processed; the font operators then return early, while
        /// the read operators still skip their embedded data to keep the stream in step.
        /// </summary>
        private bool m_skipPreviewData;

        /// <summary>
        /// Does nothing once colour has been found on the page or colour checks are bypassed, so
        /// the preview check in attribute 145 is also skipped in that case.
        /// </summary>
        private void VendorUnique(PCLXLStack stack)
        {
            if (m_bypassColorCheck)
            {
                return;
            }
            // A value of 4 in attribute 151 marks the page as colour.
            PCLXLValue stripMode = stack.GetValue(151);
            if (stripMode != null && stripMode.x == 4)
            {
                ColorFound("StripColorMode");
            }

            // VutBypassPreview detection
            PCLXLValue bypassPreview = stack.GetValue(145);
            // A match here turns off font handling for the rest of the stream, not only for the
            // current page.
            if (bypassPreview != null && bypassPreview.x == 0x68706000)
            {
                m_skipPreviewData = true;
            }
        }

        /// <summary>
        /// Starts a font download: reads the name from attribute 168 and the format from 169, then
        /// hands both to the font processor, which receives the header body through ReadFontHeader.
        /// </summary>
        private void BeginFontHeader(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                return;
            }
            //t	FontName	String	Name of Font
            //y	Format	UByte	Type of Font Encoding
            PCLXLValue name = stack.GetValue(168);
            PCLXLValue format = stack.GetValue(169);
            string fontName = name.Text;

            // A font whose name ends with this suffix marks the document as watermarked, but only
            // when the document vendor matches the value tested.
            if (fontName.EndsWith("HP_WM", StringComparison.Ordinal) && m_document.Vendor == "HP")
            {
                m_document.Watermark = true;
                m_document.MetaSetBool("$HP_WATERMARK_FONTNAME", true);
            }

            m_fontProcessor.BeginFontHeader(fontName, (int)format.x);
        }

        /// <summary>
        /// Embedded data must be consumed whether or not it is used, otherwise the main loop would
        /// read the payload bytes as tags.
        /// </summary>
        private void ReadFontHeader(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                stack.SkipEmbeddedData();
                return;
            }

            // The slice of embedded data that follows the operator is passed as is to the font
            // processor, which assembles the header until EndFontHeader.
            Slice data = stack.ReadEmbeddedData();
            m_fontProcessor.ReadFontHeader(data);
        }

        /// <summary>
        /// Closes the header started by BeginFontHeader in the font processor.
        /// </summary>
        private void EndFontHeader(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                return;
            }

            m_fontProcessor.EndFontHeader();
        }

        /// <summary>
        /// Opens glyph loading for the font named in attribute 168; glyphs then arrive through
        /// ReadChar until EndChar.
        /// </summary>
        private void BeginChar(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                return;
            }
            //t	FontName	String	Font Name
            PCLXLValue name = stack.GetValue(168);
            m_fontProcessor.BeginChar(name.Text);
        }

        /// <summary>
        /// Reads the glyph index from attribute 162 and the embedded glyph data that follows the
        /// operator.
        /// </summary>
        private void ReadChar(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                stack.SkipEmbeddedData();
                return;
            }
            //y	GlyphId	UByte	Index	Specifies the index of the glyph requested
            PCLXLValue index = stack.GetValue(162);

            Slice data = stack.ReadEmbeddedData();
            // A missing data block is recorded as a fatal message, but the method returns
            // normally, so Analyse keeps parsing.
            if (data.IsNull)
            {
                AddMessage(true, JobParseErrorCode.ProtocolError, "ReadChar error: expected embedded data bloc not found!", stack.Position);
                return;
            }
            // The stack position is passed along so the font processor can relate the glyph to its
            // place in the stream.
            m_fontProcessor.ReadChar((int)index.x, data, stack.Position);
        }

        /// <summary>
        /// Closes the glyph sequence opened by BeginChar in the font processor.
        /// </summary>
        private void EndChar(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                return;
            }

            m_fontProcessor.EndChar();
        }

        /// <summary>
        /// Tells the font processor that the font named in attribute 168 has been removed from the
        /// stream.
        /// </summary>
        private void RemoveFont(PCLXLStack stack)
        {
            if (m_skipPreviewData)
            {
                return;
            }
            //t	FontName	String	Name of Font
            PCLXLValue name = stack.GetValue(168);
            m_fontProcessor.RemoveFont(name.Text);
        }

        /// <summary>
        /// Records the first colour reason for the current page and stops further checks until the
        /// next BeginPage resets m_bypassColorCheck; the document-level flag is set even when no
        /// page is open.
        /// </summary>
        private void ColorFound(string reason)
        {
            // on arrête de chercher ailleurs
            m_bypassColorCheck = true;

            m_document.ColorFound = true;
            if (m_document.CurrentPage != null)
            {
                m_document.CurrentPage.ColorFound = true;
                m_document.CurrentPage.ColorReason = reason;
            }
        }

        #endregion

        #region * Internal data *

        private const int DEFAULT_BUFFER_SIZE = 131072;

        /// <summary>
        /// Target of all results; set by the constructor and cleared by Dispose.
        /// </summary>
        private JobDocument m_document;                 // Document qu'on doit remplir

        private string m_streamId = string.Empty;   // Bindind Id du stream tel que trouvé au début du stream
        private int m_nbPages;                      // Nombre de pages dans le document
        /// <summary>
        /// Stream position where the last Analyse run stopped, set on every exit.
        /// </summary>
        private long m_posEnd;                      // Position du binding ID de fges (flags End-Of-File)

        /// <summary>
        /// Both resolutions convert image sizes from pixels to centimetres and are passed to every
        /// new page; BeginSession replaces them only with positive values.
        /// </summary>
        private int m_xDPI = 600;                   // Valeur par défaut met à jour par le BeginSession
        private int m_yDPI = 600;                   // Valeur par défaut met à jour par le BeginSession

        private bool m_isLowEndian;

        // Simple check-out
        private bool m_bypassColorCheck;
        /// <summary>
        /// Set once in the constructor from the device flag; copied into m_bypassColorCheck at the
        /// start of analysis and at each new page.
        /// </summary>
        private bool m_blackForced;

        // Toujours à la fin
        private bool m_analyzed;

        #endregion
    }
}
