/*
 * Adds a session timeout, default 300, to the base auth section; AppendXmlCore writes it as
 * sessiontimeout.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SamsungXOAAuthSectionBuilder : AuthV2SectionBuilder<SamsungXOAAuthSectionBuilder>
	{
		public int SessionTimeout { get; set; } = 300;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("sessiontimeout", this.SessionTimeout);
		}
	}
}
