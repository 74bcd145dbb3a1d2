/*
 * Event raised under $INTERSERVERGOTOCACHE. It carries a message, an optional exception and an
 * optional remaining NodaTime duration, and writes them into $MESSAGE, $EXCEPTION and $DURATION
 * before base expansion.
 */
using System;

using Renvolia.Globalization.Wml;
using NodaTime;

namespace Renvolia.Watchdoc.Events
{
	public class JsonDbGoesToCache : ServiceEvent
	{
		private readonly string m_message;
		private readonly Exception m_exception;
		private readonly Duration? m_remainingDuration;
		
		public JsonDbGoesToCache(EventManager manager, string message, Exception exception, Duration? duration) : base(manager, "$INTERSERVERGOTOCACHE")
		{
			this.m_message = message;
			this.m_exception = exception;
			this.m_remainingDuration = duration;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			if (message.IndexOf("$MESSAGE", System.StringComparison.Ordinal)>=0) {
				// A null message removes the placeholder, since String.Replace treats a null
				// replacement as empty.
				message = message.Replace("$MESSAGE", this.m_message);
			}			
			if (message.IndexOf("$EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$EXCEPTION", this.m_exception==null ? "<null>" : this.m_exception.GetType().Name+": "+this.m_exception.Message);
			}			
			if (message.IndexOf("$DURATION", System.StringComparison.Ordinal)>=0) {
				// The pattern D:hh:mm:ss gives total days, then hours, minutes and seconds, so 1
				// day 2 h 3 min 4 s prints as 1:02:03:04.
				message = message.Replace("$DURATION", this.m_remainingDuration==null ? "<null>" : this.m_remainingDuration.Value.ToString("D:hh:mm:ss", wmlPack.CurrentCultureInfo.DateTimeFormat));
			}
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
