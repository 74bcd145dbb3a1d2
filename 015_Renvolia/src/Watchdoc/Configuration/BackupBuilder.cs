/*
 * Describes print-job archiving as one backup element. It holds flags and scheme names, an
 * optional server key, and a nested agents/disk block with the base and global archive paths.
 */
using Renvolia.Serialization.Xml;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class BackupBuilder : IConfigurationBuilder
	{

		public const string TypeName = "backup";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Enabled { get; set; }

		public bool PreviewEnabled { get; set; }

		public bool CompressionEnabled { get; set; }

		/// <summary>
		/// The scheme names default to GZIP and 3DES and are written even when compression or
		/// encryption is disabled.
		/// </summary>
		public string CompressionScheme { get; set; } = "GZIP";

		public bool EncryptionEnabled { get; set; }

		public string EncryptionScheme { get; set; } = "3DES";

		public string? EncryptionServerKey { get; set; }

		/// <summary>
		/// The base path defaults to the relative .\archives\ and the global path to _GLOBAL_; both
		/// are emitted unchanged under agents/disk.
		/// </summary>
		public string AgentsBasePath { get; set; } = @".\archives\";

		public string AgentsGlobalPath { get; set; } = @"_GLOBAL_";

		public bool Debug { get; set; }

		public bool IndexDebug { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Print job archiving");
			builder.BeginElement(TypeName);
			builder.WriteField("backup-enabled", this.Enabled);
			builder.WriteField("backup-preview-enabled", this.PreviewEnabled);
			builder.WriteField("backup-compression-enabled", this.CompressionEnabled);
			builder.WriteField("backup-compression-scheme", this.CompressionScheme);
			builder.WriteField("backup-encryption-enabled", this.EncryptionEnabled);
			builder.WriteField("backup-encryption-scheme", this.EncryptionScheme);
			// When the key is null or empty, the element is written as a raw self-closing tag
			// through Write instead of WriteField, so an empty key never reaches WriteField.
			if (string.IsNullOrEmpty(this.EncryptionServerKey))
			{
				builder.Write("<backup-encryption-serverkey />");
			}
			else
			{
				builder.WriteField("backup-encryption-serverkey", this.EncryptionServerKey);
			}
			builder.WriteField("backup-debug", this.Debug);
			builder.WriteField("backup-index-debug", this.IndexDebug);
			builder.BeginElement("agents");
			builder.BeginElement("disk");
			builder.WriteComment("Chemin vers le répertoire d'archivage");
			builder.WriteField("base-path", this.AgentsBasePath);
			builder.WriteField("global-path", this.AgentsGlobalPath);
			builder.EndElement("disk");
			builder.EndElement("agents");
			builder.EndElement(TypeName);
		}
	}

}
