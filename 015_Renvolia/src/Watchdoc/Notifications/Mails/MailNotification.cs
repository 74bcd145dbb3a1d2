/*
 * Builds and sends one configured email notification. The constructor finds the mail node by id in
 * the notification configuration, reads name, subject, body, priority and the html flag, and
 * writes any WML-upgraded value back into the node. Send wraps the body in the manager's HTML
 * envelope when html is on, expands WML macros, then event macros and the target address, and
 * hands the result to the notifier. A failure in either expansion stage is logged and rethrown, so
 * no mail goes out.
 */
namespace Renvolia.Watchdoc.Notifications.Mails
{
	using System;
	using System.Diagnostics;
	using System.Net.Mail;
	using System.Text;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.SpoolMonitor;

	[DebuggerDisplay("Id={m_id}, Name={m_name}, Subject={Subject}, Priority={Priority}")]
	public sealed class MailNotification : Notification
	{
		private static readonly SiouxSink Sioux = new SiouxSink("EVT", "MailNotification");

		private readonly bool m_isHtml;

		public MailNotifier Notifier { get; }

		public MailNotification(MailNotifier notifier, string id) : base(id)
		{
			this.Notifier = notifier;
			m_config = notifier.Manager.ConfigNotifications.GetConfigNode("mails/mail[@id=\"" + id + "\"]");
			// A mail notification can only be built for an id that has a node; a missing node
			// throws here instead of yielding an empty notification.
			if (!m_config.Exists) throw new ArgumentException("Mail notification '" + id + "' not found", nameof(id));

			// The display name falls back to the id when the node has no name value.
			m_name = m_config.GetString("name", id);
			if (WatchdocContext.MustUpdateWml(m_name))
			{
				m_name = WatchdocContext.UpdateWmlConfigValue(m_name);
				m_config.SetString("name", m_name);
			}

			this.Subject = m_config.GetString("subject", String.Empty);
			if (WatchdocContext.MustUpdateWml(this.Subject))
			{
				this.Subject = WatchdocContext.UpdateWmlConfigValue(this.Subject);
				m_config.SetString("subject", this.Subject);
			}

			this.Body = m_config.GetString("body", String.Empty);
			if (WatchdocContext.MustUpdateWml(this.Body))
			{
				this.Body = WatchdocContext.UpdateWmlConfigValue(this.Body);
				m_config.SetString("body", this.Body);
			}

			this.Priority = m_config.GetEnum("priority", MailPriority.Normal);
			// With no html value the mail is treated as HTML.
			m_isHtml = m_config.GetBoolean("html", true);
		}

		public string Subject { get; }

		public string Body { get; }

		public MailPriority Priority { get; }

		public override void Send(WatchdocEvent evt, string target, WmlLanguagePack wmlPack)
		{
			// A disabled notifier makes Send a silent no-op.
			if (!this.Notifier.IsEnabled) return;

			string subject = this.Notifier.Manager.MailSubjectPrefix + this.Subject;
			string header = this.Notifier.Manager.MailHtmlPrefix;
			string body = this.Body;
			// Plain-text mails skip the HTML prefix, the envelope and the signature. Only the
			// subject prefix is added to them.
			if (m_isHtml)
			{
				StringBuilder html = this.Notifier.Manager.OpenHtmlMail();
				html.Append(header);
				html.Append(body);
				if (evt.SendSignature) html.Append(evt.IsSentToAdmin ? this.Notifier.Manager.MailSignatureAdmin : this.Notifier.Manager.MailSignatureUser);
				body = this.Notifier.Manager.CloseHtmlMail(html);
			}

			try
			{
				// WML macros are expanded before event macros, so the event expansion sees text
				// that is already localized.
				subject = this.Notifier.Manager.MacroExpandWml(wmlPack, subject, true);
				body = this.Notifier.Manager.MacroExpandWml(wmlPack, body, true);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Failed to expand email WML messages (" + wmlPack.Culture + ") for event " + evt.Id + " targeted to " + target, e);
				throw;
			}

			try
			{
				subject = evt.ExpandMessage(wmlPack, subject);
				body = evt.ExpandMessage(wmlPack, body);
				// The target is only rewritten here, so if expansion throws, the log line shows
				// the unexpanded target.
				target = evt.ExpandMailAddress(target);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Error("Failed to expand email macros for event " + evt.Id + " targeted to " + target, e);
				throw;
			}

			this.Notifier.SendMail(target, subject, body, m_isHtml, this.Priority);
		}
	}

}
