namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Filters;
	using Renvolia.Tools;

	/// <summary>
	/// One layer of rights. A profile only answers a right when one of its conditions matches.
	/// Otherwise the right is left to the parent profiles passed to ComputeUserRights.
	/// </summary>
	public sealed class Profile : ProfileBase, IReplicableItem
	{
		private readonly bool m_dynamic;

		/// <summary>Loads a Profile from the configuration</summary>
		/// <param name="manager">Parent profile manager</param>
		/// <param name="id">Profile unique identifier</param>
		public Profile(ProfileManager manager, string id)
			: this(manager, id, manager.ConfigProfiles.GetConfigNode("profile[@id='" + id + "']"), false, null)
		{ }

		/// <summary>Loads a Profile from a given configuration node</summary>
		/// <param name="manager">Parent profile manager</param>
		/// <param name="id">Profile unique identifier</param>
		/// <param name="config">Xml config node</param>
		/// <param name="dynamic">True dynamic profile.</param>
		/// <param name="templateId">Template Id (mandatory for dynamic profiles!)</param>
		public Profile(ProfileManager manager, string id, ConfigNode config, bool dynamic, string templateId)
			: base(manager, id)
		{
			// A dynamic profile must be given its template id. m_templateId is set before
			// LoadInfos runs, and a profile still without one is rejected afterwards.
			if (dynamic && templateId == null) throw new ArgumentNullException("templateId");
			m_config = config;
			m_templateId = templateId;
			m_dynamic = dynamic;
			LoadInfos();
			if (m_templateId == null)
			{ // il est obligatoire !
				throw new InvalidOperationException("The 'template-id' field is missing on Profile '" + m_id + "'");
			}
		}

		/// <summary>Loads a Profile coming from replication</summary>
		/// <param name="manager"></param>
		/// <param name="id"></param>
		/// <param name="guid"></param>
		/// <param name="version"></param>
		/// <param name="owner"></param>
		/// <param name="modified"></param>
		/// <param name="etag"></param>
		/// <param name="xml"></param>
		public Profile(ProfileManager manager, string id, string guid, long version, string owner, DateTime modified, DateTime modifiedUtc, string etag, string xml)
			: base(manager, id)
		{
			// The config node may not exist yet. SetConfig below creates it, so a replicated
			// profile can arrive before any local definition.
			m_guid = guid;
			m_config = manager.ConfigProfiles.GetConfigNode("profile[@id='" + id + "']");
			if (!m_config.Exists && Sioux.IsProfile)
			{
				Sioux.Profile($"Profile {id} ({guid}) is missing from the configuration, will be created with version {version} ({modified:O})");
			}
			m_dynamic = false;
			if (m_config.Exists) m_templateId = m_config.GetString("template-id");
			// SetConfig must run before LoadInfos so that the loaded fields come from the
			// replicated XML, not the previous content.
			SetConfig(xml, guid, version, owner, modified, modifiedUtc, etag);
			LoadInfos();
		}

		/// <summary>Retourne la description XML du profil</summary>
		public XmlNode GetConfig()
		{
			return m_config.Node;
		}

		/// <summary>Remplace la description XML du profil</summary>
		public void SetConfig(string xml, string newGuid, long newVersion, string newOwner, DateTime dateModified, DateTime dateModifiedUtc, string etag)
		{
			// Every check on the incoming XML runs before the stored node is touched, so a
			// rejected document leaves the profile unchanged.
			lock (this)
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				if (doc.DocumentElement == null)
				{
					throw new ArgumentException("XML has not root element!", "xml");
				}
				if (doc.DocumentElement.Name != "profile")
				{
					throw new ArgumentException("The root node is not /profile (=" + doc.DocumentElement.Name + ")", "xml");
				}
				string templateId = KTL.GetTag(doc, "/profile/template-id");
				if (string.IsNullOrEmpty(templateId))
				{
					throw new ArgumentException("The 'template-id' field is missing", "xml");
				}

				XmlNode node = m_config.Node;
				long version;

				// Création du noeud si nécessaire
				if (node == null)
				{
					node = Manager.ConfigProfiles.CreateNode("profile");
					KTL.SetAttribute(node, "id", m_id);
					// A new node takes the supplied version when it is positive, otherwise 1.
					version = newVersion > 0 ? newVersion : 1;
				}
				else
				{
					// The template id of an existing profile is fixed. Changing it is rejected
					// rather than re-linking the profile.
					if (templateId != m_templateId)
					{
						throw new ArgumentException("The 'template-id' cannot be changed ('" + m_templateId + "' -> '" + templateId + "')", "xml");
					}

					// valeur actuelle de la version dans la conf (ou 0 si absente)
					version = newVersion > 0 ? newVersion : KTL.GetAttributeLong(node, "item-version") + 1;
				}

				// Only the children of the incoming root are copied. Its attributes are dropped,
				// while id and item-* on the stored node are kept or overwritten below.
				node.InnerXml = doc.DocumentElement.InnerXml;

				if (!string.IsNullOrEmpty(newGuid)) KTL.SetAttribute(node, "item-guid", newGuid);
				KTL.SetAttribute(node, "item-version", version);

				// MinValue dates, a null etag and an empty guid or owner all mean "keep the stored
				// attribute".
				if (dateModified != DateTime.MinValue) KTL.SetAttribute(node, "item-modified", dateModified);
				if (dateModifiedUtc != DateTime.MinValue) KTL.SetAttribute(node, "item-modified-utc", dateModifiedUtc);
				if (etag != null) KTL.SetAttribute(node, "item-etag", etag);

				if (!string.IsNullOrEmpty(newOwner)) KTL.SetAttribute(node, "item-owner", newOwner);

				// sauvegarde
				if (string.IsNullOrEmpty(newOwner))
				{ // ce n'est pas un objet repliqué, on sauvegarde
					// A non-replicated item has no owner and is saved at once. Replicated items
					// are only marked dirty and their callbacks are not fired.
					Config.Save();
				}
				else
				{ // ne pas sauvegarder et déclencher les callbacks, juste les marquer comme sales pour les prochains swaps
					Config.SaveLater();
				}
			}
		}

		private static readonly SiouxSink Sioux = new("PRFL", "Profile");

		#region IReplicableItem Members...

		public bool IsDynamic
		{
			get { return m_dynamic; }
		}

		public override string Name
		{
			// Dynamic profiles expose neither name nor description.
			get => !m_dynamic
				? base.Name
				: null;
		}

		public override string Description
		{
			get => !m_dynamic
				? base.Description
				: null;
		}

		public ProfileTemplate Template
		{
			get
			{
				// Null when the template id is not known to the manager. ComputeUserRights turns
				// that into an exception.
				return m_templateId != null ? Manager.GetTemplate(m_templateId, false) : null;
			}
		}

		/// <summary>Renvoie le type de cet objet</summary>
		public string ItemType
		{
			get { return "profile"; }
		}

		/// <summary>Renvoie le GUID de cet objet (GUID_NULL si non repliqué)</summary>
		public string ItemGUID
		{
			get { return m_guid; }
		}

		/// <summary>Renvoie la version de cet objet (0 si non versionné)</summary>
		public long ItemVersion
		{
			get { return m_config.GetLong("@item-version", 0L); }
		}

		/// <summary>Renvoie l'identifiant de cet objet</summary>
		public string ItemLocalId
		{
			get { return m_id; }
		}

		/// <summary>Renvoie true si la portée de cet objet est locale</summary>
		public bool ItemScopeIsLocal
		{
			get { return !m_config.GetBoolean("is-global", false); }
		}

		/// <summary>Renvoie l'adresse UID du spool monitor propriétaire de cet objet</summary>
		/// <returns>Null si l'objet n'est pas replicable</returns>
		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner"); }
		}

		/// <summary>Renvoie la date de dernière modification de cet objet (DateTime.MinValue si inconnu)</summary>
		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		/// <summary>Renvoie la date/heure UTC de dernière modification de cet objet (DateTime.MinValue si inconnu)</summary>
		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		/// <summary>Renvoie l'etag</summary>
		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag"); }
		}

		/// <summary>Renvoie la description de cet objet</summary>
		/// <param name="format">Recoit le type d'informations renvoyées, à choisir parmi : "xml", "sql", "profiles". l'appelant doit être en mesure de gérer plusieurs formats dans la mesure où un même objet peut stocker PLUSIEURS descriptions en fonction du SIP (par exemple un profil avec plusieurs descriptions associées à des templates différents)</param>
		public string ItemGetData(out string format)
		{
			format = "xml";
			return m_config.OuterXml;
		}

		/// <summary>Renvoie la liste des objets repliqués dont cet élément dépend</summary>
		/// <returns>Liste des dépendances de cet objet. Ces objets DOIVENT être traités avant cet objet lui-meme</returns>
		public List<IReplicableItem> ItemGetDependencies()
		{
			List<IReplicableItem> list = new();
			// Dependencies must be processed before this item. The template goes first and may be
			// null when it is not found.
			list.Add(Template);

			foreach (XmlNode filterRef in m_config.SelectNodes("conditions/condition"))
			{
				string filterId = KTL.GetAttribute(filterRef, "filter");
				if (!string.IsNullOrEmpty(filterId))
				{
					Filter filter = Manager.Context.Filters[filterId];
					// Unknown filter ids are skipped, not reported.
					if (filter != null) list.Add(filter);
				}
			}

			return list;
		}

		#endregion

		/// <summary>
		/// Returns true when a condition decides the right, and the first matching condition in
		/// document order wins. "deny" refuses the right and any other value grants it. "abort"
		/// returns undecided, so the right falls to the parents or to the default refusal.
		/// </summary>
		private bool ComputeOneRight(Persona persona, string right, out bool granted, out string matchedFilter)
		{
			granted = false;
			matchedFilter = null;

			foreach (XmlNode conditionNode in m_config.SelectNodes("conditions/condition"))
			{
				XmlNode rightsNode = conditionNode["rights"];
				if (rightsNode != null)
				{
					string value = KTL.GetAttribute(rightsNode, right);
					if (!string.IsNullOrEmpty(value))
					{
						string filterId = KTL.GetAttribute(conditionNode, "filter");
						if (string.IsNullOrEmpty(filterId))
						{
							// A condition that sets this right must name a filter. This throws
							// outside the try below, so it is not swallowed.
							throw new InvalidOperationException("A condition on profile '" + m_id + "' does not specify the filter");
						}
						// A filter that fails only skips its own condition, and the following
						// conditions are still evaluated.
						try
						{
						if (Manager.Context.Filters.Match(filterId, persona.Token, null, persona.Queue, persona.QueueGroup))
						{
								matchedFilter = filterId;

								if (value == "abort")
								{
									return false;
								}

								granted = (value != "deny");
								return true;
							}
						}
						catch (Exception e) when (!e.IsFatalError())
						{
							// on ignore les erreurs pour poursuivre l'évaluation les rights suivants
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Evaluates each template right against this profile first, then against each parent in
		/// order. A right nobody decides is refused, with "*" as profile and filter.
		/// </summary>
		public Persona ComputeUserRights(Token token, PrinterQueue queue, PrinterQueueGroup group, IList<Profile> parents)
		{
			Contract.NotNull(token, nameof(token));

			if (m_templateId == null)
			{ // il est obligatoire !
				throw new InvalidOperationException("The profile '" + m_id + "' has no Template Id specified");
			}

			ProfileTemplate template = Template;
			if (template == null)
			{ // il est obligatoire !
				throw new InvalidOperationException("The profile '" + m_id + "' is linked with non existing template '" + m_templateId + "'");
			}

			Persona user = new Persona(template, token, queue, @group);

			bool deniedAccess = false;
			string deniedBy = null;

			// Order matters: only the rights enumerated after Rights.Access are short-circuited.
			// Rights computed before it keep their own result.
			foreach (string rightKey in template.Keys)
			{
				bool decided;
				bool granted;
				string matchedFilter;
				string profileOwningRight = m_id;

				// si l'accès à été refusé, on sait déjà que les autres droits sont donc refusés aussi
				if (deniedAccess)
				{
					// Once access is refused, every remaining right is refused too and attributed
					// to the profile that refused access.
					decided = true;
					granted = false;
					profileOwningRight = deniedBy;
					matchedFilter = "*";
				}
				else
				{
					decided = ComputeOneRight(user, rightKey, out granted, out matchedFilter);

					// si le profile ne s'applique pas, on consulte les profils parents successivement
					if (!decided && parents != null && parents.Count > 0)
					{
						// The first non-null parent that decides wins. Null entries are skipped.
						foreach (Profile parentProfile in parents)
						{
							if (parentProfile != null)
							{
								decided = parentProfile.ComputeOneRight(user, rightKey, out granted, out matchedFilter);
								if (decided)
								{
									profileOwningRight = parentProfile.Id;
									break;
								}
							}
						}
					}
				}
				
				if (!decided)
				{
					// The default is refusal, with "*" as owner and filter.
					granted = false;
					matchedFilter = "*";
					profileOwningRight = "*";
				}

				user.SetRight(rightKey, template[rightKey].Tag, granted, profileOwningRight, matchedFilter);
					

				// Logged once per right, so each line shows only the rights computed so far.
				if (Sioux.IsInfo && Manager.IsProfileDebug)
				{
					Sioux.Info($"Computed rights for {token} : {user}");
				}

				// si l'accès est refusé, on peut stopper la boucle
				if (rightKey == Rights.Access && !granted)
				{
					// Remembers the refusing profile so later rights can be attributed to it.
					deniedAccess = true;
					deniedBy = profileOwningRight;
				}
			}

			return user;
		}
	}
}
