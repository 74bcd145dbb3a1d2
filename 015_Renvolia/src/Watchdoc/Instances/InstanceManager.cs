using System.Xml;

namespace Renvolia.Watchdoc.Instances
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Memory;
	using Renvolia.Printing.Ipp;
	using Renvolia.Runtime;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Web.Hosting;
	using Renvolia.WES;
	using Renvolia.WES.Brother;
	using Renvolia.WES.Canon.Meap;
	using Renvolia.WES.Elatec;
	using Renvolia.WES.Epson.Hello;
	using Renvolia.WES.HP;
	using Renvolia.WES.Kyocera.HyPAS;
	using Renvolia.WES.Lexmark.eSF;
	using Renvolia.WES.Oki.sXP2;
	using Renvolia.WES.OpenPlatform;
	using Renvolia.WES.Ricoh.ScanAndShare;
	using Renvolia.WES.Ricoh.Sop;
	using Renvolia.WES.Samsung.XOA;
	using Renvolia.WES.Sharp.OSA;
	using Renvolia.WES.Xerox.EIP;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.WES.KonicaMinolta.OpenAPI;


	public class InstanceManager
	{
		/// <summary>Contient la configuration pour cette instance du manager</summary>
		private ConfigNode ConfigInstances;

		private static readonly SiouxSink Sioux = new SiouxSink("CFG", "InstanceManager");

		public WatchdocContext Context { get; }

		/// <summary>True is the manager has been initialized, and is ready to use</summary>
		public bool IsReady { get; private set; }

		public InstanceManager([NotNull] WatchdocContext context)
		{
			Contract.NotNull(context);

			this.Context = context;
		}

		#region Init/Shutdown...

		/// <summary>Initialize this instance manager</summary>
		public void Init()
		{
			// A second call is a no-op while ready. Shutdown resets the flag so Init can run
			// again.
			if (this.IsReady) return;

			this.IsReady = false;
			this.ConfigInstances = this.Context.ConfigInstances;

			if (!this.ConfigInstances.Exists)
			{
				throw new InvalidOperationException("Invalid configuration file: subtree '/config/instances' is missing!");
			}

			foreach (XmlNode node in this.ConfigInstances.SelectNodes("instance"))
			{
				string id = node.GetAttribute("id");
				if (string.IsNullOrEmpty(id))
				{
					Sioux.Warning("Config contains a malformed instance definition (missing @id !)");
					continue;
				}

				// item-guid
				var itemGuid = node.GetAttribute("item-guid");
				if (string.IsNullOrEmpty(itemGuid))
				{ // overwrite condition added by SMA-73
					// "default" and "accounting" get fixed GUIDs, so they match on every server
					// running this code. Any other id gets a random one. item-version restarts at
					// 1 only when a GUID had to be created.
					switch (id)
					{
						case "default":
							itemGuid = "57415443-4844-4f43-0005-000000000001";
							break;
						case "accounting":
							itemGuid = "57415443-4844-4f43-0005-000000000002";
							break;
						default:
							// généré maintenant
							itemGuid = Guid.NewGuid().ToString();
							break;
					}

					node.SetAttribute("item-guid", itemGuid);
					node.SetAttribute("item-version", 1);
					if (Sioux.IsInfo) Sioux.Info("Generated GUID {" + itemGuid + "} for instance '" + id + "'");
				}

				string deviceTypeName = node.GetAttribute("type");
				if (string.Equals(deviceTypeName, "WesPhone", StringComparison.OrdinalIgnoreCase))
				{ // wes phone is a deprecated type, remove it from config!
					// The node is dropped before any migration runs, and SaveLater persists the
					// removal.
					if (node != null) node.ParentNode?.RemoveChild(node);
					Config.SaveLater();
					Sioux.Info($"Removed deprecated instance '{id}' of type '{deviceTypeName}' because it is not supported anymore.");
					continue;
				}
				else if (!string.IsNullOrEmpty(deviceTypeName))
				{
					// The "Wes" prefix test is case-sensitive, unlike the netpod test.
					// MigrateNetpodInstance does nothing when wesversion is already 3 or more.
					if (string.Equals(deviceTypeName, "netpod", StringComparison.OrdinalIgnoreCase) || deviceTypeName.StartsWith("Wes", StringComparison.Ordinal))
					{ // migrate this to WesInstance ?
						MigrateNetpodInstance(id);
					}
				}

				// A missing wesversion reads as -1, so unversioned instances always enter the v4
				// check.
				int wesVersion = node.GetAttributeInt("wesversion", -1);
				if (wesVersion < 4)
				{ // migration de la config vers le trunk ?
					InstanceType deviceType;
					// An unknown type is only logged, and the node stays in the config untouched.
					if (!Enum.TryParse(deviceTypeName, true, out deviceType))
					{
						if (Sioux.IsWarning) Sioux.Warning("Cannot find instance type " + deviceTypeName + " for " + id + ".");
						continue;
					}

					// n'y a t il pas de la configuration à migrer
					switch (deviceType)
					{
						// Only these types are rewritten to v4. Other types keep their version and
						// are only checked for the unsupported PIN mode.
						case InstanceType.WesToshibaESF:
						case InstanceType.WesKMOpenAPI:
						case InstanceType.WesSharpOSA:
						case InstanceType.WesToshibaOP:
						case InstanceType.WesLexmarkESF:
						case InstanceType.WesHPOXPD:
						case InstanceType.WesEpsonHello:
						case InstanceType.WesKyoceraHyPAS:
							{
								MigrateWesInstanceToV4(id, deviceType);
								break;
							}
						default:
							{
								// on ne fait rien de spécial, compatible avec le trunk.
								// mais on avertit s'il y a du PIN
								if (node.GetTag("auth/keyb/mode", "PUK") == "PIN")
								{
									if (Sioux.IsWarning) Sioux.Warning("Instance[" + id + "] auth mode is PIN, this mode is no longer supported, please modify your configuration.");
									this.Context.ConfigGeneral.SetBoolean("has-auth-pin", true);
								}
								break;
							}
					}
				}
			}
			// Set only after every node was processed. An exception above leaves the manager not
			// ready.
			this.IsReady = true;
		}

		/// <summary>Stop this manager</summary>
		public void Shutdown()
		{
			if (!this.IsReady) return;

			if (Sioux.IsVerbose) Sioux.Verbose("Stopping Instance Manager...");

			this.IsReady = false;
			this.ConfigInstances = ConfigNode.Empty;
		}

		#endregion

		#region PrinterQueue API...

		internal string GetInstanceXPath(string instanceId)
		{
			// The id is pasted inside a double-quoted XPath predicate, so it is checked as an XML
			// id first.
			KTL.CheckIsValidXmlId(instanceId);
			return this.ConfigInstances.CombinePath("instance[@id=\"" + instanceId + "\"]");
		}

		internal XmlNode GetInstanceNode(string id)
		{
			string xpath = GetInstanceXPath(id);
			return Config.SelectSingleNode(xpath);
		}

		/// <summary>Return the instance with the specified ID</summary>
		/// <returns>Instance with corresponding ID, or null if not found</returns>
		public InstanceBase GetInstance(string id, bool required = false)
		{
			Contract.NotNull(id);

			XmlNode node = GetInstanceNode(id);
			if (node == null)
			{
				// Without required, a missing id gives null.
				if (required) throw ThrowHelper.ArgumentException(nameof(id), $"The required instance {id} was not found.");
				return null;
			}

			return CreateInstanceFromNode(node);
		}

		public InstanceBase this[string id] => GetInstance(id);

		/// <summary>Crée l'instance d'un WES à partir de sa configuration</summary>
		private InstanceBase CreateInstanceFromNode(XmlNode node)
		{
			Contract.NotNull(node);

			string id = node.GetAttribute("id");
			if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Instance XML node is missing required @id attribute");

			// A missing @type means a Web instance. Enum.Parse ignores case and throws
			// ArgumentException for a name that is not an InstanceType member.
			var type = (InstanceType) Enum.Parse(typeof(InstanceType), node.GetAttribute("type", "web"), true);

			// Several types share one class. WesLexmarkESF, WesSharpESF and WesToshibaESF build EsfWesInstance.
			// NetPod, WesCopicode and WesCapService build NetPodInstance. Both OpenPlatform types
			// build OpenPlatformWesInstance. Dsp and WesPhone always throw.
			switch (type)
			{
				case InstanceType.Web:
					{
						return new WebInstance(this.Context, id);
					}
				case InstanceType.NetPod:
				case InstanceType.WesCopicode:
				case InstanceType.WesCapService:
					{
						return new NetPodInstance(this.Context, id);
					}

				case InstanceType.Dsp:
				{
					throw new NotSupportedException("The legacy DSP API is not supported anymore. Migrate the configuration of profile " + id + " to use a WES instance instead!");
				}

				case InstanceType.WesKMOpenAPI:
				{
					return new KMWesInstance(this.Context, id);
				}

				case InstanceType.WesSharpOSA:
				{
					return new OsaWesInstance(this.Context, id);
				}

				case InstanceType.WesSharpESF:
				{
					return new EsfWesInstance(this.Context, id);
				}
					
				case InstanceType.WesSamsungXOA:
				{
					return new XoaWesInstance(this.Context, id);
				}

				case InstanceType.WesLexmarkESF:
				{
					return new EsfWesInstance(this.Context, id);
				}

				case InstanceType.WesRicohNX:
				{
					return new RicohWesInstance(this.Context, id);
				}
				
				case InstanceType.WesXeroxEIP:
				{
					return new EipWesInstance(this.Context, id);
				}

				case InstanceType.WesOkisXP2:
				{
					return new OkisXP2WesInstance(this.Context, id);
				}

				case InstanceType.WesOkiOP:
				{
					return new OpenPlatformWesInstance(this.Context, id);
				}

				case InstanceType.WesToshibaOP:
				{
					return new OpenPlatformWesInstance(this.Context, id);
				}

				case InstanceType.WesToshibaESF:
				{
					return new EsfWesInstance(this.Context, id);
				}

				case InstanceType.WesHPOXPD:
				{
					return new HPWesInstance(this.Context, id);
				}

				case InstanceType.WesBrother:
				{
					return new BrotherWesInstance(this.Context, id);
				}

				case InstanceType.WesElatec:
				{
					return new ElatecWesInstance(this.Context, id);
				}

				case InstanceType.WesPhone:
				{
					throw new InvalidOperationException("Instances of type WesPhone are not supported anymore!");
				}

				case InstanceType.WesCanonMEAP:
				{
					return new MeapWesInstance(this.Context, id);
				}

				case InstanceType.WesKyoceraHyPAS:
				{
					return new HyPASWesInstance(this.Context, id);
				}

				case InstanceType.WesEpsonHello:
				{
					return new EpsonWesInstance(this.Context, id);
				}

				case InstanceType.WesRicohSop:
				{
					return new RicohSopWesInstance(this.Context, id);
				}

				default:
					throw new InvalidOperationException("Invalid WES instance type: " + type);
			}
		}

		/// <summary>
		/// Retourne l'instance Web Interface passée en paramètre (si elle existe!)
		/// </summary>
		/// <param name="id">Identifieur de l'instance à retourner</param>
		/// <returns>null si instance non trouvée, sinon WebInstance</returns>
		public WebInstance GetWebInstance(string id)
		{
			Contract.NotNull(id);

			var instance = GetInstance(id);
			if (instance == null) return null;
			// A type mismatch throws. A null result means only that the id was not found.
			if (instance.Type != InstanceType.Web)
			{
				throw new InvalidOperationException("The instance '" + id + "' exists, but is not of type Web !");
			}
			return (WebInstance) instance;
		}

		public NetPodInstance GetNetPodInstance(string id)
		{
			Contract.NotNull(id);

			var instance = GetInstance(id);
			if (instance == null) return null;
			if (instance.Type != InstanceType.NetPod)
			{
				throw new InvalidOperationException("The instance '" + id + "' exists, but is not of type NetPod !");
			}
			return (NetPodInstance) instance;
		}

		public WesInstance GetWesInstance(string id)
		{
			Contract.NotNull(id);

			var instance = GetInstance(id);
			if (instance == null) return null;
			// Non-WES instance types give null instead of an exception.
			return instance as WesInstance;
		}

		/// <summary>Create a new instance from raw XML</summary>
		/// <param name="xml">Instance configuration XML (with &lt;instance&gt; root element)</param>
		public void CreateNewInstance(string xml)
		{
			Contract.NotNullOrEmpty(xml);

			var doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlNode node = doc.DocumentElement;

			if (node is null)
			{ // need a root element !
				throw new ArgumentException("Invalid instance XML document: no root node", nameof(xml));
			}

			if (node.Name != "instance")
			{ // invalid root node
				throw new ArgumentException("Invalid root node '" + node.Name + "', was expecting 'instance'", nameof(xml));
			}

			var id = node.GetAttribute("id");
			if (string.IsNullOrEmpty(id))
			{ // id is MANDATORY !
				throw new ArgumentException("Invalid instance XML document: id node is missing", nameof(xml));
			}

			// Ids must be unique. The type must also parse as an InstanceType, ignoring case.
			if (this.GetInstance(id) != null)
			{
				throw new InvalidOperationException("There is already an instance called '" + id + "'");
			}

			var deviceType = node.GetAttribute("type", "");
			if (!Enum.TryParse(deviceType, true, out InstanceType _))
			{
				throw new ArgumentException("The instance type '" + deviceType + "' is not supported", nameof(xml));
			}

			// Any item-* values in the supplied XML are overwritten with a fresh GUID and etag,
			// version 1, and the current local and UTC times.
			var newGuid = Guid.NewGuid().ToString();
			node.SetAttribute("item-guid", newGuid);
			node.SetAttribute("item-version", 1);
			node.SetAttribute("item-modified", DateTime.Now);
			node.SetAttribute("item-modified-utc", DateTime.UtcNow);
			node.SetAttribute("item-etag", Guid.NewGuid().ToString());

			// Appends are serialized on the instances node. The change is not saved here.
			lock (Config.GetOrCreateNode("instances"))
			{
				Config.AppendChild(this.ConfigInstances.XPath, node);
			}
		}

		public void DeleteInstance(string id)
		{
			XmlNode node = GetInstanceNode(id);
			if (node == null)
			{ // the instance does NOT EXIST !!!
				throw new InvalidOperationException("Specified instance does not exist");
			}

			XmlNode parent = node.ParentNode;
			if (parent != null)
			{ // remove from parent
				lock (parent)
				{
					parent.RemoveChild(node);
				}
			}
		}

		public void AddOrUpdateInstance(string id, string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag, bool fromReplication)
		{
			// check that the xml is valid
			var config = new XmlDocument();
			// Any parse or validation failure here, including the two ArgumentExceptions, surfaces
			// as InvalidOperationException.
			try
			{
				config.LoadXml(xml);
				if (config.DocumentElement?.Name != "instance") throw new ArgumentException("root node 'instance' expected", nameof(xml));
				if (config.DocumentElement.GetAttribute("id") != id) throw new ArgumentException("XML configuration has a different instance/@id than expected", nameof(xml));

				// Passwords go through the secure config only for local edits. Replicated XML is
				// stored as received from the master.
				if (!fromReplication)
				{
					this.Context.SecureConfig.UpdateXmlNodeWithPasswordEncryptedValue(config.DocumentElement);
				}
			} catch (Exception exception)
			{
				throw new InvalidOperationException("Invalid instance XML document: " + exception.Message, exception);
			}

			//---
			var node = GetInstanceNode(id);

			var type = config.GetTagEnum<InstanceType>("/instance/@type");
			
			string deviceType = InstanceHelper.GetXmlTypeRepresentationFromEnum(type);

			bool hasChangedScanConfig = false;

			if (node == null)
			{ // create new
				// An empty GUID from the caller is replaced by a new one, and the version defaults
				// to 1.
				newGuid = string.IsNullOrEmpty(newGuid) ? Guid.NewGuid().ToString() : newGuid;
				node = this.ConfigInstances.CreateNode("instance");
				node.SetAttribute("type", deviceType);
				node.SetAttribute("id", id);
				node.SetAttribute("item-guid", newGuid);
				// A new node takes wesversion from the incoming XML, or else the default for its
				// type.
				node.SetAttribute("wesversion", config.DocumentElement.GetAttributeInt("wesversion", GetWesVersion(type)));
				newVersion = newVersion > 0 ? newVersion : 1;

				node.SetAttribute("enabled", "true");
				// InnerXml copies only the children of the incoming root. Its attributes are not
				// copied, so type, id, wesversion and the item-* values come only from what this
				// method sets. On update the stored wesversion is kept.
				node.InnerXml = config.DocumentElement.InnerXml;

				hasChangedScanConfig = node.GetTagBool("scan/@enabled");
				if (hasChangedScanConfig)
				{// check for cluster enabled, if yes synch through the cluster, else keep the flag to true in order to create new scan admin profiles
					if (this.Context.ClusterEnabled)
					{
						this.Context.ClusterManager.ConfigUpdater?.SynchScanProfiles(id);
						hasChangedScanConfig = false;
					}
				}

				if (Sioux.IsInfo) Sioux.Info(string.Format("New {0} instance '{1}' created successfully", type, id));
			}
			else
			{ // "update"
				node.SetAttribute("type", deviceType);
				node.SetAttribute("enabled", "true");

				//MANTIS: 0025229
				if (!string.IsNullOrEmpty(newGuid))
				{
					node.SetAttribute("item-guid", newGuid);
				}

				// With no version supplied, the stored item-version goes up by one: stored 7 and
				// newVersion 0 give 8. A missing attribute gives 1.
				newVersion = newVersion > 0 ? newVersion : node.GetAttributeLong("item-version", 0) + 1;
				node.InnerXml = config.DocumentElement.InnerXml;

				// Enabled queues bound to this profile are notified only after the new XML is in
				// place.
				foreach (var pq in Context.SelectPrinterQueues<PrinterQueue>(queue => queue.IsEnabled && queue.SupportsDeviceSessionHandler && string.Equals(queue.NetPodProfileId, id)))
				{
					var sessionHandler = pq.DeviceSessionHandler;
					if (sessionHandler != null)
					{
						sessionHandler.OnInstanceUpdate();
					}
				}

				// scan
				hasChangedScanConfig = node.GetTagBool("scan/@enabled");
				if (hasChangedScanConfig)
				{// check for cluster enabled, if yes synch through the cluster, else keep the flag to true in order to create new scan admin profiles
					if (this.Context.ClusterEnabled)
					{
						this.Context.ClusterManager.ConfigUpdater?.SynchScanProfiles(id);
						hasChangedScanConfig = false;
					}
				}
			}

			node.SetAttribute("item-version", newVersion);

			// DateTime.MinValue and a null etag mean the stored value is kept.
			if (dateModified != DateTime.MinValue) node.SetAttribute("item-modified", dateModified);
			if (dateModifiedUtc != DateTime.MinValue) node.SetAttribute("item-modified-utc", dateModifiedUtc);
			if (etag != null) node.SetAttribute("item-etag", etag);

			// An empty owner keeps the stored owner.
			if (!string.IsNullOrEmpty(newOwner)) node.SetAttribute("item-owner", newOwner);

			if (fromReplication)
			{ // si on est esclave, on se push pas de message
				Config.SaveLater();
			}
			else
			{
				Config.Save();
			}

			// The sync runs on a pool thread after the config has been saved, and it is not
			// awaited. This method returns before the scan profiles are synchronized.
			// GetWesInstance gives null for non-WES types, hence the null-conditional call.
			if (hasChangedScanConfig) { // we wait for communication layer need.
				var scanInstance = this.Context.Instances.GetWesInstance(id);
				var task = Task.Run(() => scanInstance?.SynchronizeScanAdminProfiles(CancellationToken.None));
			}
		}

		public Task SynchronizeAdminScanTemplates(CancellationToken ct)
		{
			var list = new List<Task>();
			foreach (XmlNode node in this.ConfigInstances.SelectNodes("instance"))
			{
				string id = node.GetAttribute("id");
				if (string.IsNullOrEmpty(id))
				{
					Sioux.Warning("Config contains a malformed instance definition (missing @id !)");
					continue;
				}
				// Instances whose scan section is disabled or missing are skipped.
				if (!node.GetTagBool("scan/@enabled")) continue;

				if (Sioux.IsInfo) Sioux.Info("will synchronize admin scan templates for instance[" + id + "]");
				// In a cluster the sync is handed to the cluster updater, and it is not part of
				// the returned task.
				if (this.Context.ClusterEnabled)
				{
					this.Context.ClusterManager.ConfigUpdater?.SynchScanProfiles(id);
				}
				else
				{
					var wesInstance = this.GetWesInstance(id);
					if (wesInstance != null)
					{
						list.Add(wesInstance.SynchronizeScanAdminProfiles(ct));
					}
				}
			}
			if (list.Count > 0)
			{
				return Task.WhenAll(list);
			}
			// With nothing to wait on, an already completed task is returned.
			return Task.CompletedTask;
		}


		/// <summary>Vérifie si au moins une Scan Profile utilise la "destination" spécifiée</summary>
		/// <param name="destinationId">Destination à vérifier</param>
		/// <returns>True si au moins un scan profil est assignée à cette destination</returns>
		public bool HasAtLeastOneReferencesToDestination(string destinationId)
		{
			// The destination id becomes an element name in the XPath below, so it is checked as
			// an XML id.
			KTL.CheckIsValidXmlId(destinationId);

			// on construit un XPath en sous-requête pour simplifier et faire plus rapide!
			// chaque instance défini sa propre liste de Scan Profiles
			string xpath = "destinations/" + destinationId;

			foreach (XmlNode instance in this.ConfigInstances.SelectNodes("instance"))
			{
				XmlNode networkScan = KTL.SelectSingleNode(instance, "scan");
				if (networkScan != null)
				{
					// Profiles under a disabled scan section are not searched. The first match
					// returns.
					bool enabled = KTL.GetAttributeBool(networkScan, "enabled", false);
					if (enabled)
					{
						XmlNode nodeSP = KTL.SelectSingleNode(networkScan, "scan-profiles");
						if (nodeSP != null && nodeSP.HasChildNodes)
						{
							foreach (XmlNode profile in KTL.AsNodes(nodeSP.ChildNodes))
							{
								// on vérifie que l'ID de destination est utilisée dans "destinations/"
								if (profile.SelectSingleNode(xpath) != null)
								{
									return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>Supprimer toutes les références à destinationId utilisée dans les Scan Profiles</summary>
		/// <param name="destinationId">id de la destination à supprimer</param>
		/// <returns>True si au moins 1 suppression a eu lieu</returns>
		public bool RemoveAllReferencesToDestination(string destinationId)
		{
			bool removedSomething = false;

			// on construit le pattern de l'xpath en sous-requête
			// chaque instance défini sa propre liste de Scan Profiles

			string xpath = "destinations/" + destinationId;
			foreach (XmlNode instance in this.ConfigInstances.SelectNodes("instance"))
			{
				XmlNode networkScan = KTL.SelectSingleNode(instance, "scan");
				if (networkScan != null)
				{
					var enabled = KTL.GetAttributeBool(networkScan, "enabled", false);
					if (enabled)
					{
						XmlNode nodeSP = KTL.SelectSingleNode(networkScan, "scan-profiles");
						if (nodeSP != null && nodeSP.HasChildNodes)
						{
							foreach (XmlNode profile in KTL.AsNodes(nodeSP.ChildNodes))
							{
								// Using |= keeps scanning every profile after a first removal.
								// Only enabled scan sections are touched, and nothing is saved
								// here.
								removedSomething |= KTL.RemoveNodeIfFound(profile, xpath);
							}
						}
					}
				}
			}

			return removedSomething;
		}

		#endregion

		#region NetPod API...

		/// <summary>Retourne la version du protocole WES utilisée par défaut par un type de device</summary>
		/// <param name="type">Type de device</param>
		/// <returns>3 pour les anciens devices; ou 4 pour les devices récents.</returns>
		private int GetWesVersion(InstanceType type)
		{
			// Any type not listed defaults to protocol 3.
			switch (type)
			{
				case InstanceType.WesKMOpenAPI:
				case InstanceType.WesSharpOSA:
				case InstanceType.WesToshibaOP:
				case InstanceType.WesToshibaESF:
				case InstanceType.WesHPOXPD:
				case InstanceType.WesKyoceraHyPAS:
				case InstanceType.WesEpsonHello: // Epson
				case InstanceType.WesRicohSop:
				{
					return 4;
				}
				case InstanceType.NetPod:
				case InstanceType.WesCanonMEAP: // Canon
				case InstanceType.WesCapService:
				default:
				{
					return 3;
				}
			}
		}

		private void MigrateNetpodInstance(string id)
		{
			XmlNode node = GetInstanceNode(id);
			if (node == null) return;

			int version = node.GetAttributeInt("wesversion", -1);
			// This makes the migration idempotent: an instance already at version 3 or above is
			// left alone.
			if (version >= 3) return; // déjà migrée

			// on migre cette vieille config "netpod" ou "wes" vers une vraie config OpenAPI!

			if (Sioux.IsInfo) Sioux.Info("Migrating netpod instance : " + id);

			string wesType, tmp = null;
			string useQuota = "false";
			bool isKmOrOce = false, isIPAddress = true;
			bool copicode = false;
			bool isAlreadyV3Config = false;
			string addressType = null;

			// device-type holds the legacy product. An empty value means the node is already a WES
			// config with a type attribute, and it is updated in place.
			var type = node.GetTag("device-type", string.Empty);
			switch (type)
			{
				case "COPICODEIP":
				{
					wesType = "WesCopicode";
					copicode = true; // conversion a part
					break;
				}
				case "CAPSERVICE":
				{
					wesType = "WesCapService";
					copicode = true; // conversion a part
					break;
				}
				case "MFP_OCE_OPENAPI":
				case "MFP_KM_OPENAPI":
				{
					wesType = "WesKMOpenAPI";
					useQuota = node.GetTag("km/openapi/use-quota", "false");
					isKmOrOce = true;
					isIPAddress = !string.IsNullOrWhiteSpace(node.GetTag("km/openapi/dns-override", null));
					break;
				}
				case "MFP_RICOH_SAS":
				case "MFP_RICOH_SLNX":
				{
					wesType = "WesRicohNX";
					useQuota = node.GetTag("ricoh/sas/use-quota", "false");
					tmp = string.Equals(type, "MFP_RICOH_SLNX") ? "NX" : "SAS";
					break;
				}
				case "":
				{ // nouveau WES; on connait pas le type de base; on est déjà au format v3
					wesType = node.GetAttribute("type");
					if (string.IsNullOrEmpty(wesType))
					{
						if (Sioux.IsError) Sioux.Error("Error while migrating instance " + id + ", type " + type + " is unknown");
						return; // pas de type, trop la flemme...			
					}
					addressType = node.GetTag("device/address-type");
					// An explicit address-type wins. Otherwise the old use-ipaddress flag decides,
					// and it is false when absent.
					if (string.IsNullOrEmpty(addressType))
					{
						isIPAddress = node.GetTagBool("device/use-ipaddress", false);
					}
					isAlreadyV3Config = true;
					break;
				}
				default:
				{
					if (Sioux.IsError) Sioux.Error("Error while migrating instance " + id + ", type " + type + " is unknown");
					return; // aie...
				}
			}

			// Copicode and CapService only get their type and version changed. The rest of their
			// config is kept as is.
			if (copicode)
			{
				node.SetAttribute("type", wesType);
				node.SetAttribute("wesversion", 3);
				Config.SaveLater();
				return;
			}

			// récup les autres valeurs qui ont changées de place...
			var domain = node.GetTag("domain", this.Context.Directories.DefaultDirectory);
			var requireTemplateSelection = node.GetTag("auth-params/auth-param[@name='format']/@value");
			// auth mode [ CARD | KEYB ]
			bool cardEnabled = string.Equals("CARD", node.GetTag("auth-mode", null), StringComparison.Ordinal);
			// puk/pin/login
			string authMode = null;
			bool pukAsPin;
			// update 5.19.1
			var pinAsPuk = node.GetTag("auth-pukaspin");
			// The older auth-pukaspin value is read first. The keyb/pukaspin flag is used only
			// when that value is missing or not a boolean.
			if (!bool.TryParse(pinAsPuk, out pukAsPin))
			{ // pas trouvé.
				pukAsPin = node.GetTagBool("auth/keyb/pukaspin", false);
			}
			// Keyboard mode is computed only without card auth, so authMode stays null for card
			// instances. With no mode and pukaspin set the result is PUK. LOGIN without pukaspin
			// gives PIN. LOGINPWD is kept.
			if (!cardEnabled)
			{
				authMode = node.GetTag("auth-type");
				if (authMode == null)
				{
					authMode = node.GetTag("auth/keyb/mode");
				}
				if (authMode == "LOGIN" || authMode == null) // ce qu'on prenait pour du login, n'était que le réglage par défaut...
				{ // PIN ou PUK + Cocher la case pour PUK as PIN
					authMode = "PIN";
				}
				if (pukAsPin)
				{ // il était coché, c'était donc du "PUK + cocher sur pin"
					if (authMode == "PIN")
					{
						authMode = "PUK";
					}
				}
			}

			CrystalXmlBuilder newConfig;

			// Legacy products get a rebuilt v3 document. Keyboard is enabled only when card auth
			// is off, and card auth is always written as enabled. Device connection fields are
			// written only for KM and Oce.
			if (!isAlreadyV3Config)
			{ // on recrée une config à la v3
				newConfig = new CrystalXmlBuilder();
				newConfig.BeginElementWithAttributes("instance", 								new {id, type = wesType, wesversion = 3 })
					.WriteField("lang-code", node.GetTag("lang-code", "fr-FR"))
					.WriteField("instance-name", node.GetTag("instance-name", string.Empty))
					.BeginElement("auth")
						.BeginElementWithAttribute("keyb", "enabled", cardEnabled ? "false" : "true")
							.WriteField("mode", authMode)
							.WriteField("domain", domain)
							.WriteField("codepin-keyb", node.GetTag("km/openapi/codepin-keyb"))
						.EndElement("keyb")
						.BeginElementWithAttribute("card", "enabled", "true")
							.WriteField("domain", domain)
							.WriteField("selfreg", node.GetTag("auth-self-reg","NONE"))
							.WriteField("format", requireTemplateSelection)
						.EndElement("card")
					.EndElement("auth")
					.BeginElement("pod")
						.WriteField("sortkey", node.GetTag("pod/sortkey", "date"))
						.WriteField("redirect", node.GetTag("km/openapi/pullprint-redirect"))
					.EndElement("pod")
					.BeginElementWithAttribute("billingcode", "enabled", node.GetTag("billingcode/ask", "false"))
						.WriteField("datasource", node.GetTag("billingcode/datasource"))
						.WriteField("bc-mandatory", node.GetTag("billingcode/bc-mandatory"))
					.EndElement("billingcode")
					.WriteElementWithAttribute("quota", "enabled", useQuota)
					.BeginElement("device")
						.WriteField("product", tmp)
						.WriteFieldWhen(isKmOrOce, "address-type", addressType ?? (isIPAddress ? "server-ip" : "server-dns"))
						.WriteFieldWhen(isKmOrOce, "use-ssl", node.GetTag("km/openapi/use-ssl"))
						.WriteFieldWhen(isKmOrOce, "port", node.GetTag("km/openapi/openapi-port"))
						.WriteFieldWhen(isKmOrOce, "admin-key", node.GetTag("km/openapi/admin-key"))
						.WriteFieldWhen(isKmOrOce, "openapi-user", node.GetTag("km/openapi/openapi-user"))
						.WriteFieldWhen(isKmOrOce, "openapi-pwd", node.GetTag("km/openapi/openapi-pwd"))
					.EndElement("device");

				if (isKmOrOce)
				{
					newConfig.BeginElement("misc")
						.BeginElement("msg")
							.WriteField("auth-info", node.GetTag("km/openapi/msg/auth-info"))
							.WriteField("auth-contact", node.GetTag("km/openapi/msg/auth-contact"))
						.EndElement("msg")
						.WriteField("show-logout-screen", node.GetTag("km/openapi/show-logout-screen"))
					.EndElement("misc");
				}

				newConfig.EndElement("instance");
				// on supprime l'ancienne config d'abord...
				this.ConfigInstances.RemoveNode("instance[@id=\"" + id + "\"]");

				// CreateNewInstance rejects an id that is still present, so the old node must be
				// removed first. The rebuilt instance gets a fresh item-guid and item-version 1.
				CreateNewInstance(newConfig.Close());
			} else
			{ // maj existante de la config
				// on modifie la liste des pukaspin en place...
				node.RemoveNodeIfFound("auth/keyb/mode");
				var kb = node.SelectSingleNode("auth/keyb");
				if (kb != null)
				{
					kb.AddNode("mode", authMode);
					kb.RemoveNodeIfFound("pukaspin");
				}

				// conversion du etheraddress
				var dev = node.SelectSingleNode("device");
				if (dev != null)
				{
					dev.RemoveNodeIfFound("use-ipaddress");
					// address-type is added only if the device node does not already have one.
					dev.CreateNodeIfMissing("address-type", addressType ?? (isIPAddress ? "server-ip" : "server-dns"));
				}

				node.SetAttribute("wesversion", 3);
				Config.SaveLater();
			}
		}


		private void MigrateWesInstanceToV4(string id, InstanceType type)
		{
			// There is no null check here. Callers pass the id of a node they just read, so the
			// instance must exist.
			XmlNode node = GetInstanceNode(id);

			if (Sioux.IsInfo) Sioux.Info($"Migrating WES instance {id} ({type}) to V4");

			node.SetAttribute("wesversion", 4);

			// V4-based configurations should only contain v4 authentication methods
			if (node.SelectSingleNode("auth/keyb/loginpin_enabled") != null || node.SelectSingleNode("auth/card/selfreg/loginpin_enabled") != null)
			{
				Sioux.Warning($"Instance {id} ({type}) seems already in v4 format, please check it and manually update it if there are misssing nodes.");
			}

			// auth/keyb/mode -> maj vers une liste de booléens dans (mieux pour le FW replication)
			XmlNode mode = node.SelectSingleNode("auth/keyb/mode");
			if (mode != null)
			{
				// The single mode value becomes three exclusive flags by exact, case-sensitive
				// match. "LOGINPIN" gives puk false, loginpin true and loginpwd false. An unknown
				// value gives all three false.
				string pinMode = mode.InnerText;
				mode.ParentNode?.RemoveChild(mode);
				
				// note: p lus de command logging, plus de LOGINLOG

				if (! node.NodeExists("auth/keyb/puk_enabled"))
				{
					node.CreateNodeIfMissing("auth/keyb/puk_enabled", String.Equals(pinMode, "PUK", StringComparison.Ordinal) ? "true" : "false");
				}

				if (!node.NodeExists("auth/keyb/loginpin_enabled"))
				{
					node.CreateNodeIfMissing("auth/keyb/loginpin_enabled", String.Equals(pinMode, "LOGINPIN", StringComparison.Ordinal) ? "true" : "false");
				}

				if (!node.NodeExists("auth/keyb/loginpwd_enabled"))
				{
					node.CreateNodeIfMissing("auth/keyb/loginpwd_enabled", String.Equals(pinMode, "LOGINPWD", StringComparison.Ordinal) ? "true" : "false");
				}

				// si c'est en PIN je met l'option à true
				if (pinMode == "PIN")
				{
					// PIN has no flag among the three, so it sets pin_enabled and raises the
					// server-wide has-auth-pin setting.
					if (Sioux.IsWarning) Sioux.Warning("Instance[" + id + "] auth mode is PIN, this mode is no longer supported, please modify your configuration.");
					this.Context.ConfigGeneral.SetBoolean("has-auth-pin", true);

					if (! node.NodeExists("auth/keyb/pin_enabled"))
					{
						node.CreateNodeIfMissing("auth/keyb/pin_enabled", "true");
					}
				}
			}

			// auth/card/selfreg = [PUK, LOGINPIN, EMAIL, LDAP, CARD]
			XmlNode card = node.SelectSingleNode("auth/card");
			if (card != null)
			{
				// Migration from versions prior to v4.13.2 (see SMA-420)
				// it was not used in HyPAS, so it should be safe to replace it by its v4 counterpart
				string selfreg = card.GetTag("selfreg", "PUK");
				// The old value is read before the element is touched, and defaults to PUK when
				// absent. Only a selfreg element with no child nodes at all is removed and rebuilt
				// as a container for the flags.
				XmlNode selfregNode = card.SelectSingleNode("selfreg");
				if (selfregNode != null && !selfregNode.HasChildNodes)
				{
					card.RemoveChild(selfregNode);
				}

				// now migrate to v4 format
				selfregNode = card.CreateNodeIfMissing("selfreg");
				if (!selfregNode.NodeExists("puk_enabled"))
				{
					selfregNode.CreateNodeIfMissing("puk_enabled", String.Equals(selfreg, "PUK", StringComparison.Ordinal) ? "true" : "false");
				}

				if (!selfregNode.NodeExists("loginpin_enabled"))
				{
					selfregNode.CreateNodeIfMissing("loginpin_enabled", String.Equals(selfreg, "LOGINPIN", StringComparison.Ordinal) ? "true" : "false");
				}

				if (!selfregNode.NodeExists("loginpwd_enabled"))
				{
					selfregNode.CreateNodeIfMissing("loginpwd_enabled", String.Equals(selfreg, "LOGINPWD", StringComparison.Ordinal) ? "true" : "false");
				}
			}

			Config.SaveLater();
		}


		internal void NotifyConfigChange()
		{
			this.Context.Server.ConfigHasChanged("instances");

		}

		#endregion

		#region Replica API...

		public IEnumerable<IReplicableItem> ListReplicableItems()
		{
			foreach (XmlNode node in this.ConfigInstances.SelectNodes("instance"))
			{
				// The iterator is lazy and reads the live config on each enumeration. Items with
				// local scope are never listed.
				if (Enum.TryParse(node.GetAttribute("type", "web"), true, out InstanceType nodeType) && nodeType == InstanceType.Dsp) continue;
				var instance = CreateInstanceFromNode(node);
				if (instance.Type != InstanceType.Dsp && !instance.ItemScopeIsLocal)
				{ // instance is replicable
					yield return instance;
				}
			}
		}

		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);
			Contract.NotNull(xml);

			var server = this.Context.Server;

			// Items this server owns are never accepted back from replication.
			if (owner == server.Id)
			{ // the the master tries to push it's own instances ?
				throw new ArgumentException("Cannot synch a profile coming from ourself!", nameof(owner));
			}
			// Replication is accepted only on a domain member that is not the master.
			if (!server.IsMemberOfDomain || server.IsDomainMaster)
			{ // pas esclave!
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");
			}

			var node = this.GetInstanceNode(id);
			if (node == null)
			{
				// A missing id may hide a rename. The same GUID under another local id is refused
				// rather than creating a second copy.
				node = this.ConfigInstances.SelectSingleNode("instance[@item-guid='" + guid + "']");
				if (node != null)
				{ // pas normal!
					throw new InvalidOperationException("Instance configuration is out of synch: The instance with GUID '" + guid + "' is named '" + node.GetAttribute("id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local instance and try again.");
				}
			}

			if (node == null)
			{
				Sioux.Info($"The Master is willing to push a new WES Instance in our configuration : Instance '{id}' [{guid}], (version {version}, modified {modified:O}, etag {etag})");
			}
			else
			{
				// local instance with same ID!
				var instance = CreateInstanceFromNode(node);
				// A different or empty owner does not stop the update. It is only logged, and the
				// master's copy then replaces the local one.
				if (instance.ItemOwner != owner)
				{
					if (string.IsNullOrEmpty(instance.ItemOwner))
					{
						Sioux.Info($"The configuration of local {instance.Type} Instance '{id}' (version {instance.ItemVersion}, modified {instance.ItemLastModified:O}) has been taken over by an Instance with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
					else
					{
						Sioux.Warning($"The configuration of local {instance.Type} Instance '{id}' (version {instance.ItemVersion}, modified {instance.ItemLastModified:O}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
				}
			}

			// ok on met/update l'instance sur ce WDS
			// le premier WDS connecté prend possession de l'instance
			this.AddOrUpdateInstance(id, xml, guid, version, owner, modified, modifiedUtc, etag, fromReplication: true);
		}

		internal void RemoveReplicableItem(string owner, string id, string guid)
		{
			Contract.NotNull(owner);
			Contract.NotNull(id);
			Contract.NotNull(guid);

			var server = this.Context.Server;

			if (owner == server.Id)
			{ // the master tries to take our own instance away ?
				throw new ArgumentException("Cannot synch a profile coming from ourself!", nameof(owner));
			}
			if (!server.IsMemberOfDomain || server.IsDomainMaster)
			{ // pas esclave!
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");
			}

			var node = this.GetInstanceNode(id);
			if (node == null)
			{
				node = this.ConfigInstances.SelectSingleNode("instance[@item-guid='" + guid + "']");
				// Nothing found by id or by GUID means the item is already gone, so removal is a
				// no-op.
				if (node == null) return; //deja supprimé

				throw new InvalidOperationException("Cannot delete instance '" + id + "' with GUID '" + guid + "' because there is another instance '" + node.GetAttribute("id", "?") + "' using the same GUID! You will need to update the config manually");
			}

			var instance = CreateInstanceFromNode(node);
			// A matching id with a different GUID is a different item, so it is refused instead of
			// deleted.
			if (instance.ItemGUID != guid)
			{ // ID differente du master
				throw new InvalidOperationException($"Cannot delete {instance.Type} instance '{instance.Id}' because its GUID '{instance.ItemGUID}' is different than the GUID on the master '{guid}'. You will need to update the config manually");
			}

			if (Sioux.IsDebug) Sioux.Debug($"Removing local copy of {instance.Type} instance '{instance.Id}' ({instance.Name})");

			XmlNode parent = node.ParentNode;
			if (parent != null)
			{ // remove from parent
				lock (parent)
				{
					parent.RemoveChild(node);
				}
				// Saved only when a node was actually detached.
				Config.SaveLater();
			}

			if (Sioux.IsInfo) Sioux.Info($"Local copy of {instance.Type} instance '{id}' ({instance.Name}) has been removed");
		}


		#endregion

	}
}
