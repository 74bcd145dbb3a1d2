/*
 * Holds the device-level settings of a Toshiba OP instance and writes them as XML fields in
 * AppendXmlCore, which the DeviceSectionBuilder base calls. The nested LDAP and SOAP section
 * builders write their own XML between the plain fields. The With and Configure methods return the
 * same instance so calls can be chained.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using System;

	public sealed class ToshibaOPDeviceSectionBuilder : DeviceSectionBuilder<ToshibaOPDeviceSectionBuilder>
	{

		public ToshibaOPSessionTimeout SessionTimeout { get; set; } = ToshibaOPSessionTimeout._45;

		public ToshibaOPAuthenticationType AuthenticationType { get; set; }

		public ToshibaOPDeviceScreenResolution ScreenResolution { get; set; } = ToshibaOPDeviceScreenResolution.AutoDetect;

		public bool SecureHttp { get; set; }

		public DeviceLdapSectionBuilder LDAP { get; set; } = new DeviceLdapSectionBuilder();

		public ToshibaOPDeviceSoapSectionBuilder Soap { get; set; } = new ToshibaOPDeviceSoapSectionBuilder();

		public DeviceEmailDestRestrict EmailDestRestrict { get; set; } = DeviceEmailDestRestrict.TO;

		protected override void AppendXmlCore(Serialization.Xml.CrystalXmlBuilder builder)
		{
			// Enums are written three ways: session timeout and email restriction as their numeric
			// value, authentication type as its name, and screen resolution passed to WriteField
			// as the enum itself.
			builder.WriteField("sessiontimeout", (int) this.SessionTimeout);
			builder.WriteField("authentication-type", this.AuthenticationType.ToString());
			builder.WriteField("screen-resolution", this.ScreenResolution);
			// SecureHttp is the only field nested under an ssl element, where it is written as
			// web-ui.
			builder.BeginElement("ssl");
			builder.WriteField("web-ui", this.SecureHttp);
			builder.EndElement("ssl");

			// A null LDAP or Soap section is skipped, so its XML is left out entirely rather than
			// written empty.
			this.LDAP?.AppendXml(builder);

			this.Soap?.AppendXml(builder);

			builder.WriteField("email-dest-restrict", (int) this.EmailDestRestrict);
		}

		public ToshibaOPDeviceSectionBuilder WithLDAP(DeviceLdapSectionBuilder ldap)
		{
			Contract.NotNull(ldap);
			this.LDAP = ldap;
			return this;
		}

		public ToshibaOPDeviceSectionBuilder ConfigureLDAP(Action<DeviceLdapSectionBuilder> configure)
		{
			// Configure keeps the current LDAP builder so earlier settings survive, and creates a
			// fresh one only if the property was set to null; WithLDAP instead replaces the
			// builder and rejects null.
			var ldap = this.LDAP ?? new DeviceLdapSectionBuilder();
			configure(ldap);
			this.LDAP = ldap;

			return this;
		}

		public ToshibaOPDeviceSectionBuilder WithSoap(ToshibaOPDeviceSoapSectionBuilder soap)
		{
			Contract.NotNull(soap);
			this.Soap = soap;
			return this;
		}

		public ToshibaOPDeviceSectionBuilder ConfigureSoap(Action<ToshibaOPDeviceSoapSectionBuilder> configure)
		{
			// Same pattern as ConfigureLDAP: edit in place, and create a new builder only when
			// Soap is null.
			var soap = this.Soap ?? new ToshibaOPDeviceSoapSectionBuilder();
			configure(soap);
			this.Soap = soap;

			return this;
		}

	}

}
