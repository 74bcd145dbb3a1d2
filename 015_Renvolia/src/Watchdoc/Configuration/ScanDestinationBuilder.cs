/*
 * Serializes one scan destination into a scan-destination XML element, with its identity,
 * replication metadata and optional mail and folder settings. AppendXml writes the attributes
 * first, then the label, type, version and global flag. It then hands the builder to the mail and
 * folder builders, which reuse the two static helpers here to write each default value.
 */
using System;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class ScanDestinationBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "scan-destination";
		/// <summary>
		/// Written as the version field; it starts at 2 unless a caller changes it.
		/// </summary>
		public int Version { get; set; } = 2;

		public string Id { get; set; }

		public string Label { get; set; }

		public SpoolMonitor.WES.Scan.DestinationType SelectedDestinationType { get; set; }

		public ScanDestinationMailBuilder Mail { get; set; }

		public ScanDestinationFolderBuilder Folder { get; set; }

		#region IReplicatableBuilder explicit impl.

		public string ItemGuid { get; set; }

		public long ItemVersion { get; set; }

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string ItemEtag { get; set; }

		public string ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the caller-supplied Id, so two destinations with the same Id report the same
		/// key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => Id;

		#endregion

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", Id);
			this.WriteReplicationAttributes(builder);
			// Attributes are all written before this call, and child fields follow it, matching
			// the order AppendXml uses.
			builder.EndAttributes();
			builder.WriteField("label", Label);
			builder.WriteField("type", SelectedDestinationType.ToString());
			builder.WriteField("version", Version);
			builder.WriteField("is-global", ItemGlobal);
			// The mail and folder blocks are optional; a null builder leaves its block out.
			Mail?.AppendXml(builder);
			Folder?.AppendXml(builder);
			builder.EndElement(TypeName);
		}

		internal static void WriteDefaultValue(CrystalXmlBuilder builder, string name, SpoolMonitor.WES.Scan.DefaultValue value)
		{
			builder.OpenElement(name);
			builder.WriteAttribute("value", value.Value.ToString());
			builder.WriteAttribute("can-edit", value.CanEdit);
			builder.EndElement();
		}

		internal static void WriteDefaultValueList(CrystalXmlBuilder builder, string rootName, string childName, SpoolMonitor.WES.Scan.DefaultValueList values)
		{
			builder.OpenElement(rootName);
			builder.WriteAttribute("can-edit", values.CanEdit);
			builder.EndAttributes();
			// When Values is null, the comparison is null > 0, which is false, so the root element
			// is still written, only with no children.
			if (values.Values?.Count > 0)
			{
				foreach (var value in values.Values)
				{
					WriteDefaultValue(builder, childName, value);
				}
			}
			builder.EndElement(rootName);
		}
	}
}
