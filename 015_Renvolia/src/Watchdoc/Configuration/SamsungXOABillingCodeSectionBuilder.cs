/*
 * Holds Samsung XOA billing-code settings and writes them as a billingcode element with an enabled
 * attribute. The four fields are written whether or not the section is enabled. Item type and key
 * are both the fixed samsung-billingcodes name.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SamsungXOABillingCodeSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "samsung-billingcodes";

		string IConfigurationBuilder.ItemType => SamsungXOABillingCodeSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return SamsungXOABillingCodeSectionBuilder.TypeName;
		}

		public bool Enabled { get; set; }

		public string DataSource { get; set; }

		public BillingCodeSelectMode SelectMode { get; set; }

		public int MaxNumber { get; set; }

		public bool CodeMandatory { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElementWithAttribute("billingcode", "enabled", this.Enabled);
			builder.WriteField("datasource", this.DataSource);
			// The select mode goes out as its ToString text. The code-mandatory flag is written
			// under the bc-mandatory name.
			builder.WriteField("selectmode", this.SelectMode.ToString());
			builder.WriteField("maxnumber", this.MaxNumber);
			builder.WriteField("bc-mandatory", this.CodeMandatory);
			builder.EndElement("billingcode");
		}
	}
}
