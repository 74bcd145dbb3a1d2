/*
 * Adds Samsung XOA pod options to the base pod section: a redirect written as its ToString text,
 * then precision-override and custom-logo flags, in that order.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SamsungXOAPodSectionBuilder : PodSectionBuilder<SamsungXOAPodSectionBuilder>
	{
		public PodRedirect Redirect { get; set; }
		public bool OverridePrecision { get; set; }
		public bool CustomLogo { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.WriteField("override-precision", this.OverridePrecision);
			builder.WriteField("customlogo", this.CustomLogo);
		}
	}
}
