using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>
	/// SOAP sub-section for Oki devices. It only overrides the default login and password and
	/// writes no fields of its own.
	/// </summary>
	[PublicAPI]
	public sealed class OkiDeviceSoapSectionBuilder : DeviceSoapSectionBuilder<OkiDeviceSoapSectionBuilder>
	{
		/// <inheritdoc />
		[ConfigurationDefaultValue("admin")]
		[ConfigurationIndexer(":Login:")]
		public override string Login { get; set; } = "admin";

		/// <inheritdoc />
		[ConfigurationDefaultValue("999999")]
		[ConfigurationIndexer(":Password:")]
		public override string Password { get; set; } = "999999";

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
		}
	}

	/// <summary>
	/// Device section for the Oki Open Platform instance.
	/// </summary>
	[PublicAPI]
	public sealed class OkiOpenPlatformDeviceSectionBuilder : DeviceSectionBuilder<OkiOpenPlatformDeviceSectionBuilder>
	{

		/// <summary>Specifies how long to wait for a response from the device is received before logging in is treated as an error</summary>
		/// <remarks>In minutes, allowed values are range from 1 to 5</remarks>
		[ConfigurationDefaultValue("3")]
		public int SessionTimeout { get; set; } = 3; //required

		/// <summary>
		/// A null value is allowed. It is written as the AutoDetect value through the implicit
		/// string conversion.
		/// </summary>
		public OkiDeviceScreenResolution ScreenResolution { get; set; } = null;

		/// <summary>General settings for secure connections</summary>
		public DeviceSecureSectionBuilder Secure { get; set; } = new DeviceSecureSectionBuilder();

		/// <summary>General settings for LDAP connections</summary>
		public DeviceLdapSectionBuilder LDAP { get; set; } = new DeviceLdapSectionBuilder();

		/// <summary>General settings for SOAP connections to the device.</summary>
		public OkiDeviceSoapSectionBuilder Soap { get; set; } = new OkiDeviceSoapSectionBuilder();

		/// <summary>Settings regarding the address book filtering</summary>
		public DeviceEmailDestRestrict EmailDestRestrict { get; set; } = DeviceEmailDestRestrict.TO;

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Value is in minutes, default 3. The 1 to 5 range from the property remark is not
			// enforced by this writer.
			builder.WriteField("session-timeout", this.SessionTimeout);

			// The cast goes through the implicit operator, so null and AutoDetect produce the same
			// output.
			builder.WriteField("screen-resolution", (string)this.ScreenResolution);

			//Sections
			this.Secure?.AppendXml(builder);
			// Null sub-sections are skipped. The rest are written in the order secure, LDAP, SOAP.
			this.LDAP?.AppendXml(builder);
			this.Soap?.AppendXml(builder);

			//UI
			builder.WriteField("email-dest-restrict", (int)this.EmailDestRestrict);
		}

	}

	/// <summary>
	/// String-backed set of screen resolutions. The private constructor limits the values to the
	/// three static instances.
	/// </summary>
	public sealed class OkiDeviceScreenResolution
	{
		private OkiDeviceScreenResolution(string value)
		{
			this.Value = value;
		}

		/// <summary>
		/// Also serves as the fallback for a null reference in the conversion below.
		/// </summary>
		public static readonly OkiDeviceScreenResolution AutoDetect = new OkiDeviceScreenResolution("");
		public static readonly OkiDeviceScreenResolution WVGA1 = new OkiDeviceScreenResolution("WVGA1");
		public static readonly OkiDeviceScreenResolution WVGA2 = new OkiDeviceScreenResolution("WVGA2");

		public string Value { get; private set; }

		/// <summary>
		/// Null-safe: a null instance converts to the AutoDetect value instead of throwing.
		/// </summary>
		public static implicit operator string(OkiDeviceScreenResolution res) => res?.Value ?? AutoDetect.Value;
	}


	/// <summary>
	/// POD section for Oki. It has only the custom-logo flag, which defaults to false.
	/// </summary>
	[PublicAPI]
	public sealed class OkiOpenPlatformPodSectionBuilder : PodSectionBuilder<OkiOpenPlatformPodSectionBuilder>
	{
		/// <summary>Use the custom logo for the embedded application</summary>
		public bool CustomLogo { get; set; } = false; //optional

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("customlogo", this.CustomLogo);
		}
	}

	/// <summary>
	/// Builder for the Oki Open Platform instance. WesVersion is not overridden here, so the base
	/// class value applies.
	/// </summary>
	[PublicAPI]
	public sealed class WesOkiOpenPlatformBuilder : WesInstanceBuilder<WesOkiOpenPlatformBuilder>
	{

		/// <inheritdoc/>
		public override string Type => "WesOkiOP";

		#region Custom

		/// <summary>Authentication settings</summary>
		public GenericAuthV2SectionBuilder Auth { get; set; } = new GenericAuthV2SectionBuilder();

		/// <summary>Settings for accounting and print rights</summary>
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		/// <summary>Settings related to the destination and look-and-feel of the embedded web application</summary>
		public OkiOpenPlatformPodSectionBuilder Pod { get; set; } = new OkiOpenPlatformPodSectionBuilder();

		/// <summary>Settings related to the MFP device</summary>
		public OkiOpenPlatformDeviceSectionBuilder Device { get; set; } = new OkiOpenPlatformDeviceSectionBuilder();

		/// <summary>Customize the auth settings for this instance</summary>
		public WesOkiOpenPlatformBuilder WithAuth(Action<GenericAuthV2SectionBuilder> configure)
		{
			// A null Auth is replaced before the callback runs. A lambda argument selects this
			// overload and an instance selects the other. A bare null literal is ambiguous between
			// the two and does not compile.
			var settings = this.Auth ?? new GenericAuthV2SectionBuilder();
			configure(settings);
			this.Auth = settings;
			return this;
		}

		/// <summary>Replace the auth settings with a pre-configured instance</summary>
		public WesOkiOpenPlatformBuilder WithAuth(GenericAuthV2SectionBuilder auth)
		{
			Contract.NotNull(auth, nameof(auth));
			this.Auth = auth;
			return this;
		}

		/// <summary>Customize the accounting settings for this instance</summary>
		[ContractAnnotation("accountingSettings: null => stop")]
		public WesOkiOpenPlatformBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var settings = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(settings);
			this.Accounting = settings;
			return this;
		}

		/// <summary>Replace the accounting settings with a pre-configured instance</summary>
		[ContractAnnotation("accounting: null => halt; => notnull")]
		public WesOkiOpenPlatformBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting, nameof(accounting));
			this.Accounting = accounting;
			return this;
		}

		/// <summary>Customize the POD settings for this instance</summary>
		[ContractAnnotation("podSettings: null => stop")]
		public WesOkiOpenPlatformBuilder ConfigurePod(Action<OkiOpenPlatformPodSectionBuilder> configure)
		{
			var settings = this.Pod ?? new OkiOpenPlatformPodSectionBuilder();
			configure(settings);
			this.Pod = settings;
			return this;
		}

		/// <summary>Replace the POD settings with a pre-configured instance</summary>
		[ContractAnnotation("pod: null => halt; => notnull")]
		public WesOkiOpenPlatformBuilder WithPod(OkiOpenPlatformPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		/// <summary>Customize the DEVICE settings for this instance</summary>
		[ContractAnnotation("deviceSettings: null => stop")]
		public WesOkiOpenPlatformBuilder ConfigureDevice(Action<OkiOpenPlatformDeviceSectionBuilder> configure)
		{
			var settings = this.Device ?? new OkiOpenPlatformDeviceSectionBuilder();
			configure(settings);
			this.Device = settings;
			return this;
		}

		/// <summary>Replace the DEVICE settings with a pre-configured instance</summary>
		[ContractAnnotation("device: null => halt; => notnull")]
		public WesOkiOpenPlatformBuilder WithDevice(OkiOpenPlatformDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		#endregion

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// sections
			this.Auth?.AppendXml(builder);
			// Null sections are skipped. The rest are written in this order.
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Device?.AppendXml(builder);
		}
	}

}
