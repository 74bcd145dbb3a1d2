/*
 * Turns the callbacks of a PCL5 parser into pages and job metadata on a JobDocument: page
 * boundaries, page format, tray, copies, duplex, resolution, economy mode and whether color is
 * used. The parser first calls Start, then Command, CommandHPGL2, Text and SpecialCode as it reads
 * the stream, and finally End. Two flags route each PCL command: before the first page it goes to
 * the job header handler, between pages to the out-of-page handler, and inside a page to the
 * in-page handler. EnterNewPage and ClosePage open and close pages, reset the per-page text, image
 * and visibility state, and decide when a page may be empty. A small palette model tracks indexed
 * colors so that raster output can be classed as color or gray.
 */
namespace Renvolia.Watchdoc.PDL.HP.PCL5
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using Renvolia.IO;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	using Renvolia.Serialization.Json;

	/// <summary>
	/// Besides its own fields, it sets the base parser flags m_RawHPGL2, m_HPGL2, m_UEL and
	/// m_charCodeMultiByte.
	/// </summary>
	internal sealed class PCL5MetaExtractor : Parse.PCL5Parser
	{
		/// <summary>
		/// Side values as read from the duplex side selection command. Inside a page, 0 means "flip
		/// to the other side" and is resolved in ProcessInPageCommand.
		/// </summary>
		private const int DUPLEXSIDE_NEXT = 0;
		private const int DUPLEXSIDE_FRONT = 1;
		private const int DUPLEXSIDE_REAR = 2;

		/// <summary>
		/// Trimmed from out-of-page text, so whitespace or NUL bytes alone never open a page.
		/// </summary>
		private static readonly char[] NULL_CHARS = " \t\n\r\0".ToCharArray();

		private JobDocument m_document;

		/// <summary>
		/// Counters of PageSize (m_pageStarts), PaperSource (m_pageStarts2), LogicalPageOrientation
		/// (m_pageStarts3), NumberOfCopies (m_pageEnds) and special codes (m_pageBreaks). End
		/// writes them as $PCL5_* metadata.
		/// </summary>
		private long m_pageStarts = 0;
		private long m_pageStarts2 = 0;
		private long m_pageStarts3 = 0;
		private long m_pageEnds = 0;
		private long m_pageBreaks = 0;

		/// <summary>
		/// m_jobHeader stays true until the first EnterNewPage. m_pageClosed is true between
		/// ClosePage and the next EnterNewPage, and together with m_jobHeader it picks the command
		/// handler.
		/// </summary>
		private bool m_jobHeader = true;
		private bool m_firstPage = true;
		private bool m_pageClosed = true;
		/// <summary>
		/// Raster resolution in dots per inch, used to turn raster pixel counts into an area.
		/// UnitOfMeasure also reads it to see whether a resolution has been set yet.
		/// </summary>
		private int m_dpiX = 600;
		private int m_dpiY = 600;

		private int m_textLength = 0;

		/// <summary>
		/// Taken from the DEVICE_BLACK metadata. It is copied into m_bypassColorCheck on every page
		/// open and close, so when it is set, color checks are skipped on every page.
		/// </summary>
		private bool m_blackForced = false;
		private bool m_bypassColorCheck = false;
		/// <summary>
		/// Lets SpecialCode tell two form feeds in a row from one form feed after other content,
		/// because every command or page start clears it.
		/// </summary>
		private bool m_lastClosedByFormFeed = false;

		/// <summary>
		/// Stays false until text, a raster or an HP-GL/2 drawing command appears on the current
		/// page. ClosePage uses it to decide whether the page may be empty.
		/// </summary>
		private bool m_hasVisiblePixel = false;
		/// <summary>
		/// Last values of the color component commands. AssignColorIndex reads them when it records
		/// a palette entry.
		/// </summary>
		private int m_colorR;
		private int m_colorG;
		private int m_colorB;
		private byte[] m_colorImageData;

		/// <summary>
		/// Palettes keyed by their ID string, plus the push/pop stack. The stack is created on
		/// first use and dropped on reset or UEL.
		/// </summary>
		private Hashtable m_palettes;
		private Stack m_paletteStack;
		private string m_paletteID;
		private SimplePalette m_currentPalette;

		/// <summary>
		/// Raster area accumulated on the current page. ClosePage divides it by the page format
		/// surface.
		/// </summary>
		private float m_surfaceImages = 0;
		private int m_rasterWidth = 0;
		private int m_rasterHeight = 0;

		private int m_duplexSide = DUPLEXSIDE_FRONT;

		/// <summary>
		/// Page parameters for the current page. ClosePage stores this object on the page, and
		/// EnterNewPage replaces it with a copy for each later page.
		/// </summary>
		private PCL5PageParameters m_params;

		private bool m_oceJobTicket = false;

		/// <summary>
		/// Reads three boolean metadata switches before parsing begins. Reset then sets up the
		/// palette and resolution state.
		/// </summary>
		public PCL5MetaExtractor(JobDocument document)
		{
			m_document = document;

			if (document.MetaGetBool("HPGL2_RAW", false))
			{
				m_RawHPGL2 = true;
			}

			if (document.MetaGetBool("OCE_JOB_TICKET", false))
			{
				m_oceJobTicket = true;
			}

			if(m_document.MetaGetBool("DEVICE_BLACK", false))
			{
				m_blackForced = true;
			}
			Reset();
		}

		/// <summary>
		/// Forwards parser diagnostics to the document's error list, tagged "PCL5" and with no
		/// extra detail.
		/// </summary>
		public override void AddMessage(bool fatal, JobParseErrorCode code, string message, long position)
		{
			m_document.ParseError.AddMessage(fatal, code, message, null, position, "PCL5");
		}

		/// <summary>
		/// Skips a single leading carriage return, then resets the page counters and flags so that
		/// a second parse of the same document starts clean. DPI and unit both start from the
		/// document's default X DPI.
		/// </summary>
		public override bool Start(BufferedBinaryStream stream)
		{
			if (stream.PeekByte() == 0x0D)
			{
				stream.SkipByte();
			}

			m_document.MetaSetBool("PCL5", true);

			m_params = new PCL5PageParameters();
			m_params.RasterDPI = m_document.DefaultXDPI;
			m_params.UnitOfMeasure = m_document.DefaultXDPI;

			m_pageStarts = m_pageStarts2 = m_pageStarts3 = m_pageEnds = m_pageBreaks = 0;
			m_jobHeader = true;
			m_firstPage = true;
			m_pageClosed = true;

			m_document.MetaSetInt64("$PCL5_HEADER_START", stream.Position);

			return true;
		}

		/// <summary>
		/// Writes the counters and the footer end position. A page still open at the end is closed,
		/// but not as a form feed.
		/// </summary>
		public override bool End(BufferedBinaryStream stream)
		{
			m_document.MetaSetInt64("$PCL5_FOOTER_END", stream.Position);

			m_document.MetaSetInt64("$PCL5_PAGE_STARTS", m_pageStarts);
			m_document.MetaSetInt64("$PCL5_PAGE_STARTS2", m_pageStarts2);
			m_document.MetaSetInt64("$PCL5_PAGE_STARTS3", m_pageStarts3);
			m_document.MetaSetInt64("$PCL5_PAGE_ENDS", m_pageEnds);
			m_document.MetaSetInt64("$PCL5_PAGE_BREAKS", m_pageBreaks);

			if (m_document.NbLogicalPages > 0 && !m_pageClosed)
			{
				ClosePage(stream.Position, false);
			}

			// With REMOVE_LAST_EMPTY set, drops trailing pages that ClosePage marked MaybeEmpty.
			// It removes at most two and always keeps at least one page.
			if (m_document.MetaGetBool("REMOVE_LAST_EMPTY", false))
			{
				int removed = 0;
				while (m_document.NbLogicalPages > 1)
				{
					JobPage last = m_document.GetPage(m_document.NbLogicalPages - 1);
					if (!last.MaybeEmpty) break;
					m_document.RemoveLastPage();
					removed++;
					if (removed >= 2) break;
				}
			}

			return true;
		}

		/// <summary>
		/// Every PCL command breaks a chain of form feeds, so the flag is cleared before routing.
		/// </summary>
		public override bool Command(Parse.PCL5Operator command, char[] val, int count, byte[] data, long position)
		{
			m_lastClosedByFormFeed = false;
			if (m_jobHeader)
			{
				ProcessJobHeaderCommand(command, val, count, data, position);
			}
			else if (m_pageClosed)
			{
				ProcessOutOfPageCommand(command, val, count, data, position);
			}
			else
			{
				ProcessInPageCommand(command, val, count, data, position);
			}
			return true;
		}

		/// <summary>
		/// In raw HP-GL/2 mode, BP opens a page, AdvanceFullPage closes it, and Replot and
		/// PaperSize set copies and format. Every other command, and every command when not in raw
		/// mode, goes on to the visibility, text and pen color checks.
		/// </summary>
		public override bool CommandHPGL2(Parse.HPGL2Operator command, char[] buffer, int count, long position)
		{
			m_lastClosedByFormFeed = false;

			bool hasBuff = buffer != null && count > 0;

			if (m_RawHPGL2)
			{
				if (command == Parse.HPGL2Operator.BP)
				{
					EnterNewPage(position, "HPGL2-BP");
					return true;
				}
				else if (command == Parse.HPGL2Operator.AdvanceFullPage)
				{
					ClosePage(position, false);
					return true;
				}
				else if (command == Parse.HPGL2Operator.Replot)
				{
					// 1 = reeditable rasta.
					// 2 = double page.
					int nbCopies = hasBuff ? new string(buffer, 0, count).ToInt32(-1) : -1;
					// The value plus one becomes the copy count and replaces the current count
					// even if that is higher. For example, a Replot value of 2 sets NbCopies to 3.
					// A missing or non-numeric value gives -1 and is ignored.
					if(nbCopies > 0)
					{
						nbCopies++;
						m_document.NbCopies = nbCopies;
					}
					return true;
				}
				else if (command == Parse.HPGL2Operator.PaperSize && hasBuff)
				{
					// Only a pair of two values is used, read as length then width. A non-numeric
					// part makes Convert.ToInt32 throw a FormatException.
					string[] sizes = (new string(buffer, 0, count)).Split(',');
					if (sizes.Length == 2)
					{
						int paperLength = System.Convert.ToInt32(sizes[0]);
						int paperWidth = System.Convert.ToInt32(sizes[1]);
						// Only these exact pairs map to named formats. Any other pair falls
						// through to the metadata or to a computed size below.
						if (paperLength == 10522 && paperWidth == 8003)
						{
							m_document.DefaultFormat = PageFormat.A4;
						}
						else if (paperLength == 7041 && paperWidth == 11481)
						{
							m_document.DefaultFormat = PageFormat.A4L;
						}
						else if (paperLength == 15443 && paperWidth == 11481)
						{
							m_document.DefaultFormat = PageFormat.A3;
						}
						else if (paperLength == 10522 && paperWidth == 16402)
						{
							m_document.DefaultFormat = PageFormat.A3L;
						}
						else if (paperLength == 22403 && paperWidth == 16402)
						{
							m_document.DefaultFormat = PageFormat.A2;
						}
						else if (paperLength == 15443 && paperWidth == 23361)
						{
							m_document.DefaultFormat = PageFormat.A2L;
						}
						else if (paperLength == 32282 && paperWidth == 23361)
						{
							m_document.DefaultFormat = PageFormat.A1;
						}
						else if (paperLength == 22403 && paperWidth == 33240)
						{
							m_document.DefaultFormat = PageFormat.A1L;
						}
						else if (paperLength == 46201 && paperWidth == 33240)
						{
							m_document.DefaultFormat = PageFormat.A0;
						}
						else
						{
							// Both metadata values are divided by 283.5 and looked up by name with
							// a 0.15 tolerance. For example, a PAPERWIDTH of 56700 gives a width
							// of 200. With no matching name, a custom format named
							// "C<width>X<height>" is built from the rounded values.
							string paperLengthMeta = m_document.MetaGetString("PAPERLENGTH", null);
							string paperWidthMeta = m_document.MetaGetString("PAPERWIDTH", null);

							PageFormat format;

							if (paperLengthMeta != null && paperWidthMeta != null)
							{
								float width = (float)System.Convert.ToDouble(paperWidthMeta) / 283.5f;
								float height = (float)System.Convert.ToDouble(paperLengthMeta) / 283.5f;
								string name = PageFormat.GetNameBySize(width, height, 0.15);
								if (name == null)
								{
									format = PageFormat.FromSize("C" + Math.Round(width) + "X" + Math.Round(height), width, height);
								}
								else
								{
									format = PageFormat.FromName(name, width > height ? PageOrientation.Landscape : PageOrientation.Portrait);
								}
							}
							else
							{
								// A4 => 298.214	A3 => 210.018769133251
								float width = (float)Math.Round(paperWidth / 395.5f);  //x
								float height = (float)Math.Round(paperLength / 391.0f);  //y

								format = PageFormat.FromSize("P" + (paperWidth / 72) + "X" + (paperLength / 72), width, height);
							}

							m_document.DefaultFormat = format;
						}
						// The new default format is also applied to the current page.
						m_document.CurrentPage.Format = m_document.DefaultFormat;
					}
					return true;
				}
			}

			// With CPCA set, any HP-GL/2 command other than SelectPen opens a page when none is
			// open.
			if (m_pageClosed && command != Parse.HPGL2Operator.SelectPen && m_document.MetaGetBool("CPCA", false))
			{
				EnterNewPage(position, "CPCA-HPGL2-" + command);
			}

			// Only labels, arcs, circles and Bezier curves count as visible marks. Pen moves and
			// setup commands do not.
			if (!m_hasVisiblePixel)
			{
				if (command == Parse.HPGL2Operator.Label ||
					command == Parse.HPGL2Operator.ArcAbsolute ||
					command == Parse.HPGL2Operator.ArcRelative ||
					command == Parse.HPGL2Operator.AbsoluteArc3Pt ||
					command == Parse.HPGL2Operator.Circle ||
					command == Parse.HPGL2Operator.BezierAbsolute ||
					command == Parse.HPGL2Operator.BezierRelative)
				{
					m_hasVisiblePixel = true;
				}
			}

			// Label text adds its buffer length to the page text length. A PenColor command is
			// checked only until the page is known to be color.
			if (command == Parse.HPGL2Operator.Label)
			{
				m_textLength += count;
			}
			else if (!m_bypassColorCheck && command == Parse.HPGL2Operator.PenColor && hasBuff)
			{
				string[] vals = (new string(buffer, 0, count)).Split(',');
				int nbVal = vals.Length;
				// With four values, the last three are tested as a color triple and the first is
				// not looked at.
				if (nbVal == 4)
				{
					if (!vals[1].ColorIsGray(vals[2], vals[3]))
					{
						PageIsColor("PenColor");
					}
				}
				else if (nbVal == 1)
				{
					int v = vals[0].ToInt32(0);

					// A single value above 1 counts as color. For example, "2" marks the page as
					// color, while "0", "1" or a non-numeric value do not.
					if (v > 1)
					{
						PageIsColor("PenColor");
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Counts every special code as a page break. An open page is closed as a form feed.
		/// </summary>
		public override bool SpecialCode(char code, long position)
		{
			m_pageBreaks++;
			if (!m_pageClosed)
			{
				ClosePage(position, true);
			}
			else if (m_lastClosedByFormFeed)
			{
				EnterNewPage(position, "FormFeed-Chain");
				ClosePage(position, true);
			}

			
			return true;
		}

		/// <summary>
		/// In the job header, any text call opens the first page. After a page is closed, only text
		/// that is not blank once trimmed opens a new one.
		/// </summary>
		public override bool Text(char[] text, int count, long position)
		{
			if (m_jobHeader)
			{
				EnterNewPage(position, "TEXT-HEADER");
			}
			else if (m_pageClosed && count > 0)
			{
				string value = GetPCLValue(text, count).Trim(NULL_CHARS);
				if (value.Length > 0)
				{
					// In HP-GL/2 mode with OCE_JOB_TICKET set, the "*OceJobEnd" marker is ignored,
					// so it does not create a trailing page. The length and first-character tests
					// run before the full string comparison.
					if (m_HPGL2 && m_oceJobTicket && value.Length == 10 && value[0] == '*' && value == "*OceJobEnd")
					{
						return true;
					}
					EnterNewPage(position, "TEXT-NEWPAGE");
				}
			}

			// A single carriage return or space before anything visible is neither counted nor
			// treated as a mark, so it cannot make a page look non-empty.
			if (!m_hasVisiblePixel && count == 1)
			{
				if (text[0] == '\r' || text[0] == ' ')
				{
					return true;
				}
			}
			m_textLength += count;
			m_hasVisiblePixel = true;
			return true;
		}

		/// <summary>
		/// Called from the constructor. The palette ID starts at "1", and the palette stack is left
		/// as it is.
		/// </summary>
		private void Reset()
		{
			m_HPGL2 = false;
			m_UEL = false;

			m_colorR = m_colorG = m_colorB = 0;
			m_colorImageData = null;
			m_palettes = new Hashtable();
			m_currentPalette = null;

			m_paletteID = "1";

			m_dpiX = m_dpiY = 600;

			m_surfaceImages = 0;
			m_duplexSide = DUPLEXSIDE_FRONT;
		}

		/// <summary>
		/// The first call ends the job header and records where it ends. If the document already
		/// holds pages at that point, $PCL5_SPLITTED_MODE is set.
		/// </summary>
		private void EnterNewPage(long position, string reason)
		{
			if (m_firstPage)
			{
				if (m_document.NbLogicalPages > 0)
				{
					m_document.MetaSetBool("$PCL5_SPLITTED_MODE", true);
				}

				m_document.MetaSetInt64("$PCL5_HEADER_END", position);
				m_jobHeader = false;
				m_firstPage = false;
			}
			else
			{
				// ClosePage stored the previous parameters object on the previous page. A fresh
				// copy keeps later changes from reaching that page.
				m_params = new PCL5PageParameters(m_params);
			}

			// Does not close the previous page; callers close it first when one is open. Each new
			// page starts with the document's default format and DPI, and its text, image,
			// color-bypass and visibility state is cleared.
			m_document.StartNewPage("PCL5", m_document.DefaultFormat, m_document.DefaultXDPI, m_document.DefaultYDPI);
			m_document.CurrentPage.PosStart = position;
			m_document.CurrentPage.TextLength = 0;
			m_document.CurrentPage.ImagesSurface = 0;

			m_document.CurrentPage.CreateReason = reason;

			m_surfaceImages = 0;
			m_textLength = 0;

			m_pageClosed = false;
			m_bypassColorCheck = m_blackForced;
			m_lastClosedByFormFeed = false;
			m_hasVisiblePixel = false;

			// Every page starts on the front side. Callers that read a side value assign it after
			// this call.
			m_duplexSide = DUPLEXSIDE_FRONT;
		}

		/// <summary>
		/// Stores the raster DPI on both axes, the end position, the parameters and the text length
		/// on the current page.
		/// </summary>
		private void ClosePage(long position, bool isFormFeed)
		{
			JobPage page = m_document.CurrentPage;

			page.XDPI = m_params.RasterDPI;
			page.YDPI = m_params.RasterDPI;
			page.PosEnd = position;
			page.ParserParams = m_params;
			page.TextLength = m_textLength;

			// The image ratio is computed, and added to the document total, only when the format
			// has a positive surface.
			double surface = page.Format.Surface;
			if (surface > 0)
			{
				page.ImagesSurface = m_surfaceImages / surface;
				m_document.ImagesSurface += m_surfaceImages;
			}

			if (!m_hasVisiblePixel)
			{
				// Cas important pour Canon ...
				long logicalPageSize = position - page.PosStart + 1;
				if ((logicalPageSize == 40 || logicalPageSize == 33) && page.CreateReason == "OOP-ColorComponentOne" && m_document.MetaGetBool("CPCA", false))
				{
					page.MaybeEmpty = true;
				}
				else if (logicalPageSize == 1 && page.CreateReason == "FormFeed-Chain")
				{
					page.MaybeEmpty = true;
				}
				else if (logicalPageSize <= 64 && page.CreateReason == "OOP-SetCompressionMethod" && page.TextLength == 0 && page.ImagesSurface == 0 && m_document.MetaGetBool("OKI", false))
				{
					page.MaybeEmpty = true;
				}
			}

			m_hasVisiblePixel = false;
			m_pageClosed = true;
			m_bypassColorCheck = m_blackForced;
			// Set only when a form feed ended the page. The next command or page start clears
			// it.
			m_lastClosedByFormFeed = isFormFeed;
		}


		/// <summary>
		/// Marks the document, and the current page if there is one, as color and records why.
		/// Later color checks on the same page are then skipped, until the next page open or close
		/// resets the bypass to m_blackForced.
		/// </summary>
		private void PageIsColor(string reason)
		{
			m_document.ColorFound = true;
			if (m_document.CurrentPage != null)
			{
				m_document.CurrentPage.ColorFound = true;
				m_document.CurrentPage.ColorReason = reason;
			}
			m_bypassColorCheck = true;
		}

		private void OutputBinSelection(string val)
		{
			// 0 : Auto
			// 1 : Upper Bin
			// 2 : Lower Bin
			// 3 : Fifth Bin
			// 4 : Face Down Stacker
			// 5 : Staple Stacker
			m_document.MetaSetString("OUTPUTBIN", val);
		}

		/// <summary>
		/// Convert.ToInt32 throws on a non-numeric value. Codes not listed keep A4. For example,
		/// "27" gives A3, and with LANDSCAPE metadata true it gives A3 with its orientation
		/// switched.
		/// </summary>
		private void PageSize(string val)
		{
			int numVal = System.Convert.ToInt32(val);
			PageFormat format = PageFormat.A4;
			switch (numVal)
			{
				case 1:
					format = PageFormat.Executive;
					break;
				case 2:
					format = PageFormat.Letter;
					break;
				case 3:
					format = PageFormat.Legal;
					break;
				case 6:
					format = PageFormat.Ledger;
					break;
				case 24:
					format = PageFormat.A6;
					break;
				case 25:
					format = PageFormat.A5;
					break;
				case 26:
					format = PageFormat.A4;
					break;
				case 27:
					format = PageFormat.A3;
					break;
				case 2000:
					format = PageFormat.A5;
					break;
				case 2001:
					format = PageFormat.A6;
					break;
			}

			if (m_document.MetaGetBool("LANDSCAPE", false))
			{
				format = format.SwitchOrientation();
			}

			m_document.DefaultFormat = format;

			// The format goes to the current page only while a page is open. In the header, the
			// next EnterNewPage picks it up from DefaultFormat.
			if (!m_pageClosed && m_document.CurrentPage != null)
			{
				m_document.CurrentPage.Format = format;
			}
			m_document.MetaSetString("MEDIA", m_document.DefaultFormat.Name);
			m_pageStarts++;
		}

		/// <summary>
		/// Codes 5 to 7, and any unknown or non-numeric code, leave the tray unchanged.
		/// </summary>
		private void PaperSource(string val)
		{
			m_pageStarts2++;
			switch (val.ToInt32(0))
			{
				case 1:
					m_document.Tray = "UPPER";
					break;
				case 2:
					m_document.Tray = "MANUAL";
					break;
				case 3:
					m_document.Tray = "ENVELOPE";
					break;
				case 4:
					m_document.Tray = "LOWER";
					break;
				case 5:
				case 6:
				case 7:
					break;
				case 8:
					m_document.Tray = "MULTIPURPOSE";
					break;
			}
		}

		private void LogicalPageOrientation(string val)
		{
			// 0 = Portrait
			// 1 = Landscape
			// 2 = Reverse Portrait
			// 3 = Reverse Landscape

			m_pageStarts3++;
			// Values 1 and 3 mean landscape. Anything else, including a non-numeric value read as
			// 0, means portrait.
			int numVal = val.ToInt32(0);
			bool landscape = (numVal == 1 || numVal == 3);
			m_params.Landscape = landscape;
			// Only the first orientation command writes LANDSCAPE and turns the default format.
			// Later ones change only the parameters and the current page. PageSize also reads
			// LANDSCAPE.
			if (!m_document.MetaExists("LANDSCAPE"))
			{
				m_document.MetaSetBool("LANDSCAPE", landscape);
				if (m_document.DefaultFormat.IsLandscape != landscape)
				{
					m_document.DefaultFormat = m_document.DefaultFormat.SwitchOrientation();
				}
			}

			JobPage page = m_document.CurrentPage;
			if (page != null && page.Format.IsLandscape != landscape)
			{
				page.Format = page.Format.SwitchOrientation();
			}
		}

		private void SimplexDuplexPrint(string val)
		{
			int nVal = val.ToInt32(0);
			// Values 1 and 2 mean duplex. Any other value, including 0 or a non-numeric one, turns
			// duplex off.
			m_document.Duplex = nVal == 1 || nVal == 2;
		}

		private void NumberOfCopies(string val)
		{
			// The copy count only grows. A value of 1, 0 or less, or a non-numeric one, is
			// ignored, but still counted in m_pageEnds.
			int nCopy = val.ToInt32(0);
			if (nCopy > 1 && nCopy > m_document.NbCopies)
			{
				m_document.NbCopies = nCopy;
			}
			m_pageEnds++;
		}

		private void UnitOfMeasure(string val)
		{
			// A non-numeric value reads as 300. While the resolution is still at its initial 600
			// and no DPI metadata exists, the unit also becomes the raster resolution. For
			// example, "1200" sets DPI to 1200, and a later "300" then changes only the unit.
			int num = val.ToInt32(300);
			if (num >= 0 && num <= 65535)
			{
				m_params.UnitOfMeasure = num;

				if ((m_dpiX == 600 && m_dpiY == 600))
				{
					if (!m_document.MetaExists("DPI"))
					{
						RasterResolution(val);
					}
				}
			}
		}

		private void RasterResolution(string val)
		{
			// A non-numeric value reads as 600. Accepted values update the parameters, the local
			// DPI, the DPI metadata and both document defaults.
			int num = val.ToInt32(600);
			if (num >= 0 && num <= 65536)
			{
				m_params.RasterDPI = num;
				m_dpiX = m_dpiY = num;
				m_document.MetaSetInt64("DPI", num);
				m_document.DefaultXDPI = num;
				m_document.DefaultYDPI = num;
			}
		}

		private void PrintMode(string val)
		{
			// Only "-1" turns economy mode on. Nothing in this class turns it off again.
			if (val == "-1")
				m_document.EconoMode = true;
		}

		private void SimpleColorMode(string val)
		{
			if (m_bypassColorCheck == true)
			{
				// probably PCLx is set
				return;
			}

			// Any value other than "1" marks the page as color.
			if (val != "1")
			{
				PageIsColor("SimpleColorMode");
			}
		}

		private void ConfigureImageData(string val, byte[] data)
		{
			// Data shorter than 6 bytes is ignored. Otherwise the data becomes the current palette
			// and replaces any palette stored under the current ID.
			if (data.Length < 6)
			{
				return;
			}
			m_colorImageData = data;
			m_currentPalette = new SimplePalette(data);
			m_currentPalette.ID = m_paletteID;

			if (m_palettes.ContainsKey(m_paletteID))
			{
				m_palettes.Remove(m_paletteID);
			}
			m_palettes[m_paletteID] = m_currentPalette;
			// A palette of more than two entries sets ColorAuto. For example, a third byte of 1
			// gives 2 entries and does not set it, while 8 gives 256 and does.
			if (m_currentPalette.Length > 2)
			{
				m_document.ColorAuto = true;
			}
		}

		public void AssignColorIndex(string val)
		{
			if (m_currentPalette == null)
			{
				// The palette created here is not stored in m_palettes and has an empty ID.
				m_currentPalette = new SimplePalette();
			}
			int index = System.Convert.ToInt32(val);
			// The palette is updated even when color checks are bypassed, so a later SelectPalette
			// or RasterStart still sees its color state. Convert.ToInt32 throws on a non-numeric
			// index.
			m_currentPalette.AssignColorIndex(index, m_colorR, m_colorG, m_colorB);
			if (m_bypassColorCheck == true)
			{
				// probably PCLx is set
				return;
			}
			if (!m_colorR.ColorIsGray(m_colorG, m_colorB))
			{
				PageIsColor("AsignColorIndex");
			}
		}

		/// <summary>
		/// Sets the ID used by the next ConfigureImageData, PaletteControl and SelectPalette calls.
		/// </summary>
		public void PaletteControlID(string val)
		{
			m_paletteID = val;
		}

		public void PaletteControl(string val)
		{
			if (m_currentPalette == null)
			{
				return;
			}

			// Only control value 6 is handled. It stores a copy of the current palette under the
			// current ID. The copy constructor does not carry the ID over, so it is set here.
			if (val == "6")
			{
				if (m_palettes.Contains(m_paletteID))
				{
					m_palettes.Remove(m_paletteID);
				}

				SimplePalette copy = new SimplePalette(m_currentPalette);
				copy.ID = m_paletteID;
				m_palettes[m_paletteID] = copy;
			}
		}

		public void SelectPalette(string val)
		{
			// Selecting the palette that is already current does nothing. An unknown ID makes the
			// Hashtable return null, which leaves no current palette.
			if (m_currentPalette != null && m_currentPalette.ID == val)
			{
				return;
			}
			m_currentPalette = m_palettes[val] as SimplePalette;
			if (m_currentPalette == null)
			{
				return;
			}
			m_paletteID = m_currentPalette.ID;
			if (m_bypassColorCheck == true)
			{
				// probably PCLx is set
				return;
			}
			if (m_currentPalette.IsColored)
			{
				PageIsColor("SelectPalette");
			}
		}

		public void PushPopPalette(string val)
		{
			if (m_paletteStack == null)
			{
				m_paletteStack = new Stack();
			}

			// "0" pushes the current palette object itself, not a copy. "1" pops it back, and a
			// pop on an empty stack is ignored. Other values do nothing.
			if (val == "0")
			{
				if (m_currentPalette != null)
				{
					m_paletteStack.Push(m_currentPalette);
				}
			}
			else if (val == "1")
			{
				if (m_paletteStack.Count <= 0)
				{
					return;
				}
				SimplePalette newPalette = m_paletteStack.Pop() as SimplePalette;
				m_currentPalette = newPalette;
			}
		}

		private void CharacterCode(int value)
		{
			// Codes above 32767 switch the base parser to multi-byte character handling.
			if (value > 32767)
			{
				m_charCodeMultiByte = true;
			}
		}

		/// <summary>
		/// Before the first page, settings go to the document. Only page-shaping commands open the
		/// first page, and after that m_jobHeader is false, so later commands reach the in-page
		/// handler.
		/// </summary>
		private void ProcessJobHeaderCommand(Parse.PCL5Operator op, char[] val, int count, byte[] data, long position)
		{
			switch (op)
			{
				case Parse.PCL5Operator.UniversalExitLanguage:
					m_paletteStack = null;
					m_UEL = true;
					break;
				case Parse.PCL5Operator.RasterResolution:
					RasterResolution(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.UnitOfMeasure:
					UnitOfMeasure(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.SimplexDuplexPrint:
					SimplexDuplexPrint(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.NumberOfCopies:
					NumberOfCopies(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PixelPlacement:
					break;
				case Parse.PCL5Operator.PrintMode:
					PrintMode(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PageSize:
					// PageSize runs before EnterNewPage so that the new page takes the updated
					// DefaultFormat.
					PageSize(GetPCLValue(val, count));
					EnterNewPage(position, "HEAD-PAGESIZE");
					break;
				case Parse.PCL5Operator.OutputBinSelection:
					OutputBinSelection(GetPCLValue(val, count));
					EnterNewPage(position, "HEAD-OUTBINSEL");
					break;
				case Parse.PCL5Operator.PaperSource:
					PaperSource(GetPCLValue(val, count));
					EnterNewPage(position, "HEAD-PAPERSRC");
					break;
				case Parse.PCL5Operator.LogicalPageOrientation:
					LogicalPageOrientation(GetPCLValue(val, count));
					EnterNewPage(position, "HEAD-LPOR");
					break;
				case Parse.PCL5Operator.DuplexPageSideSelection:
					int ds = GetPCLValueInt(val, count);
					EnterNewPage(position, "HEAD-DUPLEXSIDE");
					// The side is assigned after EnterNewPage, which would otherwise reset it to
					// front. A value of 0 counts as front.
					m_duplexSide = ds == 0 ? DUPLEXSIDE_FRONT : ds;
					break;
				case Parse.PCL5Operator.HorizontalCursorPCL:
					EnterNewPage(position, "HEAD-HCURSOR");
					break;
				case Parse.PCL5Operator.RasterWidth:
					EnterNewPage(position, "HEAD-RASTERW");
					break;
				case Parse.PCL5Operator.ColorComponentOne:
					m_colorR = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.ColorComponentTwo:
					m_colorG = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.ColorComponentThree:
					m_colorB = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.ConfigureImageData:
					ConfigureImageData(GetPCLValue(val, count), data);
					break;
				case Parse.PCL5Operator.AssignColorIndex:
					AssignColorIndex(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PaletteControl:
					PaletteControl(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PaletteControlID:
					PaletteControlID(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.SelectPalette:
					SelectPalette(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PrinterReset:
					m_paletteStack = null;
					break;
			}
		}

		private void ProcessInPageCommand(Parse.PCL5Operator op, char[] val, int count, byte[] data, long position)
		{
			switch (op)
			{
				case Parse.PCL5Operator.UniversalExitLanguage:
					m_UEL = true;
					m_paletteStack = null;
					break;
				case Parse.PCL5Operator.PrinterReset:
					if (m_document.MetaGetBool("CPCA", false))
					{
						ClosePage(position, false);
					}
					break;
				case Parse.PCL5Operator.NumberOfCopies:
					NumberOfCopies(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.SimplexDuplexPrint:
					SimplexDuplexPrint(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.EnterHPGL2:
					m_document.MetaSetBool("HPGL2", true);
					m_HPGL2 = true;
					break;
				case Parse.PCL5Operator.EnterPCL:
					m_HPGL2 = false;
					break;
				case Parse.PCL5Operator.DuplexPageSideSelection:
					int ds = GetPCLValueInt(val, count);
					// A value of 0 flips the side: front becomes rear and rear becomes front. Any
					// other stored side stays 0 and causes no break.
					if (ds == DUPLEXSIDE_NEXT)
					{
						// Xerox can't store back/front mode in header,
						// so we have "00" every time for front/back pages ...
						ds = m_duplexSide == DUPLEXSIDE_FRONT ? DUPLEXSIDE_REAR : m_duplexSide == DUPLEXSIDE_REAR ? DUPLEXSIDE_FRONT : DUPLEXSIDE_NEXT;
					}
					// A change of side closes the page and opens a new one at the same position.
					// For example, two "0" values in a row starting from front give two page
					// breaks.
					if (ds != DUPLEXSIDE_NEXT && ds != m_duplexSide)
					{
						ClosePage(position, false);
						EnterNewPage(position, "INP-DUPLEXSIDE");
					}
					m_duplexSide = ds;
					break;
				case Parse.PCL5Operator.PageSize:
					PageSize(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.OutputBinSelection:
					OutputBinSelection(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.LogicalPageOrientation:
					LogicalPageOrientation(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.CharacterCode:
					CharacterCode(GetPCLValueInt(val, count));
					break;
				case Parse.PCL5Operator.SimpleColorMode:
					SimpleColorMode(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.ConfigureImageData:
					ConfigureImageData(GetPCLValue(val, count), data);
					break;
				case Parse.PCL5Operator.ColorComponentOne:
					m_colorR = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.ColorComponentTwo:
					m_colorG = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.ColorComponentThree:
					m_colorB = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.AssignColorIndex:
					AssignColorIndex(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PaletteControl:
					PaletteControl(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PaletteControlID:
					PaletteControlID(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.SelectPalette:
					SelectPalette(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.PushPopPalette:
					PushPopPalette(GetPCLValue(val, count));
					break;
				case Parse.PCL5Operator.RasterStart:
					m_hasVisiblePixel = true;
					// The pixel size is turned into centimetres through dots per inch, using the
					// current width and height, which carry over between pages. For example, 600
					// by 600 pixels at 600 DPI adds 2.54 × 2.54 = 6.4516.
					m_surfaceImages += m_rasterWidth * 2.54f / m_dpiX * (m_rasterHeight * 2.54f / m_dpiY);
					// With color checks active, a raster counts as color when the current palette
					// has a non-gray entry or uses direct pixels.
					if (m_bypassColorCheck == false && m_currentPalette != null)
					{
						if (m_currentPalette.IsColored)
						{
							PageIsColor("RasterStartPalette");
						}
						else if (m_currentPalette.IsDirectPixel)
						{
							PageIsColor("RasterStartDirect");
						}
					}
					break;
				case Parse.PCL5Operator.RasterWidth:
					m_rasterWidth = GetPCLValue(val, count).ToInt32(0);
					break;
				case Parse.PCL5Operator.RasterHeight:
					m_rasterHeight = GetPCLValue(val, count).ToInt32(0);
					break;

				case Parse.PCL5Operator.OkiCompressionMode:
					// Marks the page as visible and as color without checking the bypass.
					m_hasVisiblePixel = true;
					PageIsColor("OkiCompressionMode");
					break;

			}
		}

		/// <summary>
		/// The listed commands are absorbed between pages. Any other command opens a page named
		/// "OOP-&lt;command&gt;" and is then handled as an in-page command. These names are what
		/// ClosePage matches in its empty-page checks.
		/// </summary>
		private void ProcessOutOfPageCommand(Parse.PCL5Operator op, char[] val, int count, byte[] data, long position)
		{
			// Out of page text or special code
			switch (op)
			{
				case Parse.PCL5Operator.PrinterReset:
					m_paletteStack = null;
					break;
				case Parse.PCL5Operator.FontID:
				case Parse.PCL5Operator.FontControl:
				case Parse.PCL5Operator.PatternControl:
				case Parse.PCL5Operator.RenderAlgorithm:
				case Parse.PCL5Operator.EnterHPGL2:
				case Parse.PCL5Operator.EnterPCL:
					break;
				case Parse.PCL5Operator.UniversalExitLanguage:
					m_paletteStack = null;
					m_UEL = true;
					break;
				case Parse.PCL5Operator.DuplexPageSideSelection:
					int ds = GetPCLValueInt(val, count);
					EnterNewPage(position, "OOP-DUPLEXSIDE");
					m_duplexSide = ds == 0 ? DUPLEXSIDE_FRONT : ds;
					break;
				case Parse.PCL5Operator.MediaSelect:
					break;
				case Parse.PCL5Operator.PerforationSkip:
				case Parse.PCL5Operator.PageLength:
				case Parse.PCL5Operator.RasterEndB:
					break;
				default:
					EnterNewPage(position, "OOP-" + op);
					ProcessInPageCommand(op, val, count, data, position);
					break;
			}
		}

		/// <summary>
		/// Palettes are cleared only when disposing, but the references are always dropped before
		/// the base class is disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && m_palettes != null)
			{
				m_palettes.Clear();
			}
			m_colorImageData = null;
			m_currentPalette = null;
			m_document = null;
			m_palettes = null;

			base.Dispose(disposing);
		}

		/// <summary>
		/// Records only summary facts about a palette (size, color space, mode, whether any
		/// non-gray entry was assigned), not the entries themselves.
		/// </summary>
		private class SimplePalette
		{
			public byte[] CID;
			public int Length;
			public int ColorSpace;
			public int Mode;
			public string ID = string.Empty;
			public bool IsColored;
			public bool IsDirectPixel;

			public SimplePalette()
			{
				IsColored = IsDirectPixel = false;
				Length = 256;
			}

			/// <summary>
			/// Byte 0 gives the color space, byte 1 the mode (above 1 means direct pixel), and byte
			/// 2 the bits per index. For example, a byte 2 of 3 gives 8 entries.
			/// </summary>
			public SimplePalette(byte[] cid)
			{
				CID = cid;
				IsColored = IsDirectPixel = false;

				ColorSpace = cid[0];
				Mode = cid[1];
				IsDirectPixel = Mode > 1;

				Length = 1 << cid[2];
			}

			/// <summary>
			/// Shares the same CID array as the source and leaves ID empty.
			/// </summary>
			public SimplePalette(SimplePalette copy)
			{
				CID = copy.CID;
				IsColored = copy.IsColored;
				IsDirectPixel = copy.IsDirectPixel;
				Length = copy.Length;
				ColorSpace = copy.ColorSpace;
				Mode = copy.Mode;
			}

			/// <summary>
			/// Once a non-gray triple is assigned, the palette stays colored. The index is not
			/// stored.
			/// </summary>
			public void AssignColorIndex(int index, int r, int g, int b)
			{
				if (!IsColored && !r.ColorIsGray(g, b))
				{
					IsColored = true;
				}
			}
		}
	}
}
