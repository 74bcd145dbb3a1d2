/*
 * Event with no data of its own, raised under $INTERSERVERONLINE.
 */
namespace Renvolia.Watchdoc.Events
{
	public class JsonBackOnline : ServiceEvent
	{		
		public JsonBackOnline(EventManager manager) : base(manager, "$INTERSERVERONLINE")
		{
		}
	}
}
