/*
 * Writes the SOAP access settings of the device as a soap element holding login, password, SSL
 * flag and port.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class HpOXPDDeviceSoapSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "hp-device-soap";

		/// <summary>
		/// ItemType and the item key both return the constant TypeName, so every instance reports
		/// the same key.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Admin Login</summary>
		public string Login { get; set; } = "admin";

		/// <summary>Admin Password</summary>
		public string Password { get; set; } = "123456";

		/// <summary>Use SSL for SOAP calls</summary>
		public bool Secure { get; set; } = false;

		/// <summary>SOAP Port</summary>
		public int MfpPort { get; set; } = 0;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("soap");
			builder.WriteField("login", this.Login);
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			builder.WriteField("usessl", this.Secure);
			// MfpPort is written as is, including its default of 0.
			builder.WriteField("mfpport", this.MfpPort);
			builder.EndElement("soap");
		}
	}
}
