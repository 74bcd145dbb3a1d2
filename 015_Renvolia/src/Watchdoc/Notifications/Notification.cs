/*
 * Base for notification kinds: holds the id, config node and name that subclass constructors fill,
 * and Send, which each kind implements to deliver an event.
 */
namespace Renvolia.Watchdoc.Notifications
{
	using Renvolia.Configuration;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.Events;
	using System.Diagnostics;

	[DebuggerDisplay("Id={m_id}, Name={m_name}")]
	public abstract class Notification
	{
		protected readonly string m_id;
		protected ConfigNode m_config;
		protected string m_name;

		public string Id => m_id;

		public string Name => m_name;

		internal Notification(string id)
		{
			m_id = id;
		}

		public abstract void Send(WatchdocEvent evt, string target, WmlLanguagePack wmlPack);
	}

}
