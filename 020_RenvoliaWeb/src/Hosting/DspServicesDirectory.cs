/*
 * Keeps a lock-guarded registry of web servers and published web applications, and keeps each
 * registered server's set of applications in step with it. Registering a server pushes every
 * currently published application to it, while publishing or unpublishing an application adds it
 * to or removes it from every registered server. Register and Publish return disposable tokens
 * whose Dispose undoes the call. One ReaderWriterLockSlim guards both lists: Publish and Clear
 * check under an upgradable read lock and escalate to the write lock only when they change
 * something. The list properties return copies, so callers can enumerate them without holding the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renvolia.Collections;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;

namespace Renvolia.Web.Hosting
{
	/// <summary>Provide access to <b>DSP</b> web applications</summary>
	public class DspServicesDirectory
	{
		private static readonly SiouxSink Sioux = new SiouxSink("HTTP", "DspServicesDirectory");

		private readonly List<IDspWebApplication> m_applications = new List<IDspWebApplication>();
		private readonly List<DspWebServer> m_servers = new List<DspWebServer>();
		/// <summary>
		/// Guards both lists; server callbacks such as AddApplication and RemoveApplication run
		/// while it is held in write mode.
		/// </summary>
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		public DspServicesDirectory()
		{

		}

		public DspServicesDirectory(IEnumerable<IDspWebApplication> applications)
		{
			if (applications != null)
			{
				m_applications.AddRange(applications);
			}
		}

		#region Servers...

		public IDisposable Register(DspWebServer server)
		{
			Contract.NotNull(server);

			if (Sioux.IsDebug) Sioux.Debug("Registering server " + server + " with the Services Directory");
			using (m_lock.GetWriteLock())
			{
				// A duplicate registration is rejected so the server never receives the same
				// applications twice.
				if (m_servers.Contains(server))
					throw new InvalidOperationException("This server is already registerd with this service directory");

				if (m_applications.Count > 0)
				{
					// Done under the write lock, so no Publish can run between pushing the current
					// applications and adding the server to the list.
					server.AddApplications(m_applications);
				}

				m_servers.Add(server);
			}
			return new ServerRegistration(this, server);
		}

		/// <summary>
		/// Disposing calls Unregister, which only drops the server from the list and does not call
		/// RemoveApplication on it.
		/// </summary>
		internal struct ServerRegistration : IDisposable
		{
			public readonly DspServicesDirectory Directory;
			public readonly DspWebServer Server;

			public ServerRegistration(DspServicesDirectory directory, DspWebServer server)
			{
				this.Directory = directory;
				this.Server = server;
			}

			public void Dispose()
			{
				this.Directory.Unregister(this.Server);
			}
		}

		public bool Unregister(DspWebServer server)
		{
			Contract.NotNull(server);

			if (Sioux.IsProfile) Sioux.Profile("Removing server " + server + " from the Services Directory");
			using (m_lock.GetWriteLock())
			{
				// Returns false when the server was not registered, for example when a
				// registration token is disposed a second time.
				return m_servers.Remove(server);
			}
		}

		#endregion

		#region Web Applications...

		public IDisposable Publish(IDspWebApplication application, bool replaceExisting = false)
		{
			Contract.NotNull(application);

			if (Sioux.IsProfile) Sioux.Profile("Publishing Web Application " + application.Id + " to the Services Directory");

			// Only one thread can hold the upgradable lock at a time, so two Publish calls cannot
			// both pass the duplicate checks before either one writes.
			using (m_lock.GetUpgradableReadLock())
			{
				// if the same instance is already present, we may have nothing to do
				bool add = true;

				string name = application.Id;
				IDspWebApplication extant = null;
				// If this same instance is already published and replaceExisting is true, nothing
				// changes, but a registration token is still returned.
				if (m_applications.Contains(application))
				{
					if (!replaceExisting) throw new ArgumentException("Application handler " + name + " is already published on this Service Directory");
					add = false;
				}
				else
				{
					// Ids are compared with ordinal string equality; with replaceExisting, a new
					// handler with id "api" first removes the old "api" handler from the list and
					// every server, then gets added.
					extant = m_applications.FirstOrDefault(app => app.Id == name);
					if (extant != null && !replaceExisting) throw new ArgumentException("There is already an application handler with id " + name + " published on this Service Directory");
				}

				if (add)
				{
					using (m_lock.GetWriteLock())
					{
						if (extant != null) UnpublishInternal_NeedsLocking(extant);

						PublishInternal_NeedsLocking(application);
					}
				}
			}

			// Disposing this token unpublishes the application, even when the call above changed
			// nothing.
			return new ApplicationRegistration(this, application);
		}

		/// <summary>
		/// The caller must already hold the write lock.
		/// </summary>
		private void PublishInternal_NeedsLocking(IDspWebApplication application)
		{
			// add to the directory...
			m_applications.Add(application);

			// notify every single server of this new presence
			if (m_servers.Count > 0)
			{
				foreach (var server in m_servers)
				{
					server.AddApplication(application);
				}
			}
		}

		internal struct ApplicationRegistration : IDisposable
		{
			public readonly DspServicesDirectory Directory;
			public readonly IDspWebApplication Application;

			public ApplicationRegistration(DspServicesDirectory directory, IDspWebApplication application)
			{
				this.Directory = directory;
				this.Application = application;
			}

			public void Dispose()
			{
				this.Directory.Unpublish(this.Application);
			}
		}

		public bool Unpublish(IDspWebApplication application)
		{
			Contract.NotNull(application);

			if (Sioux.IsProfile) Sioux.Profile("Removing Web Application " + application.Id + " from the Services Directory");

			using (m_lock.GetWriteLock())
			{
				return UnpublishInternal_NeedsLocking(application);
			}
		}

		/// <summary>
		/// The caller must hold the write lock; servers are told to remove the application even if
		/// it was not in the list.
		/// </summary>
		private bool UnpublishInternal_NeedsLocking(IDspWebApplication application)
		{
			// remove from the directory
			bool result = m_applications.Remove(application);

			// notify the servers that this application is disapearing
			if (m_servers.Count > 0)
			{
				foreach (var server in m_servers)
				{
					server.RemoveApplication(application);
				}
			}

			return result;
		}

		public IDspWebApplication FindApplication(string id)
		{
			using (m_lock.GetReadLock())
			{
				// Returns null when no application has that id.
				return m_applications.FirstOrDefault(app => app.Id == id);
			}
		}
		#endregion

		/// <summary>Remove everything from the directory</summary>
		public void Clear()
		{
			// Takes the write lock only when there is something to remove; registered servers stay
			// in place.
			using (m_lock.GetUpgradableReadLock())
			{
				if (m_applications.Count > 0)
				{
					if (Sioux.IsProfile) Sioux.Profile("Clearing all published Web Applications from Services Directory");
					using (m_lock.GetWriteLock())
					{
						if (m_servers.Count > 0)
						{
							foreach (var server in m_servers)
							{
								foreach (var app in m_applications)
								{
									server.RemoveApplication(app);
								}
							}
						}

						m_applications.Clear();
					}
				}
			}
		}

		public IReadOnlyList<DspWebServer> Servers
		{
			[DebuggerNonUserCode, DebuggerStepThrough]
			get
			{
				// Tells an attached debugger that evaluating this property may depend on other
				// threads, since it waits on the lock.
				Debugger.NotifyOfCrossThreadDependency();
				using (m_lock.GetReadLock())
				{
					// A snapshot: later changes to the directory do not show in the returned list.
					return new List<DspWebServer>(m_servers);
				}
			}
		}

		public IReadOnlyList<IDspWebApplication> Applications
		{
			[DebuggerNonUserCode, DebuggerStepThrough]
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				using (m_lock.GetReadLock())
				{
					return new List<IDspWebApplication>(m_applications);
				}
			}
		}
	}
}
