/*
 * Describes a directory whose users come from an XML file at RepositoryPath. AppendXmlCore writes
 * that path as a required field, then the allow-passwords and request-cache flags.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class XmlDirectoryBuilder : DirectoryBuilder<XmlDirectoryBuilder>
	{
		public override string Authority => "XMLAUTH";

		/// <summary>Path of the XML XDL file containing the definition of all users</summary>
		public string RepositoryPath { get; set; }

		public bool AllowPasswords { get; set; }

		/// <summary>
		/// Defaults to true, unlike the RequestCache of the other builders, so caching stays on
		/// unless it is turned off.
		/// </summary>
		public bool RequestCache { get; set; } = true;

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteFieldRequired("repository-path", this.RepositoryPath);
			builder.WriteField("allow-passwords", this.AllowPasswords);
			builder.WriteField("request-cache", this.RequestCache);
		}
	}
}
