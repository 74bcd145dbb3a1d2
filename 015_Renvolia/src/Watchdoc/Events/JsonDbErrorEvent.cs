/*
 * Event reporting an inter-server database error. It carries a caller message and an optional
 * exception, and writes them into $MESSAGE and $EXCEPTION before base expansion.
 */
using System;

using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.Events
{
	public class JsonDbErrorEvent : ServiceEvent
	{
		private readonly string m_message;
		private readonly Exception m_exception;
		
		public JsonDbErrorEvent(EventManager manager, string message, Exception exception) : base(manager, "$INTERSERVERERROR")
		{
			this.m_message = message;
			this.m_exception = exception;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			if (message.IndexOf("$MESSAGE", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$MESSAGE", this.m_message);
			}			
			// Only the exception's type name and message are shown, for example "IOException: disk
			// full"; a missing exception prints <null>.
			if (message.IndexOf("$EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$EXCEPTION", this.m_exception==null ? "<null>" : this.m_exception.GetType().Name+": "+this.m_exception.Message);
			}			
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
