using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml;

namespace Renvolia.Watchdoc.Notifications.Mails
{
	using System.Collections.Generic;
	using System.Net.Mail;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Globalization;
	using Watchdoc.Events;

	[DebuggerDisplay("Running={IsRunning}, Queued={Count}, Sent={m_sentMails}, Failed={m_failedMails}, Last={LastSentDate}")]
	public sealed class MailNotifier
	{

		private static readonly SiouxSink Sioux = new SiouxSink("EVT", "MailNotifier");

		/// <summary>
		/// Background thread set by Start and cleared by Stop or at the end of Run; IsRunning
		/// requires it to be non-null.
		/// </summary>
		private Thread m_thread;
		/// <summary>
		/// Set by Stop; ends both loops in Run and makes the SendMail methods discard mail in
		/// asynchronous mode.
		/// </summary>
		private bool m_stop;
		/// <summary>
		/// Filled lazily by OemInit; used for the default subject "(name)" and the sender display
		/// name.
		/// </summary>
		private string m_productName;
		private long m_sentMails;
		private long m_failedMails;

		/// <summary>
		/// Sleep applied before each dequeue in Run; doubled after every failure up to
		/// BackOffMaxDelay and reset to BackOffMinDelay after a successful ProcessMail.
		/// </summary>
		private TimeSpan BackOffDelay { get; set; }

		#region Public Properties...

		/// <summary>Event Manager associated with this notifier</summary>
		public EventManager Manager { get; }

		/// <summary>Gets or sets the SMTP settings used to send the mails</summary>
		public MailSettings SmtpSettings { get; set; } = MailSettings.Create("127.0.0.1");

		#endregion

		#region Pending Mail Sending...

		/// <summary>
		/// Queued item; Callback receives the message, the error (null on success) and State.
		/// </summary>
		[DebuggerDisplay("{ToString(),nq}")]
		internal readonly struct MailEntry
		{
			public readonly MailMessage Message;
			public readonly Action<MailMessage, Exception, object> Callback;
			public readonly object State;
			public readonly CancellationToken Cancellation;

			public MailEntry(MailMessage message, Action<MailMessage, Exception, object> callback, object state, CancellationToken ct)
			{
				Message = message;
				this.Callback = callback;
				this.State = state;
				this.Cancellation = ct;
			}

			public override string ToString() => this.Message == null ? "<none>" : $"{this.Message.To}:\"{this.Message.Subject}\"{(this.Callback != null ? $"+callback({this.State})": "")}";
		}

		#endregion

		/// <summary>Constructor</summary>
		public MailNotifier(EventManager manager)
		{
			this.Manager = manager;
		}

		/// <summary>Initializes the notifier when the Event Manager starts</summary>
		public void Init()
		{
			// Update runs first so that Run starts with the back-off values from the loaded
			// settings.
			this.Update();
			
			// IsSynchronous must be set before Init, because this is the only place the mail
			// thread is started.
			if (!this.IsSynchronous)
			{ // start async notifier
				this.Start();
			}
			
			if (string.IsNullOrEmpty(m_productName))
			{
				this.OemInit();
			}
		}

		public void Shutdown()
		{
			// Stop sits in the try block so the notification table is cleared even if stopping
			// throws.
			try
			{
				this.Stop();
			}
			finally
			{
				lock (m_mailNotifications)
				{
					m_mailNotifications.Clear();
				}
			}
		}

		/// <summary>
		/// Can be called repeatedly. The table is overwritten per id and not cleared, so entries
		/// whose id no longer appears in the config stay.
		/// </summary>
		public void Update()
		{
			var context = this.Manager.Context;
			var cfg = context.GetConfigNode("notifications", true);

			this.IsEnabled = cfg.GetBoolean("config/mail-enabled", false);

			var settings = MailSettings.Create(cfg.GetString("config/smtp-server", "127.0.0.1")!);
			if (cfg.GetBoolean("config/smtp-auth-enabled", false))
			{
				settings.Login = cfg.GetString("config/smtp-login", null);
				// Login and password are read only when SMTP authentication is enabled.
				settings.Password = cfg.GetEncryptedString(context.SecureConfig, "config/smtp-password");
			}
			settings.UseSsl = cfg.GetBoolean("config/smtp-ssl", false);

			// Configurable SMTP Port
			int customisedSmtpPort = cfg.GetInt("config/smtp-port", 0);
			// A port of zero or less keeps the port that MailSettings.Create chose.
			if (customisedSmtpPort > 0) settings.SmtpPort = customisedSmtpPort;

			#region SMTP SLOW DOWN / BACK-OFF...

			// min slow down applied in-between every email that we send
			settings.BackOffMinDelay = cfg.GetDuration("config/back-off-min", TimeSpan.FromMilliseconds(50));
			// Clamps the minimum to the range 0..30s; for example, 45s becomes 30s and -1s becomes
			// 0.
			if (settings.BackOffMinDelay > TimeSpan.FromSeconds(30))
			{
				settings.BackOffMinDelay = TimeSpan.FromSeconds(30);
			}
			if (settings.BackOffMinDelay < TimeSpan.Zero)
			{ // no slow down
				settings.BackOffMinDelay = TimeSpan.Zero;
			}

			// max slow down after an SMTP error
			settings.BackOffMaxDelay = cfg.GetDuration("config/back-off-max", TimeSpan.FromSeconds(2));
			// Clamps the maximum to 2 minutes and to at least the minimum; for example, min 5s
			// with max 1s gives max 5s.
			if (settings.BackOffMaxDelay > TimeSpan.FromMinutes(2))
			{ // TCP timeout error ?
				settings.BackOffMaxDelay = TimeSpan.FromMinutes(2);
			}
			if (settings.BackOffMaxDelay < settings.BackOffMinDelay)
			{
				settings.BackOffMaxDelay = settings.BackOffMinDelay;
			}

			#endregion

			// The settings are replaced before pending mails are dropped; the running thread reads
			// SmtpSettings afresh on each ProcessMail.
			this.SmtpSettings = settings;

			// Queued mails are dropped and their callbacks receive this exception, which faults
			// the tasks returned by SendMailAsync.
			this.ClearAllPending(new OperationCanceledException("Mail was not sent because the SMTP settings have been reloaded."));

			#region Mail Notifications...

			lock (m_mailNotifications)
			{
				foreach (XmlNode node in cfg.SelectNodes("mails/mail"))
				{
					// A node without an id attribute is stored under the empty key; with duplicate
					// ids, the last node wins.
					string id = KTL.GetAttribute(node, "id", string.Empty);
					m_mailNotifications[id] = new MailNotification(this, id);
				}
			}

			#endregion
		}

		/// <summary>
		/// Empties all three queues under the lock, then runs callbacks after releasing it. With a
		/// null error, callbacks see the same arguments as a successful send.
		/// </summary>
		public void ClearAllPending(Exception error = null)
		{
			int numPending = 0;
			var drops = new List<MailEntry>();

			lock (m_mailLock)
			{
				foreach (var queue in m_mailQueues)
				{
					if (queue.Count > 0)
					{
						numPending += queue.Count;
						drops.AddRange(queue);
						queue.Clear();
					}
				}
			}

			if (numPending > 0)
			{
				foreach (var drop in drops)
				{
					// Entries whose token is already cancelled are skipped; a SendMailAsync task
					// was already cancelled by its token registration. Callback exceptions are
					// swallowed.
					if (drop.Callback != null && !drop.Cancellation.IsCancellationRequested)
					{
						try
						{
							drop.Callback(drop.Message, error, drop.State);
						}
						catch (Exception)
						{
						}
					}
				}

				Sioux.Info($"Cleared {numPending:N0} unsent mails");
			}
		}

		#region Standard Mail Sending

		/// <summary>Retrieve the definition of a mail notification</summary>
		public MailNotification GetMail(string id)
		{
			// A null id gives null; the lookup ignores case because of the dictionary's comparer.
			if (id == null) return null;
			lock (m_mailNotifications)
			{
				return m_mailNotifications.TryGetValue(id, out var notification) ? notification : null;
			}
		}

		private void Start()
		{
			m_stop = false;
			ThreadMaster.Launch(out m_thread, this.Run, "MailNotifier", ThreadPriority.BelowNormal, true);
		}

		/// <summary>
		/// Raising m_stop before clearing stops new mail from being accepted in asynchronous mode.
		/// Abort also interrupts a Monitor.Wait; Run catches the abort, resets it and leaves its
		/// loop, and Join waits for that.
		/// </summary>
		private void Stop()
		{
			m_stop = true;
			this.ClearAllPending(new OperationCanceledException("Mail was not sent because the service is shutting down."));
			// Cancel active email thread and wait for completion
			var t = m_thread;
			if (t != null)
			{
				m_thread = null;
				t.Abort();
				t.Join();
			}
		}

		/// <summary>Construit et envoie un mail</summary>
		/// <remarks>A n'utiliser qu'en toute dernière extrêmité.</remarks>
		public void SendMail(string to, string subject, string body, bool html, MailPriority priority)
		{
			// In asynchronous mode, a stopped notifier drops the mail silently without counting a
			// failure.
			if (m_stop && !this.IsSynchronous)
			{
				Sioux.Warning($"Discarding email '{subject}' to '{to}' because the MailNotifier is not started!");
				return;
			}

			// "<nobody>" is treated like an empty address; the mail counts as failed and the Last*
			// failure fields are set.
			if (string.IsNullOrWhiteSpace(to) || to == "<nobody>")
			{ // pas d'adresse cible...
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Discarding email with empty email target '{subject}'");
				}
				Interlocked.Increment(ref m_failedMails);
				this.LastErrorMessage = $"Email with no email address specified discarded: '{subject}'";
				this.LastFailedDate = DateTime.Now;
				this.LastHasFailed = true;
				return;
			}

			if (string.IsNullOrEmpty(subject))
			{ //au cas où qqn l'aurait oublié
				subject = $"({m_productName})";
			}

			var mail = new MailMessage
			{
				From = new MailAddress(this.Manager.MailFrom, m_productName + " (" + this.Manager.Context.ServerName + ")"),
				Subject = subject,
				BodyEncoding = Encoding.UTF8,
				Body = body,
				IsBodyHtml = html,
				Priority = priority,
			};
			string mailReplyTo = this.Manager.MailReply;
			// Semicolons become commas because MailAddressCollection.Add parses comma-separated
			// address lists.
			if (mailReplyTo.IndexOf(';') >= 0) mailReplyTo = mailReplyTo.Replace(';', ',');
			mail.ReplyToList.Add(mailReplyTo);

			if (to.IndexOf(';') >= 0) to = to.Replace(";", ",");
			mail.To.Add(MailHelper.EncodeMailAddress(to));

			string mailAdmin = this.Manager.MailAdmin;
			if (!string.IsNullOrEmpty(mailAdmin)) mail.Headers["Reply-To"] = mailAdmin;
			// Extra headers so mail clients also flag high-priority mail.
			if (priority == MailPriority.High)
			{
				mail.Headers["Importance"] = "high";
				mail.Headers["X-Priority"] = "1";
			}

			// In synchronous mode, send exceptions propagate to the caller; otherwise the mail is
			// queued with no callback.
			if (this.IsSynchronous)
			{
				this.ProcessMail(mail);
			}
			else
			{
				this.QueueMail(mail);
			}
		}

		/// <summary>Envoi asynchrone d'un mail !</summary>
		public void SendMail(MailMessage mail, Action<MailMessage, Exception, object> callback = null, object state = null)
		{
			// Unlike the string overload, this one keeps every field the caller set and only fills
			// in missing ones; reply headers are added only when ReplyToList is empty.
			Contract.NotNull(mail);

			if (m_stop && !this.IsSynchronous)
			{
				Sioux.Warning($"Discarding email '{mail.Subject}' to '{mail.To}' because the MailNotifier is not started!");
				return;
			}

			if (mail.To.Count == 0)
			{ // pas d'adresse cible...
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Discarding email with empty email target '{mail.Subject}'");
				}
				Interlocked.Increment(ref m_failedMails);
				this.LastErrorMessage = $"Email with no email address specified discarded: '{mail.Subject}'";
				this.LastFailedDate = DateTime.Now;
				this.LastHasFailed = true;
				return;
			}

			if (string.IsNullOrEmpty(mail.Subject))
			{ //au cas où qqn l'aurait oublié
				mail.Subject = $"({m_productName})";
			}
			if (mail.From == null || string.IsNullOrEmpty(mail.From.Address))
			{
				mail.From = new MailAddress(this.Manager.MailFrom, m_productName + " (" + this.Manager.Context.ServerName + ")");
			}
			if (mail.ReplyToList.Count == 0)
			{
				string mailReplyTo = this.Manager.MailReply;
				if (mailReplyTo.IndexOf(';') >= 0) mailReplyTo = mailReplyTo.Replace(';', ',');
				mail.ReplyToList.Add(mailReplyTo);

				string mailAdmin = this.Manager.MailAdmin;
				if (!string.IsNullOrEmpty(mailAdmin)) mail.Headers["Reply-To"] = mailAdmin;
			}
			if (mail.Priority == MailPriority.High)
			{
				mail.Headers["Importance"] = "high";
				mail.Headers["X-Priority"] = "1";
			}

			// The callback sees the error and the exception is still rethrown; on success the
			// callback gets a null error.
			if (this.IsSynchronous)
			{ // async mail => sync calls to handle failures locally
				try
				{
					this.ProcessMail(mail);
				}
				catch (Exception e)
				{
					callback?.Invoke(mail, e, state);
					throw;
				}

				callback?.Invoke(mail, null, state);
			}
			else
			{
				// With CancellationToken.None, ClearAllPending always invokes this callback when
				// the queue is dropped.
				this.QueueMail(new MailEntry(mail, callback, state, CancellationToken.None));
			}
		}

		/// <summary>
		/// The task ends when the mail thread reports back on the mail, or once the mail is sent
		/// in synchronous mode. A stopped notifier returns
		/// a completed task rather than a faulted one. A mail without a target returns a faulted
		/// task.
		/// </summary>
		public Task SendMailAsync(MailMessage mail, CancellationToken ct)
		{
			Contract.NotNull(mail);

			// An already cancelled token throws here, before any check, rather than returning a
			// cancelled task.
			ct.ThrowIfCancellationRequested();

			if (m_stop && !this.IsSynchronous)
			{
				Sioux.Warning($"Discarding email '{mail.Subject}' to '{mail.To}' because the MailNotifier is not started!");
				// A stopped notifier reports success even though nothing is sent.
				return Task.CompletedTask;
			}

			if (mail.To.Count == 0)
			{ // pas d'adresse cible...
				if (Sioux.IsInfo)
				{
					Sioux.Info($"Discarding email with empty email target '{mail.Subject}'");
				}
				Interlocked.Increment(ref m_failedMails);
				this.LastErrorMessage = $"Email with no email address specified discarded: '{mail.Subject}'";
				this.LastFailedDate = DateTime.Now;
				this.LastHasFailed = true;

				return Task.FromException(new InvalidOperationException("Mail does not have a valid target address."));
			}

			if (string.IsNullOrEmpty(mail.Subject))
			{ //au cas où qqn l'aurait oublié
				mail.Subject = $"({m_productName})";
			}
			if (mail.From == null || string.IsNullOrEmpty(mail.From.Address))
			{
				mail.From = new MailAddress(this.Manager.MailFrom, m_productName + " (" + this.Manager.Context.ServerName + ")");
			}
			if (mail.ReplyToList.Count == 0)
			{
				string mailReplyTo = this.Manager.MailReply;
				if (mailReplyTo.IndexOf(';') >= 0) mailReplyTo = mailReplyTo.Replace(';', ',');
				mail.ReplyToList.Add(mailReplyTo);

				string mailAdmin = this.Manager.MailAdmin;
				if (!string.IsNullOrEmpty(mailAdmin)) mail.Headers["Reply-To"] = mailAdmin;
			}
			if (mail.Priority == MailPriority.High)
			{
				mail.Headers["Importance"] = "high";
				mail.Headers["X-Priority"] = "1";
			}
			
			if (this.IsSynchronous)
			{ // no mail thread in synchronous mode
				try
				{
					this.ProcessMail(mail, ct);
				}
				catch (Exception e)
				{
					return Task.FromException(e);
				}
				return Task.CompletedTask;
			}

			// Continuations run asynchronously so that awaiting code does not run on the mail
			// thread inside the callback.
			var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

			// Cancellation only completes the task early. Run does not check the token, so the
			// queued mail is still sent later, and only ClearAllPending honours it.
			var ctr = !ct.CanBeCanceled ? default : ct.Register(() => tcs.TrySetCanceled(ct));

			this.QueueMail(new MailEntry(mail, (m, ex, _) =>
			{
				// TrySet* is used because cancellation may already have completed the task.
				ctr.Dispose();
				if (ex != null)
				{
					tcs.TrySetException(ex);
				}
				else
				{
					tcs.TrySetResult(null);
				}
			}, null, ct));

			return tcs.Task;
		}

		/// <summary>
		/// The public QueueMail overloads skip the checks and defaults of SendMail and enqueue even
		/// while stopped.
		/// </summary>
		public void QueueMail(MailMessage mail)
		{
			this.QueueMail(new MailEntry(mail, null, null, CancellationToken.None));
		}

		public void QueueMail(MailMessage mail, Action<MailMessage, Exception, object> callback, object state, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			this.QueueMail(new MailEntry(mail, callback, state, ct));
		}

		internal void QueueMail(MailEntry mail)
		{
			lock (m_mailLock)
			{
				// An invalid priority throws before anything is enqueued. Pulse wakes the single
				// Run thread if it is waiting.
				m_mailQueues[GetQueueIndex(mail.Message.Priority)].Enqueue(mail);
				Monitor.Pulse(m_mailLock);
			}
		}

		/// <summary>Retourne l'index de la queue d'envoi correspondant à un priorité donnée</summary>
		private static int GetQueueIndex(MailPriority priority)
		{
			switch (priority)
			{
				case MailPriority.High: return QUEUE_HIGH;
				case MailPriority.Normal: return QUEUE_NORMAL;
				case MailPriority.Low: return QUEUE_LOW;
				default: throw new ArgumentOutOfRangeException("priority", priority, "Invalid mail priority");
			}
		}

		#endregion

		#region Public Properties...

		/// <summary>
		/// Indexes into m_mailQueues; Run dequeues high, then normal, then low.
		/// </summary>
		const int QUEUE_HIGH = 0;
		const int QUEUE_NORMAL = 1;
		const int QUEUE_LOW = 2;

		private readonly Dictionary<string, MailNotification> m_mailNotifications = new Dictionary<string, MailNotification>(StringComparer.OrdinalIgnoreCase);
		private readonly Queue<MailEntry>[] m_mailQueues = new Queue<MailEntry>[] { new Queue<MailEntry>(), new Queue<MailEntry>(), new Queue<MailEntry>() };
		/// <summary>
		/// Guards the three queues and is the monitor Run waits on.
		/// </summary>
		private readonly object m_mailLock = new object();

		/// <summary>True if the notifier is enabled by the configuration</summary>
		public bool IsEnabled { get; private set; }

		/// <summary>True if the notifier is actively running</summary>
		public bool IsRunning
		{
			get { return !m_stop && m_thread != null; }
		}

		/// <summary>True if the notifier is runing in synchronous mode</summary>
		public bool IsSynchronous { get; set; }

		/// <summary>Nombre de mails actuellement en attente de traitement</summary>
		public long Count
		{
			get
			{
				// Reads the counts without taking m_mailLock, so the sum is only a snapshot.
				var queues = m_mailQueues;
				return queues[0].Count + queues[1].Count + queues[2].Count;
			}
		}

		/// <summary>Nombre total de mail envoyés depuis le démarrage</summary>
		public long TotalSent
		{
			get { return m_sentMails; }
		}

		/// <summary>Détails du dernier mail envoyé</summary>
		public DateTime LastSentDate { get; private set; }

		/// <summary>Détail du temps de traitement du dernier mail envoyé</summary>
		public TimeSpan LastSentDuration { get; private set; }

		/// <summary>Vrai si le dernier mail envoyé à échoué</summary>
		public bool LastHasFailed { get; private set; }

		/// <summary>Message d'erreur du dernier mail envoyé en cas d'échec</summary>
		public string LastErrorMessage { get; private set; }

		/// <summary>Nombre total de mail ayant échoués depuis le démarrage</summary>
		public long TotalFailed
		{
			get { return m_failedMails; }
		}

		/// <summary>Date du dernier échec d'envoi de mail</summary>
		public DateTime LastFailedDate { get; private set; }

		/// <summary>True si un mail est en cours d'envoi</summary>
		public bool IsSending { get; private set; }

		/// <summary>Addresse email cible du mail en cours d'envoi</summary>
		public string SendingToAddress { get; private set; }

		/// <summary>Sujet du mail en cours d'envoi</summary>
		public string SendingSubject { get; private set; }

		#endregion

		#region Thread loop...

		/// <summary>
		/// Loop body: back-off sleep, wait for the highest-priority entry, throttle, ProcessMail,
		/// then callback. Any exception in it counts as a failed mail.
		/// </summary>
		private void Run()
		{
			Sioux.Verbose("Mail Notifier thread started.");

			#region Queues...

			var queueHigh = m_mailQueues[QUEUE_HIGH];
			var queueNormal = m_mailQueues[QUEUE_NORMAL];
			var queueLow = m_mailQueues[QUEUE_LOW];

			#endregion

			this.BackOffDelay = this.SmtpSettings.BackOffMinDelay;

			#region SMTP Throttling

			// throttling counts mails in the current one-minute window that starts at throttle.
			int throttling = 0;
			DateTimeOffset throttle = DateTimeOffset.Now;
			int throttlingSoft = 1000; // mails / min
			// This evaluates to 1000. The constant makes the quadratic delays add up to about 60s
			// over that many mails: 6*1000/(1001*2001) is about 0.0029955.
			int throttlingHard = (throttlingSoft * 60000) / 60000;
			// sum(k=1..n, k^2) = n*(n+1)*(2n+1)/6
			double throttlingConstant = (6d * throttlingHard) / ((throttlingHard + 1) * (2 * throttlingHard + 1));

			#endregion

			while (!m_stop)
			{
				MailEntry mail = default;
				try
				{
					#region Back-Off...

					if (this.BackOffDelay > TimeSpan.Zero)
					{
						Thread.Sleep(this.BackOffDelay);
					}

					#endregion

					#region GetNextMail...

					lock (m_mailLock)
					{
						while (!m_stop)
						{
							if (queueHigh.Count > 0)
							{
								mail = queueHigh.Dequeue();
								break;
							}
							if (queueNormal.Count > 0)
							{
								mail = queueNormal.Dequeue();
								break;
							}
							if (queueLow.Count > 0)
							{
								mail = queueLow.Dequeue();
								break;
							}

							// no more mail to send
							Monitor.Wait(m_mailLock);
						}
					}

					#endregion

					var msg = mail.Message;
					if (msg != null)
					{
						#region SMTP THROTTLING

						DateTimeOffset now = DateTimeOffset.Now;
						double elapsed = (now - throttle).TotalMilliseconds;
						// Once 60s have passed, the window restarts and the counter goes back to
						// 0. The mail that opens the new window is not counted.
						if (elapsed < 60000)
						{ // still "inside" the same minute
							if (throttling < throttlingHard)
							{ // here be dragons...
								// Worked example: with 500 mails already sent, 0.25 * 0.0029955 *
								// 60000 is about 44ms. With 999 mails sent, the delay is about
								// 179ms. Below about 236 mails, ms stays at 10 or less and there
								// is no sleep.
								double delay = throttling / (double)throttlingHard;
								delay = delay * delay;
								delay = delay * throttlingConstant;
								int ms = (int)(delay * 60000);
								if (ms > 10)
								{
									if (ms > 1000 && Sioux.IsDebug)
									{
										Sioux.Debug($"Soft-throttling mail '{msg.Subject}' to '{msg.To}' by {0.001 * ms:F3} sec because we have already sent {throttling:N0} mails in the last minute!");
									}
									Thread.Sleep(ms);
								}
							}
							else
							{ // </DANGER!>
								// Past the budget, every further mail in the window sleeps until
								// the window ends, capped at 6s per mail; the counter keeps
								// growing, so this branch stays active.
								int ms = (int)(60000 - elapsed);
								if (ms > 6000) ms = 6000; // never delay more than 6s
								if (Sioux.IsWarning)
								{
									Sioux.Warning($"Hard throttling mail '{msg.Subject}' to {msg.To} by {0.001 * ms:F3} sec because we overshot the allocated budget!");
								}
								Thread.Sleep(ms);
							}
							// any minute - we count the number of mail in the minute
							++throttling;
						}
						else
						{
							throttle = now;
							throttling = 0;
						}

						#endregion

						this.ProcessMail(msg);

						// ProcessMail throws on send failures, so the callback gets a null error
						// whenever it returns.
						var cb = mail.Callback;
						if (cb != null)
						{
							var state = mail.State;
							// Clearing the entry first means that, if the callback throws, the
							// catch block below does not call it a second time. Its exception is
							// counted as a failure and raises the back-off.
							mail = default;
							cb(msg, null, state);
						}
					}
				}
				catch (global::System.Threading.ThreadAbortException)
				{
					// ResetAbort stops the abort from rethrowing at the end of the catch block, so
					// the thread can leave the loop and log.
					Thread.ResetAbort();
					break;
				}
				catch (Exception e)
				{
					// Reached by exceptions escaping the loop body, including SMTP errors
					// rethrown by ProcessMail.
					Interlocked.Increment(ref m_failedMails);

					// This overwrites the inner-exception message ProcessMail may have stored. A
					// failed send was already counted in m_sentMails by ProcessMail.
					this.LastErrorMessage = e.Message;
					this.LastFailedDate = DateTime.Now;
					this.LastHasFailed = true;

					#region SMTP SLOW DOWN / BACK-OFF...

					// back off double en cas d'erreurs...
					this.BackOffDelay += BackOffDelay;
					// With the defaults, the delay grows 50ms, 100ms, 200ms … and stops at 2s. A
					// minimum of zero stays zero, so there is no back-off at all.
					if (this.BackOffDelay > this.SmtpSettings.BackOffMaxDelay)
					{
						this.BackOffDelay = this.SmtpSettings.BackOffMaxDelay;
					}

					#endregion

					if (HardwareInfo.ComputerShutdownStarted)
					{
						Sioux.Warning($"Could not send mail because service was shutting down: [{e.GetType().Name}] {e.Message}");
					}
					else if (e is SmtpException)
					{ // root cause known by admin!
						Sioux.Error($"Mail delivery failure #{m_failedMails} after {LastSentDuration.TotalSeconds:N1} seconds: {e.Message}");
					}
					else
					{
						Sioux.Error($"Mail notifier internal error after {LastSentDuration.TotalSeconds:N1} seconds", e);
					}

					// The failed entry's callback gets the exception; errors thrown by the
					// callback itself are only logged.
					if (mail.Callback != null)
					{
						try
						{
							mail.Callback(mail.Message, e, mail.State);
						}
						catch (Exception callbackException)
						{
							Sioux.Warning($"Failed to invoke mail callback: [{callbackException.GetType().Name}] {callbackException.Message}");
						}
					}
				}
			}

			if (this.Count > 0)
			{
				Sioux.Warning($"Mail Notifier thread stopped with {this.Count} unset mails remaining!");
			}
			else
			{
				Sioux.Verbose("Mail Notifier thread stopped.");
			}

			// Cleared here as well, so IsRunning turns false even when the loop ends without Stop.
			m_thread = null;
		}

		/// <summary>Envoi synchrone d'un mail</summary>
		public void ProcessMail(MailMessage mail, CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();

			if (string.IsNullOrEmpty(m_productName))
			{
				this.OemInit();
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Sending {mail.Priority} priority mail '{mail.Subject}' to '{mail.To}' ...");
			}

			// Counted before the attempt, so TotalSent includes mails that later fail.
			Interlocked.Increment(ref m_sentMails);
			this.LastSentDate = DateTime.Now;
			this.SendingToAddress = mail.To.ToString();
			this.SendingSubject = mail.Subject;
			this.IsSending = true;

			long latency = HiPerfTimer.Ticks;

			// Cleared before the attempt so the Last* fields describe only this mail.
			this.LastHasFailed = false;
			this.LastErrorMessage = null;

			// Send errors are kept in the Last* properties and rethrown to the caller.
			try
			{
				MailHelper.SendMail(mail, this.SmtpSettings, false, ct);
			}
			catch (Exception e)
			{
				this.LastHasFailed = true;
				this.LastFailedDate = DateTime.Now;
				// The inner exception is preferred, since it usually holds the SMTP-level cause.
				if (e.InnerException != null)
				{
					this.LastErrorMessage = e.InnerException.Message;
				}
				else
				{
					this.LastErrorMessage = e.Message;
				}
				throw;
			}
			finally
			{
				this.LastSentDuration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - latency);
				this.IsSending = false;
				this.SendingToAddress = null;
				this.SendingSubject = null;
				mail.Dispose();
			}

			// A successful attempt resets back-off to the minimum.
			this.BackOffDelay = this.SmtpSettings.BackOffMinDelay;

			// A send taking 5 seconds or more is logged as a warning even when it succeeds.
			if (this.LastSentDuration.TotalSeconds >= 5)
			{
				Sioux.Warning($"Mail FREEZE: It took more than {LastSentDuration.TotalSeconds:N1} seconds to send mail '{mail.Subject}' to '{mail.To}' via SMTP server at '{this.SmtpSettings.SmtpServer}' !");
			}

			if (LastHasFailed)
			{ // log errors
				if (Sioux.IsProfile)
					Sioux.Profile($"Mail '{mail.Subject}' unsuccessfully sent to '{mail.To}' in {LastSentDuration.TotalSeconds:N3} seconds : {this.LastErrorMessage}");
			}
			else
			{
				if (Sioux.IsProfile)
					Sioux.Profile($"Mail '{mail.Subject}' successfully sent to '{mail.To}' in {LastSentDuration.TotalSeconds:N3} seconds.");
			}
		}

		#endregion

		/// <summary>
		/// Called from Init or lazily from ProcessMail when no product name is set.
		/// </summary>
		private void OemInit()
		{
			m_productName = Oem.Watchdoc.Name;
		}

	}
}
