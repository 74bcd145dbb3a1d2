/*
 * Writes the Sharp failover section as a failover element holding a single polling-interval field.
 */
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public sealed class SharpOSAFailoverSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "sharp-failover";

		/// <summary>Delay between each check in millisecondes</summary>
		public int PollingInterval { get; set; } = 300;

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("failover");
			// The integer is written as-is with no range check, so zero or negative values pass
			// through.
			builder.WriteField("polling-interval", PollingInterval);
			builder.EndElement("failover");
		}
	}
}
