/*
 * Card authentication settings for Xerox EIP: adds the card delay, default 5, and the card-logout
 * flag, default on, to what its base section writes.
 */
namespace Renvolia.Watchdoc.Configuration
{
    using Renvolia.Serialization.Xml;

	public sealed class XeroxEIPAuthCardSectionBuilder : AuthCardSectionBuilder<XeroxEIPAuthCardSectionBuilder>
	{
		public int CardDelay { get; set; } = 5;

		public bool CardLogout { get; set; } = true;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("carddelay", this.CardDelay);
			builder.WriteField("cardlogout", this.CardLogout);
		}

	}
}
