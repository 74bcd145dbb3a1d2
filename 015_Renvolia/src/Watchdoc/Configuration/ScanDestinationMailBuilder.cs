/*
 * Writes the mail settings of a scan destination as a mail element. Six single default values go
 * through WriteDefaultValue, then the copy and recipient lists go through WriteDefaultValueList.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class ScanDestinationMailBuilder : IConfigurationBuilder
	{
		public const string TypeName = "scan-destination-mail";

		public SpoolMonitor.WES.Scan.DefaultValue FromMe { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValueList ToMails { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue AddMeInCopy { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValueList CopyMails { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue MailObject { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue BodyMessage { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue FileName { get; set; }

		public SpoolMonitor.WES.Scan.DefaultValue FilesMaxSize { get; set; }

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("mail");
			// These six calls run unconditionally and WriteDefaultValue dereferences its value
			// argument, so each of these properties must be set before AppendXml runs.
			ScanDestinationBuilder.WriteDefaultValue(builder, "add-me-in-copy", AddMeInCopy);
			ScanDestinationBuilder.WriteDefaultValue(builder, "from-me", FromMe);
			ScanDestinationBuilder.WriteDefaultValue(builder, "mail-object", MailObject);
			ScanDestinationBuilder.WriteDefaultValue(builder, "mail-body-message", BodyMessage);
			ScanDestinationBuilder.WriteDefaultValue(builder, "file-name", FileName);
			ScanDestinationBuilder.WriteDefaultValue(builder, "files-max-size", FilesMaxSize);
			// The lists are optional: a null list writes no element, while a list with no values
			// still writes its empty root element with its can-edit flag.
			if (CopyMails != null)
			{
				ScanDestinationBuilder.WriteDefaultValueList(builder, "copy-mails", "copy-mail", CopyMails);
			}
			if (ToMails != null)
			{
				ScanDestinationBuilder.WriteDefaultValueList(builder, "to-mails", "to-mail", ToMails);
			}
			builder.EndElement("mail");
		}
	}
}
