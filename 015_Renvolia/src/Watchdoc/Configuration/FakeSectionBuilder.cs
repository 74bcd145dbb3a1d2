/*
 * Holds a ready-made XML string under the fixed key "fakes". AppendXml emits it unchanged with
 * WriteLine, adding no wrapping element or comment. The caller is responsible for making the text
 * well-formed within the surrounding output.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public class FakeSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "fakes";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		public string Xml { get; set; }

		public FakeSectionBuilder(string xml)
		{
			this.Xml = xml;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteLine(this.Xml);
		}

		public FakeSectionBuilder WithXml(string xml)
		{
			this.Xml = xml;
			return this;
		}
	}

}
