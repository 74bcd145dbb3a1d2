namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>Represents the postal address of a GeoSite in a configuration file</summary>
	public sealed class GeoSiteAddressBuilder : IConfigurationBuilder
	{
		public const string TypeName = "geosite_address";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the constant type name, so every address builder has the same key.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Street1 { get; set; }

		public string? Street2 { get; set; }

		public string? PostalCode { get; set; }

		public string? City { get; set; }

		/// <summary>Append this builder to a Crystal XML configuration file</summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The element is named "address", not TypeName.
			builder.BeginElement("address");
			builder.WriteFieldMaybe("street1", this.Street1);
			builder.WriteFieldMaybe("street2", this.Street2);
			builder.WriteFieldMaybe("postal-code", this.PostalCode);
			builder.WriteFieldMaybe("city", this.City);
			builder.EndElement("address");
		}
	}
}
