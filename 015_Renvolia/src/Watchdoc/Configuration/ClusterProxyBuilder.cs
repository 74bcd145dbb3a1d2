/*
 * Writes one proxy element holding the enable_logs flag. The item type and the item key are both
 * this constant name, so every instance reports the same key.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-proxy.xml" configuration file</summary>
	public sealed class ClusterProxyBuilder : IConfigurationBuilder
	{
		public const string TypeName = "proxy";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Active les logs avancés du proxy</summary>
		public bool EnableLogs { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			builder.WriteField("enable_logs", this.EnableLogs);

			builder.EndElement(TypeName);
		}
		
	}
}
