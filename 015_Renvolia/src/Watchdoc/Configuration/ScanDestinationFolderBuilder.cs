/*
 * Writes the folder settings of a scan destination as a folder element, with one child for each
 * property that is set; null properties are skipped. Each child goes through
 * ScanDestinationBuilder.WriteDefaultValue, so its value and can-edit flag become attributes.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class ScanDestinationFolderBuilder : IConfigurationBuilder
	{
		public const string TypeName = "scan-destination-folder";

		public SpoolMonitor.WES.Scan.DefaultValue WriterComponent { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue Target { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue FileName { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue Subfolder { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue CreateTargetIfNotExists { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue CreateSubfolderIfNotExists { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue FilesMaxSize { get; set; }

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the fixed type name rather than data from the instance, so every folder
		/// builder reports the same key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Children appear in the fixed order below. For example, with only Target and FileName
			// set, the output holds a target child followed by a file-name child.
			builder.BeginElement("folder");

			if (WriterComponent != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "writer", WriterComponent);
			}
			if (Target != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "target", Target);
			}
			if (FileName != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "file-name", FileName);
			}
			if (Subfolder != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "sub-folder", Subfolder);
			}
			if (CreateTargetIfNotExists != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "create-target", CreateTargetIfNotExists);
			}
			if (CreateSubfolderIfNotExists != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "create-subfolder", CreateSubfolderIfNotExists);
			}
			if (FilesMaxSize != null)
			{
				ScanDestinationBuilder.WriteDefaultValue(builder, "files-max-size", FilesMaxSize);
			}
			builder.EndElement("folder");
		}
	}
}
