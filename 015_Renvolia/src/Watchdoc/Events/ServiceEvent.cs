namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// Events related to a service
	/// </summary>
	public abstract class ServiceEvent : WatchdocEvent
	{
		/// <summary>
		/// Service events have no queue, so channel switches come only from the event's own config
		/// and muting never applies.
		/// </summary>
		internal ServiceEvent(EventManager manager, string id) : base(manager, id)
		{
		}
	}

	/// <summary>
	/// Callled once after watchdoc has been successfully started.
	/// </summary>
	public class ServiceStartedEvent : ServiceEvent
	{
		public ServiceStartedEvent(EventManager manager) : base(manager, "$SERVICESTART")
		{
		}
	}

	/// <summary>
	/// Callled once after watchdoc has been successfully started but there where issues.
	/// </summary>
	public class ServiceStartedWarningEvent : ServiceEvent
	{
		public ServiceStartedWarningEvent(EventManager manager) : base(manager, "$SERVICESTARTWARNING")
		{
		}
	}
}
