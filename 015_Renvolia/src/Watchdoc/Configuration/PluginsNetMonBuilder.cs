/*
 * Writes the netmon plugin settings as an uppercase NETMON element rather than under TypeName,
 * with a comment before each of its two path fields. Both paths default to relative Windows-style
 * paths under .\Data.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-main.xml" configuration file, section 'plugins'</summary>
	public sealed class PluginsNetMonBuilder : IConfigurationBuilder
	{
		public const string TypeName = "plugins-netmon";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string ConfigPath { get; set; } = ".\\Data\\netmon-config.xml";

		public string ProfilesPath { get; set; } = ".\\Data\\netmon-profiles.xml";

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Networked Printer Monitor");
			// The element name is a literal, so changing TypeName does not change the output.
			builder.BeginElement("NETMON");
			builder.WriteComment("Path to the netmon-config.xml file");
			builder.WriteField("netmon-config", this.ConfigPath);

			builder.WriteComment("Path to the netmon-profiles.xml file");
			builder.WriteField("netmon-profiles", this.ProfilesPath);
			builder.EndElement("NETMON");
		}

	}
}
