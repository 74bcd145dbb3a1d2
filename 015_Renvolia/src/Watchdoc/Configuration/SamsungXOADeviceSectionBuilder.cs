/*
 * Holds the Samsung XOA device connection settings: login, password, two timeouts defaulting to
 * 60, and a connection mode. AppendXmlCore writes them as fields of the base device section.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SamsungXOADeviceSectionBuilder : DeviceSectionBuilder<SamsungXOADeviceSectionBuilder>
	{
		public string Login { get; set; } = "admin";

		public string Password { get; set; } = "admin123.";

		public int ConnectionTimeout { get; set; } = 60;

		public int SocketTimeout { get; set; } = 60;

		public DeviceConnectionMode ConnectionMode { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("login", this.Login);
			// Unlike the plain login field, the password field carries a type attribute set to
			// password.
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			builder.WriteField("connectiontimeout", this.ConnectionTimeout);
			builder.WriteField("sockettimeout", this.SocketTimeout);
			builder.WriteField("connectionmode", this.ConnectionMode.ToString());
		}
	}
}
