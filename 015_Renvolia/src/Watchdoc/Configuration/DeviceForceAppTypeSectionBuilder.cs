/*
 * Writes a force-app-type element whose enabled attribute mirrors Enabled and whose single field
 * holds the chosen application type. The field is written whether or not the section is enabled.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class DeviceForceAppTypeSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "device-forceapptype";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Enabled { get; set; }

        public DeviceForceAppType AppType { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElementWithAttribute("force-app-type", "enabled", this.Enabled);

            // ToString gives the enum member name, so renaming a member changes the written value.
            builder.WriteField("app-type", this.AppType.ToString());

            builder.EndElement("force-app-type");
        }
    }
}
