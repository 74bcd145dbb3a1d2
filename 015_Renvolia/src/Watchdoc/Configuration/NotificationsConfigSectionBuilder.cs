using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-notifs.xml" configuration file</summary>
	public sealed class NotificationsConfigSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		// global defaults

		public bool LinksAsHttps { get; set; }

		// MAIL

		public bool MailEnabled { get; set; }

		/// <summary>
		/// String fields may be null; they are passed to WriteField unchanged.
		/// </summary>
		public string? SmtpServer { get; set; }

		public bool SmtpAuthEnabled { get; set; }

		public string? MailFrom { get; set; }

		public string? MailSubjectPrefix { get; set; }

		public string? MailSupport { get; set; }

		public string? MailManager { get; set; }

		public string? MailSupplyBuyer { get; set; }

		public string? MailSignatureAdmin { get; set; }

		public string? MailSignatureUser { get; set; }

		public string? MailHtmlHeader { get; set; }

		/// <summary>
		/// Written last, and only when non-empty, with a type="password" attribute instead of as a
		/// plain field.
		/// </summary>
		public string? SmtpPassword { get; set; }

		// SEND POPUP

		public bool NetSendEnabled { get; set; }

		public string? NetSendServiceName { get; set; }

		public string? NetSendDefaultTarget { get; set; }

		// SCHEDULES

		public bool SchedulesEnabled { get; set; }

		// CUSTOM PROCESS

		public bool CustomProcessEnabled { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("links-as-https", this.LinksAsHttps);
			builder.WriteField("mail-enabled", this.MailEnabled);
			builder.WriteField("smtp-server", this.SmtpServer);
			builder.WriteField("mail-from", this.MailFrom);
			builder.WriteField("mail-subject-prefix", this.MailSubjectPrefix);
			builder.WriteField("mail-support", this.MailSupport);
			builder.WriteField("mail-manager", this.MailManager);
			builder.WriteField("mail-supply-buyer", this.MailSupplyBuyer);
			builder.WriteField("mail-signature-admin", this.MailSignatureAdmin);
			builder.WriteField("mail-signature-user", this.MailSignatureUser);
			builder.WriteField("mail-html-header", this.MailHtmlHeader);
			builder.WriteField("smtp-auth-enabled", this.SmtpAuthEnabled);
			builder.WriteField("schedules-enabled", this.SchedulesEnabled);
			// The popup-* fields come from the NetSend* properties, and process-enabled from
			// CustomProcessEnabled.
			builder.WriteField("popup-enabled", this.NetSendEnabled);
			builder.WriteField("popup-servicename", this.NetSendServiceName);
			builder.WriteField("popup-default-target", this.NetSendDefaultTarget);
			builder.WriteField("process-enabled", this.CustomProcessEnabled);

			// strangely, the password is only written like this:
			if (!string.IsNullOrEmpty(this.SmtpPassword))
			{
				builder.WriteFieldWithAttribute("smtp-password", "type", "password", this.SmtpPassword);
			}
			builder.EndElement(TypeName);
		}

		/// <summary>Change the state of some notifications types</summary>
		/// <param name="mails">If specified, enable (true) or disable (false) email reporting</param>
		/// <param name="popup">If specified, enable (true) or disable (false) popup reporting</param>
		/// <param name="processes">If specified, enable (true) or disable (false) process reporting</param>
		/// <param name="schedules">If specified, enable (true) or disable (false) scheduled reporting</param>
		/// <returns></returns>
		public NotificationsConfigSectionBuilder WithFeatures(bool? mails = null, bool? popup = null, bool? processes = null, bool? schedules = null)
		{
			// A null argument keeps the current value, so callers can change one feature without
			// touching the others.
			if (mails != null) this.MailEnabled = mails.Value;
			if (popup != null) this.NetSendEnabled = popup.Value;
			if (processes != null) this.CustomProcessEnabled = processes.Value;
			if (schedules != null) this.SchedulesEnabled = schedules.Value;
			return this;
		}
	}

}
