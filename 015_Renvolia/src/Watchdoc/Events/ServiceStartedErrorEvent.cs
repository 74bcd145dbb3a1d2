/*
 * Event for a failure while the service starts, holding an exception, a message and extra infos.
 * Expansion runs in two passes. First the $?MESSAGE{, $?INFOS{ and $?EXCEPTION{ sections are
 * resolved by EventManager.MacroExpandTest, according to whether each value is present. Then
 * $MESSAGE, $INFOS and $EXCEPTION are replaced, and the base class finishes.
 */
using System;

using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.Events
{
	public class ServiceStartedErrorEvent : ServiceEvent
	{
		private readonly Exception m_exception;
		private readonly string m_message;
		private readonly string m_infos;
		
		public ServiceStartedErrorEvent(EventManager manager, Exception e, string message, string infos) : base(manager, "$SERVICESTARTERROR")
		{
			this.m_exception = e;
			this.m_message = message;
			this.m_infos = infos;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// An empty string counts as absent for message and infos, while the exception test
			// only checks for null.
			if (message.IndexOf("$?MESSAGE", System.StringComparison.Ordinal)>=0) {
				message = EventManager.MacroExpandTest(message, "$?MESSAGE{", !string.IsNullOrEmpty(this.m_message));
			}			
			if (message.IndexOf("$?INFOS", System.StringComparison.Ordinal)>=0) {
				message = EventManager.MacroExpandTest(message, "$?INFOS{", !string.IsNullOrEmpty(this.m_infos));
			}			
			if (message.IndexOf("$?EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = EventManager.MacroExpandTest(message, "$?EXCEPTION{", this.m_exception!=null);
			}			
			if (message.IndexOf("$MESSAGE", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$MESSAGE", this.m_message);
			}			
			if (message.IndexOf("$INFOS", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$INFOS", this.m_infos);
			}			
			// A null message or infos removes its placeholder; a null exception prints <null>.
			if (message.IndexOf("$EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$EXCEPTION", this.m_exception==null ? "<null>" : this.m_exception.ToString());
			}
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
