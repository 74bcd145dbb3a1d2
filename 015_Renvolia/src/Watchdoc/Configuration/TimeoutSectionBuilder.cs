/*
 * Two builders. TimeoutSectionBuilder writes four integer timeouts as fields of a timeout element,
 * with defaults of session 60, key 30, page 3 and transaction 5. LanguagesBuilder writes the spool
 * language settings, each preceded by an XML comment, then the nested config section.
 */
using System.Data.Common;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public class TimeoutSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "timeout";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public int Session { get; set; } = 60;

        public int Key { get; set; } = 30;

        public int Page { get; set; } = 3;

        public int Transaction { get; set; } = 5;

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement(TimeoutSectionBuilder.TypeName);

            builder.WriteField("session", this.Session);
            builder.WriteField("key", this.Key);
            builder.WriteField("page", this.Page);
            builder.WriteField("transaction", this.Transaction);

            builder.EndElement(TimeoutSectionBuilder.TypeName);
        }

    }

    public class LanguagesBuilder : IConfigurationBuilder
    {
        public const string TypeName = "languages";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        /// <summary>
        /// Unlike ItemType and every other builder here, the key is an empty string rather than
        /// TypeName.
        /// </summary>
        string IConfigurationBuilder.GetItemKey() => "";

        public bool AutoDetect { get; set; } = true;

        /// <summary>Langage par défaut utilisé en cas d'échec de la détection automatique</summary>
        public string Default { get; set; } = "PJL";

        /// <summary>
        /// Branching auto-detection is off by default, while plain auto-detection is on.
        /// </summary>
        public bool BranchingAuto { get; set; } = false;

        public LanguagesConfigSectionBuilder Config { get; set; } = new LanguagesConfigSectionBuilder();

        public void AppendXml(CrystalXmlBuilder builder)
        {
            // This comment is emitted before the languages element, so it sits outside that
            // element in the output.
            builder.WriteComment("Spool Files Parsing");
            builder.BeginElement(LanguagesBuilder.TypeName);

            // Each XML comment is written just before the field it describes, so keep each pair
            // together when reordering.
            builder.WriteComment("Enable the auto-detection of the spool language: *SHOULD* be 'true' ! 'false' is risky and only to be used in special cases !");
            builder.WriteField("language-autodetect", this.AutoDetect);
            builder.WriteComment("Default spool language if no or failed auto-detection (should be 'PJL' if you don't really know)");
            builder.WriteField("language-default", this.Default);
            builder.WriteComment("Try to auto-detect the spool language in case of branching error. DANGEROUS! Can lead to analysis errors when the language is unknown! 'false' is a safe default");
            builder.WriteField("language-branching-auto", this.BranchingAuto);

            // A null Config is skipped, and the element then holds only the three language fields.
            this.Config?.AppendXml(builder);

            builder.EndElement(LanguagesBuilder.TypeName);
        }
    }
}
