/*
 * Writes the security section of the main configuration inside a security element. It holds the
 * admin login scheme, the automatic login and preview flags, and two security check flags, each
 * written as a field in declaration order.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Build the "/Config/config-main.xml" configuration file, section 'security'</summary>
	public sealed class SecurityBuilder : IConfigurationBuilder
	{
		public const string TypeName = "security";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Defaults to FORM. The value is written without checking it against the listed schemes,
		/// so any string reaches the output.
		/// </summary>
		public string AdminLogin { get; set; } = "FORM"; //"None|NTLM|BASIC|FORM"

		public bool AdminLoginAuto { get; set; }

		public bool AdminAllowPreview { get; set; } = true;

		public bool SecurityDebugChecks { get; set; }

		public bool SecurityUnknownAsAnonymous { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);

			builder.WriteField("admin-login", this.AdminLogin);
			builder.WriteField("admin-login-auto", this.AdminLoginAuto);
			builder.WriteField("admin-allow-preview", this.AdminAllowPreview);

			builder.WriteField("security-debug-checks", this.SecurityDebugChecks);
			builder.WriteField("security-unknown-as-anonymous", this.SecurityUnknownAsAnonymous);

			builder.EndElement(TypeName);
		}

	}
}
