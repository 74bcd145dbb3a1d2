/*
 * Writes the checkout element with the default copy pricing and two pmv codes, all strings with no
 * defaults. WithCopyPricing requires a non-empty value, while WithPmvs overwrites only the codes
 * it receives.
 */
using System.Data.Common;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
    public class InstanceCheckoutSectionBuilder : IConfigurationBuilder
    {
        public const string TypeName = "instance-checkout";

        string IConfigurationBuilder.ItemType { get => TypeName; }

        string IConfigurationBuilder.GetItemKey() => TypeName;

        public string CopyDefaultPricing { get; set; }

        public string PmvCode { get; set; }

        public string PmvPrintCode { get; set; }

        public void AppendXml(CrystalXmlBuilder builder)
        {
            builder.BeginElement("checkout");

            // All three fields are written on every call, including any that were never set.
            builder.WriteField("copy-default-pricing", this.CopyDefaultPricing);
            builder.WriteField("pmv-code", this.PmvCode);
            builder.WriteField("pmv-print-code", this.PmvPrintCode);

            builder.EndElement("checkout");
        }

        public InstanceCheckoutSectionBuilder WithCopyPricing(string pricing)
        {
            Contract.NotNullOrEmpty(pricing, nameof(pricing));

            this.CopyDefaultPricing = pricing;
            return this;
        }

        public InstanceCheckoutSectionBuilder WithPmvs(string pmvCode = null, string pmvPrintCode = null)
        {
            // Null or empty arguments are skipped. For example, WithPmvs(pmvPrintCode: "X") sets
            // only PmvPrintCode and keeps PmvCode. This method can set codes but can never clear
            // them.
            if (!string.IsNullOrEmpty(pmvCode))
            {
                this.PmvCode = pmvCode;
            }

            if (!string.IsNullOrEmpty(pmvPrintCode))
            {
                this.PmvPrintCode = pmvPrintCode;
            }

            return this;
        }

    }

}
