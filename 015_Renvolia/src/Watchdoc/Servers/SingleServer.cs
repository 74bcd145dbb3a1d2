using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Renvolia.Watchdoc.Servers
{
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Messaging.KeyExchange;
	using Renvolia.Security;
	using Renvolia.Security.Certificates;
	using Renvolia.Security.Cryptography;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools.Security;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.SpoolMonitor.Certificates;
	using Renvolia.Watchdoc.Servers.Domains;
	using Renvolia.Watchdoc.Servers.Proxies;
	using Renvolia.Tools;
	using JetBrains.Annotations;

	/// <summary>
	/// Serveur Watchdoc en mode SIN
	/// </summary>
	[PublicAPI]
	public class SingleServer : WatchdocServer, ISingleServerView
	{
		// ReSharper disable InconsistentNaming

		/// <summary>Log spécialisé pour les messages du serveur</summary>
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Renvolia.Diagnostics.SiouxSink("SRV", "SingleServer");
		// ReSharper restore InconsistentNaming

		#region Ctor...

		/// <summary>Wrapper proxy pour un serveur en étant son propre propriétaire</summary>
		private readonly WrapperProxy m_selfProxy;

		/// <summary>Certificat de ce serveur</summary>
		private X509Certificate2? m_certificate;

		/// <summary>Url de ce serveur, utilisée pour contacter d'autres serveurs</summary>
		private Uri? m_cachedUri;

		public SingleServer(WatchdocContext context)
			: base(context)
		{
			m_selfProxy = new WrapperProxy(this);
		}

		#endregion

		/// <summary>Type du serveur</summary>
		public override WatchdocServerType Type => WatchdocServerType.Single;

		/// <summary>
		/// This defaults to false when the setting is absent.
		/// </summary>
		public override bool ClientUseServerLocation => m_config.GetBoolean("client-uses-server-site", false);

		/// <summary>Certificat du serveur</summary>
		public override X509Certificate2 ServerCertificate => m_certificate ??= GetRootCertificate(false).certificate;

		protected override Renvolia.Web.Hosting.IDspWebApplication CreateWebApplicationHandler()
		{
			if (Sioux.IsProfile) Sioux.Profile("Creating HTTP Controller for Single Server...");

			var factory = new Renvolia.Web.Mvc.Factories.LambdaMvcControllerFactory<WatchdocSingleHttpController>(_ => new WatchdocSingleHttpController(this));

			// The route is "/" plus the lowercased product name plus "/server", which is the path
			// a slave endpoint is built on.
			return new Renvolia.Web.Mvc.MvcApplication(Oem.Watchdoc.Name + "Server", "/" + Oem.Watchdoc.Name.ToLowerInvariant() + "/server", null, factory, null, null);
		}

		#region Server Proxy...

		/// <summary>Point de publication de la version publique du service</summary>
		public Uri Uri => m_cachedUri ??= new Uri(m_config.GetString("domain-uri", Context.HttpServer?.GetExternalUrl("/watchdoc/server") ?? ("dummy://" + this.Id)));

		/// <summary>True si le serveur est autoritaire pour prendre des dcisions, false si il doit attendre les instructions d'un Master</summary>
		bool IServerView.IsAuthoritative => true;

		/// <summary>True si le serveur est l'instance locale, false si il sagit dune instance distante</summary>
		bool IServerView.IsLocal => true;

		#endregion

		#region Endpoint...

		/// <summary>Nom DNS public de ce serveur</summary>
		public string Dns => Context.ServerDns;

		/// <summary>Alias DNS principal de ce serveur</summary>
		public string DnsAlias => Context.ServerAliasDns;

		/// <summary>Adresse IP Publique de ce serveur</summary>
		public string PublicAddress => Context.ServerPublicIp;

		#endregion

		#region Server Tags...

		/// <summary>Tags attachs ce serveur</summary>
		public HashSet<string> Tags => Context.ServerTags;

		#endregion

		/// <summary>
		/// This hides the base Proxy and exposes the typed wrapper created in the constructor.
		/// </summary>
		public new ISingleServerProxy Proxy => m_selfProxy;

		#region Remote Calls...

		/// <summary>Collect informations on the local server</summary>
		internal (string, string, string, DateTimeOffset) OnPing(string from, DateTimeOffset time, string version, TimeSpan? uptime)
		{
			// The caller version may be null and is then logged as "???".
			if (Sioux.IsProfile) Sioux.Profile($"Received Single Ping from '{from}' (v{version ?? "???"}, remote time {time:O})");
			// The local current time is returned with the identity.
			return (this.Id, this.Version, this.Guid, DateTimeOffset.Now);
		}

		/// <summary>
		/// Retourne la définition du nœud local
		/// </summary>
		/// <returns>Descripteur du serveur</returns>
		internal ServerDescriptor OnGetServerDescriptor()
		{
			// A single server belongs to no domain, so Domains is null.
			return new ServerDescriptor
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
				Domains = null
			};
		}

		/// <summary>Crée un nouveau domaine Watchdoc maître</summary>
		/// <param name="domainId">Nom du nouveau domaine</param>
		/// <param name="domainName">Nom du nouveau domaine</param>
		/// <param name="domainDesc">Description du nouveau domaine</param>
		/// <returns>Description du serveur</returns>
		internal ServerDescriptor OnCreateDomainAsMaster(string domainId, string domainName, string domainDesc)
		{
			// NB: ONLY call this method from an OUTSIDE client !

			var master = this.UpgradeToNewDomainMaster(domainId, domainName, domainDesc);

			Sioux.Info("Restarting server role from SINGLE to MASTER...");

			// switch to the new role (synchronously)
			try
			{
				if (Sioux.IsDebug) Sioux.Debug("Shutting down current Single instance...");
				this.Stop();
				this.Shutdown();

				// Create and initialize the new server instance
				this.Context.Server = master;

				if (Sioux.IsDebug) Sioux.Debug("Initializing new Master Server instance...");
				master.Init();

				if (Sioux.IsDebug) Sioux.Debug("Starting new Master Server instance...");
				master.Start();

				if (this.Context.WebServices != null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Plublishing Master Server REST API...");
					master.PublishWebServices(this.Context.WebServices);
				}
			}
			catch(Exception e) when (!e.IsFatalError())
			{
				// Only non-fatal errors are logged here. The domain settings were already saved by
				// UpgradeToNewDomainMaster, so a failed switch still leaves the MASTER role on
				// disk.
				Sioux.Fatal("Server switching has failed and the service is probably CRASHED! You *MUST* restart the service and inspect the logs", e);
				throw;
			}

			if (Sioux.IsDebug) Sioux.Debug($"Server is now running in Master mode and listening on {master.Proxy.Uri}");

			var view = master.DomainController;

			Sioux.EventLog($"The local {Oem.Watchdoc.Name} Server has been promoted to a Master Role, and will start accepting new Slave servers for new domain {view.Id} ({view.Guid}), listening on end point {master.Proxy.Uri}.", System.Diagnostics.EventLogEntryType.Information);
			Renvolia.Configuration.Config.Save();

			// The descriptor comes from the new master, not from this stopped instance.
			return master.Proxy.GetServerDescriptor();
		}

		/// <summary>Joindre un domaine en tant que serveur Slave</summary>
		/// <param name="domainId">Nom du domaine filiale</param>
		/// <param name="masterUri">Url du serveur Maître</param>
		/// <param name="force">Force le redmarrage du service</param>
		/// <returns>Descripteur du serveur</returns>
		/// <remarks>ONLY call this method from an OUTSIDE client Server and NOT Domain object is internal version remains old!</remarks>
		internal ServerDescriptor OnJoinDomainAsSlave(string domainId, string masterUri, bool force)
		{
			// NB: ONLY call this method from an OUTSIDE client !

			if (Sioux.IsInfo) Sioux.Info("Contacting Master server at: '" + masterUri + "' for domain: '" + domainId + "' ...");
			var master = GetViewForMasterServer(new Uri(masterUri), domainId);

			// NOTE: if the domain is different...
			if (master.DomainId != domainId)
			{
				throw new InvalidOperationException($"The Master server at: '{master.Uri}' is in domain: '{master.DomainId}' while we were expecting it to be in domain: '{domainId}'.");
			}

			if (Sioux.IsInfo) Sioux.Info("Requesting Metadata of domain: '" + domainId + "' ...");
			// Metadata is fetched here only to log the join. JoinExistingDomainAsSlave fetches and
			// checks it again.
			var metadata = master.Proxy.GetDomainMetadata();

            var path = "/" + Oem.Watchdoc.Name.ToLowerInvariant() + "/server";
			var dns = this.Context.ConfigServer.GetString("local/join-domain-with-dns");
            if(!string.IsNullOrEmpty(dns))
            {
                dns = dns.Trim();
            }

            // The endpoint host is chosen in order: the explicit join-domain-with-dns value, then
            // the public IP if join-domain-with-ip is set, then the server DNS. A value of only
            // spaces trims to empty and falls through.
            if (string.IsNullOrEmpty(dns) && this.Context.ConfigServer.GetBoolean("local/join-domain-with-ip", false))
                dns = Context.ServerPublicIp;

			if (string.IsNullOrEmpty(dns))
				dns = Context.ServerDns;

            // The scheme is always https and the port is always 5753, whatever the host. The path
            // is the same one the web application is published on.
            var slaveUri = string.Format("{0}://{1}:{2}{3}", "https", dns, 5753, path);
			if (Sioux.IsInfo) Sioux.Info($"Join domain {metadata.Id} (v{metadata.ItemVersion}, {metadata.ItemGUID}) managed by Master {metadata.PrimaryServer}, using local endpoint {slaveUri} ...");

			SlaveServer slave;
			try
			{
				// this will change the context server by a slave and republish the web services
				slave = this.JoinExistingDomainAsSlave(master.Proxy, new Uri(slaveUri), force);
			}
			catch (Exception e)
			{
				if (Sioux.IsFatal) Sioux.Fatal($"Attempt to join domain {metadata.Id} (v{metadata.ItemVersion}, {metadata.ItemGUID}) managed by Master {metadata.PrimaryServer}, using local endpoint {slaveUri} as failed!", e);

				// remove slave from signup
				var token = new byte[] { 1, 2, 3, 4 };
				master.Proxy.LeaveDomainAsSlave(this.Context.Server.Id, null, token);

				throw new InvalidOperationException("Server failed to join domain " + domainId + " located at " + masterUri + ": " + e.Message, e);
			}
			// le slave server a été créé à partir du foreign...

			if (Sioux.IsInfo) Sioux.Info("We are now part of " + slave.DomainId + " as Slave " + slave.Id + " (" + slave.Guid + ") !");

			Sioux.Info("Restarting server role from SINGLE to SLAVE...");

			// switch to the new role (synchronously)
			try
			{
				if (Sioux.IsDebug) Sioux.Debug("Shutting down current Single instance...");
				this.Stop();
				this.Shutdown();

				// Create and initialize the new server instance
				Context.Server = slave; // dforce le WatchdocContext remplacer le server

				if (Sioux.IsDebug) Sioux.Debug("Initializing new Slave Server instance...");
				slave.Init();

				if (Sioux.IsDebug) Sioux.Debug("Starting new Slave Server instance...");
				slave.Start();

				if (Context.WebServices != null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Publishing Slave Server REST API...");
					slave.PublishWebServices(Context.WebServices);
				}

				// this server is a slave, tell the login service to reinit (and accept remote login processes)
				Context.OperationStarterService.ReInit().Wait();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Fatal("Server switching has failed and the service is probably CRASHED! You *MUST* restart the service and inspect the logs", e);
				throw;
			}

			if (Sioux.IsDebug) Sioux.Debug("Server is now running in Slave mode and listening on " + slaveUri);

			Sioux.EventLog($"The local {Oem.Watchdoc.Name} Server is now a member of domain {master.DomainId} ({master.DomainGuid}), and will act as a Slave to Master server {master.Id} at {master.Uri}. It will listen on endpoint {slaveUri} which should be reachable by remote {Oem.Watchdoc.Name} Servers", System.Diagnostics.EventLogEntryType.Information);

			return slave.Proxy.GetServerDescriptor();
		}

		#endregion

		#region Server Upgrade...

		/// <summary>Crée un nouveau domaine où est situé ce nœud et en passe Maître du domaine</summary>
		/// <param name="domainId">Nom du domaine</param>
		/// <param name="name">Nom du domaine</param>
		/// <param name="description">Description du domaine</param>
		public MasterServer UpgradeToNewDomainMaster([NotNull] string domainId, [NotNull] string name, [NotNull] string description)
		{
			if (Sioux.IsInfo) Sioux.Info("Upgrading configuration of this server to be a Master of new domain " + domainId + " (name=" + name + ", description=" + description + ") ...");

			// create new domain
			if (Sioux.IsDebug) Sioux.Debug("Initializing new domain " + domainId + " ...");

			// The returned GUID keys the secure configuration algorithm below.
			string domainGuid = MasterDomainControllerView.CreateNewMasterDomain(Context, domainId, name, description, this.Id);

			Sioux.Info("Created new domain " + domainId + " with GUID " + domainGuid);

			// le serveur doit maintenant être master de ce nouveau domaine
			if (Sioux.IsDebug) Sioux.Debug("Adding MASTER role to this server...");
			m_config.SetString("site-mode", "MASTER");
			Sioux.Info("New role MASTER added to this server");

			// The secure config is rekeyed with the new domain GUID and a null algorithm type.
			this.Context.SecureConfig.ChangeAlgorithm(this.Context.SecureConfig.CreateAlgorithm(null, domainGuid));

			// Regenerate the server certificate
			m_config.RemoveNode("root-certificate");

			// The tools and printApi certificates are children of the root certificate, which is
			// being removed, so they are deleted with it.
			Secrets.DeleteSecret("tools");
			Secrets.DeleteSecret("printApi");

			// The configuration is saved before the MasterServer is built, so the master reads the
			// MASTER role and the new domain.
			Renvolia.Configuration.Config.Save();

			var master = new MasterServer(Context, null);

			// propagate the licence/secret factories
			if (this.SecretFactory != null)
				master.SecretFactory = this.SecretFactory;

			return master;
		}

		/// <summary>Redmarrer ce serveur en slave de domaine</summary>
		/// <param name="masterServerProxy">Master server view to contact</param>
		/// <param name="externalUri">External Uri valid accross the domain</param>
		/// <param name="force">Force le redmarrage du dernier slave</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="masterServerProxy"/> est null.</exception>
		public SlaveServer JoinExistingDomainAsSlave([NotNull] IDomainMasterProxy masterServerProxy, [NotNull] Uri externalUri, bool force)
		{
			// Only the proxy is checked here. A null externalUri is passed on to the master.
			Contract.NotNull(masterServerProxy, nameof(masterServerProxy));

			if (Sioux.IsInfo) Sioux.Info($"Upgrading this server to SLAVE status of existing domain managed by server: '{masterServerProxy.Id}' at: '{masterServerProxy.Uri}' ...");

			if (force)
			{
				Sioux.Warning("Requesting a FORCED upgrade to Slave status! If there is a different server with the same name, it will be evicted from the domain and will start failing!");
			}

			// get the domain meta data
			var context = this.Context;
			var metadata = masterServerProxy.GetDomainMetadata();
			if (metadata == null || string.IsNullOrEmpty(metadata.Id))
				throw new InvalidOperationException("Failed to obtain the domain metadata from the master server");

			// download the public certificate of the master server
			var (publicKey, certificate) = masterServerProxy.GetPublicCerts();

			// This throws if the certificate text is not valid base64.
			var cert = new X509Certificate2(Convert.FromBase64String(certificate));

			// get our the server information
			var primaryServerInfo = masterServerProxy.GetServerDescriptor();
			if (primaryServerInfo == null)
				throw new InvalidOperationException("Failed to obtain the primary server information");
			if (string.IsNullOrEmpty(primaryServerInfo.Id))
				throw new InvalidOperationException("Obtained empty Primary server information");

			// request the metadata
			if (Sioux.IsDebug) Sioux.Debug("Requesting permission to join domain " + metadata.Id + " ...");
			// Join permission is asked only after metadata, certificates and descriptor are read,
			// so a master that cannot answer those is never asked to add this server.
			masterServerProxy.RequestJoinDomainAsSlave(this.Id, this.Guid, externalUri, ServerSynchMode.Bidi, force);
			if (Sioux.IsInfo) Sioux.Info("Got permission to join domain " + metadata.Id);

			// upgrade our domain controller to slave
			if (Sioux.IsDebug) Sioux.Debug("Initializing local view of domain " + metadata.Id + " ...");
			SlaveDomainControllerView.InitializeSlaveDomain(this, metadata, primaryServerInfo, masterServerProxy.Uri, ServerSynchMode.Bidi, publicKey, certificate);

			var slaveView = new SlaveDomainControllerView(context);
			slaveView.Load();

			// download the slave client certificate from the master
			if (Sioux.IsDebug) Sioux.Debug("Downloading slave credentials from master...");

			var key = "aes";
			byte[] masterChallengeHash;
			// The exchange uses the public key of the certificate downloaded from the master. The
			// derived shared secret is stored with the credentials.
			using (var rsa = CertificateHelper.GetPublicKey(cert))
			using (var clientSession = new KeyExchangeClientSession(rsa, key))
			{
				var challenge = clientSession.CreateChallenge();
				var response = masterServerProxy.DownloadNewSlaveCredentials(this.Id, this.Guid, challenge, key);
				var credentials = clientSession.Decrypt(response);

				// this is the hash of the slave credentials, as provided by the master.
				// we will need to send this hash back to the master to complete the inscription.
				using (var sha256 = HashAlgorithmHelper.CreateSha256())
				{
					masterChallengeHash = sha256.ComputeHash(credentials);
				}

				var secret = Convert.ToBase64String(clientSession.DeriveSharedSecret());

				slaveView.ImportSlaveCredentials(credentials, secret);
			}

			if (Sioux.IsInfo) Sioux.Info("Successfully obtained our slave credentials from the master server");

			// we need to confirm that we can create the private key, or we can leave the master in a broken state
			// => we send back the hash of our credentials to itself, and expect to get back the proper AccessToken!
			if (Sioux.IsDebug) Sioux.Debug("Acknowledging domain join with master ...");
			// This must run after ImportSlaveCredentials has succeeded. The master only validates
			// the inscription once it receives the hash computed from the decrypted credentials.
			masterServerProxy.CompleteAddingSlaveToDomain(this.Id, this.Guid, masterChallengeHash);
			if (Sioux.IsInfo) Sioux.Info("Master has validated our inscription successfully in the domain");

			// we can switch to slave mode !
			slaveView.CompleteJoiningDomain();

			// le serveur doit maintenant être slave de ce domaine
			if (Sioux.IsDebug) Sioux.Debug("Adding SLAVE role to this server...");
			m_config.SetString("site-mode", "SLAVE");
			if (Sioux.IsInfo) Sioux.Info("New role SLAVE added to this server");

			// Unlike the master path, which passes a null type, this keeps the current algorithm
			// type and only rekeys it with the domain GUID.
			this.Context.SecureConfig.ChangeAlgorithm(this.Context.SecureConfig.CreateAlgorithm(this.Context.SecureConfig.Algorithm.Type, metadata.ItemGUID));

			// Restart the statistics services
			try
			{
				// A statistics failure does not abort the join. The stats service is only marked
				// offline.
				context.Statistics.Reboot();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (Sioux.IsWarning) Sioux.Warning(Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack().FormatMessage("whiteboard/alert/statscrashed", e.Message));
				context.StatusFlags.StatsIsOnline = false;
			}

			// Restart the SQL Database
			try
			{
				context.Bank.Reboot();
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Failed to reconnect to the Quota Database: [" + e.GetType().Name + "] " + e.Message);
			}

			// Regenerate the server certificate
			m_config.RemoveNode("root-certificate");

			Secrets.DeleteSecret("tools");

			Renvolia.Configuration.Config.Save();

			// Built after the config save, so the slave starts from the SLAVE role on disk.
			var slave = new SlaveServer(context, slaveView);

			if (this.SecretFactory != null) slave.SecretFactory = this.SecretFactory;

			if (Sioux.IsInfo) Sioux.Info("Downloading printApiKey");
			// The local printApi secret is replaced by the one issued by the master, not
			// regenerated. If the request below throws, no printApi secret remains.
			Secrets.DeleteSecret("printApi");
			// This needs slave.MessageSigner, so the slave server must be built before the key is
			// requested.
			var (printApiCert, printApiPubCert) = masterServerProxy.RequestPrintApiKey(Id, Guid, slave.MessageSigner);
			slaveView.ImportPrintApiKey((printApiCert, printApiPubCert));
		

			return slave;
		}

		public static ForeignMasterView GetViewForMasterServer([NotNull] Uri masterUri, string domainId)
		{
			// A null Uri fails here, before any view is created.
			Contract.NotNull(masterUri, nameof(masterUri));

			// The view is loaded before it is returned, so callers get it populated or an
			// exception.
			var master = new ForeignMasterView(masterUri, domainId);
			master.LoadInfos();
			return master;
		}

		public static ForeignSlaveView GetViewForSlaveServer([NotNull] Uri slaveUri, string domainId)
		{
			// A null Uri fails here, before any view is created.
			Contract.NotNull(slaveUri, nameof(slaveUri));

			var slave = new ForeignSlaveView(slaveUri, domainId);
			slave.LoadInfos();
			return slave;
		}

		public static RemoteSingleView GetViewForRemoteServer([NotNull] Uri serverUri)
		{
			// A null Uri fails here, before any view is created.
			Contract.NotNull(serverUri, nameof(serverUri));

			var remote = new RemoteSingleView(serverUri);
			remote.LoadInfos();
			return remote;
		}
		#endregion

		#region Server Xml Config...

		protected override void OnInitializing()
		{
			if (Sioux.IsProfile) Sioux.Profile("OnInitializing the server " + this.Name);

			// bootstrap

			if (!HasValidServerCertificate())
			{
				GenerateRootCertificate();

				// SaveLater defers the write, so the new certificates stay in memory until the
				// configuration is flushed.
				Renvolia.Configuration.Config.SaveLater();
			}

			//printApi
			if (!HasPrintApiCertificate())
			{
				GeneratePrintApiCertificate();
				Renvolia.Configuration.Config.SaveLater();
			}

			// Tools ?
			if (!HasValidToolsCertificate())
			{
				// A tools certificate failure is only logged, so initialization still completes
				// without it. Root and printApi failures propagate.
				try
				{
					GenerateToolCertificate();
					Renvolia.Configuration.Config.SaveLater();
				}
				catch (Exception e)
				{
					if (Sioux.IsFatal) Sioux.Fatal("Error while generating the tools certificate", e);
				}
			}
		}

		protected override AsymmetricAlgorithm GetPrivateKey(string keyId)
		{
			// Only the "printApi" key id is supported. Any other id, or a missing secret, throws.
			if(keyId == "printApi")
			{
				if (Secrets.TryGetSecret("printApi", out _, out var privateKey, out var _))
					return privateKey; 
				else
					throw new InvalidOperationException("Could not retreive printApiKey");
			}

			throw new InvalidOperationException("Cannot retrieve key " + keyId + ", unknown keyId");
		}

		protected override AsymmetricAlgorithm GetPublicKey(string keyId)
		{
			if (keyId == "printApi")
			{
				if (Secrets.TryGetSecret("printApi", out var pubKey, out var _, out var _))
					return pubKey.PublicKey.Key;
				else
					throw new InvalidOperationException("Could not retreive printApiKey");
			}

			throw new InvalidOperationException("Cannot retrieve key " + keyId + ", unknown keyId");
		}

		protected bool HasPrintApiCertificate()
		{
			Secrets.TryGetSecret("printApi", out var certificate);

			if (certificate == null)
				return false;

			// A certificate that is missing or not valid at the current local time is treated as
			// absent and regenerated.
			return CertificateHelper.CheckCertificateIsCurrent(certificate, DateTime.Now);
		}

		protected virtual void GeneratePrintApiCertificate()
		{
			if (Sioux.IsProfile) Sioux.Profile("Generating print api certificate for server");

			var attributes = ServerCertificateAttributes.GetDefaultAclAttributes();

			// A null private key makes CreateChildCertificate create a fresh RSA key. 3650 days is
			// about ten years from now.
			var (rootCert, rootKey, additionalCertificates) = this.CreateChildCertificate(
			this.Name + ".PrintApi",
				null,
				attributes,
				TimeSpan.FromDays(3650)
			);

			// Deleting first ensures the save replaces any expired certificate rather than adding
			// beside it.
			Secrets.DeleteSecret("printApi");
			Secrets.SaveSecret("printApi", rootCert, rootKey, additionalCertificates);
		}

		/// <summary>Extrait info root certificate du serveur</summary>
		/// <returns>Certificat associ au serveur</returns>
		private (X509Certificate2 certificate, AsymmetricAlgorithm privateKey) GetRootCertificate(bool includePrivateKey = false)
		{
			if (Sioux.IsProfile) Sioux.Profile("GetRootCertificate for server " + this.Name);

			var node = m_config.SelectSingleNode("root-certificate");
			// With no stored root certificate this returns nulls. ServerCertificate then stays
			// null and is re-read on each access until one is generated.
			if (string.IsNullOrEmpty(node?.InnerText)) return (null!, null!);

			var encoded = Convert.FromBase64String(node.InnerText);
			var p12 = CertificateHelper.LoadP12(encoded, Renvolia.Tools.KTL.GetAttribute(node, "key", string.Empty));
			var cert = CertificateHelper.ExtractFromP12(p12, out AsymmetricAlgorithm key, out _);
			// The private key is dropped unless explicitly requested, so ServerCertificate never
			// carries it.
			if (!includePrivateKey) key = null;
			return (cert, key);
		}

		private void GenerateRootCertificate()
		{
			if (Sioux.IsProfile) Sioux.Profile("Generating root certificate for server " + this.Name);

			var fromNow = DateTime.Now;

			// generate the private key
			var key = RSA.Create();

			// handcrafted expiration date (2039-12-31T23:59:59Z)
			var forever = new DateTime(643445855990000000L, DateTimeKind.Utc); 
			var cert = CertificateHelper.CreateRootCACertificate("CN=" + this.Id + " Server Root CA, OU=" + this.Name + ", O=" + Oem.Assembly.Manufacturer + ", C=com", key, fromNow, forever, null);
			// Caching here lets ServerCertificate return the new certificate without re-reading
			// the P12.
			m_certificate = cert;

			var password = Renvolia.Tools.Security.SecurityExtensions.GeneratePassword();

			// self signed certif
			var p12 = CertificateHelper.BuildP12(password, cert, key, null);

			// This keeps a single root-certificate node.
			m_config.RemoveNode("root-certificate");
			// add the certificate
			var node = m_config.CreateNode("root-certificate");
			Renvolia.Tools.KTL.SetAttribute(node, "id", "root");
			// The random P12 password is stored in the "key" attribute, where GetRootCertificate
			// and LoadServerCertificateKey read it back.
			Renvolia.Tools.KTL.SetAttribute(node, "key", password);
			Renvolia.Tools.KTL.SetAttribute(node, "issued", cert.NotBefore.ToUniversalTime());
			Renvolia.Tools.KTL.SetAttribute(node, "self-signed", true);
			node.InnerText = Convert.ToBase64String(p12);
		}

		public override (X509Certificate2 publicCert, AsymmetricAlgorithm privateKey, X509Certificate2[] certChain) CreateChildCertificate(string name, AsymmetricAlgorithm privateKey, JsonObject attributes, TimeSpan expiration)
		{
			if (Sioux.IsProfile) Sioux.Profile("CreateChildCertificate for server " + this.Name);
			var fromNow = DateTime.Now;

			// Create a new certificate for the tool
			string dn = "CN=" + Renvolia.Web.LdapEncoder.EscapeDn(name) + ", OU=" + Oem.Watchdoc.Name + "Servers, OU=" + (this.Context.License?.ClientName ?? "Generic") + ", O=" + Oem.Assembly.Manufacturer + ", C=com";

			if (privateKey == null) privateKey = RSA.Create();

			X509ExtensionCollection extensions = null;
			if (attributes != null)
			{
				extensions = new X509ExtensionCollection { ServerCertificateAttributes.ToAclAttributeExtension(attributes) };
			}

			X509Certificate2 cert;
			// The child certificate is signed by the root certificate and its private key. Without
			// a stored root both are null.
			using (var key = this.LoadServerCertificateKey())
			{
				cert = CertificateHelper.CreateCertificate(dn, privateKey, this.ServerCertificate, key, true, fromNow, fromNow.Add(expiration), extensions);
			}
			// No chain certificates are ever returned.
			return (cert, privateKey, null);
		}


		/// <summary>
		/// Only "tools" can be regenerated. Any other name throws.
		/// </summary>
		public override void RegenerateClientCertificate(string name)
		{
			switch (name)
			{
				case "tools":
				{
					GenerateToolCertificate();

					break;
				}
				default:
				{

					throw new NotImplementedException("Certificate with name " + name + " is unknown");
				}
			}
		}

		public override X509Certificate2 GetPrintApiPublicCertificate()
		{
			if (Secrets.TryGetSecret("printApi", out X509Certificate2 cert))
				return cert;

			throw new InvalidOperationException("Cannot load printApi public key, key is missing...");
		}

		public override X509Certificate2 GetRootCertificate()
		{
			return this.ServerCertificate;
		}

		private AsymmetricAlgorithm LoadServerCertificateKey()
		{
			var node = m_config.SelectSingleNode("root-certificate");
			string innerText = node?.InnerText;
			if (!string.IsNullOrEmpty(innerText))
			{
				CertificateHelper.ExtractFromP12(Convert.FromBase64String(innerText), Renvolia.Tools.KTL.GetAttribute(node, "key", ""), out var key, out _);
				return key;
			}

			return null;
		}

		protected override Renvolia.Crypto.IDataProtectionProvider CreateRootProtectorProvider()
		{
			// The seed is derived from Id and Guid, so it stays stable for one server and changes
			// with either. For example, Id "S1" and Guid "G" give "SINGLE:S1:G".
			var randomSeed = Slice.FromStringUtf8("SINGLE:" + this.Id + ":" + this.Guid);
			return Renvolia.Web.Hosting.DataProtection.WatchdocDataProtector.Create(randomSeed);
		}
		#endregion

		/// <summary>Proxy vers notre propre instance</summary>
		[System.Diagnostics.DebuggerNonUserCode]
		private class WrapperProxy : ISingleServerProxy, IServerProxy, IDisposable
		{
			private SingleServer m_server;

			/// <summary>
			/// The proxy holds the server until it is disposed.
			/// </summary>
			public WrapperProxy(SingleServer server)
			{
				m_server = server;
			}

			IServerView IServerProxy.ServerView => m_server;

			public ISingleServerView View => m_server;

			public bool IsLocal => true;

			/// <summary>
			/// After Dispose, Id and Uri return null instead of throwing.
			/// </summary>
			public string Id => m_server?.Id;

			public Uri Uri => m_server?.Uri;

			public bool IsAvailable => true;

			public bool IsSecure => true;

			/// <summary>
			/// Start and Stop are no-ops because the proxy calls the local instance directly.
			/// </summary>
			public void Start()
			{
			}

			public void Stop()
			{
			}

			/// <summary>
			/// The local proxy is never contacted over the network, so it has no last seen, attempt
			/// or error.
			/// </summary>
			DateTime? IServerProxy.LastSeen => null;

			DateTime? IServerProxy.LastAttempt => null;

			DateTime? IServerProxy.LastError => null;

			string IServerProxy.LastErrorMessage => null;

			public (string Id, string Version, string Guid, DateTimeOffset Time) Ping(string id, DateTimeOffset time, string version, TimeSpan? uptime)
			{
				CheckDisposed();
				return m_server!.OnPing(id, time, version, uptime);
			}

			public ServerDescriptor GetServerDescriptor()
			{
				CheckDisposed();
				return m_server!.OnGetServerDescriptor();
			}

			public ServerDescriptor CreateDomainAsMaster(string domainId, string domainName, string domainDesc)
			{
				CheckDisposed();
				return m_server!.OnCreateDomainAsMaster(domainId, domainName, domainDesc);
			}

			public ServerDescriptor JoinDomainAsSlave(string domainId, string masterUri, bool force)
			{
				CheckDisposed();
				return m_server!.OnJoinDomainAsSlave(domainId, masterUri, force);
			}

			/// <summary>
			/// Every forwarding call goes through this, so after Dispose they throw
			/// ObjectDisposedException.
			/// </summary>
			private void CheckDisposed()
			{
				if (m_server == null) throw new ObjectDisposedException(this.GetType().Name);
			}

			public void Dispose()
			{
				m_server = null!;
				GC.SuppressFinalize(this);
			}
		}
	}
}
