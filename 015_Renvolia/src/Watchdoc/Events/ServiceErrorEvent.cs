/*
 * Event for a general service error, optionally with a message and an exception. Its expansion
 * first resolves the conditional $?MESSAGE{ and $?EXCEPTION{ sections through
 * EventManager.MacroExpandTest, telling it whether each value is present, and only then
 * substitutes the plain placeholders.
 */
using System;

using Renvolia.Globalization.Wml;

namespace Renvolia.Watchdoc.Events
{
	public class ServiceErrorEvent : ServiceEvent
	{
		private readonly string m_message;
		private readonly Exception m_exception;
		
		/// <summary>
		/// ERROR OCCURED EVENT
		/// </summary>
		public ServiceErrorEvent(EventManager manager) : this(manager, null, null)
		{
		}
		
		/// <summary>
		/// ERROR OCCURED EVENT
		/// </summary>
		public ServiceErrorEvent(EventManager manager, string message, Exception exception) : base(manager, "$SERVICEERROR")
		{
			this.m_message = message;
			this.m_exception = exception;
		}

		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// Conditional sections are settled before any value is inserted, so text coming from
			// the message or exception is never tested as a section marker.
			if (message.IndexOf("$?MESSAGE", System.StringComparison.Ordinal)>=0) {
				message = EventManager.MacroExpandTest(message, "$?MESSAGE{", !string.IsNullOrEmpty(this.m_message));
			}			
			if (message.IndexOf("$?EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = EventManager.MacroExpandTest(message, "$?EXCEPTION{", this.m_exception!=null);
			}			
			if (message.IndexOf("$MESSAGE", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$MESSAGE", this.m_message);
			}			
			// Here the full Exception.ToString() text is inserted, not just the type name and
			// message.
			if (message.IndexOf("$EXCEPTION", System.StringComparison.Ordinal)>=0) {
				message = message.Replace("$EXCEPTION", this.m_exception==null ? "<null>" : this.m_exception.ToString());
			}
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
