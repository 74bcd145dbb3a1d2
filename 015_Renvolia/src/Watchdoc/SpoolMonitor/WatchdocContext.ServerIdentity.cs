/*
 * Loads and resets the cached configuration nodes of the context, resolves the server's identity
 * (DNS names, public IP, id, name, tags) lazily from the "general" and "server" nodes with host
 * fallbacks, and keeps the printer queue registry with one counter per queue type.
 * SetupInternalConfig must run before the identity properties are read, because they read
 * ConfigGeneral and ConfigServer and keep the first value they compute. Queues are added and
 * removed under the PrinterQueuesLock write lock, while the counters change through Interlocked so
 * readers use Volatile.Read without taking the lock. GetReindexationScope snapshots the indexed
 * attributes of job queues, and of external queues only on a domain master.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Licensing;
using Renvolia.Printing.Ipp;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Tags;
using Renvolia.Web;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{
		#region Watchdoc Server Initialization...

		/// <summary>
		/// Returns a new collection built from Services, so the caller can enumerate or change it
		/// while other threads add or remove services; per MustDisposeResource the caller owns and
		/// disposes it.
		/// </summary>
		[MustDisposeResource, NotNull]
		public Renvolia.Injection.ServiceCollection GetServices()
		{
			// construit une copie de la liste des services pour éviter des problèmes
			// de threading si plusieurs séries d'ajouts/retraits ont lieu en parallèle
			return new Renvolia.Injection.ServiceCollection(Services);
		}

		public void SetupInternalConfig()
		{ // load commonly used config nodes

			// The root is updated first so the nodes fetched below come from the current
			// configuration tree.
			this.ConfigRoot.Update();

			// Every section is requested with createIfMissing set to true, so a section absent
			// from the file is created rather than left unset.
			this.ConfigGeneral = GetConfigNode("general", true);
			this.ConfigWml = GetConfigNode("wml", true);
			this.ConfigServer = GetConfigNode("server", true);
			this.ConfigSecurity = GetConfigNode("security", true);
			this.ConfigSpool = GetConfigNode("spool", true);
			this.ConfigQueues = GetConfigNode("queues", true);
			this.ConfigQueueGroups = GetConfigNode("queue-groups", true);
			this.ConfigJobPools = GetConfigNode("job-pools", true);
			this.ConfigFilters = GetConfigNode("filters", true);
			this.ConfigInstances = GetConfigNode("instances", true);
			this.ConfigFinishingTemplates = GetConfigNode("finishing-templates", true);
			this.ConfigScanDestinations =  GetConfigNode("scan-destinations", true);
			this.ConfigScanPostProcessors =  GetConfigNode("scan-post-processors", true);
			this.ConfigProfiles = GetConfigNode("profiles", true);
			this.ConfigDirectories = GetConfigNode("directories", true);
			this.ConfigDataSources = GetConfigNode("datasources", true);
			this.ConfigCheckout = GetConfigNode("checkout", true);
			this.ConfigPreview = GetConfigNode("preview", true);
			this.ConfigDsp = GetConfigNode("dsp", true);
			this.ConfigHosts = GetConfigNode("hosts", true);
			this.ConfigCertificates = GetConfigNode("certificates", true);
			this.ConfigNetPod = GetConfigNode("netpod", true);
			this.ConfigDoxSpooler = GetConfigNode("renvolia-spooler", true);
			this.ConfigStats = GetConfigNode("stats", true);
			this.ConfigTelemetry = GetConfigNode("telemetry", true);
			this.ConfigNotifications = GetConfigNode("notifications", true);
			this.ConfigCluster = GetConfigNode("cluster", true);
			this.ConfigDomain = GetConfigNode("domains", true);
			this.ConfigPrintClients = GetConfigNode("print-clients", true);
			this.ConfigClientsConfiguration = GetConfigNode("clients-configuration", true);
			this.ConfigGeoSites = GetConfigNode("geosites", true);
			this.ConfigIzly = GetConfigNode("izly", true);
		}

		internal void WipeInternalConfig()
		{
			// Each field gets ConfigNode.Empty instead of null, so the properties that read these
			// nodes still have an object to call into after a wipe.
			this.ConfigGeneral = ConfigNode.Empty;
			this.ConfigWml = ConfigNode.Empty;
			this.ConfigServer = ConfigNode.Empty;
			this.ConfigSecurity = ConfigNode.Empty;
			this.ConfigSpool = ConfigNode.Empty;
			this.ConfigQueues = ConfigNode.Empty;
			this.ConfigQueueGroups = ConfigNode.Empty;
			this.ConfigJobPools = ConfigNode.Empty;
			this.ConfigFilters = ConfigNode.Empty;
			this.ConfigInstances = ConfigNode.Empty;
			this.ConfigScanDestinations = ConfigNode.Empty;
			this.ConfigFinishingTemplates = ConfigNode.Empty;
			this.ConfigScanPostProcessors = ConfigNode.Empty;
			this.ConfigProfiles = ConfigNode.Empty;
			this.ConfigDirectories = ConfigNode.Empty;
			this.ConfigDataSources = ConfigNode.Empty;
			this.ConfigCheckout = ConfigNode.Empty;
			this.ConfigPreview = ConfigNode.Empty;
			this.ConfigDsp = ConfigNode.Empty;
			this.ConfigHosts = ConfigNode.Empty;
			this.ConfigCertificates = ConfigNode.Empty;
			this.ConfigNetPod = ConfigNode.Empty;
			this.ConfigDoxSpooler = ConfigNode.Empty;
			this.ConfigStats = ConfigNode.Empty;
			this.ConfigTelemetry = ConfigNode.Empty;
			this.ConfigNotifications = ConfigNode.Empty;
			this.ConfigCluster = ConfigNode.Empty;
			this.ConfigDomain = ConfigNode.Empty;
			this.ConfigPrintClients = ConfigNode.Empty;
			this.ConfigClientsConfiguration = ConfigNode.Empty;
			this.ConfigGeoSites = ConfigNode.Empty;
			this.ConfigIzly = ConfigNode.Empty;
		}

		[NotNull]
		public ConfigNode GetConfigNode([NotNull] string subPath, bool createIfMissing = true)
		{
			// An empty subPath selects the context's own XPath; otherwise the name is combined
			// under it, e.g. "general" becomes Config.CombinePath(XPath, "general").
			string path;
			if (subPath.Length == 0)
			{
				path = this.XPath;
			}
			else
			{
				path = Config.CombinePath(this.XPath, subPath);
			}

			if (!createIfMissing)
			{
				return Config.GetConfigNode(path);
			}

			return Config.GetOrCreateConfigNode(path);
		}

		/// <summary>
		/// Defaults to true when "first-time" is absent from the general node.
		/// </summary>
		public bool IsFirstTime => this.ConfigGeneral.GetBoolean("first-time", true);

		/// <summary>Print clients release their jobs at once, without waiting for the user at the device ("force-release", off by default)</summary>
		public bool ForceRelease => this.ConfigGeneral.GetBoolean("force-release", false);

		/// <summary>
		/// These caches stay null until first read; the properties below fill them with the "x ??
		/// (x = compute)" pattern, which takes no lock, so concurrent first reads may each compute
		/// and the last write stays.
		/// </summary>
		[CanBeNull]
		private string CachedServerId { get; set; }

		[CanBeNull]
		private string CachedServerName { get; set; }

		[CanBeNull]
		private string CachedServerDns { get; set; }

		[CanBeNull]
		private string CachedServerAliasDns { get; set; }

		[CanBeNull]
		private string CachedServerIP { get; set; }

		[CanBeNull]
		private HashSet<string> CachedServerTags { get; set; }

		/// <summary>
		/// Falls back to the machine's fully qualified DNS name when "server-dns" is not set.
		/// </summary>
		public string ServerDns => this.CachedServerDns ?? (this.CachedServerDns = this.ConfigGeneral.GetString("server-dns", HardwareInfo.GetComputerNameDnsFullyQualified()));

		/// <summary>
		/// Falls back to ServerDns, so reading the alias first also fills the ServerDns cache.
		/// </summary>
		public string ServerAliasDns => this.CachedServerAliasDns ?? (this.CachedServerAliasDns = this.ConfigGeneral.GetString("server-dns-alias", this.ServerDns));

		public HashSet<string> ServerTags => this.CachedServerTags ?? (this.CachedServerTags = ComputeServerTags());

		[NotNull, MethodImpl(MethodImplOptions.NoInlining)]
		private HashSet<string> ComputeServerTags()
		{
			// Tags compare case-insensitively, so "Floor1" and "floor1" are the same entry.
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			var node = this.ConfigGeneral.SelectSingleNode("tags");
			if (node != null)
			{
				var nodes = node.SelectNodes("tag");
				// Old format: space-separated text directly inside <tags> with no <tag> children.
				if (nodes.Count == 0 && !String.IsNullOrWhiteSpace(node.InnerText))
				{ // upgrade old 'tags' format:
					// The rewrite happens once; if "upgraded" is already true, nodes stays empty
					// and no tag from the text is used.
					if (!KTL.GetAttributeBool(node, "upgraded", false))
					{
						string tags = node.InnerText.Trim();
						// Splitting on single spaces yields empty tokens for repeated spaces, e.g.
						// "a  b" gives "a", "", "b"; the blank one is skipped, so two <tag> nodes
						// are added.
						string[] tokens = tags.Split(' ');
						// Clearing InnerXml removes the old text before the <tag> children are
						// appended to the same in-memory node.
						node.InnerXml = "";
						foreach (string tok in tokens)
						{
							if (!String.IsNullOrWhiteSpace(tok))
								KTL.AddNode(node, "tag", tok);
						}
						KTL.SetAttribute(node, "upgraded", true);
						// Re-selecting is needed so the loop below sees the children just created.
						nodes = node.SelectNodes("tag");
					}
				}
				foreach (XmlNode tagNode in nodes)
				{
					string tag = tagNode.InnerText;
					if (String.IsNullOrWhiteSpace(tag)) continue;
					// Each non-blank tag is merged into the set through TagEvaluator.Overlay
					// rather than added as-is.
					TagEvaluator.Overlay(set, tag, null);
				}
			}

			return set;
		}

		[NotNull]
		public string ServerPublicIp => this.CachedServerIP ?? (this.CachedServerIP = ComputeServerIpAddress());

		[NotNull]
		private string ComputeServerIpAddress()
		{
			// Order of resolution: an explicit "server-public-ip", then ServerDns when it is
			// already an IP literal, then a DNS lookup of that host name.
			var ip = this.ConfigGeneral.GetString("server-public-ip", null);
			if(!string.IsNullOrEmpty(ip))
			{
				return ip;
			}

			var hostName = this.ServerDns;
			if (Networking.IPAddressHelpers.IsValidIP(hostName))
			{
				return hostName;
			}

			return Dns.GetHostIp(hostName, false);
		}

		/// <summary>
		/// Id comes from the "id" attribute of the "local" element under the server node, the name
		/// from its "site-name" child; both fall back to the machine name.
		/// </summary>
		public string ServerId => this.CachedServerId ?? (this.CachedServerId = this.ConfigServer.GetString("local/@id", HardwareInfo.MachineName));

		public string ServerName => this.CachedServerName ?? (this.CachedServerName = this.ConfigServer.GetString("local/site-name", HardwareInfo.MachineName));

		public string ServerVersion => AWDSpoolMonitor.ServerVersion;

		public SslProtocols ServerSslProtocols { get; private set; }

		#endregion

		#region Printer Queues...

		/// <summary>Number of Remote queues</summary>
		public int RemoteQueueCount => Volatile.Read(ref m_remoteQueueCount);

		/// <summary>Number of External queues</summary>
		public int ExternalQueueCount => Volatile.Read(ref m_externalQueueCount);

		/// <summary>Number of Job queues</summary>
		public int JobQueueCount => Volatile.Read(ref m_jobQueueCount);

		/// <summary>Number of NetMon queues</summary>
		public int NetMonQueueCount => Volatile.Read(ref m_netMonQueueCount);

		/// <summary>Number of Universal queues</summary>
		public int UniversalQueueCount => Volatile.Read(ref m_universalQueueCount);

		/// <summary>Number of Proxy queues</summary>
		public int ProxyQueueCount => Volatile.Read(ref m_proxyQueueCount);

		/// <summary>Indicates if this server belongs to a cluster spanning multiple servers</summary>
		public bool ClusterEnabled => this.ConfigCluster.Exists && this.ConfigCluster.GetBoolean("enabled", false);

		/// <summary>
		/// Only concrete PrinterQueue instances carry a Context to compare; other IPrinterQueue
		/// implementations pass without a check.
		/// </summary>
		private void EnsureValidContext([NotNull] IPrinterQueue queue)
		{
			if (queue is PrinterQueue pq && !ReferenceEquals(pq.Context, this))
			{
				throw new InvalidOperationException("This queue is for a different " + Oem.Watchdoc.Name + "Context!");
			}
		}

		public void AddPrinterQueue([NotNull] IPrinterQueue queue, bool batched = false)
		{
			Contract.NotNull(queue, nameof(queue));

			EnsureValidContext(queue);

			if (Sioux.IsProfile)
				Sioux.Profile("Loading queue " + queue.Id + " [" + queue.Name + "]");

			// Only the dictionary update runs under the write lock; Reindex runs after the lock is
			// released.
			using (var _ = ThreadMaster.GetWriteLock(this.PrinterQueuesLock))
			{
				AddPrinterQueueInternal_NeedsLocking(queue);
			}

			// With batched set, the caller adds several queues and triggers a single Reindex
			// itself.
			if (!batched)
			{
				Reindex(null);
			}
		}

		private void AddPrinterQueueInternal_NeedsLocking(IPrinterQueue queue)
		{
			// Check some uniqueness on queue id
			if (this.PrinterQueues.TryGetValue(queue.Id, out var existing))
			{
				// A duplicate Id throws before the dictionary or any counter changes, so the first
				// queue loaded keeps the slot.
				throw new InvalidOperationException("Warning! The queue of id " + queue.Id + " ('" + queue.Name + "') already exists! It conflicts with '" + existing.Name + "'. You'll need to edit the config.xml file manually and rename one of the duplicate queues");
			}

			this.PrinterQueues[queue.Id] = queue;

			// Virtual queues and any type not listed here both count in m_jobQueueCount.
			switch (queue.Type)
			{
				case QueueType.Remote:
					Interlocked.Increment(ref m_remoteQueueCount); // 5
					break;

				case QueueType.External:
					Interlocked.Increment(ref m_externalQueueCount); // 6
					break;

				case QueueType.NetMon:
					Interlocked.Increment(ref m_netMonQueueCount); // 3
					break;

				case QueueType.Proxy:
					Interlocked.Increment(ref m_proxyQueueCount); // 9
					break;

				case QueueType.Virtual:
					Interlocked.Increment(ref m_jobQueueCount); // 8
					break;

				case QueueType.Universal:
					Interlocked.Increment(ref m_universalQueueCount); // 11
					break;

				default:
					Interlocked.Increment(ref m_jobQueueCount);
					break;
			}
		}

		#region Index

		public void RemovePrinterQueue([NotNull] IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));

			EnsureValidContext(queue);

			if (Sioux.IsProfile)
				Sioux.Profile("Unloading queue " + queue.Id + " [" + queue.Name + "]");

			// remove any scheduled for that queue
			Scheduler?.Purge(queue);

			// Scheduler.Purge runs before the lock and even when the queue is not registered.
			using (var _ = ThreadMaster.GetWriteLock(this.PrinterQueuesLock))
			{
				// Counters only decrement when an entry was actually removed, so removing an
				// unknown queue leaves them unchanged.
				if (this.PrinterQueues.Remove(queue.Id))
				{
					// This switch must match the one in AddPrinterQueueInternal_NeedsLocking, or
					// the per-type counters drift.
					switch (queue.Type)
					{
						case QueueType.Remote:
							Interlocked.Decrement(ref m_remoteQueueCount); // 5
							break;

						case QueueType.External:
							Interlocked.Decrement(ref m_externalQueueCount); // 6
							break;

						case QueueType.NetMon:
							Interlocked.Decrement(ref m_netMonQueueCount); // 3
							break;

						case QueueType.Proxy:
							Interlocked.Decrement(ref m_proxyQueueCount); // 9
							break;

						case QueueType.Virtual:
							Interlocked.Decrement(ref m_jobQueueCount); // 8
							break;

						case QueueType.Universal:
							Interlocked.Decrement(ref m_universalQueueCount); // 11
							break;

						default:
							Interlocked.Decrement(ref m_jobQueueCount);
							break;
					}
				}
			}
		}

		/// <summary>
		/// With Conditional, calls to this method are dropped at compile time unless FULL_DEBUG is
		/// defined; the body is empty.
		/// </summary>
		[Conditional("FULL_DEBUG")]
		private void DumpIndexToLog(FixedIndex<string, string> index, string label)
		{
		}

		#endregion

		#region Static Index...

		/// <summary>
		/// Get queues to reindex (JobQueues and the relevant Externals to be synchronized).
		/// </summary>
		/// <returns></returns>
		private (List<QueueIndexedAttributes> jobQueues, List<QueueIndexedAttributes>? externalQueues) GetReindexationScope()
		{
			// The list is presized to JobQueueCount and each JobQueue appends one entry, including
			// its job ticket pool only when it has one.
			var jobQueues = this.ForEachQueues<JobQueue, List<QueueIndexedAttributes>>(
				new(this.JobQueueCount),
				(q, s) =>
				{
					s.Add(
						new QueueIndexedAttributes
						{
							Id = q.Id,
							GroupId = q.GroupId,
							GeoSite = q.GeoSiteId,
							Tags = q.Tags,
							JobPool = q.HasJobTicketPool ? q.JobTicketPool : null,
							Sources = q.GetAggregatedRedirectionSourceIds(true),
							Fallbacks = q.GetRedirectionFallbackIds(),
						}
					);
					return s;
				},
				true);

			List<QueueIndexedAttributes>? externalQueues = null;
			// External queues are gathered only when Server is set and is the domain master;
			// otherwise the second element is null and callers must allow for that.
			if (this.Server?.IsDomainMaster ?? false)
			{ // also include any remote pairs (for remote to find local, and local to find remote)
				externalQueues = this.ForEachQueues<ExternalQueue, List<QueueIndexedAttributes>>(
					new(this.ExternalQueueCount),
					(q, s) =>
					{
						// External entries carry no job pool and no fallbacks, only id, group, geo
						// site, tags and redirection sources.
						s.Add(new QueueIndexedAttributes
						{
							Id = q.Id,
							GroupId = q.GroupId,
							GeoSite = q.GeoSiteId,
							Tags = q.Tags,
							JobPool = null,
							Sources = q.GetAggregatedRedirectionSourceIds(true),
							Fallbacks = null,
						});
						return s;
					},
					true);
			}

			return (jobQueues, externalQueues);
		}

		#endregion

		#endregion
	}
}
