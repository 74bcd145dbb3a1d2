namespace Renvolia.Watchdoc.PDL.HP.PCL5.Convert
{
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Parse;
	using Renvolia.Watchdoc.PDL.HP.PCL5.Render;

	/// <summary>
	/// PCL5 Converter which to remove specified pages
	/// </summary>
	/// <remarks>
	/// Create PCL5PageRemover.
	/// </remarks>
	public sealed class PCL5PageRemover : IPCL5Converter
	{
		private bool[] m_pages;
		private bool m_keep;
		private int m_page;
		/// <summary>
		/// Create page remover
		/// </summary>
		/// <param name="pages">Specified true-false table</param>
		public PCL5PageRemover(bool[] pages)
		{
			this.m_pages = pages;
			// The table must hold at least one entry, because page 0's flag is read here. A null
			// table throws at once.
			this.m_keep = pages[0];
		}
		/// <summary>
		/// Do Nothing
		/// </summary>
		/// <param name="document"></param>
		public void Start(JobDocument document)
		{
			//Do Nothing
		}

		/// <summary>
		/// Do Nothing
		/// </summary>
		/// <param name="document"></param>
		public void End(JobDocument document)
		{
			//Do Nothing
		}

		public void ConvertPCL5(PCL5Operator command, char[] val, int count, byte[] data, long position, PCL5Compositer output)
		{
			if(command==PCL5Operator.PrinterReset)
			{
				// Resets pass even on dropped pages so the printer state is cleared before each
				// kept page.
				output.PrinterReset();//Always write to clear page params
				return;
			}

			if (m_keep)
			{
				output.WriteESC(command, val, count, data);
			}
		}

		public void ConvertHPGL2(HPGL2Operator command, char[] buffer, int count, long position, PCL5Compositer output)
		{
			if (m_keep)
			{
				output.WriteHPGL2(command,buffer,count);
			}
		}

		public void ConvertText(char[] text, int count, long position, PCL5Compositer output)
		{
			if (m_keep)
			{
				output.WriteText(text, count);
			}
		}

		public void ConvertSpecial(char code, long position, PCL5Compositer output)
		{
			if (code == PCL5Compositer.FORM_FEED)
			{
				// A form feed belongs to the page it ends, so it is written only if that page is
				// kept.
				if (m_keep)
				{
					output.WriteSpecial(code);
				}
				m_page++;
				//find next page
				if (m_page >= m_pages.Length)
				{
					m_keep = false;
				}
				else
				{
					m_keep = m_pages[m_page];
				}
			}
			else {
				// Other special characters follow the keep flag of the current page.
				if (m_keep)
				{
					output.WriteSpecial(code);
				}
			}
		}
	}
}
