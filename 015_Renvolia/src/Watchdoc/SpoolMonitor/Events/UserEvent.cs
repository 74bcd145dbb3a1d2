#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.Events
{
	using System;
	using Renvolia.Authentication;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.HAL;

	/// <summary>Classe de base de tous les évènements liés à un Token utilisateur</summary>
	public abstract class UserEvent : WatchdocEvent
	{
		/// <summary>Infos about the user that generated this Event</summary>
		protected readonly Token? m_token;

		/// <summary>
		/// Without a token, $USER is replaced by nothing and ToString shows "(?)".
		/// </summary>
		internal UserEvent(EventManager manager, string id) :
			base(manager, id)
		{
		}

		internal UserEvent(EventManager manager, string id, Token token) :
			base(manager, id)
		{
			m_token = token;
		}

		internal override string ExpandMailAddress(string? target)
		{
			if (target != null && target.IndexOf("$USER", StringComparison.Ordinal) >= 0)
			{
				var mail = m_token?.EMail;
				if (!string.IsNullOrEmpty(mail))
				{	// Internal format for user mail address is: "Name" <email>
					// FullName F and EMail E give "F" <E>. An empty FullName becomes "Unknown
					// user". An empty mail leaves $USER replaced by that empty value.
					mail = "\"" + (!string.IsNullOrEmpty(m_token!.FullName) ? m_token.FullName : "Unknown user") + "\" <" + mail + ">";
				}
				target = target.Replace("$USER", mail);
			}
			return base.ExpandMailAddress(target);
		}

		public override string ToString()
		{
			if (this.m_token == null)
				return (Id + "(?)");
			return Id + "(" + this.m_token.Account + ")";
		}
	}
}
