#nullable enable
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.Events
{
	using Renvolia.Authentication;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.Events;

	/// <summary>Event signaling a user badging with a Card that does not match any user in the domain</summary>
	public class UserCardLessEvent : UserEvent
	{
		public UserCardLessEvent(EventManager manager) :
			base(manager, "$USERCARDLESS")
		{
		}

		public UserCardLessEvent(EventManager manager, Token token) :
			base(manager, "$USERCARDLESS", token)
		{
		}

		public override bool SendSignature
			=> false;

		public override bool IsSentToAdmin
			=> false;

		/// <summary>Handle specific expansion</summary>
		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// Queue macros get a null queue, because this event carries no queue. Like
			// self-registration, it sends no signature and no admin copy.
			message = Manager.ExpandMailMacrosQueue(wmlPack, message, null);
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
