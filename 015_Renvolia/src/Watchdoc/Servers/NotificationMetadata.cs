/*
 * Holds the server's notification settings as a replicable item and converts them between XML and
 * objects. FromXml, which FromConfig also reaches, reads the config scalars with their defaults,
 * an optional themes map, and the events, mails, netsends and processes lists into this object and
 * its child classes. ExportToXml(CrystalXmlBuilder) writes the same shape back, and ItemGetData
 * wraps that export as the item's replicated payload. The SMTP password is not written from the
 * decrypted property: export copies the raw element out of Node, which FromXml sets and Copy
 * carries over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.HAL;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Servers;

/// <summary>Métadonnées de configuration de la gestions des notifications</summary>
[DebuggerDisplay("Id={" + nameof(Id) + "}, Owner={" + nameof(ItemOwner) + "}")]
public sealed class NotificationMetadata : IReplicableItem
{

	#region Properties

	/// <summary>
	/// Read from the id attribute, falling back to "notifications" when it is absent; ItemLocalId
	/// returns this same value.
	/// </summary>
	public string Id { get; set; }
	public string ItemType => "notification";
	public string ItemGUID { get; set; }
	/// <summary>
	/// Defaults to 0 when the item-version attribute is missing; both modification dates likewise
	/// fall back to DateTime.MinValue.
	/// </summary>
	public long ItemVersion { get; set; }
	/// <summary>
	/// Stored as the inverse of the is-global tag, and export writes it back inverted, so the XML
	/// value survives a round trip.
	/// </summary>
	public bool ItemScopeIsLocal { get; set; }
	public string ItemLocalId => Id;
	public string ItemOwner { get; set; }
	public DateTime ItemLastModified { get; set; }
	public DateTime ItemLastModifiedUtc { get; set; }
	public string ItemEtag { get; set; }

	/// <summary>Si vrai, alors activer les notifications mails du serveur</summary>
	public bool MailEnabled { get; set; }

	/// <summary>Préfixe du sujet des mails envoyés par le serveur</summary>
	public string? MailSubjectPrefix { get; set; }

	/// <summary>Contenu du mail en bas de chacun des mail en direction de l'administrateur</summary>
	public string? MailSignatureAdmin { get; set; }

	/// <summary>Contenu du mail en bas de chacun des mail en direction des utilisateurs</summary>
	public string? MailSignatureUser { get; set; }

	/// <summary>Html header to the mails</summary>
	public string? MailHtmlHeader { get; set; }

	/// <summary>Si vrai, alors activer les notifications popups</summary>
	public bool NetSendEnabled { get; set; }

	/// <summary>
	/// Loaded from the msgq-endpoint-uri tag, not from a popup-prefixed tag like its neighbours.
	/// </summary>
	public string? NetSendServiceProxyServer { get; set; }

	/// <summary>Nom de l'application source des popups</summary>
	public string? NetSendServiceName { get; set; }

	/// <summary>
	/// Loaded from popup-default-target, with "localhost" as the default.
	/// </summary>
	public string? NetSendDefaultTarget { get; set; }

	/// <summary>Adresse de broadcast des notifications UDP</summary>
	public string? NotifyBroadcastAddress { get; set; }

	/// <summary>Port de broadcast des notifications</summary>
	public int NotifyBroadcastPort { get; set; }

	/// <summary>Si vrai, les paramètres SMTP nécessitent une authentification</summary>
	public bool SmtpAuthEnabled { get; set; }

	/// <summary>Si vrai, les liens dans les e-mails peuvent être en HTTPS.</summary>
	public bool LinksAsHttps { get; set; }

	/// <summary>Nom du serveur SMTP</summary>
	public string? SmtpServer { get; set; }

	/// <summary>Port SMTP</summary>
	public int SmtpPort { get; set; }

	/// <summary>Login d'authentification</summary>
	public string? SmtpLogin { get; set; }

	/// <summary>Mot de passe d'authentification</summary>
	public string? SmtpPassword { get; set; }

	/// <summary>Adresse utilisée en champ FROM des mails émis</summary>
	public string? MailFrom { get; set; }

	/// <summary>SSL activé pour les connexions SMTP (si non-renseigné, désactivé)</summary>
	public bool SmtpSsl { get; set; }

	/// <summary>Adresse de reponse de Watchdoc en cas de reply</summary>
	public string? MailReply { get; set; }

	/// <summary>Si vrai, alors activer les notifications du planning</summary>
	public bool SchedulesEnabled { get; set; }
	public string? MailSupport { get; set; }
	public string? MailManager { get; set; }
	public string? MailSupplyBuyer { get; set; }
	/// <summary>
	/// Loaded from and exported to the mail-payment tag, so the property name and the XML name
	/// differ.
	/// </summary>
	public string? MailQuotas { get; set; }
	/// <summary>
	/// Keyed by each theme's id attribute; FromXml always assigns a dictionary, which is empty when
	/// there is no config/themes element.
	/// </summary>
	public Dictionary<string, NotificationTheme>? Themes { get; set; }

	/// <summary>
	/// Maps to the process-enabled tag and defaults to false.
	/// </summary>
	public bool CustomProcessEnabled { get; set; }

	/// <summary>
	/// FromXml always assigns this and the three lists below, each possibly empty; ExportToXml
	/// enumerates them without null checks.
	/// </summary>
	public List<NotificationEvent> Events { get; set; }

	public List<NotificationMails> Mails { get; set; }

	public List<NotificationNetsends> Netsends { get; set; }

	public List<NotificationProcesses> Processes { get; set; }

	#endregion

	/// <summary>
	/// The XML element this instance was loaded from; ExportToXml reads config/smtp-password from
	/// it again instead of using SmtpPassword.
	/// </summary>
	[CanBeNull]
	public XmlNode Node { get; init; }

	/// <summary>
	/// Shallow copy: the Events, Mails, Netsends and Processes lists, the Themes dictionary and
	/// Node are shared references, so changing an entry through the copy also changes the original.
	/// </summary>
	public NotificationMetadata Copy()
	{
		return new NotificationMetadata
		{
			Id = this.Id,
			ItemGUID = this.ItemGUID,
			ItemVersion = this.ItemVersion,
			ItemScopeIsLocal = this.ItemScopeIsLocal,
			ItemOwner = this.ItemOwner,
			ItemLastModified = this.ItemLastModified,
			ItemLastModifiedUtc = this.ItemLastModifiedUtc,
			ItemEtag = this.ItemEtag,
			MailEnabled = this.MailEnabled,
			MailSubjectPrefix = this.MailSubjectPrefix,
			MailSignatureAdmin = this.MailSignatureAdmin,
			MailSignatureUser = this.MailSignatureUser,
			MailHtmlHeader = this.MailHtmlHeader,
			NetSendEnabled = this.NetSendEnabled,
			NetSendServiceName = this.NetSendServiceName,
			NetSendDefaultTarget = this.NetSendDefaultTarget,
			NotifyBroadcastAddress = this.NotifyBroadcastAddress,
			NotifyBroadcastPort = this.NotifyBroadcastPort,
			SmtpAuthEnabled = this.SmtpAuthEnabled,
			LinksAsHttps = this.LinksAsHttps,
			SmtpServer = this.SmtpServer,
			SmtpPort = this.SmtpPort,
			SmtpLogin = this.SmtpLogin,
			SmtpPassword = this.SmtpPassword,
			MailFrom = this.MailFrom,
			SmtpSsl = this.SmtpSsl,
			MailReply = this.MailReply,
			SchedulesEnabled = this.SchedulesEnabled,
			CustomProcessEnabled = this.CustomProcessEnabled,
			MailManager = this.MailManager,
			MailSupplyBuyer = this.MailSupplyBuyer,
			MailSupport = this.MailSupport,
			Themes = this.Themes,
			MailQuotas = this.MailQuotas,
			NetSendServiceProxyServer = this.NetSendServiceProxyServer,
			Events = this.Events,
			Mails = this.Mails,
			Netsends = this.Netsends,
			Processes = this.Processes,
			Node = this.Node,
		};
	}

	/// <summary>Charge les métadonnées de notifications depuis un noeud</summary>
	public static NotificationMetadata FromConfig([CanBeNull] XmlNode? node, [NotNull] SecureConfigurationHelper secureConfig)
	{
		// A null node is rejected here with ArgumentException; FromXml itself relies on
		// Contract.NotNull instead.
		if (node == null)
		{
			throw new ArgumentException("No valid domain metadata found at the specified config location");
		}
		return FromXml(node, secureConfig);
	}

	/// <summary>Charge les métadonnées de notifications depuis un noeud xml</summary>
	public static NotificationMetadata FromXml([NotNull] XmlNode? node, [NotNull] SecureConfigurationHelper secureConfig)
	{

		Contract.NotNull(node, nameof(node));

		// Theme children without an id, or with an empty one, are skipped; a repeated id makes
		// Dictionary.Add throw, which aborts the whole load.
		var themes = new Dictionary<string, NotificationTheme>();
		XmlNode xn;
		xn = KTL.SelectSingleNode(node, "config/themes");
		if (xn != null)
		{
			foreach (XmlNode child in xn.ChildNodes)
			{
				var themeId = child.GetAttribute("id");
				if (!string.IsNullOrEmpty(themeId))
				{
					// Colour tags that are missing take the fixed defaults given here, so every
					// stored theme has all four colours; the logo path has no default.
					themes.Add(themeId, new NotificationTheme
					{
						CustomLogoPath = child.GetTag("custom-logo-path"),
						PrimaryBackgroundColor = child.GetTag("primary-background-color", "#FD5F19"),
						SecondaryBackgroundColor = child.GetTag("secondary-background-color", "#FC6E2F"),
						PrimaryForegroundColor = child.GetTag("primary-foreground-color", "#FFFFFF"),
						SecondaryForegroundColor = child.GetTag("secondary-foreground-color", "#FFFFFF")
					});
				}
			}
		}

		// Most tags fall back to a default when absent. MailEnabled is the only flag that defaults
		// to true, and the SMTP server, port, login and addresses have no explicit default.
		var npData = new NotificationMetadata
		{
			//other fields
			Id = node.GetAttribute("id", "notifications"),
			ItemGUID = node.GetAttribute("item-guid", "57415443-4844-4f43-0013-000000000001"),
			ItemVersion = node.GetAttributeLong("item-version", 0),
			ItemLastModified = node.GetAttributeDate("item-modified", DateTime.MinValue),
			ItemLastModifiedUtc = node.GetAttributeDate("item-modified-utc", DateTime.MinValue),
			ItemScopeIsLocal = !node.GetTagBool("is-global"),
			ItemOwner = node.GetAttribute("item-owner", null),
			ItemEtag = node.GetAttribute("item-etag", null),
			MailEnabled = node.GetTagBool("config/mail-enabled", true),
			MailSubjectPrefix = node.GetTag("config/mail-subject-prefix", "[Watchdoc]"),
			MailSignatureAdmin = node.GetTag("config/mail-signature-admin", "$WML{notifications/mails/signature-admin}"),
			MailSignatureUser = node.GetTag("config/mail-signature-user", "$WML{notifications/mails/signature-user}"),
			MailHtmlHeader = node.GetTag("config/mail-html-header", "$WML{notifications/mails/html-header}"),
			NotifyBroadcastAddress = node.GetTag("config/notify-broadcast-address", "192.168.1.255"),
			NotifyBroadcastPort = node.GetTagInt("config/notify-broadcast-port", 5743),
			SmtpAuthEnabled = node.GetTagBool("config/smtp-auth-enabled", false),
			LinksAsHttps = node.GetTagBool("config/links-as-https", false),
			SmtpServer = node.GetTag("config/smtp-server"),
			SmtpPort = node.GetTagInt("config/smtp-port"),
			SmtpLogin = node.GetTag("config/smtp-login"),
#pragma warning disable CA1416 /* Indirect call to a platform-specific API in unsupported OSes when target OSes configured */
			SmtpPassword = secureConfig.GetEncryptedString(KTL.SelectSingleNode(node, "config/smtp-password"), null, null),
#pragma warning restore CA1416 /* Indirect call to a platform-specific API in unsupported OSes when target OSes configured */
			MailFrom = node.GetTag("config/mail-from"),
			SmtpSsl = node.GetTagBool("config/smtp-ssl", false),
			MailReply = node.GetTag("config/mail-reply"),
			SchedulesEnabled = node.GetTagBool("config/schedules-enabled", false),
			MailSupport = node.GetTag("config/mail-support"),
			MailManager = node.GetTag("config/mail-manager"),
			MailSupplyBuyer = node.GetTag("config/mail-supply-buyer"),
			MailQuotas = node.GetTag("config/mail-payment"),
			NetSendEnabled = node.GetTagBool("config/popup-enabled", false),
			NetSendServiceProxyServer = node.GetTag("config/msgq-endpoint-uri", "https://127.0.0.1:5751/services/msgq"),
			NetSendServiceName = node.GetTag("config/popup-servicename", "Watchdoc"),
			NetSendDefaultTarget = node.GetTag("config/popup-default-target", "localhost"),
			CustomProcessEnabled = node.GetTagBool("config/process-enabled", false),
			Node = node,
			Themes = themes,
		};

		//events
		var eventsList = new List<NotificationEvent>();
		// Each events/event element becomes one NotificationEvent, in document order; no id is
		// checked for duplicates.
		var eventsNodes = node.SelectNodes("events/event");
		if (eventsNodes != null)
		{
			foreach (XmlNode xnEvent in eventsNodes)
			{
				// The mail, netsend and process children are looked up separately, and their id,
				// enabled and target attributes are copied verbatim as strings.
				var xnMail = KTL.SelectSingleNode(xnEvent, "mail");
				var xnNetsend = KTL.SelectSingleNode(xnEvent, "netsend");
				var xnProcess = KTL.SelectSingleNode(xnEvent, "process");

				var eventDef = new NotificationEvent
				{
					Id = xnEvent.GetAttribute("id"),
					MailId = xnMail.GetAttribute("id"),
					MailEnabled = xnMail.GetAttribute("enabled"),
					MailTarget = xnMail.GetAttribute("target"),
					NetsendId = xnNetsend.GetAttribute("id"),
					NetsendEnabled = xnNetsend.GetAttribute("enabled"),
					NetsendTarget = xnNetsend.GetAttribute("target"),
					ProcessId = xnProcess.GetAttribute("id"),
					ProcessEnabled = xnProcess.GetAttribute("enabled"),
					ProcessTarget = xnProcess.GetAttribute("target")
				};

				// AlertConfiguration stays null unless an alert-certificate child is present; when
				// it is, a missing tag defaults to 30 reminder days, 1 reminder interval day and 1
				// expired interval hour.
				var xnCertificates = KTL.SelectSingleNode(xnEvent, "alert-certificate");
				if (xnCertificates != null)
				{
					var alertConfiguration = new AlertConfiguration()
					{
						ReminderDays = xnCertificates.GetTagInt("reminder-days", 30),
						ExpiredIntervalHours = xnCertificates.GetTagInt("expired-interval-hours", 1),
						ReminderIntervalDays = xnCertificates.GetTagInt("reminder-interval-days", 1),
					};
					eventDef.AlertConfiguration = alertConfiguration;
				}

				eventsList.Add(eventDef);
			}
		}
		npData.Events = eventsList;

		//mails
		var mailList = new List<NotificationMails>();
		// Mail templates are read with their id as an attribute and every other field as a child
		// tag.
		var mailNodes = node.SelectNodes("mails/mail");
		if (mailNodes != null)
		{
			foreach (XmlNode xnMail in mailNodes)
			{
				mailList.Add(new NotificationMails
				{
					Id = xnMail.GetAttribute("id"),
					Name = xnMail.GetTag("name"),
					Subject = xnMail.GetTag("subject"),
					Body = xnMail.GetTag("body"),
					Priority = xnMail.GetTag("priority")
				});
			}
		}
		npData.Mails = mailList;

		//netsend
		var netsendList = new List<NotificationNetsends>();
		// Netsend entries carry only an id, a name and a message.
		var netsendNodes = node.SelectNodes("netsends/netsend");
		if (netsendNodes != null)
		{
			foreach (XmlNode xnNetsend in netsendNodes)
			{
				netsendList.Add(new NotificationNetsends
				{
					Id = xnNetsend.GetAttribute("id"),
					Name = xnNetsend.GetTag("name"),
					Message = xnNetsend.GetTag("message")
				});
			}
		}
		npData.Netsends = netsendList;

		//process
		var processList = new List<NotificationProcesses>();
		// Process entries use the same id, name and message layout as netsends.
		var processNodes = node.SelectNodes("processes/process");
		if (processNodes != null)
		{
			foreach (XmlNode xnProcess in processNodes)
			{
				processList.Add(new NotificationProcesses
				{
					Id = xnProcess.GetAttribute("id"),
					Name = xnProcess.GetTag("name"),
					Message = xnProcess.GetTag("message")
				});
			}
		}
		npData.Processes = processList;

		return npData;
	}

	/// <summary>
	/// Only the CrystalXmlBuilder overload produces output; this writer-based overload throws.
	/// </summary>
	public void ExportToXml(CrystalXmlWriter writer, StringBuilder sb)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Throws unconditionally; no empty document is produced here.
	/// </summary>
	public static void ExportEmptyXml(CrystalXmlWriter writer, StringBuilder sb)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Writes the same element and tag names that FromXml reads, so its output can be loaded again.
	/// The root attributes have to be written after the open tag text and before the closing "&gt;"
	/// below.
	/// </summary>
	public void ExportToXml(CrystalXmlBuilder builder)
	{
		builder.Write("<notifications");
		builder.WriteAttribute("id", this.Id);
		builder.WriteAttribute("item-guid", this.ItemGUID);
		builder.WriteAttribute("item-version", this.ItemVersion);
		builder.WriteAttribute("item-modified", this.ItemLastModified);
		builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
		builder.WriteAttribute("item-etag", this.ItemEtag);
		builder.WriteAttribute("item-owner", this.ItemOwner);
		builder.WriteLine(">");
		//--------------------------------------------------------------------------------------------------------------------------------------------
		//scope
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.WriteField("is-global", !this.ItemScopeIsLocal);

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//config
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.Write("<config>");

		// mails
		builder.WriteField("mail-enabled", this.MailEnabled);
		// The subject prefix and signatures are written exactly as stored, including any
		// placeholder text that FromXml supplied as a default.
		builder.WriteField("mail-subject-prefix", this.MailSubjectPrefix);
		builder.WriteField("mail-signature-admin", this.MailSignatureAdmin);
		builder.WriteField("mail-signature-user", this.MailSignatureUser);
		builder.WriteField("mail-html-header", this.MailHtmlHeader);

		//netsend
		builder.WriteField("popup-enabled", this.NetSendEnabled);
		builder.WriteField("popup-servicename", this.NetSendServiceName);
		builder.WriteField("popup-default-target", this.NetSendDefaultTarget);

		// udp
		builder.WriteField("notify-broadcast-address", this.NotifyBroadcastAddress);
		// Written together with the broadcast address so that both values round-trip through
		// FromXml's UDP defaults.
		builder.WriteField("notify-broadcast-port", this.NotifyBroadcastPort);

		// smtp
		builder.WriteField("smtp-auth-enabled", this.SmtpAuthEnabled);
		builder.WriteField("links-as-https", this.LinksAsHttps);
		builder.WriteField("smtp-server", this.SmtpServer);
		builder.WriteField("smtp-port", this.SmtpPort);
		// The login is written in clear, while the password that follows is copied from Node.
		builder.WriteField("smtp-login", this.SmtpLogin);
		// The password goes out as the configuration stores it (encrypted, with its type and algo
		// attributes). On reload, FromXml passes this same element to
		// secureConfig.GetEncryptedString, so the element name must match that read.
		builder.WriteXml(KTL.SelectSingleNode(this.Node, "config/smtp-password"), -1);
		// MailFrom, SmtpSsl and MailReply map one-to-one to their tags.
		builder.WriteField("mail-from", this.MailFrom);
		builder.WriteField("smtp-ssl", this.SmtpSsl);
		builder.WriteField("mail-reply", this.MailReply);

		//main service
		builder.WriteField("schedules-enabled", this.SchedulesEnabled);
		// These addresses are written only under the tag names that FromXml reads back, so
		// MailQuotas goes out as mail-payment.
		builder.WriteField("mail-support", this.MailSupport);
		builder.WriteField("mail-manager", this.MailManager);
		builder.WriteField("mail-supply-buyer", this.MailSupplyBuyer);
		builder.WriteField("mail-payment", this.MailQuotas);

		builder.WriteField("popup-enabled", this.NetSendEnabled);
		// NetSendServiceProxyServer is written under msgq-endpoint-uri, the tag that FromXml reads
		// it from.
		builder.WriteField("msgq-endpoint-uri", this.NetSendServiceProxyServer);
		builder.WriteField("popup-servicename", this.NetSendServiceName);
		builder.WriteField("popup-default-target", this.NetSendDefaultTarget);
		builder.WriteField("process-enabled", this.CustomProcessEnabled);

		// The themes block is omitted when the dictionary is null or empty; FromXml then reads
		// back an empty dictionary.
		if (this.Themes is { Count: > 0 })
		{
			builder.BeginElement("themes");
			foreach (var theme in this.Themes.Keys)
			{
				var notificationTheme = this.Themes[theme];
				// Each dictionary key becomes the theme's id attribute, matching the child
				// attribute that FromXml keys on.
				builder.BeginElementWithAttribute("theme", "id", theme);
				builder.WriteFieldMaybe("custom-logo-path", notificationTheme.CustomLogoPath);
				builder.WriteField("primary-background-color", notificationTheme.PrimaryBackgroundColor);
				builder.WriteField("secondary-background-color", notificationTheme.SecondaryBackgroundColor);
				builder.WriteField("primary-foreground-color", notificationTheme.PrimaryForegroundColor);
				builder.WriteField("secondary-foreground-color", notificationTheme.SecondaryForegroundColor);
				builder.EndElement("theme");
			}
			builder.EndElement("themes");
		}
		builder.WriteLine("</config>");

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//events
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.BeginElementWithAttribute("events", "counter", 0);
		foreach (var myEvent in this.Events)
		{
			builder.BeginElementWithAttribute("event", "id", myEvent.Id);
			// The alert-certificate block is written only when the event has one, so an event
			// loaded without it reloads with a null AlertConfiguration.
			if (myEvent.AlertConfiguration != null)
			{
				builder.BeginElement("alert-certificate");
				builder.WriteField("reminder-days" , myEvent.AlertConfiguration.ReminderDays);
				builder.WriteField("reminder-interval-days" , myEvent.AlertConfiguration.ReminderIntervalDays);
				builder.WriteField("expired-interval-hours" , myEvent.AlertConfiguration.ExpiredIntervalHours);
				builder.EndElement("alert-certificate");
			}
			// A mail, netsend or process action is written only when its id is non-empty;
			// otherwise its enabled and target values are not exported.
			if (!string.IsNullOrEmpty(myEvent.MailId))
			{
				builder.BeginElementWithAttributes("mail", Attr.List3("id", myEvent.MailId, "enabled", myEvent.MailEnabled, "target", myEvent.MailTarget));
				builder.EndElement("mail");
			}
			if (!string.IsNullOrEmpty(myEvent.NetsendId))
			{
				builder.BeginElementWithAttributes("netsend", Attr.List3("id", myEvent.NetsendId, "enabled", myEvent.NetsendEnabled, "target", myEvent.NetsendTarget));
				builder.EndElement("netsend");
			}
			if (!string.IsNullOrEmpty(myEvent.ProcessId))
			{
				builder.BeginElementWithAttributes("process", Attr.List3("id", myEvent.ProcessId, "enabled", myEvent.ProcessEnabled, "target", myEvent.ProcessTarget));
				builder.EndElement("process");
			}
			builder.EndElement("event");
		}
		builder.EndElement("events");

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//mails
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.BeginElementWithAttribute("mails", "counter", 0);
		foreach (var mail in this.Mails)
		{
			// A mail without a name exports as an id-only element, so its subject, body and
			// priority do not survive a round trip.
			builder.BeginElementWithAttribute("mail", "id", mail.Id);
			if (!string.IsNullOrEmpty(mail.Name))
			{
				builder.WriteField("name", mail.Name);
				builder.WriteField("subject", mail.Subject);
				builder.WriteField("body", mail.Body);
				builder.WriteField("priority", mail.Priority);
			}
			builder.EndElement("mail");
		}
		builder.EndElement("mails");

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//netsends
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.BeginElementWithAttribute("netsends", "counter", 0);
		foreach (var netsend in this.Netsends)
		{
			// Netsends follow the same rule: the message is written only when the name is
			// non-empty.
			builder.BeginElementWithAttribute("netsend", "id", netsend.Id);
			if (!string.IsNullOrEmpty(netsend.Name))
			{
				builder.WriteField("name", netsend.Name);
				builder.WriteField("message", netsend.Message);
			}
			builder.EndElement("netsend");
		}
		builder.EndElement("netsends");

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//udps
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.BeginElementWithAttribute("udps", "counter", 0);
		// Always written empty, because this class keeps no UDP entries.
		builder.EndElement("udps");

		//--------------------------------------------------------------------------------------------------------------------------------------------
		//process
		//--------------------------------------------------------------------------------------------------------------------------------------------
		builder.BeginElementWithAttribute("processes", "counter", 0);
		foreach (var process in this.Processes)
		{
			// As with netsends, a process without a name loses its message on export.
			builder.BeginElementWithAttribute("process", "id", process.Id);
			if (!string.IsNullOrEmpty(process.Name))
			{
				builder.WriteField("name", process.Name);
				builder.WriteField("message", process.Message);
			}
			builder.EndElement("process");
		}
		builder.EndElement("processes");

		// Closes the root element opened at the start of this method.
		builder.Write("</notifications>");
	}

	public void WriteToXml(ConfigNode config)
	{
	}

	#region IReplicableItem...

	/// <summary>
	/// Serialises the whole object with ExportToXml into a non-indented builder and reports its
	/// format as "xml".
	/// </summary>
	public string ItemGetData(out string format)
	{
		format = "xml";
		var builder = new CrystalXmlBuilder(CrystalXmlWriter.DefaultNotIndented, null, 0);
		this.ExportToXml(builder);
		return builder.ToString();
	}

	/// <summary>
	/// Throws NotSupportedException, so callers cannot ask this item for its dependencies.
	/// </summary>
	public List<IReplicableItem> ItemGetDependencies()
	{
		throw new System.NotSupportedException();
	}

	#endregion

}
