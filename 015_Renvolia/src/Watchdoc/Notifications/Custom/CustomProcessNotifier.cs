/*
 * Runs external programs configured as process notifications. Update loads the global enabled flag
 * and one CustomProcessNotification per "processes/process" node. Dispatch turns a target list
 * into one CustomProcessMessage per target, with escaped %TARGET% and %MESSAGE% put into the
 * argument template, and either runs it at once or queues it. In asynchronous mode, Init starts
 * one background thread whose Run loop takes queued messages one by one and hands them to
 * ExecuteProcess, which updates the counters and last-execution fields read by the properties.
 * IsSynchronous has to be set before Init, because Init only starts the thread when it is false.
 */
namespace Renvolia.Watchdoc.Notifications.Custom
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Diagnostics;
	using System.Collections;
	using System.Text;
	using System.Xml;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Threading;
	using Renvolia.Tools;

	/// <summary>Notifier for custom processes</summary>
	public class CustomProcessNotifier
	{
		private static readonly SiouxSink Sioux = new SiouxSink("EVT", typeof(CustomProcessNotifier).Name);

		#region Internal Types...

		[System.Diagnostics.DebuggerDisplay("Name={Name}, Path={ProcessPath}, Args={Arguments}, WaitForExit={WaitForExit}, Timeout={Timeout}")]
		private sealed class CustomProcessMessage
		{
			public string Name { get; set; }
			public string ProcessPath { get; set; }
			public string Arguments { get; set; }
			public string WorkingDirectory { get; set;}

			public bool WaitForExit { get; set; }
			public TimeSpan Timeout { get; set; }

			public override string ToString()
			{
				return "CustomProcessMessage[name=" + this.Name + (this.WaitForExit ? ", timeout=" + this.Timeout.ToString() : ", async") + "]\"" + this.ProcessPath + "\" \"" + this.Arguments + "\"";
			}

			public ProcessStartInfo GetPreparedProcess()
			{
				// CreateNoWindow is always set, and the working directory is only overridden when
				// one is configured, after being mapped through PathEnv.MapPath.
				ProcessStartInfo psi = new ProcessStartInfo(this.ProcessPath, this.Arguments);
				psi.CreateNoWindow = true;

				if (!String.IsNullOrEmpty(this.WorkingDirectory))
				{
					psi.WorkingDirectory = PathEnv.MapPath(this.WorkingDirectory);
				}

				return psi;
			}
		}

		#endregion

		#region Variables...

		/// <summary>
		/// Shared by Dispatch callers and the worker thread; it also serves as the monitor for Wait
		/// and Pulse, so every access goes through lock on it.
		/// </summary>
		private readonly Queue<CustomProcessMessage> s_msgs = new Queue<CustomProcessMessage>();
		private readonly TimeSpan s_delay;
		private Thread s_thread = null;
		private bool s_stop = false;
		private long s_executedProcesses = 0;
		private long s_failedExecutions = 0;
		private DateTime s_lastExecution;
		private TimeSpan s_lastDuration;
		private bool s_lastHasFailed;
		private DateTime s_lastFailed;
		private string s_lastError;
		/// <summary>
		/// Keys are compared case-insensitively, and the dictionary itself is the lock for Update,
		/// Shutdown and GetCustomProcess.
		/// </summary>
		private Dictionary<string, CustomProcessNotification> s_notifications = new Dictionary<string, CustomProcessNotification>(StringComparer.OrdinalIgnoreCase);
		private bool s_isExecuting;
		private string s_executingCommand;
		private bool s_synchronous = false;
		private bool s_enabled;

		#endregion

		public EventManager Manager { get; }

		public CustomProcessNotifier(EventManager manager)
		{
			this.Manager = manager;

			// Run sleeps this long before each wait on the queue, so at most one message starts
			// every 50 ms.
			this.s_delay = TimeSpan.FromMilliseconds(50); // delay of 50 ms, before processing each message
		}

		/// <summary>Returns true if custom processes are globally enabled, false otherwise</summary>
		public bool IsEnabled
		{
			get { return this.s_enabled; }
		}

		/// <summary>Initialize the Notifier</summary>
		public void Init()
		{
			this.Update();
			if (!this.IsSynchronous) this.Start();
		}

		/// <summary>Shutdown the Notifier</summary>
		public void Shutdown()
		{
			try
			{
				this.Stop();
			}
			finally
			{
				lock (s_notifications)
				{
					s_notifications.Clear();
				}
			}
		}

		/// <summary>Update all notifiers from the configuration file</summary>
		public void Update()
		{
			this.s_enabled = this.Manager.ConfigNotifications.GetBoolean("config/process-enabled", false);

			lock (s_notifications)
			{
				// The table is rebuilt from scratch, so a node with a repeated id replaces the
				// earlier one, and a node without an id is stored under the empty string.
				s_notifications.Clear();

				foreach (XmlNode node in this.Manager.ConfigNotifications.SelectNodes("processes/process"))
				{
					string id = KTL.GetAttribute(node, "id", String.Empty);
					s_notifications[id] = new CustomProcessNotification(this, id);
				}
			}
		}

		public CustomProcessNotification GetCustomProcess(string id)
		{
			// Dictionary lookups throw on a null key, so null is answered here before locking.
			if (id == null) return null;
			lock (s_notifications)
			{
				CustomProcessNotification n;
				return s_notifications.TryGetValue(id, out n) ? n : null;
			}
		}

		public bool IsRunning
		{
			get { return !s_stop && s_thread != null; }
		}

		public bool IsSynchronous
		{
			get { return s_synchronous; }
			set { s_synchronous = value; }
		}

		public long PendingCount
		{
			get { return s_msgs.Count; }
		}

		public int ConcurrentWorkers
		{
			// A single worker thread drains the queue, so queued processes run strictly one after
			// another in queue order.
			get { return 1; }
		}

		public long TotalExecuted
		{
			get { return s_executedProcesses; }
		}

		public DateTime LastExecutionDate
		{
			get { return s_lastExecution; }
		}

		public TimeSpan LastExecutionDuration
		{
			get { return s_lastDuration; }
		}

		public bool LastHasFailed
		{
			get { return s_lastHasFailed; }
		}

		public string LastErrorMessage
		{
			get { return s_lastError; }
		}

		public long TotalFailed
		{
			get { return s_failedExecutions; }
		}

		public DateTime LastFailedDate
		{
			get { return s_lastFailed; }
		}

		public bool IsExecuting
		{
			get { return s_isExecuting; }
		}

		public string ExecutingCommand
		{
			get { return s_executingCommand; }
		}

		#region Threads...

		private void Start()
		{
			s_stop = false;
			ThreadMaster.Launch(out s_thread, new ThreadStart(this.Run), "CustomProcessNotifier", ThreadPriority.BelowNormal, true);
		}

		private void Stop()
		{
			s_stop = true;
			Thread thrd = s_thread;
			if (thrd != null)
			{
				// Abort raises ThreadAbortException inside Run, which resets it and leaves the
				// loop; Join then waits until the thread has ended.
				thrd.Abort();
				thrd.Join();
				s_thread = null;
			}
		}

		#endregion

		/// <summary>
		/// Escapes a value for the Windows command-line parsing rules: backslashes before a quote
		/// are doubled and one more is added to escape the quote, and trailing backslashes are
		/// doubled so a quote after the value in the template still closes the argument. For
		/// example a"b becomes a\"b, and c:\dir\ becomes c:\dir\\.
		/// </summary>
		private static string EscapeArgument(string value)
		{
			if (value == null) return null;
			var sb = new StringBuilder(value.Length + 8);
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
					sb.Append('"');
				}
				else
				{
					sb.Append('\\', backslashes);
					sb.Append(c);
				}
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			return sb.ToString();
		}

		public void Dispatch(CustomProcessNotification notification, string to, string message)
		{
			// Empty and whitespace-only entries are skipped, and each remaining trimmed target
			// gets its own process run.
			foreach (string _target in to.Split(EventManager.TargetsSeparators, StringSplitOptions.RemoveEmptyEntries))
			{
				string target = _target;
				if (!String.IsNullOrWhiteSpace(target))
				{
					target = target.Trim();

					string args = notification.Arguments;
					args = args.Replace("%TARGET%", EscapeArgument(target));
					args = args.Replace("%MESSAGE%", EscapeArgument(message));

					CustomProcessMessage msg = new CustomProcessMessage()
					{
						Name = notification.Name,
						ProcessPath = notification.ExecutablePath,
						Arguments = args,
						WaitForExit = !notification.Async,
						Timeout= TimeSpan.FromMilliseconds(notification.Timeout),
						WorkingDirectory = notification.WorkingDirectory
					};

					// In synchronous mode the process runs on the caller's thread, so any
					// exception from starting it reaches the Dispatch caller instead of the
					// failure counters.
					if (s_synchronous)
						ExecuteProcess(msg);
					else
						QueueProcess(msg);
				}
			}
		}

		private void QueueProcess(CustomProcessMessage msg)
		{
			lock (s_msgs)
			{
				s_msgs.Enqueue(msg);
				// Wakes the worker if it is blocked in Monitor.Wait in Run.
				Monitor.Pulse(s_msgs);
			}
		}

		private void Run()
		{
			Sioux.Verbose("Custom Process Notifier thread started.");

			while (!s_stop)
			{
				try
				{
					if (s_delay > TimeSpan.Zero) Thread.Sleep(s_delay);

					CustomProcessMessage msg = null;
					lock (s_msgs)
					{
						if (s_msgs.Count == 0)
						{
							// Wait releases the lock until a Pulse arrives; the count is checked
							// again afterwards, and a null message just restarts the loop so
							// s_stop is re-read.
							Monitor.Wait(s_msgs);
						}
						if (s_msgs.Count > 0)
						{
							msg = s_msgs.Dequeue();
						}
					}
					if (msg == null)
					{
						continue;
					}

					ExecuteProcess(msg);
				}
				catch (ThreadAbortException)
				{ // probable service shutdown, we are outta here !
					// Cancels the abort so the loop can end normally, log the stop and clear
					// s_thread.
					Thread.ResetAbort();
					break; // ends thread
				}
				catch (Exception ex)
				{
					// Failure statistics are only recorded here, so they cover queued runs only.
					s_failedExecutions++;
					s_lastError = ex.Message;
					s_lastFailed = DateTime.Now;
					s_lastHasFailed = true;
					if (HardwareInfo.ComputerShutdownStarted)
						Sioux.Warning("Could not execute process because service was shutting down: [" + ex.GetType().Name + "] " + ex.Message);
					else
						Sioux.Error("CustomProcess Notifier internal error", ex);
				}
			}

			Sioux.Verbose("CustomProcess Notifier thread stopped.");
			s_thread = null;
		}

		private void ExecuteProcess(CustomProcessMessage msg)
		{
			if (Sioux.IsDebug) Sioux.Debug("Executing custom process '" + msg.Name + "' ...");
			// Counted before the start attempt, so TotalExecuted includes runs that later fail.
			s_executedProcesses++;
			s_lastExecution = DateTime.Now;
			s_executingCommand = msg.ProcessPath;
			s_isExecuting = true;
			long tss = HiPerfTimer.Ticks;
			try
			{
				var psi = msg.GetPreparedProcess();
				using (var process = Process.Start(psi))
				{
					if (msg.WaitForExit)
					{
						// A zero Timeout waits up to Int32.MaxValue ms; otherwise 5 seconds
						// becomes 5000. The boolean returned by WaitForExit is not checked.
						int timeout = msg.Timeout == TimeSpan.Zero ? Int32.MaxValue : (int)msg.Timeout.TotalMilliseconds;
						if (Sioux.IsProfile)
						{
							Sioux.Profile(timeout == Int32.MaxValue ? "Waiting for process " + msg.Name + " to exit..." : string.Format("Waiting max {0} ms for process {1} to exit...", timeout, msg.Name));
						}
						process.WaitForExit(timeout);
					}
					else
					{
						if (Sioux.IsProfile) Sioux.Profile("Will not wait for process " + msg.Name + " (async)");
					}
				}
			}
			finally
			{
				// Runs even when Process.Start throws, so the duration and executing flags are
				// always reset.
				s_lastDuration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - tss);
				s_isExecuting = false;
				s_executingCommand = null;
			}
			// Only reached when no exception occurred, which clears the failure state of the
			// previous run.
			s_lastHasFailed = false;
			s_lastError = null;

			// Runs of 20 s or more log a warning, 2 s or more an info message, and anything
			// shorter a debug line in milliseconds rounded to one decimal, such as 1234.56 ms
			// logged as 1234.6.
			if (s_lastDuration.TotalSeconds >= 20)
			{
				if (Sioux.IsWarning) Sioux.Warning("Execution Freeze (" + s_lastDuration.FormatDuration() + ") for custom process " + msg.Name + ": '" + msg.ProcessPath + "' with args '" + msg.Arguments + "'");
			}
			else if (s_lastDuration.TotalSeconds >= 2)
			{
				if (Sioux.IsInfo) Sioux.Info("Execution of custom process " + msg.Name + " completed in " + s_lastDuration.FormatDuration() + ": '" + msg.ProcessPath + "' with args '" + msg.Arguments + "'");
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug(string.Format("Execution of custom process {0} completed in {1} ms: '{2}' with args '{3}'", msg.Name, Math.Round(s_lastDuration.TotalMilliseconds, 1, MidpointRounding.AwayFromZero), msg.ProcessPath, msg.Arguments));
			}
		}
	}
}
