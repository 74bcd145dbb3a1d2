/*
 * Holds the administration password and product key file path for the device section and writes
 * them as XML fields. The fluent With methods reject null or empty strings, while the plain
 * property setters accept any value.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class EpsonHelloDeviceSectionBuilder : DeviceSectionBuilder<EpsonHelloDeviceSectionBuilder>
	{

		/// <summary>Secure password string for administration purpose</summary>
		public string Password { get; set; } = "admin";

		/// <summary>Path to the server key file</summary>
		public string? ProductKeyFile { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Written with the attribute type="password", unlike the plain productKeyFile field
			// below.
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			builder.WriteField("productKeyFile", this.ProductKeyFile);
		}

		public EpsonHelloDeviceSectionBuilder WithPassword(string password)
		{
			// Null or empty input is rejected before assigning, so Password cannot be cleared
			// through this method.
			Contract.NotNullOrEmpty(password, nameof(password));
			this.Password = password;
			return this;
		}

		public EpsonHelloDeviceSectionBuilder WithProductKeyFile(string productKeyFile)
		{
			Contract.NotNullOrEmpty(productKeyFile, nameof(productKeyFile));
			this.ProductKeyFile = productKeyFile;
			return this;
		}
	}
}
