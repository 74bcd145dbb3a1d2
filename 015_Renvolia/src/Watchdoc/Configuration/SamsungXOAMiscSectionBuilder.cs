/*
 * Adds scan-to and authentication modes to the base misc section. Both are written on every call
 * as their ToString text, under scanToMode and authenticationMode.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SamsungXOAMiscSectionBuilder : MiscSectionBuilder<SamsungXOAMiscSectionBuilder>
	{
		public SamsungXOAMiscScanToMode ScanToMode { get; set; }

		// Property only available for xsfx & xsf
		public SamsungXOAMiscAuthenticationMode AuthenticationMode { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("scanToMode", this.ScanToMode.ToString());
			builder.WriteField("authenticationMode", this.AuthenticationMode.ToString());
		}
	}
}
