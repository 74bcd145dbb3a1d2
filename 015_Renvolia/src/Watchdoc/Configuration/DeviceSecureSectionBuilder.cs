/*
 * Writes an ssl element with a single web-ui flag, which defaults to false. The section's key is
 * device-secure, but its element is named ssl.
 */
using System.Data.Common;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class DeviceSecureSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "device-secure";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool WebUi { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("ssl");
            builder.WriteField("web-ui", this.WebUi);
            builder.EndElement("ssl");
        }

    }
}
