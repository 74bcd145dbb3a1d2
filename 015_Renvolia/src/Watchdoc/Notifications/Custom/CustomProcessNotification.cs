namespace Renvolia.Watchdoc.Notifications.Custom
{
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Globalization.Wml;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Globalization;

	/// <summary>Notification sender for external applications (.exe)</summary>
	public sealed class CustomProcessNotification : Notification
	{

		private readonly string m_exePath;
		private readonly string m_args;
		private readonly string m_message;
		private readonly bool m_viaStdIn;
		private readonly bool m_async;
		private readonly string m_workDir;
		private readonly int m_timeout;
		private readonly string m_pool;

		public CustomProcessNotifier Notifier { get; }

		/// <summary>Instanciates a new process notification</summary>
		public CustomProcessNotification(CustomProcessNotifier notifier, string id) : base(id)
		{
			// All settings are read once here, so a config change needs a new instance.
			this.Notifier = notifier;
			m_config = notifier.Manager.ConfigNotifications.GetConfigNode("processes/process[@id=\"" + id + "\"]");

			// Name - used in logs
			m_name = m_config.GetString("name", id);
			// Values flagged by MustUpdateWml are converted, and the converted form is stored back
			// into the config node.
			if (WatchdocContext.MustUpdateWml(m_name))
			{
				m_name = WatchdocContext.UpdateWmlConfigValue(m_name);
				m_config.SetString("name", m_name);
			}

			// Message - used for displaying the message onto a popup or other notification channel
			m_message = m_config.GetString("message", string.Empty);
			if (WatchdocContext.MustUpdateWml(m_message))
			{
				m_message = WatchdocContext.UpdateWmlConfigValue(m_message);
				m_config.SetString("message", m_message);
			}

			m_exePath = m_config.GetString("path", string.Empty);
			m_args = m_config.GetString("args", string.Empty);
			// Defaults: working directory ".", timeout 0, pool "global".
			m_workDir = m_config.GetString("workDir", ".");
			m_viaStdIn = m_config.GetBoolean("stdin", false);
			m_async = m_config.GetBoolean("async", false);
			m_timeout = m_config.GetInt("timeout", 0);

			//HACKHACK: fallback values for backward compatibility with existing config files
			m_pool = m_config.GetString("pool", "global");
		}

		/// <summary>Message template</summary>
		public string Message => m_message;

		/// <summary>Path of the executable to run</summary>
		public string ExecutablePath => m_exePath;

		/// <summary>Arguments to give to the executable</summary>
		public string Arguments => m_args;

		/// <summary>Working directory value set when creating the process</summary>
		public string WorkingDirectory => m_workDir;

		/// <summary>True the watchdoc does not wait for the executable to exit</summary>
		public bool Async => m_async;

		/// <summary>True if the message is sent via stdin; false if it is sent via a commandline argument</summary>
		public bool ViaStdIn => m_viaStdIn;

		/// <summary>Maximum number of milliseconds before forcibly killing the executable</summary>
		public int Timeout => m_timeout;

		/// <summary>Name of the Monitoring Pool for which to run this notification</summary>
		public string Pool => m_pool;

		/// <summary>
		/// A disabled notifier sends nothing. Manager macros are expanded first, then event fields
		/// within that result. A target that expands to empty dispatches nothing.
		/// </summary>
		public override void Send(WatchdocEvent evt, string target, WmlLanguagePack wmlPack)
		{
			if (!this.Notifier.IsEnabled) return;

			string message = this.Notifier.Manager.MacroExpandWml(wmlPack, this.Message, true);
			message = evt.ExpandMessage(wmlPack, message);
			
			target = evt.ExpandNetSendAddress(target);
			if (!string.IsNullOrEmpty(target))
			{
				this.Notifier.Dispatch(this, target, message);
			}
		}

	}
}
