using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohSOPAuthAnonymousSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ricoh-sop-auth-anonymous";

		string IConfigurationBuilder.ItemType => RicohSOPAuthAnonymousSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return RicohSOPAuthAnonymousSectionBuilder.TypeName;
		}

		/// <summary>Gets or sets the anonymous activation.</summary>
		public bool Enabled { get; set; }

		/// <summary>Gets or sets the label for the anonymous login.</summary>
		public string ButtonLabel { get; set; }

		/// <summary>Gets or sets the redirect of anonymous.</summary>
		public RicohSOPAuthAnonymousRedirect Redirect { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Enabled goes in an attribute. The label and redirect are written even when anonymous
			// login is disabled.
			builder.BeginElementWithAttribute("anonymous", "enabled", this.Enabled);
			builder.WriteField("buttonlabel", this.ButtonLabel);
			// Redirect is emitted by its enum name, so renaming a member changes the XML.
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.EndElement("anonymous");
		}
	}
}
