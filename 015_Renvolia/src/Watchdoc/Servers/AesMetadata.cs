/*
 * Holds the replicable "aes" item, which stores a password-encryption setting as a
 * <password-encryption> XML element. FromConfig rejects a null node and passes it to FromXml,
 * which fills every property from attributes and child tags and keeps the source node. There are
 * three ways to write the item back, all using the same attribute and tag names: ExportToXml over
 * a CrystalXmlWriter and StringBuilder, ExportToXml over a CrystalXmlBuilder, and WriteToXml into
 * a ConfigNode. ItemGetData sends the item to replication as the builder overload's output.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Tools;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.Servers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using System.Xml;
	using Renvolia.Tools.Crystal;
	using Renvolia.Watchdoc.HAL;

	[DebuggerDisplay($"Id={{{nameof(Id)}}}, Owner={{{nameof(ItemOwner)}}}")]
	[PublicAPI]
	public sealed class AesMetadata : IReplicableItem
	{
		/// <summary>
		/// ItemLocalId returns Id directly, so changing Id also changes the local identity this
		/// item reports.
		/// </summary>
		public string Id { get; set; }

		public string ItemType => "aes";

		// Common HAL implementation

		public string ItemGUID { get; set; }
		public long ItemVersion { get; set; }
		/// <summary>
		/// True means local scope, but the XML stores the opposite flag as is-global. Every reader
		/// and writer in this class negates it on the way in and out.
		/// </summary>
		public bool ItemScopeIsLocal { get; set; }
		public string ItemLocalId => this.Id;
		public string ItemOwner { get; set; }
		public DateTime ItemLastModified { get; set; }
		public DateTime ItemLastModifiedUtc { get; set; }
		public string ItemEtag { get; set; }
		
		#region Live properties

		public bool IsEnabled { get; set; }

		public string Algorithm { get; set; }

		#endregion

		#region XML Loading

		/// <summary>
		/// Keeps the XmlNode the item was loaded from. FromXml sets it, and it can only be assigned
		/// while the object is being constructed.
		/// </summary>
		[AllowNull]
		public XmlNode Node
		{
			get;
			init;
		}

		/// <summary>
		/// Makes a shallow copy: each property value is carried across, and Node is a reference, so
		/// the copy and the original point at the same XmlNode.
		/// </summary>
		public AesMetadata Copy()
		{
			return new AesMetadata
			{
				Id = this.Id,
				ItemGUID = this.ItemGUID,
				ItemVersion = this.ItemVersion,
				ItemScopeIsLocal = this.ItemScopeIsLocal,
				ItemOwner = this.ItemOwner,
				ItemLastModified = this.ItemLastModified,
				ItemLastModifiedUtc = this.ItemLastModifiedUtc,
				ItemEtag = this.ItemEtag,

				IsEnabled = this.IsEnabled,

				Algorithm = this.Algorithm,

				Node = this.Node // should not be modified once loaded, right ?
			};
		}

		/// <summary>
		/// Entry point for a node found in configuration. A null node becomes an ArgumentException
		/// here instead of failing the contract check in FromXml.
		/// </summary>
		public static AesMetadata FromConfig(XmlNode? node)
		{
			if (node == null)
			{
				throw new ArgumentException("No valid domain metadata found at the specified config location");
			}
			return FromXml(node);
		}

		/// <summary>
		/// Reads each attribute or tag with the fallback given beside it. For example, an element
		/// with no is-global tag reads as false, so ItemScopeIsLocal becomes true; with no enabled
		/// tag IsEnabled stays true, and with no algorithm tag Algorithm is "aes".
		/// </summary>
		public static AesMetadata FromXml(XmlNode node)
		{
			Contract.NotNull(node);

			var md = new AesMetadata
			{
				Id = KTL.GetAttribute(node, "id", "password-encryption"),
				ItemGUID = KTL.GetAttribute(node, "item-guid", "57415443-4844-4f43-0014-000000000001"),
				ItemVersion = KTL.GetAttributeLong(node, "item-version"),
				ItemLastModified = KTL.GetAttributeDate(node, "item-modified"),
				ItemLastModifiedUtc = KTL.GetAttributeDate(node, "item-modified-utc"),
				ItemScopeIsLocal = !KTL.GetTagBool(node, "is-global", false),
				ItemOwner = KTL.GetAttribute(node, "item-owner"),
				ItemEtag = KTL.GetAttribute(node, "item-etag"),

				IsEnabled = KTL.GetTagBool(node, "enabled", true),

				Algorithm = KTL.GetTag(node, "algorithm", "aes"),

				Node = node
			};

			return md;

		}

		#endregion

		#region XML Serialization
		/// <summary>
		/// Writes the metadata as attributes on the opening tag and the live properties as child
		/// text nodes. Because is-global is written as !ItemScopeIsLocal, a local item emits
		/// is-global false, and FromXml reads that back as local again.
		/// </summary>
		public void ExportToXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<password-encryption");
			writer.WriteAttribute(sb, "id", this.Id);
			writer.WriteAttribute(sb, "item-guid", this.ItemGUID);
			writer.WriteAttribute(sb, "item-version", this.ItemVersion);
			writer.WriteAttribute(sb, "item-modified", this.ItemLastModified);
			writer.WriteAttribute(sb, "item-modified-utc", this.ItemLastModifiedUtc);
			writer.WriteAttribute(sb, "item-etag", this.ItemEtag);
			writer.WriteAttribute(sb, "item-owner", this.ItemOwner);
			writer.WriteLine(sb, ">");

			writer.WriteTextNode(sb, "is-global", !this.ItemScopeIsLocal);
			writer.WriteTextNode(sb, "enabled", this.IsEnabled);

			writer.WriteTextNode(sb, "algorithm", this.Algorithm);

			writer.WriteLine(sb, "</password-encryption>");
		}

		/// <summary>
		/// Static, so it needs no instance. It writes the same element, attribute and tag names as
		/// ExportToXml, with every value blank except is-global, which is written as false.
		/// </summary>
		public static void ExportEmptyXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<password-encryption");
			writer.WriteAttribute(sb, "id", "");
			writer.WriteAttribute(sb, "item-guid", "");
			writer.WriteAttribute(sb, "item-version", "");
			writer.WriteAttribute(sb, "item-modified", "");
			writer.WriteAttribute(sb, "item-modified-utc", "");
			writer.WriteAttribute(sb, "item-etag", "");
			writer.WriteAttribute(sb, "item-owner", "");
			writer.WriteLine(sb, ">");

			writer.WriteTextNode(sb, "is-global", false);
			writer.WriteTextNode(sb, "enabled", "");

			writer.WriteTextNode(sb, "algorithm", "");

			writer.WriteLine(sb, "</password-encryption>");
		}

		/// <summary>
		/// Produces the same layout as the StringBuilder overload but through a CrystalXmlBuilder.
		/// ItemGetData uses this overload, so a change to the format must be made here, in the
		/// other overload and in FromXml.
		/// </summary>
		public void ExportToXml(CrystalXmlBuilder builder)
		{
			builder.Write("<password-encryption");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("item-guid", this.ItemGUID);
			builder.WriteAttribute("item-version", this.ItemVersion);
			builder.WriteAttribute("item-modified", this.ItemLastModified);
			builder.WriteAttribute("item-modified-utc", this.ItemLastModifiedUtc);
			builder.WriteAttribute("item-etag", this.ItemEtag);
			builder.WriteAttribute("item-owner", this.ItemOwner);
			builder.WriteLine(">");

			builder.WriteField("is-global", !this.ItemScopeIsLocal);
			builder.WriteField("enabled", this.IsEnabled);

			builder.WriteField("algorithm", this.Algorithm);

			builder.WriteLine("</password-encryption>");
		}

		/// <summary>
		/// The @-prefixed keys match the names FromXml reads as attributes, and the bare keys match
		/// the tags it reads, so a node written here can be loaded again by FromXml.
		/// </summary>
		public void WriteToXml(Renvolia.Configuration.ConfigNode config)
		{
			config.SetString("@id", this.Id);
			config.SetString("@item-guid", this.ItemGUID);
			config.SetLong("@item-version", this.ItemVersion);
			config.SetDate("@item-modified", this.ItemLastModified);
			config.SetDate("@item-modified-utc", this.ItemLastModifiedUtc);
			config.SetString("@item-etag", this.ItemEtag);
			config.SetString("@item-owner", this.ItemOwner);

			config.SetBoolean("is-global", !this.ItemScopeIsLocal);
			config.SetBoolean("enabled", this.IsEnabled);

			config.SetString("algorithm", this.Algorithm);
		}
		#endregion

		/// <summary>
		/// Builds non-indented XML through the builder overload of ExportToXml and reports the
		/// format as "xml" through the out parameter.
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
