/*
 * Event raised under $SERVICETEST, keeping the authentication Token passed at construction.
 */
using Renvolia.Authentication;

namespace Renvolia.Watchdoc.Events
{
	public class ServiceTestEvent : ServiceEvent
	{
		private Token m_token;

		public ServiceTestEvent(EventManager manager, Token token) : base(manager, "$SERVICETEST")
		{
			this.m_token = token;
		}
	}
}
