namespace Renvolia.Watchdoc.Servers
{
	using Renvolia.Configuration;
	using Renvolia.Crypto;
	using Renvolia.Crypto.AuthTickets;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security;
	using Renvolia.Security.Certificates;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using Renvolia.Web.Hosting;
	using NodaTime;
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Xml;

	/// <summary>Represents a Watchdoc server</summary>
	/// <remarks>Can be either a local server (Single, Slave or Master) or a remote server (Slave, or StandAlone)</remarks>
	public abstract partial class WatchdocServer : IWatchdocServer, IReplicableItem, IDisposable
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SRV", "WatchdocServer");

		#region Init...

		protected WatchdocServer(WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));

			this.Context = context;
			this.Clock = context.Clock;

			// Id and Guid come from attributes of the local node. Guid may be empty until Init
			// generates one.
			var xconfig = context.ConfigServer.GetConfigNode("local");

			this.Settings = new WatchdocServerSettings(xconfig);

			this.Id = xconfig.GetString("@id");
			this.Guid = xconfig.GetString("@item-guid");

			// Signer and verifier hold delegates to the abstract key lookups. Nothing is invoked
			// here, so subclass state need not exist yet.
			this.MessageSigner = new MessageSigner(GetPrivateKey);
			this.MessageVerifier = new MessageVerifier(GetPublicKey);
			this.AuthTicketManager = new AuthTicketManager(CreateRootProtectorProvider, context.Clock);

			m_config = xconfig;
		}

		#endregion

		#region Certificates...

		internal const string DefaultServerConfigXPath = "server";

		/// <summary>Returns the type of server</summary>
		public abstract WatchdocServerType Type { get; }

		#endregion

		#region Public Properties...

		public AuthTicketManager AuthTicketManager { get; }

		private readonly ProfileAclCache m_cacheAcls = new ProfileAclCache();

		/// <summary>Returns the Watchdoc Context that created this server</summary>
		public WatchdocContext Context { get; }

		/// <summary>Returns the Server's internal clock</summary>
		protected IClock Clock { get; }

		/// <summary>Returns <see langword="true"/> if the Watchdoc Client Software must use this server's URL to connect, or <see langword="false"/> if it should use the server the client has been installed with.</summary>
		public abstract bool ClientUseServerLocation { get; }

		#endregion

		#region Certificates...

		/// <summary>Handles the retrieval of private keys</summary>
		public Func<WatchdocServer, ISecretProvider> SecretFactory { get; set; } = (WatchdocServer server) => null;

		/// <summary>Store of data protectors that have been created server-side</summary>
		private Dictionary<string, IDataProtector> CachedProviders { get; } = new Dictionary<string, IDataProtector>(StringComparer.Ordinal);

		public abstract X509Certificate2 ServerCertificate { get; }

		/// <summary>Create a new certificate, signed by this instance's root CA.</summary>
		/// <param name="name">Name of the new certificate</param>
		/// <param name="privateKey">[Optional] Private key of the certificate.</param>
		/// <param name="attributes">[Optional] Attributes and/or ACLs to associate with this certificate</param>
		/// <param name="expiration">Expiration time of the new certificate</param>
		public abstract (X509Certificate2 publicCert, AsymmetricAlgorithm privateKey, X509Certificate2[] certChain) CreateChildCertificate(string name, AsymmetricAlgorithm privateKey, JsonObject attributes, TimeSpan expiration);

		/// <summary>Create (or re-create) the Client Certificate used by Daemons and Admin tools</summary>
		public abstract void RegenerateClientCertificate(string name);

		public abstract X509Certificate2 GetRootCertificate();

		/// <summary>Create the instance that will manage the encryption/decoding of data protected with the root key (support for key versions, if needed)</summary>
		protected abstract IDataProtectionProvider CreateRootProtectorProvider();

		public MessageSigner MessageSigner { get; }

		public MessageVerifier MessageVerifier { get; }

		public abstract X509Certificate2 GetPrintApiPublicCertificate();

		/// <summary>Return the local insecure PRIVATE KEY corresponding to the specified key id</summary>
		/// <param name="keyId">Unique Id of the private key</param>
		protected abstract AsymmetricAlgorithm GetPrivateKey(string keyId);

		/// <summary>Return the local insecure PUBLIC KEY corresponding to the specified key id</summary>
		/// <param name="keyId">Unique Id of the public key</param>
		protected abstract AsymmetricAlgorithm GetPublicKey(string keyId);

		#endregion

		#region Public Methods...

		/// <summary>Create a new instance of the server based on the specified context</summary>
		public static WatchdocServer CreateLocalServer(WatchdocContext context, ConfigNode config)
		{
			Contract.NotNull(context, nameof(context));

			bool dirty = false;
			// A missing site-mode means SINGLE. The legacy CLUSTER value is rewritten to SINGLE
			// and saved later; any other unknown value throws below.
			string siteMode = config.GetString("site-mode", "SINGLE");
			if (siteMode == "CLUSTER")
			{
				siteMode = "SINGLE";
				if (Sioux.IsInfo) Sioux.Info("Updating cluster configuration and switching site-mode to 'SINGLE'. You may also want to change it to 'MASTER' or 'SLAVE' is needed.");
				config.SetString("site-mode", siteMode);
				dirty = true;
			}

			if (dirty)
			{
				Sioux.Info("Cluster configuration has changed.");
				Config.SaveLater();
			}

			switch (siteMode)
			{
				case "SINGLE": return new SingleServer(context);
				case "MASTER": return new MasterServer(context, null);
				case "SLAVE": return new SlaveServer(context, null);
				default: throw new InvalidOperationException("Invalid local server mode '" + siteMode + "' ! Please change /config/server/local/site-mode to either 'SINGLE', 'MASTER' or 'SLAVE' and restart the service");
			}
		}

		#endregion

		#region IWatchdocServer Members...

		/// <summary>Returns the unique ID of this server</summary>
		public string Id { get; private set; }

		/// <summary>Returns the unique GUID of this server</summary>
		public string Guid { get; private set; }

		/// <summary>Display Name of this server</summary>
		public string Name => m_cacheSiteName ?? (m_cacheSiteName = m_config.GetString("site-name", Id));

		/// <summary>Description of this server</summary>
		public string Description => m_config.GetString("site-description", String.Empty);

		/// <summary>Location of this server</summary>
		public string Location => m_config.GetString("site-location", String.Empty);

		/// <summary>Unique ID of the Geo Site of this instance</summary>
		public string GeoSite => m_config.GetString("geosite-id", null);

		/// <summary>Version if this server</summary>
		public virtual string Version => this.Context.ServerVersion;

		/// <summary>Contact of the local administrator of this server</summary>
		public string AdminName
		{
			// The default "Admin" is cached as well; only ResetInternalCache clears it.
			get
			{
				if (m_cacheAdminName != null)
				{
					return m_cacheAdminName;
				}

				m_cacheAdminName = m_config.GetString("admin-name", "Admin");
				return m_cacheAdminName;
			}
		}

		/// <summary>Mail of the local administrator of this server</summary>
		public string AdminMail => m_cacheAdminMail ?? (m_cacheAdminMail = m_config.GetString("admin-mail", String.Empty));

		/// <summary>Phone number of the local administrator of this server</summary>
		public string AdminPhone => m_cacheAdminPhone ?? (m_cacheAdminPhone = m_config.GetString("admin-phone", String.Empty));

		/// <summary>Email of the manager of the organization</summary>
		public string ContactManager => this.Context.MailFrom;

		/// <summary>Email of the contact for buying Watchdoc supplies</summary>
		public string ContactSupplies => this.Context.MailSupplyBuyer;

		/// <summary>Email of the contact for Watchdoc support needs</summary>
		public string ContactSupport => this.Context.MailSupport;

		/// <summary>Email of the contact to purchase Watchdoc extra packages</summary>
		public string ContactQuota => this.Context.MailPayment;

		/// <summary>Returns true if the computer hosting this server is a member of a network domain</summary>
		public virtual bool IsMemberOfDomain => false;

		/// <summary>Returns the unique ID of the network Domain if this server is a member</summary>
		public virtual string DomainId => null;

		/// <summary>Returns the unique GUID of the network Domain if this server is a member</summary>
		public virtual string DomainGuid => null;

		/// <summary>Returns the URI of the preferred Domain controller of the network Domain if this server is a member</summary>
		public virtual string DomainPrimaryServer => null;

		/// <summary>Returns true if this server is the Domain Master Controller</summary>
		public virtual bool IsDomainMaster => false;

		/// <summary>Returns the XML Configuration node of this server</summary>
		public ConfigNode ConfigNode => m_config;

		/// <summary>Flush cached properties</summary>
		public virtual void ResetInternalCache()
		{
			// These caches are refilled lazily from m_config on their next read.
			m_cacheSiteName = null;
			m_cacheAdminMail = null;
			m_cacheAdminName = null;
			m_cacheAdminPhone = null;
			// ACLs
			this.m_cacheAcls.Clear();
			// Settings
			m_config.Update();
			// Runs after m_config.Update, so Settings rereads the refreshed node.
			this.Settings.ResetInternalCache();
		}

		/// <summary>Initialize this server</summary>
		public virtual void Init()
		{
			// An empty Guid marks the first run: a GUID and version 1 are written, and site-mode
			// is derived from Type if absent. Types other than the three listed leave site-mode
			// unset.
			if (String.IsNullOrEmpty(this.Guid))
			{
				// first time !
				this.Guid = System.Guid.NewGuid().ToString();
				m_config.SetString("@item-guid", this.Guid);
				m_config.SetLong("@item-version", 1L);

				if (Sioux.IsInfo) Sioux.Info("Generated GUID {" + this.Guid + "} for local server '" + this.Id + "'");

				// verify site-mode
				if (!m_config.NodeExists("site-mode"))
				{
					switch (this.Type)
					{
						case WatchdocServerType.Single:
							m_config.SetString("site-mode", "SINGLE");
							break;

						case WatchdocServerType.Master:
							m_config.SetString("site-mode", "MASTER");
							break;

						case WatchdocServerType.Slave:
							m_config.SetString("site-mode", "SLAVE");
							break;
					}
				}

				Config.SaveLater();
			}
			else
			{
				if (Sioux.IsInfo) Sioux.Info("Local server is " + this.Id + " ('" + this.Description + "') with GUID {" + this.Guid + "}");
			}

			bool update = false;
			// Each ACL template without a node gets one, enabled, not custom, with its default
			// profile.
			foreach (string templateId in ProfileAclNode.GetTemplatesList())
			{
				string nodePath = ProfileAclNode.GetAclNodePrefix(templateId);
				if (!m_config.NodeExists(nodePath))
				{
					if (Sioux.IsInfo) Sioux.Info("Default ACL configuration not found for " + templateId + "! Default settings will be used");
					var node = KTL.CreateNodePath(m_config.Node, nodePath);
					KTL.SetAttribute(node, "enabled", true);
					KTL.SetAttribute(node, "custom", false);
					KTL.SetAttribute(node, "profile", ProfileAclNode.GetDefaultProfileForTemplate(templateId));
					update = true;
				}
			}

			if (update)
			{
				// Cached ACL nodes may predate the nodes just created, so the cache is dropped.
				this.m_cacheAcls.Clear();
				if (Sioux.IsWarning) Sioux.Warning("Default ACL configuration was missing or incomplete. Default settings have been used to correct this problem");
				Config.SaveLater();
			}

			// Called last, once the GUID and the default ACL nodes exist.
			OnInitializing();
		}

		protected virtual void OnInitializing()
		{
		}

		/// <summary>
		/// Created once: the SecretFactory result if not null (the default factory returns null),
		/// otherwise a provider over the certificates node. Changing SecretFactory after first use
		/// has no effect.
		/// </summary>
		[Obsolete("=> WatchdocContext")]
		public ISecretProvider Secrets => m_secret ?? (m_secret = (this.SecretFactory?.Invoke(this)) ?? new SecretProvider(this.Context.GetConfigNode("certificates", true)));

		protected bool HasValidToolsCertificate()
		{
			// A missing tools secret counts as invalid. Validity is checked against local time.
			this.Secrets.TryGetSecret("tools", out X509Certificate2 toolsCert);
			if (toolsCert == null)
			{ // cert is missing
				return false;
			}
			return CertificateHelper.CheckCertificateIsCurrent(toolsCert, DateTime.Now);
		}

		protected bool HasValidServerCertificate()
		{
			var cert = this.ServerCertificate;
			if (cert == null)
			{ // missing
				return false;
			}
			return CertificateHelper.CheckCertificateIsCurrent(cert, DateTime.Now);
		}

		protected virtual void GenerateToolCertificate()
		{
			if (Sioux.IsProfile) Sioux.Profile("Generating Tool certificate for server");
			var attrs = ServerCertificateAttributes.GetDefaultAclAttributes();
			// 3650 days is about ten years, and no private key is supplied. The old tools secret
			// is deleted before the new one is saved.
			var (cert, privateKey, chain) = CreateChildCertificate($"{this.Name}.Tools", null, attrs, TimeSpan.FromDays(3650));
			// save
			this.Secrets.DeleteSecret("tools");
			this.Secrets.SaveSecret("tools", cert, privateKey, chain);
		}

		/// <summary>Stop this server</summary>
		public virtual void Shutdown()
		{
		}

		/// <summary>Allow the server to reload some info</summary>
		public virtual bool Update()
		{
			// Reloads the node and rereads identity: a missing @id becomes empty and a missing
			// @item-guid null. The method always returns false.
			m_config.Update();
			this.Id = m_config.GetString("@id", String.Empty);
			this.Guid = m_config.GetString("@item-guid", null);
			ResetInternalCache();
			// The context's id is reset only in a first-time context, and only when it differs
			// from the reloaded Id.
			if (this.Context.IsFirstTime && this.Context.ServerId != this.Id)
			{
				this.Context.ResetInternalServerId();
			}
			return false;
		}

		/// <summary>Start this server</summary>
		public virtual void Start()
		{
		}

		/// <summary>Stop this server</summary>
		public virtual void Stop()
		{
			// Stop only withdraws the web services; nothing else is released here.
			if (this.Context.WebServices != null)
			{
				RemoveWebServices(this.Context.WebServices);
			}
		}

		/// <summary>Test if this server is running</summary>
		public virtual bool IsRunning => false;

		/// <summary>Called when the server configuration has changed</summary>
		/// <param name="section">XPath of the section that has changed (or changes!)</param>
		/// <param name="delayNotify">If true, post a COMMIT message after the transaction</param>
		public virtual void ConfigHasChanged(string section, bool delayNotify = false)
		{
			if (Sioux.IsInfo) Sioux.Info("Config section has changed: " + section + " [" + (delayNotify ? "Delayed" : "Immediate") + "]");
		}

		/// <summary>Notify other servers that they need to update themselves because the config has probably changed</summary>
		public virtual void NotifyConfigEvent()
		{
		}

		/// <summary>Configured hostname to use by clients for remoting (Host name, IP address or URI)</summary>
		public virtual string RemotingHostName => m_config.GetString("remoting-hostname", this.Context.ServerDns);

		/// <summary>Configured IP Address to use by server with more than one NIC (default: 0.0.0.0, all interfaces)</summary>
		public virtual string RemotingIP => m_config.GetString("remoting-ip", "0.0.0.0");

		/// <summary>Configured port to use by clients for remoting (default: 5744)</summary>
		public virtual int RemotingPort => m_config.GetInt("remoting-port", 5744);

		/// <summary>Name of remoted object</summary>
		public virtual string RemotedObjectName => m_config.GetString("remoted-name", "Watchdoc");

		/// <summary>Configured value to determine if remoting is done via TCP or SSL (default: false)</summary>
		public virtual bool RemotingUseSSL => m_config.GetBoolean("remote-use-ssl", false);

		public virtual void OutputServerStatus(CrystalXmlWriter builder, StringBuilder sb)
		{
		}

		/// <summary>Various local settings</summary>
		public WatchdocServerSettings Settings { get; }

		/// <summary>Local settings from /config/server/local</summary>
		protected ConfigNode m_config;

		/// <summary>Cached values</summary>
		private string m_cacheSiteName;
		private string m_cacheAdminMail;
		private string m_cacheAdminName;
		private string m_cacheAdminPhone;

		private ISecretProvider m_secret;

		/// <summary>Releases resources</summary>
		void IDisposable.Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Release resources</summary>
		/// <param name="disposing">If True, release managed resources</param>
		protected virtual void Dispose(bool disposing)
		{
			// Stop runs only when IsRunning reports true; the base IsRunning is always false.
			if (disposing)
			{
				// release managed objects
				if (this.IsRunning)
				{ // stop !
					Stop();
				}
			}
		}

		#endregion

		#region IReplicableItem Members...

		string IReplicableItem.ItemType => DefaultServerConfigXPath;

		string IReplicableItem.ItemGUID => this.Guid;

		long IReplicableItem.ItemVersion => m_config.GetLong("@item-version", 0L);

		string IReplicableItem.ItemLocalId => this.Id;

		bool IReplicableItem.ItemScopeIsLocal => false;

		DateTime IReplicableItem.ItemLastModified => m_config.GetDate("@item-modified", DateTime.MinValue);

		DateTime IReplicableItem.ItemLastModifiedUtc => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		string IReplicableItem.ItemEtag => m_config.GetString("@item-etag", null);

		string IReplicableItem.ItemOwner => null;

		string IReplicableItem.ItemGetData(out string format)
		{
			format = "xml";
			// The whole local node, attributes included, is the replicated payload.
			return m_config.OuterXml;
		}

		List<IReplicableItem> IReplicableItem.ItemGetDependencies()
		{
			return null;
		}

		#endregion

		#region Web Services...

		IDisposable m_webServicesPublication;

		protected abstract IDspWebApplication CreateWebApplicationHandler();

		public void PublishWebServices(DspServicesDirectory services)
		{
			var app = CreateWebApplicationHandler();
			// The handle is kept so RemoveWebServices can withdraw the publication.
			m_webServicesPublication = services.Publish(app, true);
		}

		public void RemoveWebServices(DspServicesDirectory services)
		{
			// A second call does nothing, since the handle is cleared.
			m_webServicesPublication?.Dispose();
			m_webServicesPublication = null;
		}

		#endregion

		#region ACLs

		public ProfileAclChain GetAclChain(string templateId, ProfileAclChain chain)
		{
			Contract.NotNullOrEmpty(templateId, nameof(templateId));
			// A null chain starts a new one, and a chain for another template throws. This
			// server's node is appended either way.
			if (chain == null)
			{
				chain = new ProfileAclChain(templateId);
			}
			else if (chain.TemplateId != templateId)
			{
				throw new ArgumentException("The supplied chain does not match the specified template id", nameof(chain));
			}

			chain.Add(GetAclNode(templateId));

			return chain;
		}


		public ProfileAclNode GetAclNode(string templateId)
		{
			// Nodes are built once per template and reused until ResetInternalCache or Init clears
			// the cache.
			var node = this.m_cacheAcls.Get(templateId);
			if (node == null)
			{
				node = new ProfileAclNode(this.Context.Profiles, ProfileScope.Server, "local", m_config, templateId);
				this.m_cacheAcls.Set(node);
			}
			return node;
		}

		/// <summary>Invalidate a cached ACL node</summary>
		public void UpdateAclNode(string templateId, XmlNode node, bool dontSaveNow)
		{
			Contract.NotNull(templateId, nameof(templateId));
			Contract.NotNull(node, nameof(node));

			// get the cached node
			var acl = GetAclNode(templateId);

			// apply changes
			acl.UpdateInfo(node);

			if (dontSaveNow)
			{ // will be saved after completing a larger group of changes in another node
				Config.SaveLater();
			}
			else
			{
				Config.Save();
			}
		}

		public Profile GetSecurityProfile(string templateId)
		{
			var acl = GetAclNode(templateId);
			var profile = acl.GetProfile();

			if (profile == null)
			{ // inherit from server profile
				// Only PT_QUEUE_USAGE and PT_WEB_ADMIN have a server fallback. Any other template
				// with no profile throws.
				switch (templateId)
				{
					case ProfileManager.TemplateQueueUsage: profile = this.Context.Profiles.GetProfile(ProfileManager.ProfileServerQueueUsage, false); break;
					case ProfileManager.TemplateWebAdmin: profile = this.Context.Profiles.GetProfile(ProfileManager.ProfileServerWebAdmin, false); break;
					default: throw new ArgumentException("Profile Template '" + templateId + "' not supported", nameof(templateId));
				}
			}
			return profile;
		}

		#endregion

		#region Printer Queues...

		/// <summary>Update the configuration of the server/local</summary>
		public void UpdateQueueInfo(string xml, bool sync = false)
		{
			// The queue type is captured before anything is replaced, so a change can be detected
			// once Settings reloads from the new XML.
			Contract.NotNullOrEmpty(xml, nameof(xml));

			// type of queue of this instance before the update
			var prevType = this.Settings.QueueType;

			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				throw new ArgumentException("Invalid XML data! " + e.Message, e);
			}

			XmlElement root = doc.DocumentElement;
			if (root == null || root.Name != "local") throw new ArgumentException("root node 'local' expected!", nameof(xml));
			// An update addressed to another server is rejected before anything is locked or
			// changed.
			if (root.GetAttribute("id") != this.Id) throw new ArgumentException("The XML document is referencing a different server than " + this.Id + " (=" + root.GetAttribute("id") + ")");

			lock (this)
			{
				// keep any start/stop times from our current config
				var oldCheckout = doc.SelectSingleNode("/local/checkout");
				// Any checkout sent by the caller is dropped and replaced by a copy of the current
				// one, so this update never changes checkout settings.
				if (oldCheckout != null && oldCheckout.ParentNode != null)
				{
					lock (oldCheckout.ParentNode) oldCheckout.ParentNode.RemoveChild(oldCheckout);
				}

				var currentServerCheckout = m_config.SelectSingleNode("checkout");
				if (currentServerCheckout != null)
				{
					root.AppendChild(doc.CreateElement("checkout")).InnerXml = currentServerCheckout.InnerXml;
				}

				// replace the current node in the configuration by the new one
				XmlNode serverNode = m_config.Node;
				if (serverNode == null)
				{
					throw new InvalidOperationException("Node '" + this.Id + "' not found in config");
				}
				// Only the children of the local node are replaced. Its own attributes, including
				// @id and @item-guid, stay, and the replication attributes are rewritten below.
				serverNode.InnerXml = root.InnerXml;
				m_config.Update();

				// if the type of queue changed, we need to restart all printers that were using the old type!
				if (prevType != this.Settings.QueueType)
				{
					foreach (var grp in this.Context.FindPrinterGroups((grp) => grp.Type == QueueType.UseServer))
					{
						foreach (var prn in grp.GetMembers())
						{
							if (prn.ConfigNode.GetString("queue-type", "USEGROUP") == "USEGROUP")
							{
								if (Sioux.IsDebug) Sioux.Debug("Restarting queue '" + prn.Id + "' of modified server '" + this.Id + "' ...");
								prn.Reboot();
							}
						}
					}
				}

				// update the attributes of the node
				if (sync)
				{
					// With sync, replication metadata is copied from the incoming root so it
					// matches the sender. A missing item-modified-utc falls back to item-modified
					// converted to UTC.
					m_config.SetLong("@item-version", KTL.GetAttributeLong(root, "item-version", 0L));
					var modified = KTL.GetAttributeDate(root, "item-modified", DateTime.MinValue);
					m_config.SetDate("@item-modified", modified);
					m_config.SetDate("@item-modified-utc", KTL.GetAttributeDate(root, "item-modified-utc", modified.ToUniversalTime()));
					m_config.SetString("@item-etag", KTL.GetAttribute(root, "item-etag", null));
				}
				else
				{
					// A local edit bumps the version (7 becomes 8), stamps both times and issues a
					// fresh etag, so replicas see a newer item.
					m_config.SetLong("@item-version", ((IReplicableItem)this).ItemVersion + 1L);
					m_config.SetDate("@item-modified", DateTime.Now);
					m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
					m_config.SetString("@item-etag", System.Guid.NewGuid().ToString());
				}

				// save the local configuration
				Config.SaveLater();

				// Runs after the new metadata is written, so cached names, ACLs and Settings are
				// rebuilt from the replaced node.
				ResetInternalCache();
			}
		}

		/// <summary>Update the pricing information of the local server</summary>
		/// <param name="xml">Pricing information as a chunk of Xml data</param>
		public void UpdatePricingInfo(string xml)
		{
			Contract.NotNull(xml, nameof(xml));

			var doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException e)
			{
				throw new ArgumentException("Invalid XML data! " + e.Message, e);
			}

			string rname = doc.DocumentElement?.Name;
			// Only a checkout or cost root is accepted. It maps to the child of the same name,
			// which is created if missing.
			if (rname != "checkout" && rname != "cost") throw new ArgumentException("Root node 'checkout' or 'cost' expected!", nameof(xml));

			lock (this)
			{
				XmlNode serverCheckout = m_config.Node;
				if (serverCheckout == null) throw new InvalidOperationException("Node 'server/local' not found in config");
				XmlNode scheckout = serverCheckout.SelectSingleNode(rname) ?? m_config.CreateNode(rname);
				// Only the content is copied; attributes on the incoming root are ignored.
				scheckout.InnerXml = doc.DocumentElement.InnerXml;

				m_config.Update();

				// update the attributes of the node
				m_config.SetLong("@item-version", ((IReplicableItem)this).ItemVersion + 1L);
				m_config.SetDate("@item-modified", DateTime.Now);
				m_config.SetDate("@item-modified-utc", DateTime.UtcNow);
				m_config.SetString("@item-etag", System.Guid.NewGuid().ToString());

				// Saved at once, unlike UpdateQueueInfo, which defers with SaveLater.
				Config.Save();
				ResetInternalCache();
			}
		}

		#endregion
	}

}
