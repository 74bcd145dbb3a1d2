/*
 * Writes the ldap element holding the bind name and password. Both have working defaults, so a new
 * instance is complete without further setup.
 */
using System;
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class DeviceLdapSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "device-ldap";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        /// <summary>
        /// The default is Oem.Watchdoc.Name, lower-cased with the invariant culture, followed by
        /// "ldapuser".
        /// </summary>
        public string BindCN { get; set; } = Oem.Watchdoc.Name.ToLowerInvariant() + "ldapuser";

        /// <summary>Random for each section; the device's installer hands it to the device.</summary>
        public string BindPassword { get; set; } = Guid.NewGuid().ToString("N");

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("ldap");

            builder.WriteField("bindcn", this.BindCN);
            // The field is tagged type="password". The default value is 32 hex digits, because the
            // "N" format drops hyphens and braces.
            builder.WriteFieldWithAttribute("bindpassword", "type", "password", this.BindPassword);

            builder.EndElement("ldap");
        }

    }
}
