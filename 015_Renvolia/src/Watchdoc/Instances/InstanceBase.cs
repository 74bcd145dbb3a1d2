/*
 * Abstract base for a configured instance. The constructor validates the id, asks the context for
 * the instance's XPath, loads that configuration node, and caches its guid, type and name. Most
 * other properties read the stored node on each access, so they reflect later changes to it. Id,
 * Type, Name and ItemGUID keep the values read at construction. The IReplicableItem members expose
 * the same node as replication metadata and return its outer XML as the item's data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Configuration;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.Instances
{

	[DebuggerDisplay("Id={" + nameof(m_id) + "}, Type={" + nameof(m_type) + "}, XPath={" + nameof(m_xpath) + "}")]
	public abstract class InstanceBase : IReplicableItem
	{

		protected readonly string m_id;
		protected readonly string m_name;
		protected readonly string m_xpath;
		protected readonly string m_guid;
		protected readonly InstanceType m_type;
		protected ConfigNode m_config;

		protected InstanceBase(WatchdocContext context, string id)
		{
			// The id is checked before anything uses it, because it is then passed to the context
			// to resolve the configuration path.
			KTL.CheckIsValidXmlId(id, null);
			m_id = id;

			this.Context = context;
			this.m_xpath = context.Instances.GetInstanceXPath(id);
			this.m_config = Config.GetConfigNode(this.m_xpath);
			this.m_guid = this.m_config.GetString("@item-guid", String.Empty);
			// A missing type attribute yields InstanceType.Unknown rather than an exception.
			this.m_type = this.m_config.GetEnum<InstanceType>("@type", InstanceType.Unknown);
			// Without an instance-name element, the id doubles as the display name.
			this.m_name = this.m_config.GetString("instance-name", this.m_id);
		}

		public string Id
		{
			get { return m_id; }
		}

		public InstanceType Type
		{
			get { return m_type; }
		}

		public WatchdocContext Context { get; }

		public ConfigNode ConfigNode
		{
			get { return m_config; }
		}

		public string Name
		{
			get { return m_name; }
		}

		public virtual string LanguageCode
		{
			get { return this.Context.GetActualCultureCode(m_config.GetString("lang-code")); }
		}

		public override string ToString()
		{
			return $"Instance[{m_type}/{m_id}]";
		}

		#region IReplicableItem

		public string ItemType
		{
			get { return "instance"; }
		}

		public string ItemGUID
		{
			get { return m_guid; }
		}

		public long ItemVersion
		{
			get { return m_config.GetLong("@item-version", 0); }
		}

		public string ItemLocalId
		{
			get { return this.m_id; }
		}

		public DateTime ItemLastModified
		{
			get { return m_config.GetDate("@item-modified", DateTime.MinValue); }
		}

		public DateTime ItemLastModifiedUtc
		{
			get { return m_config.GetDate("@item-modified-utc", DateTime.MinValue); }
		}

		public string ItemEtag
		{
			get { return m_config.GetString("@item-etag", null); }
		}

		public bool ItemScopeIsLocal
		{
			// The scope is local unless is-global is true, so a missing flag counts as local.
			get { return !m_config.GetBoolean("is-global", false); }
		}

		public string ItemOwner
		{
			get { return m_config.GetString("@item-owner", null); }
		}

		public string ItemGetData(out string format)
		{
			format = "xml";
			return m_config.OuterXml;
		}

		public virtual List<IReplicableItem> ItemGetDependencies()
		{
			// There are no dependencies by default, and the result is null rather than an empty
			// list, so callers must handle null.
			return null;
		}

		#endregion

	}

}
