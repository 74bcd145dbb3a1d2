#nullable enable
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor.Events
{
	using System;
	using Renvolia.Authentication;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.Events;

	/// <summary>Signaled when a new user has been detected with a card (and there was no known user with that card before)</summary>
	public class UserSelfRegisteredEvent : UserEvent
	{
		protected readonly string m_cardId;
		protected readonly IPrinterQueue? m_queue;
		protected readonly DateTime m_created;

		/// <summary>
		/// This form leaves the card id null and the creation time at DateTime.MinValue, so $CARDID
		/// is removed from the message.
		/// </summary>
		public UserSelfRegisteredEvent(EventManager manager) :
			base(manager, "$USERSELFREGISTERED")
		{
		}

		/// <summary>
		/// Neither a signature nor an admin copy goes with this event.
		/// </summary>
		public override bool SendSignature
			=> false;

		public override bool IsSentToAdmin
			=> false;

		public UserSelfRegisteredEvent(EventManager manager, Token token, string cardId, IPrinterQueue? queue, DateTime created) :
			base(manager, "$USERSELFREGISTERED", token)
		{
			m_cardId = cardId;
			m_queue = queue;
			m_created = created;
		}

		/// <summary>Handle specific expansion</summary>
		internal override string ExpandMessage(WmlLanguagePack wmlPack, string message)
		{
			// Queue macros are expanded first, then card macros, then the base macros. Each card
			// macro is replaced only when present. Date "d" and time "t" use the language pack's
			// culture.
			message = Manager.ExpandMailMacrosQueue(wmlPack, message, m_queue);
			if (message.IndexOf("$CARDID", StringComparison.Ordinal) >= 0) // Card id that has been self registered
				message = message.Replace("$CARDID", m_cardId);
			if (message.IndexOf("$CARDCREATEDDATE", StringComparison.Ordinal) >= 0) // Registration date of the card, in the current culture
				message = message.Replace("$CARDCREATEDDATE", m_created.ToString("d", wmlPack.CurrentCultureInfo));
			if (message.IndexOf("$CARDCREATEDTIME", StringComparison.Ordinal) >= 0) // Registration time of the card, in the current culture
				message = message.Replace("$CARDCREATEDTIME", m_created.ToString("t", wmlPack.CurrentCultureInfo));
			return base.ExpandMessage(wmlPack, message);
		}
	}
}
