/*
 * A configuration item that writes one theme element keyed by Id. It holds the logo path and four
 * colours, each written with WriteFieldMaybe. The defaults give a working theme with no setup: Id
 * "default", orange backgrounds, white foregrounds and an empty logo path.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Notifications
{
	using Renvolia.Serialization.Xml;
	using Renvolia.Watchdoc.Configuration;

	public class NotificationThemeBuilder : IConfigurationBuilder
	{
		public const string TypeName = "theme";

		public string ItemType => TypeName;

		public string GetItemKey() => TypeName;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The same lowercase TypeName is used as the element name, the closing tag and the
			// item key, so changing it changes all three.
			builder.BeginElementWithAttribute(TypeName, "id", Id);
			builder.WriteFieldMaybe("custom-logo-path", CustomLogoPath);
			builder.WriteFieldMaybe("primary-background-color", PrimaryBackgroundColor);
			builder.WriteFieldMaybe("secondary-background-color", SecondaryBackgroundColor);
			builder.WriteFieldMaybe("primary-foreground-color", PrimaryForegroundColor);
			builder.WriteFieldMaybe("secondary-foreground-color", SecondaryForegroundColor);
			builder.EndElement(TypeName);
		}


		public string Id { get; set; } = "default";

		public string PrimaryBackgroundColor { get; set; } = "#FD5F19";

		public string SecondaryBackgroundColor { get; set; } = "#FC6E2F";

		public string PrimaryForegroundColor { get; set; } = "#FFFFFF";

		public string SecondaryForegroundColor { get; set; } = "#FFFFFF";

		/// <summary>
		/// Defaults to an empty string rather than null.
		/// </summary>
		public string CustomLogoPath { get; set; } = "";
	}
}
