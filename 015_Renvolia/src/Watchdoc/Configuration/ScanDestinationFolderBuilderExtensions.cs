/*
 * Fluent setters for four of the folder properties. Each assigns the given value, null included,
 * and returns the same builder so calls can chain. Assigning null makes AppendXml skip that child.
 */
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

namespace Renvolia.Watchdoc.Configuration
{
	public static class ScanDestinationFolderBuilderExtensions
	{
		public static ScanDestinationFolderBuilder UsingFileName(this ScanDestinationFolderBuilder builder, DefaultValue value)
		{
			builder.FileName = value;
			return builder;
		}
		public static ScanDestinationFolderBuilder UsingSubFolder(this ScanDestinationFolderBuilder builder, DefaultValue value)
		{
			builder.Subfolder = value;
			return builder;
		}
		public static ScanDestinationFolderBuilder UsingTarget(this ScanDestinationFolderBuilder builder, DefaultValue value)
		{
			builder.Target = value;
			return builder;
		}
		public static ScanDestinationFolderBuilder UsingWriterComponent(this ScanDestinationFolderBuilder builder, DefaultValue value)
		{
			builder.WriterComponent = value;
			return builder;
		}
	}
}
