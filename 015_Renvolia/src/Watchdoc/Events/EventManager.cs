/*
 * Central notification hub: it loads the "notifications" configuration node, adds any missing
 * default events and templates, and owns the mail, netsend and custom-process notifiers, which are
 * started, stopped and switched to synchronous mode together. Templates become final text through
 * ExpandMailMacros. It resolves $WML{...} translations first, then the macros for the job,
 * printer, queue, supplies and account, and finally server-wide macros; MacroExpandTest picks the
 * branch of each $?NAME{true}|{false} block. Callers use the Send* methods: each checks IsReady,
 * builds an event object, executes it and swallows every exception. Init must run before anything
 * reads ConfigNotifications, and Reboot runs Shutdown and Init again on the same instance.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;

using NodaTime;

using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Logging;
using Renvolia.Globalization.Wml;
using Renvolia.Licensing;
using Renvolia.Payment.Pmv;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Web;

using Oem = Renvolia.Oem;

using AWDSpoolMonitor = Renvolia.Watchdoc.SpoolMonitor.AWDSpoolMonitor;
using Filter = Renvolia.Watchdoc.Filters.Filter;
using FilterManager = Renvolia.Watchdoc.Filters.FilterManager;
using HAL = Renvolia.Watchdoc.HAL;
using IJob = Renvolia.Watchdoc.HAL.IJob;
using IPrinter = Renvolia.Watchdoc.HAL.IPrinter;
using IPrinterQueue = Renvolia.Watchdoc.HAL.IPrinterQueue;
using Job = Renvolia.Watchdoc.Jobs.Job;
using JobQueue = Renvolia.Watchdoc.Queues.JobQueue;
using MailNotifier = Renvolia.Watchdoc.Notifications.Mails.MailNotifier;
using NetSendNotifier = Renvolia.Watchdoc.Notifications.NetSend.NetSendNotifier;
using CustomProcessNotifier = Renvolia.Watchdoc.Notifications.Custom.CustomProcessNotifier;
using PaymentTransaction = Renvolia.Watchdoc.Pricings.PaymentTransaction;
using PrinterSuppliesEventArgs = Renvolia.Watchdoc.HAL.PrinterSuppliesEventArgs;
using RemoteQueue = Renvolia.Watchdoc.Queues.RemoteQueue;
using WatchdocContext = Renvolia.Watchdoc.SpoolMonitor.WatchdocContext;
using WatchdocLicense = Renvolia.Watchdoc.SpoolMonitor.WatchdocLicense;
using UserCardLessEvent = Renvolia.Watchdoc.SpoolMonitor.Events.UserCardLessEvent;
using UserSelfRegisteredEvent = Renvolia.Watchdoc.SpoolMonitor.Events.UserSelfRegisteredEvent;

namespace Renvolia.Watchdoc.Events
{
	/// <summary>Gère l'envoi des notifications par mail et netsend</summary>
	public class EventManager
	{
		//note: Need visibility in Watchdoc.Notifications.cs
		internal ConfigNode ConfigNotifications;

		// Summary:
		//     Représente la chaine de séparation de cibles d'une destination par événement
		internal const char TargetsSeparator = ';';

		/// <summary>
		/// Logger shared by every instance; the IsVerbose, IsDebug, IsInfo and IsWarning checks
		/// below keep the costlier messages from being built when that level is off.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("EVT", "EventManager");
		/// <summary>
		/// Array form of TargetsSeparator, in the shape string.Split expects, for breaking a target
		/// field such as "$ADMIN;$REPLYTO" into its entries.
		/// </summary>
		internal static readonly char[] TargetsSeparators = new[] { TargetsSeparator };

		/// <summary>Instance WatchdocContext dans lequel sont manipulés des événements par cet EventManager</summary>
		internal WatchdocContext Context { get; }

		/// <summary>Renvoie l'objet dédié à la gestion des événements par mail</summary>
		public MailNotifier Mails { get; }

		/// <summary>Renvoie l'objet dédié à la gestion des événements par netsend</summary>
		public NetSendNotifier NetSends { get; }

		/// <summary>Renvoie l'objet dédié à la gestion des événements déclenchant des process locaux</summary>
		public CustomProcessNotifier CustomProcesses { get; }

		/// <summary>
		/// Only wires the three notifiers to this manager. ConfigNotifications stays unset until
		/// Init, so members that read the configuration, IsReady included, are meant for use after
		/// Init.
		/// </summary>
		public EventManager(WatchdocContext context)
		{
			this.Context = context;
			this.Mails = new MailNotifier(this);
			this.NetSends = new NetSendNotifier(this);
			this.CustomProcesses = new CustomProcessNotifier(this);
		}

		#region Renvolia.Sioux

		/// <summary>Is HTTPS enabled on the Sioux HTTP server hosted by the Watchdoc Service (local-level only)</summary>
		public bool IsHttpsEnabled
		{
			// The server-local "local/web-https" setting wins. Only when it is absent does
			// "config/links-as-https" from the notifications node apply, and false is the last
			// fallback.
			get { return this.Context.ConfigServer.GetBoolean("local/web-https") ?? this.ConfigNotifications.GetBoolean("config/links-as-https") ?? false; }
		}

		/// <summary>Is the 'Prefix By Server' option enabled? (all prefixs generated will be prefixed by the server name, unless specified otherwise)</summary>
		public bool IsPrefixByServer => this.ConfigNotifications.GetBoolean("config/prefix-server-name", true);

		/// <summary>Returns the current http prefix (either http:// or https://)</summary>
		public string HttpPrefix => IsHttpsEnabled ? "https://" : "http://";

		/// <summary>Returns the current Watchdoc Web external port (as configured on the Sioux HTTP server)</summary>
		public string UrlWebPort
		{
			get
			{
				// Same precedence as IsHttpsEnabled: the server-local port, then the notifications
				// "config/url-port", then 0.
				var port = this.Context.ConfigServer.GetInt("local/web-http-port") ?? this.ConfigNotifications.GetInt("config/url-port", 0);
				// The suffix is omitted for 0 (unset) and for 80. So 8080 gives ":8080" and 80
				// gives an empty string, while 443 is still written as ":443".
				return port > 0 && port != 80 ? ":" + port.ToString() : string.Empty;
			}
		}

		/// <summary>Returns the current Web prefix/virtual path</summary>
		public string UrlWebPrefix => this.Context.ConfigServer.GetString("local/web-prefix") ?? this.ConfigNotifications.GetString("config/url-prefix", "/" + Oem.Watchdoc.Name);

		public string UrlWebClient => this.HttpPrefix + this.UrlWebHostName + this.UrlWebPort + this.UrlWebPrefix + "/";

		public string UrlWebAdmin => this.HttpPrefix + this.UrlWebHostName + this.UrlWebPort + this.UrlWebPrefix + "/admin/";

		/// <summary>
		/// Host part of every generated link: the configured "local/web-dns" when set, otherwise
		/// the DNS name the context reports for the server.
		/// </summary>
		public string UrlWebHostName => this.Context.ConfigServer.GetString("local/web-dns", this.Context.ServerDns);

		/// <summary>
		/// Optional value that ComputeUrlWebPath adds as the first query parameter "server="; null
		/// or empty adds nothing.
		/// </summary>
		public string UrlWebServerId => this.Context.ConfigServer.GetString("local/web-server-id");

		/// <summary>
		/// The image path is appended to UrlWebClient, which already ends with '/'.
		/// </summary>
		public string ComputeSkinImageUrl(string image)
		{
			return this.UrlWebClient + "Skins/Standard/Images/" + image;
		}

		/// <summary>
		/// Builds a link from a base prefix. A non-empty path is appended as given; otherwise a
		/// trailing '/' is ensured. A configured server id always comes first in the query, and the
		/// caller's query follows after '&amp;'. Example: prefix ".../wd/", path "detail.asp",
		/// query "jobid=7" and server id "S1" give ".../wd/detail.asp?server=S1&amp;jobid=7";
		/// without a server id the result is ".../wd/detail.asp?jobid=7".
		/// </summary>
		public string ComputeUrlWebPath(string prefix, string path, string querystring)
		{
			Contract.NotNull(prefix, nameof(prefix));

			var url = prefix;
			if (!string.IsNullOrEmpty(path))
				url += path;
			else if (url[url.Length - 1] != '/')
				url += '/';
			string serverId = this.UrlWebServerId;
			if (String.IsNullOrEmpty(querystring))
			{
				if (!string.IsNullOrEmpty(serverId))
					return url + "?server=" + serverId;
				else
					return url;
			}
			else
			{
				if (!string.IsNullOrEmpty(serverId))
					return url + "?server=" + serverId + '&' + querystring;
				else
					return url + '?' + querystring;
			}
		}

		/// <summary>
		/// Builds a new theme object from the config/themes/theme settings on each call. A missing
		/// color falls back to the same values UpdateConfigToLast writes into a new default theme,
		/// and the logo path falls back to null.
		/// </summary>
		public NotificationTheme GetCurrentTheme()
		{
			return new NotificationTheme
			{
				CustomLogoPath = this.ConfigNotifications.GetString("config/themes/theme/custom-logo-path", null),
				PrimaryBackgroundColor = this.ConfigNotifications.GetString("config/themes/theme/primary-background-color", "#FD5F19"),
				PrimaryForegroundColor = this.ConfigNotifications.GetString("config/themes/theme/primary-foreground-color", "#FFFFFF"),
				SecondaryBackgroundColor = this.ConfigNotifications.GetString("config/themes/theme/secondary-background-color", "#FC6E2F"),
				SecondaryForegroundColor = this.ConfigNotifications.GetString("config/themes/theme/secondary-foreground-color", "#FFFFFF")
			};
		}

		#endregion

		#region Configuration générale de l'EventManager

		/// <summary>Renvoie l'adresse mail de l'administrateur du serveur</summary>
		public string MailAdmin => this.Context.Server.AdminMail;

		/// <summary>Renvoie l'adresse mail utilisée lors d'une réponse à une demande</summary>
		public string MailReply => this.ConfigNotifications.GetString("config/mail-reply", this.MailFrom);

		/// <summary>Renvoie l'adresse mail utilisée lors d'une soumission d'un mail</summary>
		public string MailFrom => this.Context.MailFrom;

		/// <summary>Renvoie l'adresse du responsable serveur (Manager)</summary>
		public string MailManager => this.ConfigNotifications.GetString("config/mail-manager", this.Context.Server.AdminMail);

		/// <summary>Renvoie l'adresse du Service d'Approvisionnement</summary>
		public string MailSupplyBuyer => this.Context.MailSupplyBuyer;

		/// <summary>Renvoie l'adresse du Service de Support</summary>
		public string MailSupport => this.Context.MailSupport;

		/// <summary>Renvoie l'adresse du Service de Facturation</summary>
		public string MailPayment => this.Context.MailPayment;

		/// <summary>Renvoie l'adresse From à faire apparaître dans l'en-tête du mail</summary>
		public string MailFromName => "\"" + Oem.Watchdoc.Name + " (" + this.Context.ServerName + ")\" <" + this.MailFrom + ">";

		/// <summary>Renvoie le texte à mettre en préfixe au sujet de tous les mails</summary>
		public string MailSubjectPrefix => this.ConfigNotifications.GetString("config/mail-subject-prefix", string.Empty);

		/// <summary>Renvoie la signature à apposer aux mails envoyés à l'administrateur</summary>
		public string MailSignatureAdmin => this.ConfigNotifications.GetString("config/mail-signature-admin", string.Empty);

		/// <summary>Renvoie la signature à apposer aux mails envoyés aux utilisateurs</summary>
		public string MailSignatureUser => this.ConfigNotifications.GetString("config/mail-signature-user", string.Empty);

		/// <summary>Renvoie le nom du service à utiliser dans les messages Netsends</summary>
		public string PopUpServiceName => this.ConfigNotifications.GetString("config/popup-servicename", Oem.Watchdoc.Name);

		/// <summary>Renvoie la machine par défaut où envoyer les messages Netsends</summary>
		public string PopupDefaultTarget => this.ConfigNotifications.GetString("config/popup-default-target", "localhost");

		/// <summary>Renvoie l'URI où sont posées les notifications</summary>
		public string NotificationServerUri => this.ConfigNotifications.GetString("config/msgq-endpoint-uri", "https://127.0.0.1:5751/services/msgq");

		#endregion

		#region Init / Shutdown

		/// <summary>Charge la configuration des Notifications et démarre les EventSenders</summary>
		public void Init()
		{
			// Must come first: CheckConfiguration and the three notifiers' Init calls all read
			// ConfigNotifications.
			this.ConfigNotifications = this.Context.GetConfigNode("notifications", true);
			// Runs the upgrade before the notifiers start, so they see any default events and
			// templates it adds.
			this.CheckConfiguration();
			this.Mails.Init();
			this.NetSends.Init();
			this.CustomProcesses.Init();
		}

		/// <summary>
		/// Applies one flag to all three notifiers so they always agree on synchronous sending.
		/// </summary>
		public void SetSynchronousMode(bool value)
		{
			this.Mails.IsSynchronous = value;
			this.NetSends.IsSynchronous = value;
			this.CustomProcesses.IsSynchronous = value;
		}

		public void Shutdown()
		{
			if (Sioux.IsVerbose)
				Sioux.Verbose("Stopping Event Manager...");

			// The fixed two-second pause happens only when some notifier still has queued work; it
			// does not wait for the queues to empty. With nothing pending, shutdown goes on at
			// once.
			if (this.Mails.Count > 0L || this.NetSends.Count > 0L || this.CustomProcesses.PendingCount > 0)
				Thread.Sleep(2000); // on arrête les envois proprements

			this.Mails.Shutdown();
			this.NetSends.Shutdown();
			this.CustomProcesses.Shutdown();

			// Drops the loaded node so that reads while stopped go to an empty node instead of the
			// previous configuration; IsReady is derived from this field.
			this.ConfigNotifications = ConfigNode.Empty;

			if (Sioux.IsDebug)
				Sioux.Debug("Event Manager stopped");
		}

		/// <summary>
		/// Every Send* method returns early when this is false. It reads the node assigned by Init.
		/// </summary>
		public bool IsReady => this.ConfigNotifications.XPath != null;

		/// <summary>Recharge la configuration de l'eventmanager et arrête + redémarre les envois</summary>
		public void Reboot()
		{
			Sioux.Info("Reloading EventManager configuration...");
			this.Shutdown();

			// Taken between Shutdown and Init, so it marks when the reload began.
			// NotifyConfigChanged sets the same property.
			this.LastConfigUpdate = DateTime.Now;

			this.Init();
		}

		#endregion

		#region CheckConfiguration / Upgrade

		public void CheckConfiguration()
		{
			// Tracks whether either upgrade step changed the configuration, so it is saved at most
			// once.
			bool changed = false;

			// '|=' on bool evaluates both sides, so CheckAndUpdateWmlLiterals still runs when
			// UpdateConfigToLast already reported a change; '||' would skip it.
			changed |= this.UpdateConfigToLast();
			changed |= this.Context.CheckAndUpdateWmlLiterals();

			if (changed)
			{
				if (Sioux.IsInfo) Sioux.Info("EventManager Configuration upgraded.");
				// Saves only when something changed, so an up-to-date configuration is not
				// rewritten on every start.
				Config.Save();
			}
		}

		/// <summary>
		/// One row per built-in event. Column 0 is the event id; column 1 is the key used as the id
		/// of its mail, netsend and process templates and inside their $WML keys. Column 2 holds
		/// eight '|' fields forming enabled/target pairs, and column 3 is the mail priority. A
		/// target field may join several targets with ';', as in "$ADMIN;$REPLYTO".
		/// </summary>
		private static string[,] GetDefaultEvents()
		{
			//note: Mail|NetSend|Msgq
			//note: doit rester sync avec WatchdocContext::LoadClassicConfig et WatchdocContext::UpgradeConfig
			return new[,]
			{
				{"$SERVICESTART",				"service-start",				"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"low"},
				{"$SERVICESTARTWARNING",		"service-start-warning",		"true|$ADMIN|true|$ADMIN|true|$ADMIN|false|$ADMIN",								"high"},
				{"$SERVICESTARTERROR",			"service-start-error",			"true|$ADMIN|true|$ADMIN|true|$ADMIN|false|$ADMIN",								"high"},
				{"$SERVICEERROR",				"service-error",				"true|$ADMIN|true|$ADMIN|true|$ADMIN|false|$ADMIN",								"high"},
				{"$SERVICESTOP",				"service-stop",					"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"low"},
				{"$SERVICESTOPERROR",			"service-stop-error",			"true|$ADMIN|true|$ADMIN|true|$ADMIN|false|$ADMIN",								"high"},
				{"$SERVICETEST",				"service-test",					"true|$ADMIN|true|$ADMIN;$REPLYTO|true|$ADMIN|false|$ADMIN",					"normal"},
				{"$SERVICELICENSE",				"service-license",				"true|$ADMIN|true|$ADMIN|true|$ADMIN|false|$ADMIN",								"high"},
				{"$INTERSERVERGOTOCACHE",		"interserver-go-to-cache",		"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"normal"},
				{"$INTERSERVERERROR",			"interserver-error",			"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"high"},
				{"$INTERSERVERONLINE",			"interserver-online",			"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"low"},
				{"$DSPCERTALMOSTEXPIRED",		"dspcert-almost-expired",		"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"normal"},
				{"$DSPCERTEXPIRED",				"dspcert-expired",				"true|$ADMIN|false|$ADMIN|true|$ADMIN|false|$ADMIN",							"high"},
				{"$JOBSPOOLED",					"job-spooled",					"true|$USER|false|$USER|true|$USER|false|$USER",								"normal"},
				{"$JOBPRINTING",				"job-printing",					"false|$USER|false|$USER|true|$USER|false|$USER",								"low"},
				{"$JOBPRINTED",					"job-printed",					"false|$USER|true|$USER|true|$USER|false|$USER",								"low"},
				{"$JOBSCANNED",					"job-scanned",					"false|$USER|true|$USER|true|$USER|false|$USER",								"low"},
				{"$JOBINFOPRINTED",				"job-infoprinted",				"true|$USER|false|$USER|false|$USER|false|$USER",								"low"},
				{"$JOBREDIRECTED",				"job-redirected",				"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBDELETED",					"job-deleted",					"true|$USER|false|$USER|true|$USER|false|$USER",								"low"},
				{"$JOBTIMEOUT",					"job-timeout",					"true|$USER|true|$USER|true|$USER|false|$USER",									"low"},
				{"$JOBOVERQUOTA",				"job-overquota",				"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBERROR",					"job-error",					"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBSCANERROR",				"scan-error",					"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBSCANERRORFILETOOLARGE",	"scan-error-file-too-large",	"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBSCANQUEUEERROR",			"scan-queue-error",				"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBANALYSEERROR",			"job-analyse-error",			"true|$USER|false|$USER|true|$USER|false|$USER",								"high"},
				{"$JOBACCOUNTINGWARNING",		"job-accounting-warning",		"true|$USER|true|$USER|true|$USER|false|$USER",									"high"},
				{"$JOBACCOUNTINGERROR",			"job-accounting-error",			"true|$USER;$QUEUEQUOTA|true|$USER;$QUEUEQUOTA|true|$USER;$QUEUEQUOTA|false|$USER;$QUEUEQUOTA",	"high"},
				{"$PRINTERERROR",				"printer-error",				"true|$QUEUESUPPORT|true|$QUEUESUPPORT|true|$QUEUESUPPORT|false|$QUEUESUPPORT",	"high"},
				{"$PRINTERUNREACHABLE",			"printer-unreachable",			"true|$QUEUESUPPORT|false|$QUEUESUPPORT|true|$QUEUESUPPORT|false|$QUEUESUPPORT",		"high"},
				{"$PRINTERWARNING",				"printer-warning",				"true|$QUEUESUPPORT|false|$QUEUESUPPORT|true|$QUEUESUPPORT|false|$QUEUESUPPORT",		"normal"},
				{"$QUEUEADDED",				"queue-added",					"true|$QUEUEADMIN;$ADMIN|false|$QUEUEADMIN;$ADMIN|true|$QUEUEADMIN;$ADMIN|false|$QUEUEADMIN;$ADMIN", "low"},
				{"$QUEUEREMOVED",			"queue-removed",				"true|$QUEUEADMIN|false|$QUEUEADMIN|true|$QUEUEADMIN|false|$QUEUEADMIN",											"low"},
				{"$REMOTEQUEUECHANGED",		"remotequeue-changed",			"true|$QUEUEADMIN|false|$QUEUEADMIN|true|$QUEUEADMIN|false|$QUEUEADMIN",											"low"},
				{"$USERSELFREGISTERED",		"user-selfregistered",			"true|$USER|false|$USER|false|$USER|false|$USER",												"normal"},
				{"$USERCARDLESS",			"user-cardless",				"true|$USER|false|$USER|false|$USER|false|$USER",												"low"}
			};
		}

		/// <summary>
		/// Adds an event node under "events" with mail, netsend and process children, each pointing
		/// at template key wml. Mail takes fields 0 and 1, netsend 2 and 3, and process 6 and 7.
		/// For "$SERVICETEST" that makes mail enabled for $ADMIN, netsend enabled for
		/// "$ADMIN;$REPLYTO", and process disabled for $ADMIN. The string needs at least eight
		/// fields or the indexing throws.
		/// </summary>
		private void CreateEventIfMissing(string id, string wml, string defaults)
		{
			// The id is placed inside single quotes in the XPath; UpdateConfigToLast checks it
			// with KTL.CheckIsValidXmlId before calling here.
			if (this.ConfigNotifications.NodeExists("events/event[@id='" + id + "']"))
				return;

			//Mail|NetSend|Msgq|Process
			var defs = defaults.Split(new[] { '|' });
			var node = this.ConfigNotifications.CreateNode("events", "event");
			node.SetAttribute("id", id);
			var nodeMail = Config.CreateNode(node, "mail");
			nodeMail.SetAttribute("id", wml);
			// Enabled only for the exact lowercase text "true"; any other value, "True" included,
			// gives false.
			nodeMail.SetAttribute("enabled", defs[0] == "true");
			nodeMail.SetAttribute("target", defs[1]);
			var nodeNetSend = Config.CreateNode(node, "netsend");
			nodeNetSend.SetAttribute("id", wml);
			nodeNetSend.SetAttribute("enabled", defs[2] == "true");
			nodeNetSend.SetAttribute("target", defs[3]);
			var nodeProcess = Config.CreateNode(node, "process");
			nodeProcess.SetAttribute("id", wml);
			nodeProcess.SetAttribute("enabled", defs[6] == "true");
			nodeProcess.SetAttribute("target", defs[7]);
		}

		/// <summary>
		/// Creates a mail template whose name, subject and body are only
		/// $WML{notifications/mails/&lt;id&gt;/...} placeholders. The real text comes from the
		/// language pack when MacroExpandWml runs at send time. The "mails" container is created
		/// first when missing.
		/// </summary>
		private void CreateMailNotificationIfMissing(string id, string priority)
		{
			if (this.ConfigNotifications.NodeExists("mails/mail[@id='" + id + "']"))
				return;

			if (!this.ConfigNotifications.NodeExists("mails"))
				this.ConfigNotifications.CreateNode("mails");

			var mail = this.ConfigNotifications.CreateNode("mails", "mail");
			mail.SetAttribute("id", id);
			Config.CreateNode(mail, "name").InnerText = "$WML{notifications/mails/" + id + "/name}";
			Config.CreateNode(mail, "subject").InnerText = "$WML{notifications/mails/" + id + "/subject}";
			Config.CreateNode(mail, "body").InnerText = "$WML{notifications/mails/" + id + "/body}";
			// A null or empty priority adds no priority element; otherwise it is stored
			// lower-cased, so "High" becomes "high".
			if (!string.IsNullOrEmpty(priority))
				Config.CreateNode(mail, "priority").InnerText = priority.ToLowerInvariant();
		}

		/// <summary>
		/// Same pattern as the mail template, for popup messages: a name and a message, both $WML
		/// placeholders under notifications/netsend/&lt;id&gt;.
		/// </summary>
		private void CreateNetSendNotificationIfMissing(string id)
		{
			if (this.ConfigNotifications.NodeExists("netsends/netsend[@id='" + id + "']"))
				return;

			if (!this.ConfigNotifications.NodeExists("netsends"))
				this.ConfigNotifications.CreateNode("netsends");

			var netsend = this.ConfigNotifications.CreateNode("netsends", "netsend");
			netsend.SetAttribute("id", id);
			Config.CreateNode(netsend, "name").InnerText = "$WML{notifications/netsend/" + id + "/name}";
			Config.CreateNode(netsend, "message").InnerText = "$WML{notifications/netsend/" + id + "/message}";
		}

		/// <summary>
		/// Same pattern for custom processes, with placeholders under
		/// notifications/process/&lt;id&gt;.
		/// </summary>
		private void CreateCustomProcessNotificationIfMissing(string id)
		{
			if (this.ConfigNotifications.NodeExists("processes/process[@id='" + id + "']"))
				return;

			if (!this.ConfigNotifications.NodeExists("processes"))
				this.ConfigNotifications.CreateNode("processes");

			var process = this.ConfigNotifications.CreateNode("processes", "process");
			process.SetAttribute("id", id);
			Config.CreateNode(process, "name").InnerText = "$WML{notifications/process/" + id + "/name}";
			Config.CreateNode(process, "message").InnerText = "$WML{notifications/process/" + id + "/message}";
		}

		/// <summary>
		/// Brings the notifications node up to the current layout and returns true when anything
		/// was added. A layout it cannot convert stops with InvalidOperationException. Otherwise it
		/// restores each missing default event with its three templates, then adds the schedules
		/// flag, a default schedule and a default theme when they are absent.
		/// </summary>
		private bool UpdateConfigToLast()
		{
			// Makes sure an "events" node exists, so the checks below never run against a missing
			// node.
			var events = this.ConfigNotifications.GetOrCreateConfigNode("events");

			// An "onServiceStart" child exists only in the old per-element layout, which this code
			// does not convert.
			if (events.NodeExists("onServiceStart"))
				throw new InvalidOperationException("Configuration is too old (v3.x)! Please migrate manually or reinstall the product.");

			// In the current layout, the mail id of $SERVICESTART is a plain key such as
			// "service-start"; an id starting with '$' marks the older format. A missing value
			// reads as empty and passes.
			if (events.GetString("event[@id=\"$SERVICESTART\"]/mail/@id", string.Empty).StartsWith("$", StringComparison.Ordinal))
				throw new InvalidOperationException("Configuration is too old (v4.x)! Please migrate manually or reinstall the product.");

			bool changed = false;
			var defaults = GetDefaultEvents();
			int len = defaults.GetLength(0);
			for (int i = 0; i < len; i++)
			{
				string id = defaults[i, 0];
				// Checks the table id before it is inserted into XPath here and in
				// CreateEventIfMissing.
				KTL.CheckIsValidXmlId(id);
				// Only whole events are restored. When the event node exists, its templates are
				// not rechecked.
				if (!events.NodeExists("event[@id='" + id + "']"))
				{
					Sioux.Warning("Creating missing default notification event '" + id + "'.");
					changed = true;
					// Templates are keyed by column 1. Each Create*IfMissing skips a template that
					// already exists, so a key shared by several events would still give one
					// template each.
					this.CreateEventIfMissing(id, defaults[i, 1], defaults[i, 2]);
					this.CreateMailNotificationIfMissing(defaults[i, 1], defaults[i, 3]);
					this.CreateNetSendNotificationIfMissing(defaults[i, 1]);
					this.CreateCustomProcessNotificationIfMissing(defaults[i, 1]);
				}
			}

			// A missing flag is written as "false", so scheduled reports stay off until
			// configured.
			XmlNode schedulesEnabled = this.ConfigNotifications.SelectSingleNode("config/schedules-enabled");
			if (schedulesEnabled == null)
			{
				schedulesEnabled = this.ConfigNotifications.GetOrCreateNode("config/schedules-enabled");
				schedulesEnabled.InnerXml = "false";
				changed = true;
			}

			XmlNode schedules = this.ConfigNotifications.SelectSingleNode("schedules");
			if (schedules == null)
			{
				schedules = this.ConfigNotifications.GetOrCreateNode("schedules");
				// Seeds one disabled monthly "UserReport" schedule. The id and cron text are
				// stored exactly as written.
				schedules.InnerXml = "<schedule id=\"a4060c54-a6e4-4e84-832b-e1001ab4cff2\"><enabled>false</enabled><template>UserReport</template><period>Month</period><cron>0 0 3 * *</cron></schedule>";
				changed = true;
			}

			XmlNode themes = this.ConfigNotifications.SelectSingleNode("config/themes");
			if (themes == null)
			{
				themes = this.ConfigNotifications.GetOrCreateNode("config/themes");
				// Default theme with the same colors GetCurrentTheme falls back to, so rendering
				// is the same whether or not this node existed.
				themes.InnerXml = "<theme id=\"default\"><primary-background-color>#FD5F19</primary-background-color><secondary-background-color>#FC6E2F</secondary-background-color><primary-foreground-color>#FFFFFF</primary-foreground-color><secondary-foreground-color>#FFFFFF</secondary-foreground-color></theme>";
				changed = true;
			}

			return changed;
		}

		/// <summary>
		/// Uses DateTime.Now, so local time. It holds DateTime.MinValue until Reboot or
		/// NotifyConfigChanged sets it.
		/// </summary>
		internal DateTime LastConfigUpdate { get; private set; }

		#endregion

		#region Helper Methods...

		/// <summary>
		/// Appends an awd:status fragment to sb through builder. Every notifier always reports
		/// whether it is enabled and running. When detailed is true and the notifier is enabled,
		/// queue sizes, totals and the last send and failure details follow. Dates equal to
		/// DateTime.MinValue mean "never" and are omitted, as are empty strings.
		/// </summary>
		public void OutputStatus(CrystalXmlWriter builder, StringBuilder sb, bool detailed)
		{
			// Indent levels: the wrapper element at 2 and its children one level deeper.
			const int DEPTH = 2;
			const int DEPTH_INFO = DEPTH + 1;

			builder.WriteLine(sb, "<awd:status id=\"eventmanager\">", DEPTH);

			builder.WriteTextNode(sb, "mail-enabled", this.Mails.IsEnabled, DEPTH_INFO);
			builder.WriteTextNode(sb, "mail-running", this.Mails.IsRunning, DEPTH_INFO);
			if (detailed)
			{
				if (this.Mails.IsEnabled)
				{
					builder.WriteTextNode(sb, "mail-smtp-server", this.Mails.SmtpSettings.SmtpServer, DEPTH_INFO);
					builder.WriteTextNode(sb, "mail-queue-count", this.Mails.Count, DEPTH_INFO);
					if (this.Mails.IsSending)
					{
						builder.WriteTextNode(sb, "mail-is-sending", true, DEPTH_INFO);
						if (!string.IsNullOrEmpty(this.Mails.SendingToAddress))
							builder.WriteTextNode(sb, "mail-sending-to", this.Mails.SendingToAddress, DEPTH_INFO);
						if (!string.IsNullOrEmpty(this.Mails.SendingSubject))
							builder.WriteTextNode(sb, "mail-sending-subject", this.Mails.SendingSubject, DEPTH_INFO);
					}

					builder.WriteTextNode(sb, "mail-total-sent", this.Mails.TotalSent, DEPTH_INFO);
					// Duration is written in whole milliseconds; the int cast drops the fraction.
					if (this.Mails.LastSentDate != DateTime.MinValue)
					{
						builder.WriteTextNode(sb, "mail-last-sent-date", this.Mails.LastSentDate, DEPTH_INFO);
						builder.WriteTextNode(sb, "mail-last-sent-duration", (int)this.Mails.LastSentDuration.TotalMilliseconds, DEPTH_INFO);
					}

					builder.WriteTextNode(sb, "mail-total-failed", this.Mails.TotalFailed, DEPTH_INFO);
					if (this.Mails.LastHasFailed)
						builder.WriteTextNode(sb, "mail-last-has-failed", true, DEPTH_INFO);
					if (this.Mails.LastFailedDate != DateTime.MinValue)
						builder.WriteTextNode(sb, "mail-last-failed-date", this.Mails.LastFailedDate, DEPTH_INFO);
					if (!string.IsNullOrEmpty(this.Mails.LastErrorMessage))
						builder.WriteTextNode(sb, "mail-last-error", this.Mails.LastErrorMessage, DEPTH_INFO);
				}
			}

			// Read straight from configuration, unlike the other values, which come from the
			// notifiers.
			builder.WriteTextNode(sb, "schedules-enabled", this.ConfigNotifications.GetBoolean("config/schedules-enabled", false), 0);
			builder.WriteTextNode(sb, "netsend-enabled", this.NetSends.IsEnabled, DEPTH_INFO);
			builder.WriteTextNode(sb, "netsend-running", this.NetSends.IsRunning, DEPTH_INFO);
			if (detailed)
			{
				if (this.NetSends.IsEnabled)
				{
					// The netsend section reports NotificationServerUri, the message-queue
					// endpoint.
					builder.WriteTextNode(sb, "msgq-endpoint-uri", this.NotificationServerUri, DEPTH_INFO);
					builder.WriteTextNode(sb, "netsend-queue-count", this.NetSends.Count, DEPTH_INFO);

					builder.WriteTextNode(sb, "netsend-total-sent", this.NetSends.TotalSent, DEPTH_INFO);
					if (this.NetSends.LastSentDate != DateTime.MinValue)
					{
						builder.WriteTextNode(sb, "netsend-last-sent-date", this.NetSends.LastSentDate, DEPTH_INFO);
						builder.WriteTextNode(sb, "netsend-last-sent-duration", (int)this.NetSends.LastSentDuration.TotalMilliseconds, DEPTH_INFO);
					}

					builder.WriteTextNode(sb, "netsend-total-failed", this.NetSends.TotalFailed, DEPTH_INFO);
					if (this.NetSends.LastHasFailed)
						builder.WriteTextNode(sb, "netsend-last-has-failed", true, DEPTH_INFO);
					if (this.NetSends.LastFailedDate != DateTime.MinValue)
						builder.WriteTextNode(sb, "netsend-last-failed-date", this.NetSends.LastFailedDate, DEPTH_INFO);
					if (!string.IsNullOrEmpty(this.NetSends.LastErrorMessage))
						builder.WriteTextNode(sb, "netsend-last-error", this.NetSends.LastErrorMessage, DEPTH_INFO);
				}
			}

			builder.WriteTextNode(sb, "process-enabled", this.CustomProcesses.IsEnabled, DEPTH_INFO);
			builder.WriteTextNode(sb, "process-running", this.CustomProcesses.IsRunning, DEPTH_INFO);
			if (detailed)
			{
				if (this.CustomProcesses.IsEnabled)
				{
					// The process notifier also reports how many workers run concurrently.
					builder.WriteTextNode(sb, "process-workers-count", this.CustomProcesses.ConcurrentWorkers, DEPTH_INFO);
					builder.WriteTextNode(sb, "process-queue-count", this.CustomProcesses.PendingCount, DEPTH_INFO);
					if (this.CustomProcesses.IsExecuting)
					{
						builder.WriteTextNode(sb, "process-is-executing", true, DEPTH_INFO);
						if (!string.IsNullOrEmpty(this.CustomProcesses.ExecutingCommand))
							builder.WriteTextNode(sb, "process-executing", this.CustomProcesses.ExecutingCommand, DEPTH_INFO);
					}

					builder.WriteTextNode(sb, "process-total-exec", this.CustomProcesses.TotalExecuted, DEPTH_INFO);
					if (this.CustomProcesses.LastExecutionDate != DateTime.MinValue)
					{
						builder.WriteTextNode(sb, "process-last-exec-date", this.CustomProcesses.LastExecutionDate, DEPTH_INFO);
						builder.WriteTextNode(sb, "process-last-exec-duration", (int)this.CustomProcesses.LastExecutionDuration.TotalMilliseconds, DEPTH_INFO);
					}

					builder.WriteTextNode(sb, "process-total-failed", this.CustomProcesses.TotalFailed, DEPTH_INFO);
					if (this.CustomProcesses.LastHasFailed)
						builder.WriteTextNode(sb, "process-last-has-failed", true, DEPTH_INFO);
					if (this.CustomProcesses.LastFailedDate != DateTime.MinValue)
						builder.WriteTextNode(sb, "process-last-failed-date", this.CustomProcesses.LastFailedDate, DEPTH_INFO);
					if (!string.IsNullOrEmpty(this.CustomProcesses.LastErrorMessage))
						builder.WriteTextNode(sb, "process-last-error", this.CustomProcesses.LastErrorMessage, DEPTH_INFO);
				}
			}

			builder.WriteLine(sb, "</awd:status>", DEPTH);
		}

		#endregion

		#region Génération du HTML d'un mail

		/// <summary>
		/// Opens an HTML document whose title holds the product name, server version and
		/// HTML-encoded server name, and leaves the body open. Callers append the body and pass the
		/// same builder to CloseHtmlMail, which closes body and html and returns the text.
		/// </summary>
		public StringBuilder OpenHtmlMail()
		{
			var sb = new StringBuilder(1024);
			sb.Append("<html>\r\n\t<head><title>" + Oem.Watchdoc.Name + " v");
			sb.Append(this.Context.ServerVersion);
			sb.Append(" - ");
			sb.Append(HtmlEncoder.Encode(this.Context.ServerName));
			sb.Append("</title></head>\r\n\t<body>\r\n");
			return sb;
		}

		public string CloseHtmlMail(StringBuilder sb)
		{
			sb.Append("\r\n\t</body>\r\n</html>");
			return sb.ToString();
		}

		/// <summary>
		/// Reading this property can write configuration. When "config/mail-html-header" is empty,
		/// it stores the $WML{mails/html-header} placeholder and returns it, so callers still need
		/// to run MacroExpandWml on the result.
		/// </summary>
		public string MailHtmlPrefix
		{
			get
			{
				var header = this.ConfigNotifications.GetString("config/mail-html-header");
				if (string.IsNullOrEmpty(header))
				{
					header = "$WML{mails/html-header}";
					this.ConfigNotifications.SetString("config/mail-html-header", header);
				}

				return header;
			}
		}

		#endregion

		#region Macros testing (ex: $?MACRO{...|..})

		/// <summary>
		/// Resolves every occurrence of a conditional block in s. The text up to the first '}' is
		/// the true branch; a "|{" right after it opens the false branch, which ends at the next
		/// '}'. With macro "$?X{", "A$?X{yes}|{no}B" becomes "AyesB" for true and "AnoB" for false,
		/// and "A$?X{yes}B" gives "AB" for false. Braces do not nest, since the first '}' ends a
		/// branch.
		/// </summary>
		public static string MacroExpandTest(string s, string macro, bool value)
		{
			// Null or empty input is returned unchanged.
			if (string.IsNullOrEmpty(s)) return s;
			try
			{
				int pos;
				// Loops until the macro no longer appears. The chosen branch is spliced back in,
				// so a branch that itself contains the macro is resolved on a later pass.
				while ((pos = s.IndexOf(macro, StringComparison.Ordinal)) >= 0)
				{
					string sHead = (pos == 0) ? string.Empty : s.Substring(0, pos);
					pos += macro.Length;
					string sCondTrue, sCondFalse, sTail;
					int endpos = s.IndexOf('}', pos); // on cherche la premiere accolade fermée
					// IndexOf returns -1 when no '}' follows, which is below pos. An unterminated
					// block then takes the rest of the string as its true branch and has no false
					// branch.
					if (endpos < pos)
					{ // pas d'accolade de fin --> on prend tout le reste
						sCondTrue = s.Substring(pos);
						sCondFalse = string.Empty;
						sTail = string.Empty;
					}
					else
					{ // on a trouvé une accolade fermée
						sCondTrue = s.Substring(pos, endpos - pos);
						// The false branch is recognised only when "|{" comes directly after the
						// closing brace, with nothing in between.
						if (endpos + 2 < s.Length && s[endpos + 1] == '|' && s[endpos + 2] == '{')
						{ // on a un |{}
							int endpos2 = s.IndexOf('}', endpos + 3);
							if (endpos2 < endpos)
							{ // pas d'accolade de fin --> on prend tout le reste
								sCondFalse = s.Substring(endpos + 3);
								sTail = string.Empty;
							}
							else
							{ // on a trouvé une accolade fermée
								sCondFalse = s.Substring(endpos + 3, endpos2 - endpos - 3);
								sTail = s.Substring(endpos2 + 1);
							}
						}
						else
						{ // pas de |{} --> on garde le tail
							sCondFalse = string.Empty;
							sTail = (endpos + 1 < s.Length) ? s.Substring(endpos + 1) : string.Empty;
						}
					}
					s = sHead + (value ? sCondTrue : sCondFalse) + sTail;
				}
				return s;
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Failed to expand conditional macro '" + macro + "' : [" + ex.GetType().Name + "] " + ex.Message);
				// Logs the macro name with the exception, then rethrows so the caller decides what
				// happens; many callers wrap these calls in their own catch.
				throw;
			}
		}

		#endregion

		#region MacroExpand* ...

		#region MacroExpandWml(s) --> remplace l'expression '$WML{...}' par la traduction correspondante (si elle existe) sinon retourne la chaine orginiale ***

		/// <summary>
		/// Replaces each $WML{key} with wmlPack's message for that key. All copies of one token are
		/// replaced at once, and a translation that itself contains $WML{...} is expanded on a
		/// later pass. When required is true and a key has no message, a warning is logged and the
		/// text comes back with that token and every later one still in place. When not required, a
		/// missing message just removes the token.
		/// </summary>
		public string MacroExpandWml(WmlLanguagePack wmlPack, string text, bool required)
		{
			int pos;
			while ((pos = text.IndexOf("$WML{", StringComparison.Ordinal)) >= 0)
			{
				// 5 is the length of "$WML{", so start is the first key character. For "Hi
				// $WML{a/b}", pos is 3, start is 8 and the key read is "a/b".
				int start = pos + 5;
				int end = text.IndexOf('}', start);
				string key = text.Substring(start, end - start);
				string value = wmlPack.GetMessage(key);
				if (required && string.IsNullOrEmpty(value))
				{
					if (Sioux.IsWarning)
						Sioux.Warning("WML label '" + key + "' was not found! Please update all data/lang_service_*.xml");
					return text;
				}
				text = text.Replace("$WML{" + key + "}", value);
			}
			return text;
		}

		#endregion

		/// <summary>
		/// Overload for callers without printer-supplies data; passes null for it.
		/// </summary>
		public string ExpandMailMacros(WmlLanguagePack wmlPack, string text, IJob job, IPrinterQueue queue, IPrinter printer, IPmvAccount pmv)
		{
			return this.ExpandMailMacros(wmlPack, text, job, queue, printer, pmv, null);
		}

		/// <summary>
		/// Fills a template for the given objects. Translations come first, so macros inside
		/// translated text are expanded too. Each object pass runs only for a non-null object. The
		/// generic pass runs last: it turns leftover $?JOB, $?QUEUE and $?DEVICE blocks into their
		/// false branch, and its short macros such as $ADMIN run only after longer ones like
		/// $ADMIN_EMAIL are already gone.
		/// </summary>
		public string ExpandMailMacros(WmlLanguagePack wmlPack, string text, IJob job, IPrinterQueue queue, IPrinter printer, IPmvAccount pmv, PrinterSuppliesEventArgs args)
		{
			Contract.NotNull(text, nameof(text));

			// traduction
			if (text.IndexOf("$WML{", StringComparison.Ordinal) >= 0)
				text = this.MacroExpandWml(wmlPack, text, true);

			if (job != null)
				text = this.ExpandMailMacrosJob(wmlPack, text, job);
			if (printer != null)
				text = this.ExpandMailMacrosPrinter(wmlPack, text, printer);
			if (queue != null)
				text = this.ExpandMailMacrosQueue(wmlPack, text, queue);
			if (args != null)
				text = this.ExpandMailMacrosSupplies(wmlPack, text, args);
			if (pmv != null)
				text = this.ExpandMailMacrosPmv(wmlPack, text, pmv);

			text = ExpandMailMacrosGeneric(wmlPack, text);

			return text;
		}

		/// <summary>
		/// Server-wide pass. The job, queue, device, has-errors and whiteboard conditions are
		/// always resolved to false here; the service-status and license conditions come from the
		/// context. Then plain macros for date, server, admin, URLs, license, skin and mail title
		/// are replaced. Most groups have their own try, so one failure leaves the others working.
		/// </summary>
		public string ExpandMailMacrosGeneric(WmlLanguagePack wmlPack, string text)
		{
			var context = this.Context;
			var license = context.License;

			// macros conditionnelles

			if (text.IndexOf("$?", StringComparison.Ordinal) >= 0)
			{
				if (text.IndexOf("$?JOB{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOB{", false);
				if (text.IndexOf("$?QUEUE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUE{", false);
				if (text.IndexOf("$?DEVICE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?DEVICE{", false);
				if (text.IndexOf("$?HAS_ERRORS{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?HAS_ERRORS{", false);
				try
				{
					if (text.IndexOf("$?WHITEBOARD_COUNT{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?WHITEBOARD_COUNT{", false);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro SYSCOND expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}


				if (text.IndexOf("$?ERROR", StringComparison.Ordinal) >= 0)
				{
					// The presence test omits the '{', but the expanded macro includes it. Each
					// block takes its true branch when the matching service is offline.
					if (text.IndexOf("$?ERRORSPOOLER", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?ERRORSPOOLER{", !context.StatusFlags.SpoolerIsOnline);
					if (text.IndexOf("$?ERRORSTATS", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?ERRORSTATS{", !context.StatusFlags.StatsIsOnline);
					if (text.IndexOf("$?ERRORPMV", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?ERRORPMV{", !context.StatusFlags.BankIsOnline);
				}

				try
				{
					// The license may be null; every license condition is then false.
					if (text.IndexOf("$?LICENSEISVALID", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?LICENSEISVALID{", license?.IsValid ?? false);
					if (text.IndexOf("$?LICENSEISEXPIRED", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?LICENSEISEXPIRED{", license?.IsExpired ?? false);
					if (text.IndexOf("$?LICENSEWILLEXPIRE", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?LICENSEWILLEXPIRE{", license != null && license.ExpirationDate < DateTime.MaxValue);
					if (text.IndexOf("$?LICENSEWILLSOONEXPIRE", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?LICENSEWILLSOONEXPIRE{", license?.WillExpireSoon ?? false);
					if (text.IndexOf("$?LICENSEISDEMO", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?LICENSEISDEMO{", license?.IsDemoVersion ?? false);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro ?LICENSE expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}

			// After the conditionals, there is nothing more to do when no '$' is left.
			if (text.IndexOf('$') < 0)
				return text;

			// macros générales
			try
			{
				// $DATE and $TIME use the current local time, formatted by the language pack.
				if (text.IndexOf("$DATE", StringComparison.Ordinal) >= 0) text = text.Replace("$DATE", wmlPack.FormatDate(DateTime.Now));
				if (text.IndexOf("$TIME", StringComparison.Ordinal) >= 0) text = text.Replace("$TIME", wmlPack.FormatTime(DateTime.Now));
				// Order matters. "$SERVERDESCRIPTION" and "$SERVERLOCATION" must go before
				// "$SERVER", and "$ADMINMAIL" and "$ADMINPHONE" before "$ADMIN", because the
				// shorter macro is a prefix of the longer ones and would consume their start.
				if (text.IndexOf("$SERVERDESCRIPTION", StringComparison.Ordinal) >= 0) text = text.Replace("$SERVERDESCRIPTION", HtmlEncoder.Encode(context.Server.Description));
				if (text.IndexOf("$SERVERLOCATION", StringComparison.Ordinal) >= 0) text = text.Replace("$SERVERLOCATION", HtmlEncoder.Encode(context.Server.Location));
				// $SERVER is the machine name from HardwareInfo, not the configured server name
				// used in $MAILTITLE.
				if (text.IndexOf("$SERVER", StringComparison.Ordinal) >= 0) text = text.Replace("$SERVER", HtmlEncoder.Encode(HardwareInfo.MachineName));
				if (text.IndexOf("$VERSION", StringComparison.Ordinal) >= 0) text = text.Replace("$VERSION", HtmlEncoder.Encode(AWDSpoolMonitor.ServerVersion));
				if (text.IndexOf("$ADMINMAIL", StringComparison.Ordinal) >= 0) text = text.Replace("$ADMINMAIL", HtmlEncoder.Encode(context.Server.AdminMail));
				if (text.IndexOf("$ADMINPHONE", StringComparison.Ordinal) >= 0) text = text.Replace("$ADMINPHONE", HtmlEncoder.Encode(context.Server.AdminPhone));
				if (text.IndexOf("$ADMIN", StringComparison.Ordinal) >= 0) text = text.Replace("$ADMIN", HtmlEncoder.Encode(context.Server.AdminName));

				// Admin and client home links, plus the cards view of the account page; each gets
				// the server parameter added by ComputeUrlWebPath.
				if (text.IndexOf("$URL_WEBPACK", StringComparison.Ordinal) >= 0) text = text.Replace("$URL_WEBPACK", this.ComputeUrlWebPath(this.UrlWebAdmin, null, null));
				if (text.IndexOf("$URL_CLIENT", StringComparison.Ordinal) >= 0) text = text.Replace("$URL_CLIENT", this.ComputeUrlWebPath(this.UrlWebClient, null, null));
				if (text.IndexOf("$URL_MYCARDS", StringComparison.Ordinal) >= 0) text = text.Replace("$URL_MYCARDS", this.ComputeUrlWebPath(this.UrlWebClient, "/account.asp", "displayMode=cards"));

				// The whiteboard macro is always replaced by an empty string.
				if (text.IndexOf("$WHITEBOARD_HTML", StringComparison.Ordinal) >= 0) text = text.Replace("$WHITEBOARD_HTML", string.Empty);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro SYSTEM expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}


			// macros de license
			if (text.IndexOf("$LICENSE", StringComparison.Ordinal) >= 0)
			{
				// license is used directly here. If accessing it throws, the catch logs a warning
				// and the remaining license macros stay in the text.
				try
				{
					if (text.IndexOf("$LICENSENAME", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSENAME", HtmlEncoder.Encode(license.ClientName));
					if (text.IndexOf("$LICENSEKEY", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEKEY", HtmlEncoder.Encode(license.SerialNumber));
					if (text.IndexOf("$LICENSEMAC", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEMAC", HtmlEncoder.Encode(license.ServerKey));
					if (text.IndexOf("$LICENSEFIR", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEFIR", license.QueueCount.ToString());
					if (text.IndexOf("$LICENSEFIL", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEFIL", license.RemoteCount.ToString());
					if (text.IndexOf("$LICENSEPPD", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEPPD", license.WebConsoleCount.ToString());
					if (text.IndexOf("$LICENSENETMON", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSENETMON", license.NetMonCount.ToString());
					if (text.IndexOf("$LICENSEUSR", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEUSR", license.UserCount.ToString());
					if (text.IndexOf("$LICENSEEXPIRATIONDATE", StringComparison.Ordinal) >= 0) text = text.Replace("$LICENSEEXPIRATIONDATE", wmlPack.FormatDate(license.ExpirationDate));
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro LICENSE expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}
			// macros skin
			if (text.IndexOf("$SKIN_", StringComparison.Ordinal) >= 0)
			{
				if (text.IndexOf("$SKIN_IMAGES", StringComparison.Ordinal) >= 0) text = text.Replace("$SKIN_IMAGES", this.UrlWebClient + "Skins/Standard/Images");
				// "$SKIN_LOGO_BG" goes before "$SKIN_LOGO" for the same prefix reason.
				if (text.IndexOf("$SKIN_LOGO_BG", StringComparison.Ordinal) >= 0) text = text.Replace("$SKIN_LOGO_BG", this.ComputeSkinImageUrl("top_bar/mid.40.png"));
				if (text.IndexOf("$SKIN_LOGO", StringComparison.Ordinal) >= 0) text = text.Replace("$SKIN_LOGO", this.ComputeSkinImageUrl("visuals/header_product.png"));
				if (text.IndexOf("$SKIN_ICON", StringComparison.Ordinal) >= 0) text = text.Replace("$SKIN_ICON", this.ComputeSkinImageUrl("logo/product.png"));
			}

			// macros globales du mail
			if (text.IndexOf("$MAILTITLE", StringComparison.Ordinal) >= 0) text = text.Replace("$MAILTITLE", HtmlEncoder.Encode(Oem.Watchdoc.Name + " v" + AWDSpoolMonitor.ServerVersion + " - " + context.ServerName));
			// Formatted like $DATE, from the current local time.
			if (text.IndexOf("$MAILDATE", StringComparison.Ordinal) >= 0) text = text.Replace("$MAILDATE", wmlPack.FormatDate(DateTime.Now));

			return text;
		}
		#region ExpandMailMacrosJob --> Utilise les macros $JOB* de la string fournie par la job associée(ou par param null)

		/// <summary>
		/// Job pass. $?JOB{ is resolved with job != null before the null check, so a null job
		/// selects the false branch and returns. With a job, the method expands in order the job
		/// conditions, the filter macros, the plain $JOB macros, and finally the parse-error and
		/// deletion macros for a concrete Job. Each group has its own catch.
		/// </summary>
		public string ExpandMailMacrosJob(WmlLanguagePack wmlPack, string text, IJob job)
		{
			Contract.NotNull(text, nameof(text));

			var context = this.Context;

			// macros conditionnelles
			if (text.IndexOf("$?JOB{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOB{", job != null);
			if (job == null) return text;
			if (text.IndexOf("$?JOB", StringComparison.Ordinal) >= 0)
			{
				try
				{
					// A delay under one second counts as no delay; an expiration of
					// DateTime.MaxValue means the job never expires.
					if (text.IndexOf("$?JOBNODELAY{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBNODELAY{", job.Delay.TotalSeconds < 1);
					if (text.IndexOf("$?JOBPREVIEW{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBPREVIEW{", job.IsPreviewable);
					if (text.IndexOf("$?JOBWILLEXPIRE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBWILLEXPIRE{", job.Expiration < DateTime.MaxValue);
					if (text.IndexOf("$?JOBISCOLOR{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBISCOLOR{", job.IsColor);
					if (text.IndexOf("$?JOBISECONOMODE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBISECONOMODE{", job.IsEconoMode);
					if (text.IndexOf("$?JOBISDUPLEX{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBISDUPLEX{", job.IsDuplex);
					if (text.IndexOf("$?JOBCOULDBEDUPLEX{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBCOULDBEDUPLEX{", job.CouldBeInDuplex);
					if (text.IndexOf("$?JOBISSTAPLED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBISSTAPLED{", job.IsStapled);
					if (text.IndexOf("$?JOBCODE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBCODE{", !string.IsNullOrEmpty(job.Code));
					if (text.IndexOf("$?JOBPRICE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBPRICE{", job.UnblockCost > 0);
					if (text.IndexOf("$?JOBREALCOST{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBREALCOST{", job.RealCost > 0);
					// A job counts as redirected when it now sits in a queue other than the one it
					// was sent to.
					if (text.IndexOf("$?JOBISREDIRECTED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBISREDIRECTED{", job.OriginalQueueId != job.QueueId);
					if (text.IndexOf("$?JOBPUKCODE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBPUKCODE{", job.Token?.PukCode != null);
					if (text.IndexOf("$?JOBPINCODE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?JOBPINCODE{", job.Token?.PinCode != null);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro JOBCOND expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}
			if (text.IndexOf("$?FILTER", StringComparison.Ordinal) >= 0)
			{
				// The last evaluated filter is preferred over the last filter id; either may be
				// null.
				string filterId = job.LastEvaluatedFilterId ?? job.LastFilterId;
				// The block depends only on whether an id is set, not on whether a matching filter
				// is found below.
				text = MacroExpandTest(text, "$?FILTER{", !string.IsNullOrEmpty(filterId));
				if (!string.IsNullOrEmpty(filterId))
				{
					// Configured filters are tried first. For a system filter, the language-pack
					// keys are built from the id minus its first character, as in
					// "filters/<rest>-name" and "filters/<rest>-desc".
					Filter filter = context.Filters[filterId];
					if (filter != null)
					{
						if (text.IndexOf("$FILTERNAME", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERNAME", filter.GetLocalizedName(wmlPack));
						if (text.IndexOf("$FILTERDESCRIPTION", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERDESCRIPTION", filter.Message);
						if (text.IndexOf("$FILTERMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERMESSAGE", filter.Message);
					}
					else if (FilterManager.IsSystemFilter(filterId))
					{
						if (text.IndexOf("$FILTERNAME", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERNAME", wmlPack.GetMessage("filters/" + filterId.Substring(1) + "-name"));
						if (text.IndexOf("$FILTERDESCRIPTION", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERDESCRIPTION", wmlPack.GetMessage("filters/" + filterId.Substring(1) + "-desc"));
						if (text.IndexOf("$FILTERMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$FILTERMESSAGE", wmlPack.GetMessage("filters/" + filterId.Substring(1) + "-desc"));
					}
				}
			}
			// Skips all plain job macros when no "$JOB" text is left.
			if (text.IndexOf("$JOB", StringComparison.Ordinal) < 0) return text;
			// macros générales
			try
			{
				string title = job.Title;
				// A title over 50 characters keeps its first 22 and last 24 characters around
				// "...", so a 60-character title becomes 49 characters.
				if (!string.IsNullOrEmpty(title) && title.Length > 50) title = title.Substring(0, 22) + "..." + title.Substring(title.Length - 24);
				if (text.IndexOf("$JOBTITLE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBTITLE", HtmlEncoder.Encode(title));
				if (text.IndexOf("$JOBQUEUE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBQUEUE", HtmlEncoder.Encode(job.QueueName));
				if (text.IndexOf("$JOBORIGINALQUEUE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBORIGINALQUEUE", HtmlEncoder.Encode(context.GetQueue(job.OriginalQueueId, false).Name));
				if (text.IndexOf("$JOBPAGES", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBPAGES", job.Sheets.ToString());
				if (text.IndexOf("$JOBSHEETS", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBSHEETS", job.Sheets.ToString());
				if (text.IndexOf("$JOBLOGICALPAGES", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBLOGICALPAGES", job.LogicalPages.ToString());
				if (text.IndexOf("$JOBNUMCOPIES", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBNUMCOPIES", job.Copies.ToString());
				// Total pages is copies times logical pages: 3 copies of a 4-page document give
				// "12".
				if (text.IndexOf("$JOBTOTALPAGES", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBTOTALPAGES", (job.Copies * job.LogicalPages).ToString());
				if (text.IndexOf("$JOBSIZE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBSIZE", KTL.FormatSize(job.Size));
				// "$JOBMEDIASIZE" must go before "$JOBMEDIA", which is its prefix.
				if (text.IndexOf("$JOBMEDIASIZE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBMEDIASIZE", job.PageWidth + "x" + job.PageHeight);
				if (text.IndexOf("$JOBMEDIA", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBMEDIA", HtmlEncoder.Encode(job.MediaName));
				// An unknown type falls back to the raw type name, passed as GetMessage's default.
				if (text.IndexOf("$JOBTYPE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBTYPE", HtmlEncoder.Encode(wmlPack.GetMessage("stats/types/" + job.Type, job.Type)));
				if (text.IndexOf("$JOBCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBCODE", HtmlEncoder.Encode(job.Code));
				if (text.IndexOf("$JOBORIENTATION", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBORIENTATION", wmlPack.GetMessage(job.IsLandscape ? "stats/orientation/landscape" : "stats/orientation/portrait"));
				// Price and the two cost macros are formatted by the pricing service in the
				// language pack's culture.
				if (text.IndexOf("$JOBPRICE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBPRICE", context.Pricings.FormatPrice(job.UnblockCost, wmlPack.Culture));
				if (text.IndexOf("$JOBREALCOST", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBREALCOST", context.Pricings.FormatCost(job.RealCost, wmlPack.Culture));
				if (text.IndexOf("$JOBINITIALCOST", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBINITIALCOST", context.Pricings.FormatCost(job.InitialCost, wmlPack.Culture));
				if (text.IndexOf("$JOBSPOOLDATE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBSPOOLDATE", wmlPack.FormatDate(job.Date));
				if (text.IndexOf("$JOBSPOOLTIME", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBSPOOLTIME", wmlPack.FormatTime(job.Date));
				if (text.IndexOf("$JOBEXPIRATIONTIME", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBEXPIRATIONTIME", wmlPack.FormatTime(job.Expiration));
				if (text.IndexOf("$JOBSTATION", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBSTATION", HtmlEncoder.Encode(job.StationName));
				if (text.IndexOf("$JOBUSER", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBUSER", HtmlEncoder.Encode(job.FullName));
				if (text.IndexOf("$JOBDOMAIN", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBDOMAIN", HtmlEncoder.Encode(job.Domain));
				// A missing PUK or PIN code is shown as "???".
				if (text.IndexOf("$JOBPUKCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBPUKCODE", HtmlEncoder.Encode(job.Token.PukCode ?? "???"));
				if (text.IndexOf("$JOBPINCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBPINCODE", HtmlEncoder.Encode(job.Token.PinCode ?? "???"));
				// Stat and spool ids are shown with the "STAT#" and "SPOOL#" prefixes.
				if (text.IndexOf("$JOBDID", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBDID", "STAT#" + job.StatId);
				if (text.IndexOf("$JOBID", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBID", HtmlEncoder.Encode("SPOOL#" + job.JobId));
				if (text.IndexOf("$JOBKEY", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBKEY", HtmlEncoder.Encode(job.Key));
				// Remaining time is the parent's delay, formatted by FormatDuration.
				if (text.IndexOf("$JOBREMAININGTIME", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBREMAININGTIME", job.Parent.Delay.FormatDuration());
				// Shows the transaction id, or "-" when PaymentTransaction reports it as empty.
				if (text.IndexOf("$JOBTID", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBTID", !PaymentTransaction.IsEmptyId(job.TransactionId) ? job.TransactionId.Value.ToString() : "-");
				// Query separators are written as "&amp;" because the URL lands in HTML mail. The
				// job id and key are URL-escaped.
				if (text.IndexOf("$JOBDETAILURL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBDETAILURL", this.ComputeUrlWebPath(this.UrlWebClient, "detail.asp", "jobid=" + Uri.EscapeDataString(job.JobId) + "&amp;key=" + Uri.EscapeDataString(job.Key)));
				// A job that cannot be previewed gets the large mimetype icon for its type instead
				// of a thumbnail link; the preview query asks for page 0 at thumbnail size.
				if (text.IndexOf("$JOBPREVIEWURL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBPREVIEWURL", job.IsPreviewable ? this.ComputeUrlWebPath(this.UrlWebClient, "preview.asp", "jobid=" + Uri.EscapeDataString(job.JobId) + "&amp;page=0&amp;size=thumb&amp;key=" + Uri.EscapeDataString(job.Key)) : this.ComputeSkinImageUrl("mimetype/big_" + job.Type + ".png"));
				if (text.IndexOf("$JOBCANCELURL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBCANCELURL", this.ComputeUrlWebPath(this.UrlWebClient, "delete.asp", "jobid=" + Uri.EscapeDataString(job.JobId) + "&amp;key=" + Uri.EscapeDataString(job.Key) + "&amp;pageCode=1"));
				if (text.IndexOf("$JOBUNBLOCKURL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBUNBLOCKURL", this.ComputeUrlWebPath(this.UrlWebClient, "confirm.asp", "jobid=" + Uri.EscapeDataString(job.JobId) + "&amp;key=" + Uri.EscapeDataString(job.Key) + "&amp;pageCode=1"));
				if (text.IndexOf("$JOBMIMETYPEURL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBMIMETYPEURL", this.ComputeSkinImageUrl("mimetype/" + job.Type + ".png"));
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro JOB expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			// Parse-error and deletion details exist only on the concrete Job class; other IJob
			// implementations skip this block.
			var spooledJob = job as Job;
			if (spooledJob != null)
			{
				try
				{
					if (spooledJob.ParseError != null)
					{
						// Error macros are expanded only when a parse error is recorded; otherwise
						// they stay in the text.
						if (text.IndexOf("$JOBERRORTYPE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBERRORTYPE", spooledJob.ParseError.IsFatal ? wmlPack.GetMessage("job-error.level/fatal") : wmlPack.GetMessage("job-error.level/error"));
						if (text.IndexOf("$JOBERRORCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBERRORCODE", HtmlEncoder.Encode(wmlPack.GetMessage("parse/code/" + spooledJob.ParseErrorCode)));
						if (text.IndexOf("$JOBERRORREASON", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBERRORREASON", HtmlEncoder.Encode(spooledJob.ParseErrorReason));
						if (text.IndexOf("$JOBERRORPARSER", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBERRORPARSER", HtmlEncoder.Encode(spooledJob.ParseError.Parser));
						if (text.IndexOf("$JOBERRORDETAIL", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBERRORDETAIL", HtmlEncoder.Encode(spooledJob.ParseError.FriendlyReason));
					}
					if (text.IndexOf("$JOBDELETEDBECAUSE", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBDELETEDBECAUSE", spooledJob.DeletionReason.ToString());
					if (text.IndexOf("$JOBDELETEDBY", StringComparison.Ordinal) >= 0) text = text.Replace("$JOBDELETEDBY", HtmlEncoder.Encode(spooledJob.DeletedByName));
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro JOBERROR/JOBDELETED expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}
			return text;
		}

		#endregion

		#region ExpandMailMacrosQueue --> Utilise les macros $QUEUE* de la string fournie par la queue associée

		/// <summary>
		/// Queue pass. As with jobs, $?QUEUE{ is decided before the null check. jobQueue is set
		/// only for a JobQueue: for other types, such as RemoteQueue, the job-queue conditions
		/// become false and the job-queue counters are skipped. The plain macros are split into
		/// three guarded groups, so one failing property leaves the others expanded.
		/// </summary>
		public string ExpandMailMacrosQueue(WmlLanguagePack wmlPack, string text, IPrinterQueue queue)
		{
			Contract.NotNull(text, nameof(text));

			// macros conditionnelles
			if (text.IndexOf("$?QUEUE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUE{", queue != null);
			if (queue == null) return text;
			var jobQueue = queue as JobQueue;
			if (text.IndexOf("$?QUEUE", StringComparison.Ordinal) >= 0)
			{
				if (text.IndexOf("$?QUEUEISFIR{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISFIR{", jobQueue != null);
				if (text.IndexOf("$?QUEUEISFIL{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISFIL{", queue is RemoteQueue);
				if (text.IndexOf("$?QUEUEADMINMESSAGE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEADMINMESSAGE{", !string.IsNullOrEmpty(queue.ContactInfos.Message));
				if (text.IndexOf("$?QUEUEADMINPHONE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEADMINPHONE{", !string.IsNullOrEmpty(queue.ContactInfos.AdminPhone));
				if (text.IndexOf("$?QUEUEISPAUSED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISPAUSED{", queue.IsPaused);
				if (text.IndexOf("$?QUEUEISCOLOR{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISCOLOR{", queue.IsColorCapable);
				if (text.IndexOf("$?QUEUEISDUPLEX{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISDUPLEX{", queue.IsDuplexCapable);
				if (text.IndexOf("$?QUEUEISLARGE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISLARGE{", queue.IsLargeCapable);
				if (text.IndexOf("$?QUEUEIP{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEIP{", !string.IsNullOrEmpty(queue.IpAddress));
				if (text.IndexOf("$?QUEUEERROR{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEERROR{", !string.IsNullOrEmpty(queue.GetExtendedErrorMessage(null)));
				if (jobQueue != null)
				{
					if (text.IndexOf("$?QUEUEJOBSQUEUED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEJOBSQUEUED{", jobQueue.Shared.JobCount > 0);
					if (text.IndexOf("$?QUEUEISREDIRECTED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISREDIRECTED{", jobQueue.IsTransfertForced);
				}
				else
				{
					if (text.IndexOf("$?QUEUEJOBSQUEUED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEJOBSQUEUED{", false);
					if (text.IndexOf("$?QUEUEISREDIRECTED{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISREDIRECTED{", false);
				}
				if (text.IndexOf("$?QUEUEISVIP{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?QUEUEISVIP{", queue.IsDuplexCapable);
			}
			// $ADMIN_EMAIL is replaced here, before the generic pass, whose "$ADMIN" is a prefix
			// of it.
			if (text.IndexOf("$ADMIN_EMAIL", StringComparison.Ordinal) >= 0) text = text.Replace("$ADMIN_EMAIL", HtmlEncoder.Encode(queue.ContactInfos.AdminEmail));
			// Returns when nothing starting with "$QUEUE" is left.
			if (text.IndexOf("$QUEUE", StringComparison.Ordinal) < 0) return text;
			// macros générales
			try
			{
				if (text.IndexOf("$QUEUEID", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEID", HtmlEncoder.Encode(queue.Id));
				if (text.IndexOf("$QUEUENAME", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUENAME", HtmlEncoder.Encode(queue.Name));
				if (text.IndexOf("$QUEUEGROUP", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEGROUP", HtmlEncoder.Encode(wmlPack.Translate(queue.Group.Name)));
				if (text.IndexOf("$QUEUETYPE", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUETYPE", queue.Type.ToString());
				// Empty tags show "-"; an empty location or description shows "?".
				if (text.IndexOf("$QUEUETAGS", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUETAGS", string.IsNullOrEmpty(queue.TagsRaw) ? "-" : HtmlEncoder.Encode(queue.TagsRaw));
				if (text.IndexOf("$QUEUEBRAND", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEBRAND", HtmlEncoder.Encode(queue.Brand));
				if (text.IndexOf("$QUEUEMODEL", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEMODEL", HtmlEncoder.Encode(queue.Model));
				if (text.IndexOf("$QUEUEDRIVER", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEDRIVER", HtmlEncoder.Encode(queue.Driver));
				if (text.IndexOf("$QUEUELOCATION", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUELOCATION", string.IsNullOrEmpty(queue.Location) ? "?" : HtmlEncoder.Encode(queue.Location));
				if (text.IndexOf("$QUEUEDESCRIPTION", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEDESCRIPTION", string.IsNullOrEmpty(queue.Description) ? "?" : HtmlEncoder.Encode(queue.Description));
				if (text.IndexOf("$QUEUECOLOR", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUECOLOR", wmlPack.GetMessage("stats/colors/" + (queue.IsColorCapable ? "color" : "bw")));
				if (text.IndexOf("$QUEUEDUPLEX", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEDUPLEX", wmlPack.GetMessage("stats/duplex/" + (queue.IsDuplexCapable ? "duplex" : "simplex")));
				if (text.IndexOf("$QUEUELARGE", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUELARGE", wmlPack.GetMessage("stats/large/" + (queue.IsLargeCapable ? "large" : "small")));
				if (text.IndexOf("$QUEUEIP", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEIP", string.IsNullOrEmpty(queue.IpAddress) ? "-" : HtmlEncoder.Encode(queue.IpAddress));

				if (text.IndexOf("$QUEUEJOBSURL", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEJOBSURL", this.ComputeUrlWebPath(this.UrlWebClient, "jobs.asp", string.Empty));
				if (text.IndexOf("$QUEUEIMAGE", StringComparison.Ordinal) >= 0)
				{
					// Adds at most one warning, in this priority: toner out, paper out, toner low,
					// paper low. With none, the query carries only queue, size and status.
					string warning = queue.IsTonerOut ? "&warning=tonerout" : queue.IsPaperOut ? "&warning=paperout" : queue.IsTonerLow ? "&warning=tonerlow" : queue.IsPaperLow ? "&warning=paperlow" : string.Empty;
					text = text.Replace("$QUEUEIMAGE", this.ComputeUrlWebPath(this.UrlWebClient, "image.asp", "queue=" + Uri.EscapeDataString(queue.Id) + "&size=small&status=" + queue.Status + warning));
				}

				if (text.IndexOf("$QUEUEADMINURL", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEADMINURL", this.ComputeUrlWebPath(this.UrlWebAdmin, "queue.asp", "queue=" + Uri.EscapeDataString(queue.Id)));
				// The longer $QUEUEADMIN* macros go before "$QUEUEADMIN", which is a prefix of
				// each.
				if (text.IndexOf("$QUEUEADMINMAIL", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEADMINMAIL", HtmlEncoder.Encode(queue.ContactInfos.AdminEmail));
				if (text.IndexOf("$QUEUEADMINPHONE", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEADMINPHONE", HtmlEncoder.Encode(queue.ContactInfos.AdminPhone));
				if (text.IndexOf("$QUEUEADMINMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEADMINMESSAGE", HtmlEncoder.Encode(queue.ContactInfos.Message));
				if (text.IndexOf("$QUEUEADMIN", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEADMIN", HtmlEncoder.Encode(queue.ContactInfos.AdminName));
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro QUEUE1 (" + queue.Id + ") expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			// macros queue(job)
			try
			{
				if (jobQueue != null)
				{
					if (text.IndexOf("$QUEUEBLOCKEDJOBS", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEBLOCKEDJOBS", jobQueue.JobsBlocked.ToString());
					if (text.IndexOf("$QUEUEUNBLOCKEDJOBS", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEUNBLOCKEDJOBS", jobQueue.JobsToPrint.ToString());
					// The timeout is written in whole seconds; a delay of 90.7 s gives "90".
					if (text.IndexOf("$QUEUETIMEOUT", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUETIMEOUT", ((long)jobQueue.DefaultJobExpirationDelay.TotalSeconds).ToString());
					if (text.IndexOf("$QUEUEEXPIREACTION", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEEXPIREACTION", jobQueue.DefaultJobExpirationAction.ToString());
					if (text.IndexOf("$QUEUEERROR", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEERROR", HtmlEncoder.Encode(jobQueue.GetExtendedErrorMessage(wmlPack)));
					if (text.IndexOf("$QUEUEJOBSCOUNT", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUEJOBSCOUNT", jobQueue.Shared.JobCount.ToString());
					// "$QUEUETARGET" is a prefix of the description and location macros, so those
					// two are replaced first. Each value is "?" when there is no primary transfer
					// target.
					if (text.IndexOf("$QUEUETARGET", StringComparison.Ordinal) >= 0)
					{
						JobQueue transfertQueue = jobQueue.TransfertPrimaryTarget;
						text = text.Replace("$QUEUETARGETDESCRIPTION", HtmlEncoder.Encode(transfertQueue?.Description ?? "?"));
						text = text.Replace("$QUEUETARGETLOCATION", HtmlEncoder.Encode(transfertQueue?.Location ?? "?"));
						text = text.Replace("$QUEUETARGET", HtmlEncoder.Encode(transfertQueue?.Name ?? "?"));
					}
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro QUEUE2 (" + queue.Id + ") expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			try
			{
				// "$QUEUESTATUSCODE" goes before its prefix "$QUEUESTATUS". The status text is
				// followed by any extended error in parentheses, as in "Offline (timeout)".
				if (text.IndexOf("$QUEUESTATUSCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$QUEUESTATUSCODE", queue.Status.ToString());
				if (text.IndexOf("$QUEUESTATUS", StringComparison.Ordinal) >= 0)
				{
					string log = queue.GetExtendedErrorMessage(wmlPack);
					text = text.Replace("$QUEUESTATUS", HtmlEncoder.Encode(queue.GetStatusMessage(wmlPack)) + (string.IsNullOrEmpty(log) ? "" : " (" + HtmlEncoder.Encode(log) + ")"));
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro QUEUE3 (" + queue.Id + ") expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			return text;
		}
		#endregion

		#region ExpandMailMacrosPrinter --> Utilise les macros $DEVICE* de la string fournie par le printer associé

		/// <summary>
		/// Printer pass. It is the only place the $?DEVICE{ block takes its true branch; with a
		/// null printer it returns early, and the generic pass later resolves the block to false.
		/// </summary>
		public string ExpandMailMacrosPrinter(WmlLanguagePack wmlPack, string text, IPrinter printer)
		{
			Contract.NotNull(text, nameof(text));

			if (printer == null) return text;
			// macros conditionnelles
			if (text.IndexOf("$?DEVICE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?DEVICE{", true);
			if (text.IndexOf("$DEVICE", StringComparison.Ordinal) < 0) return text;
			// macros générales
			try
			{
				if (text.IndexOf("$DEVICEID", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICEID", HtmlEncoder.Encode(printer.Id));
				if (text.IndexOf("$DEVICENAME", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICENAME", HtmlEncoder.Encode(printer.Name));
				if (text.IndexOf("$DEVICEERROR", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICEERROR", HtmlEncoder.Encode(printer.GetStatusMessage(wmlPack)));
				if (text.IndexOf("$DEVICEDRIVER", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICEDRIVER", HtmlEncoder.Encode(printer.Model));
				// "$DEVICESTATUSCODE" goes before its prefix "$DEVICESTATUS"; the status text
				// carries any extended error in parentheses.
				if (text.IndexOf("$DEVICESTATUSCODE", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICESTATUSCODE", printer.Status.ToString());
				if (text.IndexOf("$DEVICESTATUS", StringComparison.Ordinal) >= 0)
				{
					string log = printer.GetExtendedErrorMessage(wmlPack);
					text = text.Replace("$DEVICESTATUS", HtmlEncoder.Encode(printer.GetStatusMessage(wmlPack)) + (string.IsNullOrEmpty(log) ? "" : " (" + HtmlEncoder.Encode(log) + ")"));
				}

				// A missing device gives an empty share name.
				if (text.IndexOf("$DEVICESHARENAME", StringComparison.Ordinal) >= 0) text = text.Replace("$DEVICESHARENAME", HtmlEncoder.Encode(printer.Device?.ShareName ?? string.Empty));
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro DEVICE expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			return text;
		}
		#endregion

		#region ExpandMailMacrosSupplies --> Utilise les macros $STATUS* de la string fournie par les supplies associés

		/// <summary>
		/// Supplies pass. Null arguments return at once, leaving $?STATUS blocks and $STATUS macros
		/// in the text.
		/// </summary>
		public string ExpandMailMacrosSupplies(WmlLanguagePack wmlPack, string text, PrinterSuppliesEventArgs psargs)
		{
			Contract.NotNull(text, nameof(text));

			if (psargs == null) return text;
			// macros conditionnelles
			if (text.IndexOf("$?STATUS", StringComparison.Ordinal) >= 0)
			{
				if (text.IndexOf("$?STATUSPAPERMESSAGE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?STATUSPAPERMESSAGE{", !string.IsNullOrEmpty(psargs.PaperMessage));
				if (text.IndexOf("$?STATUSINKMESSAGE{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?STATUSINKMESSAGE{", !string.IsNullOrEmpty(psargs.InkMessage));
			}
			if (text.IndexOf("$STATUS", StringComparison.Ordinal) < 0) return text;
			if (text.IndexOf("$STATUSPAPERMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$STATUSPAPERMESSAGE", HtmlEncoder.Encode(psargs.PaperMessage));
			if (text.IndexOf("$STATUSINKMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$STATUSINKMESSAGE", HtmlEncoder.Encode(psargs.InkMessage));
			// An empty general message shows "-"; the paper and ink messages are encoded as they
			// are.
			if (text.IndexOf("$STATUSMESSAGE", StringComparison.Ordinal) >= 0) text = text.Replace("$STATUSMESSAGE", !string.IsNullOrEmpty(psargs.Message) ? HtmlEncoder.Encode(psargs.Message) : "-");
			// Both the date and the time come from StartDate.
			if (text.IndexOf("$STATUSERRORDATE", StringComparison.Ordinal) >= 0) text = text.Replace("$STATUSERRORDATE", wmlPack.FormatDate(psargs.StartDate));
			if (text.IndexOf("$STATUSERRORTIME", StringComparison.Ordinal) >= 0) text = text.Replace("$STATUSERRORTIME", wmlPack.FormatTime(psargs.StartDate));

			return text;
		}
		#endregion

		#region ExpandMailMacrosPmv --> Utilise les macros $PMV* de la string fournie par le compte associé

		/// <summary>
		/// Account pass; a null account returns the text unchanged.
		/// </summary>
		public string ExpandMailMacrosPmv(WmlLanguagePack wmlPack, string text, IPmvAccount pmv)
		{
			Contract.NotNull(text, nameof(text));

			if (pmv == null) return text;
			var context = this.Context;

			// macros conditionnelles
			if (text.IndexOf("$?PMV", StringComparison.Ordinal) >= 0)
			{
				try
				{
					if (text.IndexOf("$?PMVISEMPTY{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVISEMPTY{", pmv.IsEmpty);
					// Critical is true only when the account is not also empty, so a template can
					// show one message or the other. The master conditions are false when there is
					// no master.
					if (text.IndexOf("$?PMVISCRITICAL{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVISCRITICAL{", pmv.IsCritical && !pmv.IsEmpty);
					if (text.IndexOf("$?PMVACCOUNTING{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVACCOUNTING{", pmv.IsAccounting);
					if (text.IndexOf("$?PMVISGROUP{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVISGROUP{", pmv.IsGroup);
					if (text.IndexOf("$?PMVNEXTRESET{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVNEXTRESET{", pmv.NextReset != DateTime.MaxValue);
					if (text.IndexOf("$?PMVHASQUOTA{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVHASQUOTA{", pmv.HasQuota);
					if (text.IndexOf("$?PMVHASMARGIN{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVHASMARGIN{", pmv.HasMargin);
					// A limit exists when there is a quota, or when an account that is not in
					// accounting mode has a margin.
					if (text.IndexOf("$?PMVHASLIMIT{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVHASLIMIT{", pmv.HasQuota || (!pmv.IsAccounting && pmv.HasMargin));
					if (text.IndexOf("$?PMVHASMASTER{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVHASMASTER{", pmv.HasMaster);
					if (text.IndexOf("$?PMVMASTERISEMPTY{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVMASTERISEMPTY{", pmv.HasMaster && pmv.Master.IsEmpty);
					if (text.IndexOf("$?PMVMASTERISCRITICAL{", StringComparison.Ordinal) >= 0) text = MacroExpandTest(text, "$?PMVMASTERISCRITICAL{", pmv.HasMaster ? pmv.Master.IsCritical && !pmv.Master.IsEmpty : false);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					Sioux.Warning("Macro PMVCOND expand error: [" + ex.GetType().Name + "] " + ex.Message);
				}
			}

			if (text.IndexOf("$PMV", StringComparison.Ordinal) < 0) return text;
			// macros générales
			try
			{
				if (text.IndexOf("$PMVNAME", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVNAME", HtmlEncoder.Encode(pmv.Name));
				if (text.IndexOf("$PMVUSER", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVUSER", HtmlEncoder.Encode(pmv.FullName));
				if (text.IndexOf("$PMVVALUE", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVVALUE", context.Pricings.FormatPrice(pmv.Value, wmlPack.Culture)); // COUT CENTRALISé
				if (text.IndexOf("$PMVPREVIOUSVALUE", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVPREVIOUSVALUE", context.Pricings.FormatPrice(pmv.PreviousValue, wmlPack.Culture)); // COUT CENTRALISé
				// Shown for accounts not in accounting mode or with a quota: 100 × Remaining ÷
				// (Quota + Margin), rounded to one decimal with halves away from zero. Remaining
				// 25, Quota 80 and Margin 20 give "25 %". A non-positive Quota + Margin gives "?",
				// and an accounting account without a quota gives "-". Replaced before its prefix
				// "$PMVREMAINING".
				if (text.IndexOf("$PMVREMAININGPERCENT", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVREMAININGPERCENT", !pmv.IsAccounting || pmv.HasQuota ? (pmv.Quota + pmv.Margin <= 0 ? "?" : Math.Round(100 * pmv.Remaining / (pmv.Quota + pmv.Margin), 1, MidpointRounding.AwayFromZero) + " %") : "-");
				if (text.IndexOf("$PMVREMAINING", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVREMAINING", context.Pricings.FormatPrice(pmv.Remaining, wmlPack.Culture)); // COUT CENTRALISé
				// Units are the raw value in invariant culture, unlike the price macros around it.
				if (text.IndexOf("$PMVUNITS", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVUNITS", pmv.Value.ToString(CultureInfo.InvariantCulture));
				if (text.IndexOf("$PMVQUOTA", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVQUOTA", context.Pricings.FormatPrice(pmv.Quota, wmlPack.Culture)); // COUT CENTRALISé
				if (text.IndexOf("$PMVMARGIN", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVMARGIN", context.Pricings.FormatPrice(pmv.Margin, wmlPack.Culture)); // COUT CENTRALISé
				// The next reset date uses its default ToString.
				if (text.IndexOf("$PMVNEXTRESET", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVNEXTRESET", pmv.NextReset.ToString());
				if (text.IndexOf("$PMVMASTERUSER", StringComparison.Ordinal) >= 0) text = text.Replace("$PMVMASTERUSER", pmv.HasMaster ? HtmlEncoder.Encode(pmv.Master.FullName) : "?");
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				Sioux.Warning("Macro PMV expand error: [" + ex.GetType().Name + "] " + ex.Message);
			}
			return text;
		}
		#endregion

		#endregion

		#region SendXXXEvent --> Méthodes dédiées à l'envoi des pre-events

		/// <summary>Envoi un pre-event d'erreur d'administration générique</summary>
		public void SendAdminErrorEvent(string message, Exception e = null)
		{
			// Every Send* method has this shape: return before the configuration is ready, then
			// build and execute the event inside a catch-all, so a notification failure never
			// reaches the calling service code.
			if (!this.IsReady)
				return;

			try
			{
				// Builds the same event type as SendServiceErrorEvent(message, error).
				new ServiceErrorEvent(this, message, e).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de test du service</summary>
		public void SendServiceTestEvent(Token token)
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceTestEvent(this, token).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de service démarré mais avec une exception</summary>
		public void SendServiceStartedErrorEvent(Exception e, string message, string infos = null)
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceStartedErrorEvent(this, e, message, infos).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur de la JsonDb</summary>
		public void SendJsonDbErrorEvent(string messageKey, Exception e)
		{
			if (!this.IsReady)
				return;

			try
			{
				new JsonDbErrorEvent(this, messageKey, e).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de basculement de la JsonDb en cache</summary>
		public void SendJsonDbGoesToCache(string messageKey, Exception e, Duration? fuseDurationRemaining)
		{
			if (!this.IsReady)
				return;

			try
			{
				new JsonDbGoesToCache(this, messageKey, e, fuseDurationRemaining).Execute();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reports that the JsonDb is reachable again.
		/// </summary>
		public void SendJsonDbBackOnline()
		{
			if (!this.IsReady)
				return;

			try
			{
				new JsonBackOnline(this).Execute();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Both certificate events carry the certificate id and its NotAfter date.
		/// </summary>
		public void SendDspCertAlmostExpired(string certId, DateTime notAfter)
		{
			if (!this.IsReady)
				return;

			try
			{
				new DspCertificateAlmostExpired(this, certId, notAfter).Execute();
			}
			catch
			{
			}
		}

		public void SendDspCertExpired(string certId, DateTime notAfter)
		{
			if (!this.IsReady)
				return;

			try
			{
				new DspCertificateExpired(this, certId, notAfter).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de service démarré correctement</summary>
		public void SendServiceStartedEvent()
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceStartedEvent(this).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'arrêt de service</summary>
		public void SendServiceStoppedEvent(bool normal)
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceStoppedEvent(this).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur de fonctionnement du Service</summary>
		public void SendServiceErrorEvent()
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceErrorEvent(this).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur de fonctionnement du Service</summary>
		public void SendServiceErrorEvent(string message, Exception error = null)
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceErrorEvent(this, message, error).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur concernant la validité de la clé de licence</summary>
		public void SendServiceLicenseEvent(WatchdocLicense license)
		{
			if (!this.IsReady)
				return;

			try
			{
				new ServiceLicenseEvent(this, license).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de file d'impression détectée</summary>
		public void SendQueueAddedEvent(IPrinterQueue queue)
		{
			// The argument check comes before the readiness test, so a null queue throws even
			// while notifications are not ready.
			Contract.NotNull(queue, nameof(queue));

			if (!this.IsReady)
				return;

			try
			{
				new QueueAddedEvent(this, queue).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de file d'impression disparue</summary>
		public void SendQueueRemovedEvent(IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));

			if (!this.IsReady)
				return;

			try
			{
				new QueueRemovedEvent(this, queue).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de file d'impression distante modifiée</summary>
		public void SendRemoteQueueChangedEvent(IPrinterQueue queue, RollingList<string> rl)
		{
			Contract.NotNull(queue, nameof(queue));
			Contract.NotNull(rl, nameof(rl));

			if (!this.IsReady)
				return;

			try
			{
				new RemoteQueueChangedEvent(this, queue, rl).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de file d'impression en erreur (supply ou réseau)</summary>
		public void SendPrinterErrorEvent(IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));

			if (!this.IsReady)
				return;

			try
			{
				new PrinterErrorEvent(this, queue).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de file d'impression en erreur de comm</summary>
		public void SendPrinterUnreachableEvent(IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));

			if (!this.IsReady)
				return;

			try
			{
				new PrinterUnreachableEvent(this, queue).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job préparé</summary>
		public void SendJobSpooledEvent(IJob job)
		{
			// Residual jobs and jobs already notified as spooled get no notice.
			Contract.NotNull(job, nameof(job));

			// pas de notification de reject
			if (job.IsResidual)
				return;

			// The flag is checked before readiness and set only after readiness passes, so a call
			// made before the manager is ready leaves the job eligible for a later notice.
			if (job.IsNotifiedSpooled)
				return;

			if (!this.IsReady)
				return;

			try
			{
				// The flag is set before Execute, so a failing Execute is not retried by the next
				// call.
				job.IsNotifiedSpooled = true;
				new JobSpooledEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job redirigé (au moment de l'impression)</summary>
		public void SendJobRedirectedEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			// Redirected and printed notices share IsNotifiedPrinted, so each job gets at most one
			// of the two.
			if (job.IsNotifiedPrinted)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedPrinted = true;
				new JobRedirectedEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job en cours d'impression</summary>
		public void SendJobPrintingEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			// Printing has its own flag, so it can be followed by a printed or redirected notice.
			if (job.IsNotifiedPrinting)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedPrinting = true;
				new JobPrintingEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job imprimé</summary>
		public void SendJobPrintedEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (job.IsNotifiedPrinted)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedPrinted = true;
				new JobPrintedEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job supprimé de la file</summary>
		public void SendJobDeletedEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			// Deleted, over-quota and timeout notices share IsNotifiedDeleted, so a job gets at
			// most one of them.
			if (job.IsNotifiedDeleted)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedDeleted = true;
				new JobDeletedEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur lors du traitement d'un job</summary>
		public void SendJobErrorEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			// Error events have no per-job flag and are sent on every call.
			if (!this.IsReady)
				return;

			try
			{
				new JobErrorEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur d'analyse d'un job</summary>
		public void SendJobParsingErrorEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (!this.IsReady)
				return;

			try
			{
				new JobAnalyseErrorEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'alerte de solde d'un compte</summary>
		public void SendJobAccountingWarningEvent(IJob job, Token token, IPmvAccount account)
		{
			if (!this.IsReady)
				return;

			try
			{
				// Accounting events go through a static Execute that takes job, token and account;
				// none of them is null-checked here.
				JobAccountingWarningEvent.Execute(this, job, token, account);
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'erreur de solde d'un compte</summary>
		public void SendJobAccountingErrorEvent(IJob job, Token token, IPmvAccount account)
		{
			if (!this.IsReady)
				return;

			try
			{
				JobAccountingErrorEvent.Execute(this, job, token, account);
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event de job supprimé du au quota qui serait dépassé</summary>
		[Obsolete]
		public void SendJobOverQuotaEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (job.IsNotifiedDeleted)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedDeleted = true;
				new JobOverQuotaEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shares the deleted flag with SendJobDeletedEvent and SendJobOverQuotaEvent.
		/// </summary>
		public void SendJobTimeoutEvent(IJob job)
		{
			Contract.NotNull(job, nameof(job));

			if (job.IsNotifiedDeleted)
				return;

			if (!this.IsReady)
				return;

			try
			{
				job.IsNotifiedDeleted = true;
				new JobTimeoutEvent(this, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>
		/// The caller supplies the event id; no per-job flag limits how often it is sent.
		/// </summary>
		public void SendJobCustomEvent(string id, IJob job)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(job, nameof(job));

			if (!this.IsReady)
				return;

			try
			{
				new JobCustomEvent(this, id, job).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'auto enregistrement d'un utilisateur</summary>
		public void SendUserSelfRegisteredEvent(Token token, string cardId, IPrinterQueue queue, DateTime created)
		{
			if (!this.IsReady) return;
			try
			{
				// A null token or an empty email address means no self-registration notice.
				if (!String.IsNullOrEmpty(token?.EMail)) new UserSelfRegisteredEvent(this, token, cardId, queue, created).Execute();
			}
			catch
			{
			}
		}

		/// <summary>Envoi un pre-event d'utilisateur cardless</summary>
		public void SendUserCardLessEvent(Token token)
		{
			if (!this.IsReady) return;
			try
			{
				// A null token or an empty email address means no cardless notice.
				if (!String.IsNullOrEmpty(token?.EMail)) new UserCardLessEvent(this, token).Execute();
			}
			catch
			{
			}
		}

		#endregion

		/// <summary>
		/// Records the change time and tells the server that the "events" configuration section
		/// changed.
		/// </summary>
		public void NotifyConfigChanged()
		{
			this.LastConfigUpdate = DateTime.Now;
			this.Context.Server.ConfigHasChanged("events");
		}
	}
}
