// ReSharper disable ClassCanBeSealed.Global

namespace Renvolia.Watchdoc.Servers.Domains
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Collections;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Hashing;
	using Renvolia.Security.Certificates;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Servers.Proxies;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using Renvolia.Watchdoc.Tags;
	using Renvolia.Threading;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Web;
	using Renvolia.Diagnostics;

	/// <summary>Représente la connaissance du contenu d'un domaine par un master qui peut être authoritatif ou non authoritatif.</summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1873:Évitez d'évaluer des arguments de journalisation quand le niveau de journalisation est désactivé", Justification = "<En attente>")]
	[DebuggerDisplay("Id={Id}, XPath={ConfigDomain.XPath}")]
	public sealed partial class MasterDomainControllerView : IDomainControllerView
	{
		internal const string DefaultDomainConfigXPath = "domains/domain";

		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "MasterDomainControllerView");

		private ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
		private ConfigNode ConfigDomain;
		private bool m_ready;

		private DomainGroupMetadata m_domainInfo;

		private IDomainMasterView m_localMaster;
		
		private Dictionary<string, SlaveView> m_slaves = new Dictionary<string, SlaveView>();

		private RSA m_domainPublicKey;

		private ISecretProvider m_secrets;

		public MasterDomainControllerView(WatchdocContext context)
		{
			this.ConfigDomain = context.GetConfigNode(DefaultDomainConfigXPath, createIfMissing: true);
		}

		/// <summary>Instance d'une usine qui sera chargé de créer le "Proxy" pour communiquer avec l'esclave</summary>
		public Func<MasterDomainControllerView, IDomainSlaveProxy> ProxyFactory { get; set; } = (view) => null;

	#region Metadata...

		public string Id => this.m_ready ? this.m_domainInfo.Id : null;

		public string Guid => this.m_ready ? this.m_domainInfo.ItemGUID : null;

		public bool IsAuthoritative => true;

		public string Name => this.m_ready ? this.m_domainInfo.Name : null;

		public string Description => this.m_ready ? this.m_domainInfo.Description : null;

		public string PrimaryMasterId => this.m_ready ? this.m_domainInfo.PrimaryServer : null;

		/// <summary>Specify the local master view whose will use this domain controller</summary>
		/// <exception cref="System.ArgumentException">If the master is not authoritative</exception>
		/// <exception cref="System.ArgumentException">If the master is not of type 'Master'</exception>
		public void SetLocalMaster(IDomainMasterView server)
		{
			Contract.NotNull(server, nameof(server));
			if (server.Type != WatchdocServerType.Master)
			{
				throw new ArgumentException("Local master must be of type 'Master'", nameof(server));
			}
			if (!server.IsAuthoritative)
			{
				throw new ArgumentException("Local master must be authoritative", nameof(server));
			}
			this.m_localMaster = server;
		}

		/// <summary>Retourne les meta-données du domaine</summary>
		public DomainGroupMetadata GetDomainMetadata()
		{
			return this.m_domainInfo.Copy();
		}

		/// <summary>Charge le certificat public du domaine</summary>
		/// <returns>Certificat public utilisé pour vérifier l'identité des serveurs de se domaine</returns>
		public X509Certificate2 GetDomainCertificate()
		{
			string sBase64 = this.ConfigDomain.GetString("public-certs/domain-certificate", null);
			if (string.IsNullOrEmpty(sBase64)) throw new InvalidOperationException("Domain public key is missing...");

			var certData = Convert.FromBase64String(sBase64);
			if (certData == null || certData.Length == 0) throw new InvalidOperationException("Domain certificate not found in server group metadata");

			return new X509Certificate2(certData);
		}

	#endregion

	#region Lookup...

		/// <summary>Get a member of the domain, with its id or guid</summary>
		/// <returns>Member or null if no matching member is found</returns>
		public IDomainMemberView this[string id] => (IDomainMemberView)GetMasterById(id) ?? GetSlaveById(id);

		IDomainMemberView IDomainControllerView.GetById(string id) => this[id];

		IDomainMemberView IDomainControllerView.GetByGuid(string guid) => (IDomainMemberView)GetMasterByGuid(guid) ?? GetSlaveByGuid(guid);

		/// <summary>Get the primary master with the specified id</summary>
		public IDomainMasterView GetMasterById(string id) => this.m_localMaster?.Id == id ? this.m_localMaster : null;

		/// <summary>Get the primary master with the specified id</summary>
		public IDomainMasterView GetMasterByGuid(string guid) => this.m_localMaster?.Guid == guid ? this.m_localMaster : null;

		IDomainSlaveView IDomainControllerView.GetSlaveById(string id) => GetSlaveById(id);

		/// <summary>Get the slave member with the specified id</summary>
		public SlaveView GetSlaveById(string id)
		{
			using (ThreadMaster.GetReadLock(this.m_lock))
			{
				if (this.m_slaves.Count == 0) return null;
				return this.m_slaves.TryGetValue(id, out var slave) ? slave : null;
			}
		}

		IDomainSlaveView IDomainControllerView.GetSlaveByGuid(string guid) => GetSlaveByGuid(guid);

		/// <summary>Get the slave member with the specified guid</summary>
		public SlaveView GetSlaveByGuid(string guid)
		{
			using (ThreadMaster.GetReadLock(this.m_lock))
			{
				if (this.m_slaves.Count == 0) return null;
				return this.m_slaves.Values.FirstEqualOrDefault(srv => srv.Guid, guid);
			}
		}

	#endregion

	#region Membership

		/// <summary>
		/// Always counts the local master as 1, even before SetLocalMaster has run.
		/// </summary>
		public int MemberCount => 1 + this.m_slaves.Count;

		public bool HasSlaves => this.m_slaves.Count > 0;

		public IDomainMasterView PrimaryMaster => this.m_localMaster;

		public IDomainMemberView LocalMember => this.m_localMaster;

		/// <summary>List of known Masters inside this domain</summary>
		public IReadOnlyList<IDomainMasterView> Masters => new[] { this.m_localMaster };

		/// <summary>List of known Slaves inside this domain</summary>
		public IReadOnlyList<IDomainSlaveView> Slaves
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				using (ThreadMaster.GetReadLock(this.m_lock))
				{
					// A copy is returned so callers can enumerate it outside the lock.
					return new List<IDomainSlaveView>(this.m_slaves.Values);
				}
			}
		}

		/// <summary>List of all servers in this domain, including the current server and all masters and slaves.</summary>
		public IReadOnlyList<IDomainMemberView> Members
		{
			get
			{
				Debugger.NotifyOfCrossThreadDependency();
				using (ThreadMaster.GetReadLock(this.m_lock))
				{
					var members = new List<IDomainMemberView>(1 + this.m_slaves.Count);
					members.Add(this.m_localMaster);
					members.AddRange(this.m_slaves.Values);
					return members;
				}
			}
		}

		/// <summary>Returns a list of all servers in this domain that match a set of criterias</summary>
		/// <param name="includeLocal">If false, local server will be ignored. If true, local server will be returned if it matches the rest of the criterias</param>
		/// <param name="includeMaster">If true, masters will be included in the result</param>
		/// <param name="includeCandidates">If true, members that are in the process of joining the domain will be included in the result</param>
		/// <param name="predicate">An *optional* lambda that will be called to filter out matching members (return true to keep a member, false to drop it). Can be null</param>
		/// <returns>List of all servers in this domain that match the criterias</returns>
		public IEnumerable<IServerView> FindMembers(bool includeLocal, bool includeMaster, bool includeCandidates, Func<IServerView, bool> predicate)
		{
			foreach (var member in this.Members)
			{
				if (!includeLocal && member.IsLocal) continue;
				if (!includeMaster && member.Type == WatchdocServerType.Master) continue;
				// Unknown is treated like Candidate and is excluded unless candidates are
				// requested.
				if (!includeCandidates && (member.MembershipState == DomainMembershipState.Candidate || member.MembershipState == DomainMembershipState.Unknown)) continue;
				if (predicate == null || predicate(member)) yield return member;
			}
		}

	#endregion

		public ISecretProvider Secrets => this.m_secrets;

		(string Etag, string Content) ComputeDomainMapXml()
		{
			var xml = new CrystalXmlBuilder();
			xml.OpenElement("domain");

			xml.WriteAttribute("id", this.Id);
			xml.WriteAttribute("guid", this.Guid);
			xml.WriteAttribute("v", this.m_domainInfo.ItemVersion);
			xml.WriteAttribute("name", this.Name);
			xml.WriteAttribute("master", this.m_domainInfo.PrimaryServer);
			// This throws when the public domain certificate is missing, so no map can be built
			// without one.
			xml.WriteAttribute("cert-serial", this.GetDomainCertificate().SerialNumber);
			xml.WriteAttribute("description", this.m_domainInfo.Description);
			xml.EndElement();

			xml.BeginElement("masters");
			{
				foreach (var srv in new[]{ this.PrimaryMaster! })
				{
					xml.OpenElement("master");

					xml.WriteAttribute("id", srv.Id);
					xml.WriteAttribute("guid", srv.Guid);
					xml.WriteAttribute("name", srv.Name);
					xml.WriteAttribute("state", srv.MembershipState.ToString());
					xml.WriteAttribute("version", (srv as MasterServer)?.Version);
					xml.WriteAttribute("uri", srv.Uri?.ToString());
					xml.WriteAttribute("dns", srv.Dns);
					xml.WriteAttribute("dns-alias", srv.DnsAlias);
					xml.WriteAttribute("public-address", srv.PublicAddress);
					xml.WriteAttribute("geosite-id", srv.GeoSite);
					xml.WriteAttribute("tags", TagEvaluator.CombineTags(srv.Tags));
					xml.WriteAttribute("cert-serial", srv.ServerCertificate?.SerialNumber);
					xml.EndElement();
				}
			}
			xml.EndElement("masters");
			xml.BeginElement("slaves");
			using (ThreadMaster.GetReadLock(this.m_lock))
			{
				foreach (var srv in this.m_slaves.Values)
				{
					xml.OpenElement("slave");

					xml.WriteAttribute("id", srv.Id);
					xml.WriteAttribute("guid", srv.Guid);
					xml.WriteAttribute("name", srv.Name);
					xml.WriteAttribute("state", srv.MembershipState.ToString());
					xml.WriteAttribute("version", srv.Version);
					xml.WriteAttribute("uri", srv.Uri?.ToString());
					xml.WriteAttribute("dns", srv.Dns);
					xml.WriteAttribute("dns-alias", srv.DnsAlias);
					xml.WriteAttribute("public-address", srv.PublicAddress);
					xml.WriteAttribute("geosite-id", srv.GeoSite);
					xml.WriteAttribute("tags", TagEvaluator.CombineTags(srv.Tags));
					xml.WriteAttribute("cert-serial", srv.ServerCertificate?.SerialNumber);
					xml.EndElement();
				}
			}
			xml.EndElement("slaves");

			var data = xml.Close();
			// The etag hashes the content before the map wrapper is added, so the wrapper, which
			// contains the etag, never feeds into its own hash. "x08" pads to at least 8 hex
			// digits, and a 64-bit hash can take up to 16.
			var etag = XxHash64.FromText(data).ToString("x08");

			data = $"<map etag=\"{etag}\">\r\n" + data + "</map>\r\n";
			return (etag, data);
		}

		/// <summary>Compute the E-TAG for the current version of this domain</summary>
		/// <remarks>Cache the result if possible.</remarks>
		public string DomainMapEtag
		{
			get
			{
				// The etag and the content are cached together as one tuple, so both are null or
				// both are set. Only ClearDomainMapCache and GetDomainMap(true) replace them;
				// adding or removing a slave here does not.
				string etag = this.m_cachedDomainMap.Etag;
				if (etag == null)
				{
					var (tmpEtag, tmpMap) = ComputeDomainMapXml();
					etag = tmpEtag;
					this.m_cachedDomainMap = (tmpEtag, tmpMap);
				}
				return etag;
			}
		}

		/// <summary>Return the cached version of the domain map, or a brand-new version if the map is not in the cache.</summary>
		/// <param name="forceRefresh">If true, forces the recomputation of the domain map. Default is false.</param>
		public string GetDomainMap(bool forceRefresh)
		{
			string map = this.m_cachedDomainMap.Content;
			if (map == null || forceRefresh)
			{
				var (tmpEtag, tmpMap) = ComputeDomainMapXml();
				map = tmpMap;
				this.m_cachedDomainMap = (tmpEtag, tmpMap);
			}
			return map;
		}

		/// <summary>Remove the cached domain map</summary>
		public void ClearDomainMapCache()
		{
			this.m_cachedDomainMap = default;
		}

		private (string Etag, string Content) m_cachedDomainMap;

		public void ForEachMasters(Action<IDomainMasterView, CancellationToken> callback, CancellationToken cancellationToken, Func<IDomainMasterView, bool> filter = null)
		{
			var master = this.m_localMaster;
			if (master != null && (filter == null || filter(master)))
			{
				callback(master, cancellationToken);
			}
		}

		public void ForEachSlaves(Action<IDomainSlaveView, CancellationToken> callback, CancellationToken cancellationToken)
		{
			ForEachSlaves(null, callback, cancellationToken);
		}

		public void ForEachSlaves(Func<IDomainSlaveView, bool> filter, Action<IDomainSlaveView, CancellationToken> callback, CancellationToken cancellationToken)
		{
			// Works on a snapshot from Slaves. Callbacks run concurrently, so they must be
			// thread-safe. Cancellation and callback failures surface from Parallel.ForEach as
			// exceptions.
			var slaves = (filter == null ? this.Slaves.WhereNotNull() : this.Slaves.Where(x => x != null && filter(x))).ToList();
			if (slaves.Count == 0) return;

			Parallel.ForEach(slaves, new ParallelOptions() { CancellationToken = cancellationToken }, (slave) => { callback(slave, cancellationToken); });
		}

		public void ForEachMembers(Action<IDomainMemberView, CancellationToken> callback, CancellationToken cancellationToken, Func<IDomainMemberView, bool> filter = null)
		{
			var slaves = (filter == null ? this.Members.WhereNotNull() : this.Members.Where(x => x != null && filter(x))).ToList();
			if (slaves.Count == 0) return;

			Parallel.ForEach(slaves, new ParallelOptions() { CancellationToken = cancellationToken }, (slave) => { callback(slave, cancellationToken); });
		}

		/// <summary>Loads the content of the domain, if needed.</summary>
		/// <remarks>If the domain has already been loaded, this method does nothing. To force a reload, use <see cref="Init"/></remarks>
		public void Load()
		{
			// m_ready is read without the lock, so two concurrent first calls may both run Init,
			// one after the other.
			if (this.m_ready) return;
			Init();
		}

		/// <summary>Charge le contenu du domaine depuis la configuration (probablement dans un service.yml)</summary>
		internal void Init()
		{
			using (ThreadMaster.GetWriteLock(this.m_lock))
			{
				// While the reload runs, Id, Name, Guid and the other metadata return null because
				// they are gated on m_ready.
				this.m_ready = false;

				// This can happen after an upgrade to a new version of Watchdoc where the config file have not been upgraded...
				if (ConfigDomain.NodeExists("server-group") && !ConfigDomain.NodeExists("domain-info"))
				{
					Sioux.Fatal("Obsolete Server Domain Group configuration detected (early 4.2 betas). YOU MUST MANUALLY UPGRADE THE CONFIGURATION OF THIS SERVER !");
					throw new InvalidOperationException("The domain configuration is out of date and cannot be used by this server.");
				}

				this.m_domainInfo = DomainGroupMetadata.FromConfig(this.ConfigDomain.SelectSingleNode("domain-info"));

				// (temp fix) move root domain certificate to the configuration file...
				string printApiSaltOld = this.ConfigDomain.GetString("domain-info[@id=\"" + this.m_domainInfo.Id + "\"]/printApi-salt", null);
				if (!string.IsNullOrEmpty(printApiSaltOld))
				{
					this.ConfigDomain.SetString("public-certs/printApi-salt", printApiSaltOld);
					this.ConfigDomain.RemoveNode("domain-info[@id=\"" + this.m_domainInfo.Id + "\"]/printApi-salt");
				}

				// (temp fix) move root domain certificate to the configuration file...
				string domainCertificateOld = this.ConfigDomain.GetString("domain-info[@id=\"" + this.m_domainInfo.Id + "\"]/domain-certificate", null);
				if (!string.IsNullOrEmpty(domainCertificateOld))
				{
					this.ConfigDomain.SetString("public-certs/domain-certificate", domainCertificateOld);
					this.ConfigDomain.RemoveNode("domain-info[@id=\"" + this.m_domainInfo.Id + "\"]/domain-certificate");
				}

				// GenerateNewDomainRootCertificate reads m_domainInfo, so this must follow
				// FromConfig.
				if (this.ConfigDomain.SelectSingleNode("public-certs/domain-certificate") == null)
				{
					// create a new domain certificate!
					this.GenerateNewDomainRootCertificate();
				}

				// generate a printAPI key
				if (this.ConfigDomain.SelectSingleNode("master/secrets/printApi-certificate") == null)
				{
					GeneratePrintApiKey();
				}

				// force sync of config (if updated)
				Config.SaveLater();

				if (Sioux.IsProfile) Sioux.Profile("Loading all slave proxies...");

				// décharger les anciennes
				this.m_slaves.Clear();

				// charger les nouvelles
				foreach (XmlNode node in this.ConfigDomain.SelectNodes("master/slaves/slave"))
				{
					string id = node.GetAttribute("id", null);
					// Entries without an id cannot be addressed by XPath and are ignored.
					if (string.IsNullOrWhiteSpace(id)) continue; // bad entry, where is my id ?

					// A faulty slave entry, such as a bad id, URI or scheme, is logged and skipped
					// so the rest of the domain still loads.
					try
					{
						var slave = LoadNewSlave(id, node);
						// Dictionary.Add throws on a duplicate id. The catch below logs it, so the
						// first entry with that id wins.
						this.m_slaves.Add(slave.Id, slave);
						if (Sioux.IsProfile) Sioux.Debug(($"Loaded proxy for Slave {slave.Id} at {slave.Uri}"));
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Error("Failed to initialize slave proxy " + id, e);
					}
				}

				if (Sioux.IsProfile) Sioux.Profile("Starting all slave proxies...");

				// Proxies start only once every entry is loaded. A proxy that fails to start is
				// only warned about, and its slave stays registered.
				foreach (var p in this.m_slaves.Values)
				{
					try
					{
						p.Proxy.Start();
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						if (Sioux.IsWarning) Sioux.Warning($"Failed to load proxy for slave {p.Id} : {ex.Message}");
					}
				}

				// m_ready becomes true only when no exception escaped, so after a failure Load
				// calls Init again.
				this.m_ready = true;
			}
		}

		private SlaveView LoadNewSlave(string id, XmlNode node)
		{
			// The id is inserted into an XPath expression below, so it must be a valid XML id.
			Tools.KTL.CheckIsValidXmlId(id);

			var config = ConfigDomain.WrapConfigNodeUnsafe($"master/slaves/slave[@id='{id}']", node);
			var slave = new SlaveView(this, id, config);

			// The factory receives the controller, not the slave. The default factory returns
			// null, so the URI scheme decides the proxy.
			IDomainSlaveProxy proxy = ProxyFactory?.Invoke(this);
			if (proxy == null)
			{
				// opérer un mapping logique => physique
				switch (slave.Uri?.Scheme)
				{
					case "http":
					case "https":
					{
						proxy = new WatchdocSlaveHttpProxy(slave);
						break;
					}
					case "dummy":
					{
						var ppy = DummyServerNetwork.GetServerProxyByUri(slave.Uri.ToString());
						if (ppy is ISingleServerProxy)
						{  // on doit recréer le SimServer !
							DummyServerNetwork.RemoveServer(slave.Id);
							DummyServerNetwork.DeclareServer(slave.Id, slave.Type);
						}
						proxy = (IDomainSlaveProxy) DummyServerNetwork.GetServerProxyByUri(slave.Uri.ToString());
						break;
					}
					default:
						// Thrown for a missing URI or an unknown scheme. Init catches it and skips
						// the slave; AddSlaveToDomain lets it propagate.
						if (slave.Uri?.Scheme == null)
							throw new NotSupportedException($"Missing URI for Slave '{slave.Id}'");
						else
							throw new NotSupportedException($"Unsupported protocol for Slave '{slave.Id}' at URI '{slave.Uri}'");
				}
			}

			slave.SetProxy(proxy);
			return slave;
		}

		internal void Shutdown()
		{
			using (ThreadMaster.GetWriteLock(this.m_lock))
			{
				// After shutdown, AddSlaveToDomain and RemoveSlaveFromDomain throw until Init runs
				// again.
				this.m_ready = false;
				if (this.m_slaves.Count > 0)
				{
					foreach (var srv in this.m_slaves.Values)
					{
						srv?.Dispose();
					}
				}
				this.m_slaves.Clear();
			}
		}


		/// <summary>Adds an existing server to this domain</summary>
		/// <param name="id">Id of the new server</param>
		/// <param name="guid">Guid of the new server</param>
		/// <param name="uri">Uri of the RPC endpoint of the server</param>
		/// <param name="synchMode">How the server wants to synch their content</param>
		/// <param name="force">if true, and a server already exists with this id, it will be forcefully replaced with the new instance.</param>
		/// <returns>Slave Proxy object for the newly added server</returns>
		public IDomainSlaveView AddSlaveToDomain(string id, string guid, Uri uri, ServerSynchMode synchMode, bool force)
		{
			if (!this.m_ready) throw new InvalidOperationException("Object is not ready to process this operation");

			Contract.NotNullOrEmpty(id, nameof(id));
			Contract.NotNullOrEmpty(guid, nameof(guid));
			Contract.NotNull(uri, nameof(uri));

			Tools.KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetWriteLock(this.m_lock))
			{
				bool isReplacement = false;
				// Only a force with an existing id replaces a slave. The stored certificate and
				// secrets are kept, and the guid, state and operation are rewritten.
				if (this.m_slaves.TryGetValue(id, out SlaveView oldSrv) && oldSrv != null)
				{
					if (!force) throw new InvalidOperationException("There already is a member with the specified id [" + id + "]");

					Sioux.Warning($"Slave {id} with new identity {guid} ({uri}) is claiming to be the old {oldSrv.Guid} ({oldSrv.Uri}) and will take its place (force command has been used).");
					isReplacement = true;
				}
				else
				{ // check uniqueness of the GUID
					// Guid uniqueness is checked only when adding a new id, using an ordinal
					// comparison.
					if (this.m_slaves.Values.Any(srv => srv.Guid == guid)) throw new InvalidOperationException("There already is a member with the specified guid [" + guid + "]");
				}

				XmlNode nodeSlave;

				if (isReplacement)
				{
					// replace
					this.m_slaves.Remove(oldSrv.Id);
					oldSrv.Dispose();

					nodeSlave = ConfigDomain.SelectSingleNode("master/slaves/slave[@id=\"" + oldSrv.Id + "\"]");
					nodeSlave.SetAttribute("guid", guid);
					nodeSlave.CreateNodeIfMissing("uri", uri.ToString());
					nodeSlave.CreateNodeIfMissing("synch-mode", synchMode.ToString().ToUpperInvariant());
					// A replaced slave goes back to Candidate with RenewalPending, and
					// GetNewSlaveCredentials accepts that state.
					nodeSlave.SetAttribute("state", DomainMembershipState.Candidate);
					nodeSlave.SetAttribute("operation", DomainMembershipOperation.RenewalPending);
				}
				else
				{
					// generate a providential certificate for this new slave
					string subject = "CN=" + LdapEncoder.EscapeDn(id) + ", OU=" + LdapEncoder.EscapeDn(this.m_domainInfo.Name) + ", O=" + Oem.Assembly.Manufacturer + ", C=com";

					using var tmpPrivateKey = RSA.Create();
					var domainCert = this.GetDomainCertificate();

					X509Certificate2 cert;
					using (var signKey = LoadPrivateDomainKey())
					{
						// The leaf certificate is valid from today's date up to the root's
						// NotAfter, so it never outlives the domain root.
						cert = CertificateHelper.CreateLeafServerCertificate(subject, tmpPrivateKey, domainCert, signKey, DateTime.Now.Date, domainCert.NotAfter);
					}

					// add to the domain
					nodeSlave = ConfigDomain.CreateNode("master/slaves", "slave");
					nodeSlave.SetAttribute("id", id);
					nodeSlave.SetAttribute("guid", guid);
					nodeSlave.SetAttribute("state", DomainMembershipState.Candidate);
					nodeSlave.SetAttribute("operation", DomainMembershipOperation.JoinRequested);
					nodeSlave.CreateNodeIfMissing("uri", uri.ToString());
					nodeSlave.CreateNodeIfMissing("synch-mode", synchMode.ToString().ToUpperInvariant());
					nodeSlave.CreateNodeIfMissing("server-certificate", Convert.ToBase64String(cert.RawData));

					// replace secrets
					byte[] secrets = CertificateHelper.BuildP12("<P12_PASSWORD>", cert, tmpPrivateKey, new[] { domainCert });
					// The secret package holds the slave certificate, its private key and the
					// domain certificate as chain.
					nodeSlave.CreateNodeIfMissing("secrets/slave-certificate", Convert.ToBase64String(secrets));
				}

				// Building the view from the node just written means Refresh picks up the new
				// guid, state and URI.
				var slave = LoadNewSlave(id, nodeSlave);

				this.m_slaves.Add(slave.Id, slave);

				// Don't forget to restart the proxy!
				slave.Proxy.Start();

				return slave;
			}
		}

		public byte[] GetNewSlaveCredentials(string id, string guid, string password)
		{
			// Credentials can be fetched while the slave is Candidate with JoinRequested,
			// JoinPending or RenewalPending, and the operation always ends at JoinPending. A slave
			// that already asked for its package can therefore ask again, and
			// CompleteAddingSlaveToDomain only accepts that state.
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNullOrEmpty(password, nameof(password));

			// The upgradable read lock lets readers continue while the package is built. Only the
			// state change takes the exclusive write lock, nested inside it.
			using (ThreadMaster.GetUpgradableReadLock(this.m_lock))
			{
				if (!this.m_slaves.TryGetValue(id, out SlaveView slave)) throw new ArgumentException("No slave found with this name", nameof(id));
				if (slave.Guid != guid) throw new ArgumentException("The GUID specified does not match with the requested slave", nameof(guid));

				if (slave.MembershipState != DomainMembershipState.Candidate) throw new InvalidOperationException($"The slave {id} is not in a state that allows this operation ({slave.MembershipState})");
				var op = slave.MembershipOperation;
				if (op != DomainMembershipOperation.JoinRequested && op != DomainMembershipOperation.JoinPending && op != DomainMembershipOperation.RenewalPending) throw new InvalidOperationException($"The slave {id} cannot perform this operation at this time ({op})");

				// perform the operation
				var certData = slave.GenerateSecretPackage(password);

				// update state to pending
				using (ThreadMaster.GetWriteLock(this.m_lock))
				{
					slave.UpdateRegistrationStatus(DomainMembershipState.Candidate, DomainMembershipOperation.JoinPending);
				}

				return certData;
			}
		}

		/// <summary>
		/// Final step of the join: CompleteAddingSlaveToDomain requires Candidate plus JoinPending,
		/// so GetNewSlaveCredentials must have run first. Here proof is only checked for null.
		/// </summary>
		public void CompleteAddingSlaveToDomain(string id, string guid, byte[] proof)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(proof, nameof(proof));

			using (ThreadMaster.GetUpgradableReadLock(this.m_lock))
			{
				if (!this.m_slaves.TryGetValue(id, out SlaveView slave)) throw new ArgumentException("No slave found with this name", nameof(id));
				if (slave.Guid != guid) throw new ArgumentException("The GUID specified does not match with the requested slave", nameof(guid));

				if (slave.MembershipState != DomainMembershipState.Candidate) throw new InvalidOperationException("The slave is not in a state that allows this operation");
				if (slave.MembershipOperation != DomainMembershipOperation.JoinPending) throw new InvalidOperationException("The slave cannot perform this operation at this time");
				// finalize the new membership
				using (ThreadMaster.GetWriteLock(this.m_lock))
				{
					slave.UpdateRegistrationStatus(DomainMembershipState.Member, DomainMembershipOperation.None);
				}
			}
		}

		/// <summary>Retire un serveur de ce domaine</summary>
		/// <param name="id">Id du serveur à supprimer</param>
		/// <param name="guid">GUID du serveur à supprimer</param>
		/// <param name="proof">Potential proof</param>
		public bool RemoveSlaveFromDomain(string id, string guid, byte[] proof)
		{
			if (!this.m_ready) throw new InvalidOperationException("Object is not ready to process this operation");

			Contract.NotNullOrEmpty(id, nameof(id));
			Tools.KTL.CheckIsValidXmlId(id);

			using (ThreadMaster.GetUpgradableReadLock(this.m_lock))
			{
				SlaveView slave;
				// An unknown id returns false rather than throwing. A null guid skips the identity
				// check; otherwise the guid is compared case-insensitively.
				if (!this.m_slaves.TryGetValue(id, out slave) || slave == null) return false;

				if (guid == null)
				{ // don't need to check
					guid = slave.Guid;
				}
				else if (!string.Equals(slave.Guid, guid, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException("The specified GUID does not match for this Slave server");
				}

				using (ThreadMaster.GetWriteLock(this.m_lock))
				{
					// remove from memory
					this.m_slaves.Remove(id);
					// release all connections
					slave.Dispose();
					// remove from config
					this.ConfigDomain.RemoveNode("master/slaves/slave[@id=\"" + slave.Id + "\"]");
					return true;
				}
			}
		}


	#region Domain Secrets...

#pragma warning disable S3963 // Utiliser un initialisateur statique ne changerait rien à l'initialisation de la classe.

		/// <summary>Cached copy of the domain's public key</summary>
		public RSA PublicKey => this.m_domainPublicKey ?? (this.m_domainPublicKey = CertificateHelper.GetPublicKey(GetDomainCertificate()));

#pragma warning restore S3963 // Utiliser un initialisateur statique ne changerait rien à l'initialisation de la classe.

		/// <summary>Charge la clé privée du domaine</summary>
		/// <returns>Une clé RSA contenant uniquement la clé publique, ou une clé RSA complete dans le cas du serveur primaire</returns>
		internal AsymmetricAlgorithm LoadPrivateDomainKey()
		{
			/* La souche du private host est:
			<domains>
				<domain ...>
					<master>
						<secrets> <== non distribué aux esclaves, utilisé pour authentifier les membres du domaine
							<domain-certificate>
								<![CDATA[{certificat racine del'organisation au format .p12 [X.509 PKCS#12] en base64}]]>
							</domain-certificate>
*/

			string certDataBase64 = this.ConfigDomain.GetString("master/secrets/domain-certificate", null);

			// DecodeSecret throws when the secret is absent. A p12 without a private key fails
			// just below.
			DecodeSecret(certDataBase64, out _, out var privKey, out _);
			if (privKey == null) throw new InvalidOperationException("The private Root Domain Key is missing from the certificate stored in the metadata");

			return privKey;
		}

		public static void DecodeSecret(string p12Base64, out X509Certificate2 domainCert, out AsymmetricAlgorithm privateKey, out X509Certificate2[] parentCertificates, string password = null)
		{
			if (string.IsNullOrEmpty(p12Base64)) throw new InvalidOperationException("Domain Root Certificate is missing from the master metadata");

			var p12 = Convert.FromBase64String(p12Base64);

			// A null or empty password falls back to the default p12 password used throughout this
			// class.
			domainCert = CertificateHelper.ExtractFromP12(p12, string.IsNullOrEmpty(password) ? "<P12_PASSWORD>" : password, out privateKey, out parentCertificates);
		}

		public X509Certificate2 LoadServerCertificate()
		{
			var base64 = this.ConfigDomain.GetString("master/secrets/server-certificate", null);
			// Returns null when no server certificate is configured, whereas LoadPrivateDomainKey
			// throws.
			if (string.IsNullOrEmpty(base64)) return null;
			var p12 = Convert.FromBase64String(base64);
			return CertificateHelper.ExtractFromP12(p12, "<P12_PASSWORD>", out _, out _);
		}

		public AsymmetricAlgorithm LoadServerPrivateKey()
		{
			var base64 = this.ConfigDomain.GetString("master/secrets/server-certificate", null);
			if (string.IsNullOrEmpty(base64)) return null;
			var p12 = Convert.FromBase64String(base64);
			CertificateHelper.ExtractFromP12(p12, "<P12_PASSWORD>", out var privateKey, out _);
			return privateKey;
		}

		#endregion

	#region Maintenance & Debug...

		public void UpdateDomainInfo()
		{
			var info = DomainGroupMetadata.FromConfig(this.ConfigDomain.SelectSingleNode("domain-info"));
			// The atomic reference swap means readers see either the old metadata or the new one,
			// never a mix.
			Interlocked.Exchange(ref this.m_domainInfo, info);
		}

		/// <summary>Create a new root certificate for this domain.</summary>
		/// <remarks>This procedure is irreversible, and will instantly invalidate all certificates, forcing all servers in the domain to re-issue new certificates!</remarks>
		public void GenerateNewDomainRootCertificate()
		{
			// Both the public certificate and the p12 secret are written before the keys are
			// disposed. The cached metadata is then reloaded from config.
			var domainInfo = m_domainInfo;

			// create a new root certificate
			X509Certificate2 cert = null;
			AsymmetricAlgorithm root = null;
			try
			{
				GenerateNewDomainRootCertificate(domainInfo.Id, domainInfo.Name, out cert, out root);

				// save it
				ConfigDomain.SetString("public-certs/domain-certificate", EncodeCertificate(cert));
				ConfigDomain.SetString("master/secrets/domain-certificate", EncodeSecret(cert, root));
			}
			finally
			{
				root?.Dispose();
				cert?.Dispose();
			}

			// save it
			Config.SaveLater();

			// update the cached info
			m_domainInfo = DomainGroupMetadata.FromConfig(ConfigDomain.SelectSingleNode("domain-info"));
		}

		public void GeneratePrintApiKey()
		{
			// A stored salt is reused, so the derived key stays the same as long as the domain
			// public key does not change.
			string salt = this.ConfigDomain.GetString("public-certs/printApi-salt", null);
			byte[] saltBin = null;
			if (string.IsNullOrEmpty(salt))
			{
				// 256 random bytes; stored as base64 this is 344 characters (4 × ceil(256/3)).
				saltBin = new byte[256];
				using (var rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(saltBin);
				}
				salt = Convert.ToBase64String(saltBin);
				this.ConfigDomain.SetString("public-certs/printApi-salt", salt);
			}
			else
			{
				saltBin = Convert.FromBase64String(salt);
			}

			byte[] key;
			// PBKDF2 over the domain public key's XML, with 1000 iterations and 32 × 16 = 512
			// bytes of output. Replacing the domain root certificate changes this key.
			using (var r = new Rfc2898DeriveBytes(this.PublicKey.ToXmlString(false), saltBin) { IterationCount = 1000 })
			{
				key = r.GetBytes(32 * 16);
			}

			// create a dummy certificate containing the key
			X509Certificate2 cert = null;
			AsymmetricAlgorithm pkey = null;
			try
			{
				pkey = RSA.Create();
				cert = CertificateHelper.CreateRootCACertificate("CN=PrintAPIKey, OU=" + Oem.Assembly.Product + "PrintAPIKey, O=" + Oem.Assembly.Manufacturer + ", C=com", pkey, DateTime.Now.Date, new DateTime(2039, 12, 31, 23, 59, 59, DateTimeKind.Utc));
				// The derived key, as 684 base64 characters, becomes the p12 password. The
				// certificate only serves as a container for it.
				this.ConfigDomain.SetString("master/secrets/printApi-certificate", EncodeSecret(cert, pkey, null, Convert.ToBase64String(key)));
			}
			finally
			{
				cert?.Dispose();
				pkey?.Dispose();
			}

			// save it
			Config.SaveLater();
		}

		public static void GenerateNewDomainRootCertificate(string domainId, string domainName, out X509Certificate2 domainPublicCert, out AsymmetricAlgorithm domainRootKey)
		{
			// create the key
			domainRootKey = RSA.Create();

			// create the certificate
			var subjectName = $"CN={domainId} Domain Root CA, OU={domainName}, O={Oem.Assembly.Manufacturer}, C=com";
			var notBefore = DateTime.Now.Date;
			var notAfter = new DateTime(2039, 12, 31, 23, 59, 59, DateTimeKind.Utc);

			domainPublicCert = CertificateHelper.CreateRootCACertificate(subjectName, domainRootKey, notBefore, notAfter);
		}

		public static string EncodeCertificate(X509Certificate2 certificate)
		{
			return Convert.ToBase64String(certificate.RawData);
		}

		public static string EncodeSecret(X509Certificate2 certificate, AsymmetricAlgorithm privateKey, X509Certificate2[] parentCertificates = null, string password = null)
		{
			var p12 = CertificateHelper.BuildP12(password ?? "<P12_PASSWORD>", certificate, privateKey, parentCertificates);

			return Convert.ToBase64String(p12);
		}

		/// <summary>Generate a new server certificate for a server in the domain</summary>
		/// <param name="organizationalUnit">Organizational Unit of the server (or Domain is not specified)</param>
		public static X509Certificate2 GenerateServerCertificate(string name, string domainId, string organizationalUnit, AsymmetricAlgorithm serverPrivateKey, JsonObject attributes, DateTime validFrom, DateTime validUntil, X509Certificate2 domainCertificate, AsymmetricAlgorithm domainPrivateKey)
		{
			Contract.NotNullOrEmpty(name, nameof(name));
			Contract.NotNullOrEmpty(domainId, nameof(domainId));
			Contract.NotNull(serverPrivateKey, nameof(serverPrivateKey));
			Contract.NotNull(domainCertificate, nameof(domainCertificate));
			Contract.NotNull(domainPrivateKey, nameof(domainPrivateKey));

			const string defaultOrganizationalUnit = "Generic";

			// Two OU entries, the domain id and then the unit. A null unit becomes "Generic".
			// Every name part is DN-escaped.
			var subject = "CN=" + LdapEncoder.EscapeDn(name) + ", OU=" + LdapEncoder.EscapeDn(domainId) + ", OU=" + LdapEncoder.EscapeDn(organizationalUnit ?? defaultOrganizationalUnit) + ", O=" + Oem.Assembly.Manufacturer + ", C=com";

			X509ExtensionCollection extensions = null;

			// The ACL extension is added only when attributes are given; otherwise no extension
			// collection is passed.
			if (attributes != null)
			{
				extensions = new X509ExtensionCollection() {
					ServerCertificateAttributes.ToAclAttributeExtension(attributes)
				};
			}

			return CertificateHelper.CreateCertificate(subject, serverPrivateKey, domainCertificate, domainPrivateKey, isCA: false, validFrom, validUntil, extensions);
		}

		/// <summary>Initialize this domain as a new master domain</summary>
		/// <param name="context">Context of this server</param>
		/// <param name="domainId">Website server's domain ID</param>
		public static string CreateNewMasterDomain(WatchdocContext context, string domainId, string domainName, string domainDescription, string primaryServerId)
		{
			Contract.NotNullOrEmpty(domainId, nameof(domainId));
			Contract.NotNullOrEmpty(domainName, nameof(domainName));
			// With no primary server id given, the local server becomes the primary.
			if (string.IsNullOrEmpty(primaryServerId)) primaryServerId = context.ServerId;
			var config = context.GetConfigNode(DefaultDomainConfigXPath, true);

			// deja un groupe ?
			if (config.NodeExists("domain-info"))
			{
				string name = config.GetString(@"domain-info/@id", String.Empty);
				string groupName = config.GetString("domain-info/group-name", String.Empty);
				throw new InvalidOperationException($"Cannot overwrite existing domain {name} ('{groupName}') at {config.XPath}. You will need to manually fix the configuration before retrying.");
			}

			// id: invariant pour toute la durée du domaine
			var guid = System.Guid.NewGuid().ToString();

			var (privKey, domainCert, notBefore, notAfter) = GenerateRootDomainCert(domainId, domainName);

			// generate a dummy temporary leaf certificate for the local master that will be issued by this root domain CA
			var tmpPrivateKey = RSA.Create();
			var subject = "CN=" + primaryServerId + ", OU=" + domainName + ", O=" + Oem.Assembly.Manufacturer + ", C=com";
			// The local master's leaf certificate has the same validity window as the root.
			var myCert = CertificateHelper.CreateLeafServerCertificate(subject, tmpPrivateKey, domainCert, privKey, notBefore, notAfter);

			// group
			config.CreateNode("domain-info");
			config.SetString("domain-info/@id", domainId);
			config.SetString("domain-info/@item-guid", guid);
			// A new domain starts at item version 1. This value is published as "v" in the domain
			// map.
			config.SetLong("domain-info/@item-version", 1L);
			config.SetString("domain-info/group-name", domainName);
			config.SetString("domain-info/group-description", domainDescription);
			config.SetString("domain-info/primary-server", primaryServerId);

			// public key
			config.SetString("public-certs/domain-certificate", Convert.ToBase64String(domainCert.RawData));

			// secret keys
			config.GetOrCreateNode("master");
			config.GetOrCreateNode("master", "secrets");

			var p12 = CertificateHelper.BuildP12("<P12_PASSWORD>", domainCert, privKey, null);
			config.SetString("master/secrets/domain-certificate", Convert.ToBase64String(p12));

			p12 = CertificateHelper.BuildP12("<P12_PASSWORD>", myCert, tmpPrivateKey, new[] { domainCert });
			config.SetString("master/secrets/server-certificate", Convert.ToBase64String(p12));

			// slaves
			config.GetOrCreateNode("master", "slaves");

			tmpPrivateKey.Dispose();
			privKey.Dispose();

			return guid;
		}

		public static (RSA PrivateKey, X509Certificate2 DomainCertificate, DateTime NotBefore, DateTime NotAfter) GenerateRootDomainCert(string domainId, string domainName)
		{
			// create the key
			var tmpPrivateKey = RSA.Create();

			// create the certificate
			var subject = "CN=" + domainId + " Domain Root CA, OU=" + domainName + ", O=" + Oem.Assembly.Manufacturer + ", C=com";
			var notBefore = DateTime.Now.Date;
			var notAfter = new DateTime(2039, 12, 31, 23, 59, 59, DateTimeKind.Utc);

			var domainCert = CertificateHelper.CreateRootCACertificate(subject, tmpPrivateKey, notBefore, notAfter);

			return (tmpPrivateKey, domainCert, notBefore, notAfter);
		}

		/// <summary>(TEMP FIX) Creates the root certificate of a new domain</summary>
		/// <remarks>Use this is you need the Domain Root CA, but don't want to create a full domain.</remarks>
		public static X509Certificate2 GenerateRootDomainCertOnly(string domainId, string domainName)
		{
			var (privKey, domainCert, _, _) = GenerateRootDomainCert(domainId, domainName);
			// The root private key is discarded, so the returned certificate cannot sign anything.
			privKey.Dispose();
			return domainCert;
		}
		#endregion

	}

}
