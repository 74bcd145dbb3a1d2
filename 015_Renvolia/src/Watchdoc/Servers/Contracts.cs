using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Renvolia;
using Renvolia.Monitoring;
using Renvolia.Monitoring.Reporting;
using Renvolia.Security;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.IO.Compression;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Xml;
using Renvolia.Spooling;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Export;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Notifications;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Scheduling;

namespace Renvolia.Watchdoc.Servers
{
	#region Enums...

	/// <summary>
	/// State of a server
	/// </summary>
	public enum DomainMembershipOperation
	{
		/// <summary>Server is not a member of a domain</summary>
		None,
		/// <summary>An attempt to join a domain failed or been denied, but it will be retried later</summary>
		JoinRequested,
		/// <summary>Server is in the process of joining a domain</summary>
		JoinPending,
		/// <summary>An attempt to join a domain failed (and will be retried)</summary>
		JoinFailed,
		/// <summary>An attempt to join a domain has been denied (some user input is required)</summary>
		JoinDenied,
		/// <summary>Server is renewing it's domain membership</summary>
		RenewalPending,
		/// <summary>An attempt to renew it's membership to a domain failed (and will be retried)</summary>
		RenewalFailed,
		/// <summary>An attempt to renew it's membership to a domain as been denied because it has been removed from the domain (some user input is required)</summary>
		RenewalDenied,
		/// <summary>Server is in the process of leaving a domain</summary>
		LeavePending,
		/// <summary>An attempt to leave a domain failed</summary>
		LeaveFailed,
		/// <summary>An attempt to join a domain has been cancelled</summary>
		JoinCanceled,
	}

	/// <summary>
	/// State of a server
	/// </summary>
	public enum DomainMembershipState
	{
		/// <summary>Server does not know if it is member of a domain</summary>
		Unknown,
		/// <summary>Server is not a member of a domain</summary>
		Single,
		/// <summary>Server is the primary master of the domain</summary>
		Primary,
		/// <summary>Server is the secondary master of the domain</summary>
		Secondary,
		/// <summary>Server is a member of a domain (slave)</summary>
		Member,
		/// <summary>Server is a candidate membership to a domain</summary>
		Candidate,
		/// <summary>Server has been "rogued" by user from a Domain</summary>
		Rogue,
	}

	/// <summary>
	/// Bidirectional is 0, the mode of an unset value.
	/// </summary>
	public enum MasterSlaveSynchMode
	{
		Bidirectional,
		MailBox,
	}

	#endregion

	#region Server interfaces...

	/// <summary>
	/// Offers a read-only view of a Watchdoc Domain
	/// </summary>
	public interface IDomainControllerView
	{
		#region Identity

		/// <summary>
		/// Id and Guid are both strings and are looked up separately through GetById and GetByGuid.
		/// </summary>
		string Id { get; }

		string Guid { get; }

		string Name { get; }

		string Description { get; }

		#endregion

		#region Common State...

		/// <summary>True if this server sees the domain, and can manage it</summary>
		bool IsAuthoritative { get; }

		/// <summary>Server ID of the primary master, or null if no master yet</summary>
		string PrimaryMasterId { get; }

		/// <summary>Public certificate of the domain</summary>
		RSA PublicKey { get; }

		/// <summary>Number of servers that are part of the domain</summary>
		int MemberCount { get; }

		/// <summary>List of all servers that are part of the domain</summary>
		IReadOnlyList<IDomainMemberView> Members { get; }

		/// <summary>
		/// Returns IServerView rather than member views, so domain-only fields are not reachable
		/// without a cast. predicate is optional and may be null.
		/// </summary>
		IEnumerable<IServerView> FindMembers(bool includeLocal, bool includeMaster, bool includeCandidates, Func<IServerView, bool> predicate = null);

		/// <summary>Primary master, or <see langword="null"/> if there is no primary master yet</summary>
		/// <remarks>This only wait after the addition of new masters, for ever else a primary master should always exist.</remarks>
		IDomainMasterView PrimaryMaster { get; }

		/// <summary>This server</summary>
		IDomainMemberView LocalMember { get; }

		/// <summary>List of all masters (primary, secondary) in the domain</summary>
		IReadOnlyList<IDomainMasterView> Masters { get; }

		/// <summary>List of all slaves that are part of the domain</summary>
		IReadOnlyList<IDomainSlaveView> Slaves { get; }

		#endregion

		#region Member Management (USE WITH EXTREME CAUTION!)...

		/// <summary>
		/// The slave and master lookups below return narrower views than GetById and GetByGuid.
		/// </summary>
		IDomainMemberView GetById(string id);
		IDomainMemberView GetByGuid(string id);

		IDomainSlaveView GetSlaveById(string id);
		IDomainSlaveView GetSlaveByGuid(string guid);

		IDomainMasterView GetMasterById(string id);
		IDomainMasterView GetMasterByGuid(string guid);

		#endregion

		#region Server Certificate Management...

		/// <summary>
		/// The returned X509Certificate2 and AsymmetricAlgorithm objects implement IDisposable.
		/// </summary>
		X509Certificate2 LoadServerCertificate();

		AsymmetricAlgorithm LoadServerPrivateKey();

		X509Certificate2 GetDomainCertificate();

		#endregion
	}

	/// <summary>
	/// Offers a read-only view of the state of a Watchdoc server
	/// </summary>
	public interface IServerView
	{

		#region Identity...

		string Id { get; }

		string Guid { get; }

		string Name { get; }

		Uri Uri { get; }

		#endregion

		#region Common State ...

		bool IsAuthoritative { get; }

		WatchdocServerType Type { get; }

		/// <summary>
		/// Tells the view of this server apart from views of other servers.
		/// </summary>
		bool IsLocal { get; }

		string Version { get; }

		#endregion

		#region DNS+IP Addresses...

		/// <summary>Primary DNS Name of the server (can be empty string or null, see <see cref="Name"/> for the slave name)</summary>
		string Dns { get; }

		/// <summary>DNS Name alias of the server (can be empty or null, see <see cref="Dns"/> for the primary DNS Name)</summary>
		string DnsAlias { get; }

		string PublicAddress { get; }

		#endregion

		HashSet<string> Tags { get; }

		string GeoSite { get; }
	}

	/// <summary>
	/// Offers a read-only view of the state of a Watchdoc Single Server
	/// </summary>
	public interface ISingleServerView : IServerView
	{
		/// <summary>
		/// Proxy gives the operations for this single server, while the view itself is read-only.
		/// </summary>
		ISingleServerProxy Proxy { get; }
	}

	/// <summary>
	/// Offers a read-only view of the state of a Watchdoc server that is a member of a Domain
	/// </summary>
	public interface IDomainMemberView : IServerView
	{
		#region Domain-only properties...

		/// <summary>
		/// MembershipState is where the server stands and MembershipOperation is what it is doing,
		/// as described by the two enums above.
		/// </summary>
		DomainMembershipState MembershipState { get; }

		DomainMembershipOperation MembershipOperation { get; }

		/// <summary>Id of the domain this server belongs to</summary>
		string DomainId { get; }

		/// <summary>Guid of the domain this server belongs to</summary>
		string DomainGuid { get; }

		/// <summary>Parent domain/master that owns this server</summary>
		IDomainControllerView DomainController { get; }

		/// <summary>Server certificate (if known)</summary>
		X509Certificate2 ServerCertificate { get; }

		/// <summary>Public Key of this server (if known)</summary>
		RSA PublicKey { get; }

		#endregion

	}

	/// <summary>
	/// Offers a read-only view of a Watchdoc Slave server
	/// </summary>
	public interface IDomainSlaveView : IDomainMemberView, IServerView
	{
		/// <summary>
		/// LastSeenUtc is a plain DateTime, unlike the nullable LastSeen on IServerProxy.
		/// </summary>
		ServerSynchMode SynchMode { get; }

		IDomainSlaveProxy Proxy { get; }

		DateTime LastSeenUtc { get; }

		string LastAddress { get; }
	}

	/// <summary>
	/// Offers a read-only view of a Watchdoc server acting as a master for its domain
	/// </summary>
	public interface IDomainMasterView : IDomainMemberView, IServerView
	{
		IDomainMasterProxy Proxy { get; }
	}

	/// <summary>
	/// Gives access to the secrets (keys, certificates) stored by the server
	/// </summary>
	public interface ISecretProvider
	{
		/// <summary>
		/// This follows the Try pattern: use the out values only when the call returns true.
		/// </summary>
		bool TryGetSecret(string id, out byte[] payload, out string key);

		bool TryGetSecret(string id, out X509Certificate2 certificate);

		bool TryGetSecret(string id, out X509Certificate2 certificate, out AsymmetricAlgorithm privateKey);

		bool TryGetSecret(string id, out X509Certificate2 certificate, out AsymmetricAlgorithm privateKey, out X509Certificate2[] parents);

		bool DeleteSecret(string id);

		/// <summary>
		/// Stores a PKCS#12 blob under id together with its password. selfSigned, issued and
		/// expires may be left null.
		/// </summary>
		void SaveSecret(string id, byte[] p12, string p12Password, bool? selfSigned = null, DateTime? issued = null, DateTime? expires = null);

		void SaveSecret(string id, X509Certificate2 certificate, AsymmetricAlgorithm privateKey, X509Certificate2[] parents);
	}

	#endregion

	#region Proxy Interfaces....

	/// <summary>
	/// The base of all proxies. Each derived proxy adds a View of its own narrower type beside
	/// ServerView.
	/// </summary>
	public interface IServerProxy : IDisposable
	{
		#region Identity & Common...

		bool IsLocal { get; }

		string Id { get; }

		Uri Uri { get; }

		#endregion

		#region Connection....

		bool IsAvailable { get; }

		bool IsSecure { get; }

		void Start();

		void Stop();

		#endregion

		#region Operations...

		IServerView ServerView { get; }

		(string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime);

		ServerDescriptor GetServerDescriptor();

		#endregion

		#region Attempt/Error Tracking...

		/// <summary>
		/// These tracking fields are nullable, so check HasValue before comparing them.
		/// </summary>
		DateTime? LastAttempt { get; }

		DateTime? LastSeen { get; }

		DateTime? LastError { get; }

		/// <summary>
		/// A string paired with the time held in LastError.
		/// </summary>
		string LastErrorMessage { get; }

		#endregion

	}

	public interface ISingleServerProxy : IServerProxy, IDisposable
	{
		ISingleServerView View { get; }

		ServerDescriptor CreateDomainAsMaster(string domainId, string domainName, string domainDesc);

		/// <summary>
		/// masterUri is a string here, while RequestJoinDomainAsSlave takes a Uri.
		/// </summary>
		ServerDescriptor JoinDomainAsSlave(string domainId, string masterUri, bool force);
	}

	public interface IDomainMemberProxy : IServerProxy, IDisposable
	{
		IDomainMemberView MemberView { get; }

	}

	public interface IDomainMasterProxy : IDomainMemberProxy, IDisposable
	{
		IDomainMasterView View { get; }

		SlaveHelloResponse SlaveHello(SlaveHelloRequest hello);

		DomainGroupMetadata GetDomainMetadata();

		(string Salt, string Certificate) GetPublicCerts();

		#region Slave-To-Master...

		/// <summary>Send a server's local current sync data and get back the accepted operations and conflicting server data</summary>
		SyncOperationList ConfigSyncRequest(string sections, SyncOperationList list);

		/// <summary>Request the master to empty the store associated with a slave</summary>
		void DriverStoreSyncRequest(string slaveId);
		/// <summary>Check with the master that the local configuration cache is up to date</summary>
		bool ConfigSyncCheck(string slaveId, string serial);

		/// <summary>Query the master for remote queues status that need local processing</summary>
		SyncOperationList QueuesSyncExternal(string slaveId);

		/// <summary>
		/// Sends a SyncOperationList, the same type that QueuesSyncExternal returns.
		/// </summary>
		void QueuesUpdateExternal(SyncOperationList list);

		#endregion

		#region Slave-To-Domain...

		/// <summary>
		/// etag and format are plain strings, and the map also comes back as a string.
		/// </summary>
		string SyncDomainMap(string slaveId, string etag, string format);

		/// <summary>Ask a master to let this server join his domain</summary>
		/// <param name="id">Identifier of the new slave</param>
		/// <param name="guid">Generated unique id of the new slave</param>
		/// <param name="uri">Uri to access this newly created slave</param>
		/// <param name="mode">Preferred sync mode between from this slave and the master</param>
		/// <param name="force">If true, try to force the sync op by post a renewal request</param>
		void RequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force);

		/// <summary>
		/// challenge and algorithm are passed alongside id and guid, and the credentials come back
		/// as raw bytes.
		/// </summary>
		byte[] DownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm);

		/// <summary>
		/// Takes a byte array proof, as LeaveDomainAsSlave does.
		/// </summary>
		void CompleteAddingSlaveToDomain(string id, string guid, byte[] proof);

		(string Salt, string Secret) RequestPrintApiKey(string id, string guid, MessageSigner messageSigner);

		void LeaveDomainAsSlave(string id, string guid, byte[] proof);

		#endregion

		/// <summary>
		/// Takes both the domain id and the domain guid, as LeaveDomain on the slave proxy does.
		/// </summary>
		ServerDescriptor DeleteDomain(string domainId, string domainGuid);

		(byte[] P12, string Password) CreateSlaveCertificate(string name, AsymmetricAlgorithm key, JsonObject attributes, TimeSpan expiration, string p12Password = null);

		string GetDefaultDirectory();
	}

	public interface IDomainSlaveProxy : IDomainMemberProxy, IDisposable
	{
		IDomainSlaveView View { get; }

		/// <summary>
		/// sections is a single string, as in ConfigSyncRequest.
		/// </summary>
		void ConfigSyncNotification(string sections);

		void UpdateMasterConfig(string groupId);

		void DomainMapChangedNotification(string etag);

		ServerDescriptor LeaveDomain(string domainId, string domainGuid);
	}

	#endregion
}

namespace Renvolia.Watchdoc.Servers
{
	/// <summary>
	/// Operations supported by the Watchdoc Synchronisation Scheduler
	/// </summary>
	[DebuggerDisplay("Format={Format}")]
	public struct SyncOperationData
	{
		/// <summary>
		/// The debugger display shows Format only, so a large Body is not rendered while debugging.
		/// </summary>
		public string Format;
		public string Body;
	}

}
