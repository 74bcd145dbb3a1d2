namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;

	using Renvolia.Configuration;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using System.Xml;

	/// <summary>
	/// ACL of one template on one item. The config path comes from GetAclNodePrefix, so an
	/// unsupported template throws here.
	/// </summary>
	[DebuggerDisplay("Scope={m_scope}, ItemId={m_itemId}, XPath={m_xpath}, TemplateId={m_templateId}")]
	public sealed class ProfileAclNode
	{
		public ProfileManager Manager { get; }

		public ProfileAclNode(ProfileManager manager, ProfileScope scope, string itemId, ConfigNode itemConfig, string templateId)
		{
			Contract.NotNull(manager, nameof(manager));
			this.Manager = manager;
			m_scope = scope;
			m_itemId = itemId;
			m_itemConfig = itemConfig;
			m_config = itemConfig.GetConfigNode(GetAclNodePrefix(templateId));
			m_templateId = templateId;
		}

		/// <summary>Returns the list of templates that an ACL can be linked to</summary>
		public static string[] GetTemplatesList()
		{
			// These ids are the only ones accepted by GetDefaultProfileForTemplate and
			// GetAclNodePrefix. The three must stay in step.
			return new[] { ProfileManager.TemplateQueueUsage, ProfileManager.TemplateWebAdmin, };
		}

		/// <summary>Returns the standard profile id bound to a template</summary>
		public static string GetDefaultProfileForTemplate(string templateId)
		{
			switch (templateId)
			{
				case ProfileManager.TemplateQueueUsage: return ProfileManager.ProfileServerQueueUsage;
				case ProfileManager.TemplateWebAdmin: return ProfileManager.ProfileServerWebAdmin;
				default:
					throw new ArgumentException("Profile template '" + templateId + "' not supported", nameof(templateId));
			}
		}

		/// <summary>Returns the ACL node path for a given template</summary>
		public static string GetAclNodePrefix(string templateId)
		{
			switch (templateId)
			{
				case ProfileManager.TemplateQueueUsage: return "acls/queue-usage/acl";
				case ProfileManager.TemplateWebAdmin: return "acls/web-admin/acl";
				default:
					throw new ArgumentException("Profile template '" + templateId + "' not supported", nameof(templateId));
			}
		}

		private readonly ProfileScope m_scope;
		/// <summary>Scope of the ACL</summary>
		public ProfileScope Scope
		{
			get { return m_scope; }
		}

		private readonly string m_itemId;
		/// <summary>Item Id (q/abcdef) bearing the ACL (queue, library, server,...)</summary>
		public string ItemId
		{
			get { return m_itemId; }
		}

		private readonly string m_templateId;
		/// <summary>Template id</summary>
		public string TemplateId
		{
			get { return m_templateId; }
		}

		private readonly ConfigNode m_config;
		/// <summary>ACL node config</summary>
		public ConfigNode ConfigNode
		{
			get { return m_config; }
		}

		/// <summary>True if the ACL is empty (--> no definition has been done at this scope)</summary>
		public bool IsEmpty
		{
			get { return !m_config.Exists; }
		}

		/// <summary>True if the ACL has been enabled by the user</summary>
		public bool IsEnabled
		{
			get { return m_config.GetBoolean("@enabled", false); }
		}

		/// <summary>Returns true if the ACL is Predefined or Customized : In mode predefined, the connexion to the profile is immutable and managed by the server. In mode Custom, the user can custom its own conditions.</summary>
		public bool IsCustom
		{
			get { return m_config.GetBoolean("@custom", false); }
		}

		/// <summary>Returns the Profile Id linked to the acl.</summary>
		public string LinkedProfileId
		{
			get => m_config.GetString("@profile");
		}

		private readonly ConfigNode m_itemConfig; // queue/group/library/profile config -- parent object !

		/// <summary>Returns the Profile linked to this ACL.</summary>
		public Profile GetProfile()
		{
			// Disabled ACLs give null, which GetChain skips.
			if (!IsEnabled) return null;

			if (IsCustom)
			{
				// Each call builds a new dynamic profile with id "@" plus the item id, read from
				// the embedded profile node. The template id is passed because dynamic profiles
				// require it.
				Profile profile = new Profile(Manager, "@" + m_itemId, m_config.GetConfigNode("profile"), true, m_templateId);
				return profile;
			}

			//rappel: on a déjà vérifié plus haut que IsEnable est bien TRUE.
			string profileId = this.LinkedProfileId;
			if (profileId == null)
			{
				// An enabled predefined ACL must name a profile.
				throw new InvalidOperationException("The @profile attribute is empty!");
			}
			Profile first = Manager.GetProfile(profileId, false);
			return first;
		}

		/// <summary>Met à jour le xml de cet acl node</summary>
		/// <param name="node">Noeud contenant l'acl node</param>
		public void UpdateInfo(XmlNode node)
		{
			Contract.NotNull(node, nameof(node));

			// s'il n'existe pas, il faut le créer !
			var aclNode = m_config.Node;
			if (aclNode == null)
			{
				aclNode = KTL.CreateNodePath(m_itemConfig.Node, GetAclNodePrefix(m_templateId));
			}
			// Replaces every child of the parent (for example acls/queue-usage) with the given
			// node, so it is expected to be a complete acl element.
			aclNode.ParentNode.InnerXml = node.OuterXml;
		}

		public override string ToString()
		{
			return $"ProfileAclNode[{m_templateId}:{m_scope}@{m_itemId}]";
		}
	}

	/// <summary>
	/// Node order is kept and becomes the profile order of the ProfileChain. The first enabled node
	/// is the one evaluated first.
	/// </summary>
	[DebuggerDisplay("TemplateId={m_templateId}, Count={m_nodes.Count}")]
	public sealed class ProfileAclChain : IEnumerable<ProfileAclNode>
	{
		public ProfileAclChain(string templateId)
		{
			Contract.NotNull(templateId, nameof(templateId));
			m_templateId = templateId;
		}

		private readonly string m_templateId;
		private readonly List<ProfileAclNode> m_nodes = new List<ProfileAclNode>(4);

		public string TemplateId => m_templateId;

		public int Count => m_nodes.Count;

		public ProfileAclNode this[int index] => m_nodes[index];

		public void Add(ProfileAclNode node)
		{
			m_nodes.Add(node);
		}

		public ProfileChain GetChain()
		{
			var chain = new ProfileChain(m_templateId);
			// on ne retourne que les profils ACTIFS
			foreach (var node in m_nodes)
			{
				// Null, disabled or unresolved nodes are skipped. If none remain, the empty chain
				// refuses every right.
				if (node != null && node.IsEnabled)
				{
					Profile profile = node.GetProfile();
					if (profile != null)
					{
						chain.Add(node.Scope, profile);
					}
				}
			}
			return chain;
		}

		public IList<ProfileAclNode> Nodes => m_nodes;

		/// <summary>
		/// Returns a copy, whereas Nodes exposes the live list.
		/// </summary>
		public IList<ProfileAclNode> ToList()
		{
			return new List<ProfileAclNode>(m_nodes);
		}

		public ProfileAclNode[] ToArray()
		{
			return m_nodes.ToArray();
		}

		IEnumerator<ProfileAclNode> IEnumerable<ProfileAclNode>.GetEnumerator() => m_nodes.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => m_nodes.GetEnumerator();
	}

	/// <summary>
	/// Holds at most one ACL node per template id. Set replaces any previous node for that id.
	/// </summary>
	[DebuggerDisplay("Count={m_nodes.Count}")]
	public sealed class ProfileAclCache : IDisposable
	{
		private readonly Dictionary<string, ProfileAclNode> m_nodes = new Dictionary<string, ProfileAclNode>(StringComparer.Ordinal);
		private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

		public int Count => m_nodes.Count;

		/// <summary>Returns true if the cache already holds an ACL node with the given Template Id</summary>
		public bool Has(string templateId)
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return m_nodes.ContainsKey(templateId);
			}
		}

		/// <summary>Returns the cached ACL node for the given Template Id, or null if it was not yet cached</summary>
		public ProfileAclNode Get(string templateId)
		{
			using (ThreadMaster.GetReadLock(m_lock))
			{
				return m_nodes.TryGetValue(templateId, out var node) ? node : null;
			}
		}

		/// <summary>Adds an ACL node into the cache (for later quick retrieval)</summary>
		public void Set(ProfileAclNode node)
		{
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				m_nodes[node.TemplateId] = node;
			}
		}

		/// <summary>Clears the content of the cache</summary>
		public void Clear()
		{
			using (ThreadMaster.GetWriteLock(m_lock))
			{
				m_nodes.Clear();
			}
		}

		public void Dispose()
		{
			// The lock is disposed here, so the cache must not be used afterwards.
			m_lock.Dispose();
		}
	}

}
