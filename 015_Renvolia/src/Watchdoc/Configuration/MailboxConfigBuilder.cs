/*
 * Writes the mode-mailbox section, which domain-info nests when mailbox sync is used. Each rate
 * and timing setting left null is written with a fixed default, so the section always has every
 * field.
 */
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;

namespace Renvolia.Watchdoc.Configuration
{
	public class MailBoxConfigBuilder : IConfigurationBuilder
	{
		public const string TypeName = "mode-mailbox";

		public string ItemType => TypeName;

		/// <summary>
		/// The key is the constant type name, so any two instances compare equal under
		/// SameIdBuilderComparer.
		/// </summary>
		public string GetItemKey() => TypeName;


		public MailBoxStorageMode MailBoxStorageMode { get; set; }

		public int? OperationPerMinuteLight { get; set; }
		public int? OperationPerMinuteDrivers { get; set; }
		public int? OperationperMinuteUpdate { get; set; }
		public int? MaxWaitSec { get; set; }
		public int? MinWaitSec { get; set; }
		public int? MaxIncreaseSec { get; set; }
		public int? MinIncreaseSec { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("storage-mode", this.MailBoxStorageMode.ToString());
			// Example: OperationPerMinuteLight left null writes 24, and set to 0 it writes 0,
			// because only null falls back to the default.
			builder.WriteField("operation-per-minute-light", this.OperationPerMinuteLight ?? 24);
			builder.WriteField("operation-per-minute-drivers", this.OperationPerMinuteDrivers ?? 6);
			builder.WriteField("operation-per-minute-update", this.OperationperMinuteUpdate ?? 3);
			builder.WriteField("max-wait-sec", this.MaxWaitSec ?? 120);
			builder.WriteField("min-wait-sec", this.MinWaitSec ?? 24);
			builder.WriteField("max-increase-sec", this.MaxIncreaseSec ?? 15);
			builder.WriteField("min-increase-sec", this.MinIncreaseSec ?? 5);
			builder.EndElement(TypeName);
		}

	}
}
