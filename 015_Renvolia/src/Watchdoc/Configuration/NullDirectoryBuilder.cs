/*
 * Directory builder for the NULLAUTH authority; it writes no settings of its own.
 */
using Renvolia.Serialization.Xml;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class NullDirectoryBuilder : DirectoryBuilder<NullDirectoryBuilder>
	{
		public override string Authority => "NULLAUTH";
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
		}
	}
}
