using System;
using Renvolia.Serialization.Xml;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-notifs.xml" configuration file</summary>
	public class NotificationEventBuilder : IConfigurationBuilder
	{
		public const string TypeName = "event";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// Every event returns the same key, so the key does not tell events apart; the Id does.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Id { get; set; }

		public MailEventSectionBuilder? Mail { get; set; }

		public NetSendEventSectionBuilder? NetSend { get; set; }

		public CustomProcessEventSectionBuilder? Process { get; set; }
		
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Id is not checked here; AddEvent(string, ...) checks it, while
			// AddEvent(NotificationEventBuilder) does not.
			builder.BeginElementWithAttribute(TypeName, "id", this.Id!);
			// Sections are written in the order mail, netsend, process; null sections are left
			// out.
			this.Mail?.AppendXml(builder);
			this.NetSend?.AppendXml(builder);
			this.Process?.AppendXml(builder);
			builder.EndElement(TypeName);
		}

		/// <summary>Set or replace the mail section</summary>
		/// <param name="mail">Mail section builder</param>
		/// <returns></returns>
		public NotificationEventBuilder WithMail(MailEventSectionBuilder? mail)
		{
			// A bare null argument is ambiguous with the callback overload, so clearing a section
			// needs a typed null.
			this.Mail = mail;
			return this;
		}

		/// <summary>Edit or create a mail section</summary>
		/// <param name="configure">Callback that configures this mail section</param>
		/// <returns></returns>
		public NotificationEventBuilder WithMail(Action<MailEventSectionBuilder> configure)
		{
			// A new section starts with Enabled false and is attached only after the callback
			// returns; an existing section is edited in place.
			var m = this.Mail ?? new MailEventSectionBuilder();
			configure(m);
			this.Mail = m;
			return this;
		}

		/// <summary>Enable or disable mail action</summary>
		/// <param name="enabled"></param>
		/// <returns></returns>
		public NotificationEventBuilder WithMail(bool enabled = true)
		{
			// Keeps the existing Id and Target and only flips Enabled; a missing section is
			// created without them.
			var m = this.Mail ?? new MailEventSectionBuilder();
			m.Enabled = enabled;
			this.Mail = m;
			return this;
		}

		/// <summary>Set or replace the net send section</summary>
		/// <param name="netSend">NetSend section builder</param>
		/// <returns></returns>
		public NotificationEventBuilder WithNetSend(NetSendEventSectionBuilder? netSend)
		{
			this.NetSend = netSend;
			return this;
		}

		/// <summary>Edit or create a net send section</summary>
		/// <param name="configure">Callback that configures this net send section</param>
		/// <returns></returns>
		public NotificationEventBuilder WithNetSend(Action<NetSendEventSectionBuilder> configure)
		{
			var m = this.NetSend ?? new NetSendEventSectionBuilder();
			configure(m);
			this.NetSend = m;
			return this;
		}

		/// <summary>Enable or disable net send action</summary>
		/// <param name="enabled"></param>
		/// <returns></returns>
		public NotificationEventBuilder WithNetSend(bool enabled = true)
		{
			var m = this.NetSend ?? new NetSendEventSectionBuilder();
			m.Enabled = enabled;
			this.NetSend = m;
			return this;
		}

		/// <summary>Set or replace the process section</summary>
		/// <param name="process">Process section builder</param>
		/// <returns></returns>
		public NotificationEventBuilder WithProcess(CustomProcessEventSectionBuilder? process)
		{
			this.Process = process;
			return this;
		}

		/// <summary>Edit or create a process section</summary>
		/// <param name="configure">Callback that configures this process section</param>
		/// <returns></returns>
		public NotificationEventBuilder WithProcess(Action<CustomProcessEventSectionBuilder> configure)
		{
			var m = this.Process ?? new CustomProcessEventSectionBuilder();
			configure(m);
			this.Process = m;
			return this;
		}

		/// <summary>Enable or disable process action</summary>
		/// <param name="enabled"></param>
		/// <returns></returns>
		public NotificationEventBuilder WithProcess(bool enabled = true)
		{
			var m = this.Process ?? new CustomProcessEventSectionBuilder();
			m.Enabled = enabled;
			this.Process = m;
			return this;
		}

	}

	#region Sections...

	/// <summary>Builder pour une section d'un evenement</summary>
	public abstract class EventSectionBuilder : IConfigurationBuilder
	{
		/// <summary>
		/// Shared by all three action sections; the written element name comes from Type.
		/// </summary>
		public const string TypeName = "eventsection";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Element name of this section</summary>
		public abstract string Type { get; }

		/// <summary>Identifier of the mail, netsend ,... section</summary>
		public string? Id { get; set; }

		/// <summary>Should this action be enabled?</summary>
		public bool Enabled { get; set; }

		/// <summary>Profile of the target of the mail/netsend/process/...</summary>
		public string? Target { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Writes a single empty element that carries only attributes: id, enabled and target.
			builder.OpenElement(this.Type);
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("enabled", this.Enabled);
			builder.WriteAttribute("target", this.Target);
			builder.EndElement();
		}

	}

	/// <summary>Builder pour une section 'mail' d'un evenement</summary>
	public sealed class MailEventSectionBuilder : EventSectionBuilder
	{
		public override string Type => "mail";
	}

	/// <summary>Builder pour une section 'netsend' d'un evenement</summary>
	public sealed class NetSendEventSectionBuilder : EventSectionBuilder
	{
		public override string Type => "netsend";
	}

	/// <summary>Builder pour une section 'process' d'un evenement</summary>
	public sealed class CustomProcessEventSectionBuilder : EventSectionBuilder
	{
		public override string Type => "process";
	}

	#endregion

}
