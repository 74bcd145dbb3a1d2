using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Notifications;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Build the "/Config/config-notifs.xml" configuration file</summary>
	public class NotificationsBuilder : IConfigurationBuilder
	{
		public const string TypeName = "notifications";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public NotificationsConfigSectionBuilder Config { get; set; } = new NotificationsConfigSectionBuilder();
		//note: we don't want to generate the mappings 'events-mail'|'events-netsend'|'events-process' directly, since they can be deduced from the 'events' section

		public bool Enabled { get; set; } = true;

		public List<NotificationEventBuilder> Events { get; set; } = new List<NotificationEventBuilder>();

		public List<NotificationMailBuilder> Mails { get; set; } = new List<NotificationMailBuilder>();

		public List<NotificationNetSendBuilder> NetSends { get; set; } = new List<NotificationNetSendBuilder>();

		public List<NotificationScheduleBuilder> Schedules { get; set; } = new List<NotificationScheduleBuilder>();

		public List<NotificationThemeBuilder> Themes { get; set; } = new List<NotificationThemeBuilder>();

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Notifications");

			builder.BeginElement(TypeName);
			
			builder.WriteField("notifications-enabled", this.Enabled);

			// config
			this.Config?.AppendXml(builder);

			// themes
			builder.OpenElement("themes");
			if (this.Themes.Count <= 0)
			{
				// <themes/>
				builder.EndElement();
			}
			else
			{
				builder.EndAttributes();
				foreach (var theme in this.Themes)
				{
					theme.AppendXml(builder);
				}
				builder.EndElement("themes");
			}

			// events
			builder.OpenElement("events");
			// Written before the empty check, so events, mails and netsends carry counter="0" even
			// when empty; themes and schedules get no counter.
			builder.WriteAttribute("counter", "0");
			if (this.Events.Count <= 0)
			{
				// <events/>
				builder.EndElement();
			}
			else
			{
				builder.EndAttributes();
				foreach (var evt in this.Events)
				{
					evt.AppendXml(builder);
				}
				builder.EndElement("events");
			}

			// mails
			builder.OpenElement("mails");
			builder.WriteAttribute("counter", "0");
			if (this.Mails.Count <= 0)
			{
				// <mails/>
				builder.EndElement();
			}
			else
			{
				builder.EndAttributes();
				foreach (var mail in this.Mails)
				{
					mail.AppendXml(builder);
				}
				builder.EndElement("mails");
			}

			// netsends
			builder.OpenElement("netsends");
			builder.WriteAttribute("counter", "0");
			if (this.NetSends.Count <= 0)
			{
				// <netsends/>
				builder.EndElement();
			}
			else
			{
				builder.EndAttributes();
				foreach (var netSend in this.NetSends)
				{
					netSend.AppendXml(builder);
				}
				builder.EndElement("netsends");
			}

			// schedulers
			builder.OpenElement("schedules");
			if (this.Schedules.Count <= 0)
			{
				// <schedules/>
				builder.EndElement();
			}
			else
			{
				builder.EndAttributes();
				foreach (var schedule in this.Schedules)
				{
					schedule.AppendXml(builder);
				}
				builder.EndElement("schedules");
			}

			// udps
			builder.OpenElement("udps");
			// The udps element is always empty, with counter="0", and nothing in this builder
			// fills it.
			builder.WriteAttribute("counter", "0");
			builder.EndElement(); // we don't even support the runtime addition for udps

			builder.EndElement(TypeName);
		}

		/// <summary>Retrieve an existing event builder, or throw if it does not exist</summary>
		/// <param name="id">Event identifier</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException"></exception>
		private NotificationEventBuilder GetEventInternal(string id)
		{
			// Ids are compared ordinally; AddEvent allows duplicate ids, and then only the first
			// match is reachable here.
			var evt = this.Events.FirstOrDefault(x=>x.Id==id);
			if (evt == null) throw new ArgumentException($"Notification event '{id}' does not exist in this configuration.", nameof(id));
			
			return evt;
		}

		/// <summary>Globally disable all events</summary>
		/// <returns></returns>
		public NotificationsBuilder DisableAllEvents()
		{
			// Events lacking a mail, netsend or process section get a new one created with Enabled
			// false, so every action appears in the XML as disabled.
			foreach (var evt in this.Events)
			{
				evt.WithMail(false).WithNetSend(false).WithProcess(false);
			}

			return this;
		}

		/// <summary>Disable an event and all its actions</summary>
		/// <param name="id">Event identifier</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">If the event does not exist</exception>
		public NotificationsBuilder DisableEvent(string id)
		{
			var evt = GetEventInternal(id);
			
			evt.WithMail(false).WithNetSend(false).WithProcess(false);

			return this;
		}

		/// <summary>Global enable or disable a specific event (and all its actions)</summary>
		/// <param name="id">Event identifier</param>
		/// <param name="configure">Callback that lets you configure the event</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">If the event does not exist</exception>
		public NotificationsBuilder ConfigureEvent(string id, Action<NotificationEventBuilder> configure)
		{
			var evt = GetEventInternal(id);

			configure(evt);

			return this;
		}

		/// <summary>Global enable or disable a specific event (and all its actions)</summary>
		/// <param name="id">Event identifier</param>
		/// <param name="mail"></param>
		/// <param name="netSend"></param>
		/// <param name="process"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">If the event does not exist</exception>
		public NotificationsBuilder ConfigureEvent(string id, bool? mail = null, bool? netSend = null, bool? process = null)
		{
			// A null argument leaves that action unchanged; true on a missing action creates a
			// section with a null id and target.
			var evt = GetEventInternal(id);
			
			if (mail != null) evt.WithMail(mail.Value);
			if (netSend != null) evt.WithNetSend(netSend.Value);
			if (process != null) evt.WithProcess(process.Value);

			return this;
		}

		/// <summary>Configure the main configuration section, using a callback</summary>
		/// <param name="configure">Callback that lets you configure the 'config' section builder</param>
		/// <returns></returns>
		public NotificationsBuilder WithConfig(Action<NotificationsConfigSectionBuilder> configure)
		{
			// The callback edits the current Config instance in place; a null Config reaches the
			// callback as null.
			configure(this.Config);

			return this;
		}

		/// <summary>Configure the main configuration section, using a builder</summary>
		/// <param name="config">Config section that will be used</param>
		/// <returns></returns>
		public NotificationsBuilder With(NotificationsConfigSectionBuilder config)
		{
			// Rejects null here, though the Config setter itself still accepts it.
			Contract.NotNull(config, nameof(config));

			this.Config = config;

			return this;
		}

		/// <summary>Add a new notification event mapping</summary>
		/// <param name="id">Custom identifier of the event</param>
		/// <param name="mail">(optional) Optional mail action for the event</param>
		/// <param name="netSend">(optional) Optional net send action for the event</param>
		/// <param name="process">(optional) Optional process action for the event</param>
		/// <returns></returns>
		public NotificationsBuilder AddEvent(string id, MailEventSectionBuilder mail = null, NetSendEventSectionBuilder netSend = null, CustomProcessEventSectionBuilder process = null)
		{
			// Null action sections are allowed and are simply left out of the event's XML.
			Contract.NotNullOrEmpty(id, nameof(id));
			
			this.Events.Add(new NotificationEventBuilder { Id = id, Mail = mail, NetSend = netSend, Process = process });

			return this;
		}

		/// <summary>Add a new notification event mapping</summary>
		/// <param name="evt">Custom identifier of the event</param>
		/// <returns></returns>
		public NotificationsBuilder AddEvent(NotificationEventBuilder evt)
		{
			Contract.NotNull(evt, nameof(evt));

			this.Events.Add(evt);

			return this;
		}

		/// <summary>Add a new mail template</summary>
		/// <param name="mail">Configuration of the mail</param>
		/// <returns></returns>
		public NotificationsBuilder AddMail(NotificationMailBuilder mail)
		{
			Contract.NotNull(mail, nameof(mail));

			this.Mails.Add(mail);

			return this;
		}

		/// <summary>Add a new net send</summary>
		/// <param name="netsend">Configuration of the net send</param>
		/// <returns></returns>
		public NotificationsBuilder AddNetSend(NotificationNetSendBuilder netsend)
		{
			Contract.NotNull(netsend, nameof(netsend));

			this.NetSends.Add(netsend);

			return this;
		}

		/// <summary>Add a scheduler definition</summary>
		/// <param name="schedule">Schedule to add</param>
		/// <returns></returns>
		public NotificationsBuilder AddSchedule(NotificationScheduleBuilder schedule)
		{
			Contract.NotNull(schedule, nameof(schedule));

			this.Schedules.Add(schedule);

			return this;
		}

		/// <summary>Enable or disable notification types</summary>
		/// <param name="mails">If specified, enable (true) or disable (false) email reporting</param>
		/// <param name="popup">If specified, enable (true) or disable (false) popup reporting</param>
		/// <param name="processes">If specified, enable (true) or disable (false) process reporting</param>
		/// <param name="schedules">If specified, enable (true) or disable (false) scheduled reporting</param>
		/// <returns></returns>
		public NotificationsBuilder WithFeatures(bool? mails = null, bool? popup = null, bool? processes = null, bool? schedules = null)
		{
			// Delegates to Config, so it throws if Config was set to null.
			this.Config.WithFeatures(mails, popup, processes, schedules);
			return this;
		}

	}

}
