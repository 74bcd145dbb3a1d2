/*
 * Builds the billing-code section and writes it as a billingcode element whose enabled attribute
 * mirrors Enabled. The data source and mandatory flag are always written, and the display and
 * search settings follow only when the source is the default one. WithDataSource switches the
 * source and turns the section on in the same step, returning the builder for chaining.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public sealed class BillingCodeSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "billingcodes";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public bool Enabled { get; set; }

        public bool Mandatory { get; set; }

        public string DataSource { get; set; } = "DS_BILLINGCODES";

        public BillingCodesDisplayMode DisplayMode { get; set; }

        public bool DisplayPath { get; set; } = true;

        public BillingCodesSearchScope SearchScope { get; set; }

        public BillingCodesSearchMethod SearchMethod { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElementWithAttribute("billingcode", "enabled", Enabled);

            builder.WriteField("datasource", this.DataSource);
            builder.WriteFieldMaybe("bc-mandatory", this.Mandatory);

            // This is an exact, case-sensitive match on the default source. With DataSource
            // "DS_BILLINGCODES" four more fields follow. Any other value, such as "DS_OTHER",
            // writes only datasource and bc-mandatory.
            if (this.DataSource == "DS_BILLINGCODES")
            {
                builder.WriteField("displaymode", this.DisplayMode.ToString());
                builder.WriteField("displaypath", this.DisplayPath);

                builder.WriteField("searchscope", this.SearchScope.ToString());
                builder.WriteField("searchmethod", this.SearchMethod.ToString());
            }

            builder.EndElement("billingcode");
        }

        public BillingCodeSectionBuilder WithDataSource(string datasource)
        {
            Contract.NotNullOrEmpty(datasource, nameof(datasource));

            // Choosing a source also enables the section, so callers need not set Enabled
            // separately.
            this.Enabled = true;
            this.DataSource = datasource;
            return this;
        }
    }
}
