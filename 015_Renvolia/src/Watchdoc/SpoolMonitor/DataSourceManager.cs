using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Logging;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor.DataSources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.CompilerServices;
using System.Xml;
namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>
	/// Keeps the loaded sources keyed by Id. The Sources dictionary is also the lock for every read
	/// and write of it and for the IsReady checks made under it.
	/// </summary>
	public class DataSourceManager
	{

		public const string DefaultXPath = "";

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "DataSourceManager");

		public WatchdocContext Context { get; }
		public string XPath { get; }
		internal IXmlConfigProvider ConfigProvider { get; }

		internal IXmlSecureConfigReader SecureConfig { get; }

		private ConfigNode ConfigDataSources;

		/// <summary>
		/// The keys are compared ordinally, so "ds_billingcodes" and "DS_BILLINGCODES" are two
		/// different sources.
		/// </summary>
		private readonly Dictionary<string, IDataSource> Sources = new Dictionary<string, IDataSource>(StringComparer.Ordinal);

		/// <summary>Constructor</summary>
		public DataSourceManager(WatchdocContext ctx, IXmlConfigProvider configProvider, IXmlSecureConfigReader secureConfig, string xpath = null)
		{
			this.Context = ctx;
			this.XPath = xpath ?? DefaultXPath;
			this.ConfigProvider = configProvider;
			this.SecureConfig = secureConfig;
		}

		public bool IsReady { get; private set; }

		public bool IsDebugSql
		{
			// This is false when the setting is absent. It reads the datasources node, so it needs
			// Init to have run first.
			get { return ConfigDataSources.GetBoolean("sqldatasources-debug-sql", false); }
		}

		public bool HasHierarchicalBillingCodes { get; set; }

		public void Init()
		{
			// Once ready, Init does nothing. To reload, call Shutdown first, which clears IsReady.
			if (IsReady) return;

			this.ConfigDataSources = this.ConfigProvider.GetConfigNode(Config.CombinePath(this.XPath, "datasources"), true); // this will also reset the config, in case of a reloading

			lock (this.Sources)
			{
				Sources.Clear();

				foreach (XmlNode node in this.ConfigDataSources.SelectNodes("datasource"))
				{
					var id = node.GetAttribute("id");
					// An entry with a blank id is skipped before any instance is created.
					if (string.IsNullOrWhiteSpace(id))
					{
						Sioux.Warning($"Skipping invalid datasource with empty @id...");
						continue;
					}

					// A missing type attribute gives an empty type, which the factory rejects.
					// That throw happens outside the try below, so it leaves Init with IsReady
					// still false.
					var dsType = node.GetAttribute("type", "");
					// The id is encoded as an XPath literal so that quotes in it cannot break the
					// selector that the source uses to read its own config.
					var ds = CreateDataSourceInstance(this.ConfigDataSources.CombinePath("datasource[@id=" + XPathEncoder.EncodeLiteral(id) + "]"), dsType);

					try
					{
						ds.Init();

						// On a duplicate id the first entry wins, and later ones are logged and
						// dropped.
						if (this.Sources.ContainsKey(ds.Id))
						{
							Sioux.Fatal($"Duplicate DataSource with id '{ds.Id}' ({ds.Name}|{ds.Type}|{ds.Kind}) found in config! Please edit the config.xml and remove/rename the offending entry !");
						}
						else
						{
							this.Sources[ds.Id] = ds;
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						Sioux.Fatal($"Failed to load DataSource '{ds.Id}'", e);
					}
				}
				// Ready is set even if some or all sources failed. An empty set is a valid state
				// that only logs a warning.
				this.IsReady = true;

				if (this.Sources.Count == 0)
				{
					Sioux.Warning($"There are currently no DataSources defined!");
				}

			}

		}

		/// <summary>
		/// Create a default DataSource for BillingCodes
		/// </summary>
		public void CreateDefaultDataSource()
		{
			// This only adds the config node when no DS_BILLINGCODES entry exists. It neither
			// creates nor registers a source, so the new entry is loaded only by the next Init. It
			// needs Init first.
			var node = this.ConfigDataSources.SelectSingleNode("datasource[@id=\"DS_BILLINGCODES\"]");
			if (node == null)
			{
				if (Sioux.IsInfo) Sioux.Info("Data Sources 'DS_BILLINGCODES' is missing in the configuration!");

				var dataSourceNode = this.ConfigDataSources.CreateNode("datasource");
				dataSourceNode.SetAttribute("id", "DS_BILLINGCODES");
				dataSourceNode.SetAttribute("type", "sqlhierarchical");
				dataSourceNode.AddNode("datasource-name", "$WML{datasources/datasource/DS_BILLINGCODES/datasource-name}");
				dataSourceNode.AddNode("datasource-desc", "$WML{datasources/datasource/DS_BILLINGCODES/datasource-desc}");

				var sqlNode = dataSourceNode.CreateNode("sql");

				// security-mode
				sqlNode.AddNode("security-mode", SecurityMode.BlackList.ToString());

				// sourcedb
				var sourceDbNode = sqlNode.CreateNode("sourcedb");
				sourceDbNode.SetAttribute("link", "stats");
				sourceDbNode.AddNode("cnxtimeout", "5");
				sourceDbNode.AddNode("cmdtimeout", "60");

				// Deferred write. The node is in memory now but is persisted later.
				Config.SaveLater();

				if (Sioux.IsInfo) Sioux.Info("Default data source 'DS_BILLINGCODES' has been created");
			}
		}

		public void Shutdown()
		{
			// This is a no-op when not initialized, so calling Shutdown twice is harmless.
			if (!this.IsReady) return;

			if (Sioux.IsVerbose) Sioux.Debug("Stopping DataSource Manager...");

			// IsReady is cleared before the lock is taken, so accessors that enter the lock
			// afterwards throw instead of seeing a set that is being emptied.
			this.IsReady = false;

			List<IDataSource> sources;

			lock (this.Sources)
			{
				// A snapshot is taken under the lock, and each source is shut down outside it so
				// other callers are not blocked meanwhile.
				sources = this.Sources.Values.ToList();
				this.Sources.Clear();
			}

			foreach (var source in sources)
			{
				source.Shutdown();
			}

			this.ConfigDataSources = ConfigNode.Empty;

			if (Sioux.IsDebug) Sioux.Debug("DataSource Manager stopped");
		}

		#region DataSource Access

		/// <summary>
		/// A throw helper kept out of line, used as "throw FailNotInitialized()" so callers stay
		/// small.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailNotInitialized()
		{
			return new InvalidOperationException("DataSource Manager is not initialized.");
		}

		/// <summary>List all the registered DataSources</summary>
		/// <exception cref="InvalidOperationException">The manager has not been intialized</exception>
		public List<IDataSource> EnumDataSources()
		{
			lock (this.Sources)
			{
				if (!IsReady) throw FailNotInitialized();
				// This returns a copy. Callers may iterate it without the lock, and later adds or
				// removes do not show in it.
				return this.Sources.Values.ToList();
			}
		}

		/// <summary>Get an existing DataSource by its `id`</summary>
		/// <param name="id">String identifier of the data source (ex: "DS_BILLINGCODES" or "93158b0c-8ac1-4a82-ba1c-5e8e327cc35a")</param>
		/// <param name="required">If set to true, throws an exception if the datasource is not defined.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentException">The datasource was not found</exception>
		/// <exception cref="InvalidOperationException">The manager has not been intialized</exception>
		public IDataSource GetDataSource(string id, bool required = false)
		{
			Contract.NotNullOrEmpty(id, nameof(id));

			lock (this.Sources)
			{
				if (!IsReady) throw FailNotInitialized();
				if (!this.Sources.TryGetValue(id, out var source))
				{
					if (required) throw ThrowHelper.ArgumentException(nameof(id), $"The required DataSource '{id}' was not found.");
					return null;
				}
				return source;
			}
		}

		/// <summary>Get the DataSource that owns a billing code</summary>
		/// <exception cref="ArgumentException">The datasource was not found</exception>
		/// <exception cref="InvalidOperationException">The manager has not been initialized</exception>
		public IDataSource GetDataSource(BillingCode code, bool required = false)
		{
			Contract.NotNull(code, nameof(code));
			return GetDataSource(code.Source, required);
		}

		/// <summary>Add a new DataSource dynamically</summary>
		public void AddDataSource(IDataSource dataSource)
		{
			Contract.NotNull(dataSource, nameof(dataSource));

			lock (this.Sources)
			{
				if (!IsReady) throw FailNotInitialized();
				// An existing id is never overwritten. The caller must Init the source first, and
				// from here on the manager shuts it down on removal or Shutdown.
				if (Sources.ContainsKey(dataSource.Id)) throw new ArgumentException($"DataSource '{dataSource.Id}' already exists.", nameof(dataSource));

				Sources[dataSource.Id] = dataSource;
			}
		}

		/// <summary>Remove a DataSource</summary>
		public void RemoveDataSource(string id)
		{
			Contract.NotNull(id, nameof(id));

			lock (this.Sources)
			{
				if (!IsReady) throw FailNotInitialized();
				// This takes the same lock again. Monitor locks are re-entrant on the same thread,
				// so it does not deadlock.
				var ds = GetDataSource(id);
				if (ds == null) return;

				this.Sources.Remove(id);
				// The source is shut down only after it has left the map, while the lock is still
				// held.
				ds.Shutdown();
			}
		}

		public List<IDataSource> ListDataSourceByCategory(string category)
		{
			Contract.NotNull(category, nameof(category));

			var res = new List<IDataSource>();

			lock (this.Sources)
			{
				if (!IsReady) throw FailNotInitialized();
				foreach (var kv in this.Sources)
				{
					// The category must match exactly and case-sensitively.
					if (kv.Value.Category == category)
					{
						res.Add(kv.Value);
					}
				}
			}

			return res;
		}

		#endregion

		#region Internal Factory

		/// <summary>
		/// Instantiate the correct IDataSource based on the 'type' atribute of the xml node.
		/// </summary>
		/// <param name="xpath"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public IDataSource CreateDataSourceInstance(string xpath, string type)
		{
			Contract.NotNull(xpath, nameof(xpath));
			Contract.NotNull(type, nameof(type));

			// The type is matched case-insensitively with the invariant culture, so "SQL" and
			// "sql" pick the same class.
			switch (type.ToLowerInvariant())
			{
				case "virtual": return new VirtualDataSource(this, xpath);
				case "formatted": return new FormattedDataSource(this, xpath);
				case "csvfile": return new CsvFileDataSource(this, xpath);
				case "xmlfile": return new XmlFileDataSource(this, xpath);
				case "xmlinline": return new XmlInlineDataSource(this, xpath);
				case "sql": return new SqlDataSource(this, xpath);
				case "sqlhierarchical": return new SqlHierarchicalDataSource(this, xpath);
				default: throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown data source type");
			}
		}

		#endregion

		#region Config / Replication ...

		internal void NotifyConfigChange()
		{
			// mark as changed
			this.Context.Server.ConfigHasChanged("datasources", false);
		}

		/// <summary>List all the DataSource that can be replicated (== link to other servers)</summary>
		/// <returns></returns>
		/// <remarks>
		/// Only DataSource with a value 'local' for 'item-scope' will not be returned
		/// </remarks>
		public IList<IReplicableItem> ListReplicableItems()
		{
			var items = new List<IReplicableItem>(16);

			// This throws InvalidOperationException if the manager is not initialized.
			foreach (var item in EnumDataSources())
			{
				if (item != null && !item.ItemScopeIsLocal)
				{
					items.Add(item);
				}
			}

			return items;
		}

		/// <summary>Insert (or update if already exists) a single datasource</summary>
		/// <param name="owner">Id of the spoolmonitor.xml master</param>
		/// <param name="id">Id of the datasource</param>
		/// <param name="version">Version of the config (to detect and discard concurrent updates)</param>
		/// <param name="modified">Local DateTime of the last modification</param>
		/// <param name="modifiedUtc">UTC DateTime of the last modification</param>
		/// <param name="etag">ETAG (as a git commit id)</param>
		/// <param name="xml">Row</param>
		/// <returns></returns>
		internal void InsertOrUpdateReplicableItem(string owner, string id, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(etag, nameof(etag));
			Contract.NotNull(xml, nameof(xml));

			// Replicated items must come from another server. Our own id is refused.
			if (owner == this.Context.Server.Id)
			{
				throw new ArgumentException("Cannot synch a datasource coming from ourselves!", nameof(owner));
			}
			// Only a domain member that is not the master accepts replication.
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster)
			{ // only if we are a slave
				throw new InvalidOperationException($"Can only replicate items if we are a SLAVE server");
			}

			XmlNode xmlTargetConfig;

			var ds = this.Context.DataSources.GetDataSource(id);
			if (ds == null)
			{ // this is a new DataSource !

				// we have to create the config
				var xmlSourceDoc = new XmlDocument();
				xmlSourceDoc.LoadXml(xml);
				// Only the inner XML and the type of the datasource root are copied. Other root
				// attributes are dropped and replaced by the ones set below.
				if (xmlSourceDoc.DocumentElement == null || xmlSourceDoc.DocumentElement.Name != "datasource") throw new ArgumentException("Invalid XML root node", nameof(xml));

				// create the destination node
				xmlTargetConfig = this.Context.ConfigDataSources.CreateNode("datasource");
				// copy the content
				xmlTargetConfig.InnerXml = xmlSourceDoc.DocumentElement.InnerXml;
				// patch the attributes
				xmlTargetConfig.SetAttribute("id", id);
				xmlTargetConfig.SetAttribute("type", xmlSourceDoc.DocumentElement.GetAttribute("type"));
				// These item-* attributes hold the replication metadata. RemoveReplicableItem
				// later compares item-etag against the master's etag.
				xmlTargetConfig.SetAttribute("item-version", version);
				xmlTargetConfig.SetAttribute("item-owner", owner);
				xmlTargetConfig.SetAttribute("item-modified", modified);
				xmlTargetConfig.SetAttribute("item-modified-utc", modifiedUtc);
				xmlTargetConfig.SetAttribute("item-etag", etag);

				// instanciate the datasource and add it
				ds = this.Context.DataSources.CreateDataSourceInstance("datasources/datasource[@id=" + XPathEncoder.EncodeLiteral(id) + "]", xmlTargetConfig.GetAttribute("type", ""));
				// Init runs before the source is registered, so a source that fails Init is never
				// added. AddDataSource still throws if the id was added meanwhile.
				ds.Init();
				this.Context.DataSources.AddDataSource(ds);

			}
			else
			{ // patch the existing config !

				// A warning is given when another owner held the source. With no previous owner,
				// it warns only if the local copy was edited (version other than 1 or a modified
				// date set), so an untouched copy is replaced silently.
				if (ds.ItemOwner != owner)
				{ // the data source was previously hosted somewhere else, and is now taken over by this new owner

					if (!String.IsNullOrEmpty(ds.ItemOwner))
					{
						Sioux.Warning($"The configuration of local DataSource '{id}' (version {ds.ItemVersion}, modified {ds.ItemLastModified:O}) will be overwritten by the config from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
					else if (ds.ItemVersion != 1 || ds.ItemLastModified != DateTime.MinValue)
					{ // this is a "replacement", not a simple overwrite !
						Sioux.Warning($"The configuration of local DataSource '{id}' (version {ds.ItemVersion}, modified {ds.ItemLastModified:O}) has been taken over by a DataSource with same id from Master server '{owner}' (version {version}, modified {modified:O}, etag {etag}) !");
					}
				}

				((DataSourceBase) ds).SetConfig(xml, version, owner, modified, modifiedUtc, etag);

				xmlTargetConfig = ds.ConfigNode.Node;
			}

			Config.SaveLater();
		}

		/// <summary>Remove the DataSource that has been deleted on the master</summary>
		/// <param name="owner">Id of the spoolmonitor.xml master that is removing the item (must match the ItemOwner</param>
		/// <param name="id">Id of the datasource</param>
		/// <param name="etag">ETAG (as a git commit id) of the item on the master</param>
		internal void RemoveReplicableItem(string owner, string id, string etag)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(etag, nameof(etag));

			if (owner == this.Context.Server.Id)
			{
				throw new ArgumentException("Cannot synch a datasource coming from ourself!", nameof(owner));
			}
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster)
			{ // only if we are a slave
				throw new InvalidOperationException($"Can only replicate items if we are a SLAVE server");
			}

			var ds = this.Context.DataSources.GetDataSource(id);
			if (ds == null)
			{ // probably already removed ?
				return;
			}

			// check if we have the same ETAG as the version on the master
			if (ds.ItemEtag != etag)
			{
				throw new InvalidOperationException($"Cannot delete datasource '{id}' because its ETAG '{ds.ItemEtag}' is different than the ETAG on the master '{etag}'. You will need to update the config manually");
			}

			if (Sioux.IsDebug) Sioux.Debug($"Removing local copy of datasource '{id}' ({ds.Description})");

			// The source is removed from the registry and shut down before its config node is
			// detached.
			this.Context.DataSources.RemoveDataSource(id);

			var xmlDataSource = ds.ConfigNode.Node;
			if (xmlDataSource != null && xmlDataSource.ParentNode != null)
			{
				// The lock on the parent node serializes this edit with other code that locks the
				// same node.
				lock (xmlDataSource.ParentNode)
				{
					xmlDataSource.ParentNode.RemoveChild(xmlDataSource);
				}

				// The save is immediate, not deferred, and happens only when a node was actually
				// detached.
				Config.Save();
			}

			if (Sioux.IsInfo) Sioux.Info($"Local copy of datasource '{id}' ({ds.Description}) has been removed");
		}

		#endregion


	}

}
