/*
 * Represents a web instance whose settings are read from its configuration node, and decides which
 * queues and accounts an instance may see. Queue checks resolve the queue through the context and
 * defer to the queue's IsVisibleByInstance, with an unknown queue counting as hidden.
 * GetSystemInstanceParam answers parameter lookups from fixed values and the security
 * configuration instead of an instance node. InstanceCanViewAccount reads the instances
 * configuration directly and grants everything to "$admin".
 */
using System;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Tools;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Instances
{
	#region WebInstance

	public class WebInstance : InstanceBase
	{
		public WebInstance(WatchdocContext context, string id)
			: base(context, id)
		{ }

		public string Title
		{
			get { return m_config.GetString("title", String.Empty); }
		}

		public bool IsAccounting
		{
			get { return m_config.GetBoolean("accounting", false); }
		}

		public string LoginMode
		{
			get { return m_config.GetString("instance-login", "ANONYMOUS"); }
		}

		public bool LoginAuto
		{
			get { return m_config.GetBoolean("instance-login-auto", false); }
		}

		public bool CanSeeAllQueues
		{
			get { return m_config.GetBoolean("restrict-queues/view-all", true); }
		}

		public string CardDirectory
		{
			get { return m_config.GetString("card-directory", "CARDS"); }
		}

		public bool IsQueueVisible(string queueId)
		{
			var queue = this.Context.GetQueue(queueId, false);
			if (queue == null) return false;

			return queue.IsVisibleByInstance(this.Id);
		}

		public bool IsQueueVisible(PrinterQueue queue)
		{
			// A null queue counts as not visible instead of throwing.
			return queue != null && queue.IsVisibleByInstance(this.Id);
		}

		public static string GetSystemInstanceParam( WatchdocContext context, string key, string defaultValue )
		{

			// Keys are lowercased first, so "Title" and "title" hit the same case; a null key
			// throws here.
			switch (key.ToLowerInvariant())
			{
				case "lang-code":
				{
					return WmlMessages.CurrentApplication.DefaultCulture;
				}
				case "instance-name":
				{
					return Oem.Watchdoc.Name + " Admin";
				}
				case "instance-login":
				{
					// Only this case and the default branch use defaultValue; the other cases
					// ignore it.
					return context.ConfigSecurity.GetString("admin-login", defaultValue);
				}
				case "instance-login-auto":
				{
					// The flags come back as the strings "true" or "false" because the method
					// returns text. Auto-login defaults to false, and NTLM below defaults to true.
					return !context.ConfigSecurity.GetBoolean("admin-login-auto", false) ? "false" : "true";
				}
				case "instance-login-ntlm":
				{
					return !context.ConfigSecurity.GetBoolean("instance-login-ntlm", true) ? "false" : "true";
				}
				case "title":
				{
					return Oem.Watchdoc.Name + " " + AWDSpoolMonitor.ServerVersion + " : Administration";
				}
				case "timeout-refresh":
				{
					// pages d'infos : reload page admin
					// (3300 = 55 minutes)
					return "3300";
				}
				case "timeout-logoff":
				{
					// pages d'infos : logoff si non actif
					// (3360 = 56 minutes)
					return "3360";
				}
				case "timeout-redirect":
				{
					// pages admin : timeout redirect vers page d'accueil
					return "10";
				}
				default:
				{
					return defaultValue;
				}
			}
		}

		public static bool InstanceCanViewQueue(WatchdocContext context, string instance, string queueId)
		{
			var queue = context.GetQueue(queueId, false);
			if (queue == null)
			{
				return false;
			}
			return queue.IsVisibleByInstance(instance);
		}

		public static bool InstanceCanViewAccount(string instance, string accountCode)
		{
			if (instance == "$admin")
			{
				return true;
			}
			// The instance id is placed directly into the XPath as the id attribute value.
			var instanceXml = Config.SelectSingleNode("instances/instance[@id=\"" + instance + "\"]");

			if (instanceXml == null)
			{
				// An unknown instance throws instead of returning false, unlike the queue checks,
				// which treat an unknown queue as hidden.
				throw new ArgumentException("Wes Instance '" + instance + "' was not found", nameof(instance));
			}

			if (KTL.GetTagBool(instanceXml, "restrict-accounts/view-all", false))
			{
				return true;
			}

			var accountXml = instanceXml.SelectSingleNode("restrict-accounts/accounts/account[@id=\"" + accountCode + "\"]");

			// An account entry grants access only when its text is "true" in any letter case, for
			// example <account id="A1">True</account>. A missing entry denies access.
			return accountXml != null && accountXml.InnerText.ToLower() == "true";
		}

	}

	#endregion

}
