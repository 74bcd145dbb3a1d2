/*
 * Provides the shared base for domain member servers. It runs the abstract Run method on a
 * background thread, guarded by a cancellation token that Start renews and Stop cancels, and it
 * lets NotifyConfigEvent wake that thread through the m_event monitor. Values read from
 * configuration or from the domain controller (URI, replication logging flag, certificate, RSA
 * public key) are computed on first use and cached. GetReplicableItems turns requested
 * configuration section names into items to replicate, GetPublicKey resolves signing keys by id,
 * and UpdateDomainConfig rewrites the local domain metadata from an XML payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Crypto;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Certificates;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Servers
{

    /// <summary>
    /// Abstract class for Domain servers, either MASTER or SLAVE
    /// </summary>
    [DebuggerDisplay("Id={Id} Guid={Guid}, Domain={DomainId}, DomXPath={m_domainXPath}")]
    public abstract class MemberServer : WatchdocServer, IDomainMemberView
    {
        /// <summary>
        /// The token source is created already cancelled, so CancellationToken reports cancellation
        /// until Start installs a fresh source. m_configDomain is the "domain" child of the domain
        /// configuration, obtained through GetOrCreateConfigNode.
        /// </summary>
        protected MemberServer([NotNull] WatchdocContext context)
            : base(context)
        {
            m_cts = new CancellationTokenSource();
            m_cts.Cancel();

            m_configDomain = context.ConfigDomain.GetOrCreateConfigNode("domain");
        }

        /// <summary>
        /// Non-null while a worker thread has been launched. Start refuses to run while it is set,
        /// Stop clears it, and NotifyConfigEvent does nothing while it is null.
        /// </summary>
        [CanBeNull] protected Thread m_thread;
        [CanBeNull] protected string m_domainXPath;
        [CanBeNull] protected AsymmetricAlgorithm m_printApiPrivateKey;
        [CanBeNull] private RSA m_publicKey;
        [CanBeNull] private X509Certificate2 m_certificate;

        /// <summary>
        /// Start replaces this with a new source each time. Stop reads it into a local before
        /// cancelling it.
        /// </summary>
        [CanBeNull] private CancellationTokenSource m_cts;

        /// <summary>
        /// Monitor object that NotifyConfigEvent pulses to wake a thread waiting on it.
        /// </summary>
        protected readonly object m_event = new object();

        /// <summary>
        /// Static, so every member server instance writes to the same "SRV"/"MemberServer" log
        /// sink.
        /// </summary>
        private static readonly SiouxSink Sioux = new SiouxSink("SRV", "MemberServer");

        /// <summary>
        /// Parent node under which GetReplicableItems and UpdateDomainConfig look up the
        /// domain-info element for the current domain.
        /// </summary>
        [CanBeNull] protected ConfigNode m_configDomain;


        public abstract IDomainControllerView DomainController { get; }

        public abstract DomainMembershipState MembershipState { get; }

        public abstract DomainMembershipOperation MembershipOperation { get; }

        protected abstract void Run();

        public abstract DomainGroupMetadata GetDomainInfos();
        public abstract void UpdateDomainInfos();

        public override bool IsMemberOfDomain => true;

        /// <summary>
        /// Reads the domain metadata on every access rather than caching the flag.
        /// </summary>
        public override bool ClientUseServerLocation => GetDomainInfos().FallbackToSlaveGeosite;

        public override void Start()
        {
            // A second Start without a Stop in between throws, which keeps two worker threads from
            // sharing the same token and event.
            if (m_thread != null) throw new InvalidOperationException("Already running? Must call Stop() before Start() !");

            // The new token must exist before the thread starts, so that Run sees a live token
            // through CancellationToken instead of the pre-cancelled one.
            m_cts = new CancellationTokenSource();
            base.Start();
            // Launch assigns the new thread to m_thread through the out parameter, which is the
            // state Stop and NotifyConfigEvent check.
            Renvolia.Threading.ThreadMaster.Launch(out this.m_thread, this.Run, "SlaveServer", ThreadPriority.BelowNormal, true);
        }

        public override void Stop()
        {
            try
            {
                // Copies the field into a local so that the check and the cancel act on the same
                // instance.
                var cts = m_cts;
                if (cts != null && !cts.IsCancellationRequested)
                {
                    cts.SafeCancel();
                }
                var thread = m_thread;
                if (thread != null)
                {
                    // The field is cleared before aborting, so a later Start is allowed even if
                    // the thread has not finished exiting.
                    m_thread = null;
                    thread.Abort();
                    // Waits up to 30 seconds for the thread to end. If it is still alive, a second
                    // Abort is sent, with no further wait.
                    if (!thread.Join(TimeSpan.FromSeconds(30)))
                    { // essaye encore!
                        thread.Abort();
                    }
                }
            }
            finally
            {
                // Runs even if cancelling or aborting throws, so base shutdown is not skipped.
                base.Stop();
            }
        }

        #region Cached Values...

        /// <summary>
        /// Null means the flag has not been read yet; ResetInternalCache sets it back to null.
        /// </summary>
        [CanBeNull] private bool? m_logReplicationRequestsToDisk;

        /// <summary>Indique si les requêtes PUT /replication doivent être dupliquées dans des fichiers xml sur disque</summary>
        public bool LogReplicationRequestsToDisk
        {
            // The first read calls ComputeCachedLogRequestToDisk and stores the result, for
            // example false when the key is absent. Later reads return the stored value until the
            // cache is reset.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            get => m_logReplicationRequestsToDisk ?? (m_logReplicationRequestsToDisk = ComputeCachedLogRequestToDisk()).Value;
        }

        /// <summary>
        /// Keeping the configuration lookup out of line leaves the cached getter small enough to
        /// inline.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ComputeCachedLogRequestToDisk()
        {
            // Defaults to false when the setting is missing.
            return m_config.GetBoolean("log-replication-requests-to-disk", false);
        }

        /// <summary>
        /// Clears the cached URI and logging flag so that the next reads pick up new configuration.
        /// The cached certificate and public key are left as they are.
        /// </summary>
        public override void ResetInternalCache()
        {
            m_cachedUri = null;
            m_logReplicationRequestsToDisk = null;
            base.ResetInternalCache();
        }

        #endregion

        public string DomainXPath => m_domainXPath;

        public override void NotifyConfigEvent()
        {
            // Returns early when no worker thread is running.
            if (m_thread == null) return;
            object evt = m_event;
            // Monitor.Pulse requires holding the lock and wakes at most one waiting thread. If no
            // thread is waiting at that moment, the pulse has no lasting effect.
            if (evt != null) lock (evt)
            {
                Monitor.Pulse(evt);
            }
        }

        /// <summary>
        /// DomainId and DomainGuid read through DomainController on each access.
        /// </summary>
        public override string DomainId => DomainController.Id;

        public override string DomainGuid => DomainController.Guid;

        /// <summary>
        /// From its own point of view, a member server always reports itself as authoritative and
        /// local.
        /// </summary>
        bool IServerView.IsAuthoritative => true;

        bool IServerView.IsLocal => true;

        public string Dns => Context.ServerDns;

        public string DnsAlias => Context.ServerAliasDns;

        public string PublicAddress => Context.ServerPublicIp;

        public HashSet<string> Tags => Context.ServerTags;

        /// <summary>
        /// Null until first read, and reset by ResetInternalCache.
        /// </summary>
        [CanBeNull] private Uri m_cachedUri;

        public Uri Uri
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_cachedUri ?? (m_cachedUri = ComputeCachedUri());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Uri ComputeCachedUri()
        {
            // An explicit "domain-uri" setting takes precedence over the computed address.
            var uri = m_config.GetString("domain-uri");
            if (uri == null)
            {
                var dns = Renvolia.Diagnostics.HardwareInfo.GetComputerNameDnsFullyQualified();
                int? port = Context.HttpServer?.FindEndPoint(DspEndPointRoles.GlobalWebService)?.PublicPort ?? 5753;
                uri = $"https://{dns}:{port}/{Oem.Watchdoc.Name.ToLowerInvariant()}/server";
            }
            // A malformed configured value makes the Uri constructor throw. Because nothing is
            // cached in that case, the failure repeats on every access.
            return new Uri(uri!);
        }

        /// <summary>
        /// Loaded from the domain controller on first use. A null result is not cached, so the load
        /// is attempted again on the next access.
        /// </summary>
        public override X509Certificate2 ServerCertificate => m_certificate ?? (m_certificate = DomainController.LoadServerCertificate());

        /// <summary>
        /// Replaces the cached certificate. m_publicKey is not cleared here, so PublicKey keeps any
        /// key already derived from an earlier certificate.
        /// </summary>
        protected  void SetServerCertificate(X509Certificate2 cert) => this.m_certificate = cert;

        public RSA PublicKey
        {
            get
            {
                // The key is extracted once from ServerCertificate. The getter returns null while
                // no certificate is available and tries again on the next call.
                if (m_publicKey == null)
                {
                    var cert = ServerCertificate;
                    if (cert == null) return null;
                    m_publicKey = CertificateHelper.GetPublicKey(cert);
                }
                return m_publicKey;
            }
        }

        /// <summary>
        /// Before the first Start this yields the pre-cancelled token, and None only if the source
        /// is null.
        /// </summary>
        protected CancellationToken CancellationToken => m_cts?.Token ?? CancellationToken.None;

        /// <summary>
        /// Returns true for every name, so the filter in GetReplicableItems lets every section
        /// through.
        /// </summary>
        internal static bool ShouldSynchronizeSection(string section)
        {
            return true;
        }

        [ItemNotNull]
        public IList<IReplicableItem> GetReplicableItems([NotNull] IEnumerable<string> sections)
        {
            // Throws when sections is null. The individual section names are not checked for null
            // here.
            Contract.NotNull(sections, "sections");

            var items = new List<IReplicableItem>();
            foreach (var section in sections)
            {
                if (!ShouldSynchronizeSection(section)) continue;
                // The profile message is built only when profile logging is enabled.
                if (Sioux.IsProfile) Sioux.Profile("Getting data to sync: '" + section + "' section.");
                switch (section)
                {
                    // "pmv-codes" and "pmv-rules" are accepted but contribute no items.
                    case "pmv-codes":
                        break;
                    case "pmv-rules":
                        break;
                    case "filters":
                        items.AddRange(Context.Filters.ListReplicableItems());
                        break;
                    case "profiles":
                        items.AddRange(Context.Profiles.ListReplicableItems());
                        break;
                    case "pricings":
                        items.AddRange(Context.Pricings.ListReplicableItems());
                        break;
                    case "queue-groups":
                        items.AddRange(Queues.PrinterQueueGroup.ListReplicableItems(Context));
                        break;
                    case "directories":
                        items.AddRange(Context.Directories.ListReplicableItems());
                        break;
                    case "datasources":
                        items.AddRange(Context.DataSources.ListReplicableItems());
                        break;
                    case "instances":
                        items.AddRange(Context.Instances.ListReplicableItems());
                        break;
                    case "scan-destinations":
                        items.AddRange(Context.ScanDestinations.ListReplicableItems());
                        break;
                    // For this section and the metadata sections below, a failure is logged as a
                    // warning and the section is skipped. Failures in the other sections propagate
                    // out of the method.
                    case "scan-post-processors":
                        try
                        {
                            items.AddRange(Context.ScanPostProcessorManager.ListReplicableItems());
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "job-pools":
                        items.AddRange(JobPool.ListReplicableItems(Context));
                        break;
                    case "universal-queues":
                        items.AddRange(Queues.UniversalQueue.ListReplicableItems(Context));
                        break;
                    case "geosites":
                        items.AddRange(Context.GeoSitesManager.ListReplicableItems());
                        break;
                    case "domain-metadata":
                        // Selects the domain-info element whose id attribute equals DomainId.
                        DomainGroupMetadata metadata = DomainGroupMetadata.FromConfig(m_configDomain.SelectSingleNode("domain-info[@id=\"" + DomainId + "\"]"));
                        items.Add(metadata);
                        break;
                    case "clients-configuration":
                        items.AddRange(Context.ClientsConfigurationManager.ListReplicableItems());
                        break;
                    case "telemetry":
                        try
                        {
                            if (Context.ConfigTelemetry.Node != null)
                            {
                                TelemetryMetadata telemetryMetadata = TelemetryMetadata.FromConfig(Context.ConfigTelemetry.Node);
                                // An item with no owner is stamped with this server's Id, but only
                                // when this server is the domain master. For example, an empty
                                // owner on a master with Id "M1" becomes "M1", while on a
                                // non-master it stays empty.
                                if (string.IsNullOrEmpty(telemetryMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                {
                                    telemetryMetadata.ItemOwner = Context.Server.Id;
                                }
                                items.Add(telemetryMetadata);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "izly":
                        try
                        {
                            if (Context.ConfigIzly.Node != null)
                            {
                                // The Izly metadata is read together with the secure
                                // configuration.
                                IzlyMetadata izlyMetadata = IzlyMetadata.FromConfig(Context.ConfigIzly.Node, Context.SecureConfig);
                                if (string.IsNullOrEmpty(izlyMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                {
                                    izlyMetadata.ItemOwner = Context.Server.Id;
                                }
                                items.Add(izlyMetadata);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "currency":
                        try
                        {
                            if (Context.ConfigCheckout.Node != null)
                            {
                                CurrencyMetadata currencyMetadata = CurrencyMetadata.FromConfig(Context.ConfigCheckout.Node);

                                // We don't have to replicate currency meta for local scope, each domain can set his one server but only one for all.
                                if (!currencyMetadata.ItemScopeIsLocal)
                                {
                                    if (string.IsNullOrEmpty(currencyMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                    {
                                        currencyMetadata.ItemOwner = Context.Server.Id;
                                    }

                                    items.Add(currencyMetadata);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "notification":
                        try
                        {
                            if (Context.ConfigNotifications.Node != null)
                            {
                                NotificationMetadata notificationMetadata = NotificationMetadata.FromConfig(Context.ConfigNotifications.Node, Context.SecureConfig);

                                // As with currency, notification metadata with a local scope stays
                                // on this server.
                                if (!notificationMetadata.ItemScopeIsLocal)
                                {
                                    if (string.IsNullOrEmpty(notificationMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                    {
                                        notificationMetadata.ItemOwner = Context.Server.Id;
                                    }

                                    items.Add(notificationMetadata);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "cluster":
                        try
                        {
                            if (Context.ConfigCluster.Node != null)
                            {
                                ClusterMetadata clusterMetadata = ClusterMetadata.FromConfig(Context.ConfigCluster.Node, Context.SecureConfig);

                                // Cluster metadata with a local scope is likewise skipped.
                                if (!clusterMetadata.ItemScopeIsLocal)
                                {
                                    if (string.IsNullOrEmpty(clusterMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                    {
                                        clusterMetadata.ItemOwner = Context.Server.Id;
                                    }
                                    items.Add(clusterMetadata);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    case "aes":
                        try
                        {
                            if (Context.ConfigGeneral.Node != null)
                            {
                                // The new password encryption meta data must replicated only when the domain uses it.
                                var passwordEncryptionNode = Context.ConfigGeneral.Node.SelectSingleNode("password-encryption");
                                // AES metadata is added only when a password-encryption element
                                // exists under the general configuration and its scope is not
                                // local.
                                if (passwordEncryptionNode != null)
                                {
                                    AesMetadata aesMetadata = AesMetadata.FromConfig(passwordEncryptionNode);

                                    if (!aesMetadata.ItemScopeIsLocal)
                                    {
                                        if (string.IsNullOrEmpty(aesMetadata.ItemOwner) && Context.Server.IsDomainMaster)
                                        {
                                            aesMetadata.ItemOwner = Context.Server.Id;
                                        }

                                        items.Add(aesMetadata);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Sioux.IsWarning) Sioux.Warning("Fail to get data to sync: '" + section + "' section.", ex);
                        }
                        break;
                    // An unknown section name throws, which discards any items already collected
                    // for earlier sections.
                    default:
                        throw new ArgumentException("Configuration section '" + section + "' is not supported by the current version of this server!", "sections");
                }
            }
            return items;
        }

        protected override IDataProtectionProvider CreateRootProtectorProvider()
        {
            // The protector key is the UTF-8 text "DomainId:DomainGuid:SerialNumber" of the root
            // certificate, so changing any of the three yields a different protector.
            var cert = GetRootCertificate();
            Slice key = Slice.FromStringUtf8($"{DomainId}:{DomainGuid}:{cert.SerialNumber}");
            return Renvolia.Web.Hosting.DataProtection.WatchdocDataProtector.Create(key);
        }

        protected override AsymmetricAlgorithm GetPublicKey(string keyId)
        {
            // Both null and empty ids are rejected.
            if (string.IsNullOrEmpty(keyId))
                throw new InvalidOperationException("cannot retrieve key with id=null");

            // The "printApi" id resolves to the key of the print API public certificate.
            if (keyId == "printApi")
            {
                return GetPrintApiPublicCertificate().PublicKey.Key;
            }

            if (keyId.StartsWith("server-", StringComparison.Ordinal))
            {
                // Substring(7) removes the seven-character "server-" prefix, so "server-42" gives
                // the server id "42".
                var serverId = keyId.Substring(7);
                if (DomainController == null)
                {
                    if (Sioux.IsWarning) Sioux.Warning("Cannot retrieve public key for server " + serverId + ", DomainController is null...");
                    throw new InvalidOperationException("Domain controller is null...");
                }
                // The member server is looked up through the domain controller, and an unknown id
                // throws rather than returning null.
                var server = DomainController.GetById(serverId);
                if (server == null)
                {
                    if (Sioux.IsWarning) Sioux.Warning("Cannot retrieve public key for unknown member server " + serverId);
                    throw new InvalidOperationException("Unknown member server " + serverId);
                }
                return server.PublicKey;
            }

            // Any id that is neither "printApi" nor "server-" prefixed is logged and rejected.
            if (Sioux.IsWarning) Sioux.Warning("cannot get public key with id " + keyId + ", key not found...");
            throw new InvalidOperationException("unknown key with id " + keyId);
        }

        public void UpdateDomainConfig([NotNull] string xml, bool fromReplication)
        {
            var xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.LoadXml(xml);
                // The root element must be named domain-info. Both parse errors and this check are
                // rethrown as InvalidOperationException with the original exception attached.
                if (xmlDocument.DocumentElement?.Name != "domain-info") throw new ArgumentException("root node 'domain-info' expected", "xml");

            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Invalid XML domain info: " + e.Message, e);
            }

            DomainGroupMetadata metadata = DomainGroupMetadata.FromXml(xmlDocument.DocumentElement);

            // The current metadata supplies the version, GUID and Id that the incoming XML must
            // not override.
            DomainGroupMetadata currentInfos = GetDomainInfos();

            // The version is always one more than the current one, for example 4 becomes 5,
            // whatever version the XML carried.
            metadata.ItemVersion = currentInfos.ItemVersion + 1;

            metadata.ItemLastModified = DateTime.Now;
            metadata.ItemLastModifiedUtc = DateTime.UtcNow;

            // The GUID is kept from the current metadata, while the ETag is regenerated on every
            // update.
            metadata.ItemGUID = currentInfos.ItemGUID;
            metadata.ItemEtag = System.Guid.NewGuid().ToString();
            
            // Writes into the domain-info element whose id matches the current domain metadata Id.
            metadata.WriteToXml(m_configDomain.GetConfigNode("domain-info[@id=\"" + currentInfos.Id + "\"]"));

            // The configuration is saved first, and UpdateDomainInfos then refreshes the in-memory
            // domain metadata.
            Config.Save();

            UpdateDomainInfos();

            // An update that arrived through replication is not announced again as a local change
            // of "domain-metadata".
            if (!fromReplication)
            {
                ConfigHasChanged("domain-metadata", false);
            }
        }

        /// <summary>
        /// The base class is always disposed with true. The RSA key is disposed only on explicit
        /// disposal, but the reference is cleared in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(true);
            }
            finally
            {
                if (disposing)
                {
                    m_publicKey?.Dispose();
                }
                m_publicKey = null;
            }
        }

    }

}
