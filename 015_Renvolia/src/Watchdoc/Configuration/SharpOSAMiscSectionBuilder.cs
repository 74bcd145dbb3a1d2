/*
 * Writes the Sharp miscellaneous section as a misc element that contains only the debug-page flag.
 */
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public sealed class SharpOSAMiscSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "sharp-misc";

		/// <summary>If true, display the debug page to connect on device.</summary>
		public bool DebugPage { get; set; }

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the constant type name, so every instance reports the same key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("misc");
			builder.WriteField("debug-page", DebugPage);
			builder.EndElement("misc");
		}
	}
}
