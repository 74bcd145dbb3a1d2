/*
 * Writes the plugins section after a comment and nests the netmon plugin settings inside it.
 * NetMon starts as a new instance; if it is set to null, AppendXml throws NullReferenceException.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-main.xml" configuration file, section 'plugins'</summary>
	public sealed class PluginsBuilder : IConfigurationBuilder
	{
		public const string TypeName = "plugins";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public PluginsNetMonBuilder NetMon { get; set; } = new PluginsNetMonBuilder();

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Global Plugins properties");
			builder.BeginElement(TypeName);

			NetMon.AppendXml(builder);

			builder.EndElement(TypeName);
		}

	}
}
