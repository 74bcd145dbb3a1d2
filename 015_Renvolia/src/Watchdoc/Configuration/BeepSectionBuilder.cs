namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>Section de configuration des bips de confirmation</summary>
	public class BeepSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "beep";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Active globalement le beep sur le device</summary>
		public bool Global { get; set; } = true;

		/// <summary>Active le beep lors d'une authentification</summary>
		public bool Login { get; set; } = true;

		/// <summary>Active le bip de session</summary>
		public bool Session { get; set; } = true;

		/// <summary>Active le bip de page</summary>
		public bool Page { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// All four flags are always written. With the defaults, global, login and session are
			// true and page is false.
			builder.BeginElement(TypeName);

			builder.WriteField("global", this.Global);
			builder.WriteField("login", this.Login);
			builder.WriteField("session", this.Session);
			builder.WriteField("page", this.Page);

			builder.EndElement(TypeName);
		}
	}

}
