namespace Renvolia.Watchdoc.Notifications
{
	/// <summary>
	/// Kind of notification
	/// </summary>

	public enum NotificationType
	{
		/// <summary>
		/// Mail is 0, the kind an unset value reads as.
		/// </summary>
		Mail,
		NetSend,
		CustomProcess
	}
}
