/*
 * Writes the miscellaneous messages and the logout screen flag as a misc element. Its two auth
 * messages sit in a nested msg element.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class KmOpenAPIMiscSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "km-misc";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The item type and the key both return the constant TypeName.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? MessageAuthInfo { get; set; }

		public string? MessageAuthContact { get; set; }

		/// <summary>À utiliser lorsque l'« Écran de fin de travail » est désactivé.</summary>
		public bool ShowLogoutScreen { get; set; }


		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("misc");
			builder.BeginElement("msg");
			builder.WriteField("auth-info", this.MessageAuthInfo);
			builder.WriteField("auth-contact", this.MessageAuthContact);
			builder.EndElement("msg");
			// show-logout-screen follows the closed msg element as a direct child of misc.
			builder.WriteField("show-logout-screen", this.ShowLogoutScreen);
			builder.EndElement("misc");
		}
	}
}
