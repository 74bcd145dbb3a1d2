/*
 * Event raised when a certificate nears expiry. It fills the $CERTID and $DATE placeholders of its
 * message template from the stored id and expiry time, then hands the text to ServiceEvent for the
 * rest of the expansion.
 */
using System;

using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.Events
{
	public class DspCertificateAlmostExpired : ServiceEvent
	{
		private string m_certId;
		private DateTime m_notAfter;

		public DspCertificateAlmostExpired(EventManager manager, string certId, DateTime notAfter) : base(manager, "$DSPCERTALMOSTEXPIRED")
		{
			this.m_certId   = certId;
			this.m_notAfter = notAfter;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			if (((message.IndexOf("$CERTID", System.StringComparison.Ordinal)>=0)))
				message = message.Replace("$CERTID", this.m_certId);
			if (((message.IndexOf("$DATE", System.StringComparison.Ordinal)>=0)))
				message = message.Replace("$DATE", wmlPack.FormatDate(this.m_notAfter) + " " + wmlPack.FormatTime(this.m_notAfter));
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
