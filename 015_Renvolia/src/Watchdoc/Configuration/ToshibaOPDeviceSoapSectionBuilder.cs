/*
 * Toshiba OP SOAP section that only overrides the default login and password of its base and adds
 * no XML of its own.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public sealed class ToshibaOPDeviceSoapSectionBuilder : DeviceSoapSectionBuilder<ToshibaOPDeviceSoapSectionBuilder>
	{
		public override string Login { get; set; } = "admin";

		public override string Password { get; set; } = "123456";

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			//nothing to add
		}

	}
}
