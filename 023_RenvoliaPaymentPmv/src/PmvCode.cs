namespace Renvolia.Payment.Pmv
{
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using System;
	using System.Diagnostics;
	using System.Xml;

	/// <summary>
	/// Represents a PMV code
	/// </summary>
	[DebuggerDisplay("Id={m_id}, Name={Name})")]
	public sealed class PmvCode
	{
		/// <summary>
		/// One log sink shared by every PmvCode instance, under the "QUOTA" category.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("QUOTA", "PmvCode");

		/// <summary>PMV manager to which this code belongs</summary>
		public Bank Manager { get; }

		/// <summary>Unique Id</summary>
		private readonly string m_id;

		/// <summary>Unique GUID</summary>
		private string m_guid;

		/// <summary>XML node where the code is stored</summary>
		private ConfigNode m_config;

		/// <summary>
		/// Create a new PMV code
		/// </summary>
		public PmvCode(Bank manager, string id, ConfigNode node)
		{
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(node.XPath, nameof(node));

			this.Manager = manager;
			m_id = id;

			// Contract.NotNull lets an empty id through, so it is rejected here. The message names
			// the node's XPath.
			if (string.IsNullOrEmpty(m_id)) throw new System.InvalidOperationException("Required @id attribute is missing on configuration node '" + node.XPath + "'.");
			m_id.CheckIsValidXmlId(null);

			m_config = node;
			// This may write a new GUID and version into the node and schedule a save, so just
			// constructing a code can change the config.
			this.LoadInfos();
		}

		/// <summary>True if the code exists</summary>
		public bool IsValid => m_config.Exists;

		/// <summary>PMV group code</summary>
		public string Id => m_id;

		/// <summary>PMV code name</summary>
		public string Name => m_config.GetString("code-name", string.Empty);

		/// <summary>PMV code description</summary>
		public string Description => m_config.GetString("code-description", string.Empty);

		/// <summary>True if this code is a master account (managed by many children)</summary>
		public bool IsGroup => m_config.GetBoolean("master-enabled", false);

		/// <summary>Default rule for Master accounts</summary>
		public PmvRule DefaultRule
		{
			get
			{
				string code = m_config.GetString("conditions/@default", null);
				// A missing or empty @default gives null without asking the manager.
				return !string.IsNullOrEmpty(code) ? this.Manager.GetPmvRule(code) : null;
			}
		}

		/// <summary>List of conditional rules</summary>
		public XmlNodeList Conditions => m_config.SelectNodes("conditions/condition");

		/// <summary>Default rule for Children accounts</summary>
		public PmvRule DefaultGroupRule
		{
			get
			{
				string code = m_config.GetString("groups/conditions/@default", null);
				return !string.IsNullOrEmpty(code) ? this.Manager.GetPmvRule(code) : null;
			}
		}

		/// <summary>List of conditional rules for Children accounts</summary>
		public XmlNodeList GroupConditions => m_config.SelectNodes("groups/conditions/condition");

		#region Checkout / Commit...

		/// <summary>Return the XML payload associated with this object</summary>
		public XmlNode GetNode() => m_config.Node;

		/// <summary>Return a copy of the raw XML config for this code</summary>
		/// <remarks>This method is generally used to get a working copy of the PMV code config before committing it changes to the database.</remarks>
		public string GetConfig() => m_config.OuterXml;

		/// <summary>Returns the actual config node holding the PMV code definition</summary>
		public ConfigNode ConfigNode => m_config;

		/// <summary>
		/// Update the current document of this code
		/// </summary>
		/// <param name="xml">New XML payload. The XML document must have a top level '/pmv-code' tag</param>
		/// <param name="newGuid">GUID of the document</param>
		/// <param name="newVersion">Set the version number of the document</param>
		/// <param name="newOwner">Set the machine ID of the server that owns the document</param>
		/// <param name="dateModified">Date at which the document was last modified</param>
		/// <param name="dateModifiedUtc">Same as dateModified, but in UTC format</param>
		/// <param name="etag">Set the ETag of the document</param>
		/// <exception cref="ArgumentException">If the XML document does not have the expected format, or is for the wrong code.</exception>
		/// <remarks>
		/// <para>This method should be called after <see cref="GetConfig"/> and modifying the document (i.e: a 'pmv-code' fragment).</para>
		/// <para>Changes will not necessarily we visible until <see cref="Renvolia.Configuration.Config.Save"/> is called!</para>
		/// </remarks>
		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			// Locks this instance, so concurrent SetConfig calls on the same code run one after
			// another.
			lock (this)
			{
				// we may have to invalidate the pmv code cache (if the internal code is changed)
				string prevCode = this.Name;

				// try to parse the xml
				var doc = new System.Xml.XmlDocument();
				// Malformed XML throws here, before the config node is touched.
				doc.LoadXml(xml);

				// root tag should be 'pmv-code'
				if (doc.DocumentElement == null) throw new ArgumentException("The root XML node /pmv-code is missing");
				if (doc.DocumentElement.Name != "pmv-code") throw new ArgumentException("The root XML node must be /pmv-code (=" + doc.DocumentElement.Name + ")");

				// we should have an "id" attribute, with the same value as our id
				string id = doc.DocumentElement.GetAttribute("id");
				// Ordinal, case-sensitive match. A missing attribute reads as "", which never
				// matches, because the constructor rejects an empty id.
				if (id != m_id) throw new ArgumentException("The specified XML document does not match PMV code " + m_id + " (=" + id + ")");

				// lookup the xml node or create it...
				XmlNode node = m_config.Node;
				long version;
				// A null node means the entry is not in the config yet: create "pmv-codes" first
				// if needed, then the child.
				if (node == null)
				{ // Create the parent node if needed
					if (this.Manager.ConfigCheckout.SelectSingleNode("pmv-codes") == null)
					{
						this.Manager.ConfigCheckout.CreateNode("pmv-codes");
					}
					node = this.Manager.ConfigCheckout.CreateNode("pmv-codes", "pmv-code");
					// A caller-supplied version above zero wins. Otherwise a new entry starts at
					// 1.
					version = newVersion > 0 ? newVersion : 1;
					node.SetAttribute("id", id);
				}
				else
				{
					// An existing entry increments its stored version, e.g. 4 -> 5. A missing
					// attribute gives 0 + 1 = 1.
					version = newVersion > 0 ? newVersion : (node.GetAttributeLong("item-version", 0) + 1);
				}

				// ... and update it with the content of the new document
				node.InnerXml = doc.DocumentElement.InnerXml;

				// update serialization attributes
				if (!string.IsNullOrEmpty(newGuid)) node.SetAttribute("item-guid", newGuid);
				node.SetAttribute("item-version", version);
				// DateTime.MinValue means "not supplied" and leaves the existing attribute as it
				// is. A null etag is skipped, but an empty one is written.
				if (dateModified != DateTime.MinValue) node.SetAttribute("item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) node.SetAttribute("item-modified-utc", dateModifiedUtc);
				if (etag != null) node.SetAttribute("item-etag", etag);
				// An empty owner also means an immediate Config.Save below. With an owner, the
				// save is only scheduled.
				if (!string.IsNullOrEmpty(newOwner)) node.SetAttribute("item-owner", newOwner);

				// flush changes to disk
				if (string.IsNullOrEmpty(newOwner)) Config.Save(); else Config.SaveLater();

				// Name now reads the new content. It is compared with the value captured before
				// the overwrite, and the manager is told only on a change.
				if (prevCode != this.Name)
				{ // Invalidate the pmv code cache
					this.Manager.Manager.RenamePmvByCode(m_id, this.Name);
				}
			}
		}

		#endregion

		#region Serialization...

		/// <summary>Loads the GUID of the object</summary>
		private void LoadInfos()
		{
			// A GUID is generated only when none is stored. In that case the version is reset to 1
			// and a save is scheduled, not done at once.
			m_guid = m_config.GetString("@item-guid", null);
			if (string.IsNullOrEmpty(m_guid))
			{ // missing -> generate a guid
				m_guid = Guid.NewGuid().ToString();
				m_config.SetString("@item-guid", m_guid);
				m_config.SetLong("@item-version", 1);
				if (Sioux.IsInfo) Sioux.Info("Generated GUID {" + m_guid + "} for PMV Code #" + m_id + " ('" + this.Name + "')");
				Config.SaveLater();
			}
		}

		/// <summary>Get a GUIDwhich uniquely identifies this object</summary>
		public string ItemGUID { get { return m_guid; } }

		/// <summary>Get the type of the object</summary>
		public string ItemType { get { return "pmv-code"; } }

		/// <summary>Get the version of the stored object</summary>
		public long ItemVersion
		{
			get { return m_config.GetLong("@item-version", 0); }
		}

		/// <summary>Get the date/time at which this object was last modified</summary>
		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		/// <summary>Get the date/time at which this object was last modified</summary>
		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		/// <summary>Get the Etag of the object</summary>
		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag", null); }
		}

		/// <summary>Get if this object is local, and should not be exported</summary>
		public bool ItemScopeIsLocal
		{
			// Reads a child element, not an attribute. When "is-global" is absent, the code counts
			// as local.
			get { return !m_config.GetBoolean("is-global", false); }
		}

		/// <summary>Get the machine ID of the server that owns the object (null if none)</summary>
		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner", null); }
		}
		#endregion
	}
}
