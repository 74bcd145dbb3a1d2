/*
 * Adds one field to the base card auth section: a self-registration timeout, default 30, written
 * as selfreg-timeout.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohSOPAuthCardSectionBuilder : AuthCardV3SectionBuilder<RicohSOPAuthCardSectionBuilder>
	{
		public int SelfRegTimeout { get; set; } = 30;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("selfreg-timeout", this.SelfRegTimeout);
		}
	}

}
