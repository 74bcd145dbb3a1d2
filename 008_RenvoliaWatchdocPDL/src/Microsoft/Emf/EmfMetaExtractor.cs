/*
 * Collects per-page metadata while an EmfParser walks one metafile's records. The HEADER record
 * sets the page format and the landscape flag, and EXTTEXTOUTW records add to a character count.
 * Text color, background color, bitmap and brush records mark the document and the current page as
 * color. Start must run before any records arrive, since it clears the counters and picks the
 * record-type list passed to SetDiscardedTypes. The first color hit sets m_colorFound and narrows
 * that list to HEADER alone, which is the same list used when BlackForced is set.
 */
using System;

using Renvolia.Tools;
using Renvolia.Watchdoc.PDL.Microsoft.Emf.Parse;

namespace Renvolia.Watchdoc.PDL.Microsoft.Emf
{
	internal sealed class EmfMetaExtractor : EmfParser
	{
		private JobDocument m_document;
		private bool m_colorFound;
		private int m_textLength;
		private long m_surfImages;
		private long m_surfDC;
		private bool m_blackForced;

		private static readonly EMRTYPE[] MainTypes = 
		{
			EMRTYPE.HEADER,
			EMRTYPE.SETTEXTCOLOR,
			EMRTYPE.SETBKCOLOR,
			EMRTYPE.STRETCHDIBITS,
			EMRTYPE.CREATEBRUSHINDIRECT,
		};

		private static readonly EMRTYPE[] ColorFoundTypes =
		{
			EMRTYPE.HEADER,
		};

		internal EmfMetaExtractor(JobDocument document)
		{
			m_document = document;
		}

		public int TextLength
		{
			get { return m_textLength; }
		}

		/// <summary>
		/// The quotient is taken in long arithmetic before widening to float, so 3 over 4 gives 0;
		/// a zero m_surfDC also gives 0 instead of dividing.
		/// </summary>
		public float ImagesSurface
		{
			get { return m_surfDC == 0 ? 0 : m_surfImages / m_surfDC; }
		}

		internal bool BlackForced
		{
			get { return m_blackForced; }
			set { m_blackForced = value; }
		}

		public override bool Start(Renvolia.IO.BufferedBinaryStream stream)
		{
			m_textLength = 0;
			m_surfImages = 0;
			m_surfDC = 0;
			m_colorFound = false;
			SetDiscardedTypes(m_blackForced ? ColorFoundTypes : MainTypes);

			return base.Start(stream);
		}

		/// <summary>
		/// The reason is written on the current page, so CurrentPage must already exist when a
		/// color record is processed.
		/// </summary>
		private void ColorFound(string reason)
		{
			m_document.ColorFound = true;
			m_document.CurrentPage.ColorFound = true;
			m_document.CurrentPage.ColorReason = reason;
			m_colorFound = true;
			SetDiscardedTypes(ColorFoundTypes);
		}

		public override bool ProcessEmfRecord(EmfRecord record, long position)
		{
			switch (record.Type)
			{
				case EMRTYPE.HEADER:
				{
					EmrMetaHeader rec = (EmrMetaHeader)record;

					string mediaName = m_document.MetaGetString("SHD_JOB_MEDIA", null);
					SIZEL size = rec.Header.szlMillimeters;
					// A page counts as landscape only when its width exceeds its height by more
					// than 10%. For example, 297 by 210 qualifies because 210 × 1.1 = 231 < 297,
					// while a square page does not.
					bool landscape = size.cy * 1.1 < size.cx;
					if (mediaName == null)
					{
						// Without a SHD_JOB_MEDIA value, the name is looked up from the header
						// size scaled by 0.1 and 1.025, with a third argument of 5% of the width
						// scaled by 0.1. For 210 by 297 this passes 21.525, 30.4425 and 1.05.
						mediaName = PageFormat.GetNameBySize(size.cx * 0.1 * 1.025, size.cy * 0.1 * 1.025, size.cx * 0.1 * 0.05);
					}
					if (mediaName != null)
					{
						m_document.DefaultFormat = PageFormat.FromName(mediaName, landscape ? PageOrientation.Landscape : PageOrientation.Portrait);
						if (m_document.DefaultFormat.IsLandscape)
						{
							m_document.MetaSetBool("LANDSCAPE", true);
						}
					}
					else if (landscape)
					{
						// When no media name is known, the existing default format is kept and is
						// only switched to landscape if it is not landscape already.
						m_document.MetaSetBool("LANDSCAPE", true);
						if (!m_document.DefaultFormat.IsLandscape)
							m_document.DefaultFormat=m_document.DefaultFormat.SwitchOrientation();
					}

					if (m_document.CurrentPage != null)
						m_document.CurrentPage.Format = m_document.DefaultFormat;

					break;
				}
				case EMRTYPE.SETTEXTCOLOR:
				{
					// Color checks stop after the first hit and are skipped entirely when black is
					// forced, so only the first colored record after Start sets the reason.
					if (!m_blackForced && !m_colorFound && !KTL.ColorIsGray(((EmrSetTextColor) record).crColor))
						ColorFound("SetTextColor");
					break;
				}
				case EMRTYPE.SETBKCOLOR:
				{
					if (!m_blackForced && !m_colorFound && !KTL.ColorIsGray(((EmrSetBkColor) record).crColor))
						ColorFound("SetBkColor");
					break;
				}
				case EMRTYPE.STRETCHDIBITS:
				{
					if (!m_blackForced && !m_colorFound && ((EmrStretchDiBits) record).IsColor)
						ColorFound("StretchDiBits");
					break;
				}
				case EMRTYPE.EXTTEXTOUTW:
				{
					EmrExtTextOut rec = record as EmrExtTextOut;
					// nChars counts characters or glyph indices in the record, not bytes.
					m_textLength += (int) rec.emrtext.nChars;
					break;
				}
				case EMRTYPE.CREATEBRUSHINDIRECT:
				{
					if (!m_blackForced && !m_colorFound && (record as EmrCreateIndirectBrush).IsColor)
						ColorFound("CreateBrushIndirect");
					break;
				}
			}
			return true;
		}
	}
}
