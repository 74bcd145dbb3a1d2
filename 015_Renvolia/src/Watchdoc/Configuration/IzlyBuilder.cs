/*
 * Serialises the Izly settings as one replicable item: an element named by the lower-cased
 * TypeName that carries id and replication attributes, followed by its fields.
 */
using System;
using Renvolia.Serialization.Xml;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Because the IConfigurationBuilder members are implemented explicitly here,
	/// IReplicableConfigurationBuilder must derive from IConfigurationBuilder, so this class is
	/// also an IConfigurationBuilder.
	/// </summary>
	public sealed class IzlyBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "Izly";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The element is named "izly", while ItemType and the key stay "Izly".
			builder.OpenElement(TypeName.ToLowerInvariant());
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();
			builder.WriteField("enabled", this.Enabled);
			builder.WriteField("sam-number", this.NumeroSam);
			builder.WriteField("crous-number", this.NumeroCrous);
			builder.WriteField("server-url", this.EndpointUrl);
			// The license key is tagged with a type attribute of "password". is-global goes
			// through WriteFieldMaybe rather than WriteField.
			builder.WriteFieldWithAttribute("license-key", "type", "password", this.LicenseKey);
			builder.WriteFieldMaybe("is-global", this.ItemGlobal);
			builder.EndElement(TypeName.ToLowerInvariant());
		}

		public bool Enabled { get; set; }

		public string? NumeroSam { get; set; }

		public string? NumeroCrous { get; set; }

		public string? EndpointUrl { get; set; }

		public string? LicenseKey { get; set; }

		#region IReplicableConfigurationBuilder...

		public string? Id { get; set; }

		public string? ItemGuid { get; set; }

		public long ItemVersion { get; set; } = 1;

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		#endregion

	}


}
