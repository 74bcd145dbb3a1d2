/*
 * Exposes one Windows client's settings as typed properties. The settings live as an XML node in
 * the shared Config tree at a given XPath, and each property queries that node with a built-in
 * default. SetConfig replaces the node's content with a new windows-client document under a lock,
 * stamps replication metadata as attributes, saves Config and updates the node. The
 * IReplicableItem members read that metadata back, and ItemGetData returns the node's XML.
 * ToWin32PlatformConfiguration copies the UI, service, timing, port-monitor and spool-retention
 * settings into a new Win32PlatformConfiguration tree.
 */
#pragma warning disable 1591

namespace Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Renvolia.Configuration;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
    using Renvolia.Watchdoc.HAL;

    /// <summary>
    /// Apart from Id, no setting is held in a field. Every value is fetched from m_config when its
    /// property is read, so a value can differ between two reads if SetConfig rewrites the node in
    /// between.
    /// </summary>
    public class WindowsClientConfiguration : IClientConfiguration, IReplicableItem
    {
        /// <summary>
        /// XPath of this client's node in Config. SetConfig uses it to select the live node whose
        /// inner XML it replaces.
        /// </summary>
        protected string m_xpath;
        /// <summary>
        /// Read once from the node's id attribute in the constructor. SetConfig rejects any
        /// document whose root id differs, so this value keeps matching the stored node.
        /// </summary>
        protected string m_id;
        /// <summary>
        /// Node that all settings properties and replication members read from, obtained once in
        /// the constructor and updated by SetConfig.
        /// </summary>
        protected ConfigNode m_config;

        /// <summary>
        /// Set once in the constructor and never reassigned. It is protected so derived types can
        /// reach the owning manager.
        /// </summary>
        protected ClientsConfigurationManager Manager { get; }

        /// <summary>
        /// Contract.NotNull rejects a null manager. xpath is not checked here and is resolved at
        /// once, so the node must be readable when the object is built.
        /// </summary>
        public WindowsClientConfiguration(ClientsConfigurationManager manager, string xpath)
        {
            Contract.NotNull(manager, nameof(manager));

            this.Manager = manager;
            this.m_xpath = xpath;
            this.m_config = Config.GetConfigNode(xpath);
            this.m_id = this.m_config.GetString("@id");
        }

        public string Id => this.m_id;

        /// <summary>
        /// Falls back to Id when there is no name element, so a client with id "main" and no name
        /// reports "main".
        /// </summary>
        public string Name => this.m_config.GetString("name", this.Id);

        public string Description => this.m_config.GetString("description");

        #region UI

        /// <summary>
        /// Both UI flags default to true when missing, unlike most flags here, which default to
        /// false.
        /// </summary>
        public bool ShowStatistics => this.m_config.GetBoolean("ui/show-statistics", true);

        public bool SilentMode => this.m_config.GetBoolean("ui/silent-mode", true);

        #endregion UI

        #region Service

        /// <summary>
        /// Service strings have no default passed, so a missing element gives whatever GetString
        /// returns for an absent path.
        /// </summary>
        public string DiscoveryUrl => this.m_config.GetString("service/discovery-url");

        public string PrintProcessor => this.m_config.GetString("service/print-processor");

        #region Log

        public string SvcLogLevel => this.m_config.GetString("service/log-level");

        #endregion Log

        /// <summary>
        /// direct-print-fallback defaults to true, while monitor-usb-printer and disable-icmp below
        /// default to false.
        /// </summary>
        public bool DirectPrintFallback => this.m_config.GetBoolean("service/direct-print-fallback", true);

        public bool MonitorUsbPrinter => this.m_config.GetBoolean("service/monitor-usb-printer", false);

        public bool DisableICMP => this.m_config.GetBoolean("service/disable-icmp", false);

        #endregion Service

        #region PortMonitor

        public string PortName => this.m_config.GetString("port-monitor/name");

        public string PortDescription => this.m_config.GetString("port-monitor/description");

        #endregion PortMonitor

        #region UI

        public string UiLogLevel => this.m_config.GetString("ui/log-level");

        public string UiButtonColor => this.m_config.GetString("ui/button-color");

        public string UiCustomImagesPath => this.m_config.GetString("ui/custom-images-path");

        /// <summary>
        /// The history count defaults to 50. The duration default below is 31 * 24 = 744.
        /// </summary>
        public int UiJobsHistoryCount => this.m_config.GetInt("ui/jobs-history/count", 50);

        public int UiJobsHistoryDuration => this.m_config.GetInt("ui/jobs-history/duration", 31 * 24);

        #endregion UI

        public string PMHttpClientHostName => this.m_config.GetString("port-monitor/http-client/host-name");

        /// <summary>
        /// Read as an int with default 5759. ToWin32PlatformConfiguration turns it into a string
        /// for the HTTP client's Port.
        /// </summary>
        public int PMHttpClientPort => this.m_config.GetInt("port-monitor/http-client/port", 5759);

        public string PMHttpClientScheme => this.m_config.GetString("port-monitor/http-client/scheme");

        public bool PMHttpClientKeepAlive => this.m_config.GetBoolean("port-monitor/http-client/keep-alive", false);

        public bool PMHttpClientVerifyCertificate => this.m_config.GetBoolean("port-monitor/http-client/verify-certificate", false);

        public string PMLoggerLevel => this.m_config.GetString("port-monitor/logger/level");

        /// <summary>
        /// The size limit stays a raw string and is copied out to SizeLimit without parsing.
        /// </summary>
        public string PMLoggerSizeLimit => this.m_config.GetString("port-monitor/logger/size-limit");

        public bool PMLoggerAutoFlush => this.m_config.GetBoolean("port-monitor/logger/auto-flush", false);

        public string PMLoggerPath => this.m_config.GetString("port-monitor/logger/path");

        #region Timings

        /// <summary>
        /// Every timing is an int read from service/timings/&lt;section&gt;/&lt;name&gt;. Several
        /// defaults are written as products, for example 60 * 60 = 3600 for the spooler snapshot.
        /// </summary>
        public int TimingConfigurationIdle => this.m_config.GetInt("service/timings/configuration/idle", 3600);

        public int TimingDiscoveryIdle => this.m_config.GetInt("service/timings/discovery/idle", 900);

        /// <summary>
        /// The plain searching cooldown defaults to 15 and the extended one to 60.
        /// </summary>
        public int TimingDiscoverySearchingCooldown => this.m_config.GetInt("service/timings/discovery/searching-cooldown", 15);

        public int TimingDiscoverySearchingCooldownExtended => this.m_config.GetInt("service/timings/discovery/searching-cooldown-extended", 60);

        public int TimingDiscoveryCooldown => this.m_config.GetInt("service/timings/discovery/cooldown", 30);

        public int TimingDiscoveryTracerouteTimeout => this.m_config.GetInt("service/timings/discovery/traceroute-timeout", 1);

        public int TimingJanitorIdle => this.m_config.GetInt("service/timings/janitor/idle", 900);

        /// <summary>
        /// Default 30 * 24 * 60 * 60 = 2,592,000, which equals 30 × 86,400.
        /// </summary>
        public int TimingJanitorSpoolRetention => this.m_config.GetInt("service/timings/janitor/spool-retention", 30 * 24 * 60 * 60);

        public int TimingJobAutoRedirect => this.m_config.GetInt("service/timings/job/auto-redirect", 300);

        public int TimingJobManagerIdle => this.m_config.GetInt("service/timings/job-manager/idle", 30);

        /// <summary>
        /// The default expression multiplies first, giving 38,880,000, which is well under
        /// int.MaxValue. Integer division by 30 then gives 1,296,000, half of the janitor
        /// spool-retention default.
        /// </summary>
        public int TimingJobManagerHistoryRetention => this.m_config.GetInt("service/timings/job-manager/history-retention", 30 * 24 * 60 * 60 * 15 / 30);

        public int TimingJobManagerMinRetry => this.m_config.GetInt("service/timings/job-manager/min-retry", 15);

        public int TimingJobManagerMaxRetry => this.m_config.GetInt("service/timings/job-manager/max-retry", 300);

        /// <summary>
        /// Default 30 * 60 = 1800, the same as the user map default below. The user registry
        /// default is 15 * 60 = 900.
        /// </summary>
        public int TimingJobManagerServersUnreachableNotification => this.m_config.GetInt("service/timings/job-manager/servers-unreachable-notification", 30 * 60);

        public int TimingJobRecordManagerSendingCooldown => this.m_config.GetInt("service/timings/job-record-manager/sending-cooldown", 60);

        public int TimingPrintServerMaxIdle => this.m_config.GetInt("service/timings/print-server/max-idle", 1800);

        public int TimingPrintServerIdleStep => this.m_config.GetInt("service/timings/print-server/idle-step", 60);

        public int TimingPrintServerCooldown => this.m_config.GetInt("service/timings/print-server/cooldown", 5);

        public int TimingPrintServerMaxCooldown => this.m_config.GetInt("service/timings/print-server/max-cooldown", 120);

        public int TimingPrintServerTracerouteTimeout => this.m_config.GetInt("service/timings/print-server/traceroute-timeout", 1);

        public int TimingSessionMonitorIdle => this.m_config.GetInt("service/timings/session-monitor/idle", 30);

        public int TimingSpoolerMonitorIdle => this.m_config.GetInt("service/timings/spooler-monitor/idle", 30);

        public int TimingSpoolerMonitorSnapshot => this.m_config.GetInt("service/timings/spooler-monitor/snapshot", 60 * 60);

        public int TimingSpoolerMonitorWait => this.m_config.GetInt("service/timings/spooler-monitor/wait", 5);

        public int TimingTimeKeeperIdle => this.m_config.GetInt("service/timings/timekeeper/idle", 10);

        public int TimingTimeKeeperDriftThreshold => this.m_config.GetInt("service/timings/timekeeper/drift-threshold", 60);

        public int TimingUserIdle => this.m_config.GetInt("service/timings/user/idle", 30);

        public int TimingUserUnauthorized => this.m_config.GetInt("service/timings/user/unauthorized", 60);

        public int TimingUserCooldown => this.m_config.GetInt("service/timings/user/cooldown", 30);

        public int TimingUserMap => this.m_config.GetInt("service/timings/user/map", 30 * 60);

        public int TimingUserRegistry => this.m_config.GetInt("service/timings/user/registry", 15 * 60);

        public int TimingDriverErrorCooldown => this.m_config.GetInt("service/timings/driver/error-cooldown", 10);

        public int TimingPortErrorCooldown => this.m_config.GetInt("service/timings/port/error-cooldown", 30);

        public int TimingPortSpoolerWait => this.m_config.GetInt("service/timings/port/spooler-wait", 30);

        public int TimingPrinterIdle => this.m_config.GetInt("service/timings/printer/idle", 60);

        public int TimingPrinterErrorCooldown => this.m_config.GetInt("service/timings/printer/error-cooldown", 30);

        public int TimingPrinterConfiguration => this.m_config.GetInt("service/timings/printer/configuration", 60);

        /// <summary>
        /// Read from the printer-configuration section, not from the printer/ section used by
        /// TimingPrinterConfiguration above.
        /// </summary>
        public int TimingPrinterConfigurationErrorCooldown => this.m_config.GetInt("service/timings/printer-configuration/error-cooldown", 2);

        public int TimingPrinterManagerIdle => this.m_config.GetInt("service/timings/printer-manager/idle", 60);

        public int TimingPrinterManagerErrorCooldown => this.m_config.GetInt("service/timings/printer-manager/error-cooldown", 2);

        public int TimingPrinterManagerCheck => this.m_config.GetInt("service/timings/printer-manager/check", 3600);

        #endregion

        #region SpoolRetention

        /// <summary>
        /// Retention is off by default. Count 50, size and duration 744 still have defaults and are
        /// copied out whatever Enabled says.
        /// </summary>
        public bool SpoolRetentionEnabled => this.m_config.GetBoolean("service/spool-retention/enabled", false);

        public int SpoolRetentionCount => this.m_config.GetInt("service/spool-retention/count", 50);

        /// <summary>
        /// Read as a long. 100 * 1024 * 1024 = 104,857,600 is computed in int arithmetic, where it
        /// fits, before widening.
        /// </summary>
        public long SpoolRetentionSize => this.m_config.GetLong("service/spool-retention/size", 100 * 1024 * 1024);

        public int SpoolRetentionDuration => this.m_config.GetInt("service/spool-retention/duration", 31 * 24);

        #endregion

        /// <summary>
        /// SetConfig calls Shutdown before rewriting the node and Init after the node is updated.
        /// </summary>
        public void Init() { }

        public void Shutdown() { }

        /// <summary>
        /// Replaces this client's stored configuration with the given XML and records replication
        /// metadata. Validation runs first and throws before anything changes, so a rejected
        /// document leaves the stored node as it was. The lock on this instance keeps two
        /// concurrent calls from interleaving their rewrite and save.
        /// </summary>
        public void SetConfig(string xml, long newVersion, string newOwner, DateTime lastModified, DateTime lastModifiedUtc, string etag)
        {
            // xml must not be null. Malformed XML makes XmlDocument.LoadXml throw an XmlException
            // before the node is touched.
            Contract.NotNull(xml, nameof(xml));

            lock (this)
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                // The root element must be named windows-client. A document rooted at printer, for
                // example, throws ArgumentException with the root it found.
                if (doc.DocumentElement?.Name != "windows-client")
                {
                    throw new ArgumentException("The root node should be /windows-client(=" + doc.DocumentElement?.Name + ")", nameof(xml));
                }
                // The incoming id must equal this instance's id, so a document for client "b"
                // cannot overwrite client "a".
                if (doc.DocumentElement.GetAttribute("id") != this.m_id)
                {
                    throw new ArgumentException("The xml document is not the one for windows-client '" + this.m_id + "' (=" + doc.DocumentElement.GetAttribute("id") + ")", nameof(xml));
                }

                this.Shutdown();

                // Only the inner XML of the incoming root is copied, not the root's own
                // attributes. The stored node therefore keeps its existing attributes, including
                // id, apart from the metadata set next.
                var node = Config.SelectSingleNode(this.m_xpath);
                node.InnerXml = doc.DocumentElement.InnerXml;

                // Each metadata attribute is written only when its argument carries a value: a
                // version above 0, a non-empty owner, dates other than DateTime.MinValue and a
                // non-null etag. Otherwise the previous attribute stays. These sentinels match
                // what the Item properties return when an attribute is absent.
                if (newVersion > 0) { Renvolia.Tools.KTL.SetAttribute(node, "item-version", newVersion); }
                if (!string.IsNullOrEmpty(newOwner)) { Renvolia.Tools.KTL.SetAttribute(node, "item-owner", newOwner); }
                if (lastModified != DateTime.MinValue) { Renvolia.Tools.KTL.SetAttribute(node, "item-modified", lastModified); }
                if (lastModifiedUtc != DateTime.MinValue) { Renvolia.Tools.KTL.SetAttribute(node, "item-modified-utc", lastModifiedUtc); }
                if (etag != null) { Renvolia.Tools.KTL.SetAttribute(node, "item-etag", etag); }

                // Config is saved before m_config.Update and Init, so the new content is persisted
                // before this object's node is updated and restarted.
                Config.Save();
                this.m_config.Update();

                this.Init();
            }
        }

        #region IReplicableItem Members

        /// <summary>
        /// The replication members read back the attributes SetConfig writes. An absent version
        /// gives 0 and absent dates give DateTime.MinValue.
        /// </summary>
        public string ItemType => "windows-client";

        public string ItemGUID { get; }

        public long ItemVersion => this.m_config.GetLong("@item-version", 0);

        public string ItemLocalId => this.Id;

        /// <summary>
        /// Local unless the node has an is-global child element set to true. This value is read as
        /// a child element, unlike the item- values, which are attributes.
        /// </summary>
        public bool ItemScopeIsLocal => !this.m_config.GetBoolean("is-global", false);

        public DateTime ItemLastModified => this.m_config.GetDate("@item-modified", DateTime.MinValue);

        public DateTime ItemLastModifiedUtc => this.m_config.GetDate("@item-modified-utc", DateTime.MinValue);

        public string ItemEtag => this.m_config.GetString("@item-etag");

        public string ItemOwner => this.m_config.GetString("@item-owner");

        /// <summary>
        /// Returns the node's OuterXml, so the root element and its item- attributes are included,
        /// with format always "xml".
        /// </summary>
        public string ItemGetData(out string format)
        {
            format = "xml";
            return this.ConfigNode.OuterXml;
        }

        /// <summary>
        /// Returns null rather than an empty list, so callers must treat null as having no
        /// dependencies.
        /// </summary>
        public List<IReplicableItem> ItemGetDependencies() => null;

        #endregion IReplicableItem Members

        public ConfigNode ConfigNode => this.m_config;

        /// <summary>
        /// Builds a fresh object on each call by reading every property at that moment, so the
        /// result is a snapshot that later SetConfig calls do not change. Name, Description and Id
        /// are not included. DiscoveryUrl maps to DiscoverUri and MonitorUsbPrinter to
        /// MonitorUsbPrinters. PMHttpClientPort goes through int.ToString, so 5759 becomes "5759".
        /// </summary>
        public Win32PlatformConfiguration ToWin32PlatformConfiguration()
        {
            return new Win32PlatformConfiguration
            {
                UI = new ConfigurationUI
                {
                    ShowStatistics = this.ShowStatistics,
                    SilentMode = this.SilentMode,
                    LogLevel = this.UiLogLevel,
                    ButtonColor = this.UiButtonColor,
                    CustomImagesPath = this.UiCustomImagesPath,
                    JobsHistory = new ConfigurationUIJobsHistory
                    {
                        Count = this.UiJobsHistoryCount,
                        Duration = this.UiJobsHistoryDuration
                    }
                },
                Service = new ConfigurationService
                {
                    DiscoverUri = this.DiscoveryUrl,
                    PrintProcessor = this.PrintProcessor,
                    LogLevel = this.SvcLogLevel,
                    DirectPrintFallback = this.DirectPrintFallback,
                    MonitorUsbPrinters = this.MonitorUsbPrinter,
                    DisableICMP = this.DisableICMP,
                    Timings = new ConfigurationServiceTimings
                    {
                        Configuration = new ConfigurationServiceTimingsConfiguration
                        {
                            Idle = this.TimingConfigurationIdle
                        },

                        Discovery = new ConfigurationServiceTimingsDiscovery
                        {
                            Cooldown = this.TimingDiscoveryCooldown,
                            Idle = this.TimingDiscoveryIdle,
                            SearchingCooldown = this.TimingDiscoverySearchingCooldown,
                            SearchingCooldownExtended = this.TimingDiscoverySearchingCooldownExtended,
                            TracerouteTimeout = this.TimingDiscoveryTracerouteTimeout
                        },

                        SessionMonitor = new ConfigurationServiceTimingsSessionMonitor
                        {
                            Idle = this.TimingSessionMonitorIdle
                        },

                        PrinterConfiguration = new ConfigurationServiceTimingsPrinterConfiguration
                        {
                            ErrorCooldown = this.TimingPrinterConfigurationErrorCooldown
                        },

                        PrinterManager = new ConfigurationServiceTimingsPrinterManager
                        {
                            Idle = this.TimingPrinterManagerIdle,
                            ErrorCooldown = this.TimingPrinterManagerErrorCooldown,
                            Check = this.TimingPrinterManagerCheck
                        },

                        SpoolerMonitor = new ConfigurationServiceTimingsSpoolerMonitor
                        {
                            Idle = this.TimingSpoolerMonitorIdle,
                            Snapshot = this.TimingSpoolerMonitorSnapshot,
                            Wait = this.TimingSpoolerMonitorWait
                        },

                        Driver = new ConfigurationServiceTimingsDriver
                        {
                            ErrorCooldown = this.TimingDriverErrorCooldown
                        },

                        Janitor = new ConfigurationServiceTimingsJanitor
                        {
                            Idle = this.TimingJanitorIdle,
                            SpoolRetention = this.TimingJanitorSpoolRetention
                        },

                        Job = new ConfigurationServiceTimingsJob
                        {
                            AutoRedirect = this.TimingJobAutoRedirect
                        },

                        JobManager = new ConfigurationServiceTimingsJobManager
                        {
                            Idle = this.TimingJobManagerIdle,
                            HistoryRetention = this.TimingJobManagerHistoryRetention,
                            MinRetry = this.TimingJobManagerMinRetry,
                            MaxRetry = this.TimingJobManagerMaxRetry,
                            ServersUnreachableNotification = this.TimingJobManagerServersUnreachableNotification,
                        },

                        JobRecordManager = new ConfigurationServiceTimingsJobRecordManager
                        {
                            SendingCooldown = this.TimingJobRecordManagerSendingCooldown,
                        },

                        Port = new ConfigurationServiceTimingsPort
                        {
                            ErrorCooldown = this.TimingPortErrorCooldown,
                            SpoolerWait = this.TimingPortSpoolerWait
                        },

                        PrintServer = new ConfigurationServiceTimingsPrintServer
                        {
                            Cooldown = this.TimingPrintServerCooldown,
                            TracerouteTimeout = this.TimingPrintServerTracerouteTimeout,
                            IdleStep = this.TimingPrintServerIdleStep,
                            MaxIdle = this.TimingPrintServerMaxIdle,
                            MaxCooldown = this.TimingPrintServerMaxCooldown
                        },

                        Printer = new ConfigurationServiceTimingsPrinter
                        {
                            Configuration = this.TimingPrinterConfiguration,
                            ErrorCooldown = this.TimingPrinterErrorCooldown,
                            Idle = this.TimingPrinterIdle
                        },

                        TimeKeeper = new ConfigurationServiceTimingsTimeKeeper
                        {
                            DriftThreshold = this.TimingTimeKeeperDriftThreshold,
                            Idle = this.TimingTimeKeeperIdle
                        },

                        User = new ConfigurationServiceTimingsUser
                        {
                            Cooldown = this.TimingUserCooldown,
                            Idle = this.TimingUserIdle,
                            Map = this.TimingUserMap,
                            Registry = this.TimingUserRegistry,
                            Unauthorized = this.TimingUserUnauthorized
                        }
                    }
                },
                PortMonitor = new ConfigurationPortMonitor
                {
                    Name = this.PortName,
                    Description = this.PortDescription,
                    HttpClient = new ConfigurationPortMonitorHttpClient
                    {
                        Hostname = this.PMHttpClientHostName,
                        Port = this.PMHttpClientPort.ToString(),
                        Scheme = this.PMHttpClientScheme,
                        KeepAlive = this.PMHttpClientKeepAlive,
                        VerifyCertificate = this.PMHttpClientVerifyCertificate
                    },
                    Logger = new ConfigurationPortMonitorLogger
                    {
                        Level = this.PMLoggerLevel,
                        SizeLimit = this.PMLoggerSizeLimit,
                        AutoFlush = this.PMLoggerAutoFlush,
                        Path = this.PMLoggerPath
                    }
                },
                SpoolRetention = new ConfigurationSpoolRetention
                {
                    Enabled = SpoolRetentionEnabled,
                    Count = SpoolRetentionCount,
                    Size = SpoolRetentionSize,
                    Duration = SpoolRetentionDuration
                }
            };
        }
    }
}
