/*
 * Builds the failover section from four builders. FailoverSectionBuilder writes the offline mode,
 * polling interval and ping retries, then the nested emergency ACL, the multi-server flag, the
 * server config and the config backup, in that order. The nested builders are created up front and
 * written unconditionally, so the whole tree appears in the output even when its mode or flag is
 * off. WithEmergencyAcl and WithMultiServer fill those nested builders in place and return this
 * for chaining.
 */
using System;
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class FailoverSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "failover";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public FailoverOfflineMode OfflineMode { get; set; }

        public int PollingInterval { get; set; } = 120;

        public int PingRetries { get; set; } = 2;

        /// <summary>
        /// EmergencyAcl, Config and ConfigBackup must be non-null when AppendXml runs, because it
        /// calls them without a null check. A null value here throws a NullReferenceException.
        /// </summary>
        public EmergencyAclSectionBuilder EmergencyAcl { get; set; } = new EmergencyAclSectionBuilder();

        public bool MultiServerEnabled { get; set; }

        public FailoverConfigSectionBuilder Config { get; set; } = new FailoverConfigSectionBuilder();

        public FailoverConfigBackupSectionBuilder ConfigBackup { get; set; } = new FailoverConfigBackupSectionBuilder();

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(FailoverSectionBuilder.TypeName);

            builder.WriteField("offline-mode", this.OfflineMode.ToString());
            builder.WriteField("polling-interval", this.PollingInterval);
            builder.WriteField("ping-retries", this.PingRetries);

            // The emergency ACL is written even when OfflineMode is not Emergency.
            this.EmergencyAcl.AppendXml(builder);

            builder.WriteField("multi-server-enabled", this.MultiServerEnabled);

            // Config and ConfigBackup are written whether or not MultiServerEnabled is true.
            this.Config.AppendXml(builder);

            this.ConfigBackup.AppendXml(builder);

            builder.EndElement(FailoverSectionBuilder.TypeName);
        }

        public FailoverSectionBuilder WithEmergencyAcl(bool access, bool copy, bool scan,
            bool color,
            bool fax,
            bool print,
            bool admin)
        {
            // Reuses the current ACL or creates one, then overwrites all seven flags. The class
            // defaults of true for access, copy and scan therefore survive only if they are passed
            // again. Calling this method also forces OfflineMode to Emergency.
            var acl = this.EmergencyAcl ?? new EmergencyAclSectionBuilder();
            this.OfflineMode = FailoverOfflineMode.Emergency;
            acl.Access = access;
            acl.Copy = copy;
            acl.Scan = scan;
            acl.Color = color;
            acl.Fax = fax;
            acl.Print = print;
            acl.Admin = admin;
            this.EmergencyAcl = acl;

            return this;
        }

        public FailoverSectionBuilder WithMultiServer(
            Action<FailoverConfigSectionBuilder> configureConfigSection,
            Action<FailoverConfigBackupSectionBuilder> configureConfigBackupSection)
        {
            this.MultiServerEnabled = true;
            // A null callback leaves that builder at its current values; either way,
            // MultiServerEnabled is already true. The callbacks change the existing instances in
            // place rather than replacing them.
            if (configureConfigSection != null)
            {
                configureConfigSection(this.Config);
            }
            if (configureConfigBackupSection != null)
            {
                configureConfigBackupSection(this.ConfigBackup);
            }

            return this;
        }
    }

    /// <summary>
    /// Emergency permissions: access, copy and scan default to true and the rest to false. Each is
    /// written as a field of an emergency-acl element.
    /// </summary>
    public sealed class EmergencyAclSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "emergency-acl";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Access { get; set; } = true;

        public bool Copy { get; set; } = true;

        public bool Scan { get; set; } = true;

        public bool Color { get; set; }

        public bool Fax { get; set; }

        public bool Print { get; set; }

        public bool Admin { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(TypeName);

            builder.WriteField("access", this.Access);
            builder.WriteField("copy", this.Copy);
            builder.WriteField("scan", this.Scan);
            builder.WriteField("color", this.Color);
            builder.WriteField("fax", this.Fax);
            builder.WriteField("print", this.Print);
            builder.WriteField("admin", this.Admin);

            builder.EndElement(TypeName);
        }

    }

    public sealed class FailoverConfigSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "failover-config";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public string Host { get; set; }

        public int PortSecure { get; set; } = 5753;

        public int Port { get; set; } = 5754;

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("config");

            // Unlike the other builders, config writes its values as attributes of the config
            // element. The default ports are 5753 for portSecure and 5754 for port.
            builder.WriteAttribute("host", this.Host);
            builder.WriteAttribute("portSecure", this.PortSecure);
            builder.WriteAttribute("port", this.Port);

            builder.EndElement("config");
        }

    }

    public sealed class FailoverConfigBackupSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "failover-config-backup";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        /// <summary>
        /// All four backup switches default to false and are written as fields of config-backup.
        /// </summary>
        public bool NoAccounting { get; set; }

        public bool NoPrintOnDemand { get; set; }

        public bool NoSelfReg { get; set; }

        public bool NoLogin { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("config-backup");

            builder.WriteField("no-accounting", this.NoAccounting);
            builder.WriteField("no-print-on-demand", this.NoPrintOnDemand);
            builder.WriteField("no-selfreg", this.NoSelfReg);
            builder.WriteField("no-login", this.NoLogin);

            builder.EndElement("config-backup");
        }

    }

}
