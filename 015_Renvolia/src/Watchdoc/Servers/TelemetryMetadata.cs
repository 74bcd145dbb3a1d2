/*
 * Holds the replicable "telemetry" item: an enabled flag plus host, port, SSL, virtual-queue and
 * keep-alive settings, stored as a <telemetry> element. Loading goes through FromConfig, which
 * rejects a null node, and then FromXml, which reads each value with a fallback and keeps the
 * node. Writing goes through three routes with the same names: ExportToXml to a CrystalXmlWriter
 * and StringBuilder, ExportToXml to a CrystalXmlBuilder, and WriteToXml into a ConfigNode.
 * ExportEmptyXml writes a filled-in element without needing an instance, and ItemGetData returns
 * the builder output for replication.
 */
using Renvolia;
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
	public sealed class TelemetryMetadata : IReplicableItem
	{
		public string Id { get; set; }

		public string ItemType => "telemetry";

		// Common HAL implementation

		public string ItemGUID { get; set; }
		public long ItemVersion { get; set; }
		/// <summary>
		/// Stored in XML as is-global with the opposite value; every reader and writer here negates
		/// it.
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
		/// Read from the host tag and defaults to an empty string when the tag is absent.
		/// </summary>
		public string Host { get; set; }
		/// <summary>
		/// Defaults to 5756 when the port tag is missing. ExportEmptyXml writes the same number as
		/// text.
		/// </summary>
		public int Port { get; set; }
		/// <summary>
		/// Read from the ssl tag and defaults to true.
		/// </summary>
		public bool UseSsl { get; set; }
		public bool IncludeVirtualQueues { get; set; }

		/// <summary>
		/// Read from the keep-alive tag and defaults to true.
		/// </summary>
		public bool KeepAlive { get; set; }
		#endregion

		#region XML Loading

		/// <summary>
		/// The XmlNode the item was loaded from. It can only be set during construction, and Copy
		/// passes the same reference along.
		/// </summary>
		[AllowNull]
		public XmlNode Node
		{
			get;
			init;
		}

		/// <summary>
		/// Makes a shallow copy: scalar and string values are carried across, and Node is shared by
		/// reference.
		/// </summary>
		public TelemetryMetadata Copy()
		{
			return new TelemetryMetadata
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

				Host = this.Host,
				Port = this.Port,
				UseSsl = this.UseSsl,
				IncludeVirtualQueues = this.IncludeVirtualQueues,

				KeepAlive = this.KeepAlive,

				Node = this.Node // should not be modified once loaded, right ?
			};
		}

		/// <summary>
		/// A null node becomes an ArgumentException here; otherwise the node is passed to FromXml
		/// unchanged.
		/// </summary>
		public static TelemetryMetadata FromConfig(XmlNode? node)
		{
			if (node == null)
			{ 
				throw new ArgumentException("No valid domain metadata found at the specified config location"); 
			}
			return FromXml(node);
		}

		/// <summary>
		/// Traced with an element holding only a host tag, FromXml gives Port 5756, UseSsl true,
		/// IncludeVirtualQueues false, KeepAlive true and IsEnabled true. Because is-global reads
		/// as false, ItemScopeIsLocal becomes true.
		/// </summary>
		public static TelemetryMetadata FromXml(XmlNode node)
		{
			Contract.NotNull(node);

			var md = new TelemetryMetadata
			{
				Id = KTL.GetAttribute(node, "id", "telemetry"),

				ItemGUID = KTL.GetAttribute(node, "item-guid", "57415443-4844-4f43-0016-000000000001"),
				ItemVersion = KTL.GetAttributeLong(node, "item-version"),
				ItemLastModified = KTL.GetAttributeDate(node, "item-modified"),
				ItemLastModifiedUtc = KTL.GetAttributeDate(node, "item-modified-utc"),
				ItemScopeIsLocal = !KTL.GetTagBool(node, "is-global", false),
				ItemOwner = KTL.GetAttribute(node, "item-owner"),
				ItemEtag = KTL.GetAttribute(node, "item-etag"),

				IsEnabled = KTL.GetTagBool(node, "enabled", true),

				Host = KTL.GetTag(node, "host", string.Empty),
				Port = KTL.GetTagInt(node, "port", 5756),
				UseSsl = KTL.GetTagBool(node, "ssl", true),
				IncludeVirtualQueues = KTL.GetTagBool(node, "include-virtual-queues", false),

				KeepAlive = KTL.GetTagBool(node, "keep-alive", true),

				Node = node
			};

			return md;
		}

		#endregion

		#region XML Serialization

		/// <summary>
		/// Writes the metadata as attributes and each setting as a child text node, using the tag
		/// names FromXml reads. Port goes out as an int and is-global as the negated scope flag.
		/// </summary>
		public void ExportToXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<telemetry");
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

			writer.WriteTextNode(sb, "host", this.Host);
			writer.WriteTextNode(sb, "port", this.Port);
			writer.WriteTextNode(sb, "ssl", this.UseSsl);
			writer.WriteTextNode(sb, "include-virtual-queues", this.IncludeVirtualQueues);

			writer.WriteTextNode(sb, "keep-alive", this.KeepAlive);

			writer.WriteLine(sb, "</telemetry>");
		}

		/// <summary>
		/// Writes an element whose values match the FromXml fallbacks: enabled, ssl and keep-alive
		/// are true, include-virtual-queues is false and port is 5756. The host is localhost rather
		/// than FromXml's empty default, and the metadata attributes are blank. Loaded back, its
		/// is-global of false yields a local item.
		/// </summary>
		public static void ExportEmptyXml(CrystalXmlWriter writer, StringBuilder sb)
		{
			writer.Write(sb, "<telemetry");
			writer.WriteAttribute(sb, "id", "");
			writer.WriteAttribute(sb, "item-guid", "");
			writer.WriteAttribute(sb, "item-version", "");
			writer.WriteAttribute(sb, "item-modified", "");
			writer.WriteAttribute(sb, "item-modified-utc", "");
			writer.WriteAttribute(sb, "item-etag", "");
			writer.WriteAttribute(sb, "item-owner", "");
			writer.WriteLine(sb, ">");

			writer.WriteTextNode(sb, "is-global", false);
			writer.WriteTextNode(sb, "enabled", true);

			writer.WriteTextNode(sb, "host", "localhost");
			writer.WriteTextNode(sb, "port", "5756");
			writer.WriteTextNode(sb, "ssl", true);
			writer.WriteTextNode(sb, "include-virtual-queues", false);

			writer.WriteTextNode(sb, "keep-alive", true);

			writer.WriteLine(sb, "</telemetry>");
		}

		/// <summary>
		/// Produces the same layout as the StringBuilder overload through a CrystalXmlBuilder.
		/// ItemGetData depends on this overload, so format changes must be kept in step across both
		/// overloads and FromXml.
		/// </summary>
		public void ExportToXml(CrystalXmlBuilder builder)
		{
			builder.Write("<telemetry");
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

			builder.WriteField("host", this.Host);
			builder.WriteField("port", this.Port);
			builder.WriteField("ssl", this.UseSsl);
			builder.WriteField("include-virtual-queues", this.IncludeVirtualQueues);

			builder.WriteField("keep-alive", this.KeepAlive);

			builder.WriteLine("</telemetry>");
		}

		/// <summary>
		/// The @-prefixed keys match the attributes FromXml reads and the bare keys match its tags.
		/// Port is stored with SetInt, so it stays numeric.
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

			config.SetString("host", this.Host);
			config.SetInt("port", this.Port);
			config.SetBoolean("ssl", this.UseSsl);
			config.SetBoolean("include-virtual-queues", this.IncludeVirtualQueues);

			config.SetBoolean("keep-alive", this.KeepAlive);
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
