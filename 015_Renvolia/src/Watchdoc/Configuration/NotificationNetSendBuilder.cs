/*
 * Writes one netsend element with an id attribute and name and message fields. The item type and
 * key are notifications-netsend, while the element name written is netsend.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-notifs.xml" configuration file</summary>
	public class NotificationNetSendBuilder : IConfigurationBuilder
	{
		public const string TypeName = "notifications-netsend";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Id { get; set; }

		public string? Name { get; set; }

		public string? Message { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The null-forgiving operator only silences the compiler; a null Id is still passed to
			// BeginElementWithAttribute.
			builder.BeginElementWithAttribute("netsend", "id", this.Id!);
			builder.WriteField("name", this.Name);
			builder.WriteField("message", this.Message);
			builder.EndElement("netsend");
		}
	}

}
