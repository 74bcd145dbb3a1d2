/*
 * Pairs a notification with its kind, a target string and an enabled flag.
 */
namespace Renvolia.Watchdoc.Events
{
	using System;
	using System.Diagnostics;
	using Renvolia.Watchdoc.Notifications;

	/// <summary>
	/// The debugger shows &lt;null&gt; when Notification is unset.
	/// </summary>
	[DebuggerDisplay("Type={Type}, IsEnabled={IsEnabled}, Id={Notification == null ? \"<null>\" : Notification.Id}, Target={Target}")]
	public struct EventTarget
	{
		public NotificationType Type;
		public Notification Notification;
		public bool IsEnabled;
		public string Target;
	}
}
