namespace Renvolia.Watchdoc.Servers
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;
	using Renvolia.Configuration;
	using Renvolia.Tools;

	/// <summary>
	/// One replication operation on a single item: what to do, which item (Guid, Type, Id), which
	/// version, and optionally its data.
	/// </summary>
	[Serializable]
	[System.Diagnostics.DebuggerDisplay("Operation={Operation}, Type={Type}, Id={Id}, Version={Version}, Guid={Guid}, ModifiedUtc={ModifiedUtc}, Data={(Data==null) ? \"<null>\" : Data.Value.Format}")]
	public struct SyncOperationItem : IEquatable<SyncOperationItem>
	{
		/// <summary>Valeur par défaut (inconnue) du champ 'Version'</summary>
		public const long VersionUnknown = 0L;

		/// <summary>Valeur initiale du champ 'Version' (lors de la création initiale de l'item)</summary>
		public const long VersionInitial = 1L;

		/// <summary>Valeur spéciale du champ 'Version' indiquant que l'objet est comparé via son Timestamp et non via sa Version</summary>
		public const long VersionCompareModified = -1L;

		/// <summary>Type de l'opération demandée par le Master</summary>
		public SyncOperationKind Operation;

		/// <summary>GUID permanent de l'item sur la table de synchro.</summary>
		public string Guid;

		/// <summary>Version de l'item sur la table de synchro</summary>
		public long Version;

		/// <summary>Timestamp précis d'indication de la dernière modification (en DateTime précis seconde, en UTC)</summary>
		public DateTime ModifiedUtc;

		/// <summary>Timestamp exacte (en local) mais moins précise de l'item sur la table de synchro</summary>
		public DateTime? Modified;

		/// <summary>Etag associé aux données de l'item sur la table de synchro</summary>
		public string Etag;

		/// <summary>Type de donnée de l'item sur la table de synchro</summary>
		public string Type;

		/// <summary>Identificateur local de l'item sur la table de synchro</summary>
		public string Id;

		/// <summary>Données complètes de l'item sur la table de synchro (facultatives, en fonction de l'opération)</summary>
		public SyncOperationData? Data;

		/// <summary>
		/// For items at VersionCompareModified the key carries the UTC timestamp instead of the
		/// version number, so two such items with different times get different keys. An item of
		/// Type "domain-metadata", Guid "g1" and Version 3 gives "domain-metadata/g1/3".
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string UniqueName { get { return Type + "/" + Guid + "/" + (this.Version == VersionCompareModified ? StringConverters.ToDateTimeString(ModifiedUtc) : this.Version.ToString()); } }

		/// <summary>
		/// Retourne les données XML de l'opération.
		/// </summary>
		/// <returns></returns>
		public string GetXmlData()
		{
			// A missing payload (for example on a Remove) gives null, not an exception.
			if (!this.Data.HasValue) return null;

			switch (this.Data.Value.Format)
			{
				// Only the "xml" format is accepted. DomainGroupMetadata.ItemGetData reports
				// exactly this string, so its payload passes this check.
				case "xml":
					return this.Data.Value.Body;
				
				default:
					// A payload in any other format is a protocol error for XML consumers, so this
					// throws rather than return text that cannot be parsed.
					throw new InvalidOperationException("Was expecting XML format ('text/xml') for synchronized item " + this.Id + " (" + this.Type + ") but found format '" + this.Data.Value.Format + "' instead");
			}
		}

		/// <summary>
		/// Charge les données binaires.
		/// </summary>
		/// <returns></returns>
		public byte[] GetBinaryData()
		{
			if (!this.Data.HasValue) return null;

			switch (this.Data.Value.Format)
			{
				// A body that is not valid base64 makes FromBase64String throw FormatException.
				case "base64":
					return System.Convert.FromBase64String(this.Data.Value.Body);
				
				default:
					// Any other format is taken as text and returned as its UTF-8 bytes.
					return System.Text.Encoding.UTF8.GetBytes(this.Data.Value.Body);
			}
		}

		#region IEquatable<SyncOperationItem> Members

		public override bool Equals(System.Object obj)
		{
			// Check that we are actually being passed a SyncOperationItem
			if (obj is SyncOperationItem)
			{
				// Downcast and defer to our type-safe workhorse:
				SyncOperationItem other = (SyncOperationItem)obj;
				return Equals(other);
			}
			else
			{
				// Someone is playing a joke on us...
				return false;
			}
		}

		/// <summary>
		/// Détermine si deux items sont équivalents.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(SyncOperationItem other)
		{
			//NOTE: les datas ne sont pas prises en compte ici: on assume que deux opérations ne peuvent pas exister pour le même version d'un item
			return this.Operation == other.Operation && this.Guid == other.Guid && this.Version == other.Version && this.ModifiedUtc == other.ModifiedUtc
				&& this.Modified == other.Modified && this.Etag == other.Etag && this.Type == other.Type && this.Id == other.Id;
		}

		public static bool operator ==(SyncOperationItem a, SyncOperationItem b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(SyncOperationItem a, SyncOperationItem b)
		{
			return !a.Equals(b);
		}

		#endregion

		public override int GetHashCode()
		{
			// Hashing on UniqueName agrees with Equals because Type, Guid, Version and ModifiedUtc
			// are all compared there. Keep both in step if fields are added to or removed from
			// either one.
			return UniqueName.GetHashCode();
		}

		#region Factory Methods...

		/// <summary>
		/// Copie un SyncOperationItem en remplaçant la valeur de l'opération.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="operation"></param>
		/// <returns></returns>
		public static SyncOperationItem Transform(SyncOperationItem source, SyncOperationKind operation)
		{
			SyncOperationItem res = new SyncOperationItem();
			res.Operation = operation;
			res.Guid = source.Guid;
			res.Version = source.Version;
			res.ModifiedUtc = source.ModifiedUtc;
			res.Modified = source.Modified;
			res.Etag = source.Etag;
			res.Type = source.Type;
			res.Id = source.Id;
			// A Remove never carries a payload, even if the source had one. All other operations
			// keep the source Data as is.
			res.Data = (operation == SyncOperationKind.Remove) ? null : source.Data;
			return res;
		}

		/// <summary>Créé une opération Insert d'un item</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateInsert(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			return CreateOperation(SyncOperationKind.Insert, item, true);
		}

		/// <summary>Créé une opération Remove d'un item</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateRemove(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			// CreateRemove is built without payload data.
			return CreateOperation(SyncOperationKind.Remove, item, false);
		}

		/// <summary>Créé une opération Update (replace) d'un item</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateUpdate(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			return CreateOperation(SyncOperationKind.Update, item, true);
		}

		/// <summary>Créé une opération Data (peek) d'un item</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateData(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			return CreateOperation(SyncOperationKind.Data, item, true);
		}

		/// <summary>Créé un requête INeedVersion pour notifier qu'on ne connait pas la version courante de l'item spécifié</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateINeedVersion(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			return CreateOperation(SyncOperationKind.INeedVersion, item, true);
		}

		/// <summary>Créé un message IHaveVersion pour signaler que le client possède la version cdu spécifié</summary>
		/// <param name="item">IRepplicableItem</param>
		/// <returns>SyncOperationItem</returns>
		public static SyncOperationItem CreateIHaveVersion(IReplicableItem item)
		{
			Contract.NotNull(item, "item");
			return CreateOperation(SyncOperationKind.IHaveVersion, item, true);
		}
		#endregion

		#region Internal...

		internal static SyncOperationItem CreateOperation(SyncOperationKind kind, IReplicableItem item, bool includeData)
		{
			Contract.NotNull(item, "item");

			SyncOperationData? data = null;
			if (includeData)
			{
				string body = item.ItemGetData(out var data_format);
				data = new SyncOperationData() { Format = data_format, Body = body };
			}

			var modified = item.ItemLastModified;
			var modified_utc = item.ItemLastModifiedUtc;
			// Items that only fill the local timestamp still get a UTC value. ToUniversalTime
			// treats an Unspecified kind as local time.
			if (modified_utc == DateTime.MinValue && modified != DateTime.MinValue)
			{ // sur les anciennes version des items, seul le timestamp local est disponible
				modified_utc = modified.ToUniversalTime();
			}

			return new SyncOperationItem
			{
				Operation = kind,
				Guid = item.ItemGUID,
				Version = item.ItemVersion,
				ModifiedUtc = modified_utc,
				Modified = modified == DateTime.MinValue ? null : modified,
				Etag = item.ItemEtag,
				Type = item.ItemType,
				Id = item.ItemLocalId,
				Data = data
			};
		}

		#endregion

	}

	/// <summary>
	/// An ordered batch of operations for one server and sync session, together with its serial and
	/// time-to-live.
	/// </summary>
	[Serializable]
	[System.Diagnostics.DebuggerDisplay("Count={Items.Count}, Server={Server}, Id={Id}, Serial={Serial}")]
	public sealed class SyncOperationList : ISerializable
	{
		/// <summary>
		/// Contructeur par défaut
		/// </summary>
		/// <param name="server"></param>
		/// <param name="id"></param>
		public SyncOperationList(string server, string id)
		{
			Items = new List<SyncOperationItem>();
			Server = server;
			Id = id;
		}

		/// <summary>
		/// Constructeur privé utilisé par la désérialisation
		/// </summary>
		/// <param name="server"></param>
		/// <param name="id"></param>
		/// <param name="items"></param>
		private SyncOperationList(string server, string id, List<SyncOperationItem> items, string serial, TimeSpan ttl)
		{
			// Items must not be null because Count, Add and the indexer use it without checks.
			Contract.NotNull(items, "items");
			Server = server;
			Id = id;
			Items = items;
			Serial = serial;
			TTL = ttl;
		}

		/// <summary>Liste des operations.</summary>
		/// <value>The items.</value>
		public List<SyncOperationItem> Items { get; set; }

		/// <summary>Nom ou adresse IP du serveur client</summary>
		/// <value>The server name.</value>
		public string Server { get; set; }

		/// <summary>Id de la session de synchro</summary>
		/// <value>The id.</value>
		public string Id { get; set; }

		/// <summary>Numéro de séquence</summary>
		/// <value>The serial.</value>
		public string Serial { get; set; }

		/// <summary>Temps de validité depuis la création</summary>
		/// <value>The TTL.</value>
		public TimeSpan TTL { get; set; }

		/// <summary>Adresse IP du Master détectée par la session de sync de receveur</summary>
		/// <value>Adresse IP</value>
		internal string RemoteHost { get; set; }

		/// <summary>
		/// Ajoute un item à la liste des operations.
		/// </summary>
		/// <param name="item"></param>
		public void Add(SyncOperationItem item) { Items.Add(item); }

		/// <summary>
		/// Accès direct à un item à sa position dans la table
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public SyncOperationItem this[int index] { get { return Items[index]; } }

		/// <summary>
		/// Nombre d'items dans la table.
		/// </summary>
		/// <value>The count.</value>
		public int Count { get { return Items.Count; } }

		/// <summary>
		/// Essaye d'obtenir un item correspondant à un guid spécifié
		/// </summary>
		/// <param name="guid">Guid à rechercher</param>
		/// <param name="res">Items retournée, ou valeur par défaut</param>
		/// <returns>True si l'opération existe, sinon false.</returns>
		public bool TryGetByGuid(string guid, out SyncOperationItem res)
		{
			// This is a linear scan, and the first match wins if two operations share a Guid. The
			// compare methods therefore cost about n×m lookups. A null guid matches an item whose
			// Guid is also null.
			foreach (SyncOperationItem op in Items)
			{
				if (op.Guid == guid)
				{
					res = op;
					return true;
				}
			}

			// When nothing is found, res is the default struct: null Guid, VersionUnknown and
			// Operation at its default value.
			res = new SyncOperationItem();
			return false;
		}

		private static bool SameTimestamp(DateTime x, DateTime y)
		{ // le stockage SQL Server sacrifie la perte des millisecondes
			return ((x.Ticks / TimeSpan.TicksPerSecond) == (y.Ticks / TimeSpan.TicksPerSecond));
		}

		#region Compare...

		/// <summary>
		/// Transforme une liste d'opérations reçues par un receveur en la liste des opérations à appliquer.
		/// </summary>
		/// <param name="master">Liste des items tels que l'expéditeur les connait</param>
		/// <param name="slave">Liste des opérations reçues</param>
		/// <returns>Liste des items à synchroniser</returns>
		public static SyncOperationList CompareQueues(SyncOperationList master, SyncOperationList slave)
		{
			Contract.NotNull(master, "master");
			Contract.NotNull(slave, "slave");

			// The result is labelled with the receiver's server and session id.
			SyncOperationList resp = new SyncOperationList(slave.Server, slave.Id);

			// query local id -> versions
			foreach (SyncOperationItem op in slave.Items)
			{
				SyncOperationItem sli;
				if (!master.TryGetByGuid(op.Guid, out sli))
				{ // op non référencée: insert
					// Items known only to the receiver become Insert, and items known only to the
					// master become Remove below. This is the opposite of CompareVersions.
					resp.Add(SyncOperationItem.Transform(op, SyncOperationKind.Insert));
				}
			}

			foreach (SyncOperationItem op in master.Items)
			{
				SyncOperationItem opSource;
				if (slave.TryGetByGuid(op.Guid, out opSource))
				{ // item correspondant trouvé: update ?
				  // si les deux items ont la même version, ils sont considérés comme identiques
					if (opSource.Version != op.Version)
					{
						// The update carries the receiver's copy (opSource), not the master's, so
						// the receiver's data is what gets applied.
						resp.Add(SyncOperationItem.Transform(opSource, SyncOperationKind.Update));
					}
				}
				else
				{ // item absent du receveur: remove
					resp.Add(SyncOperationItem.Transform(op, SyncOperationKind.Remove));
				}
			}

			return resp;
		}

		/// <summary>
		/// Transforme une liste d'opérations reçues par un receveur en la liste des opérations à appliquer.
		/// </summary>
		/// <param name="master">Liste des items tels que l'expéditeur les connait</param>
		/// <param name="slave">Liste des opérations reçues</param>
		/// <returns>Liste des items à synchroniser</returns>
		public static SyncOperationList CompareVersions(SyncOperationList master, SyncOperationList slave)
		{
			Contract.NotNull(master, "master");
			Contract.NotNull(slave, "slave");

			// The result is labelled with the master's server and session id, and the roles are
			// reversed from CompareQueues. Receiver-only items are removed, master-only items are
			// inserted, and updates carry the master's copy.
			SyncOperationList resp = new SyncOperationList(master.Server, master.Id);

			// query local id -> versions
			foreach (SyncOperationItem op in slave.Items)
			{
				SyncOperationItem sli;
				if (!master.TryGetByGuid(op.Guid, out sli))
				{ // op non référencée: remove
					// The receiver's own entry is reused. Transform drops its Data because the
					// operation is Remove.
					resp.Add(SyncOperationItem.Transform(op, SyncOperationKind.Remove));
				}
			}

			foreach (SyncOperationItem op in master.Items)
			{
				SyncOperationItem opSource;
				if (slave.TryGetByGuid(op.Guid, out opSource))
				{ // item correspondant trouvé: update ?
					if (opSource.Version != op.Version)
					{
						resp.Add(SyncOperationItem.Transform(op, SyncOperationKind.Update));
					}
				}
				else
				{ // item absent du receveur: insert
					resp.Add(SyncOperationItem.Transform(op, SyncOperationKind.Insert));
				}
			}

			return resp;
		}

		#endregion

		#region Helpers...

		/// <summary>
		/// Constructeur
		/// </summary>
		/// <param name="server"></param>
		/// <param name="id"></param>
		/// <param name="replicableItems"></param>
		/// <param name="operation"></param>
		/// <returns></returns>
		public static SyncOperationList CreateList(string server, string id, IEnumerable<IReplicableItem> replicableItems, SyncOperationKind operation)
		{
			Contract.NotNull(replicableItems, "replicableItems");
			SyncOperationList list = new SyncOperationList(server, id);
			// Payload is built only for operations that need it. IHaveVersion and Remove send
			// identity and version alone, which avoids calling ItemGetData.
			bool includeData = (operation != SyncOperationKind.IHaveVersion) && (operation != SyncOperationKind.Remove);

			foreach (IReplicableItem item in replicableItems)
				if (item != null)
					list.Add(SyncOperationItem.CreateOperation(operation, item, includeData));

			return list;
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Constructeur private utilisé pour la désérialisation (IFormatter)
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		private SyncOperationList(SerializationInfo info, StreamingContext context)
		{
			// The keys read here must match the names written in GetObjectData. RemoteHost is not
			// part of the stream, so it is always null after deserialization.
			Server = info.GetString("server"); ;
			Id = info.GetString("id");
			Serial = info.GetString("serial");
			// TTL travels as ticks in this form, unlike the JSON form below.
			TTL = TimeSpan.FromTicks(info.GetInt64("ttl"));
			SyncOperationItem[] items = info.GetValue("items", typeof(SyncOperationItem[])) as SyncOperationItem[];
			// A stream without the items array is rejected, so a deserialized list always has a
			// non-null Items.
			if (items == null) throw new ArgumentException("Invalid serialization data: missing 'items'");
			Items = new List<SyncOperationItem>(items);
		}

		/// <summary>
		/// Sérialise l'objet (IFormatter)
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("server", this.Server);
			info.AddValue("id", this.Id);
			info.AddValue("serial", this.Serial);
			info.AddValue("ttl", this.TTL.Ticks);
			// Items go out as an array, which the deserialization constructor copies back into a
			// new List.
			info.AddValue("items", this.Items.ToArray(), typeof(SyncOperationItem[]));
		}

		#endregion

		#region JSON...

		/// <summary>Sérialise la liste des opérations en JSON</summary>
		public static void JsonSerialize(SyncOperationList list, CrystalJsonWriter writer)
		{
			var state = writer.BeginObject();

			writer.WriteField("Server", list.Server);
			writer.WriteField("Id", list.Id);
			writer.WriteField("Serial", list.Serial);
			writer.WriteField("TTL", list.TTL);
			writer.WriteField("Items", list.Items);

			writer.EndObject(state);
		}

		/// <summary>Désérialise la liste des opérations à partir d'une valeur JSON</summary>
		public static SyncOperationList JsonDeserialize(JsonObject value, ICrystalJsonTypeResolver resolver)
		{
			// Server is the only required field. A missing Items array gives an empty list, not a
			// failure.
			var server = value.Get<string>("Server", required: true);
			var id = value.Get<string>("Id");
			var serial = value.Get<string>("Serial");
			// TTL is read as whole seconds and a negative value becomes zero, so -5 gives
			// TimeSpan.Zero.
			var ttl = TimeSpan.FromSeconds(Math.Max(value.Get<long>("TTL"), 0));
			var items = value.Get<List<SyncOperationItem>>("Items", resolver) ?? new List<SyncOperationItem>();

			return new SyncOperationList(server, id, items, serial, ttl);
		}
		#endregion

	}

	/// <summary>
	/// Metadata for a domain group, replicated as one item with ItemType "domain-metadata" and
	/// local id Id.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Id={Id}, Primary={PrimaryServer}")]
	public sealed class DomainGroupMetadata : IReplicableItem
	{

		public string Id { get; set; }

		#region IReplicableItem Members

		public string ItemType { get { return "domain-metadata"; } }

		public string ItemGUID { get; set; }

		public long ItemVersion { get; set; }

		public bool ItemScopeIsLocal { get; set; }

		public string ItemLocalId { get { return this.Id; } }

		public string ItemOwner { get; set; }

		public DateTime ItemLastModified { get; set; }

		public DateTime ItemLastModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		#endregion

		public string Name { get; set; }

		public string Description { get; set; }

		public string PrimaryServer { get; set; }

		/// <summary>Nom de l'administrateur principal</summary>
		public string AdminName { get; set; }

		/// <summary>Mail de l'administrateur principal</summary>
		public string AdminMail { get; set; }

		/// <summary>Téléphone de l'administrateur principal</summary>
		public string AdminPhone { get; set; }

		public MasterSlaveSynchMode SynchMode { get; set; }

		public MailBoxConfig MailBoxConfig { get; set; }

		public bool FallbackToSlaveGeosite { get; set; }

		/// <summary>
		/// Strings and enum values can be shared as they are. MailBoxConfig is the only reference
		/// field that is duplicated, so the copy and the original never share a mailbox object.
		/// </summary>
		public DomainGroupMetadata Copy()
		{
			return new DomainGroupMetadata
			{
				Id = Id,
				ItemGUID = ItemGUID,
				ItemVersion = ItemVersion,
				ItemScopeIsLocal = ItemScopeIsLocal,
				ItemOwner = ItemOwner,
				ItemLastModified = ItemLastModified,
				ItemLastModifiedUtc = ItemLastModifiedUtc,
				ItemEtag = ItemEtag,
				Name = Name,
				Description = Description,
				PrimaryServer = PrimaryServer,
				AdminName = AdminName,
				AdminMail = AdminMail,
				AdminPhone = AdminPhone,
				SynchMode = SynchMode,
				FallbackToSlaveGeosite = FallbackToSlaveGeosite,
				MailBoxConfig = MailBoxConfig?.Copy(),
			};
		}

		#region Serialization / DeserializeXml...

		public static DomainGroupMetadata FromConfig(System.Xml.XmlNode node)
		{
			// This gives a config-specific message for a missing node before deferring to FromXml.
			if (node == null) throw new ArgumentException("No valid domain metadata found at the specified config location");
			return FromXml(node);
		}

		public static DomainGroupMetadata FromXml(System.Xml.XmlNode node)
		{
			Contract.NotNull(node, "node");

			// The XML element and attribute names here must match the three export methods below,
			// or a round trip loses fields.
			var res = new DomainGroupMetadata
			{
				Id = KTL.GetAttribute(node, "id"),
				ItemGUID = KTL.GetAttribute(node, "item-guid"),
				ItemVersion = KTL.GetAttributeLong(node, "item-version"),
				ItemLastModified = KTL.GetAttributeDate(node, "item-modified"),
				ItemLastModifiedUtc = KTL.GetAttributeDate(node, "item-modified-utc"),
				ItemScopeIsLocal = false,
				ItemOwner = KTL.GetTag(node, "primary-server"),
				ItemEtag = KTL.GetAttribute(node, "item-etag"),
				Name = KTL.GetTag(node, "group-name", String.Empty),
				Description = KTL.GetTag(node, "group-description", String.Empty),
				PrimaryServer = KTL.GetTag(node, "primary-server"),
				AdminName = KTL.GetTag(node, "admin-name"),
				AdminMail = KTL.GetTag(node, "admin-mail"),
				AdminPhone = KTL.GetTag(node, "admin-phone"),
				SynchMode = KTL.GetTagEnum(node, "sync-mode", MasterSlaveSynchMode.Bidirectional),
				MailBoxConfig = MailBoxConfig.FromXml(KTL.SelectSingleNode(node, "mode-mailbox")),
				FallbackToSlaveGeosite = KTL.GetTagBool(node, "fallback-to-slave-geosite", false),
			};

			return res;
		}

		public void ExportToXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<domain-info", indent: 0);
			writer.WriteAttribute(sb, "id", this.Id);
			writer.WriteAttribute(sb, "item-guid", this.ItemGUID);
			writer.WriteAttribute(sb, "item-version", this.ItemVersion);
			writer.WriteAttribute(sb, "item-modified", this.ItemLastModified);
			writer.WriteAttribute(sb, "item-modified-utc", this.ItemLastModifiedUtc);
			writer.WriteAttribute(sb, "item-etag", this.ItemEtag);
			writer.WriteLine(sb, ">", indent: 0);

			writer.WriteTextNode(sb, "group-name", this.Name, 0);
			writer.WriteTextNode(sb, "group-description", this.Description, 0);
			writer.WriteTextNode(sb, "primary-server", this.PrimaryServer, 0);
			writer.WriteTextNode(sb, "admin-name", this.AdminName, 0);
			writer.WriteTextNode(sb, "admin-mail", this.AdminMail, 0);
			writer.WriteTextNode(sb, "admin-phone", this.AdminPhone, 0);
			writer.WriteTextNode(sb, "sync-mode", this.SynchMode.ToString(), 0);
			// The mode-mailbox element is written only when a mailbox config exists, so readers
			// have to handle its absence.
			if (this.MailBoxConfig != null)
			{
				writer.Write(sb, "<mode-mailbox>", 0);
				this.MailBoxConfig.ExportToXml(writer, sb);
				writer.Write(sb, "</mode-mailbox>", 0);
			}

			writer.WriteTextNode(sb, "fallback-to-slave-geosite", this.FallbackToSlaveGeosite, 0);
			writer.WriteLine(sb, "</domain-info>", indent: 0);
		}

		/// <summary>
		/// This writes the same element layout with every value empty and no mode-mailbox element.
		/// </summary>
		public static void ExportEmptyXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<domain-info", indent: 0);
			writer.WriteAttribute(sb, "id", "");
			writer.WriteAttribute(sb, "item-guid", "");
			writer.WriteAttribute(sb, "item-version", "");
			writer.WriteAttribute(sb, "item-modified", "");
			writer.WriteAttribute(sb, "item-modified-utc", "");
			writer.WriteAttribute(sb, "item-etag", "");
			writer.WriteLine(sb, ">", indent: 0);

			writer.WriteTextNode(sb, "group-name", "", 0);
			writer.WriteTextNode(sb, "group-description", "", 0);
			writer.WriteTextNode(sb, "primary-server", "", 0);
			writer.WriteTextNode(sb, "admin-name", "", 0);
			writer.WriteTextNode(sb, "admin-mail", "", 0);
			writer.WriteTextNode(sb, "admin-phone", "", 0);
			writer.WriteTextNode(sb, "sync-mode", "", 0);
			writer.WriteTextNode(sb, "fallback-to-slave-geosite", "", 0);
			writer.WriteLine(sb, "</domain-info>", indent: 0);
		}

		public void ExportToXml(CrystalXmlBuilder builder)
		{
			builder.Write("<domain-info");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGUID);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.WriteAttribute("item-modified", this.ItemLastModified);
			builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
			builder.WriteAttribute("item-etag", this.ItemEtag);
			builder.WriteLine(">");

			// Name and PrimaryServer go through WriteFieldRequired, while the other fields are
			// optional.
			builder.WriteFieldRequired("group-name", this.Name);
			builder.WriteField("group-description", this.Description);
			builder.WriteFieldRequired("primary-server", this.PrimaryServer);
			builder.WriteField("admin-name", this.AdminName);
			builder.WriteField("admin-mail", this.AdminMail);
			builder.WriteField("admin-phone", this.AdminPhone);
			builder.WriteField("sync-mode", this.SynchMode.ToString());
			if (this.MailBoxConfig != null)
			{
				builder.BeginElement("mode-mailbox");
				this.MailBoxConfig.ExportToXml(builder);
				builder.EndElement("mode-mailbox");
			}

			builder.WriteField("fallback-to-slave-geosite", this.FallbackToSlaveGeosite);
			builder.WriteLine("</domain-info>");
		}

		public void WriteToXml(ConfigNode config)
		{
			config.SetString("@id", this.Id);
			config.SetString("@item-guid", this.ItemGUID);
			config.SetLong("@item-version", this.ItemVersion);
			config.SetDate("@item-modified", this.ItemLastModified);
			config.SetDate("@item-modified-utc", this.ItemLastModifiedUtc);
			config.SetString("@item-etag", this.ItemEtag);

			config.SetString("group-name", this.Name);
			config.SetString("group-description", this.Description);
			config.SetString("primary-server", this.PrimaryServer);
			config.SetString("admin-name", this.AdminName);
			config.SetString("admin-mail", this.AdminMail);
			config.SetString("admin-phone", this.AdminPhone);
			config.SetEnum("sync-mode", this.SynchMode);
			if (this.MailBoxConfig != null)
			{
				// The mailbox node is created only when a mailbox config exists.
				var mb = config.GetOrCreateConfigNode("mode-mailbox");
				this.MailBoxConfig.WriteToXml(mb);
			}

			config.SetBoolean("fallback-to-slave-geosite", this.FallbackToSlaveGeosite);
		}

		#endregion

		public string ItemGetData(out string format)
		{
			format = "xml";
			var sb = new CrystalXmlBuilder();
			// The replicated payload is produced by the builder variant of ExportToXml, so changes
			// to that method change what secondary servers receive.
			this.ExportToXml(sb);
			return sb.ToString();
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			throw new NotSupportedException();
		}

	}

	public static class ServerViewExtensions
	{
		public static Uri GetUri(this IServerView view, string path)
		{
			Contract.NotNull(view, nameof(view));
			Contract.NotNullOrWhiteSpace(path, nameof(path));
			// The path must start with '/'. It is appended straight after the scheme and server,
			// so any path or query in view.Uri is dropped.
			if (path[0] != '/') throw new ArgumentException("Must be an absolute path", nameof(path));
			// SchemeAndServer keeps the scheme, host and any non-default port, but no trailing
			// slash. That is why the path must supply the leading '/'.
			var url = view.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
			return new Uri(url + path);
		}
	}

}
