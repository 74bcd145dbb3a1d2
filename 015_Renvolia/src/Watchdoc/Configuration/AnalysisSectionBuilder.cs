/*
 * Builds the XML for the spool analysis settings: a set of mostly boolean flags plus a
 * spool-domain mode and an optional login-from-title mask, all written as child fields of one
 * "analysis" element. Callers set properties directly or through the fluent With* methods, then
 * call AppendXml once the object is configured. Most flags are written only when true, so leaving
 * an element out means the flag is off. A few fields are always written whatever their value.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class AnalysisSectionBuilder : IConfigurationBuilder
    {
        /// <summary>
        /// Serves as the XML element name and also as the item type and key reported through
        /// IConfigurationBuilder, so only one analysis section can be told apart by key.
        /// </summary>
        public const string TypeName = "analysis";
        string IConfigurationBuilder.ItemType => TypeName;
        string IConfigurationBuilder.GetItemKey() => AnalysisSectionBuilder.TypeName;

        /// <summary>
        /// Defaults to true. Along with IgnoreColorAuto it is written unconditionally by AppendXml,
        /// so a false value still shows up as an explicit element.
        /// </summary>
        public bool AllowFailSafe { get; set; } = true;
        public bool IgnoreSpoolTitle { get; set; }
        public bool ObfuscateTitle { get; set; }
        public bool EncryptSpoolTitle { get; set; }
        public bool IgnoreSpoolIdentity { get; set; }
        public bool IgnoreSpoolStation { get; set; }
        /// <summary>
        /// Holds the domain mode chosen by the With*Domain methods: an empty string, "SPOOL",
        /// "STRICT" or "FORCE".
        /// </summary>
        public string UseSpoolDomain { get; set; }
        /// <summary>
        /// Serialized under the name "force-spool-domain". Of the domain methods, only
        /// WithForceSpoolDomain leaves it non-null.
        /// </summary>
        public string CustomSpoolDomain { get; set; }
        public bool IgnoreSpoolMedia { get; set; }
        public bool IgnoreSpoolCode { get; set; }
        public bool IgnoreSpoolNumCopies { get; set; }
        public bool IgnoreSpoolDuplex { get; set; }
        public bool AutoFixSquaredNumCopies { get; set; }
        public bool IgnoreSpoolNUp { get; set; }
        public bool AutoDeleteLastEmpty { get; set; }
        public bool UseStationAsLogin { get; set; }
        public bool IgnoreColorAuto { get; set; }
        public bool ExtractLoginFromTitle { get; set; }
        public string ExtractLoginFromTitleMask { get; set; }
        public bool UseLoginAsPassword { get; set; }
        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(TypeName);
            builder.WriteField("allow-fail-safe", this.AllowFailSafe);

            // Each of these flags is passed as both condition and value to WriteFieldWhen, so its
            // element appears only when the flag is true. Element order follows this method, not
            // the property declarations; for example, ignore-spool-code comes before
            // ignore-spool-media.
            builder.WriteFieldWhen(this.IgnoreSpoolTitle, "ignore-spool-title", this.IgnoreSpoolTitle);
            builder.WriteFieldWhen(this.ObfuscateTitle, "obfuscate-title", this.ObfuscateTitle);
            builder.WriteFieldWhen(this.EncryptSpoolTitle, "encrypt-spool-title", this.EncryptSpoolTitle);
            builder.WriteFieldWhen(this.IgnoreSpoolIdentity, "ignore-spool-identity", this.IgnoreSpoolIdentity);
            builder.WriteFieldWhen(this.IgnoreSpoolStation, "ignore-spool-station", this.IgnoreSpoolStation);
            // Both domain fields are written whatever their value, so a null CustomSpoolDomain is
            // still passed to WriteField.
            builder.WriteField("use-spool-domain", this.UseSpoolDomain);
            builder.WriteField("force-spool-domain", this.CustomSpoolDomain);
            builder.WriteFieldWhen(this.IgnoreSpoolCode, "ignore-spool-code", this.IgnoreSpoolCode);
            builder.WriteFieldWhen(this.IgnoreSpoolMedia, "ignore-spool-media", this.IgnoreSpoolMedia);
            builder.WriteFieldWhen(this.IgnoreSpoolNumCopies, "ignore-spool-numcopies", this.IgnoreSpoolNumCopies);
            builder.WriteFieldWhen(this.AutoFixSquaredNumCopies, "autofix-squared-numcopies", this.AutoFixSquaredNumCopies);
            builder.WriteFieldWhen(this.IgnoreSpoolDuplex, "ignore-spool-duplex", this.IgnoreSpoolDuplex);
            builder.WriteFieldWhen(this.IgnoreSpoolNUp, "ignore-spool-nup", this.IgnoreSpoolNUp);
            builder.WriteFieldWhen(this.AutoDeleteLastEmpty, "auto-delete-last-empty", this.AutoDeleteLastEmpty);
            builder.WriteFieldWhen(this.UseStationAsLogin, "use-station-as-login", this.UseStationAsLogin);
            builder.WriteField("ignore-color-auto", this.IgnoreColorAuto);
            builder.WriteFieldWhen(this.ExtractLoginFromTitle, "extract-login-from-title", this.ExtractLoginFromTitle);
            // The mask is guarded by ExtractLoginFromTitle rather than by its own value, so a mask
            // set while the flag is false is not written.
            builder.WriteFieldWhen(this.ExtractLoginFromTitle, "extract-login-from-title-mask", this.ExtractLoginFromTitleMask);
            builder.WriteFieldWhen(this.UseLoginAsPassword, "use-login-as-password", this.UseLoginAsPassword);

            builder.EndElement(TypeName);
        }

        /// <summary>
        /// Sets the flag and the mask together, so AppendXml writes both elements. The mask is
        /// checked before any property changes.
        /// </summary>
        public AnalysisSectionBuilder WithLoginFromTitleExtractionMask(string mask)
        {
            Contract.NotNullOrEmpty(mask, nameof(mask));
            this.ExtractLoginFromTitle = true;
            this.ExtractLoginFromTitleMask = mask;
            return this;
        }

        /// <summary>
        /// Each domain method sets a single mode and clears CustomSpoolDomain, except the forced
        /// variant, so the last call wins. For example, WithForceSpoolDomain("X") followed by
        /// WithSpoolDomain() leaves "SPOOL" with no forced domain.
        /// </summary>
        public AnalysisSectionBuilder WithDefaultDomain()
        {
            this.UseSpoolDomain = "";
            this.CustomSpoolDomain = null;
            return this;
        }

        public AnalysisSectionBuilder WithSpoolDomain()
        {
            this.UseSpoolDomain = "SPOOL";
            this.CustomSpoolDomain = null;
            return this;
        }

        public AnalysisSectionBuilder WithSpoolDomainStrict()
        {
            this.UseSpoolDomain = "STRICT";
            this.CustomSpoolDomain = null;
            return this;
        }

        public AnalysisSectionBuilder WithForceSpoolDomain(string domain)
        {
            // The domain is checked before UseSpoolDomain is switched to FORCE.
            Contract.NotNullOrEmpty(domain, nameof(domain));
            this.UseSpoolDomain = "FORCE";
            this.CustomSpoolDomain = domain;
            return this;
        }

        public AnalysisSectionBuilder WithEncryptedSpoolTitles()
        {
            this.EncryptSpoolTitle = true;
            return this;
        }

        public AnalysisSectionBuilder WithObfuscatedTitles()
        {
            this.ObfuscateTitle = true;
            return this;
        }
    }
}
