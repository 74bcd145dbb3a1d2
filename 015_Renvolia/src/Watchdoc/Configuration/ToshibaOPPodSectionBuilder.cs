/*
 * Toshiba OP pod section that writes the Redirect property declared here, by name, and the
 * custom-logo flag as its XML fields.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	public sealed class ToshibaOPPodSectionBuilder : PodSectionBuilder<ToshibaOPPodSectionBuilder>
	{

		public new PodRedirect Redirect { get; set; }

		public bool CustomLogo { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.WriteField("customlogo", this.CustomLogo);
		}

	}
}
