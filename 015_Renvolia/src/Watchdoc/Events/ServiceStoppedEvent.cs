namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// SERVICE STOPPED EVENT
	/// </summary>
	public class ServiceStoppedEvent : ServiceEvent
	{
		/// <summary>
		/// No fields. The template gets only base macro expansion.
		/// </summary>
		public ServiceStoppedEvent(EventManager manager) : base(manager, "$SERVICESTOP")
		{
		}
	}
}
