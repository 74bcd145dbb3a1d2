/*
 * Base of all notification events. Each event reads its own section of the notification
 * configuration by id and resolves up to three channels (mail, net send, custom process) into
 * cached EventTarget records. Execute sends the event through every enabled channel. The cache is
 * rebuilt lazily whenever the manager reports a configuration change newer than the last Update.
 * Subclasses hook in through IsMuted, ExpandMessage, the two address expanders, and
 * GetTargetParam/GetTargetIsEnabled.
 */
using System;
using System.Collections.Generic;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Notifications;

namespace Renvolia.Watchdoc.Events
{
	/// <summary>
	/// Classe de base de tous les événements Watchdoc.
	/// Chaque événement hérite de cette classe.
	/// </summary>
	public abstract class WatchdocEvent
	{
		#region constructor

		/// <summary>
		/// The id is checked before it is embedded in the quoted XPath selector below. m_config is
		/// fetched once here and reused by every later Update.
		/// </summary>
		internal WatchdocEvent(EventManager manager, string id)
		{
			KTL.CheckIsValidXmlId(id, null);
			// m_ready stays false here, so the first Execute or Is...Enabled read still runs
			// Update.
			this.m_lastUpdate = DateTime.Now;
			this.m_id = id;
			string path = "events/event[@id=\"" + id + "\"]";
			Manager = manager;
			m_config = manager.ConfigNotifications.GetConfigNode(path);
		}

        #endregion

        #region properties

        public string Id => m_id;


		public string Culture { get; set; }

		public override string ToString()
		{
			return this.Id + "()" ;
		}


        /// <summary>Gestionnaire des événements. Permet d'accéder aux templates de mail, liste des notifications, etc...</summary>
        public EventManager Manager { get; }


        protected readonly string m_id;
		protected ConfigNode m_config;

		protected bool m_ready;
		protected EventTarget m_mail;
		protected EventTarget m_netSend;
		protected EventTarget m_customProcess;
		[Obsolete()]
		protected DateTime m_lastUpdate;

        #endregion

        #region member variables

        /// <summary>
        /// If the manager's LastConfigUpdate is later than this event's last Update, m_ready is
        /// cleared and the caller refreshes. For example, an update at time t followed by a config
        /// change at t plus five minutes makes the next read return false.
        /// </summary>
        protected bool IsReady
		{
			get
			{
				if (!this.m_ready) return false;
				if (this.m_lastUpdate < this.Manager.LastConfigUpdate)
				{
					if (Sioux.IsDebug) Sioux.Debug("Event config has changed, will refresh " + m_id + " before reusing this event object...");
					this.m_ready = false;
				}
				return this.m_ready;
			}
		}

        /// <summary>Applies the event's target</summary>
        public void Update()
		{
			this.m_lastUpdate = DateTime.Now;
			this.m_mail = this.GetTarget(NotificationType.Mail);
			this.m_netSend = this.GetTarget(NotificationType.NetSend);
			this.m_customProcess = this.GetTarget(NotificationType.CustomProcess);
			this.m_ready = true;
		}

		/// <summary>Triggers the event and processes the various notifications</summary>
		public void Execute()
		{
			if (Sioux.IsProfile)
				Sioux.Profile($"Executing event {this}...");

			// Refreshes the cached targets when they are missing or older than the last
			// configuration change.
			if (!this.IsReady) Update();

			if (IsMuted())
			{ // do not send any notifications!
				if (Sioux.IsDebug) Sioux.Debug($"Skipping muted event {this}!");
				return;
			}

			var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(this.Culture, false);

			// Each channel has its own try block, so a mail failure still lets net send and the
			// custom process run. Only non-fatal exceptions are caught and logged, with full
			// detail in debug mode; fatal ones propagate.
			try
			{
				if (m_mail.IsEnabled)
				{
					// Suppose a channel is enabled but its configured id matched no notification.
					// Its Notification is then null and only a warning is logged.
					if (m_mail.Notification != null)
					{
						m_mail.Notification.Send(this, this.m_mail.Target, wmlPack);
					}
					else
					{
						Sioux.Warning("Could not find a valid email for event " + this.m_id + " !");
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsDebug)
					Sioux.Warning("Failed to format Mail event " + m_id, e);
				else
					Sioux.Warning("Failed to format Mail event " + m_id + ": [" + e.GetType().Name + "] " + e.Message);
			}

			try
			{
				if (m_netSend.IsEnabled)
				{
					if (this.m_netSend.Notification != null)
					{
						this.m_netSend.Notification.Send(this, this.m_netSend.Target, wmlPack);
					}
					else
					{
						Sioux.Warning("Could not find a valid netsend for event " + this.m_id + " !");
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsDebug)
					Sioux.Warning("Failed to format NetSend event " + m_id, e);
				else
					Sioux.Warning("Failed to format NetSend event " + m_id + " : " + e.Message);
			}

			try
			{
				if (this.m_customProcess.IsEnabled)
				{
					if (this.m_customProcess.Notification != null)
					{
						this.m_customProcess.Notification.Send(this, this.m_customProcess.Target, wmlPack);
					}
					else
					{
						Sioux.Warning("Could not find a valid customprocess for event " + this.m_id + " !");
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsDebug)
					Sioux.Warning("Failed to format CustomProcess event " + m_id, e);
				else
					Sioux.Warning("Failed to format CustomProcess event " + m_id + ": [" + e.GetType().Name + "] " + e.Message);
			}
		}

		/// <summary>
		/// Default is never muted; QueueEvent and its subclasses mute according to the queue's mute
		/// mode.
		/// </summary>
		internal virtual bool IsMuted() => false;

		internal virtual string ExpandMessage(WmlLanguagePack wmlPack, string message) => Manager.ExpandMailMacrosGeneric(wmlPack, message);

		/// <summary>
		/// A null or blank target returns null. Server-wide macros are replaced first, and text
		/// with no ';' is returned untrimmed. Otherwise it is split on
		/// EventManager.TargetsSeparators, trimmed, de-duplicated ignoring case and joined with ",
		/// ". For example "a@x; A@x;b@y" gives a@x and b@y. An empty result becomes null.
		/// </summary>
		internal virtual string ExpandMailAddress(string target)
		{
			if (string.IsNullOrWhiteSpace(target)) return null;
			
			if (target.IndexOf("$ADMIN", StringComparison.Ordinal) >= 0)
				target = target.Replace("$ADMIN", Manager.Context.Server.AdminMail);
			if (target.IndexOf("$REPLYTO", StringComparison.Ordinal) >= 0)
				target = target.Replace("$REPLYTO", Manager.MailFromName);
			if (target.IndexOf("$MANAGER", StringComparison.Ordinal) >= 0)
				target = target.Replace("$MANAGER", Manager.Context.Server.ContactManager);
			if (target.IndexOf("$SUPPORT", StringComparison.Ordinal) >= 0)
				target = target.Replace("$SUPPORT", Manager.Context.Server.ContactSupport);
			if (target.IndexOf("$SUPPLYBUYER", StringComparison.Ordinal) >= 0)
				target = target.Replace("$SUPPLYBUYER", Manager.Context.Server.ContactSupplies);
			if (target.IndexOf("$QUOTA", StringComparison.Ordinal) >= 0)
				target = target.Replace("$QUOTA", Manager.Context.Server.ContactQuota);

			if (target.IndexOf(';') < 0)
			{
				return target;
			}

			var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			var targetList = target.Split(EventManager.TargetsSeparators, StringSplitOptions.RemoveEmptyEntries);
			foreach(var item in targetList)
			{
				if (!string.IsNullOrWhiteSpace(item)) unique.Add(item.Trim());
			}

			if (unique.Count == 0) return null;

			return String.Join(", ", unique);
		}

		/// <summary>
		/// Merges like ExpandMailAddress, with three differences. $ADMIN becomes \\ plus the
		/// default net-send target, and a single target is trimmed. A list that ends up empty falls
		/// back to the server's admin mail address.
		/// </summary>
		internal virtual string ExpandNetSendAddress(string target)
		{
			if (target == null) return null;
			if (target.IndexOf("$ADMIN", StringComparison.Ordinal) >= 0)
				target = target.Replace("$ADMIN", @"\\" + this.Manager.NetSends.NetSendDefaultTarget);

			if (target.IndexOf(';') < 0)
			{
				return target.Trim();
			}

			var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			var targetList = target.Split(EventManager.TargetsSeparators, StringSplitOptions.RemoveEmptyEntries);
			foreach(var item in targetList)
			{
				if (!string.IsNullOrWhiteSpace(item)) unique.Add(item.Trim());
			}

			if (unique.Count == 0) return Manager.Context.Server.AdminMail;

			return String.Join(", ", unique);
		}

		public virtual bool SendSignature => true;

		public virtual bool IsSentToAdmin => true;

		/// <summary>
		/// A channel is enabled only when its manager-level service is on and the event's setting,
		/// or a queue override, says so; the default is off. Only enabled targets get a
		/// notification looked up by id and a target address, which defaults to the $ADMIN macro.
		/// </summary>
		protected EventTarget GetTarget(NotificationType type)
		{
			var target = new EventTarget(){ Type = type };
			switch(type)
			{
				case NotificationType.Mail:
					target.IsEnabled = Manager.Mails.IsEnabled && this.GetTargetIsEnabled(type, "mail/@enabled", false);
					if(target.IsEnabled)
					{
						target.Notification = this.Manager.Mails.GetMail(this.GetTargetParam(type, "mail/@id", null));
						target.Target = this.GetTargetParam(type, "mail/@target", "$ADMIN");
					}
					break;
				case NotificationType.NetSend:
					target.IsEnabled = Manager.NetSends.IsEnabled && this.GetTargetIsEnabled(type, "netsend/@enabled", false);
					if(target.IsEnabled)
					{
						target.Notification = this.Manager.NetSends.GetNetSend(this.GetTargetParam(type, "netsend/@id", null));
						target.Target = this.GetTargetParam(type, "netsend/@target", "$ADMIN");
					}
					break;
				case NotificationType.CustomProcess:
					target.IsEnabled = Manager.CustomProcesses.IsEnabled && this.GetTargetIsEnabled(type, "process/@enabled", false);
					if(target.IsEnabled)
					{
						target.Notification = this.Manager.CustomProcesses.GetCustomProcess(this.GetTargetParam(type, "process/@id", null));
						target.Target = this.GetTargetParam(type, "process/@target", "$ADMIN");
					}
					break;
			}
			return target;
		}

		/// <summary>
		/// These are virtual so subclasses can read settings elsewhere. subPath is relative to this
		/// event's configuration node.
		/// </summary>
		protected virtual string GetTargetParam(NotificationType type, string subPath, string defaultValue) => m_config.GetString(subPath, defaultValue);

		protected virtual bool GetTargetIsEnabled(NotificationType type, string subPath, bool defaultValue) => m_config.GetBoolean(subPath, defaultValue);


		static readonly SiouxSink Sioux = new SiouxSink("EVT", nameof(WatchdocEvent));

		/// <summary>
		/// Each Is...Enabled property refreshes stale targets first, so it matches what Execute
		/// would use.
		/// </summary>
		public bool IsMailEnabled
		{
			get
			{
				if (!this.IsReady) this.Update();
				return m_mail.IsEnabled;
			}
		}

		public bool IsNetSendEnabled
		{
			get
			{
				if (!this.IsReady) this.Update();
				return m_netSend.IsEnabled;
			}
		}

		public bool IsCustomProcessEnabled
		{
			get
			{
				if (!this.IsReady) this.Update();
				return m_customProcess.IsEnabled;
			}
		}

        #endregion

    }
}
