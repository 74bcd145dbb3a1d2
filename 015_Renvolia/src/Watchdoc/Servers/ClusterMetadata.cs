/*
 * Holds the replicable "cluster" item: a storage mode, SQL connection settings including a
 * password, a proxy logging flag and cache timing settings. FromConfig rejects a null node and
 * passes it, along with a SecureConfigurationHelper, to FromXml. FromXml reads the sql/password
 * element twice: once for its raw text and attributes, and once for the value that
 * SecureConfigurationHelper.GetEncryptedString returns for it. ExportToXml writes nested sql,
 * proxy and cache sections through a CrystalXmlBuilder, copying the stored password element from
 * Node instead of rebuilding it from properties. ItemGetData returns that output as non-indented
 * XML for replication.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.Servers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Xml;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.Configuration;
	using Renvolia.Watchdoc.HAL;

	[DebuggerDisplay($"Id={{{nameof(Id)}}}, Owner={{{nameof(ItemOwner)}}}")]
	[PublicAPI]
	public sealed class ClusterMetadata : IReplicableItem
	{

		public string Id { get; set; }

		public string ItemType => "cluster";

		// Common HAL implementation

		public string ItemGUID { get; set; }
		public long ItemVersion { get; set; }
		/// <summary>
		/// Local scope corresponds to is-global being false; reading negates the tag and
		/// ExportToXml negates the property, so the flag survives a round trip.
		/// </summary>
		public bool ItemScopeIsLocal { get; set; }
		public string ItemLocalId => this.Id;
		public string ItemOwner { get; set; }
		public DateTime ItemLastModified { get; set; }
		public DateTime ItemLastModifiedUtc { get; set; }
		public string ItemEtag { get; set; }

		#region Live properties

		public bool IsEnabled { get; set; }

		/// <summary>
		/// Read from the storage tag, defaulting to ClusterStorage.MEMORY, and exported as its enum
		/// name through ToString.
		/// </summary>
		public ClusterStorage Storage { get; set; }

		/// <summary>
		/// Filled from the SecureConfigurationHelper, not from the XML text. ExportToXml never
		/// writes it, so it lives only in memory.
		/// </summary>
		public string? PasswordPlainText { get; set; }

		/// <summary>
		/// Raw text of sql/password as the configuration stores it. Together with the algo, type
		/// and etag attributes it comes from that single element, and the algo and type attributes
		/// default to plain-text and password when absent.
		/// </summary>
		public string? PasswordHash { get; set; }
		public string? PasswordType { get; set; }
		public string? PasswordAlgo { get; set; }
		public string? PasswordEtag { get; set; }

		public string? DbmType { get; set; }
		public bool Sspi { get; set; }
		public string? Login { get; set; }
		public string? Server { get; set; }
		public string? Database { get; set; }

		public bool LogsEnabled { get; set; }

		public bool CacheEnabled { get; set; }
		/// <summary>
		/// The cache values are read from tags ending in -min, with defaults of 180 for the fuse
		/// duration, 15 for both notification intervals and 20 before going back online.
		/// NbSuccessBeforeSwitch is a count read from a tag without that suffix, defaulting to 3.
		/// </summary>
		public int FuseDuration { get; set; }
		public int ErrorNotificationInterval { get; set; }
		public int CacheNotificationInterval { get; set; }
		public int DelayBeforeBackOnline { get; set; }
		public int NbSuccessBeforeSwitch { get; set; }

		#endregion

		#region XML Loading

		/// <summary>
		/// Source XmlNode of the item. Besides being kept for reference, ExportToXml selects
		/// sql/password from it, so the exported password comes from this node and not from the
		/// Password properties.
		/// </summary>
		[AllowNull]
		public XmlNode Node
		{
			get;
			init;
		}

		/// <summary>
		/// Makes a shallow copy: Node is shared by reference, so both instances export the same
		/// stored password element.
		/// </summary>
		public ClusterMetadata Copy()
		{
			return new ClusterMetadata
			{
				Id = this.Id,
				ItemGUID = this.ItemGUID,
				ItemVersion = this.ItemVersion,
				ItemScopeIsLocal = this.ItemScopeIsLocal,
				ItemOwner = this.ItemOwner,
				ItemLastModified = this.ItemLastModified,
				ItemLastModifiedUtc = this.ItemLastModifiedUtc,
				ItemEtag = this.ItemEtag,

				IsEnabled= this.IsEnabled,

				Storage= this.Storage,

				PasswordPlainText = this.PasswordPlainText,
				PasswordHash = this.PasswordHash,
				PasswordType = this.PasswordType,
				PasswordAlgo = this.PasswordAlgo,
				PasswordEtag = this.PasswordEtag,

				DbmType = this.DbmType,
				Sspi = this.Sspi,
				Login = this.Login,
				Server = this.Server,
				Database = this.Database,

				LogsEnabled = this.LogsEnabled,

				CacheEnabled = this.CacheEnabled,
				FuseDuration = this.FuseDuration,
				ErrorNotificationInterval = this.ErrorNotificationInterval,
				CacheNotificationInterval = this.CacheNotificationInterval,
				DelayBeforeBackOnline = this.DelayBeforeBackOnline,
				NbSuccessBeforeSwitch = this.NbSuccessBeforeSwitch,

				Node = this.Node // should not be modified once loaded, right ?
			};
		}

		/// <summary>
		/// A null node becomes an ArgumentException. Otherwise the node and secureConfig go
		/// unchanged to FromXml.
		/// </summary>
		public static ClusterMetadata? FromConfig(XmlNode? node, SecureConfigurationHelper secureConfig)
		{
			if (node == null)
			{
				throw new ArgumentException("No valid domain metadata found at the specified config location");
			}
			return FromXml(node, secureConfig);
		}

		/// <summary>
		/// Although the return type is nullable, this method returns the instance it builds. The
		/// password element is read twice: GetTag keeps its stored text in PasswordHash, and the
		/// node selected from sql/password is passed to secureConfig with a null second argument to
		/// produce PasswordPlainText.
		/// </summary>
		public static ClusterMetadata? FromXml(XmlNode node, SecureConfigurationHelper secureConfig)
		{
			Contract.NotNull(node);

			var md = new ClusterMetadata
			{
				Id = KTL.GetAttribute(node, "id", "cluster"),

				ItemGUID = KTL.GetAttribute(node, "item-guid", "57415443-4844-4f43-0015-000000000001"),
				ItemVersion = KTL.GetAttributeLong(node, "item-version"),
				ItemLastModified = KTL.GetAttributeDate(node, "item-modified"),
				ItemLastModifiedUtc = KTL.GetAttributeDate(node, "item-modified-utc"),
				ItemScopeIsLocal = !KTL.GetTagBool(node, "is-global"),
				ItemOwner = KTL.GetAttribute(node, "item-owner"),
				ItemEtag = KTL.GetAttribute(node, "item-etag"),

				IsEnabled = KTL.GetTagBool(node, "enabled", true),

				Storage = KTL.GetTagEnum(node, "storage", ClusterStorage.MEMORY),

				// Database

				PasswordAlgo = KTL.GetAttribute(node, "sql/password@algo", "plain-text"),
				PasswordType = KTL.GetAttribute(node, "sql/password@type", "password"),
				PasswordEtag = KTL.GetAttribute(node, "sql/password@etag"),
				PasswordHash = KTL.GetTag(node, "sql/password"),
				PasswordPlainText = secureConfig.GetEncryptedString(KTL.SelectSingleNode(node, "sql/password"), null),

				DbmType = KTL.GetTag(node, "sql/dbmtype"),
				Sspi = KTL.GetTagBool(node, "sql/sspi"),
				Login = KTL.GetTag(node, "sql/login"),
				Server = KTL.GetTag(node, "sql/server"),
				Database = KTL.GetTag(node, "sql/database"),

				// Logs

				LogsEnabled = KTL.GetTagBool(node, "proxy/enable_logs"),

				// Cache

				CacheEnabled = KTL.GetTagBool(node, "cache/enabled", true),
				FuseDuration = KTL.GetTagInt(node, "cache/fuse-duration-min", 180),
				CacheNotificationInterval = KTL.GetTagInt(node, "cache/cache-notification-delay-min", 15),
				ErrorNotificationInterval = KTL.GetTagInt(node, "cache/error-notification-delay-min", 15),
				DelayBeforeBackOnline = KTL.GetTagInt(node, "cache/delay-before-back-online-min", 20),
				NbSuccessBeforeSwitch = KTL.GetTagInt(node, "cache/nb-success-before-back-online", 3),

				Node = node
			};
			return md;
		}

		#endregion

		#region XML Serialization

		/// <summary>
		/// Writes the &lt;cluster&gt; opening tag with the metadata attributes, then the flat
		/// fields, then the sql, proxy and cache sections in that order. The tag names match the
		/// paths FromXml reads; for example, FuseDuration goes to cache/fuse-duration-min.
		/// </summary>
		public void ExportToXml(CrystalXmlBuilder builder)
		{
			builder.Write("<cluster");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGUID);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.WriteAttribute("item-modified", this.ItemLastModified);
			builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
			builder.WriteAttribute("item-etag", this.ItemEtag);
			builder.WriteAttribute("item-owner", this.ItemOwner);
			builder.WriteLine(">");

			builder.WriteField("is-global", !this.ItemScopeIsLocal);
			builder.WriteField("enabled", IsEnabled);

			builder.WriteField("storage", Storage.ToString());

			builder.BeginElement("sql");
			// The password goes out as the configuration stores it (encrypted), not decrypted.
			builder.WriteXml(KTL.SelectSingleNode(this.Node, "sql/password"), -1);
			builder.WriteField("dbmtype", DbmType);
			builder.WriteField("sspi", Sspi);
			builder.WriteField("login", Login);
			builder.WriteField("server", Server);
			builder.WriteField("database", Database);
			builder.EndElement("sql");

			builder.BeginElement("proxy");
			// LogsEnabled is nested under proxy to match the proxy/enable_logs path that FromXml
			// reads.
			builder.WriteField("enable_logs", LogsEnabled);
			builder.EndElement("proxy");

			// Each cache field is written under the same name that FromXml reads, so the values,
			// including the defaults filled in at load, are written back explicitly.
			builder.BeginElement("cache");
			builder.WriteField("enabled", CacheEnabled);
			builder.WriteField("fuse-duration-min", FuseDuration);
			builder.WriteField("cache-notification-delay-min", CacheNotificationInterval);
			builder.WriteField("error-notification-delay-min", ErrorNotificationInterval);
			builder.WriteField("delay-before-back-online-min", DelayBeforeBackOnline);
			builder.WriteField("nb-success-before-back-online", NbSuccessBeforeSwitch);
			builder.EndElement("cache");

			builder.WriteLine("</cluster>");
		}

		#endregion

		/// <summary>
		/// Builds non-indented XML through ExportToXml and reports the format as "xml" through the
		/// out parameter.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			var sb = new CrystalXmlBuilder(CrystalXmlWriter.DefaultNotIndented, null, 0);
			this.ExportToXml(sb);
			return sb.ToString();
		}

		/// <summary>Has no dependencies to replicate before it</summary>
		public List<IReplicableItem> ItemGetDependencies() => null;

	}
}
