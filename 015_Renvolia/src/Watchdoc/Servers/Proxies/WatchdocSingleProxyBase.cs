/*
 * Common base for remote single-server proxies. Each public call stamps LastAttempt, delegates to
 * an abstract Internal* method, and stamps LastSeen only if that returns, so a call that throws
 * leaves LastSeen unchanged. Stop and Dispose both release the connection through
 * InternalDisconnect, and Dispose also drops the view.
 */
using System;


namespace Renvolia.Watchdoc.Servers.Proxies
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Collections.Generic;

	/// <summary>Base class for Watchdoc proxies</summary>
	public abstract class WatchdocSingleProxyBase : ISingleServerProxy
	{

		private readonly string m_id;
		private ISingleServerView? m_view;
		private DateTime? m_lastAttempt;
		private DateTime? m_lastSeen;

		protected WatchdocSingleProxyBase(ISingleServerView view)
		{
			Contract.NotNull(view);

			m_view = view;
			// The id is copied at construction so Id keeps working after Dispose clears m_view.
			m_id = view.Id;
		}

		public string Id => m_id;

		/// <summary>
		/// After Dispose m_view is null, so both view properties then return null.
		/// </summary>
		IServerView IServerProxy.ServerView => m_view!;
		public ISingleServerView View => m_view!;

		public bool IsLocal => false;
		public DateTime? LastAttempt => m_lastAttempt;
		public DateTime? LastSeen => m_lastSeen;

		/// <summary>Uri du serveur distant en cours d'utilisation</summary>
		public abstract Uri Uri { get; set; }

		public abstract bool IsAvailable { get; }
		public abstract bool IsSecure { get; }

		/// <summary>
		/// Errors are not tracked by this class; both members always return null.
		/// </summary>
		DateTime? IServerProxy.LastError => null;
		string? IServerProxy.LastErrorMessage => null;

		public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			// Example: if LastAttempt is later than LastSeen, the most recent call threw before
			// completing.
			m_lastAttempt = DateTime.Now;
			var res = InternalPing(id, time, version, uptime);
			m_lastSeen = DateTime.Now;
			return res;
		}

		public ServerDescriptor GetServerDescriptor()
		{
			m_lastAttempt = DateTime.Now;
			var descriptor = InternalGetServerDescriptor();
			m_lastSeen = DateTime.Now;
			return descriptor;
		}

		public ServerDescriptor CreateDomainAsMaster(string? domainId, string domainName, string? domainDesc)
		{
			m_lastAttempt = DateTime.Now;
			var descriptor = InternalCreateDomainAsMaster(domainId, domainName, domainDesc);
			m_lastSeen = DateTime.Now;
			return descriptor;
		}

		public ServerDescriptor JoinDomainAsSlave(string domainId, string masterUri, bool force)
		{
			m_lastAttempt = DateTime.Now;
			var descriptor = InternalJoinDomainAsSlave(domainId, masterUri, force);
			m_lastSeen = DateTime.Now;
			return descriptor;
		}

		/// <summary>
		/// Start does nothing; the HTTP subclass connects lazily on its first request.
		/// </summary>
		public void Start()
		{
		}

		public void Stop()
		{
			InternalDisconnect();
		}

		protected abstract void InternalDisconnect();

		protected abstract (string Id, string Version, string Guid, DateTimeOffset Time) InternalPing(
			string id,
			DateTimeOffset time,
			string version,
			TimeSpan? uptime
		);

		protected abstract ServerDescriptor InternalGetServerDescriptor();
		protected abstract ServerDescriptor InternalCreateDomainAsMaster(string? domainId, string domainName, string? domainDesc);
		protected abstract ServerDescriptor InternalJoinDomainAsSlave(string? domainId, string masterUri, bool force);


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{ // liberer les ressources associées
				InternalDisconnect();
			}
			// The view reference is dropped whether or not disposing is true.
			m_view = null;
		}
	}
}
