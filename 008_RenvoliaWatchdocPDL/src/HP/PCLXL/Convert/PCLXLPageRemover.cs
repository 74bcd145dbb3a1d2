using System;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;

namespace Renvolia.Watchdoc.PDL.HP.PCLXL.Convert
{
	/// <summary>Removes the unselected pages from a PCLXL stream</summary>
	internal sealed class PCLXLPageRemover : PCLXLConverter
	{
		#region Private Fields...

		private bool[] m_pages;
		private bool m_inpage;
		private bool m_keep;
		private int m_page;
		private bool m_unclosedPage;
		private bool m_ommitNextBeginPage;
		private int m_endPageCopies;

		#endregion

		#region Constructor...

		/// <summary>
		/// pages[i] true keeps the zero-based page i. Pages beyond the array length are removed.
		/// </summary>
		public PCLXLPageRemover(bool[] pages)
		{
			m_pages = pages;
		}

		#endregion

		private static bool IsFontOp(PCLXLOperator command)
		{
			switch (command)
			{
				case PCLXLOperator.BeginFontHeader: return true;
				case PCLXLOperator.ReadFontHeader: return true;
				case PCLXLOperator.EndFontHeader: return true;
				case PCLXLOperator.BeginChar: return true;
				case PCLXLOperator.ReadChar: return true;
				case PCLXLOperator.EndChar: return true;
				case PCLXLOperator.RemoveFont: return true;
				default: return false;
			}
		}

		public override PCLXLOperator[] Commands { get { return null; } }

		public override bool Convert(PCLXLOperator command, PCLXLStack stack, long position, PCLXLCompositer output)
		{
			switch (command)
			{
				case PCLXLOperator.BeginPage:
					m_inpage = true;
					if (m_page + 1 > m_pages.Length)
					{ // Do not delete wrong page that doubled before ref.WD62
						m_keep = false;
					}
					else
					{
						m_keep = m_pages[m_page];
					}
					// A kept page first writes the EndPage still pending from the previous kept
					// page.
					if(m_keep) ClosePage(output);

					if (!m_ommitNextBeginPage)
					{ // Write the next comand
						if(m_keep) output.Write(command, stack);
					}
					else
					{ // Ommit this beginPage command
						// only first append of the beginPageCommand
						if(m_keep) m_ommitNextBeginPage = false;
					}
					// If page 0 is removed, its BeginPage is still written and the next kept
					// BeginPage is omitted. For example, pages {false, true} output page 0's
					// BeginPage, then page 1's content, then EndPage.
					if(!m_keep && m_page == 0)
					{// first page removed, we have to write it and ommit the next beginPage
						output.Write(command, stack);
						m_ommitNextBeginPage = true;
					}
					return true;
				case PCLXLOperator.EndPage:
					m_inpage = false;
					m_page++;
					var attribute = stack[PCLXLAttribute.PageCopies];
					// If PageCopies is missing, the count becomes 0 and ClosePage writes EndPage
					// without it.
					if(m_keep) m_endPageCopies = attribute == null ? 0 : (int)attribute.x;

					// EndPage is delayed until the next kept BeginPage, CloseDataSource or
					// EndSession. Removed pages that follow then add nothing between this page and
					// its EndPage.
					if(m_keep) {
						// We delay the EndPage, to be sure no next page will be removed
						m_unclosedPage = true;
					}
					return true;
				case PCLXLOperator.CloseDataSource:
					m_inpage = false;
					ClosePage(output);
					output.Write(command, stack);
					return true;
				case PCLXLOperator.EndSession:
					m_inpage = false;
					ClosePage(output);
					output.Write(command, stack);
					return true;
			}

			// Skip Font
			if (m_inpage && !m_keep && !IsFontOp(command))
			{
				if (stack.IsDataFollows)
				{
					stack.SkipEmbeddedData();
				}
				return true;
			}

			output.Write(command, stack);
			return true;
		}

		private void ClosePage(PCLXLCompositer output)
		{
			// Close unClosed Page
			if (m_unclosedPage)
			{
				// PageCopies is only written back when it is above 1.
				if(m_endPageCopies > 1) {
					output.WriteAttributeUInt16(PCLXLAttribute.PageCopies, m_endPageCopies);
					m_endPageCopies = 0;
				}
				output.WriteOperator(PCLXLOperator.EndPage);
				m_unclosedPage = false;
			}
		}

	}
}
