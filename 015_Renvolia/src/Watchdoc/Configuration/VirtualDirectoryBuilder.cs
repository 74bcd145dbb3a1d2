/*
 * Directory builder for the VIRTUAL authority; it adds no XML fields of its own.
 */
using Renvolia.Serialization.Xml;


namespace Renvolia.Watchdoc.Configuration
{
	public sealed class VirtualDirectoryBuilder : DirectoryBuilder<VirtualDirectoryBuilder>
	{
		public override string Authority => "VIRTUAL";


		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			//no extra parameters
		}
	}
}
