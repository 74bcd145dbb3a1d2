/*
 * Keeps the in-memory registry of Windows client configurations, keyed by id, in step with the XML
 * subtree '/config/clients-configuration/windows-clients'. Init must run before Add, Remove and
 * Get; those check IsReady under the dictionary's own lock, and Shutdown clears the flag again.
 * Init and Shutdown serialize on a separate reader/writer lock and re-check IsReady inside it, so
 * concurrent callers load or unload only once. The replication callbacks, meant for servers that
 * are domain members but not the master, create, update or delete local copies pushed by the
 * master. They schedule or force a save of the configuration.
 */
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.HAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration
{
	public class ClientsConfigurationManager
	{
		private static readonly SiouxSink Sioux = new SiouxSink("PWC", "ClientsConfigurationManager");

		/// <summary>
		/// Set by Init from the context; replaced by ConfigNode.Empty on Shutdown.
		/// </summary>
		internal ConfigNode ConfigClientsConfiguration;
		/// <summary>
		/// Set only by Init and not reset by Shutdown, so CreateDefaultWindowsClient and the
		/// replication callbacks need Init to have run at least once.
		/// </summary>
		internal ConfigNode ConfigWindowsClients;

		public WatchdocContext Context { get; }

		/// <summary>Read/Write lock</summary>
		private ReaderWriterLockSlim Lock { get; } = new();

		/// <summary>
		/// Also used as the monitor for Add, Remove and Get, which is separate from Lock.
		/// </summary>
		private Dictionary<string, WindowsClientConfiguration> WindowsClients { get; set; } = new();

		public ClientsConfigurationManager(WatchdocContext context)
		{
			this.Context = context;
		}

		public bool IsReady { get; private set; }

		public void Init()
		{
			if (this.IsReady)
			{ // already loaded
				return;
			}

			// The second IsReady check under the write lock stops two concurrent Init calls from
			// both loading.
			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (this.IsReady)
				{ // already loaded
					return;
				}

				// Clearing drops entries left over from a previous Init, since Shutdown keeps
				// them.
				lock (this.WindowsClients)
				{
					this.WindowsClients.Clear();
				}

				this.ConfigClientsConfiguration = this.Context.ConfigClientsConfiguration;
				if (!this.ConfigClientsConfiguration.Exists)
				{
					throw new InvalidOperationException("Invalid configuration file: subtree '/config/clients-configuration' is missing!");
				}
				this.ConfigWindowsClients = this.ConfigClientsConfiguration.GetOrCreateConfigNode("windows-clients");

				//Create each clientConfiguration
				foreach (XmlNode node in this.ConfigWindowsClients.SelectNodes("windows-client"))
				{
					// Nodes whose id attribute is missing or whitespace are logged and skipped
					// rather than failing the load.
					var id = node.GetAttribute("id", null);
					if (string.IsNullOrWhiteSpace(id))
					{
						Sioux.Warning("Skipping invalid windows-client with empty @id...");
						continue;
					}
					// Each entry is bound to an XPath that selects its node by id, with the id
					// encoded as an XPath literal so quotes in it do not break the expression.
					var windowsClientConfig = new WindowsClientConfiguration(
						this,
						this.ConfigWindowsClients.CombinePath("windows-client[@id=" + XPathEncoder.EncodeLiteral(id) + "]"));

					// A duplicate id aborts Init with IsReady still false and the dictionary
					// partly filled, so the next Init starts over.
					if (this.WindowsClients.ContainsKey(windowsClientConfig.Id)) 
						throw new ArgumentException($"WindowsClientConfiguration '{windowsClientConfig.Id}' already exists.", "windowsClient");

					this.WindowsClients[windowsClientConfig.Id] = windowsClientConfig;
				}

				// Set only after every node loaded, so a failed load leaves the manager unready.
				this.IsReady = true;

				if (Sioux.IsInfo) Sioux.Info($"ClientsConfiguration Manager started. ({this.WindowsClients.Count:N0} WindowsClients loaded)");
			}
		}

		public void CreateDefaultWindowsClient()
		{
			// Does nothing when a node with id "default" already exists, so repeated calls are
			// harmless.
			if (!this.ConfigWindowsClients.NodeExists("windows-client[@id=\"default\"]"))
			{
				Sioux.Info("Default WindowsClient Configuration created");

				var defaultconfig = ConfigBuilders.WindowsClient.Default();
				this.ConfigWindowsClients.AppendChild(defaultconfig.BuildXmlNode());
				// AddWindowsClient throws if the manager is not ready, after the XML node has
				// already been appended.
				this.AddWindowsClient(new WindowsClientConfiguration(this, this.ConfigWindowsClients.CombinePath("windows-client[@id=\"default\"]")));
				Config.SaveLater();
			}
		}

		public void AddWindowsClient(WindowsClientConfiguration windowsClient)
		{
			Contract.NotNull(windowsClient, nameof(windowsClient));

			// IsReady is read under the dictionary lock so it cannot change relative to the add
			// while another thread removes or gets.
			lock (this.WindowsClients)
			{
				if(!this.IsReady)
					throw FailNotInitialized();

				if (this.WindowsClients.ContainsKey(windowsClient.Id))
				{
					throw new ArgumentException($"WindowsClientConfiguration '{windowsClient.Id}' already exists.", nameof(windowsClient));
				}
				this.WindowsClients[windowsClient.Id] = windowsClient;
			}
		}

		public void RemoveWindowsClient(string id)
		{
			Contract.NotNull(id, nameof(id));

			lock (this.WindowsClients)
			{
				if (!this.IsReady)
					throw FailNotInitialized();

				// The monitor is re-entrant, so GetWindowsClient can take the same lock again
				// here.
				var windowsClient = this.GetWindowsClient(id);
				if (windowsClient is null)
				{ // not found
					return;
				}

				this.WindowsClients.Remove(id);

				// The removed entry is shut down while the lock is still held; an unknown id is a
				// silent no-op.
				windowsClient.Shutdown();
			}
		}

		public void Shutdown()
		{
			if (!this.IsReady) return;

			using (ThreadMaster.GetWriteLock(this.Lock))
			{
				if (!this.IsReady) return;

				// WindowsClients is left as is until the next Init. Add, Remove and Get throw until
				// IsReady is set again.
				this.IsReady = false;
				this.ConfigClientsConfiguration = ConfigNode.Empty;
			}
		}

		/// <summary>
		/// Builds a new list on each call without taking the dictionary lock or checking IsReady,
		/// so it still returns entries after Shutdown.
		/// </summary>
		public List<IClientConfiguration> EnumWindowsClientConfigurations()
		{
			return this.WindowsClients.Values.Select(wc => (IClientConfiguration)wc).ToList();
		}

		/// <summary>
		/// With required=false an unknown id returns null; with required=true it throws
		/// ArgumentException.
		/// </summary>
		public WindowsClientConfiguration GetWindowsClient(string id, bool required = false)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			lock (this.WindowsClients)
			{
				if (!this.IsReady)
					throw FailNotInitialized();

				if (!this.WindowsClients.TryGetValue(id, out var cfg))
				{
					if (required)
					{
						throw ThrowHelper.ArgumentException(nameof(id), $"The required Windows-Client '{id}' was not found.");
					}
					return null;
				}

				return cfg;
			}
		}
		//Could be used for future mapping of windowsclient coninfiguration to the token
		public WindowsClientConfiguration GetWindowsClientConfiguration(Token token)
		{
			// A null token always maps to the "default" entry, which CreateDefaultWindowsClient
			// can create.
			if (token is null)
			{
				if (!this.WindowsClients.TryGetValue("default", out var cfgDef))
				{
					throw new InvalidOperationException("Missing Default WindowsClient Configuration");
				}
				return cfgDef;
			}

			// Any non-null token gets the first value in the dictionary, and First throws if the
			// dictionary is empty.
			return this.WindowsClients.Values.First();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private InvalidOperationException FailNotInitialized() => new InvalidOperationException("ClientsConfigurationManager is not initialized.");

		#region Replication Callbacks...

		/// <summary>
		/// Reports a change of the "clients-configuration" section to the server.
		/// </summary>
		internal void NotifyConfigChange()
		{
			this.Context.Server.ConfigHasChanged("clients-configuration", false);
		}

		/// <summary>
		/// Return the replicable items
		/// </summary>
		public IList<IReplicableItem> ListReplicableItems()
		{
			var list = new List<Renvolia.Watchdoc.HAL.IReplicableItem>(16);
			foreach (var c in this.EnumWindowsClientConfigurations())
			{
				// Entries whose item scope is local are excluded, so only shared configurations
				// replicate.
				if (c != null && !c.ItemScopeIsLocal)
					list.Add(c);
			}
			return list;
		}

		/// <summary>Ajoute ou remplace une configuration client pour la synchroniser avec le serveur maitre</summary>
		internal void InsertOrUpdateReplicableItem(string owner, string id, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(etag, nameof(etag));
			Contract.NotNull(xml, nameof(xml));

			// Rejects items owned by this server and any call unless the server is a domain member
			// that is not the master.
			if (owner == this.Context.Server.Id)
			{ // WTF? mais je sais pas si c'est possible en pratique, mais bon...
				throw new ArgumentException("Cannot synch a client-configuration coming from ourselves!", nameof(owner));
			}

			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster)
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			XmlNode configNode;
			var windowsClient = this.GetWindowsClient(id);
			if (windowsClient == null)
			{ // nouvelle source
				var doc = new XmlDocument();
				doc.LoadXml(xml);
				// A new item needs a "windows-client" root. Only its inner XML is copied, and the
				// replication metadata is then set as attributes.
				if (doc.DocumentElement == null || doc.DocumentElement.Name != "windows-client") throw new ArgumentException("Invalid XML root node", nameof(xml));

				// Only the inner XML of the incoming root is copied; id and the item-* replication
				// metadata are then written as attributes, overriding any in the payload.
				configNode = this.ConfigWindowsClients.CreateNode("windows-client");
				configNode.InnerXml = doc.DocumentElement.InnerXml;

				KTL.SetAttribute(configNode, "id", id);
				KTL.SetAttribute(configNode, "item-version", version);
				KTL.SetAttribute(configNode, "item-owner", owner);
				KTL.SetAttribute(configNode, "item-modified", modified);
				KTL.SetAttribute(configNode, "item-modified-utc", modifiedUtc);
				KTL.SetAttribute(configNode, "item-etag", etag);

				windowsClient = new WindowsClientConfiguration(this, $"clients-configuration/windows-clients/windows-client[@id='{id}']");
				// The new entry is initialized before it is published in the dictionary, and the
				// indexer assignment replaces any entry added meanwhile under the same id.
				windowsClient.Init();
				lock (this.WindowsClients)
				{
					this.WindowsClients[id] = windowsClient;
				}

			}
			else
			{ // mise a jour de l'existant
				// Warns when the master takes over an item owned by another server, or a local
				// item that is no longer at version 1 or has a modification date; the overwrite
				// happens in both cases.
				if (windowsClient.ItemOwner != owner)
				{
					if (!string.IsNullOrEmpty(windowsClient.ItemOwner))
					{ // la clé était déjà détenue par un autre serveur !
						Sioux.Warning($"The configuration of local ClientConfiguration '{id}' (version {windowsClient.ItemVersion}, modified {windowsClient.ItemLastModified:O}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
					else if (windowsClient.ItemVersion != 1 || windowsClient.ItemLastModified != DateTime.MinValue)
					{ // la clé est modifiée localement !
						Sioux.Warning($"The configuration of local ClientConfiguration '{id}' (version {windowsClient.ItemVersion}, modified {windowsClient.ItemLastModified:O}) has been taken over by a ClientConfiguration with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
				}

				windowsClient.SetConfig(xml, version, owner, modified, modifiedUtc, etag);
			}

			// sauvegarde
			Config.SaveLater();
		}

		/// <summary>Supprime la configuration client locale associée à cette id</summary>
		internal void RemoveReplicableItem(string owner, string id, string etag)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(etag, nameof(etag));

			if (owner == this.Context.Server.Id)
			{ // WTF? mais je sais pas si c'est possible en pratique, mais bon...
				throw new ArgumentException("Cannot synch a ClientConfiguration coming from ourselves!", nameof(owner));
			}

			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster)
				throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			// cherche la source
			var windowsClient = this.GetWindowsClient(id);
			if (windowsClient == null)
			{ // on l'avait déjà virée ?
				return;
			}

			// Deletion needs the local etag to match the master's, so locally diverged copies are
			// kept and the call throws.
			if (windowsClient.ItemEtag != etag)
			{ // hummm, problème ici...
				throw new InvalidOperationException($"Cannot delete client-configuration '{id}' because its ETAG '{windowsClient.ItemEtag}' is different than the ETAG on the master '{etag}'. You will need to update the config manually");
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"Removing local copy of client-configuration '{id}' ({windowsClient.Description})");
			}

			// on peut la virer
			this.RemoveWindowsClient(id);

			var configNode = windowsClient.ConfigNode.Node;

			// The XML node is detached under a lock on its parent, then the file is saved at once
			// rather than later.
			if (configNode != null && configNode.ParentNode != null)
			{
				lock (configNode.ParentNode)
				{ // enleve de l'arbre XML
					configNode.ParentNode.RemoveChild(configNode);
				}
				// sauvegarde
				Config.Save();
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info($"Local copy of WindowsClient '{id}' ({windowsClient.Description}) has been removed");
			}
		}

		#endregion

	}
}
