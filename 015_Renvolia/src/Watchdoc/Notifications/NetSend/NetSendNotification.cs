/*
 * Delivers pop-up notifications through a message queue. NetSendNotifier keeps a case-insensitive
 * map from id to notification that Update rebuilds from configuration. When pop-ups are enabled,
 * Start creates a dispatcher, an HTTP sender, a queue and a background thread.
 * NetSendNotification.Send expands its message and target and calls SendMessage, which runs each
 * message at once or enqueues it for the thread. ProcessMessage splits each target into host and
 * recipient and posts them, while shared fields track counts, errors and timings.
 */
namespace Renvolia.Watchdoc.Notifications.NetSend
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using Renvolia;
	using Renvolia.Configuration;
    using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Globalization.Wml;
	using Renvolia.Messaging.Queues;
	using Renvolia.Networking;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.SpoolMonitor;

	public sealed class NetSendNotification : Notification
	{

		public NetSendNotifier Notifier { get; }

		public NetSendNotification(NetSendNotifier notifier, string id)
			: base(id)
		{
			this.Notifier = notifier;
			// Unlike the mail notification, no Exists check is made on the node.
			m_config = notifier.Manager.ConfigNotifications.GetConfigNode("netsends/netsend[@id=\"" + id + "\"]");
			m_name = m_config.GetString("name", String.Empty);
			if (WatchdocContext.MustUpdateWml(m_name))
			{
				m_name = WatchdocContext.UpdateWmlConfigValue(m_name);
				m_config.SetString("name", m_name);
			}

			this.Message = m_config.GetString("message", String.Empty);
			if (WatchdocContext.MustUpdateWml(this.Message))
			{
				this.Message = WatchdocContext.UpdateWmlConfigValue(this.Message);
				m_config.SetString("message", this.Message);
			}
		}

		public string Message { get; }

		public override void Send(WatchdocEvent evt, string target, WmlLanguagePack wmlPack)
		{
			if (!this.Notifier.IsEnabled) return;

			string msg = this.Notifier.Manager.MacroExpandWml(wmlPack, this.Message, true);
			msg = evt.ExpandMessage(wmlPack, msg);
			target = evt.ExpandNetSendAddress(target);
			// A target that expands to null or empty sends nothing.
			if (!String.IsNullOrEmpty(target))
			{
				this.Notifier.SendMessage(target, msg);
			}
		}

	}

	public class NetSendNotifier
	{
		#region Private members

		private static readonly SiouxSink Sioux = new SiouxSink("EVT", "NetSendNotifier");

		private Thread s_thread;
		private bool s_stop;
		private readonly Queue<NetSendMessage> s_msgs = new Queue<NetSendMessage>();
		private long s_sentMessages;
		private long s_failedMessages;
		private DateTime s_lastSent;
		private TimeSpan s_lastDuration;
		private bool s_lastHasFailed;
		private DateTime s_lastFailed;
		private string s_lastError;
		private bool s_synchronous;
		private bool s_enabled;
		private Dictionary<string, NetSendNotification> s_netsends;

		/// <summary>
		/// Run sleeps this long before each dequeue and handles at most one message per loop.
		/// Queued delivery therefore peaks near 20 messages per second.
		/// </summary>
		private readonly TimeSpan s_delay = TimeSpan.FromMilliseconds(50);

		private MessageDispatcher s_messageDispatcher;
		private HttpMessageSender s_messageSender;
		private IMessageQueue s_messageQueue;

		#endregion

		public EventManager Manager { get; }

		public NetSendNotifier(EventManager manager)
		{
			this.Manager = manager;
		}

		public bool IsEnabled => s_enabled;

		public void Init()
		{
			// The map must exist before Update runs, because Update throws ObjectDisposedException
			// when it is null.
			s_netsends = new Dictionary<string, NetSendNotification>(StringComparer.OrdinalIgnoreCase);
			this.Update();

			// Start is what creates the dispatcher, sender, queue and thread; it is not called
			// when disabled.
			if (this.IsEnabled)
			{
				this.Start();
			}
		}

		public void Shutdown()
		{
			try
			{
				this.Stop();
			}
			finally
			{
				if (s_netsends != null)
				{
					lock (s_netsends)
					{
						s_netsends.Clear();
					}
					s_netsends = null;
				}
			}
		}

		public void Update()
		{
			// The enabled flag is read before the disposal check, so a call after Shutdown still
			// updates IsEnabled before it throws.
			s_enabled = this.Manager.ConfigNotifications.GetBoolean("config/popup-enabled", false);

			if (s_netsends == null) throw new ObjectDisposedException("NetSendNotification.Shutdown() has already been called");

			lock (s_netsends)
			{
				s_netsends.Clear();

				//note: pop-ups don't really need to be localized (since they are broadcasts)
				var x = this.Manager.ConfigNotifications.SelectNodes("netsends/netsend");
				foreach (XmlNode xn in x)
				{
					string id = xn.GetAttribute("id", String.Empty);
					var n = new NetSendNotification(this, id);
					// Ids compare ignoring case, and a duplicate id keeps the last node read.
					s_netsends[id] = n;
				}
			}
		}

		public NetSendNotification GetNetSend(string? id)
		{
			// A null id and an unknown id both return null instead of throwing.
			if (id == null) return null;
			if (s_netsends == null) throw new ObjectDisposedException("NetSendNotification.Shutdown() has already been called");
			lock (s_netsends)
			{
				return s_netsends.TryGetValue(id, out var n) ? n : null;
			}
		}

		public bool IsRunning => !s_stop && s_thread != null;

		public bool IsSynchronous
		{
			set { s_synchronous = value; }
			get { return s_synchronous; }
		}


		public long Count => s_msgs.Count;

		public long TotalSent => s_sentMessages;

		public DateTime LastSentDate => s_lastSent;

		public TimeSpan LastSentDuration => s_lastDuration;

		public bool LastHasFailed => s_lastHasFailed;

		public string LastErrorMessage => s_lastError;

		public long TotalFailed => s_failedMessages;

		public DateTime LastFailedDate => s_lastFailed;

		public string NetSendServiceName => this.Manager.PopUpServiceName;

		public string NetSendDefaultTarget => this.Manager.PopupDefaultTarget;

		public string NotificationServerUri => Config.GetString("notifications/config/msgq-endpoint-uri", "https://127.0.0.1:5751/services/msgq");

		private void Start()
		{
			try
			{
				var msgUri = new Uri(this.Manager.NotificationServerUri);

				s_messageDispatcher = new Renvolia.Messaging.Queues.MessageDispatcher(TimeSpan.FromSeconds(2), 20);
				s_messageSender = new Renvolia.Messaging.Queues.HttpMessageSender(
					s_messageDispatcher,
					msgUri,
					this.Manager.Context.ServerSslProtocols,
					AWDSpoolMonitor.MakeHttpUserAgent("NetSend"),
					true
				);
				s_messageSender.OnBatchError = (messages, error) =>
				{
					// A failed batch adds one to the failure count, however many messages it held.
					s_failedMessages++;
					s_lastError = error.Message;
					s_lastFailed = DateTime.Now;
					s_lastHasFailed = true;
				};
				s_messageSender.OnBatchSuccess = (messages) =>
				{
					// A success clears only the failed flag and the error text. The failure count
					// and date stay.
					s_lastHasFailed = false;
					s_lastError = default;
				};
				s_messageSender.Start();

				s_messageQueue = s_messageDispatcher.GetQueue("Notifier/MSG");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// A setup error is recorded and rethrown before the thread is launched. Objects
				// already created stay in their fields until Stop disposes them.
				s_lastError = e.Message;
				s_lastFailed = DateTime.Now;
				s_lastHasFailed = true;
				throw;
			}

			// The stop flag is cleared before launch so that Run enters its loop.
			s_stop = false;
			ThreadMaster.Launch(out s_thread, this.Run, "NetSendNotifier", ThreadPriority.BelowNormal, true);
		}

		private void Stop()
		{
			// The flag is set first so Run leaves its loop. Abort interrupts a pending Sleep or
			// Monitor.Wait, Run swallows the abort with ResetAbort, and Join waits for it to
			// finish.
			s_stop = true;
			var t = s_thread;
			if (t != null)
			{
				t.Abort();
				t.Join();
			}

			// With the queue cleared, ProcessMessage's null-conditional Post skips posting after
			// Stop.
			s_messageQueue = default;

			if (s_messageDispatcher != null)
			{
				s_messageDispatcher.Dispose();
				s_messageDispatcher = default;
			}
			if (s_messageSender != null)
			{
				s_messageSender.Dispose();
				s_messageSender = default;
			}

			s_thread = null;
		}

		public void SendMessage(string to, string message)
		{
			// Empty and whitespace-only entries are dropped and each target is trimmed.
			string[] targets = to.Split(EventManager.TargetsSeparators, StringSplitOptions.RemoveEmptyEntries);
			foreach (string dest in targets)
			{
				string target = dest;
				if (String.IsNullOrWhiteSpace(target)) continue;

				target = target.Trim();
				// Messages over 254 characters are cut to 251 plus "...". A 300-character message
				// becomes 254 characters.
				if (message != null && message.Length > 254) message = message.Substring(0, 251) + "...";

				var msg = new NetSendMessage
				{
					To = target,
					From = this.NetSendServiceName,
					Message = message
				};

				// In synchronous mode the message is handled on the caller's thread. Otherwise the
				// Run thread picks it up.
				if (s_synchronous)
				{
					this.ProcessMessage(msg);
				}
				else
				{
					this.QueueMessage(msg);
				}
			}
		}

		private void QueueMessage(NetSendMessage msg)
		{
			Contract.NotNull(msg, nameof(msg));

			lock (s_msgs)
			{
				s_msgs.Enqueue(msg);
				// Pulse wakes the Run thread if it is blocked in Monitor.Wait on this queue.
				Monitor.Pulse(s_msgs);
			}
		}

		private void Run()
		{
			Sioux.Verbose("NetSend Notifier thread started.");

			while (!s_stop)
			{
				try
				{
					if (s_delay > TimeSpan.Zero) Thread.Sleep(s_delay);

					NetSendMessage msg = null;
					lock (s_msgs)
					{
						if (s_msgs.Count == 0)
						{
							// Wait releases the lock until pulsed. If it returns with the queue
							// still empty, msg stays null and the loop rechecks the stop flag.
							Monitor.Wait(s_msgs);
						}
						if (s_msgs.Count > 0)
						{
							msg = s_msgs.Dequeue();
						}
					}

					if (msg == null) continue;

					ProcessMessage(msg);
				}
				catch (ThreadAbortException)
				{
					Thread.ResetAbort();
					break;
				}
				catch (Exception e)
				{
					s_failedMessages++;
					s_lastError = e.Message;
					s_lastFailed = DateTime.Now;
					s_lastHasFailed = true;

					if (HardwareInfo.ComputerShutdownStarted)
					{
						Sioux.Warning("Could not send netsend because service was shutting down: [" + e.GetType().Name + "] " + e.Message);
					}
					else
					{
						Sioux.Error("NetSend notifier internal error", e);
					}
				}
			}

			Sioux.Verbose("NetSend Notifier thread stopped.");
			s_thread = null;
		}

		private void ProcessMessage(NetSendMessage msg)
		{
			if (Sioux.IsDebug) Sioux.Debug("Sending netsend '" + msg.Message + "' to '" + msg.To + "' ...");
			// The message counts as sent before the attempt, so a failure also raises the failed
			// count when it reaches Run.
			s_sentMessages++;
			s_lastSent = DateTime.Now;
			long start = HiPerfTimer.Ticks;
			try
			{
				string target = msg.To;
				string host, who;
				// "pc1@alice" gives host "pc1" and who "alice". Without '@', host is "*" and who
				// is the whole target, so "\\pc1" gives who "pc1".
				int p = target.IndexOf('@');
				if (p >= 0)
				{
					host = target.Substring(0, p);
					who = target.Substring(p + 1);
				}
				else
				{
					host = "*";
					who = target;
					if (who.StartsWith(@"\\", StringComparison.Ordinal)) who = who.Substring(2);
				}

				if (!IPAddressHelpers.IsValidIP(who))
				{
					// essaye de résoudre l'IP du HostName.
					try
					{
						target = DnsHelper.Instance.GetHostIp(target, false);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A resolution failure is only logged, and posting still goes ahead.
						Sioux.Warning("Could not resolve '" + target + "': [" + e.GetType().Name + "] " + e.Message);
					}
				}

				// The posted payload is an anonymous object with host, who and msg. Nothing is
				// posted when Start never ran or Stop has cleared the queue.
				s_messageQueue?.Post(new
				{
					host = host,
					who = who,
					msg = msg.Message,
				});
			}
			finally
			{
				// The duration is recorded even when an exception escapes.
				s_lastDuration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
			}
		}

		[DebuggerDisplay("To={To}, From={From}, Message={Message}")]
		private sealed class NetSendMessage
		{
			public string Message { get; set; }

			public string From { get; set; }

			public string To { get; set; }

			public override string ToString()
			{
				return "NetSendMessage[to=" + this.To + ",from=" + this.From + "]\"" + this.Message + "\"";
			}

		}
	}
}
