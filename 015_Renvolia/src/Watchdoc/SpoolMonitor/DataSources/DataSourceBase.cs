using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Time;
using Renvolia.Tools;
using Renvolia.Web;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.HAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	/// <summary>
	/// nameof keeps the debugger display in step if Id, Kind or Type are renamed.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Id={" + nameof(Id) + "}, Kind={" + nameof(Kind) + "}, Type={" + nameof(Type) + "}")]
	public abstract class DataSourceBase : IDataSource, IReplicableItem
	{
		#region Private Fields...

		protected readonly string m_id;
		protected readonly string m_xpath;
		protected readonly ConfigNode m_config;

		/// <summary>
		/// May be set to null through SetTimeProvider. Code reads time through Clock, which falls
		/// back to GlobalTime.Default.
		/// </summary>
		protected ITimeProvider m_clock = GlobalTime.Default;

		#endregion

		#region Protected Methods...

		/// <summary>Si nécessaire, indique qu'il faut "recharger" cette DataSource (indique un changement de fichier / couche / ...)</summary>
		protected abstract void RefreshInternal();

		/// <summary>Vérifie que la valeur est valide, et retourne un code d'erreur</summary>
		/// <param name="value">Valeur à tester</param>
		/// <param name="userView"></param>
		/// <returns>Code d'erreur si la valeur n'est pas correcte (et dans ce cas infos est aussi définie); ou <see cref="ValidationError.None"/> si ok</returns>
		protected abstract ValidationError ValidateInternal(string value, IDataSourceView userView = null);

		#endregion

		#region Protected Properties...

		/// <summary>Reference to the <see cref="DataSourceManager"/> instance that owns this DataSource</summary>
		protected DataSourceManager Manager { get; private set; }

		#endregion

		#region Constructors...

		protected DataSourceBase(DataSourceManager manager, string xpath, string type)
		{
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(xpath, nameof(xpath));
			Contract.NotNull(type, nameof(type));

			this.Manager = manager;
			this.Type = type;
			m_xpath = xpath;

			// Bound once to the node at m_xpath. SetConfig rewrites that same node in place and
			// then calls Update, so this reference stays in use across configuration changes.
			m_config = Config.GetConfigNode(m_xpath);

			m_id = KTL.GetAttribute(m_config.Node, "id", null);
			if (string.IsNullOrEmpty(this.Id)) throw new ArgumentException("Missing @id attribute for datasource node", "Node");
			KTL.CheckIsValidXmlId(this.Id);
		}

		#endregion

		#region Public Properties / Methods...

		/// <summary>
		/// Null is accepted and means "use GlobalTime.Default" through Clock.
		/// </summary>
		public void SetTimeProvider(ITimeProvider provider)
		{
			m_clock = provider;
		}

		public ITimeProvider Clock => m_clock ?? GlobalTime.Default;

		/// <summary>Internal ID of this DataSource, as defined in the config file.</summary>
		/// <see cref="DataSourceManager.GetDataSource(string)"/>
		public string Id => m_id;

		/// <summary>Name of the datasource as exposed to Web UI</summary>
		/// <remarks>Can be changed by configuration</remarks>
		public string Name => m_config.GetString("datasource-name", this.Id);

		/// <summary>Description of the datasource as exposed to Web UI</summary>
		/// <remarks>Can be changed by configuration</remarks>
		public string Description => m_config.GetString("datasource-desc", null);

		/// <summary>Category of the datasource as exposed to Web UI (null if none defined)</summary>
		/// <remarks>Can be changed by configuration</remarks>
		public string Category => m_config.GetString("category", null);

		/// <summary>Type of the datasource. Beware: not the same as <see cref="Kind"/></summary>
		public string Type { get; private set; }

		/// <summary>Kind of this DataSource</summary>
		public abstract DataSourceKind Kind { get; }

		/// <summary>Indique si son contenu peut être filtré en fonction de l'utilisateur</summary>
		/// <remarks>Si <see cref="DataSourceKind.List"/>, ne doit pas dépendre de l'utilisateur.
		/// En général, <see cref="DataSourceKind.Hierarchical"/> peut dépendre de l'utilisateur, mais ce n'est pas nécessaire. Un codetree peut très bien être spécifique à un type de comptage (scan ou copie couleur? noir&blanc? mono ou multiple?)
		/// Si <see cref="DataSourceKind.FreeText"/>, peut en fonction de l'utilisateur implémenter sa propre logique, mais pas très utilisable
		/// </remarks>
		public virtual bool CanFilterCodesPerUser { get { return false; } }

		/// <summary>Type de ressource</summary>
		/// <remarks>Affecte les opérations de filtre</remarks>
		public abstract SourceType SourceType { get; }

		/// <summary>Initialize/recharge le contenu si nécessaire</summary>
		/// <remarks>Init() peut être appelé par exemple lorsque qu'on change la conf; l'objet ne change pas, mais toutes les données qui en dépendaient doivent être rechargées</remarks>
		public virtual void Init()
		{
			// Subclasses rebuild everything derived from m_config in RefreshInternal. This is how
			// a configuration change reaches them.
			this.RefreshInternal();
		}

		/// <summary>Stoppe l'utilisation de cet objet</summary>
		public void Shutdown()
		{
		}

		/// <summary>Remplace la configuration de cette DataSource</summary>
		/// <param name="xml">Contenu complet du document de configuration</param>
		/// <param name="newVersion">Nouvelle version du fichier (ou 0 si inchangé)</param>
		/// <param name="newOwner">ID de l'utilisateur ayant fait le changement (ou null si inchangé)</param>
		/// <param name="lastModified">Date du dernier changement (ou <see cref="System.DateTime.MinValue"/> si inchangé)</param>
		/// <param name="lastModifiedUtc">Date du dernier changement, en UTC (ou <see cref="System.DateTime.MinValue"/> si inchangé)</param>
		/// <param name="etag">ID de la dernière révision du fichier (ou "" si inchangé)</param>
		public void SetConfig(string xml, long newVersion, string newOwner, DateTime lastModified, DateTime lastModifiedUtc, string etag)
		{
			Contract.NotNull(xml, nameof(xml));

			// Serialises concurrent SetConfig calls on the same instance. Each rewrite of the
			// shared config node and the following Init run as one step.
			lock (this)
			{

				var doc = new XmlDocument();
				doc.LoadXml(xml);
				// The new document must have a <datasource> root. The error message includes
				// whatever root name was found.
				if (doc.DocumentElement?.Name != "datasource") throw new ArgumentException("The root node should be /" + "datasource" + "(=" + doc.DocumentElement?.Name + ")", nameof(xml));
				// GetAttribute returns an empty string when @id is absent. The constructor forbids
				// an empty m_id, so a document without an id is always rejected here.
				if (doc.DocumentElement.GetAttribute("id") != m_id) throw new ArgumentException("The xml document is not the one for datasource '" + m_id + "' (=" + doc.DocumentElement.GetAttribute("id") + ")", nameof(xml));

				//On commence par tuer le truc existant. Obligé.
				this.Shutdown();

				//récupérer le node
				var node = Config.SelectSingleNode(m_xpath);

				//update avec le nouveau node
				node.InnerXml = doc.DocumentElement.InnerXml;
				// Replacing InnerXml changes only the node's children. Its own attributes,
				// including id and the item-* attributes, are kept. This is why type must be
				// copied separately, and Type updated to match.
				if (this.Type != doc.DocumentElement.GetAttribute("type"))
				{
					node.Attributes["type"].InnerText = doc.DocumentElement.GetAttribute("type");
					this.Type = doc.DocumentElement.GetAttribute("type");
				}

				//SPECIAL: on met à jour les attributes spéciaux du replication
				if (newVersion > 0) KTL.SetAttribute(node, "item-version", newVersion);
				// Each replication attribute is written only when its argument carries a value:
				// version above 0, non-empty owner, dates other than MinValue, and an etag that is
				// not null. Otherwise the previous attribute is kept.
				if (!string.IsNullOrEmpty(newOwner)) KTL.SetAttribute(node, "item-owner", newOwner);
				if (lastModified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", lastModified);
				if (lastModifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", lastModifiedUtc);
				if (etag != null) KTL.SetAttribute(node, "item-etag", etag);

				// Order matters. Save persists the edited document. Update refreshes m_config.
				// Init then runs RefreshInternal, which reads m_config, so calling it before
				// Update would rebuild from stale values.
				Config.Save();
				m_config.Update(); //IMPORTANT!!

				//relancer le truc:
				this.Init();
			}
		}

		//BillingCode overloads
		/// <summary>Returns a <see cref="BillingCode"/> associated with the specified string value (and this datasource as the code source)</summary>
		/// <param name="value">String value of the code</param>
		/// <param name="label">Label of the code (for display purpose)</param>
		/// <returns>Valid BillingCode corresponding to the required values</returns>
		public BillingCode ToCode(string value, string label)
		{
			// Public overloads always produce verified codes. Only subclasses can pass
			// verified=false.
			return this.ToCode(value, label, /*verified:*/true);
		}

		/// <summary>Returns a <see cref="BillingCode"/> associated with the specified string value (and this datasource as the code source)</summary>
		/// <param name="value">String value of the code</param>
		/// <param name="label">Label of the code (for display purpose)</param>
		/// <param name="selectable">Indicates if the code can be selected (can be not the case for hierarchical root nodes)</param>
		/// <param name="deleted">Indicates if the code is still active, but should not be available anymore for generation. False if never had an expiry date</param>
		/// <param name="hasChildren">Indicates if the code has children (if it is the root of a sub-tree also for some data sources).</param>
		/// <param name="depth">Indicates the depth of the code in the tree (if it is a hierarchical data source)</param>
		/// <returns>Valid BillingCode corresponding to the required values</returns>
		public BillingCode ToCode(string value, string label, bool hasChildren, bool selectable, bool deleted, int depth)
		{
			return this.ToCode(value, label, /*verified:*/true, hasChildren, selectable, deleted, depth);
		}

		/// <summary>
		/// Every code built here carries m_id as its source. That is what lets
		/// Validate(BillingCode) accept it rather than return NotMine.
		/// </summary>
		protected BillingCode ToCode(string value, string label, bool verified)
		{
			return new BillingCode(m_id, value, label, verified);
		}

		protected BillingCode ToCode(string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth)
		{
			return new BillingCode(m_id, value, label, verified, hasChildren, selectable, deleted, depth);
		}

		/// <summary>Returns a <see cref="BillingCodeHierarchical"/> associated with the specified string value (and this datasource as the code source)</summary>
		/// <param name="value">String value of the code</param>
		/// <param name="label">Label of the code (for display purpose)</param>
		/// <param name="verified">True if the code has already been verified to exist</param>
		/// <param name="selectable">Indicates if the code can be selected (can be not the case for hierarchical root nodes)</param>
		/// <param name="deleted">Indicates if the code is still active, but should not be available anymore for generation. False if never had an expiry date</param>
		/// <param name="hasChildren">Indicates if the code has children (if it is the root of a sub-tree also for some data sources).</param>
		/// <param name="depth">Indicates the depth of the code in the tree (if it is a hierarchical data source)</param>
		/// <param name="left">Left and Right values extracted from kids() function (adjacent model tree):
		///  - In a Hierarchical data source, these values will indicate where to put the code in the tree
		///  - In a flat data source, it is the depth (left) and the relative depth (right) which are mainly useful</param>
		/// <param name="right"> Left and Right values extracted from kids() function (adjacent model tree):
		///  - In a Hierarchical data source, these values will indicate where to put the code in the tree
		///  - In a flat data source, it is the depth (left) and the relative depth (right) which are mainly useful</param>
		/// <returns>Valid BillingCodeHierarchical corresponding to the required values</returns>
		protected BillingCodeHierarchical ToCode(string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth, int left, int right)
		{
			return new BillingCodeHierarchical(m_id, value, label, verified, hasChildren, selectable, deleted, depth, left, right);
		}

		protected BillingCodeHierarchical ToCode(string value, string label, bool verified, bool hasChildren, bool selectable, bool deleted, int depth, int left, int right, string reserved1, string reserved2, string reserved3, string reserved4, string reserved5)
		{
			return new BillingCodeHierarchical(m_id, value, label, verified, hasChildren, selectable, deleted, depth, left, right, reserved1, reserved2, reserved3, reserved4, reserved5);
		}

		/// <summary>"Null" code from this datasource: always valid, with empty Value and Label.</summary>
		public BillingCode EmptyCode { get; }

		/// <summary>Tests if a code is valid in this data source</summary>
		/// <param name="code">Billing code to validate</param>
		/// <param name="userView">Informations about the user accessing the data source</param>
		/// <returns>True if the code is valid and is accessible by the user; False otherwise</returns>
		public bool IsValid(BillingCode code, IDataSourceView userView = null)
		{
			// Goes through Validate(BillingCode). A null code gives Missing and a code from
			// another source gives NotMine, and both give false.
			return this.Validate(code, userView) == ValidationError.None;
		}

		/// <summary>Tests if a value is valid (for the default code source associated with this datasource)</summary>
		/// <param name="value">Value of the code</param>
		/// <param name="userView">Informations about the user accessing the data source</param>
		/// <returns>True if the code is valid and is accessible by the user; False otherwise</returns>
		public virtual bool IsValid(string value, IDataSourceView userView = null)
		{
			// Calls ValidateInternal directly, so an override of Validate(string) does not affect
			// this result.
			return this.ValidateInternal(value, userView) == ValidationError.None;
		}

		/// <summary>Vérifie que le code est compatible avec cette DataSource, et valide selon les règles du datasource</summary>
		/// <param name="code">Code de comptage à valider</param>
		/// <param name="userView">Informations about the user accessing the data source</param>
		/// <returns>Code d'erreur si le code n'est pas correct; ou ValidationError.None si ok</returns>
		public ValidationError Validate(BillingCode code, IDataSourceView userView = null)
		{
			// Checked only in debug builds.
			System.Diagnostics.Debug.Assert(this.Type != null);

			if (code == null) return ValidationError.Missing;
			// The code's source id must equal this Id. A code from another source is not checked
			// further.
			if (code.Source != this.Id) return ValidationError.NotMine; //NOT FOR US

			// Note: as we don't use the code, and we cannot guarantee that the Code is still in memory
			// when the query will be processed, we use only the Value.
			return this.Validate(code.Value, userView);
		}

		/// <summary>Vérifie que la string est valide selon les règles de ce DataSource</summary>
		/// <param name="value">Valeur brut (non encodée)</param>
		/// <param name="userView">Informations about the user accessing the data source</param>
		/// <returns>Code d'erreur si le code n'est pas correct; ou ValidationError.None si ok</returns>
		public virtual ValidationError Validate(string value, IDataSourceView userView = null)
		{
			return this.ValidateInternal(value, userView);
		}

		/// <summary>Tente d'associer un code avec le catalogue de cette DataSource</summary>
		/// <param name="value">Value of the billing code to lookup</param>
		/// <param name="userView">Informations about the user accessing the data source</param>
		/// <returns>BillingCode correspondant (si trouvé), ou BillingCode avec <see cref="BillingCode.Verified"/> à false si inconnu</returns>
		public virtual BillingCode MapCode(string value, IDataSourceView userView = null)
		{
			// The base mapping does no lookup. The value becomes its own label, the code is marked
			// verified, and userView is ignored.
			return new BillingCode(m_id, value, value, /*verified:*/true);
		}

		/// <summary>Tente d'associer un ensemble de codes avec le catalogue de cette DataSource</summary>
		/// <param name="values">Liste de strings à convertir en codes</param>
		/// <returns>Liste de BillingCodes correspondantes (ou BillingCode avec <see cref="BillingCode.Verified"/> à false si inconnu)</returns>
		public virtual IEnumerable<BillingCode> MapCodes(IEnumerable<string> values)
		{
			// Deferred: no value is mapped until the result is enumerated. MapCode is called
			// without a user view.
			foreach (var value in values)
			{
				yield return this.MapCode(value);
			}
		}

		#endregion

		#region IReplicableItem Members...

		public string ItemType => "datasource";

		public string ItemGUID { get; }

		/// <summary>
		/// The item-* attributes are the ones written by SetConfig. Each has a default (0, MinValue
		/// or null) when it has never been set.
		/// </summary>
		public long ItemVersion => m_config.GetLong("@item-version", 0);

		public string ItemLocalId => this.Id;

		/// <summary>
		/// Local unless the configuration sets is-global to true.
		/// </summary>
		public bool ItemScopeIsLocal => !m_config.GetBoolean("is-global", false);

		public DateTime ItemLastModified => m_config.GetDate("@item-modified", DateTime.MinValue);

		public DateTime ItemLastModifiedUtc => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		public string ItemEtag => m_config.GetString("@item-etag", null);

		public string ItemOwner => m_config.GetString("@item-owner", null);

		public string ItemGetData(out string format)
		{
			format = "xml";
			// The format is always "xml". The data is the whole config node, including its
			// replication attributes.
			return ConfigNode.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies()
		{
			// Returns null rather than an empty list.
			return null;
		}

		#endregion

		/// <summary>Access raw config node</summary>
		public ConfigNode ConfigNode => m_config;
	}
}
