using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Device section for KM OpenAPI. No field is conditional, so zero Port and AuthTimeout are
	/// written as 0.
	/// </summary>
	public sealed class KmOpenAPIDeviceSectionBuilder : DeviceSectionBuilder<KmOpenAPIDeviceSectionBuilder>
	{
		/// <summary>Force l'utilisation de HTTPS lors de l'appel du service SOAP</summary>
		public bool UseHttpsForSoap { get; set; }
		/// <summary>Force l'utilisation de HTTPS lors de l'appel de la page Web du MFP</summary>
		public bool UseHttpsForWeb { get; set; }
		/// <summary>(HTTP) Port du device</summary>
		public int Port { get; set; }
		/// <summary>Admin password des machines</summary>
		public string? AdminKey { get; set; }
		/// <summary>Login pour utiliser l'Open API</summary>
		public string? OpenApiUser { get; set; }
		/// <summary>Password pour utiliser l'Open API</summary>
		public string? OpenApiPassword { get; set; }
		/// <summary>Durée de session lorsque l'appel à Authenticate a réussi</summary>
		public int AuthTimeout { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("ssl-soap", this.UseHttpsForSoap);
			builder.WriteField("ssl-webpages", this.UseHttpsForWeb);
			builder.WriteField("port", this.Port);
			// AdminKey and OpenApiPassword carry type="password". OpenApiUser is written plain.
			builder.WriteFieldWithAttribute("admin-key", "type", "password", this.AdminKey);
			builder.WriteField("openapi-user", this.OpenApiUser);
			builder.WriteFieldWithAttribute("openapi-pwd", "type", "password", this.OpenApiPassword);
			builder.WriteField("auth-timeout", this.AuthTimeout);
		}
	}
}
