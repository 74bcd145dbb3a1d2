/*
 * Writes the payment-gateway settings as one paybox element with fixed pbx_ field names, one field
 * per property.
 */
using Renvolia.Serialization.Xml;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class PayboxBuilder : IConfigurationBuilder
	{

		public const string TypeName = "paybox";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string? Site { get; set; }

		public string? Rang { get; set; }

		public string? Identifiant { get; set; }

		public string? SecretKey { get; set; }

		public string? ExternalUrl { get; set; }

		public string? Url { get; set; }

		/// <summary>
		/// Both checks default to false and are written unconditionally.
		/// </summary>
		public bool IpCheck { get; set; }

		public bool SignatureCheck { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("pbx_site", this.Site);
			builder.WriteField("pbx_rang", this.Rang);
			builder.WriteField("pbx_identifiant", this.Identifiant);
			// Only the secret key is tagged with a type attribute of "password". The other string
			// fields are written as plain fields, null values included.
			builder.WriteFieldWithAttribute("pbx_secretkey", "type", "password", this.SecretKey);
			builder.WriteField("pbx_exturl", this.ExternalUrl);
			builder.WriteField("pbx_url", this.Url);
			builder.WriteField("pbx_ipcheck", this.IpCheck);
			builder.WriteField("pbx_signaturecheck", this.SignatureCheck);
			builder.EndElement(TypeName);
		}
	}

}
