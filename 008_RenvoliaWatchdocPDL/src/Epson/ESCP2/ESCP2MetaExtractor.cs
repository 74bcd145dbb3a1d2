/*
 * Walks an ESC-P2/ESCPAGE stream through the ESCP2Parser callbacks and records job metadata on the
 * JobDocument given to the constructor. One in-page flag tracks page boundaries. The first
 * page-producing command, text run or in-page ESCPAGE operator seen outside a page opens a new
 * page, and a form feed or stop_job block closes it. Color detection is per page and resets
 * whenever a page opens; it is off entirely when the document already carried DEVICE_BLACK at
 * Start. EJL lines supply user, station, copies, duplex and paper, and also set format,
 * orientation and resolution fields that later pages use. An EN LA line can hand the rest of the
 * stream to a PostScript or PCL-XL parser.
 */
namespace Renvolia.Watchdoc.PDL.Epson.ESCP2
{
	using System;

	using Renvolia.Diagnostics;
	using Renvolia.IO;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Watchdoc.PDL.Epson.ESCP2.Parse;
	using Watchdoc.PDL.Epson.ESCPage;

	/// <summary>Parser ESC-P2/ESCPAGE utilisé pour l'extraction des méta infos du document</summary>
	internal sealed class ESCP2MetaExtractor : ESCP2Parser
	{
		// Champs...
		private JobDocument m_document;
		/// <summary>
		/// True from a page-opening event until a form feed or stop_job, so that repeated opening
		/// commands do not create extra pages.
		/// </summary>
		private bool m_isInPage;
		/// <summary>
		/// Set only by EN LA=ESC/PAGE-COLOR. It enables the ColorRaster, ColorDataBlock and
		/// SetGlyphColor checks in CommandESCPage.
		/// </summary>
		private bool m_colorForced;
		/// <summary>
		/// Per-page latch so ColorFound is not repeated within a page; it is cleared each time a
		/// page opens or a stop_job is seen.
		/// </summary>
		private bool m_colorFound;
		/// <summary>
		/// Taken from the DEVICE_BLACK meta in Start; while true, no command marks the job as
		/// color.
		/// </summary>
		private bool m_blackForced;
		/// <summary>
		/// Set only from the EJL RS value and zero until one is seen. These fields are used for
		/// pages opened by text or ESCPAGE, whereas cursor, graphic and spacing commands use the
		/// document defaults.
		/// </summary>
		private int m_XDPI;
		private int m_YDPI;
		/// <summary>
		/// Adds up text characters and is copied to the page at form feed. It is reset only when
		/// Spacing opens a page.
		/// </summary>
		private int m_textLength;
		/// <summary>
		/// Set by EJL PS or a page_format block, and combined with m_landscape to build the format
		/// of later pages.
		/// </summary>
		private string m_format;
		private bool m_landscape;

		private static readonly SiouxSink Sioux = new SiouxSink("EPSON", "ESCP2MetaExtractor");

		public ESCP2MetaExtractor(JobDocument document)
		{
			m_document = document;
		}

		/// <summary>
		/// Every parser message goes into the document's ParseError list, tagged with the ESCP2
		/// source.
		/// </summary>
		public override void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			m_document.ParseError.AddMessage(fatal, code, message, null, position, "ESCP2");
		}

		/// <summary>
		/// Records the offset where the ESC-P2 data starts and marks the job as ESC-P2 before any
		/// command is seen.
		/// </summary>
		public override bool Start(BufferedBinaryStream stream)
		{
			m_document.MetaSetBool("ESCP2", true);
			m_document.MetaSetInt64("$ESCP2_HEADER_START", stream.Position);
			m_isInPage = false;
			if (m_document.MetaGetBool("DEVICE_BLACK", false))
			{
				m_blackForced = true;
			}
			return true;
		}

		/// <summary>
		/// Records the stream offset at the end of parsing as the footer end.
		/// </summary>
		public override bool End(BufferedBinaryStream stream)
		{
			m_document.MetaSetInt64("$ESCP2_FOOTER_END", stream.Position);
			return true;
		}

		/// <summary>
		/// The color tests inspect one data byte: the first byte for RasterColor and the second for
		/// InkColor2. Any value other than 0, 5 or 6 marks color; for example data[0]=3 marks
		/// color, while 5 does not.
		/// </summary>
		protected override bool CommandESCP2(BufferedBinaryStream stream, ESCP2Operator command, byte[] data, long position)
		{
			switch(command)
			{
				case ESCP2Operator.RasterColor:
				{
					if (!m_colorFound && !m_blackForced && data != null && data.Length > 0)
					{
						int a = data[0];
						if (a > 0 && a != 5 && a != 6) ColorFound("RasterColor");
					}
					break;
				}

				case ESCP2Operator.InkColor2:
				{
					if (!m_colorFound && !m_blackForced && data != null && data.Length > 1)
					{
						int a = data[1];
						if (a > 0 && a != 5 && a != 6) ColorFound("InkColor2");

					}
					break;
				}

				// AdvanceCursor, GraphicMode and Spacing open pages with the document defaults
				// rather than the EJL fields. They return true without calling the base handler.
				case ESCP2Operator.AdvanceCursor:
				{
					if (!m_isInPage)
					{
						m_document.StartNewPage("EPSON", m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
						m_document.CurrentPage.CreateReason = "ESCP2-AdvanceCursor";
						m_document.CurrentPage.PosStart = position;
						m_isInPage = true;
						m_colorFound = false;
					}
					return true;
				}

				case ESCP2Operator.GraphicMode:
				{
					if (!m_isInPage)
					{
						m_document.StartNewPage("EPSON", m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
						m_document.CurrentPage.CreateReason = "ESCP-GraphicMode";
						m_document.CurrentPage.PosStart = position;
						m_isInPage = true;
						m_colorFound = false;
					}
					return true;
				}

				case ESCP2Operator.Spacing:
				{
					if (!m_isInPage)
					{
						m_document.StartNewPage("EPSON", m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
						m_document.CurrentPage.PosStart = position;
						m_document.CurrentPage.CreateReason = "ESCP2-Spacing";
						m_textLength = 0;
						m_isInPage = true;
						m_colorFound = false;
					}
					return true;
				}

				// ESC/P-R data is refused with a fatal protocol error, and false is returned.
				case ESCP2Operator.RemoteEnter:
				{
					AddMessage(true, JobParseErrorCode.ProtocolError, "ESC/P-R spool format is not supported", position);
					return false;
				}
			}

			// All other commands go to the base parser.
			return base.CommandESCP2(stream, command, data, position);
		}

		/// <summary>
		/// A form feed closes the open page, stamping its end offset and the accumulated text
		/// length; a form feed outside a page only returns true.
		/// </summary>
		public override bool Special(BufferedBinaryStream stream, int command, long position)
		{
			switch(command)
			{
				case 0x0C: // formfeed
				{
					if (m_isInPage)
					{
						if (m_document.CurrentPage != null)
						{
							m_document.CurrentPage.PosEnd = position;
							m_document.CurrentPage.TextLength = m_textLength;
						}
						m_isInPage = false;
					}
					return true;
				}
			}

			return base.Special(stream, command, position);
		}

		/// <summary>
		/// Non-empty text opens a page from the EJL format, orientation and DPI if none is open,
		/// then adds to the text count.
		/// </summary>
		public override bool Text(char[] buffer, int count, long position)
		{
			if (count > 0)
			{
				if (!m_isInPage)
				{
					m_document.StartNewPage("EPSON", PageFormat.FromName(m_format, m_landscape ? PageOrientation.Landscape : PageOrientation.Portrait), m_XDPI, m_YDPI);
					m_document.CurrentPage.PosStart = position;
					m_document.CurrentPage.CreateReason = "ESCP2-Text";
					m_isInPage = true;
					m_colorFound = false;
				}
				m_textLength += count;
			}
			return base.Text(buffer, count, position);
		}

		/// <summary>
		/// Sets the flag on the whole document and on the current page; the reason is stored only
		/// on the page.
		/// </summary>
		private void ColorFound(string reason)
		{
			m_colorFound = true;
			m_document.ColorFound = true;
			if (m_document.CurrentPage != null)
			{
				m_document.CurrentPage.ColorFound = true;
				m_document.CurrentPage.ColorReason = reason;
			}
		}

		/// <summary>
		/// A ColorRasterPages03 block has its byte count in values[0] followed by a payload whose
		/// first two bytes are a tag. This method reads or skips the whole payload itself.
		/// </summary>
		protected override bool CommandESCPage(ESCPageOperator command, DoubleStack values, BufferedBinaryStream stream)
		{
			switch(command)
			{
				case ESCPageOperator.ColorRasterPages03:
				{
					int bytes = values.GetInt(0);

					// A block shorter than the two-byte tag is skipped whole.
					if (bytes >= 2)
					{
						int b1 = stream.ReadByte();
						int b2 = stream.ReadByte();

						// stop_job closes the page at the position just after its tag.
						if (b1 == 0x47 /* G */ && b2 == 0x00)
						{ // stop_job
							if (m_document.CurrentPage != null)
							{
								m_document.CurrentPage.PosEnd = stream.Position;
							}
							m_isInPage = false;
							m_colorFound = false;
						}
						else if (b1 == 0x42 /* B */ && b2 == 0x00 && bytes == 16)
						{ // set_job_mode
							// A job mode is read only from a 16-byte block, that is 14 bytes after
							// the tag. Byte 6 equal to 1 sets duplex and byte 3 equal to 1 sets
							// economy mode; neither is ever cleared here.
							byte[] job_mode = stream.ReadBuffer(bytes - 2);
							if (job_mode.Length == 14)
							{
								if (job_mode[6] == 0x01) m_document.Duplex = true;
								if (job_mode[3] == 0x01) m_document.EconoMode = true;
							}
						}
						else if (b1 == 0x46 /* F */ && b2 == 0x00)
						{ // page_format
							// The first payload byte selects the format: 14 gives A4, and an
							// unknown code such as 20 with m_format "A4" gives "C_A4". A new page
							// always opens here, even while a page is already open. Color is
							// marked when a 36-byte block has zero at payload index 29.
							byte[] format = stream.ReadBuffer(bytes - 2);
							// remplacer la valeur par défaut par la valeur paramétrée...
							switch(format.Length > 0 ? format[0] : -1)
							{
								case 13: m_format = "A3"; break;
								case 14: m_format = "A4"; break;
								case 15: m_format = "A5"; break;
								case 30: m_format = "LETTER"; break;
								default: m_format = "C_" + m_format; break;
							}
							m_isInPage = true;
							m_document.StartNewPage("EPSON", PageFormat.FromName(m_format, m_landscape ? PageOrientation.Landscape : PageOrientation.Portrait), m_XDPI, m_YDPI);
							m_document.CurrentPage.CreateReason = "ESCP2-ColorRasterPages03";
							m_document.CurrentPage.PosStart = stream.Position;
							m_colorFound = false;
							if (!m_blackForced && bytes == 36 && format.Length > 29 && format[29] == 0x00) ColorFound("ColorRasterPage");
						}
						else if (bytes > 2)
						{
							// Any other tag has its remaining bytes skipped, so the next command
							// is read in step.
							stream.SkipFast(bytes - 2);
						}
					}
					else
					{
						stream.SkipFast(bytes);
					}
					break;
				}

				default:
				{
					// The page opens only for operators that the base parser lists as in-page
					// ones.
					if (!m_isInPage && ESCP2Parser.Is_InPage_ESCPageOperator(command))
					{
						// GS0 : spécifie la page courante ET contient un bmp !

						// GS1 : spécifie la page courante
						m_document.StartNewPage("EPSON", PageFormat.FromName(m_format, m_landscape ? PageOrientation.Landscape : PageOrientation.Portrait), m_XDPI, m_YDPI);
						m_document.CurrentPage.PosStart = stream.Position;
						m_document.CurrentPage.CreateReason = "ESCP2-" + command.ToString();
						m_isInPage = true;
						m_colorFound = false;
					}

					// These checks run only after EN LA=ESC/PAGE-COLOR. SetGlyphColor with exactly
					// six values is color when values 3 to 5 are not gray; with any other count it
					// is marked as a possible color.
					if (m_colorForced && !m_colorFound && !m_blackForced)
					{
						switch (command)
						{
							case ESCPageOperator.ColorRaster:
							{
								ColorFound("ColorRaster");
								break;
							}
							case ESCPageOperator.ColorDataBlock:
							{
								ColorFound("ColorDataBlock");
								break;
							}
							case ESCPageOperator.SetGlyphColor:
							{
								if (values.Count != 6)
								{
									ColorFound("SetGlyphColor_MAYBE");
								}
								else if (!KTL.ColorIsGray(values[3], values[4], values[5]))
								{
									ColorFound("SetGlyphColor");
								}
								break;
							}
						}
					}

					// Non-fatal exceptions from the base parser become a fatal parse message with
					// the operator name, and false is returned; fatal ones are rethrown.
					try
					{
						return base.CommandESCPage(command, values, stream);
					}
					catch (Exception x)
					{
						if (x.IsFatalError()) throw;
						AddMessage(true, JobParseErrorCode.SystemError, "CommandESCPage(" + command.ToString() + ", ...) failed with " + x.GetType().FullName + " : " + x.Message, stream.Position);
						return false;
					}
				}
			}
			// Reached only by ColorRasterPages03, which has already consumed its own payload.
			return true;
		}

		protected override bool CommandEJL(string command, BufferedBinaryStream stream)
		{
			#region Décortiquage de la commande EJL...

			// A null command returns false; an empty line or a lone @EJL is accepted without
			// change.
			if(command == null) return false;

			command = command.Trim();

			#region Cas d'une ligne vide ou remplie d'espaces...

			if(command.Length == 0)
			{
				return true;
			}
			#endregion

			#region Cas d'un commentaire réduit à @EJL

			// EPSON LQ-570 ?? : il y a un commentaire @EJL tout seul !?!?!
			if(command == "@EJL")
			{
				return true;
			}
			#endregion

			// These locals start null on every call, so each value comes only from the current
			// line. Anything that must last is written to the document or to fields.
			string userName = null;
			string userDomain = null;
			string station = null;
			string stationOS = null;
			string title = null;
			string pin = null;
			string password = null;
			string copiesCount = null;
			string copiesMul = null;
			string resolution = null;
			string duplex = null;
			string orientation = null;
			string paper = null;
			string pageSize = null;
			string language = null;
			string pages = null;

			#region vérifications @EJL ou @PJL

			// Certains driver génère du PJL dans un EJL
			if(!command.StartsWith("@EJL", StringComparison.Ordinal))
			{
				if(command.StartsWith("@PJL", StringComparison.Ordinal))
				{
					command = command.Replace("@EJL ", "@PJL ");
					m_document.MetaSetBool("PJL_FOUND_IN_EJL", true);
				}
				else
				{
					return false;
				}
			}
			#endregion

			//match@ EJL SET PAGES=%%[ Pages: 2-4,6-,9,8, 10-12, 13-14,100, 0x123, 666 ]%% ==&Pages
			string line = command.Length > 5 ? command.Substring(5, command.Length - 5) : string.Empty;
			while(line.IndexOf("  ") >= 0) line = line.Replace("  ", " ");
			// travail avec les chaines vides entre guillemets
			line = line.Replace("\" \"", "\"\"");
			string[] toks = line.Split(' ');
			switch(toks[0])
			{
				#region JI...
				case "JI":
				{
					// MULTI PAGE NUMBER  : JI PAGES
					if(string.IsNullOrEmpty(pages)) pages = ExtractEJLMeta("PAGES", toks);
					// OS                 : JI OS
					if(string.IsNullOrEmpty(stationOS)) stationOS = ExtractEJLMeta("OS", toks);
					// MACHINE            : JI MACHINE
					if(string.IsNullOrEmpty(station))
					{
						station = ExtractEJLMeta("MACHINE", toks);
						// A leading double backslash is removed, so \\PC1 becomes PC1.
						if(station.StartsWith(@"\\")) station = station.Substring(2, station.Length - 2);
					}
					// USER               : JI USER
					if(string.IsNullOrEmpty(userName)) userName = ExtractEJLMeta("USER", toks);
					// DOMAIN             : JI DOMAIN
					if(string.IsNullOrEmpty(userDomain)) userDomain = ExtractEJLMeta("DOMAIN", toks);
					// DOCUMENT           : JI DOCUMENT
					if(string.IsNullOrEmpty(title)) title = ExtractEJLMeta("DOCUMENT", toks);
					// SECURE JOB PIN     : JI CODE
					if(string.IsNullOrEmpty(pin)) pin = ExtractEJLMeta("CODE", toks);
					// SECURE JOB PASSWORD: JI PWD
					if(string.IsNullOrEmpty(password)) password = ExtractEJLMeta("PWD", toks).Trim();
					break;
				}
				#endregion
				#region SET...
				case "SET":
				{
					// Resolution         : RS  [ 150, 300, 600, 1200, QK, FN, SU]
					if(string.IsNullOrEmpty(resolution))
					{
						resolution = ExtractEJLMeta("RS", toks);
					}

					// Recto Verso        : DX  [ ON, OFF ]
					if(string.IsNullOrEmpty(duplex))
					{
						duplex = ExtractEJLMeta("DX", toks);
					}

					// Nombre de copies   : CO  [ 1..32767 ]
					if(string.IsNullOrEmpty(copiesCount))
					{
						copiesCount = ExtractEJLMeta("CO", toks);
					}

					// Nombre de copies userOutputRecord: QT  [ 1..32767 ]
					if(string.IsNullOrEmpty(copiesMul))
					{
						copiesMul = ExtractEJLMeta("QT", toks);
					}

					// Orientation        : OR  [ PO, LA ]
					if(string.IsNullOrEmpty(orientation))
					{
						orientation = ExtractEJLMeta("OR", toks);
					}

					// Paper Quality      : PK [ SD, TH, TR, NM ]
					if(string.IsNullOrEmpty(paper))
					{
						paper = ExtractEJLMeta("PK", toks);
					}

					// Taille Page        : PS [ A3, A4, A5, LETTER, ... ]
					if(string.IsNullOrEmpty(pageSize))
					{
						pageSize = ExtractEJLMeta("PS", toks);
					}
					break;
				}
				#endregion
				#region EN...
				//@EJL EN LA=ESC/PAGE
				case "EN":
				{
					language = ExtractEJLMeta("LA", toks);
					break;
				}
				#endregion
				#region COMMENT...
				case "COMMENT":
				{
					//@EJL COMMENT AWDData Title "JE NE M'APELLE PAS CHAMPOLLION"
					//@EJL COMMENT AWDData Login "bloblo"
					//@EJL COMMENT AWDData Password "" Pin "4128"
					//@EJL COMMENT AWDData Action "ARCHIVE"
					//@EJL COMMENT AWDData Action "UNBLOCK"
					if (toks.Length > 2 && toks[1] == "AWDData")
					{
						// chopper la chaine entre guillemets
						int p = line.IndexOf('\"');
						string data = (p > 0 && p < line.Length - 1) ? line.Substring(p + 1, line.Length - p - 2) : null;
						switch (toks[2].ToUpper())
						{
							case "BEGIN":
							{
								m_document.MetaSetBool("POPUP", true);
								return true;
							}

							case "TITLE":
							{
								title = data;
								break;
							}

							case "ORIGINALTITLE":
							{
								m_document.OriginalTitle = data;
								return true;
							}

							case "STATION":
							{
								station = data;
								break;
							}

							case "DOMAIN":
							{
								userDomain = data;
								break;
							}

							case "LOGIN":
							{
								userName = data;
								break;
							}

							case "PASSWORD":
							{
								password = data;
								break;
							}

							case "CODE":
							{
								pin = data;
								break;
							}

							case "UNBLOCK":
							{
								m_document.MetaSetBool("UNBLOCK", true);
								return true;
							}

							case "ARCHIVE":
							{
								m_document.MetaSetBool("ARCHIVE", true);
								return true;
							}
						}
					}
					break;
				}
				#endregion
				#region JOBCONTROL...

				case "JOBCONTROL":
				{
					// Any MANUALDUPLEX= value, even a false one, turns duplex on.
					if(toks.Length > 1)
					{
						// Essayer : @EJL JOBCONTROL MANUALDUPLEX="TRUE" = JECRIS SUR LE SOCLE 150 !!!
						if(toks[1].StartsWith("MANUALDUPLEX=")) m_document.Duplex = true;
					}
					break;
				}
				#endregion

				// SJ lines are accepted and ignored.
				case "SJ":
					// HP Laserjet 4200: @EJL SJ RP=30,CN="My Custom Print Job"
					break;
			}
			#endregion

			#region Memorisation des metas du doc ESCPAGE...

			// Only non-empty values overwrite the document, so a line without a key keeps what
			// earlier lines set.
			if(!string.IsNullOrEmpty(userName)) m_document.UserName = userName;
			if(!string.IsNullOrEmpty(userDomain)) m_document.UserDomain = userDomain;
			if(!string.IsNullOrEmpty(station)) m_document.Station = station;
			if(!string.IsNullOrEmpty(pin)) m_document.Code = pin;
			if(!string.IsNullOrEmpty(password)) m_document.Password = password;

			if(!string.IsNullOrEmpty(stationOS))
			{
				// Matching ignores case. "Windows NT 6.1" splits into windows, nt and 6.1 and
				// gives WinNT6; "Win 2000" gives WinNT5; "Windows 98" gives Win9X; any other Win
				// text gives Win32.
				if(stationOS.ToLower().StartsWith("linux")) m_document.StationOS = OsClass.Linux;
				if(stationOS.ToLower().StartsWith("win"))
				{
					toks = stationOS.ToLower().Split(' ');
					if(toks.Length > 1 && toks[1] == "nt")
					{
						if(toks.Length > 2 && toks[2].StartsWith("5")) m_document.StationOS = OsClass.WinNT5;
						else if(toks.Length > 2 && toks[2].StartsWith("6")) m_document.StationOS = OsClass.WinNT6;
						else if(toks.Length > 2 && toks[2].StartsWith("4")) m_document.StationOS = OsClass.WinNT4;
					}
					else if(toks.Length > 1 && toks[1].Trim() == "2000") m_document.StationOS = OsClass.WinNT5;
					else if(toks.Length > 1 && toks[1].StartsWith("9")) m_document.StationOS = OsClass.Win9X;
					else m_document.StationOS = OsClass.Win32;
				}
			}

			if(!string.IsNullOrEmpty(title)) m_document.Title = title;
			if(!string.IsNullOrEmpty(duplex))
			{
				// DX is applied only while duplex is still off, so DX=OFF cannot undo duplex set
				// by a job mode block or JOBCONTROL.
				if(!m_document.Duplex)
				{
					if(duplex == "ON")
						m_document.Duplex = true;
					else
						m_document.Duplex = false;
				}
			}

			if(!string.IsNullOrEmpty(copiesCount) || !string.IsNullOrEmpty(copiesMul))
			{
				// Copies are CO multiplied by QT; for example CO=2 and QT=3 give 6.
				var copies = copiesCount.ToInt32(1);
				var times = copiesMul.ToInt32(1);
				m_document.NbCopies = copies * times;
			}

			// TH and TR become readable names, NM becomes an empty string, and other codes such as
			// SD are stored as they are.
			if(!string.IsNullOrEmpty(paper))
			{
				if(paper == "TH")
				{
					paper = "Thick";
				}
				if(paper == "TR")
				{
					paper = @"Trans";
				}
				if(paper == "NM")
				{
					paper = "";
				}
				m_document.Paper = paper;
			}

			if(!string.IsNullOrEmpty(pageSize))
			{
				// Only the OR value from this same line sets the default format's orientation. An
				// unknown size clears m_format, so later pages are built from an empty name.
				if(PageFormat.IsFormatKnown(pageSize))
				{
					m_format = pageSize;
					m_document.DefaultFormat = PageFormat.FromName(pageSize, orientation == "LA" ? PageOrientation.Landscape : PageOrientation.Portrait);
				}
				else
				{
					m_format = "";
				}
			}

			// The orientation is kept in m_landscape for pages opened later by text or ESCPAGE
			// operators.
			if(!string.IsNullOrEmpty(orientation))
			{
				// Orientation : OR  [ PO, LA ]
				if(orientation == "LA")
				{
					m_landscape = true;
				}
				else
				{
					m_landscape = false;
				}
			}
			/// 1200 = 1200 x 1200
			/// QK   = 600  x 600 (Draft)
			/// FN   = 600  x 600 (Fine)
			/// SU   = 1200 x 1200 (Ultra)

			if(!string.IsNullOrEmpty(resolution))
			{
				// QK and FN give 600 and SU gives 1200, while a number such as "300" is used as it
				// is. An unparsable value leaves the previous DPI.
				switch (resolution)
				{
					case "QK":
						m_XDPI = m_YDPI = 600;
						break;
					case "FN":
						m_XDPI = m_YDPI = 600;
						break;

					case "SU":
						m_XDPI = m_YDPI = 1200;
						break;
					default:
						try
						{
							m_XDPI = m_YDPI = Convert.ToInt32(resolution);
						}
						catch (Exception)
						{
							// done...
						}
						break;
				}
			}
			// ESC/PAGE sets the document's BlackForced, not m_blackForced. ESC/PAGE-COLOR sets
			// automatic color and also enables the color checks, while ESC/PAGES03 only sets
			// automatic color.
			if(!string.IsNullOrEmpty(language))
			{
				string l = language.ToUpper().Trim();
				switch(l)
				{
					case "ESC/PAGE":
					{
						m_document.BlackForced = true;
						break;
					}

					case "ESC/PAGE-COLOR":
					{
						m_document.ColorAuto = true;
						m_colorForced = true;
						break;
					}

					case "ESC/PAGES03":
					{
						m_document.ColorAuto = true;
						break;
					}

					case "PS":
					{
						// The PostScript parser takes the stream from its current position, and
						// its result decides the outcome. A generic error is added only if the
						// subparser logged none.
						var subparser = LanguageFactory.GetParser("POSTSCRIPT");
						if (subparser == null)
						{
							AddMessage(true, JobParseErrorCode.NotSupportedError, "@EJL EN LA=PS failed, because no valid PostScript interpretor was found to handle it", stream.RealPosition);
							return false;
						}
						if (!subparser.Analyse(m_document, stream))
						{
							if (m_document.ParseError.Count == 0)
							{
								AddMessage(true, JobParseErrorCode.SystemError, "Internal error while branching from EJL to Postscript (@EJL EN LA=PS)", stream.RealPosition);
							}
							return false;
						}

						// let's stop parsing
						return true;
					}

					case "PCLXL":
					{
						// Same branching as PostScript. On success preview is turned on, and
						// Analyse in the manager keeps that setting.
						var subparser = LanguageFactory.GetParser("PCL-XL");
						if (subparser == null)
						{
							AddMessage(true, JobParseErrorCode.NotSupportedError, "@EJL EN LA=PCLXL failed, because no valid PCL-XL interpretor was found to handle it", stream.RealPosition);
							return false;
						}
						if (!subparser.Analyse(m_document, stream))
						{
							if (m_document.ParseError.Count == 0)
							{
								AddMessage(true, JobParseErrorCode.SystemError, "Internal error while branching from EJL to PCL-XL (@EJL EN LA=PCLXL)", stream.RealPosition);
							}
							return false;
						}
						// ok
						m_document.CanPreview = true;
						return true;
					}
				}
			}
			#endregion

			return true;
		}

		//match@ EJL SET PAGES=%%[ Pages: 2-4,6-,9,8, 10-12, 13-14,100, 0x123, 666 ]%% ==&Pages

		private static string ExtractEJLMeta(string metaName, string[] tokens)
		{
			// On peut pas prendre toks[0] car il peut être rempli de guillemets !
			for(int i = 1; i < tokens.Length; i++)
			{
				string token = tokens[i];
				if(token != null)
				{
					if(token.StartsWith(metaName + "=", StringComparison.Ordinal))
					{
						if(token.Length > metaName.Length + 1 && token[metaName.Length + 1] == '\"')
						{
							// les parametres commençant par des guillemets peuvent se retrouver splité dans plusieurs cellules
							// Exemple : toks[0] = "USER=\"COUCOU" toks[1] = "LES POTES!\""
							int j = i;
							// The length check needs at least the equals sign and both quotes, so
							// a lone opening quote is not treated as already closed.
							while (!(tokens[i].Length >= metaName.Length + 3 && tokens[i].EndsWith("\"", StringComparison.Ordinal)) && j + 1 < tokens.Length)
							{
								tokens[i] += " " + tokens[++j];
							}
							if (tokens[i].Length >= metaName.Length + 3 && tokens[i].EndsWith("\"", StringComparison.Ordinal))
							{
								return tokens[i].Substring(metaName.Length + 2, tokens[i].Length - (metaName.Length + 3)).Trim();
							}
							return tokens[i].Substring(metaName.Length + 2).Trim();
						}
						else
						{
							return token.Substring(metaName.Length + 1, token.Length - (metaName.Length + 1)).Trim();
						}
					}
				}
			}
			return string.Empty;
		}
	}
}
