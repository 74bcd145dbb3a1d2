/*
 * Runs the primary server of a domain: it answers slave requests (hello, ping, configuration and
 * external-queue synchronisation, domain map, joining and leaving with a key exchange), records
 * each slave's last accepted contact and any descriptor changes, and pushes change notifications
 * back to slaves. WrapperProxy exposes the same request methods in-process by forwarding them to
 * the master until it is disposed. ConfigHasChanged and NotifyDomainChange set shared flags and
 * pulse m_event. The Run thread wakes on that pulse or after one minute, clears the flags and
 * notifies slaves, either through the mailbox service or by calling the proxy of each member
 * slave. Configuration serial numbers are tick counts built from the latest change time and the
 * newest replicable item. The constructor registers the instance with its domain controller, and
 * Init initialises that controller before the base server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using System.Text;
using System.Threading;
using Renvolia.Web.Hosting;
using Renvolia.Security;
using System.Security.Cryptography;
using Renvolia.Messaging.KeyExchange;
using Renvolia.Security.Certificates;
using Renvolia.Web.Mvc.Factories;
using Renvolia.Watchdoc.Servers.Proxies;
using Renvolia.Web.Mvc;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia;
using Renvolia.Watchdoc.Servers.Domains;
using Renvolia.Diagnostics.Contracts;
using System.Xml.Serialization;
using Renvolia.Watchdoc.Queues;
using Renvolia.Tools.Security;
using Renvolia.Watchdoc.Tags;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.IO.Hashing;

namespace Renvolia.Watchdoc.Servers
{
    public sealed class MasterServer : MemberServer, IDomainMasterView
    {
        /// <summary>
        /// Logging sink under the "SRV" category; most calls are guarded by its Is* level
        /// properties, so interpolated messages are only built when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("SRV", nameof(MasterServer));

        #region Private Fields ...

        /// <summary>
        /// Domain controller that holds the slave list, domain keys, root certificate and domain
        /// map; assigned once in the constructor and shut down by both Shutdown and Dispose.
        /// </summary>
        private readonly MasterDomainControllerView m_domain;
        /// <summary>
        /// In-process proxy over this instance, returned by Proxy; it is disposed in Dispose, after
        /// which calls that go through its CheckDisposed throw ObjectDisposedException.
        /// </summary>
        private readonly WrapperProxy m_selfProxy;

        private RSA m_publicKey;

        /// <summary>
        /// Set by ConfigHasChanged on caller threads, then read and reset by the Run thread;
        /// several changes made before Run wakes collapse into one notification round.
        /// </summary>
        private bool m_configHasChanged;
        /// <summary>
        /// Same pattern for domain map changes, set by NotifyDomainChange, including the delayed
        /// notifications raised by UpdateSlaveSuccess.
        /// </summary>
        private bool m_domainMapHasChanged;

        /// <summary>
        /// Last change time per configuration section, keyed ordinally so section names are
        /// case-sensitive; the dictionary is also the lock that SetLastConfigUpdate holds while it
        /// updates m_latestConfigChangeUtc.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_lastConfigChangesUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at construction time, so serial numbers have a baseline before any section
        /// reports a change; SetLastConfigUpdate keeps it from moving backwards.
        /// </summary>
        private DateTime m_latestConfigChangeUtc = DateTime.UtcNow;
        /// <summary>
        /// Time of the last accepted request per slave Id, held in memory only; written by
        /// UpdateSlaveSuccess and read by GetLastSlaveSuccess, both locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_lastSlaveSuccessfulAction = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Lets local callers use the IDomainMasterProxy contract against the master in the same
        /// process; most members call CheckDisposed and then forward to the matching master method.
        /// </summary>
        [DebuggerNonUserCode]
        private class WrapperProxy : IDomainMasterProxy
        {
            /// <summary>
            /// Cleared by Dispose; a null value marks the wrapper as disposed.
            /// </summary>
            private MasterServer m_master;

            public WrapperProxy(MasterServer master)
            {
                this.m_master = master;
            }


            IServerView IServerProxy.ServerView => m_master;

            IDomainMemberView IDomainMemberProxy.MemberView => m_master;

            public IDomainMasterView View => m_master;

            /// <summary>
            /// Calls never leave the process, so locality and security are reported as fixed true
            /// values.
            /// </summary>
            public bool IsLocal => true;

            /// <summary>
            /// Id and Uri fall back to null after Dispose instead of throwing.
            /// </summary>
            public string Id => m_master?.Id;

            public Uri Uri => ((IServerView)m_master)?.Uri;

            public bool IsAvailable => m_master != null;

            public bool IsSecure => true;

            /// <summary>
            /// No remote contact is made, so no contact times or errors are recorded and these
            /// report null.
            /// </summary>
            DateTime? IServerProxy.LastSeen => null;

            DateTime? IServerProxy.LastAttempt => null;

            DateTime? IServerProxy.LastError => null;

            string IServerProxy.LastErrorMessage => null;

            /// <summary>
            /// Start and Stop have nothing to open or close for an in-process wrapper.
            /// </summary>
            public void Start()
            {
            }

            public void Stop()
            {
            }

            public SlaveHelloResponse SlaveHello(SlaveHelloRequest hello)
            {
                CheckDisposed();
                return m_master.OnSlaveHello(hello);
            }

            public SyncOperationList ConfigSyncRequest(string sections, SyncOperationList list)
            {
                CheckDisposed();
                return m_master.OnConfigSyncRequest(sections, list);
            }

            public void DriverStoreSyncRequest(string slaveId)
            {
                CheckDisposed();
                m_master.DriverStoreSyncRequest(slaveId);
            }

            public bool ConfigSyncCheck(string slaveId, string serial)
            {
                CheckDisposed();
                return m_master.OnConfigSyncCheck(slaveId, serial);
            }

            public SyncOperationList QueuesSyncExternal(string slaveId)
            {
                CheckDisposed();
                return m_master.OnQueuesSyncExternal(slaveId);
            }

            public void QueuesUpdateExternal(SyncOperationList list)
            {
                CheckDisposed();
                m_master.OnQueuesUpdateExternal(list);
            }

            public string SyncDomainMap(string slaveId, string etag, string format)
            {
                CheckDisposed();
                return m_master.OnDomainMapRequest(slaveId, etag, format);
            }

            public DomainGroupMetadata GetDomainMetadata()
            {
                CheckDisposed();
                return m_master.GetDomainInfos();
            }

            public (string Salt, string Certificate) GetPublicCerts()
            {
                CheckDisposed();
                return m_master.GetPublicCerts();
            }

            public void RequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force)
            {
                CheckDisposed();
                m_master.OnRequestJoinDomainAsSlave(id, guid, uri, mode, force);
            }

            public byte[] DownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm)
            {
                CheckDisposed();
                return m_master.OnDownloadNewSlaveCredentials(id, guid, challenge, algorithm);
            }

            public (string Salt, string Secret) RequestPrintApiKey(string id, string guid, MessageSigner messageSigner)
            {
                CheckDisposed();
                return m_master.OnRequestPrintApiKey(id, guid);
            }

            public void CompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
            {
                CheckDisposed();
                m_master.OnCompleteAddingSlaveToDomain(id, guid, proof);
            }

            public void LeaveDomainAsSlave(string id, string guid, byte[] proof)
            {
                CheckDisposed();
                m_master.OnRequestLeaveDomainAsSlave(id, guid, proof);
            }

            public ServerDescriptor DeleteDomain(string domainId, string domainGuid)
            {
                CheckDisposed();
                return m_master.OnDeleteDomain(domainId, domainGuid);
            }

            /// <summary>
            /// A missing p12Password is replaced by a generated one and returned with the bundle so
            /// the caller can open it; CreateChildCertificate in MasterServer returns a null chain,
            /// so BuildP12 receives null for it.
            /// </summary>
            public (byte[] P12, string Password) CreateSlaveCertificate(string name, AsymmetricAlgorithm key, JsonObject attributes, TimeSpan expiration, string p12Password = null)
            {
                var pass = p12Password ?? Renvolia.Tools.Security.SecurityExtensions.GeneratePassword();
                var (cert, pkey, chain) = m_master.CreateChildCertificate(name, key, attributes, expiration);
                var p12 = CertificateHelper.BuildP12(pass, cert, pkey, chain);
                return (p12, pass);
            }

            public string GetDefaultDirectory()
            {
                return m_master.Context.Directories.DefaultDirectory;
            }

            public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
            {
                CheckDisposed();
                return m_master.OnPing(id, time, version, uptime);
            }

            public ServerDescriptor GetServerDescriptor()
            {
                CheckDisposed();
                return m_master.GetServerDescriptor();
            }

            /// <summary>
            /// Guard used by the forwarding members: once Dispose has run it throws
            /// ObjectDisposedException named after this nested class.
            /// </summary>
            private void CheckDisposed()
            {
                if (m_master == null) throw new ObjectDisposedException(this.GetType().Name);
            }

            /// <summary>
            /// Only drops the reference to the master; the MasterServer itself keeps running and is
            /// disposed separately.
            /// </summary>
            public void Dispose()
            {
                this.m_master = null;
                GC.SuppressFinalize(this);
            }

        }

        #endregion


        /// <summary>
        /// Builds a default MasterDomainControllerView from the context when none is supplied;
        /// SetLocalMaster registers this instance with the controller before the self proxy is
        /// created, and Init later initialises that controller.
        /// </summary>
        public MasterServer(WatchdocContext context, MasterDomainControllerView domainController = null)
            : base(context)
        {
            domainController = domainController ?? new MasterDomainControllerView(context);
            this.m_domain = domainController;
            this.m_domain.SetLocalMaster(this);
            this.m_selfProxy = new WrapperProxy(this);
        }

        /// <summary>
        /// A master reports fixed identity values: type Master, Primary membership, no pending
        /// membership operation, and its own Id as the domain's primary server.
        /// </summary>
        public override bool IsDomainMaster => true;

        public override WatchdocServerType Type => WatchdocServerType.Master;

        public override string DomainId => this.m_domain.Id;

        public override string DomainPrimaryServer => this.Id;

        public override IDomainControllerView DomainController => this.m_domain;

        /// <summary>
        /// Typed access to the same controller as DomainController, exposing master-only operations
        /// such as certificate generation.
        /// </summary>
        public MasterDomainControllerView MasterDomainController => this.m_domain;

        public override DomainMembershipState MembershipState => DomainMembershipState.Primary;

        public override DomainMembershipOperation MembershipOperation => DomainMembershipOperation.None;

        public IDomainMasterProxy Proxy => this.m_selfProxy;

        #region Protected Overrides ...

        /// <summary>
        /// The domain controller is initialised before the base server initialisation runs.
        /// </summary>
        public override void Init()
        {
            m_domain.Init();
            base.Init();
        }

        /// <summary>
        /// The finally block runs base.Shutdown even when the domain controller throws while
        /// shutting down; that exception then propagates after the base shutdown has finished.
        /// </summary>
        public override void Shutdown()
        {
            try
            {
                m_domain?.Shutdown();
            }
            finally
            {
                base.Shutdown();
            }


        }

        /// <summary>
        /// Registers the HTTP application for master endpoints, where the factory lambda creates
        /// each WatchdocMasterHttpController bound to this server. With an OEM name of "Xyz" the
        /// application is named "XyzServer" and mounted at "/xyz/server".
        /// </summary>
        protected override IDspWebApplication CreateWebApplicationHandler()
        {
            if (Sioux.IsProfile) Sioux.Profile("Creating " + Oem.Watchdoc.Name + "MasterHttpController for server...");

            var factory = new LambdaMvcControllerFactory<WatchdocMasterHttpController>((context) => new WatchdocMasterHttpController(this));

            return new MvcApplication(Oem.Watchdoc.Name + "Server", '/' + Oem.Watchdoc.Name.ToLowerInvariant() + "/server", null, factory);
        }

        #endregion

        #region Server API ...

        /// <summary>
        /// Answers any caller; only when the id matches a known slave are its last-seen time and
        /// reported version updated. The tuple carries the master's own Id, Version and Guid plus
        /// its current UTC time.
        /// </summary>
        internal (string Id, string Version, string Guid, DateTimeOffset Time) OnPing(string id, DateTimeOffset time, string version, TimeSpan? uptime)
        {
            if (Sioux.IsDebug)
            {
                Sioux.Debug($"Received Ping from '{id}' (v{version}, remote time {time:O}, uptime {uptime})");
            }

            var now = DateTime.UtcNow;

            // Unknown ids are not rejected here, unlike in OnSlaveHello.
            var slave = this.m_domain.GetSlaveById(id);
            if (slave != null)
            {
                UpdateSlaveSuccess(slave, now, version, null, null);
            }

            return (Id, Version, Guid, now);
        }

        /// <summary>
        /// Describes this server with a single domain entry whose role is Master;
        /// includeCertificate set to false leaves out the raw server certificate bytes, and a
        /// missing certificate also gives null.
        /// </summary>
        internal HAL.ServerDescriptor GetServerDescriptor(bool includeCertificate = true)
        {
            var domain = this.m_domain;
            return new HAL.ServerDescriptor()
            {
                Id = this.Id,
                Guid = this.Guid,
                Name = this.Name,
                Version = this.Version,
                Uri = this.Proxy.Uri.ToString(),
                Dns = this.Dns,
                DnsAlias = this.DnsAlias,
                PublicAddress = this.PublicAddress,
                Tags = this.Tags.ToArray(),
                GeoSite = this.GeoSite,
                Domains = new []
                {
                    new HAL.DomainMemberDescriptor()
                    {
                        Role = WatchdocServerType.Master,
                        Id = domain.Id,
                        Guid = domain.Guid,
                        Certificate = includeCertificate ? this.ServerCertificate?.RawData : null,
                    },
                },
            };
        }

        public override DomainGroupMetadata GetDomainInfos()
        {
            return this.m_domain.GetDomainMetadata();
        }

        /// <summary>
        /// After the controller refreshes its domain information, the operation starter is stopped
        /// and the mailbox service re-initialised; both tasks are awaited synchronously with Wait,
        /// so their failures surface as AggregateException on the caller's thread.
        /// </summary>
        public override void UpdateDomainInfos()
        {
            this.m_domain.UpdateDomainInfo();
            Context.OperationStarterService.Stop().Wait();
            Context.MailBoxService.ReInit(CancellationToken.None).Wait();
        }

        /// <summary>
        /// The join request is handed to the domain controller as is.
        /// </summary>
        internal void OnRequestJoinDomainAsSlave(string id, string guid, Uri uri, ServerSynchMode mode, bool force)
        {
            this.m_domain.AddSlaveToDomain(id, guid, uri, mode, force);
        }

        /// <summary>
        /// Runs the server side of a key exchange with the domain private key: the slave's
        /// challenge is decoded before the shared secret is derived from it, the Base64 form of
        /// that secret is passed to the controller to build the new slave's credentials, and the
        /// payload is returned encrypted by the same session. Both the key and the session are
        /// disposed when the method returns.
        /// </summary>
        internal byte[] OnDownloadNewSlaveCredentials(string id, string guid, byte[] challenge, string algorithm)
        {
            using (var privateKey = m_domain.LoadPrivateDomainKey())
            using (var ex = new KeyExchangeServerSession(privateKey))
            {
                try
                {
                    ex.DecodeChallenge(challenge, algorithm);
                }
                catch (Exception e) when (!e.IsFatalError())
                {
                    // Any non-fatal decode failure is reported as ArgumentException on the
                    // challenge parameter, keeping the original exception as its inner exception.
                    throw new ArgumentException("Invalid challenge key", nameof(challenge), e);
                }

                var secret = Convert.ToBase64String(ex.DeriveSharedSecret());
                var payload = this.m_domain.GetNewSlaveCredentials(id, guid, secret);
                return ex.Encrypt(payload);
            }
        }

        /// <summary>
        /// Returns the print API salt and the stored print API certificate entry from the domain
        /// configuration.
        /// </summary>
        internal (string salt, string certificatePem) OnRequestPrintApiKey(string id, string guid)
        {
            return (
                m_configDomain.GetString("public-certs/printApi-salt"),
                m_configDomain.GetString("master/secrets/printApi-certificate")
            );
        }

        /// <summary>
        /// The configuration is saved right after the controller accepts the proof; then the domain
        /// map is marked changed and the Run thread is woken, so slaves are told about the new
        /// member.
        /// </summary>
        internal void OnCompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
        {
            m_domain.CompleteAddingSlaveToDomain(id, guid, proof);
            Config.Save();
            NotifyDomainChange();
        }

        /// <summary>
        /// Same save-and-notify sequence as adding, run after the controller has checked the proof
        /// and removed the slave.
        /// </summary>
        internal void OnRequestLeaveDomainAsSlave(string id, string guid, byte[] proof)
        {
            m_domain.RemoveSlaveFromDomain(id, guid, proof);
            Config.Save();
            NotifyDomainChange();
        }

        /// <summary>
        /// Starts a driver store synchronisation aimed at this one slave, labelled "Init slave" and
        /// cancelled by the server's token.
        /// </summary>
        internal void DriverStoreSyncRequest(string slaveId)
        {
            Context.DriverStore.SynchronizeServersMasterCommand(false, new List<string>() { slaveId }, "Init slave", this.CancellationToken);
        }

        internal HAL.ServerDescriptor OnDeleteDomain(string domainId, string domainGuid)
        {
            throw new NotImplementedException("Domain suppression is not supported yet");
        }

        /// <summary>
        /// Checks run in order: domain id, known slave Id, then matching Guid, and each failure
        /// raises SecurityException. Only an accepted hello updates the slave record, and it passes
        /// the full descriptor and remote address, so DNS, tags, geosite and address changes are
        /// stored. The reply carries the slave's current membership state as text and this server's
        /// descriptor.
        /// </summary>
        internal SlaveHelloResponse OnSlaveHello(SlaveHelloRequest request, string remoteAddress = null)
        {
            if (request.Domain != this.DomainId) throw new System.Security.SecurityException("Invalid Domain");

            var now = DateTime.UtcNow;

            var slave = this.m_domain.GetSlaveById(request.Descriptor.Id);
            if (slave == null) throw new System.Security.SecurityException("Slave Not Recognized");
            if (slave.Guid != request.Descriptor.Guid) throw new System.Security.SecurityException("Invalid Slave Credentials");

            UpdateSlaveSuccess(slave, now, request.Version, request.Descriptor, remoteAddress);

            return new SlaveHelloResponse()
            {
                From = this.Id,
                Version = this.Version,
                Domain = this.DomainId,
                State = slave.MembershipState.ToString(),
                Descriptor = this.GetServerDescriptor(),
            };
        }

        /// <summary>
        /// Sections arrive as a pipe-separated list, so "a|b" selects two sections, while null or
        /// empty selects ServerConsts.AllConfigSections. The master builds a data list of its
        /// replicable items, compares it with the versions the slave sent, and returns only the
        /// differences, with a one-hour TTL and a serial number.
        /// </summary>
        internal SyncOperationList OnConfigSyncRequest(string sections, SyncOperationList syncList)
        {
            Contract.NotNull(syncList, nameof(syncList));

            if (Sioux.IsDebug) Sioux.Debug("ConfigSyncRequest(" + sections + ", ...)");

            var names = (string.IsNullOrEmpty(sections) ? ServerConsts.AllConfigSections : sections.Split('|'));
            
            var slave = m_domain.GetSlaveById(syncList.Server);
            if (slave == null) throw new InvalidOperationException("The specified Slave ID '" + syncList.Server + "' does not appear to be recognized by this server");
            // Captured before the items are read and passed with them to
            // ComputeConfigSerialNumber, so the serial describes the same snapshot as the returned
            // diff.
            var previous = GetLastConfigUpdateUtc();
            var local = GetReplicableItems(names);
            var list = SyncOperationList.CreateList(Id, Guid, local, SyncOperationKind.Data);
            var diff = SyncOperationList.CompareVersions(list, syncList);
            diff.TTL = TimeSpan.FromHours(1);
            diff.Serial = ComputeConfigSerialNumber(previous, local);

            // Recorded only after the diff is built, so a failing comparison leaves the slave's
            // last success unchanged.
            UpdateSlaveSuccess(slave);

            if (Sioux.IsDebug)
                Sioux.Debug($"ConfigSyncRequest(server={syncList.Server}, sections={sections}) items={diff.Items.Count}; serial={diff.Serial}; ttl={diff.TTL}");

            return diff;
        }

        /// <summary>
        /// An unknown slave throws even when serial is empty, while an empty serial returns false
        /// without recording contact. The serial is recomputed over all configuration sections and
        /// compared ordinally, so any later section change or newer item gives a different tick
        /// value and a result of false.
        /// </summary>
        internal bool OnConfigSyncCheck(string slaveId, string serial)
        {
            if (Sioux.IsDebug) Sioux.Debug("ConfigSyncCheck(" + slaveId + ", " + serial + ", ...)");

            var slave = m_domain.GetSlaveById(slaveId);
            if (slave == null) throw new InvalidOperationException("The specified Slave ID  '" + slaveId + "' does not appear to be recognized by this server");
            if (string.IsNullOrEmpty(serial)) return false;

            var serverSerial = ComputeConfigSerialNumber();
            bool isValid = string.Equals(serverSerial, serial);

            UpdateSlaveSuccess(slave);

            if (Sioux.IsProfile)
                Sioux.Profile($"ConfigSyncCheck() slave={serial}; local={serverSerial} => still_valid={isValid}");

            return isValid;
        }

        /// <summary>
        /// Returns the external queues whose ServerId equals this slave's id, as a list of versions
        /// (IHaveVersion) rather than data; the slave's changes come back through
        /// OnQueuesUpdateExternal.
        /// </summary>
        internal SyncOperationList OnQueuesSyncExternal(string slaveId)
        {
            if (Sioux.IsDebug) Sioux.Debug("QueuesSyncExternal(" + slaveId + ")");

            var slave = m_domain.GetSlaveById(slaveId);
            if (slave == null) throw new System.Security.SecurityException("Slave Not Recognized");

            UpdateSlaveSuccess(slave);

            var queues = Context.SelectPrinterQueues<ExternalQueue, string>(slaveId, (q, x) => q.ServerId == x, false);

            return SyncOperationList.CreateList(this.Id, this.Guid, queues, SyncOperationKind.IHaveVersion);
        }

        /// <summary>
        /// A null or empty list returns before any lookup. The sender is checked only when the list
        /// names a server; each "queue" item is then imported, updated or removed, and a failure on
        /// one item is logged without stopping the batch.
        /// </summary>
        internal void OnQueuesUpdateExternal(SyncOperationList diffList)
        {
            if (diffList == null || diffList.Count == 0)
                return;

            if (!string.IsNullOrEmpty(diffList.Server))
            {
                var slave = this.m_domain.GetSlaveById(diffList.Server);
                if (slave == null) throw new System.Security.SecurityException("Slave Not Recognized");
                UpdateSlaveSuccess(slave);
            }

            // Used only in log messages, when the list carries no remote host.
            var origin = diffList.RemoteHost ?? "unknown_origin";

            if (Sioux.IsInfo)
            {
                // These counts walk the item list three times, so they are only computed when Info
                // logging is on.
                var insertCount = diffList.Items.Count(it => it.Operation == SyncOperationKind.Insert);
                var updateCount = diffList.Items.Count(it => it.Operation == SyncOperationKind.Update);
                var removeCount = diffList.Items.Count(it => it.Operation == SyncOperationKind.Remove);
                Sioux.Info($"Updating the list of external queues of slave server {diffList.Server} ({origin}, {diffList.Id}) : {diffList.Count:N0} operation(s) pending (+{insertCount},@{updateCount},-{removeCount})");
            }

            int failed = 0;
            int updated = 0;
            try
            {
                foreach (var item in diffList.Items)
                {
                    // Items of other types are skipped and do not count toward updated.
                    if (item.Type != "queue") continue;

                    // updated is counted before the operation runs, so failed items and items with
                    // an operation other than insert, update or remove still count and still
                    // trigger the reindex.
                    try
                    {
                        // process each item
                        ++updated;
                        if (Sioux.IsInfo) Sioux.Info($"Slave {diffList.Server} ({origin}, {diffList.Id}) told us to {item.Operation} External Queue '{item.Id}' ({item.UniqueName}, v{item.Version}, {item.ModifiedUtc:O})");

                        if (item.Operation == SyncOperationKind.Insert || item.Operation == SyncOperationKind.Update)
                        {
                            // Insert and Update both go through ImportOrUpdateExternal with the
                            // slave id as owner; the out value is discarded.
                            ExternalQueue.ImportOrUpdateExternal(Context, item.Id, item.GetXmlData(), true, diffList.Server, out _ /*unused*/);
                        }
                        else if (item.Operation == SyncOperationKind.Remove)
                        {
                            ExternalQueue.RemoveExternal(Context, item.Id);
                        }
                    }
                    catch (Exception e) when (!e.IsFatalError())
                    {
                        // Logging is capped per batch: the first ten failures give warnings, the
                        // eleventh gives one error and later ones are silent, so 25 failures
                        // produce 10 warnings, 1 error and 14 unlogged failures.
                        ++failed;
                        if (failed <= 10)
                        {
#pragma warning disable PH_EX_CATCH_AND_SWALLOW
                            Sioux.Warning($"Failed to {item.Operation} External Queue '{item.Id}' ({item.UniqueName}) from slave {diffList.Server} (error #{failed})", e);
#pragma warning restore PH_EX_CATCH_AND_SWALLOW
                        }
                        else if (failed == 11)
                        {
                            Sioux.Error($"Too many errors while trying to synchronize External Queues from slave {diffList.Server} ({origin}, {diffList.Id}). Will not trace additional errors in this batch");
                        }
                    }
                }
            }
            finally
            {
                // Runs even if the loop is interrupted: the configuration is scheduled for saving,
                // and a reindex follows only when at least one queue item was attempted.
                Config.SaveLater();
                if (updated > 0) Context.Reindex(null);
            }
        }

        /// <summary>
        /// Only the "xml" format is accepted, and it is checked before the slave lookup, so a
        /// rejected format records no contact. An etag equal to the current domain map etag yields
        /// an empty string meaning unchanged; a null or different etag returns the full map.
        /// </summary>
        internal string OnDomainMapRequest(string slaveId, string etag, string format)
        {
            if (Sioux.IsDebug) Sioux.Debug($"DomainMapRequest({slaveId}, {etag}, {format})");
            if (format != "xml")
            {
                throw new NotSupportedException("Specified format is not supported.");
            }

            var now = DateTime.UtcNow;

            var slave = m_domain.GetSlaveById(slaveId);
            if (slave == null) throw new System.Security.SecurityException("Slave Not Recognized");

            UpdateSlaveSuccess(slave, now);

            // Example: a slave sending "A" while DomainMapEtag is "B" gets the full map, and
            // sending "B" gets string.Empty.
            bool changed = etag == null || etag != m_domain.DomainMapEtag;
            if (!changed) return string.Empty;

            return m_domain.GetDomainMap(false);
        }

        /// <summary>
        /// The serial is a tick count: the later of the last configuration change time and the
        /// newest ItemLastModified. With a last change at 638400000000000000 ticks and a newest
        /// item at 638400000500000000 the result is "638400000500000000". The item list must not be
        /// empty, because Max over an empty sequence of DateTime throws InvalidOperationException.
        /// </summary>
        internal string ComputeConfigSerialNumber(DateTime? lastKnown = null, IList<IReplicableItem> localItems = null)
        {
            if (localItems == null) localItems = this.GetReplicableItems(ServerConsts.AllConfigSections);
            lastKnown ??= GetLastConfigUpdateUtc();
            var maxLocalDate = localItems.Max(item => item.ItemLastModified);
            var currentSerial = Math.Max(lastKnown.Value.Ticks, maxLocalDate.Ticks);
            return currentSerial.ToString();
        }

        /// <summary>
        /// Same pair as OnRequestPrintApiKey, for callers outside the slave request path.
        /// </summary>
        public (string salt, string certificatePem) GetPrintApiKeyElements()
        {
            return (
                m_configDomain.GetString("public-certs/printApi-salt"),
                m_configDomain.GetString("master/secrets/printApi-certificate")
            );
        }

        /// <summary>
        /// Pairs the print API salt with the domain root certificate entry, both read from the
        /// public-certs part of the domain configuration.
        /// </summary>
        public (string salt, string rootCertificatePem) GetPublicCerts()
        {
            return (
                m_configDomain.GetString("public-certs/printApi-salt"),
                m_configDomain.GetString("public-certs/domain-certificate")
            );
        }

        /// <summary>
        /// Resolves key ids: "printApi" gives the cached print API key, and "server-&lt;id&gt;"
        /// gives this server's private key only when &lt;id&gt; is this server's Id, for example
        /// "server-S1" on server "S1". Null, empty and every other id throw
        /// InvalidOperationException.
        /// </summary>
        protected override AsymmetricAlgorithm GetPrivateKey(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) throw new InvalidOperationException("cannot retrieve key with id=null");

            if (keyId == "printApi") return GetPrintApiPrivateKey();
            
            if (keyId.StartsWith("server-", StringComparison.Ordinal))
            {
                // 7 is the length of the "server-" prefix.
                keyId = keyId.Substring(7);
                if (keyId != Id || DomainController == null)
                {
                    if (Sioux.IsWarning) Sioux.Warning("cannot get privateKey with id " + keyId + ", cannot get key for this server or domainController is null");
                    throw new InvalidOperationException("unknown key with id " + keyId);
                }
                return DomainController.LoadServerPrivateKey();
            }

            if (Sioux.IsWarning) Sioux.Warning("cannot get privateKey with id " + keyId + ", key not found...");
            throw new InvalidOperationException("unknown key with id " + keyId);
        }

        /// <summary>
        /// Decodes the print API certificate from the salt and the stored certificate entry, using
        /// the public part of the domain key in XML form; GetPrintApiPrivateKey uses the same
        /// inputs.
        /// </summary>
        public override X509Certificate2 GetPrintApiPublicCertificate()
        {
            return DecodePublicCert(
                m_configDomain,
                "public-certs/printApi-salt",
                "master/secrets/printApi-certificate",
                DomainController.PublicKey.ToXmlString(false)
            );
            
        }

        /// <summary>
        /// Decoded on first use and then cached in m_printApiPrivateKey; PublicKey must be set
        /// before any decoding is attempted.
        /// </summary>
        private AsymmetricAlgorithm GetPrintApiPrivateKey()
        {
            if (PublicKey == null) throw new InvalidOperationException("Cannot retrieve printApi key, domain public key is missing...");
            if (m_printApiPrivateKey == null)
            {
                m_printApiPrivateKey = DecodePrivateKey(
                    m_configDomain,
                    "public-certs/printApi-salt",
                    "master/secrets/printApi-certificate",
                    DomainController.PublicKey.ToXmlString(false)
                    );
            }
            return m_printApiPrivateKey;
        }

        /// <summary>
        /// The change flag is set first, then the base handling runs and the section timestamp is
        /// recorded. Unless delayNotify is set the Run thread is woken at once; otherwise the
        /// change waits for Run's next wake-up, which its one-minute wait timeout bounds.
        /// </summary>
        public override void ConfigHasChanged(string section, bool delayNotify = false)
        {
            if (section == "queues") return; //hack: queues section is hot, and slaves should re-pull every X minutes ... but they can't replicate queues (need to tweak a lot for that anyway) so no need to mess around

            var now = DateTime.UtcNow;

            m_configHasChanged = true;
            base.ConfigHasChanged(section, delayNotify: delayNotify);
            // Recorded after the base call; the same time is stored for the section and as the
            // overall latest change.
            SetLastConfigUpdate(section, now);
            if (!delayNotify)
            {
                // make sure to wake up the thread is NOT delayed...
                lock (m_event) { Monitor.Pulse(m_event); }
            }
        }

        /// <summary>
        /// Marks the domain map as changed and clears the cached map so the next GetDomainMap call
        /// rebuilds it; with delayNotify the Run thread is not pulsed and picks the change up at
        /// its next wake-up.
        /// </summary>
        public void NotifyDomainChange(bool delayNotify = false)
        {
            m_domainMapHasChanged = true;
            m_domain.ClearDomainMapCache();
            if (!delayNotify)
            {
                // make sure to wake up the thread is NOT delayed...
                lock (m_event) { Monitor.Pulse(m_event); }
            }
        }

        #endregion

        #region Status ...

        /// <summary>
        /// Writes a status element holding one self-closing member element per domain member, with
        /// id, guid, type, membership state and operation, at indent levels 2 to 4; the members
        /// block is left out when there is no domain controller.
        /// </summary>
        public override void OutputServerStatus(CrystalXmlWriter builder, StringBuilder sb)
        {
            builder.WriteLine(sb, "<status>", 2);
            if (m_domain != null)
            {
                builder.WriteLine(sb, "<members>", 3);
                foreach (var member in m_domain.Members)
                {
                    builder.Write(sb, "<member", 4);
                    builder.WriteAttribute(sb, "id", member.Id);
                    builder.WriteAttribute(sb, "guid", member.Guid);
                    builder.WriteAttribute(sb, "type", member.Type.ToString());
                    builder.WriteAttribute(sb, "state", member.MembershipState.ToString());
                    builder.WriteAttribute(sb, "op", member.MembershipOperation.ToString());
                    builder.WriteLine(sb, "/>", 0);
                }
                builder.WriteLine(sb, "</members>", 3);
            }
            builder.WriteLine(sb, "</status>", 2);
        }

        #endregion

        /// <summary>
        /// Three start-up steps: report an expired domain root certificate, create and store this
        /// server's own certificate if none is configured, and regenerate the tools certificate
        /// when it is missing or expired.
        /// </summary>
        protected override void OnInitializing()
        {
            if (Sioux.IsVerbose) Sioux.Verbose("OnInitializing server...");


            // root cert
            var rootCert = m_domain.GetDomainCertificate();
            // NotAfter on X509Certificate2 is in local time, hence the comparison with
            // DateTime.Now; an expired root is only logged and start-up continues.
            if (DateTime.Now >= rootCert.NotAfter && Sioux.IsFatal) Sioux.Fatal("/!\\ The root domain certificate has expired! You will not be able to add or remove new slave server until it is renewed. /!\\");


            // our certificate
            if (m_configDomain.SelectSingleNode("master/secrets/server-certificate") == null)
            {
                // A new RSA key is signed by the domain key into a leaf certificate. With Id "S1"
                // and DomainId "D1" the subject is "CN=S1, OU=D1, O=<manufacturer>, C=com", valid
                // from today's local date until the fixed end date below.
                var key = RSA.Create();

                var subject = "CN=" + Id + ", OU=" + DomainId + ", O=" + Oem.Assembly.Manufacturer + ", C=com";
                var notBefore = DateTime.Now.Date;
                var notAfter = new DateTime(2039, 12, 31, 23, 59, 59, DateTimeKind.Utc);

                X509Certificate2 ourCert;
                // The domain private key is disposed as soon as the leaf certificate has been
                // signed.
                using (var domainKey = m_domain.LoadPrivateDomainKey())
                {
                    ourCert = CertificateHelper.CreateLeafServerCertificate(subject, key, rootCert, domainKey, notBefore, notAfter);
                }

                // The P12 holds the new key, the leaf certificate and the root as its chain, and
                // is stored as Base64 in the domain configuration; the save itself is deferred.
                var blob = CertificateHelper.BuildP12("<P12_PASSWORD>", ourCert, key, new[] { rootCert });
                m_configDomain.SetString("master/secrets/server-certificate", Convert.ToBase64String(blob));

                Config.SaveLater();
            }

            // tools cert
            Secrets.TryGetSecret("tools", out var cert);
            // NotAfter is converted to UTC before it is compared with UtcNow.
            if (cert == null || cert.NotAfter.ToUniversalTime() < DateTime.UtcNow)
            {
                try
                {
                    GenerateToolCertificate();
                    Config.SaveLater();
                }
                catch (Exception e)
                {
                    // Failures are logged as fatal but do not stop initialisation.
                    if (Sioux.IsFatal) Sioux.Fatal("Error while generating the tools certificate", e);
                }
            }
        }

        /// <summary>
        /// Issues a certificate for the given name signed by the domain CA. A null key is replaced
        /// by a new RSA key, which is returned with the certificate so the caller holds it.
        /// Validity runs from the current local time for the given span, for example 365 days; the
        /// license client name, or "Generic" without one, goes into the certificate. The chain in
        /// the result is null.
        /// </summary>
        public override (X509Certificate2 publicCert, AsymmetricAlgorithm privateKey, X509Certificate2[] certChain) CreateChildCertificate(string name, AsymmetricAlgorithm privateKey, JsonObject attributes, TimeSpan expiration)
        {
            Contract.NotNullOrEmpty(name, nameof(name));

            var clientName = Context.License?.ClientName ?? "Generic";

            if (privateKey == null) privateKey = RSA.Create();
            var notBefore = DateTime.Now;
            var notAfter = notBefore.Add(expiration);

            var ca = this.m_domain.GetDomainCertificate();

            using (var caPrivateKey = m_domain.LoadPrivateDomainKey())
            {
                var cert = MasterDomainControllerView.GenerateServerCertificate(name, DomainId, clientName, privateKey, attributes, notBefore, notAfter, ca, caPrivateKey);

                return (cert, privateKey, null);
            }
        }

        /// <summary>
        /// Only the "tools" certificate can be regenerated; any other name throws
        /// NotImplementedException.
        /// </summary>
        public override void RegenerateClientCertificate(string name)
        {
            if (name == "tools")
            {
                GenerateToolCertificate();
            }
            else
            {
                throw new NotImplementedException("Certificate with name " + name + " is unknown");
            }
        }

        public void RegenerateDomainCertificate()
        {
            m_domain.GenerateNewDomainRootCertificate();
        }

        public override X509Certificate2 GetRootCertificate()
        {
            return this.MasterDomainController.GetDomainCertificate();
        }

        /// <summary>
        /// Starts from slaves in Member state. A non-blank tags expression is parsed by
        /// TagEvaluator and must match the slave's tags, and a notOlderThan value keeps only slaves
        /// whose LastSeenUtc is at or after it; null or blank filters are skipped.
        /// </summary>
        public List<IDomainSlaveView> GetActiveMembers(DateTime? notOlderThan, string tags)
        {
            var slaves = this.MasterDomainController.Slaves
                .Where(s => s.MembershipState == DomainMembershipState.Member);

            if (!string.IsNullOrWhiteSpace(tags))
            {
                // filter by tags
                var t = TagEvaluator.Parse(tags);
                slaves = slaves.Where(c => t.Match(c.Tags)).ToList();
            }

            if (notOlderThan != null)
            {
                // eliminate slaves that where potentially down for too long
                slaves = slaves.Where(c =>
                {
                    var lastSeen = c.LastSeenUtc;
                    if (notOlderThan == null) return false;
                    return lastSeen >= notOlderThan;
                });
            }

            return slaves.ToList();
        }

        /// <summary>
        /// Orders candidates by a cost hashed from a seed and each candidate Id, then keeps the
        /// first count. A seed string is hashed with XxHash32, so the same seed and candidates give
        /// the same order within a process; without a seed a random value is used. The returned
        /// Score is that cost.
        /// </summary>
        public List<(IDomainSlaveView Server, int Score)> ChooseServer(List<IDomainSlaveView> candidates, int count, string orderBy = null, string seed = null)
        {
            // for now, distribution is uniform across all candidates

            int s;
            if (string.IsNullOrEmpty(seed))
                s = new Random().Next();
            else
                s = (int)XxHash32.Compute(seed);

            var res = candidates
                .Select(c => (slave: c, cost: HashCodes.Combine(s, c.Id.GetHashCode()) & Int32.MaxValue))
                .OrderBy(kv => kv.cost)
                .ToList();

            // A count of zero or less, or one not smaller than the list, returns every candidate;
            // with 5 candidates and a count of 2 the last 3 are removed.
            if (count > 0 && count < res.Count)
            {
                res.RemoveRange(count, res.Count - count);
            }
            return res;
        }

        #region Last Update ...

        /// <summary>
        /// Returns the section's own change time when one was recorded, and otherwise the overall
        /// latest change time.
        /// </summary>
        private DateTime GetLastConfigUpdateUtc(string section = null)
        {
            if (!string.IsNullOrEmpty(section))
            {
                lock (m_lastConfigChangesUtc)
                {
                    if (m_lastConfigChangesUtc.TryGetValue(section, out var date)) return date;
                }
            }
            return m_latestConfigChangeUtc;
        }

        /// <summary>
        /// Keeps recorded change times from moving backwards, so serial numbers do not drop when
        /// the clock is set back. If the latest recorded time is 10:00:05 and dateUtc is 10:00:03,
        /// the stored time becomes 10:00:05 plus one tick.
        /// </summary>
        private void SetLastConfigUpdate(string section, DateTime dateUtc)
        {
            lock (m_lastConfigChangesUtc)
            {
                if (dateUtc < m_latestConfigChangeUtc)
                {
                    if (Sioux.IsDebug) Sioux.Debug($"Back to the Future! Current time ({dateUtc}) is older than the previous notification ({m_latestConfigChangeUtc}) ? This may be due to system clock drift correction bu the VM host or NTP server !");
                    dateUtc = m_latestConfigChangeUtc.AddTicks(1);
                }
                m_latestConfigChangeUtc = dateUtc;
                if (!string.IsNullOrEmpty(section)) m_lastConfigChangesUtc[section] = m_latestConfigChangeUtc;
            }
        }

        /// <summary>
        /// Records an accepted contact, then compares the reported version, DNS name, DNS alias,
        /// geosite, tags, public address and remote peer with the stored slave record. Null inputs
        /// carry no information and never clear a stored value. Any difference is stored, logged,
        /// scheduled for saving and raised as a delayed domain map change.
        /// </summary>
        private void UpdateSlaveSuccess(MasterDomainControllerView.SlaveView slave, DateTime? dateUtc = null, string version = null, ServerDescriptor descriptor = null, string remotePeer = null)
        {
            // ToUniversalTime returns a Utc-kind value unchanged; an Unspecified or Local value is
            // treated as local time and converted.
            var d = (dateUtc ?? DateTime.UtcNow).ToUniversalTime();
            lock (m_lastSlaveSuccessfulAction) m_lastSlaveSuccessfulAction[slave.Id] = d;
            slave.LastSeenUtc = d;

            bool changed = false;

            // Without an explicit version, the descriptor's version is used.
            version = version ?? descriptor?.Version;
            var currentVersion = slave.Version;
            // Captured before any update so the logs can show old and new values.
            var currentAddress = slave.LastAddress;
            if (version != null && currentVersion != version)
            {
                changed = true;
                slave.UpdateVersion(version);
                if (currentVersion == null) { if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} has been updated to version {version} !"); }
                else { if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} has been updated from version {currentVersion} to version {version} !"); }
            }

            if (descriptor != null)
            {
                var currentDns = slave.Dns;
                // DNS names, aliases and public addresses compare case-insensitively, the geosite
                // with plain equality and tags as sets, so a different tag order alone is not a
                // change.
                if (descriptor.Dns != null && !string.Equals(currentDns, descriptor.Dns, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    slave.UpdateDns(descriptor.Dns);
                    if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} DNS has changed from '{currentDns}' to '{descriptor.Dns}' !");
                }

                var currentDnsAlias = slave.DnsAlias;
                if (descriptor.DnsAlias != null && !string.Equals(currentDnsAlias, descriptor.DnsAlias, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    slave.UpdateDnsAlias(descriptor.DnsAlias);
                    if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} DNS Alias has changed from '{currentDnsAlias}' to '{descriptor.DnsAlias}' !");
                }

                var currentGeosite = slave.GeoSite;
                if (descriptor.GeoSite != null && currentGeosite != descriptor.GeoSite)
                {
                    changed = true;
                    slave.UpdateGeosite(descriptor.GeoSite);
                    if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} Geosite has changed from '{currentGeosite}' to '{descriptor.GeoSite}' !");
                }

                if (descriptor.Tags != null && !slave.Tags.SetEquals(descriptor.Tags))
                {
                    changed = true;
                    var oldTags = TagEvaluator.CombineTags(slave.Tags, true);
                    var newTags = TagEvaluator.CombineTags(descriptor.Tags, true);
                    slave.UpdateTags(descriptor.Tags);
                    if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} has changed server tags from '{oldTags}' to '{newTags}' !");
                }

                var currentPublicAddress = slave.PublicAddress;
                if (descriptor.PublicAddress != null && !string.Equals(currentPublicAddress, descriptor.PublicAddress, StringComparison.OrdinalIgnoreCase))
                {
                    changed = true;
                    slave.UpdatePublicAddress(descriptor.PublicAddress);
                    if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} Public Address has changed from '{currentPublicAddress}' to '{descriptor.PublicAddress}' !");
                }

            }

            // The wording of the log depends on whether the slave had a recorded version before
            // this call.
            if (remotePeer != null && currentAddress != remotePeer)
            {
                changed = true;
                slave.UpdateLastAddress(remotePeer);
                if (currentVersion == null) { if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} checked in from remote address {remotePeer}"); }
                else { if (Sioux.IsInfo) Sioux.Info($"Slave {slave.Id} ({slave.Guid}) at {slave.Uri} checked in from new remote address {remotePeer} (previously from {currentAddress}) !"); }
            }

            // Saving is deferred and the notification is delayed, so check-ins from several slaves
            // close together can be combined into one domain map notification round.
            if (changed)
            {
                Config.SaveLater();
                NotifyDomainChange(delayNotify: true);
            }
        }

        /// <summary>
        /// Returns null for a slave that has made no accepted request since this process started,
        /// because the table lives only in memory.
        /// </summary>
        public DateTime? GetLastSlaveSuccess(string id)
        {
            lock (m_lastSlaveSuccessfulAction)
            {
                return m_lastSlaveSuccessfulAction.TryGetValue(id, out var date) ? new DateTime?(date) : null;
            }
        }
        #endregion

        /// <summary>
        /// True while the Run loop is active; Run's finally block sets it back to false.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// Background loop: each pass waits on m_event for a pulse or for up to one minute, then
        /// handles a pending configuration change and after it a pending domain map change.
        /// Exceptions other than a thread abort are logged and the loop continues until the
        /// cancellation token is set.
        /// </summary>
        protected override void Run()
        {
            Sioux.Info("Master Server thread started");
            try
            {
                IsReady = true;

                var ct = this.CancellationToken;
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        lock (m_event)
                        {
                            // Monitor.Wait releases the lock while waiting and returns true when
                            // pulsed, false on timeout. A pulse sent with no waiter is lost, but
                            // the flags stay set and are handled after the timeout.
                            bool res = Monitor.Wait(m_event, TimeSpan.FromMinutes(1));
                            if (Sioux.IsProfile) Sioux.Profile("Master server thread woken up" + (res ? " (something happened!)" : " (nothing happened)"));
                        }

                        if (m_configHasChanged)
                        {
                            // Cleared before notifying, so a change arriving during the
                            // notification sets the flag again and causes another round.
                            m_configHasChanged = false;

                            if (m_domain.HasSlaves)
                            {
                                // In mailbox mode one message with a fresh Guid id, message code
                                // 76 and no payload is queued for every slave Id; otherwise the
                                // proxy of each Member slave is called directly.
                                if (Context.MailBoxService.IsModeMailbox)
                                {
                                    if (Sioux.IsInfo) Sioux.Info("Enqueueueing Config changed notification for all slaves.");
                                    Context.MailBoxService.EnqueueMultiple(
                                        System.Guid.NewGuid().ToString(),
                                        (m_domain.Slaves.Select(s => s.Id)).ToArray(),
                                        76,
                                        null,
                                        null,
                                        ct
                                        );
                                }
                                else
                                {
                                    if (Sioux.IsInfo) Sioux.Info("Notifying slaves of local config modification");

                                    int failed = 0;
                                    // Only slaves in Member state are called; per-slave failures
                                    // are logged with the same cap of ten warnings followed by one
                                    // error.
                                    m_domain.ForEachSlaves(
                                        slave => slave.MembershipState == DomainMembershipState.Member,
                                        (slave, t) =>
                                        {
                                            try
                                            {
                                                if (Sioux.IsProfile) Sioux.Profile($"Notifying server {slave.Id} at {slave.Uri} of config change...");
                                                slave.Proxy.ConfigSyncNotification(sections: null);
                                                if (Sioux.IsDebug) Sioux.Debug($"Slave server {slave.Id} at {slave.Uri} has been notified of configuration change");
                                            }
                                            catch (Exception e) when (!e.IsFatalError())
                                            {
                                                int n = Interlocked.Increment(ref failed);
                                                if (n <= 10)
                                                {
#pragma warning disable PH_EX_CATCH_AND_SWALLOW
                                                    if (Sioux.IsWarning) Sioux.Warning($"Failed to notify slave {slave.Id} at {slave.Uri} of config change notification (#{n}): [{e.GetType().Name}] {e.Message}");
#pragma warning restore PH_EX_CATCH_AND_SWALLOW
                                                }
                                                else if (n == 11)
                                                {
                                                    Sioux.Error("Too many errors while trying to notify slave servers of config change notification");
                                                }
                                            }
                                        }, ct);

                                    // The summary error is logged when more than one call failed
                                    // and the failure count equals the slave count, for example 3
                                    // failures out of 3 slaves; a lone slave failing once does not
                                    // trigger it.
                                    if (failed > 1 && failed == m_domain.Slaves.Count)
                                    {
                                        Sioux.Error(
                                            "Unable to contact at least one slave server." +
                                            " This may be caused by a local connectivity problem (network is down, blocked by outgoing firewall)" +
                                            " or maybe that this server is not the Master of the domain anymore." +
                                            " Please investigate!");
                                    }
                                }
                            }
                        }

                        if (m_domainMapHasChanged)
                        {
                            m_domainMapHasChanged = false;

                            if (m_domain.HasSlaves)
                            {
                                // Read once so that every slave is given the same etag.
                                var etag = m_domain.DomainMapEtag;

                                if (Context.MailBoxService.IsModeMailbox)
                                {
                                    if (Sioux.IsInfo) Sioux.Info("Enqueueueing Config changed notification for all slaves.");
                                    // The mailbox message uses code 77 and carries the etag in a
                                    // JSON payload.
                                    Context.MailBoxService.EnqueueMultiple(
                                        System.Guid.NewGuid().ToString(),
                                        (m_domain.Slaves.Select(s => s.Id)).ToArray(),
                                        77,
                                        null,
                                        new JsonObject() { ["etag"] = etag },
                                        ct
                                        );
                                }
                                else
                                {
                                    if (Sioux.IsInfo) Sioux.Info("Notifying slaves of domain map modification (to " + etag + ")");
                                    int failed = 0;
                                    m_domain.ForEachSlaves(
                                        slave => slave.MembershipState == DomainMembershipState.Member,
                                        (slave, t) =>
                                        {
                                            try
                                            {
                                                if (Sioux.IsProfile) Sioux.Profile($"Notifying server {slave.Id} at {slave.Uri} of domain map change...");
                                                slave.Proxy.DomainMapChangedNotification(etag);
                                                if (Sioux.IsDebug) Sioux.Debug($"Slave server {slave.Id} at {slave.Uri} has been notified of domain map change");
                                            }
                                            catch (Exception e) when (!e.IsFatalError())
                                            {
                                                int n = ++failed;
                                                if (n <= 10)
                                                {
#pragma warning disable PH_EX_CATCH_AND_SWALLOW
                                                    if (Sioux.IsWarning) Sioux.Warning($"Failed to notify slave {slave.Id} at {slave.Uri} of domain map change notification (#{n}): {e.Message}");
#pragma warning restore PH_EX_CATCH_AND_SWALLOW
                                                }
                                                else if (n == 11)
                                                {
                                                    Sioux.Error("Too many errors while trying to notify slave servers of domain map change notification");
                                                }
                                            }
                                        }, ct);

                                    if (failed > 1 && failed == m_domain.Slaves.Count)
                                    {
                                        Sioux.Error(
                                            "Unable to contact at least one slave server." +
                                            " This may be caused by a local connectivity problem (network is down, blocked by outgoing firewall)" +
                                            " or maybe that this server is not the Master of the domain anymore." +
                                            " Please investigate!");
                                    }
                                }
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        if (Sioux.IsInfo) Sioux.Info("Master thread aborted");
                        // ResetAbort cancels the pending abort, and the loop exits.
                        Thread.ResetAbort();
                        break;
                    }
#pragma warning disable PH_EX_CATCH_AND_SWALLOW
                    catch (OperationCanceledException)
                    {
                        // The loop condition checks the token next, so a cancelled server stops,
                        // while any other cancellation only ends the current pass.
                        if (Sioux.IsWarning) Sioux.Warning("An operation running on the Master Server thread was cancelled");
                    }
#pragma warning restore PH_EX_CATCH_AND_SWALLOW
                    catch (Exception e)
                    {
                        Sioux.Error("Master thread internal error", e);
                    }
                }
            }
            finally
            {
                // Cleared however the loop ends, including after an abort.
                IsReady = false;
                m_thread = null;
                if (Sioux.IsInfo) Sioux.Info("Master Server thread has exited");
            }
        }

        /// <summary>
        /// base.Dispose runs first; the finally block then shuts down the domain controller and
        /// disposes the self proxy and the public key even when base.Dispose throws, and clears the
        /// key reference whatever the value of disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                if (disposing)
                {
                    m_domain.Shutdown();
                    m_selfProxy.Dispose();
                    m_publicKey?.Dispose();
                }
                m_publicKey = null;
            }
        }

    }

}
