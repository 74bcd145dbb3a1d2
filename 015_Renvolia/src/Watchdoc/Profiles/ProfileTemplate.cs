/*
 * Wraps one template element, found by id under the profiles config node, and exposes its rights
 * and the replication metadata stored as attributes and child elements. The XPath is fixed at
 * construction, and LoadInfos resolves the node and GUID at that moment. Keys and Rights are built
 * on first access from rights/right elements and then cached for the life of the instance, so
 * later edits to the XML do not show through them.
 */
namespace Renvolia.Watchdoc.Profiles
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.Xml;
	using Renvolia.Configuration;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;

	/// <summary>
	/// Modèle de profile
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, XPath={" + nameof(m_xpath) + "}")]
	public sealed class ProfileTemplate : IReplicableItem
	{
		public ProfileManager Manager { get; }

		private string m_guid;
		internal ConfigNode ConfigNode;
		private readonly string m_xpath;
		private string[]? m_cacheKeys;
		private ReadOnlyDictionary<string, Right>? m_cacheRights;

		public ProfileTemplate(ProfileManager manager, string id)
		{
			Manager = manager;
			this.Id = id;
			KTL.CheckIsValidXmlId(id);
			// The id is embedded in the XPath after CheckIsValidXmlId has checked it;
			// manager.ConfigProfiles must already be bound by Init.
			m_xpath = manager.ConfigProfiles.CombinePath($"template[@id='{id}']");
			LoadInfos();
		}

		private void LoadInfos()
		{
			this.ConfigNode = Config.GetConfigNode(m_xpath);
			// A missing item-guid yields an empty string, not null.
			m_guid = this.ConfigNode.GetString("@item-guid", string.Empty);
		}

		public string Id { get; }

		#region IReplicableItem members...

		public string ItemType => "profile-template";

		public string ItemGUID => m_guid;

		/// <summary>
		/// Missing attributes give defaults: version 0 here, DateTime.MinValue for the dates and
		/// null for etag and owner.
		/// </summary>
		public long ItemVersion => this.ConfigNode.GetLong("@item-version", 0L);

		public string ItemLocalId => this.Id;

		/// <summary>
		/// A template counts as local unless its is-global element is true.
		/// </summary>
		public bool ItemScopeIsLocal => !this.ConfigNode.GetBoolean("is-global", false);

		public DateTime ItemLastModified => this.ConfigNode.GetDate("@item-modified", DateTime.MinValue);

		public DateTime ItemLastModifiedUtc => this.ConfigNode.GetDate("@item-modified-utc", DateTime.MinValue);

		public string? ItemEtag => this.ConfigNode.GetString("@item-etag", null);

		public string? ItemOwner => this.ConfigNode.GetString("@item-owner", null);

		public string ItemGetData(out string format)
		{
			format = "xml";
			return this.ConfigNode.OuterXml;
		}

		public List<IReplicableItem>? ItemGetDependencies()
		{
			return null;
		}

		#endregion

		/// <summary>
		/// For rights with ids access and admin, Keys returns ["access", "admin"].
		/// </summary>
		public string[] Keys => m_cacheKeys ??= KTL.XmlNodeListToArray(this.ConfigNode.SelectNodes("rights/right/@id"));

		public IReadOnlyDictionary<string, Right> Rights
		{
			get
			{
				if (m_cacheRights == null)
				{ // Build the cache
					Dictionary<string, Right> rights = [];
					foreach (string key in this.Keys)
					{
						// The element is looked up by the same id that produced the key; with
						// duplicate ids, the later entry replaces the earlier one in the
						// dictionary.
						rights[key] = new(this.ConfigNode.SelectSingleNode($"rights/right[@id='{key}']")!);
					}
					m_cacheRights = new(rights);
				}
				return m_cacheRights;
			}
		}

		public Right GetRight(string key)
		{
			// An unknown key yields Right.Empty rather than throwing.
			return this.Rights.TryGetValue(key, out var right) ? right : Right.Empty;
		}

		public Right this[string key] => GetRight(key);

		/// <summary>Test the presence of a Right</summary>
		public bool HasRight(string key)
		{
			return this.Rights.TryGetValue(key, out var right) && !right.IsEmpty;
		}

		public override string ToString()
		{
			return "ProfileTemplate[" + this.Id + "]";
		}

		/// <summary>Represents a right in a profile</summary>
		[DebuggerDisplay("Key={" + nameof(Key) + "}, Tag={" + nameof(Tag) + "}, Custom={" + nameof(IsCustom) + "}")]
		public readonly struct Right
		{
			/// <summary>
			/// Default struct: Key is null, so IsEmpty is true.
			/// </summary>
			public static Right Empty => default;

			public readonly string Key;
			public readonly string Tag;
			public readonly bool IsCustom;
			public readonly string Description;

			public Right(string key, string tag, bool isCustom, string description)
			{
				this.Key = key;
				this.Tag = tag;
				this.IsCustom = isCustom;
				this.Description = description;
			}

			internal Right(XmlNode node)
			{
				this.Key = node.GetAttribute("id")!;
				this.Tag = node.GetAttribute("tag")!;
				this.IsCustom = node.GetAttributeBool("custom");
				this.Description = node.GetAttribute("description")!;
			}

			public bool IsEmpty => this.Key == null;
		}
	}
}
