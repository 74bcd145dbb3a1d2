/*
 * Event for an expired certificate, raised under $DSPCERTEXPIRED. It expands the same $CERTID and
 * $DATE placeholders as the almost-expired event before base expansion.
 */
using System;

using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.Events
{
	public class DspCertificateExpired : ServiceEvent
	{
		private string m_certId;
		private DateTime m_notAfter;

		public DspCertificateExpired(EventManager manager, string certId, DateTime notAfter) : base(manager, "$DSPCERTEXPIRED")
		{
			this.m_certId   = certId;
			this.m_notAfter = notAfter;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			if (((message.IndexOf("$CERTID", System.StringComparison.Ordinal)>=0)))
				message = message.Replace("$CERTID", this.m_certId);
			// Each placeholder is searched for first, so the date is formatted only when the
			// template uses it.
			if (((message.IndexOf("$DATE", System.StringComparison.Ordinal)>=0)))
				message = message.Replace("$DATE", wmlPack.FormatDate(this.m_notAfter) + " " + wmlPack.FormatTime(this.m_notAfter));
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
