/*
 * Keeps the in-memory set of scan destinations for a server in step with the scan-destinations
 * section of the configuration, keyed by id with ordinal comparison. Init must run first: on a
 * standalone or domain-master server it upgrades version-1 entries in place, then builds one
 * instance per entry through CreateScanDestinationInstance and sets IsReady. The lookup, add,
 * remove and enumerate methods throw while IsReady is false. Every read or change of the
 * dictionary is serialized by locking the dictionary object itself. On slave servers, the
 * replication methods insert, update or remove local copies of items pushed by another server, and
 * AreEqual compares profile destinations field by field.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Xml;
	using Renvolia;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Xml;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Configuration;

	/// <summary>Manages the list of available <see cref="ScanDestinationBase"/> instances for a server</summary>
	public class ScanDestinationsManager
	{
		/// <summary>
		/// Empty string used both as the default parent path and as the default when a type tag is
		/// read; an empty type makes CreateScanDestinationInstance look at the type attribute
		/// instead.
		/// </summary>
		public const string DefaultXPath = "";

		/// <summary>
		/// Logging channel shared by all instances of this manager.
		/// </summary>
		private static readonly Renvolia.Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("SCAN", "DataSourceManager");

		/// <summary>Current containing all the active destinations configurations</summary>
		private ConfigNode ConfigScanDestinations;

		/// <summary>Reference to the WatchDoc context</summary>
		public WatchdocContext Context { get; private set; }

		/// <summary>Parent XPath where our configuration nodes are stored</summary>
		public string XPath { get; private set; }

		/// <summary>List of all destination plugins enabled in the system</summary>
		private Dictionary<string, IScanDestination> Destinations { get; set; } = new Dictionary<string, IScanDestination>(StringComparer.Ordinal);

		/// <summary>ReaderWriterLock protecting access to the destinations</summary>
		private ReaderWriterLockSlim Lock { get; set; } = new ReaderWriterLockSlim();

		/// <summary>Test if the manager has been correctly initialized and is ready to use</summary>
		public bool IsReady { get; private set; }

		/// <summary>
		/// Only stores the context and path; nothing is read from configuration until Init is
		/// called. A null xpath becomes DefaultXPath.
		/// </summary>
		public ScanDestinationsManager(WatchdocContext ctx, string xpath = null)
		{
			this.Context = ctx;
			this.XPath = xpath ?? DefaultXPath;
		}

		/// <summary>
		/// Does nothing once the manager is ready, so a second call is ignored until Shutdown
		/// clears IsReady.
		/// </summary>
		public void Init()
		{
			if (this.IsReady) return;

			// The resolved scan-destinations node is kept in ConfigScanDestinations and used again
			// by CreateDefaultDestinations to look up and append entries.
			this.ConfigScanDestinations = this.Context.GetConfigNode(Renvolia.Configuration.Config.CombinePath(this.XPath, "scan-destinations"), true);

			bool save = false;
			// The version-1 upgrade only runs where this server owns its configuration: standalone
			// (not in a domain) or the domain master. Slave servers keep what replication gives
			// them, and save stays false so no change is notified.
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster)
			{
				// convert hardcoded label attributes to valid $WML tags
				foreach (XmlNode scanDestination in this.ConfigScanDestinations.SelectNodes("scan-destination"))
				{
					// A missing version tag counts as 1, so entries written before versioning are
					// upgraded too.
					if (KTL.GetTagInt(scanDestination, "version", 1) == 1)
					{
						KTL.CreateNodeIfMissing(scanDestination, "is-global", "true");
						KTL.CreateNodeIfMissing(scanDestination, "version", "2");
						//label
						string label = KTL.GetAttribute(scanDestination, "label", string.Empty);
						// Maps each of the three known fixed label keys to its $WML{...} tag; any
						// other label maps to empty, and the check below then leaves the attribute
						// untouched. The + only joins literals split over lines. Example: the
						// TOMAIL label key becomes $WML{scandestinations/mail/label}.
						label = label == "$WML/ADMIN/INSTANCE/WES/WESCAN"
							+ "/DESTINATION/TOMAIL/LABEL" ? "$WML{scandestinations/mail/label}" : label == "$WML"
							+ "/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOMYMAIL/LABEL" ? "$WML{scandestinations/mymail/label}" : label == "$WML"
							+ "/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOFOLDER/LABEL" ? "$WML{scandestinations/folder/label}" : string.Empty;
						if (!string.IsNullOrEmpty(label))
						{
							KTL.SetAttribute(scanDestination, "label", label);
						}
						//file-name
						string fileName = KTL.GetTag(scanDestination, "mail/file-name/@value", string.Empty);
						// Only the mail and mymail keys are mapped here with ordinal ==; the
						// folder file name is handled separately below with a case-insensitive
						// compare.
						fileName = fileName == "$WML/ADMIN/INSTANCE/WES/WESCAN"
							+ "/DESTINATION/TOMAIL/FILENAME" ? "$WML{scandestinations/mail/filename}" : fileName == "$WML"
							+ "/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOMYMAIL/FILENAME" ? "$WML{scandestinations/mymail/filename}" : string.Empty;

						if (!string.IsNullOrEmpty(fileName))
						{
							// The element exists whenever this branch runs, because a non-empty
							// value was just read from its value attribute.
							KTL.SetAttribute(scanDestination.SelectSingleNode("mail/file-name"), "value", fileName);
						}
						//mail-object
						string mailObject = KTL.GetTag(scanDestination, "mail/mail-object/@value", string.Empty);
						mailObject = mailObject == "$WML/ADMIN/INSTANCE/WES/WESCAN"
							+ "/DESTINATION/TOMAIL/SUBJECT" ? "$WML{scandestinations/mail/subject}" : mailObject == "$WML"
							+ "/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOMYMAIL/SUBJECT" ? "$WML{scandestinations/mymail/subject}" : string.Empty;
						if (!string.IsNullOrEmpty(mailObject))
						{
							KTL.SetAttribute(scanDestination.SelectSingleNode("mail/mail-object"), "value", mailObject);
						}
						//mail-body-message
						string bodyMessage = KTL.GetTag(scanDestination, "mail/mail-body-message/@value", string.Empty);
						bodyMessage = bodyMessage == "$WML/ADMIN/INSTANCE/WES/WESCAN"
							+ "/DESTINATION/TOMAIL/BODYMESSAGE" ? "$WML{scandestinations/mail/bodymessage}" : bodyMessage == "$WML"
							+ "/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOMYMAIL/BODYMESSAGE" ? "$WML{scandestinations/mymail/bodymessage}" : string.Empty;
						
						if (!string.IsNullOrEmpty(bodyMessage))
						{
							KTL.SetAttribute(scanDestination.SelectSingleNode("mail/mail-body-message"), "value", bodyMessage);
						}
						//file-name
						if (string.Equals(KTL.GetTag(scanDestination, "folder/file-name/@value", string.Empty), "$WML/ADMIN/INSTANCE/WES/WESCAN/DESTINATION/TOFOLDER/FILENAME", StringComparison.OrdinalIgnoreCase))
						{
							KTL.SetAttribute(scanDestination.SelectSingleNode("folder/file-name"), "value", "$WML{scandestinations/folder/filename}");
						}

						//NB: these attributes have been merged into label and type (wich should be empty)
						string label2 = KTL.GetAttribute(scanDestination, "label", string.Empty);
						if (!string.IsNullOrEmpty(label2))
						{
							scanDestination.Attributes.RemoveNamedItem("label");
							KTL.CreateNodeIfMissing(scanDestination, "label", label2);
						}
						string type = KTL.GetAttribute(scanDestination, "type", string.Empty);
						if (!string.IsNullOrEmpty(type))
						{
							scanDestination.Attributes.RemoveNamedItem("type");
							KTL.CreateNodeIfMissing(scanDestination, "type", type);
						}

						// bump item-version
						KTL.SetAttribute(scanDestination, "item-version", KTL.GetAttributeInt(scanDestination, "item-version", 0) + 1);
					}
				}
				// save is set whenever this branch runs, even if no entry needed upgrading; the
				// config-change notice is sent only after loading finishes.
				save = true;
				Config.SaveLater();
			}

			//enum & load all mail destinations
			lock (this.Destinations)
			{
				// Rebuilt from scratch on every load, so entries from an earlier Init are dropped,
				// not merged.
				this.Destinations.Clear();

				foreach (XmlNode scanDestination in this.ConfigScanDestinations.SelectNodes("scan-destination"))
				{
					// Entries without a usable id are skipped with a warning, since nothing could
					// address them later.
					string id = KTL.GetAttribute(scanDestination, "id", null);
					if (string.IsNullOrWhiteSpace(id))
					{
						Sioux.Warning("Skipping invalid scan-destination with empty @id...");
						continue;
					}

					// The id goes through XPathEncoder.EncodeLiteral so quotes in it still give a
					// valid predicate. Type comes from the type child element; when that is absent
					// the empty default makes CreateScanDestinationInstance read the type
					// attribute instead.
					IScanDestination desination = this.CreateScanDestinationInstance(this.ConfigScanDestinations.CombinePath("scan-destination[@id=" + XPathEncoder.EncodeLiteral(id) + "]"), KTL.GetTag(scanDestination, "type", DefaultXPath));
					try
					{
						desination.Init();
						// The duplicate check uses the Id reported after Init, not the raw
						// attribute; the first entry loaded wins, later ones are logged as fatal
						// but not added, and loading goes on.
						if (this.Destinations.ContainsKey(desination.Id))
						{
							Sioux.Fatal(string.Format("Duplicate ScanDestination with id '{0}' ({1}|{2}) found in config! Please edit the config.xml and remove/rename the offending entry !", desination.Id, desination.Label, desination.Type));
						}
						else
						{
							this.Destinations[desination.Id] = desination;
						}
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						// A destination whose Init fails is logged and left out; errors that
						// IsFatalError reports as fatal are not caught.
						Sioux.Fatal("Failed to load ScanDestination '" + desination.Id + "'", e);
					}
				}

				this.IsReady = true;
				// An empty set is only warned about after the first run; on the first run defaults
				// may not exist yet.
				if (!this.Context.IsFirstTime && this.Destinations.Count == 0)
				{ //if it's the first time (so first config creation), the manager can have count == 0 because pool are load on demand
					Sioux.Warning("There are currently no ScanDestinations defined!");
				}
			}

			if (save)
			{
				this.NotifyConfigChange();
			}
		}

		public IScanDestination CreateScanDestinationInstance(string xpath, string type)
		{
			Contract.NotNull(xpath, nameof(xpath));
			Contract.NotNull(type, nameof(type));

			// Null is rejected above but empty is allowed and means look it up: the type attribute
			// of the node at xpath is read, with empty as fallback.
			if (string.IsNullOrEmpty(type))
			{
				type = KTL.GetAttribute(Config.GetConfigNode(xpath).Node, "type", DefaultXPath);
			}

			// Matching is case-sensitive. MyMail and Mail both build a MailScanDestination; any
			// other value, including empty, throws ArgumentOutOfRangeException.
			switch(type)
			{
				case "Folder": return new FolderScanDestination(this, xpath);
				case "MyMail":
				case "Mail": return new MailScanDestination(this, xpath);

				default:
				{
					throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown ScanDestination type");
				}
			}
		}

		public void CreateDefaultDestinations()
		{
			if (!this.IsReady)
			{
				throw FailNotInitialized();
			}

			// Each builder only adds a node when no entry with its id exists yet, so calling this
			// again leaves existing destinations alone. The new node is appended, queued for
			// saving, then turned into an instance, initialized and registered via
			// AddScanDestination, which throws if the id is already in the dictionary.
			Action<ScanDestinationBuilder> create = destinationBuilder =>
			{
				if (!ConfigScanDestinations.NodeExists("scan-destination[@id='" + destinationBuilder.Id + "']"))
				{
					ConfigScanDestinations.AppendChild(destinationBuilder.BuildXmlNode());
					Config.SaveLater();

					IScanDestination instance = CreateScanDestinationInstance(ConfigScanDestinations.CombinePath("scan-destination[@id='" + destinationBuilder.Id + "']"), destinationBuilder.SelectedDestinationType.ToString());
					instance.Init();
					AddScanDestination(instance);
				}
			};
			// Defaults are created in this order: MyMail, Mail, then Folder.
			create(ConfigBuilders.ScanDestinations.MyMail());
			create(ConfigBuilders.ScanDestinations.Mail());
			create(ConfigBuilders.ScanDestinations.Folder());
		}

		public void Shutdown()
		{
			if (!this.IsReady) return;

			if (Sioux.IsVerbose) Sioux.Debug("Stopping ScanDestinations Manager...");
			// IsReady is cleared before the destinations are stopped, so concurrent callers of the
			// lookup methods get the not-initialized error instead of a half-emptied set.
			this.IsReady = false;

			List<IScanDestination> destinations;
			// The list is copied and cleared under the lock, but each Shutdown runs outside it, so
			// a slow destination does not hold up other threads waiting on the dictionary.
			lock (this.Destinations)
			{
				destinations = this.Destinations.Values.ToList();
				this.Destinations.Clear();
			}

			foreach (IScanDestination scanDestination in destinations)
			{
				scanDestination.Shutdown();
			}
			// With the config node dropped and IsReady cleared, Init can run again later and
			// reload from configuration.
			this.ConfigScanDestinations = ConfigNode.Empty;

			if (Sioux.IsDebug) Sioux.Debug("ScanDestinations Manager stopped");
		}

		/// <summary>
		/// Returns rather than throws the exception, so callers write throw FailNotInitialized();
		/// NoInlining keeps this path out of the callers' bodies.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailNotInitialized()
		{
			return new InvalidOperationException("ScanDestinations Manager is not initialized.");
		}

		public List<IScanDestination> EnumDestinations()
		{
			lock (this.Destinations)
			{
				if (!this.IsReady)
				{
					throw FailNotInitialized();
				}
				// Returns a copy taken under the lock, so the caller can iterate while
				// destinations are added or removed.
				return this.Destinations.Values.ToList();
			}
		}

		/// <summary>Return a Destination from its unique Identifier</summary>
		/// <param name="id">Id of the ScanDestination to return</param>
		/// <param name="required">If true, will throw when no matching destination found</param>
		public IScanDestination GetScanDestination(string id, bool required = false)
		{
			// Lookup is exact and case-sensitive because the dictionary uses
			// StringComparer.Ordinal. Without required, a missing id yields null.
			Contract.NotNullOrEmpty(id, nameof(id));
			lock (this.Destinations)
			{
				if (!this.IsReady)
				{
					throw FailNotInitialized();
				}
				IScanDestination provider;
				if (!this.Destinations.TryGetValue(id, out provider))
				{
					if (required) throw ThrowHelper.ArgumentException("id", "The required ScanDestination '" + id + "' was not found.");
				}
				return provider;
			}
		}


		/// <summary>Add a ScanDestination into the Manager</summary>
		public void AddScanDestination(IScanDestination scanDestination)
		{
			Contract.NotNull(scanDestination, nameof(scanDestination));
			lock (this.Destinations)
			{
				if (!this.IsReady)
				{
					throw FailNotInitialized();
				}
				if (this.Destinations.ContainsKey(scanDestination.Id))
				{ //NOTE: should not happen !
					throw new ArgumentException("ScanDestination '" + scanDestination.Id + "' already exists.", nameof(scanDestination));
				}
				this.Destinations[scanDestination.Id] = scanDestination;
			}
		}

		/// <summary>Remove a destination from this manager (ie used when deleting a ScanDestination)</summary>
		/// <param name="id">Id of the VirtualPool to remove</param>
		public void RemoveScanDestination(string id)
		{
			Contract.NotNull(id, nameof(id));

			lock (this.Destinations)
			{
				if (!this.IsReady)
				{
					throw FailNotInitialized();
				}
				// The nested call re-enters the same lock, which a C# lock (Monitor) allows on the
				// same thread. An unknown id is ignored; a found one is removed first and then
				// shut down while the lock is still held.
				IScanDestination scanDestination = this.GetScanDestination(id);
				if (scanDestination == null) return;
				this.Destinations.Remove(id);
				scanDestination.Shutdown();
			}
		}

		/// <summary>Get a dictionary of destinations, filtered by the user rights</summary>
		/// <param name="ids">Ids of the destionations to filter</param>
		/// <param name="user">user wich can acces the destinations list</param>
		public Dictionary<string, IScanDestination> GetAvailableDestinations(IEnumerable<string> ids, Token user)
		{
			// Ids not present in the manager are silently skipped; a repeated id in ids makes
			// Dictionary.Add throw ArgumentException.
			var result = new Dictionary<string, IScanDestination>();
			lock (this.Destinations)
			{
				if (!this.IsReady)
				{
					throw FailNotInitialized();
				}
				foreach (string id in ids)
				{
					IScanDestination destination;
					if (this.Destinations.TryGetValue(id, out destination))
					{
						if (destination.Filter != null)
						{
							bool match = destination.Filter.Matches(this.Context, user);
							// A destination is kept only when the filter result equals Accept.
							// Example: Accept true and the user matches keeps it; Accept false and
							// the user matches drops it; Accept false and the user does not match
							// keeps it. No filter means every user gets it.
							if (match && !destination.Filter.Accept || !match && destination.Filter.Accept) continue;
						}

						result.Add(id, destination);
					}
				}
			}
			return result;
		}

		public Dictionary<string, ScanProfileDestination> GetAvailableScanProfileDestination(IEnumerable<string> ids, Token user)
		{
			Dictionary<string, IScanDestination> destinations = this.GetAvailableDestinations(ids, user);
			// Keys stay the same ids; each destination is converted with user.Culture.
			return destinations.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToScanProfileDestination(user.Culture));
		}

		/// <summary>Notify the change of the content of the configuration</summary>
		internal void NotifyConfigChange()
		{
			// Init calls this after a run in which save was set.
			this.Context.Server.ConfigHasChanged("scan-destinations", false);
		}

		#region Pull/Push

		/// <summary>Return the list of Global and Local config ScanDestination</summary>
		public IList<Watchdoc.HAL.IReplicableItem> ListReplicableItems()
		{
			// Only destinations whose ItemScopeIsLocal is false are returned, and null entries are
			// skipped. Throws through EnumDestinations if the manager is not ready.
			var items = new List<Watchdoc.HAL.IReplicableItem>(16);
			foreach (Watchdoc.SpoolMonitor.WES.Scan.IScanDestination src in this.EnumDestinations())
			{
				if (src != null && !src.ItemScopeIsLocal)
				{
					items.Add(src);
				}
			}
			return items;
		}

		/// <summary>Insert or update local copy of a ScanDestination instance</summary>
		/// <param name="owner">The server that owns this ScanDestination</param>
		/// <param name="id">Id of the ScanDestination</param>
		/// <param name="guid">Guid of the ScanDestination</param>
		/// <param name="version">The version number of this ScanDestination</param>
		/// <param name="modified">Last modified</param>
		/// <param name="modifiedUtc">Last modified (UTC)</param>
		/// <param name="etag">ETag of this item</param>
		/// <param name="xml">Xml config of the ScanDestination being shared</param>
		internal void InsertOrUpdateReplicableItem(string owner, string id, string guid, long version, DateTime modified, DateTime modifiedUtc, string etag, string xml)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(guid, nameof(guid));
			Contract.NotNull(xml, nameof(xml));
			// Replication only flows from another server into a slave: an item owned by this
			// server, or a call on a standalone or master server, is refused.
			if (owner == this.Context.Server.Id) throw new ArgumentException("Cannot synch a scan destination coming from ourselves!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			XmlNode node;
			IScanDestination scanDestination = this.GetScanDestination(id);
			if (scanDestination == null)
			{
				//this is a new destination: check if there already is one with the same GUID but a different ID?
				node = this.Context.ConfigScanDestinations.SelectSingleNode("scan-destination[@item-guid='" + guid + "']");
				if (node != null)
				{ // something wrong...
					throw new InvalidOperationException("ScanDestination configuration is out of synch: The destination with GUID '" + guid + "' is named '" + KTL.GetAttribute(node, "id", "?") + "' locally, but '" + id + "' on the master. Please delete or rename the local version of the pool and try again.");
				}

			}

			if (scanDestination == null)
			{ // create a local copy
				// The pushed XML must have scan-destination as its root; it is appended to the
				// configuration and then stamped with the replication metadata, with the id
				// attribute overwritten by the id argument. item-etag is only written when an etag
				// is given.
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				if (doc.DocumentElement == null || doc.DocumentElement.Name != "scan-destination") throw new ArgumentException("Invalid XML root node", nameof(xml));
				node = this.Context.ConfigScanDestinations.AppendChild(doc.DocumentElement);

				KTL.SetAttribute(node, "id", id);
				KTL.SetAttribute(node, "item-version", version);
				KTL.SetAttribute(node, "item-owner", owner);
				KTL.SetAttribute(node, "item-modified", modified);
				KTL.SetAttribute(node, "item-modified-utc", modifiedUtc);
				if (!string.IsNullOrEmpty(etag)) KTL.SetAttribute(node, "item-etag", etag);
				KTL.SetAttribute(node, "item-guid", guid);

				// The instance is built from the node just appended, using its type element or,
				// failing that, its type attribute, then initialized and registered.
				scanDestination = this.CreateScanDestinationInstance(ConfigScanDestinations.CombinePath("scan-destination[@id='" + id + "']"), KTL.GetTag(node, "type", DefaultXPath));
				scanDestination.Init();
				this.AddScanDestination(scanDestination);
			}
			else
			{	// update existing
				// A destination owned by another server logs an overwrite; an unowned local one
				// logs a take-over unless it still looks untouched (ItemVersion 1 and
				// ItemLastModified equal to DateTime.MinValue), in which case nothing is logged.
				// The update proceeds either way.
				if (scanDestination.ItemOwner != owner)
				{
					if (!string.IsNullOrEmpty(scanDestination.ItemOwner))
						Sioux.Warning(string.Format("The configuration of local ScanDestination '{0}' (version {1}, modified {2:O}) will be overwritten by the config from latest server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, scanDestination.ItemVersion, scanDestination.ItemLastModified, owner, version, modified, etag));
					else if (scanDestination.ItemVersion != 1L || scanDestination.ItemLastModified != DateTime.MinValue)
						Sioux.Warning(string.Format("The configuration of local ScanDestination '{0}' (version {1}, modified {2:O}) has been taken over by a ScanDestination with same id from Master server '{3}' (version {4}, modified {5:O}, etag {6}) !", id, scanDestination.ItemVersion, scanDestination.ItemLastModified, owner, version, modified, etag));
				}

				// The type is captured before SetConfig replaces the configuration, because the
				// existing instance's class was chosen from the old type.
				var oldType = scanDestination.Type;
				((ScanDestinationBase)scanDestination).SetConfig(xml, version, owner, modified, modifiedUtc, etag);

				// handle the odd case where we receive updates for a type of destination that we don't know by recreating it
				if (oldType != scanDestination.Type)
				{ // the type of the pool has changed !
					// When the type changed, the old instance is removed and shut down, and a new
					// one of the class matching the new type is built from the same config node,
					// initialized and added.
					this.Context.ScanDestinations.RemoveScanDestination(scanDestination.Id);
					scanDestination = this.Context.ScanDestinations.CreateScanDestinationInstance(this.Context.ConfigScanDestinations.CombinePath("scan-destination[@id='" + scanDestination.Id + "']"), scanDestination.Type.ToString());
					scanDestination.Init();
					this.Context.ScanDestinations.AddScanDestination(scanDestination);
				}
			}
			// Both the insert and update paths queue a save; removal below saves at once.
			Config.SaveLater();
		}

		/// <summary>
		/// Remove a local copy of a ScanDestination instance
		/// </summary>
		/// <param name="owner">The server that owns this ScanDestination</param>
		/// <param name="id">Id of the ScanDestination</param>
		/// <param name="etag">ETag of this item</param>
		internal void RemoveReplicableItem(string owner, string id, string etag)
		{
			Contract.NotNull(owner, nameof(owner));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(etag, nameof(etag));
			if (owner == this.Context.Server.Id) throw new ArgumentException("Cannot synch a ScanDestination coming from ourselves!", nameof(owner));
			if (!this.Context.Server.IsMemberOfDomain || this.Context.Server.IsDomainMaster) throw new InvalidOperationException("Can only replicate items if we are a SLAVE server");

			IScanDestination destination = this.GetScanDestination(id);
			// An unknown id returns without error, so removing the same id twice does nothing the
			// second time.
			if (destination == null) return;

			if (Sioux.IsDebug) Sioux.Debug("Removing local copy of ScanDestination '" + id + "' (" + destination.Label + ")");
			this.RemoveScanDestination(id);

			// The manager entry is removed and shut down before the XML node is detached; the
			// detach holds a lock on the parent node and is saved at once with Config.Save.
			var node = destination.ConfigNode.Node;
			if (node != null && node.ParentNode != null)
			{ // remove it from config
				lock (node.ParentNode)
				{
					node.ParentNode.RemoveChild(node);
				}
				Config.Save();
			}

			if (Sioux.IsInfo) Sioux.Info("Local copy of ScanDestination '" + id + "' (" + destination.Label + ") has been removed");
		}

		/// <summary>
		/// Compares Id, Label and destination type, then the Folder, Mail and Filter parts; for
		/// each part both sides must be null, or both non-null with every listed field equal.
		/// Groups and Users are compared position by position, so the same entries in another order
		/// count as different.
		/// </summary>
		public bool AreEqual(ScanProfileDestination left, ScanProfileDestination right)
		{
			if (!string.Equals(left.Id, right.Id))
			{
				return false;
			}
			if (!string.Equals(left.Label, right.Label))
			{
				return false;
			}
			if (left.SelectedDestinationType != right.SelectedDestinationType)
			{
				return false;
			}
			if (left.Folder != null)
			{
				if (right.Folder == null)
				{
					return false;
				}
				if (!AreEqual(left.Folder.CreateSubfolderIfNotExists, right.Folder.CreateSubfolderIfNotExists))
				{
					return false;
				}
				if (!AreEqual(left.Folder.CreateTargetIfNotExists, right.Folder.CreateTargetIfNotExists))
				{
					return false;
				}
				if (!AreEqual(left.Folder.FilesMaxSize, right.Folder.FilesMaxSize))
				{
					return false;
				}
				if (!AreEqual(left.Folder.FileName, right.Folder.FileName))
				{
					return false;
				}
				if (!AreEqual(left.Folder.Subfolder, right.Folder.Subfolder))
				{
					return false;
				}
				if (!AreEqual(left.Folder.Target, right.Folder.Target))
				{
					return false;
				}
				if (!AreEqual(left.Folder.WriterComponent, right.Folder.WriterComponent))
				{
					return false;
				}
			}
			if (left.Folder == null && right.Folder != null)
			{
				return false;
			}
			if (left.Mail != null)
			{
				if (right.Mail == null)
				{
					return false;
				}
				if (!AreEqual(left.Mail.AddMeInCopy, right.Mail.AddMeInCopy))
				{
					return false;
				}
				if (!AreEqual(left.Mail.BodyMessage, right.Mail.BodyMessage))
				{
					return false;
				}
				if (!AreEqual(left.Mail.FileName, right.Mail.FileName))
				{
					return false;
				}
				if (!AreEqual(left.Mail.MailObject, right.Mail.MailObject))
				{
					return false;
				}
				if (!AreEqual(left.Mail.FromMe, right.Mail.FromMe))
				{
					return false;
				}

				if (!AreEqual(left.Mail.CopyMails, right.Mail.CopyMails))
				{
					return false;
				}
				if (!AreEqual(left.Mail.ToMails, right.Mail.ToMails))
				{
					return false;
				}
				if (!AreEqual(left.Mail.FilesMaxSize, right.Mail.FilesMaxSize))
				{
					return false;
				}
			}
			if (left.Mail == null && right.Mail != null)
			{
				return false;
			}
			if (left.Filter != null)
			{
				if (right.Filter == null)
				{
					return false;
				}
				if (left.Filter.Accept != right.Filter.Accept)
				{
					return false;
				}
				if (left.Filter.Groups != null)
				{
					if (right.Filter.Groups == null || right.Filter.Groups.Count != left.Filter.Groups.Count)
					{
						return false;
					}
					for (int i = 0; i < left.Filter.Groups.Count; i++)
					{
						if (left.Filter.Groups[i].Item1 != right.Filter.Groups[i].Item1 || left.Filter.Groups[i].Item2 != right.Filter.Groups[i].Item2)
							return false;
					}
				}
				if (left.Filter.Groups == null && right.Filter.Groups != null)
				{
					return false;
				}
				if (left.Filter.Users != null)
				{
					if (right.Filter.Users == null || right.Filter.Users.Count != left.Filter.Users.Count)
					{
						return false;
					}
					for (int i = 0; i < left.Filter.Users.Count; i++)
					{
						if (left.Filter.Users[i].Item1 != right.Filter.Users[i].Item1 || left.Filter.Users[i].Item2 != right.Filter.Users[i].Item2)
							return false;
					}
				}
				if (left.Filter.Users == null && right.Filter.Users != null)
				{
					return false;
				}
			}
			if (left.Filter == null && right.Filter != null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Two DefaultValues whose Values are both null, or which are themselves null, are equal
		/// without looking at CanEdit; if only one is null they differ; otherwise CanEdit and
		/// Value.Equals decide. Example: Value 10 with CanEdit true against Value 10 with CanEdit
		/// false gives false.
		/// </summary>
		private static bool AreEqual(DefaultValue left, DefaultValue right)
		{
			if (left?.Value == null && right?.Value == null) return true;
			if (left?.Value == null || right?.Value == null) return false;
			if (left.CanEdit != right.CanEdit) return false;
			if (left.Value == null && right.Value == null) return true;
			if (left.Value == null) return false;
			return left.Value.Equals(right.Value);
		}

		/// <summary>
		/// Unlike the single-value overload, a null list differs from a non-null one even if that
		/// one's Values is null. Non-null Values must match in count and then element by element,
		/// in order.
		/// </summary>
		private static bool AreEqual(DefaultValueList left, DefaultValueList right)
		{
			if (left == null && right == null) return true;
			if (left == null || right == null) return false;
			if (left.CanEdit != right.CanEdit) return false;
			if (left.Values == null && right.Values == null) return true;
			if (left.Values == null || right.Values == null) return false;

			if (left.Values.Count != right.Values.Count) return false;
			for (int i = 0; i < left.Values.Count; i++)
			{
				if (!AreEqual(left.Values[i], right.Values[i])) return false;
			}
			return true;
		}

		#endregion

	}

}
