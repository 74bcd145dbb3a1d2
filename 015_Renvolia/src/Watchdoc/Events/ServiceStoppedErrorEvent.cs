namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// SERVICE STOPPED WITH A MESSAGE
	/// </summary>
	public class ServiceStoppedErrorEvent : ServiceEvent
	{		
		/// <summary>
		/// No fields. The template gets only base macro expansion.
		/// </summary>
		public ServiceStoppedErrorEvent(EventManager manager) : base(manager, "$SERVICESTOPERROR")
		{
		}
	}
}
