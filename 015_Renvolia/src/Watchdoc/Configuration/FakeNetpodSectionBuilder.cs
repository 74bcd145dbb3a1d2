/*
 * A NetPOD section builder whose own part writes no XML.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class FakeNetpodSectionBuilder : NetPodSectionBuilder<FakeNetpodSectionBuilder>
	{

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
		}
	}
}
