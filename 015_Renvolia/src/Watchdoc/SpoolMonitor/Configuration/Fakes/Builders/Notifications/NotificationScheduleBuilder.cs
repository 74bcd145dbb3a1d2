/*
 * A configuration item that writes one schedule element. The element carries the Id as an
 * attribute and holds the enabled flag, template, cron expression, period, execution timestamps
 * and message. Template and Period are written through ToString, and the timestamps are passed
 * through as plain strings.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Notifications
{
	using System;
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.Configuration;

	public class NotificationScheduleBuilder : IConfigurationBuilder
	{
		public const string TypeName = "Schedule";

		public string ItemType => TypeName;

		/// <summary>
		/// Returns the constant TypeName, so every schedule instance reports the same key,
		/// "Schedule", whatever its Id.
		/// </summary>
		public string GetItemKey() => TypeName;
		
		public Guid Id { get; set; }

		public bool Enabled { get; set; }

		public NotificationScheduleTemplate Template { get; set; }

		public string Cron { get; set; }

		public NotificationSchedulePeriod Period { get; set; }

		public string LastExecution { get; set; }

		public string LastExecutionReport { get; set; }

		public string NextExecution { get; set; }		

		public string Message { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Id is written with Guid.ToString, so a Guid left unset is written as the all-zero
			// Guid.
			builder.BeginElementWithAttribute("schedule", "id", Id.ToString());
			builder.WriteField("enabled", Enabled);
			builder.WriteField("template", Template.ToString());
			builder.WriteField("cron", Cron);
			builder.WriteField("period", Period.ToString());
			builder.WriteField("last-execution", LastExecution);
			builder.WriteField("last-execution-report", LastExecutionReport);
			builder.WriteField("next-execution", NextExecution);
			builder.WriteField("message", Message);
			builder.EndElement("schedule");
		}
	}
}
