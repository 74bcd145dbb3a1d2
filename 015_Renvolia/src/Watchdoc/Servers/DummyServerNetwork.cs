/*
 * Keeps an in-process simulated network of servers for tests. Two static tables, both keyed
 * case-insensitively by server id, map each id to a slot (id, type, uri and an optional local
 * view) and to a simulated state. A server is either declared first (starting Offline) and later
 * bound to a view with RegisterServer, or added with its view in one step with AddServer.
 * SetServerState then flips the state to simulate outages. GetServerProxy and GetServerProxyByUri
 * return a wrapper chosen by the slot's type; each forwarding wrapper method first calls
 * ExecuteServerState, which throws unless the server is Online, and then delegates to the proxy of
 * the bound view. Writers lock Members while lookups read without locking.
 */
namespace Renvolia.Watchdoc.Servers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.HAL;

	// ReSharper disable ArgumentsStyleOther AccessToDisposedClosure

	public static class DummyServerNetwork
	{
		/// <summary>
		/// Online is the only state that lets ExecuteServerState return normally; NotFound is what
		/// GetServerState reports for an id absent from States rather than a value the registration
		/// methods store.
		/// </summary>
		public enum DummyState
		{
			NotFound,
			Online,
			Offline,
			NetworkPortNotBound,
			NetworkInvalidProtocol
		}

		/// <summary>Table of known servers, by Id</summary>

		[NotNull]
		public static Dictionary<string, ServerSlot> Members { get; } = new Dictionary<string, ServerSlot>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Uses the same case-insensitive comparer as Members so both tables agree that "srv1" and
		/// "SRV1" are one server; every writer updates it under the lock on Members.
		/// </summary>
		[NotNull]
		public static Dictionary<string, DummyState> States { get; } = new Dictionary<string, DummyState>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Reset the network to an empty state</summary>
		public static void Reset()
		{
			// The lock on Members guards both dictionaries, so clearing them together keeps their
			// keys in step.
			lock(Members)
			{
				Members.Clear();
				States.Clear();
			}
		}

		/// <summary>Return a reference to a simulated server</summary>
		/// <param name="id">Id of the server</param>
		/// <returns>Reference to the server if it is registered, null otherwise</returns>
		[CanBeNull]
		public static IServerView GetServerById([NotNull] string id)
		{
			// Returns null both for an unknown id and for a declared server whose View has not
			// been bound yet by RegisterServer.
			if (!Members.TryGetValue(id, out var server)) return null;
			return server.View;
		}

		/// <summary>Create a dummy server for testing</summary>
		/// <param name="serverId">Identifier of the server</param>
		/// <param name="type">Type of the dummy server (Standalone, Master, Slave)</param>
		public static void DeclareServer(string serverId, WatchdocServerType type)
		{
			var server = new ServerSlot(serverId, type);
			lock(Members)
			{
				if (Members.ContainsKey(serverId)) throw new InvalidOperationException("Dummy server '" + serverId + "' is already declared!");
				Members[serverId] = server;
				// Declared servers start Offline, so every call through their proxy throws until
				// RegisterServer or SetServerState moves them to another state.
				States[serverId] = DummyState.Offline;
			}
		}

		/// <summary>Declare an existing server implementation as a simulated server</summary>
		/// <param name="server"></param>
		/// <param name="state"></param>
		public static void RegisterServer([NotNull] IServerView server, DummyState state = DummyState.Online)
		{
			Contract.NotNull(server, nameof(server));

			lock(Members)
			{
				// DeclareServer must have run first; the slot keeps the type given at declaration,
				// and server.Type is not consulted here.
				if (!Members.TryGetValue(server.Id, out var slot)) throw new InvalidOperationException("Dummy server '" + server.Id + "' is not declared. You must call DeclareServer(..) before hand!");
				slot.View = server;
				States[server.Id] = state;
			}
		}

		/// <summary>Add an existing server implementation to the dummy network</summary>
		/// <param name="server"></param>
		/// <param name="state"></param>
		public static void AddServer([NotNull] IServerView server, DummyState state = DummyState.Online)
		{
			Contract.NotNull(server, nameof(server));

			// Unlike RegisterServer, the slot's type is taken from server.Type, and a duplicate id
			// is rejected instead of a missing one.
			var slot = new ServerSlot(server.Id, server.Type)
			{
				View = server
			};
			lock(Members)
			{
				if (Members.ContainsKey(server.Id)) throw new InvalidOperationException("There is already a Dummy server with id '" + server.Id + "' registered in the network!");
				Members[server.Id] = slot;
				States[server.Id] = state;
			}
		}

		/// <summary>Remove a dummy server from the network</summary>
		/// <param name="id">Id of the server to remove</param>
		/// <returns>True if the server was found and removed, false if the server does not exist</returns>
		public static bool RemoveServer([NotNull] string id)
		{
			lock(Members)
			{
				// The state entry is dropped whether or not the id exists; the return value
				// reflects only whether Members held the id.
				States.Remove(id);
				return Members.Remove(id);
			}
		}

		/// <summary>Change the state of an existing dummy server</summary>
		/// <param name="id">Id of the server</param>
		/// <param name="state">New state of the server</param>
		public static void SetServerState([NotNull] string id, DummyState state)
		{
			lock(Members)
			{
				// Unknown ids are rejected, so this path never creates a state for a server that
				// has no slot.
				if (!Members.ContainsKey(id)) throw new ArgumentException("Dummy server '" + id + "' not found!", nameof(id));
				States[id] = state;
			}
		}

		/// <summary>Return the simulated state of an existing dummy server</summary>
		/// <param name="id">Id of the server</param>
		/// <returns>Current state of the server, or <see cref="DummyState.NotFound"/> if the server does not exist</returns>
		public static DummyState GetServerState([NotNull] string id)
		{
			// Reads only States, so an id removed by RemoveServer or cleared by Reset reports
			// NotFound.
			if (!States.TryGetValue(id, out var state)) return DummyState.NotFound;
			return state;
		}

		/// <summary>Simulate an activity using the server (return or throw if offline)</summary>
		/// <param name="id"></param>
		public static void ExecuteServerState([NotNull] string id)
		{
			// Every wrapper operation runs this before delegating. Example: after
			// SetServerState("m1", NetworkPortNotBound), a Ping through m1's proxy throws "Port
			// not bound" without reaching the underlying proxy.
			var state = GetServerState(id);
			switch (state)
			{
				case DummyState.NotFound:
					throw new InvalidOperationException("Dummy server '" + id + "' not found! Does not exist anymore?");
				case DummyState.Offline:
					throw new InvalidOperationException("Simulated network error while talking to server '" + id + "': I/O error");
				case DummyState.NetworkPortNotBound:
					throw new InvalidOperationException("Simulated network error while talking to server '" + id + "': Port not bound");
				case DummyState.NetworkInvalidProtocol:
					throw new InvalidOperationException("Simulated network error while talking to server '" + id + "': Protocol error");
				case DummyState.Online:
					return;
				default:
					throw new NotSupportedException(string.Format("Unexpected dummy state {0} for server '{1}' !", state, id));
			}
		}

		/// <summary>Return a dummy server proxy to a server depending on it's current state</summary>
		/// <param name="server"></param>
		/// <returns></returns>
		public static IServerProxy GetServerProxy([NotNull] IWatchdocServer server)
		{
			string uri = "dummy://" + server.Id;
			return GetServerProxyByUri(uri);
		}

		/// <summary>Return a dummy server proxy to a server depending on it's current state</summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public static IServerProxy GetServerProxyByUri([NotNull] string uri)
		{
			Contract.NotNull(uri, nameof(uri));
			if (!uri.StartsWith("dummy://", StringComparison.Ordinal)) throw new ArgumentException("Invalid Uri protocol for '" + uri + "': expecting 'dumy://...'", nameof(uri));

			// dummy://<id>/...
			string serverId = uri.Substring("dummy://".Length);
			int p = serverId.IndexOf('/');
			if (p >= 0) serverId = serverId.Substring(0, p);

			if (!Members.TryGetValue(serverId, out var server))
			{ // unknown type => deduce from name
				var type = uri.IndexOf("SLAVE", StringComparison.OrdinalIgnoreCase) >= 0
					? WatchdocServerType.Slave
					: uri.IndexOf("MASTER", StringComparison.OrdinalIgnoreCase) >= 0
						? WatchdocServerType.Master
						: WatchdocServerType.Single;
				// This temporary slot is not added to Members, so its state is NotFound and every
				// forwarding operation through the returned wrapper throws in ExecuteServerState.
				server = new ServerSlot(serverId, type) { View = null };
			}

			// Any WatchdocServerType value other than these three falls through to the
			// NotSupportedException below.
			switch (server.Type)
			{
				case WatchdocServerType.Master:
					return new MasterProxyWrapper(server);
				case WatchdocServerType.Slave:
					return new SlaveProxyWrapper(server);
				case WatchdocServerType.Single:
					return new SingleProxyWrapper(server);
			}
			throw new NotSupportedException(server.Type.ToString());
		}

		/// <summary>
		/// One slot exists per registered id; Id, Type and Uri are fixed at construction, while
		/// View is set only by RegisterServer or AddServer.
		/// </summary>
		[DebuggerDisplay("Id={Id}, Type={Type}")]
		public sealed class ServerSlot
		{

			public ServerSlot(string id, WatchdocServerType type)
			{
				this.Id = id;
				this.Type = type;
				this.Uri = new Uri("dummy://" + id + "/");
			}

			/// <summary>Id of the dummy server</summary>
			[NotNull]
			public string Id { get; }

			/// <summary>Type of the dummy server</summary>
			public WatchdocServerType Type { get; }

			/// <summary>Uri of the dummy server</summary>
			[NotNull]
			public Uri Uri { get; }

			/// <summary>Local view of the server</summary>
			[CanBeNull]
			public IServerView View { get; internal set; }
		}

		/// <summary>
		/// Gates each master operation behind the simulated state, then forwards it to the proxy
		/// exposed by the slot's view when that view is an IDomainMasterView.
		/// </summary>
		private sealed class MasterProxyWrapper : IDomainMasterProxy
		{
			public MasterProxyWrapper(ServerSlot slot)
			{
				this.Slot = slot;
			}

			// ReSharper disable once MemberHidesStaticFromOuterClass
			private ServerSlot Slot { get; }

			/// <summary>
			/// Re-evaluated on every access, so a wrapper handed out before RegisterServer sees the
			/// view bound afterwards.
			/// </summary>
			private IDomainMasterProxy Proxy => (this.Slot.View as IDomainMasterView)?.Proxy;

			public string Id => this.Slot.Id;

			public Uri Uri
			{
				get => this.Slot.Uri;
				// The Uri always comes from the slot, and assigning it throws.
				set => throw new NotSupportedException();
			}

			/// <summary>
			/// Reports false when no master view is bound, whatever the simulated state.
			/// </summary>
			public bool IsLocal => this.Proxy?.IsLocal ?? false;

			public bool IsAvailable => this.Proxy?.IsAvailable ?? false;

			/// <summary>
			/// Constant true, independent of the view and of the simulated state.
			/// </summary>
			public bool IsSecure => true;

			public IServerView ServerView => this.Slot.View;

			public IDomainMemberView MemberView => this.Slot.View as IDomainMemberView;

			public IDomainMasterView View => this.Slot.View as IDomainMasterView;

			public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
			{
				// The state check comes first so a simulated failure surfaces as an exception
				// before the underlying proxy is touched.
				ExecuteServerState(this.Id);
				return this.Proxy.Ping(id, time, version, uptime);
			}

			public SlaveHelloResponse SlaveHello(SlaveHelloRequest request)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.SlaveHello(request);
			}

			public ServerDescriptor GetServerDescriptor()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetServerDescriptor();
			}

			/// <summary>
			/// No attempts or errors are tracked here, so these four properties always return null.
			/// </summary>
			public DateTime? LastAttempt => default;

			public DateTime? LastSeen => default;

			public DateTime? LastError => default;

			public string LastErrorMessage => default;

			public DomainGroupMetadata GetDomainMetadata()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetDomainMetadata();
			}

			public (string Salt, string Certificate) GetPublicCerts()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetPublicCerts();
			}

			public SyncOperationList ConfigSyncRequest(string sections, SyncOperationList list)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.ConfigSyncRequest(sections, list);
			}

			public void DriverStoreSyncRequest(string slaveId)
			{
				ExecuteServerState(this.Id);
				this.Proxy.DriverStoreSyncRequest(slaveId);
			}

			public bool ConfigSyncCheck(string slaveId, string serial)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.ConfigSyncCheck(slaveId, serial);
			}

			public SyncOperationList QueuesSyncExternal(string slaveId)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.QueuesSyncExternal(slaveId);
			}

			public void QueuesUpdateExternal(SyncOperationList list)
			{
				ExecuteServerState(this.Id);
				this.Proxy.QueuesUpdateExternal(list);
			}

			public string SyncDomainMap(string slaveId, string etag, string format)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.SyncDomainMap(slaveId, etag, format);
			}

			public void RequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force)
			{
				ExecuteServerState(this.Id);
				this.Proxy.RequestJoinDomainAsSlave(id, guid, uri, mode, force);
			}

			public byte[] DownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.DownloadNewSlaveCredentials(id, guid, challenge, algorithm);
			}

			public (string Salt, string Secret) RequestPrintApiKey(string id, string guid, MessageSigner messageSigner)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.RequestPrintApiKey(id, guid, messageSigner);
			}

			public void CompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
			{
				ExecuteServerState(this.Id);
				this.Proxy.CompleteAddingSlaveToDomain(id, guid, proof);
			}

			public void LeaveDomainAsSlave(string id, string guid, byte[] proof)
			{
				ExecuteServerState(this.Id);
				this.Proxy.LeaveDomainAsSlave(id, guid, proof);
			}

			public ServerDescriptor DeleteDomain(string domainId, string domainGuid)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.DeleteDomain(domainId, domainGuid);
			}

			public (byte[] P12, string Password) CreateSlaveCertificate(string name, System.Security.Cryptography.AsymmetricAlgorithm key, JsonObject attributes, TimeSpan expiration, string p12Password = default)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.CreateSlaveCertificate(name, key, attributes, expiration, p12Password);
			}

			public string GetDefaultDirectory()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetDefaultDirectory();
			}

			/// <summary>
			/// Start, Stop and Dispose do nothing; the wrapper holds no resources of its own and
			/// does not dispose the underlying proxy.
			/// </summary>
			public void Start()
			{
			}

			public void Stop()
			{
			}

			public void Dispose() { }
		}

		/// <summary>
		/// Same gating pattern as the master wrapper, resolving its target through
		/// IDomainSlaveView; its Uri has no setter.
		/// </summary>
		private sealed class SlaveProxyWrapper : IDomainSlaveProxy
		{
			public SlaveProxyWrapper(ServerSlot slot)
			{
				this.Slot = slot;
			}

			// ReSharper disable once MemberHidesStaticFromOuterClass
			private ServerSlot Slot { get; }

			/// <summary>
			/// Null when the slot has no view or a view that is not a slave view, which also makes
			/// IsLocal and IsAvailable report false.
			/// </summary>
			private IDomainSlaveProxy Proxy => (this.Slot.View as IDomainSlaveView)?.Proxy;

			public string Id => this.Slot.Id;

			public Uri Uri => this.Slot.Uri;

			public bool IsLocal => this.Proxy?.IsLocal ?? false;

			public bool IsAvailable => this.Proxy?.IsAvailable ?? false;

			public bool IsSecure => true;

			public IServerView ServerView => this.Slot.View;

			public IDomainMemberView MemberView => this.Slot.View as IDomainMemberView;

			public IDomainSlaveView View => this.Slot.View as IDomainSlaveView;

			public DateTime? LastAttempt => default;

			public DateTime? LastSeen => default;

			public DateTime? LastError => default;

			public string LastErrorMessage => default;

			public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
			{
				// Throws for any state other than Online before delegating, exactly as the other
				// forwarding methods do.
				ExecuteServerState(this.Id);
				return this.Proxy.Ping(id, time, version, uptime);
			}

			public ServerDescriptor GetServerDescriptor()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetServerDescriptor();
			}

			public void ConfigSyncNotification(string sections)
			{
				ExecuteServerState(this.Id);
				this.Proxy.ConfigSyncNotification(sections);
			}

			public void UpdateMasterConfig(string groupId)
			{
				ExecuteServerState(this.Id);
				this.Proxy.UpdateMasterConfig(groupId);
			}

			public void DomainMapChangedNotification(string etag)
			{
				ExecuteServerState(this.Id);
				this.Proxy.DomainMapChangedNotification(etag);
			}

			public ServerDescriptor LeaveDomain(string domainId, string domainGuid)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.LeaveDomain(domainId, domainGuid);
			}


			public void Start()
			{
			}

			public void Stop()
			{
			}

			public void Dispose() { }
		}

		/// <summary>
		/// Same gating pattern for standalone servers, resolving its target through
		/// ISingleServerView.
		/// </summary>
		private sealed class SingleProxyWrapper : ISingleServerProxy
		{
			public SingleProxyWrapper(ServerSlot slot)
			{
				this.Slot = slot;
			}

			// ReSharper disable once MemberHidesStaticFromOuterClass
			private ServerSlot Slot { get; }

			/// <summary>
			/// Re-read on each call, so rebinding the slot's view affects wrappers that already
			/// exist.
			/// </summary>
			private ISingleServerProxy Proxy => (this.Slot.View as ISingleServerView)?.Proxy;

			public string Id => this.Slot.Id;

			public Uri Uri => this.Slot.Uri;

			public bool IsLocal => this.Proxy?.IsLocal ?? false;

			public bool IsAvailable => this.Proxy?.IsAvailable ?? false;

			public bool IsSecure => true;

			public IServerView ServerView => this.Slot.View;

			public ISingleServerView View => this.Slot.View as ISingleServerView;

			public DateTime? LastAttempt => default;

			public DateTime? LastSeen => default;

			public DateTime? LastError => default;

			public string LastErrorMessage => default;

			public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.Ping(id, time, version, uptime);
			}

			public ServerDescriptor GetServerDescriptor()
			{
				ExecuteServerState(this.Id);
				return this.Proxy.GetServerDescriptor();
			}

			public ServerDescriptor CreateDomainAsMaster(string domainId, string domainName, string domainDesc)
			{
				// A state change made by the underlying proxy, such as becoming a master, does not
				// alter this slot's Type, so later proxies are still built as Single wrappers.
				ExecuteServerState(this.Id);
				return this.Proxy.CreateDomainAsMaster(domainId, domainName, domainDesc);
			}

			public ServerDescriptor JoinDomainAsSlave(string domainId, string masterUri, bool force)
			{
				ExecuteServerState(this.Id);
				return this.Proxy.JoinDomainAsSlave(domainId, masterUri, force);
			}

			public void Start()
			{
			}

			public void Stop()
			{
			}

			public void Dispose() { }
		}

	}
}
