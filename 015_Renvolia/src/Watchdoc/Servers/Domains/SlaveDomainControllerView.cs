/*
 * Models, on a slave server, the domain the server belongs to, keeping all of its state in the
 * config subtree at "domains/domain": domain metadata, certificates, the one master, the local
 * slave and the other slaves from the domain map. Init reads domain-info, builds a MasterView from
 * slave/master, attaches a proxy from ProxyFactory or from the master URI scheme, loads the other
 * slaves from slave/map, and may ask the master for a print API key; GetDomainInfos throws until
 * Init completes. LoadSlaves reads LocalSlave.Id whenever the map lists a slave with an id, so
 * SetLocalSlave is needed before Init or UpdateDomainMap. UpdateDomainMap replaces the stored map,
 * then refreshes the master descriptor and rebuilds the slave list. The membership methods move a
 * joining server from Candidate/JoinRequested through JoinPending to Member/None, and every state
 * is persisted in the config.
 */
namespace Renvolia.Watchdoc.Servers.Domains
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Security.Principal;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Spooling;
	using Renvolia.Data;
	using Renvolia.Security;
	using Renvolia.Security.Certificates;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Web.Soap;
	using Renvolia.Watchdoc.Archiving;
	using Renvolia.Watchdoc.Monitoring;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Reporting;
	using Renvolia.Watchdoc.Tags;
	using Renvolia.Memory;
	using Renvolia.Networking.Snmp;
	using Renvolia.Threading.Scheduling;
	using System.Security.Policy;
	using System.Net.NetworkInformation;
	using System.Threading.Channels;
	using Renvolia.Watchdoc.Licensing;
	using System.Security.AccessControl;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Servers.Proxies;
	using Renvolia.Watchdoc.SpoolMonitor;

	/// <summary>
	/// Slave-side domain controller view. It is not authoritative, and it knows exactly one master,
	/// which it reaches through an IDomainMasterProxy.
	/// </summary>
	[DebuggerDisplay("Id={Id}, XPath={ConfigDomain.XPath}")]
	[PublicAPI]
	public sealed class SlaveDomainControllerView : IDomainControllerView, IDisposable
	{
		/// <summary>
		/// Shared by the constructor and InitializeSlaveDomain, so the static setup writes the same
		/// subtree that a later instance reads.
		/// </summary>
		internal const string DefaultDomainConfigXPath = "domains/domain";

		/// <summary>
		/// Every XPath in this class is relative to this node, including the public-certs,
		/// domain-info and slave sections.
		/// </summary>
		internal ConfigNode ConfigDomain;

		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "SlaveDomainControllerView");

		/// <summary>
		/// The default returns null, so Init falls back to choosing a proxy from the master URI
		/// scheme unless a caller installs a factory.
		/// </summary>
		public Func<SlaveDomainControllerView, IDomainMasterProxy> ProxyFactory { get; set; } = view => null!;

		public SlaveDomainControllerView(WatchdocContext context)
		{
			// Only the config node is resolved here. Nothing is parsed until Load or Init runs.
			this.ConfigDomain = context.GetConfigNode(DefaultDomainConfigXPath, true)!;
		}

		/// <summary>
		/// Has the configuration been successfully imported ?
		/// </summary>
		private bool m_ready;

		/// <summary>
		/// Stays null until Init or UpdateDomainInfo runs, so Id, Guid, Name and Description throw
		/// a NullReferenceException before then.
		/// </summary>
		private DomainGroupMetadata m_domainInfo = null!;

		/// <summary>
		/// Primary domain controller instance
		/// </summary>
		private MasterView? m_master;

		/// <summary>
		/// Local slave instance
		/// </summary>
		private SlaveServer? m_localSlave;

		/// <summary>
		/// List of other slaves in the domain
		/// </summary>
		private Dictionary<string, OtherSlaveView> m_otherSlaves = null!;

		/// <summary>
		/// Filled lazily by PublicKey from the domain certificate and released by Dispose.
		/// </summary>
		private RSA? m_publicKey;

		public string Id => m_domainInfo.Id;

		public string Guid => m_domainInfo.ItemGUID;

		public string? Name => m_domainInfo.Name;

		public string? Description => m_domainInfo.Description;

		public bool IsAuthoritative => false;

		public void SetLocalSlave(SlaveServer server)
		{
			Contract.NotNull(server);
			// Refuses any other server type, so LocalSlave and the slave lookups only ever hold a
			// Slave-typed member.
			if (server.Type != WatchdocServerType.Slave)
			{
				throw new InvalidOperationException("Local slave must be of type 'Slave'");
			}

			m_localSlave = server;
		}

		public X509Certificate2 GetDomainCertificate()
		{
			// Reads the base64 domain certificate from public-certs. Both a missing value and an
			// empty value throw, and malformed base64 makes Convert.FromBase64String throw a
			// FormatException.
			string base64 = this.ConfigDomain.GetString("public-certs/domain-certificate", null);
			if (string.IsNullOrEmpty(base64)) throw new InvalidOperationException("Domain public key is missing...");

			byte[]? otp = Convert.FromBase64String(base64);
			if (otp is null || otp.Length == 0)
			{
				throw new InvalidOperationException("Domain certificate not found in server group metadata");
			}
			return new X509Certificate2(otp);
		}

		public DomainGroupMetadata GetDomainInfos()
		{
			// The flag is set only as the last step of Init and is cleared by Shutdown.
			if (!m_ready)
			{
				throw new InvalidOperationException("Object is not ready to process this operation");
			}
			return m_domainInfo;
		}

		/// <summary>
		/// Tries the master first and then the local slave. Other slaves from the domain map are
		/// not searched, so their ids return null here.
		/// </summary>
		public IDomainMemberView? this[string id] => GetMasterById(id) ?? (IDomainMemberView?) GetSlaveById(id);

		IDomainMemberView? IDomainControllerView.GetById(string id) => this[id];

		/// <summary>
		/// Same order as the indexer, matched by GUID instead of id.
		/// </summary>
		IDomainMemberView? IDomainControllerView.GetByGuid(string guid) => GetMasterByGuid(guid) ?? (IDomainMemberView?) GetSlaveByGuid(guid);

		public IDomainMasterView? GetMasterById(string id)
		{
			return m_master is not null && m_master.Id == id ? m_master : null;
		}

		public IDomainMasterView? GetMasterByGuid(string guid)
		{
			return m_master is not null && m_master.Guid == guid ? m_master : null;
		}

		public IDomainSlaveView? GetSlaveById(string id)
		{
			// Only the local slave is matched; entries in m_otherSlaves are never returned here.
			return m_localSlave != null && m_localSlave.Id == id ? m_localSlave : null;
		}

		public IDomainSlaveView? GetSlaveByGuid(string guid)
		{
			// The null-conditional makes a null local slave compare its GUID as null, so a null
			// guid argument would match a null m_localSlave, but the conditional then still
			// returns m_localSlave, which is null.
			return m_localSlave?.Guid == guid ? m_localSlave : null;
		}

		/// <summary>
		/// Counts the master as always present, adds 1 for the local slave and adds the other
		/// slaves. For example, a local slave plus 3 other slaves gives 1 + 1 + 3 = 5. Members uses
		/// this value as its list capacity.
		/// </summary>
		public int MemberCount => (m_localSlave is not null ? 2 : 1) + m_otherSlaves.Count;

		public bool HasSlaves => m_localSlave is not null || m_otherSlaves.Count > 0;

		public string PrimaryMasterId => m_domainInfo.PrimaryServer;

		public IDomainMasterView? PrimaryMaster => m_master;

		/// <summary>
		/// Extracts the RSA key from the domain certificate on first read and caches it.
		/// GetDomainCertificate throws if the certificate is missing.
		/// </summary>
		public RSA? PublicKey => m_publicKey ??= CertificateHelper.GetPublicKey(GetDomainCertificate());

		public SlaveServer? LocalSlave => m_localSlave;

		public IDomainMemberView? LocalMember => m_localSlave;

		/// <summary>
		/// Always a one-element list holding the master, which is null before Init or after
		/// Shutdown.
		/// </summary>
		public IReadOnlyList<IDomainMasterView> Masters => [ m_master! ];

		public IReadOnlyList<IDomainSlaveView> Slaves
		{
			get
			{
				// For example, no local slave and 2 other slaves gives a count of 2. When both are
				// absent, an empty list is returned without allocating.
				int slaveCount = (m_localSlave is not null ? 1 : 0) + m_otherSlaves.Count;
				if (slaveCount == 0) return [ ];
				var slaves = new List<IDomainSlaveView>(slaveCount);
				if (m_localSlave is not null) slaves.Add(m_localSlave);
				slaves.AddRange(m_otherSlaves.Values);
				return slaves;
			}
		}

		public IReadOnlyList<IDomainMemberView> Members
		{
			get
			{
				// Order is the master, then the local slave, then the other slaves in dictionary
				// enumeration order. A new list is built on every read.
				var members = new List<IDomainMemberView>(this.MemberCount) { m_master! };
				if (m_localSlave is not null) members.Add(m_localSlave);
				members.AddRange(m_otherSlaves.Values);
				return members;
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "AccessToModifiedClosure")]
		public IEnumerable<IServerView> FindMembers(bool includeLocal, bool includeMaster, bool includeCandidates, Func<IServerView, bool>? predicate)
		{
			// Iterates a fresh Members snapshot lazily. The master and the other-slave views
			// report fixed Primary and Member states and IsLocal false, so the candidate and local
			// filters can only drop the local slave. An Unknown state is treated the same as
			// Candidate.
			foreach (var member in this.Members)
			{
				if (!includeLocal && member.IsLocal) continue;
				if (!includeMaster && member.Type == WatchdocServerType.Master) continue;
				if (!includeCandidates && (member.MembershipState == DomainMembershipState.Candidate || member.MembershipState == DomainMembershipState.Unknown)) continue;
				if (predicate is null || predicate(member)) yield return member;
			}
		}

		/// <summary>
		/// Etag of the stored map, or null when no map has been stored. Callers can compare it
		/// before fetching a new map.
		/// </summary>
		public string? DomainMapEtag => this.ConfigDomain.GetString("slave/map/@etag", null);

		public void UpdateDomainMap(string xml)
		{
			// validate XML
			var map = new XmlDocument();
			// LoadXml throws on malformed XML before anything in the config is touched, so a bad
			// map leaves the stored map intact.
			map.LoadXml(xml);
			if (map.DocumentElement?.Name != "map") throw new InvalidOperationException("The domain map does not seem to be valid!");

			string? etag = KTL.GetAttribute(map.DocumentElement, "etag", null);

			// Only the children of the received root are copied in; the root's etag is re-applied
			// as an attribute, along with local and UTC timestamps.
			var node = this.ConfigDomain.GetOrCreateNode("slave/map");
			// update map in watchdoc.config
			node.InnerXml = map.DocumentElement!.InnerXml;
			// mark the "last updated"
			KTL.SetAttribute(node, "etag", etag);
			KTL.SetAttribute(node, "updated", DateTime.Now);
			KTL.SetAttribute(node, "updated-utc", DateTime.UtcNow);
			// then reload the lis of slaves
			UpdateMasterDescriptor();
			// UpdateMasterDescriptor dereferences m_master when the map names the primary master,
			// so this method needs a prior Init. LoadSlaves then rebuilds the other-slave
			// dictionary from the new map.
			LoadSlaves();

			// The config changes are only scheduled for saving, not written immediately.
			Config.SaveLater();
		}

		/// <summary>
		/// There is a single master, so the callback runs at most once.
		/// </summary>
		public void ForEachMasters(Action<IDomainMasterView> callback, IDomainMasterView? except = null)
		{
			if (m_master is not null && !ReferenceEquals(m_master, except))
			{
				callback(m_master);
			}
		}

		/// <summary>
		/// Only the local slave is visited; the other slaves from the domain map are not passed to
		/// the callback.
		/// </summary>
		public void ForEachSlaves(Action<IDomainSlaveView> callback, IDomainSlaveView? except = null)
		{
			if (m_localSlave is not null && !ReferenceEquals(m_localSlave, except))
			{
				callback(m_localSlave);
			}
		}

		/// <summary>
		/// Visits the master and then the local slave. The other slaves are not included, unlike
		/// Members.
		/// </summary>
		public void ForEachMembers(Action<IDomainMemberView> callback, IDomainMemberView? except = null)
		{
			if (m_master is not null && !ReferenceEquals(m_master, except))
			{
				callback(m_master);
			}

			if (m_localSlave is not null && !ReferenceEquals(m_localSlave, except))
			{
				callback(m_localSlave);
			}
		}

		public void Load()
		{
			// Makes repeated calls cheap. After Shutdown clears m_ready, the next Load runs Init
			// again.
			if (m_ready) return;
			Init();
		}

		/// <summary>
		/// Reload only the domain metadata 'domain-info' fragment
		/// </summary>
		public void UpdateDomainInfo()
		{
			// Interlocked.Exchange swaps the reference atomically, so concurrent readers of Id or
			// Name see either the old metadata object or the new one.
			var domainInfo = DomainGroupMetadata.FromConfig(this.ConfigDomain.SelectSingleNode("domain-info"));
			System.Threading.Interlocked.Exchange(ref m_domainInfo, domainInfo);
		}

		internal void Init()
		{
			// Cleared first so that if any step below throws, the view stays not ready and
			// GetDomainInfos keeps refusing.
			m_ready = false;

			// retrieve metadata 'domain-info'
			m_domainInfo = DomainGroupMetadata.FromConfig(this.ConfigDomain.SelectSingleNode("domain-info"));

			// A salt found under this domain's domain-info entry is moved to public-certs and
			// removed from its old place. After one pass this lookup returns empty.
			string? printApiSalt = this.ConfigDomain.GetString("domain-info[@id=\"" + m_domainInfo.Id + "\"]/printApi-salt");
			if (!string.IsNullOrEmpty(printApiSalt))
			{ // HACKHACK: before version 5.6.2, this value was under /domain-info. it needs to be moved down to /public-certs
				this.ConfigDomain.SetString("public-certs/printApi-salt", printApiSalt);
				this.ConfigDomain.RemoveNode("domain-info[@id=\"" + this.Id + "\"]/printApi-salt");
			}

			// Same relocation for the domain certificate, which GetDomainCertificate reads only
			// from public-certs.
			string? domainCert = this.ConfigDomain.GetString("domain-info[@id=\"" + m_domainInfo.Id + "\"]/domain-certificate");
			if (!string.IsNullOrEmpty(domainCert))
			{ // HACKHACK: before version 5.6.2, this value was under /domain-info. it needs to be moved down to /public-certs
				this.ConfigDomain.SetString("public-certs/domain-certificate", domainCert);
				this.ConfigDomain.RemoveNode("domain-info[@id=\"" + this.Id + "\"]/domain-certificate");
			}

			// retrieve 'slave/master'
			var masterId = this.ConfigDomain.GetString("slave/master/@id");
			// A missing master id aborts Init. The id is checked by KTL.CheckIsValidXmlId before
			// it is embedded in the XPath predicate below.
			if (masterId is null)
			{
				throw new InvalidOperationException("Invalid master configuration node 'slave/master/@id' not found or empty!");
			}
			KTL.CheckIsValidXmlId(masterId, null);

			var master = new MasterView(this, masterId, this.ConfigDomain.GetConfigNode("slave/master[@id=\"" + masterId + "\"]")!);

			// load the right proxy
			var proxy = this.ProxyFactory?.Invoke(this);
			// When no factory supplies a proxy, the scheme decides: http and https use the HTTP
			// proxy bound to the local slave, dummy uses the in-process DummyServerNetwork, and a
			// null or other scheme throws.
			if (proxy is null)
			{
				switch (master.Uri?.Scheme)
				{
					case "http":
					case "https":
					{
						proxy = new WatchdocMasterHttpProxy(master, m_localSlave!);
						break;
					}
					case "dummy":
					{
						// If the dummy network holds a single-server proxy under this URI, the
						// server is re-declared with the master's type, and the proxy is then
						// fetched again and cast to a master proxy.
						var existingProxy = DummyServerNetwork.GetServerProxyByUri(master.Uri!.ToString());
						if (existingProxy is ISingleServerProxy)
						{
							DummyServerNetwork.RemoveServer(master.Id);
							DummyServerNetwork.DeclareServer(master.Id, master.Type);
						}
						proxy = (IDomainMasterProxy)DummyServerNetwork.GetServerProxyByUri(master.Uri!.ToString())!;
						break;
					}
					case null:
					{
						throw new NotSupportedException("Missing URI for Master '" + master.Id + "'");
					}
					default:
					{
						throw new NotSupportedException($"Unsupported protocol for Master '{master.Id}' at URI '{master.Uri}'");
					}
				}
			}

			// The proxy is attached before the master is published in m_master, so callers never
			// see a master without one.
			master.SetProxy(proxy);
			m_master = master;

			// Rebuilt after the master is set. The local slave is excluded by id.
			LoadSlaves();

			// do we need a printApiKey?
			if (!HasPrintApiKey())
			{ // we need one!
				// Only a slave asks the master, passing its id, the domain GUID and its message
				// signer. ImportPrintApiKey requires the Member state with no pending operation,
				// so during a join it throws. That exception, like any network failure, is logged
				// as a warning, and Init still completes; a later Init tries again while no key is
				// stored.
				if (LocalSlave is not null)
				{ // we are a slave, ask the master to read our printApiKey
					try
					{
						(string? salt, string? secret)? printApiKey = proxy.RequestPrintApiKey(LocalSlave.Id, Guid, LocalSlave.MessageSigner!);
						// the master our sign our request, and check the signature of his response
						ImportPrintApiKey(printApiKey!.Value);
					}
					catch (Exception e)
					{
						if (Sioux.IsWarning) Sioux.Warning("Could not load printApiKey, exception caught : " + e.Message + ", another retry will be performed at the next retry.");
					}
				}
			}

			// Reached even when the print API key request failed, so readiness does not imply a
			// key is present.
			m_ready = true;
		}

		/// <summary>
		/// Applies the primary master's entry from the domain map to the live MasterView. Each
		/// Update* call also writes the new value into the master's config node.
		/// </summary>
		private void UpdateMasterDescriptor()
		{
			// slave/map/masters/master
			var masterMap = this.ConfigDomain.SelectNodes("slave/map/masters/master");
			foreach (XmlNode node in masterMap)
			{
				string? id = KTL.GetAttribute(node, "id");
				if (string.IsNullOrEmpty(id)) continue; // not needed?
				// Entries for any master other than PrimaryMasterId are skipped, so only one node
				// can affect m_master.
				if (id != this.PrimaryMasterId) continue; // id maybe have changed ?

				bool hasChanged = false;

				// detect protocol version change
				string? version = KTL.GetAttribute(node, "version");
				string? prevVersion = m_master!.Version;
				// A missing attribute leaves the current value alone. Comparison ignores case, so
				// a change only in letter case is not applied.
				if (version != null && !string.Equals(version, prevVersion, StringComparison.OrdinalIgnoreCase))
				{
					hasChanged = true;
					m_master.UpdateVersion(version);
					if (Sioux.IsInfo) Sioux.Info("Master server DNS name has changed from '" + prevVersion + "' to '" + version + "' !");
				}

				// detect dns name change
				string? dns = KTL.GetAttribute(node, "dns");
				string? prevDns = m_master.Dns;
				// Same rule as for the version: absent means unchanged, and the comparison ignores
				// case.
				if (dns != null && !string.Equals(dns, prevDns, StringComparison.OrdinalIgnoreCase))
				{
					hasChanged = true;
					m_master.UpdateDns(dns);
					if (Sioux.IsInfo) Sioux.Info("Master server DNS name has changed from '" + prevDns + "' to '" + dns + "' !");
				}

				// detect dns alias change
				string? dnsAlias = KTL.GetAttribute(node, "dns-alias");
				string? prevDnsAlias = m_master.DnsAlias;
				// Compares against DnsAlias, which falls back to Dns when no alias is stored, so
				// an alias equal to the current DNS name is not written.
				if (dnsAlias != null && !string.Equals(dnsAlias, prevDnsAlias, StringComparison.OrdinalIgnoreCase))
				{
					hasChanged = true;
					m_master.UpdateDnsAlias(dnsAlias);
					if (Sioux.IsInfo) Sioux.Info("Master server DNS Alias has changed from '" + prevDnsAlias + "' to '" + dnsAlias + "' !");
				}

				// detect geosite id change
				string? geoSite = KTL.GetAttribute(node, "geosite-id");
				string? prevGeoSite = m_master.GeoSite;
				// Absent means unchanged, and the comparison ignores case.
				if (geoSite != null && !string.Equals(geoSite, m_master.GeoSite, StringComparison.OrdinalIgnoreCase))
				{
					hasChanged = true;
					m_master.UpdateGeoSite(geoSite);
					if (Sioux.IsInfo) Sioux.Info("Master server GeoSite has changed from '" + prevGeoSite + "' to '" + geoSite + "' !");
				}

				// detect public-address change
				string? publicAddress = KTL.GetAttribute(node, "public-address");
				string? prevPublicAddress = m_master.PublicAddress;
				// Unlike the fields above, the public address is compared with ordinal,
				// case-sensitive equality.
				if (publicAddress != null && publicAddress != prevPublicAddress)
				{
					hasChanged = true;
					m_master.UpdatePublicAddress(publicAddress);
					if (Sioux.IsInfo) Sioux.Info("Master server Public Address has changed from '" + prevPublicAddress + "' to '" + publicAddress + "' !");
				}

				// detect tags change
				string? tags = KTL.GetAttribute(node, "tags");
				if (tags is not null)
				{
					string[] array = TagEvaluator.ParseTags(tags);
					// SetEquals ignores order and duplicates, so a reordered tag list counts as
					// unchanged.
					if (!m_master.Tags.SetEquals(array))
					{
						hasChanged = true;
						string oldTags = TagEvaluator.CombineTags(m_master.Tags, true);
						m_master.UpdateTags(array);
						if (Sioux.IsInfo) Sioux.Info("Master server Tags has changed from '" + oldTags + "' to '" + tags + "' !");
					}
				}
			}
		}

		private void LoadSlaves()
		{
			// Built in a local dictionary and assigned only at the end, so readers never see a
			// half-filled slave list. Ordinal keys make ids case-sensitive.
			var slaves = new Dictionary<string, OtherSlaveView>(StringComparer.Ordinal);

			// slave/map/slaves/slave
			var xmlSlaves = this.ConfigDomain.SelectNodes("slave/map/slaves/slave");
			foreach (XmlNode node in xmlSlaves!)
			{
				string? id = KTL.GetAttribute(node, "id");
				if (string.IsNullOrEmpty(id)) continue;

				// ignore self
				if (id == this.LocalSlave!.Id) continue;

				// For a duplicate id the first entry is kept. Later ones are reported through
				// Sioux.Fatal, and loading continues.
				if (slaves.ContainsKey(id))
				{
					Sioux.Fatal($"There is already one instance of Slave Server '{id}' defined! Please ensure that there are no duplicate entries under 'slave/map/slaves/slave'.");
				}
				else
				{
					// Each view reads its attributes from the map entry whose @id equals this id.
					var slave = new OtherSlaveView(this, id, this.ConfigDomain.GetConfigNode("slave/map/slaves/slave[@id=\"" + id + "\"]")!);
					slaves[id] = slave;
				}
			}

			m_otherSlaves = slaves;
		}

		/// <summary>
		/// Stops all proxies and unload all server configurations objects.
		/// </summary>
		internal void Shutdown()
		{
			// After this, GetDomainInfos throws, Masters holds null, and the next Load reruns
			// Init.
			m_ready = false;

			// close the master proxy
			m_master = null; //HACKHACK

			// close the slave proxies
			m_localSlave = null; //HACKHACK
		}

		public X509Certificate2? LoadServerCertificate()
		{
			// Returns null when no server certificate has been imported. Otherwise the stored
			// PKCS#12 blob is opened with the same password that ImportSlaveCredentials used to
			// re-encrypt it.
			string? certBase64 = this.ConfigDomain.GetString("slave/secrets/server-certificate");
			if (string.IsNullOrEmpty(certBase64)) return null;
			byte[] keyBlob = Convert.FromBase64String(certBase64);

			// HACKHACK: we assume no password (or a hardcoded password)
			return CertificateHelper.ExtractFromP12(keyBlob, "<P12_PASSWORD>", out _, out _);
		}

		/// <summary>
		/// Opens the same blob as LoadServerCertificate but returns only the extracted private key.
		/// </summary>
		public AsymmetricAlgorithm? LoadServerPrivateKey()
		{
			string? certBase64 = this.ConfigDomain.GetString("slave/secrets/server-certificate");
			if (string.IsNullOrEmpty(certBase64)) return null;
			byte[] keyBlob = Convert.FromBase64String(certBase64);

			// HACKHACK: we assume no password (or a hardcoded password)
			var keyPair = CertificateHelper.ExtractFromP12(keyBlob, "<P12_PASSWORD>", out var key, out _);
			return key;
		}

		#region Membership state..

		/// <summary>
		/// Read from the config on every access, defaulting to Unknown when nothing is stored.
		/// </summary>
		private DomainMembershipState LocalMembershipState => this.ConfigDomain.GetEnum("slave/membership/state", DomainMembershipState.Unknown);

		/// <summary>
		/// Read from the config on every access, defaulting to None.
		/// </summary>
		private DomainMembershipOperation LocalMembershipOperation => this.ConfigDomain.GetEnum("slave/membership/operation", DomainMembershipOperation.None);

		private void UpdateLocalMembership(DomainMembershipState state, DomainMembershipOperation operation)
		{
			// Unknown is never written here, so passing Unknown keeps the stored state while the
			// operation is still updated.
			if (state != DomainMembershipState.Unknown) this.ConfigDomain.SetEnum("slave/membership/state", state);
			this.ConfigDomain.SetEnum("slave/membership/operation", operation);
		}

		#endregion

		/// <summary>
		/// Second step of a join, after InitializeSlaveDomain set Candidate/JoinRequested. The
		/// received PKCS#12 is opened with the caller's password, re-encrypted with the class's
		/// fixed password and stored, and the state moves to JoinPending.
		/// </summary>
		public void ImportSlaveCredentials(byte[] credentials, string password)
		{
			Contract.NotNull(credentials);
			Contract.NotNullOrEmpty(password);

			if (this.LocalMembershipState != DomainMembershipState.Candidate)
				throw new InvalidOperationException("This server is not in the correct state to be able to join a domain");
			if (this.LocalMembershipOperation != DomainMembershipOperation.JoinRequested)
				throw new InvalidOperationException("This slave server is not in the correct state to perform this action");

			// try to open the .p12 certificate
			var p12 = CertificateHelper.LoadP12(credentials, password);
			// re-export with our known password..
			// this mean that to start the slave server, the user will not have to enter the certificate's password
			byte[] blob = CertificateHelper.ResignP12(p12, "<P12_PASSWORD>");

			// Stored where LoadServerCertificate and LoadServerPrivateKey read it.
			this.ConfigDomain.SetString("slave/secrets/server-certificate", Convert.ToBase64String(blob));
			UpdateLocalMembership(DomainMembershipState.Candidate, DomainMembershipOperation.JoinPending);
		}

		/// <summary>
		/// Accepted only once the server is a Member with no pending operation. The salt is stored
		/// under public-certs and the secret under slave/secrets, which are the two values
		/// HasPrintApiKey checks.
		/// </summary>
		public void ImportPrintApiKey((string? salt, string? secret) key)
		{
			Contract.NotNullOrEmpty(key.salt);
			Contract.NotNullOrEmpty(key.secret);

			if (this.LocalMembershipState != DomainMembershipState.Member)
				throw new InvalidOperationException("This server is not in the correct state to be able to join a domain");
			if (this.LocalMembershipOperation != DomainMembershipOperation.None)
				throw new InvalidOperationException("This slave server is not in the correct state to perform this action");

			this.ConfigDomain.SetString("public-certs/printApi-salt", key.salt);
			this.ConfigDomain.SetString("slave/secrets/printApi-certificate", key.secret);
		}

		/// <summary>
		/// True only when both the salt and the secret are non-empty. A stored salt alone is not
		/// enough.
		/// </summary>
		public bool HasPrintApiKey()
		{
			var salt = this.ConfigDomain.GetString("public-certs/printApi-salt");
			var cert = this.ConfigDomain.GetString("slave/secrets/printApi-certificate");
			return !string.IsNullOrEmpty(salt) && !string.IsNullOrEmpty(cert);
		}

		/// <summary>
		/// Final join step: from Candidate/JoinPending to Member/None.
		/// </summary>
		public void CompleteJoiningDomain()
		{
			if (this.LocalMembershipState != DomainMembershipState.Candidate)
				throw new InvalidOperationException("This server is not in the correct state to be able to join a domain");
			if (this.LocalMembershipOperation != DomainMembershipOperation.JoinPending)
				throw new InvalidOperationException("This slave server is not in the correct state to perform this action");

			UpdateLocalMembership(DomainMembershipState.Member, DomainMembershipOperation.None);
		}

		/// <summary>
		/// Allowed from any operation while the state is Candidate.
		/// </summary>
		public void CancelJoiningDomain(bool wasDenied)
		{
			if (this.LocalMembershipState != DomainMembershipState.Candidate)
				throw new InvalidOperationException("This server is not in the correct state to be able to join a domain");

			// The state is written directly because UpdateLocalMembership skips writing Unknown.
			// The next call then records only JoinDenied or JoinCanceled.
			this.ConfigDomain.SetEnum("slave/membership/state", DomainMembershipState.Unknown);
			UpdateLocalMembership(DomainMembershipState.Unknown, wasDenied ? DomainMembershipOperation.JoinDenied : DomainMembershipOperation.JoinCanceled);
		}

		/// <summary>
		/// Writes the config for a new join before any view exists: domain-info, a
		/// Candidate/JoinRequested membership, the master descriptor and the public certificates. A
		/// later Init reads exactly these paths.
		/// </summary>
		public static void InitializeSlaveDomain(SingleServer localServer, DomainGroupMetadata domain, ServerDescriptor primaryServer, Uri primaryServerUri, ServerSynchMode synchMode, string printApiSalt, string domainCert)
		{
			Contract.NotNull(localServer);
			Contract.NotNull(domain);
			Contract.NotNull(primaryServer);
			Contract.NotNull(primaryServerUri);
			// The descriptor must be the domain's primary server, and its own record of the domain
			// must match the domain by both id and GUID.
			if (primaryServer.Id != domain.PrimaryServer)
			{ // descriptor is for another server !
				throw new InvalidOperationException("The master server (" + primaryServer.Id + ") is not the primary controller (" + domain.PrimaryServer + ") of the domain (" + domain.Id + ")");
			}

			// ensure that the primary server has the passed domain descriptor
			var dmp = primaryServer.GetDomainById(domain.Id);
			if (dmp == null) throw new ArgumentException("The primary server does not appear to be in the specified domain (Id mismatch)", nameof(primaryServer));
			if (dmp.Guid != domain.ItemGUID) throw new ArgumentException("The primary server does not appear to be in the specified domain (GUID mismatch)", nameof(primaryServer));

			var configDomain = localServer.Context.GetConfigNode(DefaultDomainConfigXPath, true)!;
			// Existing domain metadata is logged and removed rather than merged, so fields from
			// the old domain do not survive.
			if (configDomain.NodeExists("domain-info"))
			{
				// this is not a problem as long as the new metadata are not incompatible with the server Guid or Name
				string oldId = configDomain.GetString("domain-info/@id", string.Empty)!;
				string oldName = configDomain.GetString("domain-info/group-name", string.Empty)!;
				Sioux.Warning("Overwriting previous domain metadata " + oldId + " ('" + oldName + "') at " + configDomain.XPath + " with new domain " + domain.Id + " ('" + domain.Name + "').");

				configDomain.RemoveNode("domain-info");
			}

			// first, save the domain-info into watchdoc.server.config, since it will be our only source of truth
			configDomain.CreateNode("domain-info");
			// Metadata is written into a freshly created node, so domain-info holds only the new
			// domain.
			domain.WriteToXml(configDomain.GetConfigNode("domain-info")!);

			// mark us as joining
			configDomain.GetOrCreateNode("slave");
			configDomain.GetOrCreateNode("slave", "membership");
			// These are the state and operation that ImportSlaveCredentials requires.
			configDomain.SetEnum("slave/membership/state", DomainMembershipState.Candidate);
			configDomain.SetEnum("slave/membership/operation", DomainMembershipOperation.JoinRequested);

			// we will need to put our becreds here later (when the primary server has agreed to create a slave for us)
			configDomain.GetOrCreateNode("slave", "secrets");

			// find-out the location of the master server in the domain
			// it should be configured in the domain.Servers property

			configDomain.GetOrCreateNode("slave", "master");
			// The master's id is an attribute, while name, uri, synch-mode and server-certificate
			// are child elements; this is the layout that MasterView.Refresh and ServerCertificate
			// read.
			configDomain.SetString("slave/master/@id", primaryServer.Id);
			configDomain.SetString("slave/master/@guid", primaryServer.Guid);
			configDomain.SetString("slave/master/name", primaryServer.Name);
			configDomain.SetString("slave/master/uri", primaryServerUri.ToString());
			configDomain.SetEnum("slave/master/synch-mode", synchMode);
			// The master certificate is taken from the primary server's record of the domain, not
			// from the primaryServer descriptor itself.
			configDomain.SetString("slave/master/server-certificate", Convert.ToBase64String(dmp.Certificate!));

			configDomain.GetOrCreateNode("slave", "others");

			// Written where GetDomainCertificate and HasPrintApiKey read them.
			configDomain.SetString("public-certs/domain-certificate", domainCert); // the master certificate..
			configDomain.SetString("public-certs/printApi-salt", printApiSalt);
		}

		/// <summary>
		/// Releases the cached domain RSA key and drops the master and local slave references.
		/// </summary>
		public void Dispose()
		{
			m_publicKey?.Dispose();
			m_master = null;
			m_localSlave = null;
			m_publicKey = null;
		}

		/// <summary>
		/// Proxy view of a Master member in the current domain
		/// </summary>
		[DebuggerDisplay("MASTER, Id={Id}, Guid={Guid}, Uri={Uri}")]
		[PublicAPI]
		public sealed class MasterView : IDomainMasterView, IDisposable
		{
			/// <summary>
			/// Owning controller; DomainId and DomainGuid are read through it, so they follow
			/// UpdateDomainInfo.
			/// </summary>
			private readonly SlaveDomainControllerView m_controller;

			/// <summary>
			/// Domain-specific node for this server in the configuration ctx. e.g. "/domains/{uuid}"
			/// </summary>
			private readonly ConfigNode m_config;

			/// <summary>
			/// Null until Init calls SetProxy right after construction, and cleared again by
			/// Dispose.
			/// </summary>
			private IDomainMasterProxy m_proxy = null!;

			private ServerSynchMode m_synchMode;
			/// <summary>
			/// Decoded lazily by ServerCertificate and kept until Dispose.
			/// </summary>
			private X509Certificate2? m_certificate;
			private RSA? m_publicKey;

			public MasterView(SlaveDomainControllerView controller, string id, ConfigNode config)
			{
				Contract.NotNull(controller);
				Contract.NotNull(id);
				Contract.NotNull(config.XPath);

				m_controller = controller;
				this.Id = id;
				m_config = config;
				// Values are read once at construction. Later changes go through the Update*
				// methods, which keep this view and the config node in step.
				Refresh();
			}

			private void Refresh()
			{
				// Master fields are child elements of the node, apart from the @guid attribute,
				// whereas OtherSlaveView reads attributes only.
				this.Guid = m_config.GetString("@guid");
				this.Name = m_config.GetString("name", this.Id);

				string? uri = m_config.GetString("uri", null);
				// An empty or missing uri leaves Uri null, which Init reports as a missing URI.
				this.Uri = !string.IsNullOrEmpty(uri) ? new Uri(uri) : null;

				m_synchMode = m_config.GetEnum("synch-mode", ServerSynchMode.Pull);
				this.Version = m_config.GetString("version", null);
				this.Dns = m_config.GetString("dns", null);
				// Kept separately so that DnsAlias can fall back to Dns when no alias is stored.
				m_dnsAlias = m_config.GetString("dns-alias", null);
				this.PublicAddress = m_config.GetString("public-address", null);

				// An empty stored string gives whatever ParseTags returns for empty input, wrapped
				// in an ordinal set.
				this.Tags = new HashSet<string>(TagEvaluator.ParseTags(m_config.GetString("tags", string.Empty)!), StringComparer.Ordinal);

				this.GeoSite = m_config.GetString("geosite-id", null);
			}

			public IDomainControllerView DomainController => m_controller;

			public string Id { get; }

			public string? Guid { get; private set; }

			public string? Name { get; private set; }

			public Uri? Uri { get; private set; }

			public string? Version { get; private set; }

			public void UpdateVersion(string value)
			{
				// Null, empty or whitespace-only values clear the stored value and the property.
				// Anything else is stored as given.
				if (string.IsNullOrWhiteSpace(value))
				{
					m_config.SetString("version", null);
					this.Version = null;
				}
				else
				{
					m_config.SetString("version", value);
					this.Version = value;
				}
			}

			public string? Dns { get; private set; }

			public void UpdateDns(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					m_config.SetString("dns", null);
					this.Dns = null;
				}
				else
				{
					m_config.SetString("dns", value);
					this.Dns = value;
				}
			}

			private string? m_dnsAlias;
			/// <summary>
			/// Falls back to Dns, so clearing the alias makes DnsAlias report the DNS name.
			/// </summary>
			public string? DnsAlias => m_dnsAlias ?? this.Dns;

			public void UpdateDnsAlias(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					m_config.SetString("dns-alias", null);
					m_dnsAlias = null;
				}
				else
				{
					m_config.SetString("dns-alias", value);
					m_dnsAlias = value;
				}
			}

			public string? PublicAddress { get; private set; }

			public void UpdatePublicAddress(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					m_config.SetString("public-address", null);
					this.PublicAddress = null;
				}
				else
				{
					m_config.SetString("public-address", value);
					this.PublicAddress = value;
				}
			}

			public HashSet<string> Tags { get; private set; }

			public void UpdateTags(IEnumerable<string>? tags)
			{
				// Null or empty input leaves an empty ordinal set and clears the stored tags.
				// Otherwise duplicates collapse in the set, and the combined form is stored.
				var hashSet = tags is not null ? new HashSet<string>(tags, StringComparer.Ordinal) : null;
				if (hashSet is null || hashSet.Count == 0)
				{
					this.Tags = hashSet ?? new HashSet<string>(StringComparer.Ordinal);
					m_config.SetString("tags", null);
				}
				else
				{
					this.Tags = hashSet;
					m_config.SetString("tags", TagEvaluator.CombineTags(hashSet));
				}
			}

			public string? GeoSite { get; private set; }

			public void UpdateGeoSite(string value)
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					m_config.SetString("geosite-id", null);
					this.GeoSite = null;
				}
				else
				{
					m_config.SetString("geosite-id", value);
					this.GeoSite = value;
				}
			}

			public string DomainId => m_controller.Id;

			public string DomainGuid => m_controller.Guid;

			public bool IsAuthoritative => false;

			public bool IsLocal => false;

			public DomainMembershipState MembershipState => DomainMembershipState.Primary;

			public DomainMembershipOperation MembershipOperation => DomainMembershipOperation.None;

			public WatchdocServerType Type => WatchdocServerType.Master;

			public IDomainMasterProxy Proxy => m_proxy;

			internal void SetProxy(IDomainMasterProxy proxy)
			{
				Contract.NotNull(proxy);
				m_proxy = proxy;
			}

			public X509Certificate2? ServerCertificate
			{
				get
				{
					if (m_certificate is null)
					{
						string? data = m_config.GetString("server-certificate");
						if (string.IsNullOrEmpty(data)) return null;
						// Decoded from base64 on first access and cached. A missing value returns
						// null each time without caching.
						m_certificate = new X509Certificate2(Convert.FromBase64String(data));
					}
					return m_certificate;
				}
			}

			/// <summary>
			/// Derived once from ServerCertificate and cached until Dispose.
			/// </summary>
			public RSA? PublicKey => m_publicKey ??= CertificateHelper.GetPublicKey(this.ServerCertificate!);

			public void Dispose()
			{
				// Disposes the proxy and the cached key, then drops all three cached references.
				m_proxy?.Dispose();
				m_publicKey?.Dispose();

				m_proxy = null!;
				m_publicKey = null;
				m_certificate = null;
			}
		}

		/// <summary>
		/// Proxy view of another Slave member in the current domain
		/// </summary>
		[DebuggerDisplay("SLAVE, Id={Id}, Guid={Guid}, Uri={Uri}")]
		[PublicAPI]
		public sealed class OtherSlaveView : IDomainSlaveView
		{
			/// <summary>
			/// Owning controller, used for DomainId and DomainGuid.
			/// </summary>
			private readonly SlaveDomainControllerView m_controller;

			private ConfigNode m_config;

			public OtherSlaveView(SlaveDomainControllerView controller, string id, ConfigNode config)
			{
				Contract.NotNull(controller);
				Contract.NotNull(id);
				Contract.NotNull(config.XPath);

				m_controller = controller;
				this.Id = id;
				m_config = config;
				// Values are read once. The controller replaces these views on each LoadSlaves
				// rather than refreshing them.
				Refresh();
			}

			internal void Refresh()
			{
				this.Guid = m_config.GetString("@guid");
				// Map entries store every field as an attribute. Name defaults to the id when
				// absent.
				this.Name = m_config.GetString("@name", this.Id);
				string? uri = m_config.GetString("@uri");
				this.Uri = !string.IsNullOrEmpty(uri) ? new Uri(uri) : null;
				this.Version = m_config.GetString("@version");
				this.Dns = m_config.GetString("@dns");
				// The alias falls back to the DNS name at load time, so the fallback is fixed
				// until the next Refresh.
				this.DnsAlias = m_config.GetString("@dns-alias", this.Dns);
				this.PublicAddress = m_config.GetString("@public-address");
				this.Tags = new HashSet<string>(TagEvaluator.ParseTags(m_config.GetString("@tags", string.Empty)!), StringComparer.Ordinal);
				this.GeoSite = m_config.GetString("@geosite-id");
			}

			public string Id { get; }
			public string? Guid { get; private set; }
			public string? Name { get; private set; }
			public Uri? Uri { get; private set; }
			public WatchdocServerType Type => WatchdocServerType.Slave;
			public string? Version { get; private set; }
			public string? Dns { get; private set; }
			public string? DnsAlias { get; private set; }
			public string? PublicAddress { get; private set; }
			public string? GeoSite { get; private set; }
			public HashSet<string> Tags { get; private set; }

			public bool IsAuthoritative => false;

			public bool IsLocal => false;

			public DomainMembershipState MembershipState => DomainMembershipState.Member;

			public DomainMembershipOperation MembershipOperation => DomainMembershipOperation.None;

			public string DomainId => m_controller.Id;

			public string DomainGuid => m_controller.Guid;

			public IDomainControllerView DomainController => m_controller;

			/// <summary>
			/// Other slaves expose no certificate, key or proxy, and they always report a Bidi
			/// synch mode.
			/// </summary>
			X509Certificate2? IDomainMemberView.ServerCertificate => null;
			RSA? IDomainMemberView.PublicKey => null;
			ServerSynchMode IDomainSlaveView.SynchMode => ServerSynchMode.Bidi;

			public IDomainSlaveProxy? Proxy => null;

			/// <summary>
			/// Not read from config; other code may set these freely, and they are lost when
			/// LoadSlaves rebuilds the views.
			/// </summary>
			public DateTime LastSeenUtc { get; set; }
			public string? LastAddress { get; set; }
		}

	}

}
