using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-notifs.xml" configuration file</summary>
	public class NotificationMailBuilder : IConfigurationBuilder
	{
		public const string TypeName = "mail";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Id { get; set; }

		public string? Name { get; set; } //Nom de la section

		public string? Subject { get; set; } //"sujet du mail"

		public string? Body { get; set; } //"msg d'accompagnement la notif"

		/// <summary>
		/// Not validated; any string is written.
		/// </summary>
		public string? Priority { get; set; }//"priorité (hight, normal, low)"

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Id is not checked here, so a null Id reaches the attribute writer.
			builder.BeginElementWithAttribute(TypeName, "id", this.Id!);
			builder.WriteField("name", this.Name);
			builder.WriteField("subject", this.Subject);
			builder.WriteField("body", this.Body);
			builder.WriteField("priority", this.Priority);
			builder.EndElement(TypeName);
		}
	}

}
