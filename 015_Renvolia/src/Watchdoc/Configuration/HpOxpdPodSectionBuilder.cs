using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Pod section for HP OXPD. The three flags are written as customlogo, can-print-color,
	/// can-print-large, which differs from the property order.
	/// </summary>
	public sealed class HpOXPDPodSectionBuilder : PodSectionBuilder<HpOXPDPodSectionBuilder>
	{
		public bool CanPrintColor { get; set; } = true;
		public bool CustomLogo { get; set; } = false;

		/// <summary>Allow documents with one page to be printed on the full A4 paper.</summary>
		public bool CanPrintLarge { get; set; } = false;

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("customlogo", this.CustomLogo);
			builder.WriteField("can-print-color", this.CanPrintColor);
			builder.WriteField("can-print-large", this.CanPrintLarge);
		}
	}
}
