/*
 * Carries a web app's title, URL, description, company name and support contact details; each of
 * the three contact getters returns "none" when its stored value is null or empty.
 */
namespace Renvolia.WES.Lexmark.eSF
{
	public sealed class WebAppConfig
	{
		
		public string AppTitle { get; set; }
		public string Url { get; set; }
		
		private string m_companyName;
		public string CompanyName
		{
			get
			{
				// The substitution happens only on read; the field keeps null or empty, so setting
				// "" reads back as "none".
				if (string.IsNullOrEmpty(m_companyName))
				{
					return "none";
				}
				return m_companyName;
			}
			set { m_companyName = value; }
		}

		public string AppDesc { get; set; }

		private string m_supportMail;
		
		public string SupportMail
		{
			get
			{
				if (string.IsNullOrEmpty(m_supportMail))
				{
					return "none";
				}
				return m_supportMail;
			}
			set { m_supportMail = value; }
		}

		private string m_supportPhone;
		public string SupportPhone
		{
			get
			{
				if (string.IsNullOrEmpty(m_supportPhone))
				{
					return "none";
				}
				return m_supportPhone;
			}
			set { m_supportPhone = value; }
		}
	}
}
