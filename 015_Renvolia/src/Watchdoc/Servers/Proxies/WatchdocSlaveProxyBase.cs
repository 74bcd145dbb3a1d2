using System;
using System.Diagnostics;
using System.Threading;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;
using Renvolia.Monitoring;
using Renvolia.Monitoring.Reporting;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web.Client;

namespace Renvolia.Watchdoc.Servers.Proxies
{
	/// <summary>Base class for slave server proxies</summary>
	[DebuggerDisplay("Id={m_id}, LastSeen={m_lastSeen}, ServerConfigChanged={m_serverConfigChanged}")]
	public abstract class WatchdocSlaveProxyBase : IDomainSlaveProxy, IDomainMemberProxy, IServerProxy, IDisposable
	{
		#region Private Fields...

		/// <summary>Slave server Id</summary>
		protected readonly string m_id;
		/// <summary>Server view</summary>
		private IDomainSlaveView m_view;
		/// <summary>Worker thread</summary>
		private Thread m_thread;
		/// <summary>IsConnected</summary>
		private bool m_connected;
		/// <summary>Date of last successful pulse</summary>
		private DateTime? m_lastSeen;
		/// <summary>Date of last pulse attempt</summary>
		private DateTime? m_lastAttempt;
		/// <summary>Date of last error</summary>
		private DateTime? m_lastError;
		/// <summary>Message of last error</summary>
		private string m_lastErrorMessage;
		/// <summary>Flag set when the configuration has changed and must be pushed to the remote slave</summary>
		private bool m_serverConfigChanged;
		/// <summary>Flag set when the server/group configuration has changed and must be pushed to the remote slave</summary>
		private bool m_serverInfoChanged;
		/// <summary>Flag if the domain map has changed and must be pushed to the remote slave (null = no change, other = etag to send)</summary>
		private string m_domainMapChanged;

		#endregion

		#region Abstract Methods...

		/// <summary>Uri du serveur esclave</summary>
		public abstract Uri Uri { get; set; }

		/// <summary>Test si le proxy a pu se connecter au serveur esclave distant</summary>
		public abstract bool IsAvailable { get; }

		/// <summary>Test si le proxy utilise un canal sécurisé pour communiquer avec l'esclave distant</summary>
		public abstract bool IsSecure { get; }

		/// <summary>Déconnecter le proxy du serveur esclave distant</summary>
		protected abstract void InternalDisconnect();

		/// <summary>Send a kee-palive and check that the server's id is the same</summary>
		/// <returns>Returns the remote domain; slave's id, version and uptime</returns>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="Renvolia.Web.Client.DspWebException">If an internal server error occurred</exception>
		/// <exception cref="HALFaultException">If the exchange failed</exception>
		/// <exception cref="HALAccessDeniedException">If the remote slave does not trust us</exception>
		protected abstract (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(string id, DateTimeOffset time, string version, TimeSpan? uptime);

		/// <summary>Return the server descriptor of the remotre server</summary>
		protected abstract ServerDescriptor InternalGetServerDescriptor();

		/// <summary>Demander au serveur esclave de synchroniser sa config avec la notre</summary>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="DspWebException">If the operation failed</exception>
		/// <exception cref="HALFaultException">If the operation failed</exception>
		protected abstract void InternalConfigSyncNotification();

		/// <summary>Notify the slave that the domain map has changed</summary>
		/// <param name="etag">eTag (ServerId/DomainMap/Version) that identifies the map that is known to the master for the moment of the notification</param>
		protected abstract void InternalDomainMapNotification(string etag);

		/// <summary>Notify the slave that tha server group id has changed</summary>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="DspWebException">If the notification failed</exception>
		/// <exception cref="HALFaultException">If the notification failed</exception>
		protected abstract void InternalUpdateMasterConfig();

		/// <summary>Demander à l'esclave de quitter le domaine</summary>
		/// <param name="domainId">Id du domaine que le slave doit quitter</param>
		/// <param name="domainGuid">Identifiant unique du domaine à quitter</param>
		protected abstract ServerDescriptor InternalLeaveDomain(string domainId, string domainGuid);

		#endregion

		/// <summary>Event signaled to request the worker thread to wakeup</summary>
		private ManualResetEvent m_event = new ManualResetEvent(initialState: false);

		/// <summary>Internal constructor</summary>
		/// <param name="view">View associated with the remote slave</param>
		internal WatchdocSlaveProxyBase(IDomainSlaveView view)
		{
			Contract.NotNull(view, nameof(view));
			m_view = view;
			// The id is copied out so that Id still answers after Dispose clears m_view.
			m_id = view.Id;
		}

		#region IServerProxy

		/// <summary>Server's id</summary>
		public string Id
		{
			get { return m_id; }
		}

		IServerView IServerProxy.ServerView
		{
			get { return m_view; }
		}

		IDomainMemberView IDomainMemberProxy.MemberView
		{
			get { return m_view; }
		}

		/// <summary>Server view (config)</summary>
		public IDomainSlaveView View
		{
			get { return m_view; }
		}

		/// <summary>Test si le serveur local doit être appelé in-process</summary>
		public bool IsLocal
		{
			get { return false; }
		}

		/// <summary>Date of last successful pulse</summary>
		public DateTime? LastSeen
		{
			get { return m_lastSeen; }
		}

		/// <summary>Date of last error</summary>
		public DateTime? LastError
		{
			get { return m_lastError; }
		}

		/// <summary>Message of the last error</summary>
		public string LastErrorMessage
		{
			get { return m_lastErrorMessage; }
		}

		/// <summary>Date of the last attempt to pulse</summary>
		public DateTime? LastAttempt
		{
			get { return m_lastAttempt; }
		}

		private T Execute<T>(string action, Func<T> handler)
		{
			// The attempt time is recorded even when the handler throws. A success clears the last
			// error, and a failure keeps the previous LastSeen.
			m_lastAttempt = DateTime.Now;
			try
			{
				var res = handler();

				// success
				m_lastSeen = DateTime.Now;
				m_lastError = null;
				m_lastErrorMessage = null;
				return res;
			}
			catch (Exception e)
			{
				// failure!
				m_lastError = DateTime.Now;
				// The action name prefixes the message, e.g. "[Ping] " followed by the exception
				// text. The bare throw keeps the original stack.
				m_lastErrorMessage = String.Concat("[", action, "] ", e.Message);
				throw;
			}
		}

		/// <summary>Send a keep-alive signal to the remote slave, and ensure it is the valid one</summary>
		/// <param name="id">ID du serveur local</param>
		/// <param name="time">Current time</param>
		/// <param name="version">Version of the local master server</param>
		/// <param name="uptime">Duration since the local master server as started</param>
		/// <returns>Answer of the remote slave</returns>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="Renvolia.Web.Client.DspWebException">If an internal server error occurred</exception>
		/// <exception cref="HALFaultException">If the operation failed</exception>
		/// <exception cref="HALAccessDeniedException">If the remote slave does not trust us</exception>
		public ValueTuple<string, string, string, DateTimeOffset> Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			return Execute("Ping", () => InternalPing(id, time, version, uptime));
		}

		/// <summary>Return the server descriptor of the remote slave</summary>
		/// <returns>Server descriptor</returns>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="DspWebException">If the operation failed</exception>
		/// <exception cref="HALFaultException">If the operation failed</exception>
		public ServerDescriptor GetServerDescriptor()
		{
			return Execute("GetServerDescriptor", () => InternalGetServerDescriptor());
		}

		/// <summary>Notifier l'esclave que quelquechose a changé dans la config et qu'il doit potentiellement re-synchroniser ses paramètres</summary>
		public void ConfigSyncNotification(string sections)
		{
			// Throws rather than queueing, since only the worker thread ever sends the pending
			// notice.
			if(m_thread == null) throw new InvalidOperationException("Slave proxy thread is not running");
			// Flags coalesce. Several config changes between two wakeups produce one notification.
			m_serverConfigChanged = true;
			m_event.Set();
		}

		/// <summary>Notifier l'esclave que la carte de domain a changé (pour invalider son cache le cas échéant)</summary>
		public void DomainMapChangedNotification(string etag)
		{
			if (m_thread == null) throw new InvalidOperationException("Slave proxy thread is not running");
			// Null here means "nothing pending", so a null etag is stored as an empty string to
			// keep the change flagged. Repeated calls before the worker wakes collapse into a
			// single notice carrying the latest etag.
			m_domainMapChanged = etag ?? "";
			m_event.Set();
		}

		public void UpdateMasterConfig(string groupId)
		{
			if (m_thread == null) throw new InvalidOperationException("Slave proxy thread is not running");
			m_serverInfoChanged = true;
			m_event.Set();
		}

		/// <summary>Demander à l'esclave de quitter le domaine</summary>
		/// <param name="domainId">Id du domaine que le slave doit quitter</param>
		/// <param name="domainGuid">Identifiant unique du domaine à quitter</param>
		/// <exception cref="System.Net.Sockets.SocketException">If the server is not reachable</exception>
		/// <exception cref="DspWebException">If the operation failed</exception>
		/// <exception cref="HALFaultException">If the operation failed</exception>
		public ServerDescriptor LeaveDomain(string domainId, string domainGuid)
		{
			return Execute("LeaveDomain", () => InternalLeaveDomain(domainId, domainGuid));
		}

		#endregion

		/// <summary>Démarre le thread de background qui va s'occuper du serveur esclave</summary>
		public void Start()
		{
			// The level is checked first to avoid building the message when profiling is off.
			if (Sioux.IsProfile) Sioux.Profile("Starting slave proxy thread " + m_id);

			// Taken on this instance so that two concurrent Start calls cannot both launch a
			// worker.
			lock (this)
			{
				if (m_thread != null)
				{
					throw new InvalidOperationException("Slave proxy thread is already running");
				}
				ThreadMaster.Launch(out m_thread, Run, "SlaveProxy:" + m_id, System.Threading.ThreadPriority.BelowNormal, true);
			}
		}

		/// <summary>Arreter le thread de background</summary>
		public void Stop()
		{
			if (Sioux.IsProfile) Sioux.Profile("Stopping slave proxy thread " + m_id);

			lock (this)
			{
				var thread = m_thread;
				if (thread != null)
				{
					thread.Abort();
					// Waits at most 2 s. m_thread is cleared afterwards even if the thread is
					// still running, so Start can be called again.
					if (!thread.Join(TimeSpan.FromSeconds(2)))
					{
						Sioux.Warning("Slave thread for " + m_id + " did not stop in time");
					}
				}
				m_thread = null;
			}
		}

		/// <summary>Forcer le pulse à redémarrer immédiatement</summary>
		public void Wakeup()
		{
			// Dispose nulls m_event, so after disposal this becomes a no-op instead of throwing.
			if (m_thread == null || m_event == null) return;
			m_event.Set();
		}

		/// <summary>Worker thread</summary>
		private void Run()
		{
			if (Sioux.IsProfile) Sioux.Profile("Slave " + m_id + " proxy thread started");

			TimeSpan TIMEOUT_DEFAULT = TimeSpan.FromMinutes(5);
			TimeSpan TIMEOUT_SHORT = TimeSpan.FromSeconds(30);
			TimeSpan TIMEOUT_MAX = TimeSpan.FromHours(1);

			var timeout = TIMEOUT_DEFAULT;

			var sw = new System.Diagnostics.Stopwatch();
			try
			{
				while (true)
				{
					try
					{
						// Waits before any work, so after Start nothing is sent until a
						// notification signals the event or the timeout elapses. The event is
						// manual-reset and is cleared here; a Set that arrives after this Reset is
						// still caught by the flag checks below, because the flags are read
						// afterwards.
						if (m_event.WaitOne(timeout))
						{
							if(Sioux.IsDebug) Sioux.Debug("Slave " + m_id + " proxy thread signaled");
							m_event.Reset();
						}
						else
						{
							if(Sioux.IsProfile) Sioux.Profile("Slave " + m_id + " proxy thread timeout");
						}

						// Restarted after the wait, so the elapsed time covers only the remote
						// calls. It feeds both the slow-sync log and the failure warning.
						sw.Restart();

						// The three notices always run in this order. A failure throws out of the
						// try and skips the rest, and a failed notice stays pending. Any notice
						// still pending is therefore retried on the next pass, after the backoff
						// wait.
						if (m_serverInfoChanged)
						{ // notifier l'esclave que sa config à changé !
							if (Sioux.IsDebug) Sioux.Debug(String.Format("Notifying slave {0} at {1} of a server group configuration change", this.Id, this.Uri));
							m_lastAttempt = DateTime.Now;
							m_serverInfoChanged = false;
							try
							{
								InternalUpdateMasterConfig();
							}
							catch(Exception e)
							{
								m_serverInfoChanged = true;
								m_lastError = DateTime.Now;
								m_lastErrorMessage = "[UpdateMasterConfig] " + e.Message;
								throw;
							}
							// Marking the link as live sends a later network failure through the
							// disconnect path with the short retry.
							m_connected = true;

							// success!
							m_lastSeen = DateTime.Now;
							m_lastError = null;
							m_lastErrorMessage = null;
							timeout = TIMEOUT_DEFAULT;

							if (Sioux.IsDebug) Sioux.Verbose(String.Format("Slave {0} at {1} has been notified of a server group configuration change", this.Id, this.Uri));
						}

						if (m_serverConfigChanged)
						{ // notifier l'esclave que sa config à changé !
							if(Sioux.IsDebug) Sioux.Debug(String.Format("Notifying slave {0} at {1} of a master configuration change", this.Id, this.Uri));
							m_lastAttempt = DateTime.Now;
							m_serverConfigChanged = false;
							try
							{
								InternalConfigSyncNotification();
							}
							catch (Exception e)
							{
								m_serverConfigChanged = true;
								m_lastError = DateTime.Now;
								m_lastErrorMessage = "[ConfigSyncNotification] " + e.Message;
								throw;
							}
							m_connected = true;

							// success!
							m_lastSeen = DateTime.Now;
							m_lastError = null;
							m_lastErrorMessage = null;
							timeout = TIMEOUT_DEFAULT;

							if (Sioux.IsDebug) Sioux.Verbose(String.Format("Slave {0} at {1} has been notified of a master configuration change", this.Id, this.Uri));
						}

						if (m_domainMapChanged != null)
						{ // notifier l'esclave que la carte de domaine a changé !
							if (Sioux.IsDebug) Sioux.Debug(String.Format("Notifying slave {0} at {1} of domain map change", this.Id, this.Uri));
							m_lastAttempt = DateTime.Now;
							var etag = m_domainMapChanged;
							try
							{
								InternalDomainMapNotification(etag);
							}
							catch (Exception e)
							{
								m_lastError = DateTime.Now;
								m_lastErrorMessage = "[DomainMapNotification] " + e.Message;
								throw;
							}
							m_connected = true;
							Interlocked.CompareExchange(ref m_domainMapChanged, null, etag);

							// success!
							m_lastSeen = DateTime.Now;
							m_lastError = null;
							m_lastErrorMessage = null;
							timeout = TIMEOUT_DEFAULT;

							if (Sioux.IsDebug) Sioux.Verbose(String.Format("Slave {0} at {1} as been notified of domain map change", this.Id, this.Uri));
						}

						sw.Stop();
						// Interactions lasting more than 10 s are logged at info level, even when
						// they succeed.
						if (sw.Elapsed.TotalSeconds > 10)
						{
							Sioux.Info(String.Format("Slave Sync FREEZE: It took {0:N1} seconds to interact with Slave Server {1} at {2}", sw.Elapsed.TotalSeconds, this.Id, this.Uri));
						}
					}
					catch (ThreadAbortException)
					{
						Thread.ResetAbort();
						return;
					}
					catch (Exception e)
					{
						// An InvalidOperationException counts as a network failure only when it
						// wraps a DspWebException. Every other exception is logged as an internal
						// error and leaves the timeout unchanged.
						if (e is System.Net.Sockets.SocketException || e is DspWebException ||
						    e is InvalidOperationException && e.InnerException is DspWebException
						   )
						{ // le serveur n'est pas joignable ?
							// After losing a live link, the proxy disconnects and retries in 30 s.
							// While still unreachable, the wait doubles and is capped at one hour.
							// From the 5 min default this gives 10, 20, 40, then 60 min; from 30 s
							// it gives 60 s, 120 s, and so on up to 3600 s. Any successful notice
							// resets the wait to 5 min.
							if (m_connected)
							{ // si la connexion est perdue, il va falloir simplement réinitier la connexion
								InternalDisconnect();
								m_connected = false;
								timeout = TIMEOUT_SHORT;
							}
							else
							{ // si c'est le premier timeout, ne pas reset le timeout
								// en doublant à chaque fois
								timeout = timeout.Add(timeout);
								if (timeout > TIMEOUT_MAX) timeout = TIMEOUT_MAX;
							}
							Sioux.Warning(String.Format("Network communication with SLAVE server {0} at {1} failed after {2:N1}s: [{3}] {4}. Will retry in {5:N0} seconds!",
								this.Id, this.Uri,
								sw.Elapsed.TotalSeconds, e.GetType().Name, e.Message,
								timeout.TotalSeconds
							));
						}
						else
						{
							Sioux.Error("Slave " + Id + " proxy thread internal error", e);
						}
					}
				}
			}
			finally
			{
				// Runs on every exit from the loop, whether through abort or an escaping
				// exception, so the remote link is always closed when the worker ends.
				InternalDisconnect();
				m_thread = null;
			}
		}


		#region IDisposable...

		/// <summary>Release the resources used by this proxy</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Release or reset the unmanaged resources used by this instance</summary>
		/// <param name="disposing">If true, the managed resources are also released</param>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (m_thread != null) this.Stop();
					if (m_event != null) m_event.Close();
				}
			}
			finally
			{
				m_thread = null;
				m_event = null;
				m_view = null;
			}
		}

		#endregion

		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "WatchdocSlaveProxyBase");

	}

}
