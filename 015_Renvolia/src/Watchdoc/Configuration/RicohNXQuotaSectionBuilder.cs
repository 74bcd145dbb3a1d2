/*
 * Holds quota settings for a Ricoh NX device and writes them as a quota element. The element's
 * enabled attribute decides whether its three child fields appear at all. Its item type and key
 * are both the fixed ricoh-nx-quota name.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohNXQuotaSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ricoh-nx-quota";

		string IConfigurationBuilder.ItemType => RicohNXQuotaSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return RicohNXQuotaSectionBuilder.TypeName;
		}

		public bool Enabled { get; set; }

		public bool SmallInsteadOfNegativeAmount { get; set; }

		public int SmallAmount { get; set; }

		public bool BlockColorCopyWithAcl { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("quota");
			builder.WriteAttribute("enabled", this.Enabled);
			// When quota is disabled, the element is closed right after its attribute. The
			// small-amount and color-copy fields are then left out.
			if (!this.Enabled)
			{
				builder.EndElement();
				return;
			}
			builder.EndAttributes();
			builder.WriteField("smallinsteadofnegativeamount", this.SmallInsteadOfNegativeAmount);
			builder.WriteField("smallamount", this.SmallAmount);
			builder.WriteField("blockcolorcopywithacl", this.BlockColorCopyWithAcl);
			builder.EndElement("quota");
		}
	}
}
