using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>
	/// Auth section for the Kyocera HyPAS instance. On top of the base auth settings it adds only
	/// the session timeout.
	/// </summary>
	[PublicAPI]
	public sealed class KyoceraHyPASAuthSectionBuilder : AuthV2SectionBuilder<KyoceraHyPASAuthSectionBuilder>
	{

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Value is in seconds. The default of 300 locks out a user after five minutes of
			// inactivity.
			builder.WriteField("sessiontimeout", this.SessionTimeout);
		}

		/// <summary>Delay before the user is locked out due to inactivity (in seconds)</summary>
		[ConfigurationDefaultValue("300")]
		public int SessionTimeout { get; set; } = 300;

	}

	/// <summary>
	/// Device connection settings for HyPAS. Login and password have non-empty defaults, so they
	/// carry a value unless the caller changes them.
	/// </summary>
	[PublicAPI]
	public sealed class KyoceraHyPASDeviceSectionBuilder : DeviceSectionBuilder<KyoceraHyPASDeviceSectionBuilder>
	{

		/// <summary>Login used to connect to the device SOAP service</summary>
		[ConfigurationDefaultValue("Admin")]
		[ConfigurationIndexer(":Login:")]
		public string Login { get; set; } = "Admin";

		/// <summary>Password associated with the Login</summary>
		[ConfigurationDefaultValue("Admin")]
		[ConfigurationIndexer(":Password:")]
		public string Password { get; set; } = "Admin";

		/// <summary>Timeout for the connection to the device</summary>
		[ConfigurationDefaultValue("60")]
		public int ConnectionTimeout { get; set; } = 60;

		/// <summary>Socket timeout for the communications with the device</summary>
		[ConfigurationDefaultValue("60")]
		public int SocketTimeout { get; set; } = 60;

		/// <summary>Connection Mode</summary>
		public KyoceraHyPASDeviceConnectionMode ConnectionMode { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("login", this.Login);
			// Unlike the login, the password is written with a type attribute set to "password".
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			// Both timeouts default to 60. Their unit is not stated in this class.
			builder.WriteField("connectiontimeout", this.ConnectionTimeout);
			builder.WriteField("sockettimeout", this.SocketTimeout);
			// The enum name is written as text, so renaming a KyoceraHyPASDeviceConnectionMode
			// member changes the XML value.
			builder.WriteField("connectionmode", this.ConnectionMode.ToString());
		}

	}

	/// <summary>
	/// POD section for HyPAS. Both flags default to false and are always written.
	/// </summary>
	[PublicAPI]
	public sealed class KyoceraHyPASPodSectionBuilder : PodSectionBuilder<KyoceraHyPASPodSectionBuilder>
	{

		/// <summary>Override the screen precision for the device</summary>
		public bool OverridePrecision { get; set; } = false; //optional

		/// <summary>Use the custom logo for the embedded application</summary>
		public bool CustomLogo { get; set; } = false; //optional

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("override-precision", this.OverridePrecision);
			builder.WriteField("customlogo", this.CustomLogo);
		}
	}

	/// <summary>
	/// Builder for the HyPAS instance, reporting WES version 3. It has no accounting, quota or
	/// billing-code sections.
	/// </summary>
	[PublicAPI]
	public sealed class WesKyoceraHyPASBuilder : WesInstanceBuilder<WesKyoceraHyPASBuilder>
	{

		/// <inheritdoc/>
		public override string Type => "WesKyoceraHyPAS";

		/// <inheritdoc/>
		public override int WesVersion => 0x3;

		#region Custom

		/// <summary>Authentication settings</summary>
		public KyoceraHyPASAuthSectionBuilder Auth { get; set; } = new KyoceraHyPASAuthSectionBuilder();

		/// <summary>Settings related to the destination and look-and-feel of the embedded web application</summary>
		public KyoceraHyPASPodSectionBuilder Pod { get; set; } = new KyoceraHyPASPodSectionBuilder();

		/// <summary>Settings related to the MFP device</summary>
		public KyoceraHyPASDeviceSectionBuilder Device { get; set; } = new KyoceraHyPASDeviceSectionBuilder();

		/// <summary>Things to do when the device is offline</summary>
		public FailoverSectionBuilder Failover = new FailoverSectionBuilder();

		/// <summary>
		/// A public field like Failover, not a property. ConfigureMisc and AppendXmlCore both
		/// tolerate it being null.
		/// </summary>
		public GenericMiscSectionBuilder Misc = new GenericMiscSectionBuilder();


		/// <summary>Customize the auth settings for this instance</summary>
		[ContractAnnotation("authSettings: null => stop")]
		public WesKyoceraHyPASBuilder ConfigureAuth(Action<KyoceraHyPASAuthSectionBuilder> configure)
		{
			// A null Auth is replaced by a new builder before the callback runs, so the callback
			// never receives null.
			var settings = this.Auth ?? new KyoceraHyPASAuthSectionBuilder();
			configure(settings);
			this.Auth = settings;
			return this;
		}

		/// <summary>Replace the auth settings with a pre-configured instance</summary>
		[ContractAnnotation("auth: null => halt; => notnull")]
		public WesKyoceraHyPASBuilder WithAuth(KyoceraHyPASAuthSectionBuilder auth)
		{
			Contract.NotNull(auth, nameof(auth));
			this.Auth = auth;
			return this;
		}

		/// <summary>Customize the POD settings for this instance</summary>
		[ContractAnnotation("podSettings: null => stop")]
		public WesKyoceraHyPASBuilder ConfigurePod(Action<KyoceraHyPASPodSectionBuilder> configure)
		{
			var settings = this.Pod ?? new KyoceraHyPASPodSectionBuilder();
			configure(settings);
			this.Pod = settings;
			return this;
		}

		/// <summary>Replace the POD settings with a pre-configured instance</summary>
		[ContractAnnotation("pod: null => halt; => notnull")]
		public WesKyoceraHyPASBuilder WithPod(KyoceraHyPASPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		/// <summary>Customize the DEVICE settings for this instance</summary>
		[ContractAnnotation("deviceSettings: null => stop")]
		public WesKyoceraHyPASBuilder ConfigureDevice(Action<KyoceraHyPASDeviceSectionBuilder> configure)
		{
			var settings = this.Device ?? new KyoceraHyPASDeviceSectionBuilder();
			configure(settings);
			this.Device = settings;
			return this;
		}

		/// <summary>Replace the DEVICE settings with a pre-configured instance</summary>
		[ContractAnnotation("device: null => halt; => notnull")]
		public WesKyoceraHyPASBuilder WithDevice(KyoceraHyPASDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		/// <summary>Customize the FAILOVER settings for this instance</summary>
		[ContractAnnotation("failoverSettings: null => stop")]
		public WesKyoceraHyPASBuilder ConfigureFailover(Action<FailoverSectionBuilder> configure)
		{
			var settings = this.Failover ?? new FailoverSectionBuilder();
			configure(settings);
			this.Failover = settings;
			return this;
		}

		/// <summary>Replace the failover settings with a pre-configured instance</summary>
		[ContractAnnotation("failover: null => halt; => notnull")]
		public WesKyoceraHyPASBuilder WithFailover(FailoverSectionBuilder failover)
		{
			Contract.NotNull(failover, nameof(failover));
			this.Failover = failover;
			return this;
		}

		/// <summary>Customize the MISC settings for this instance</summary>
		[ContractAnnotation("miscSettings: null => stop")]
		public WesKyoceraHyPASBuilder ConfigureMisc(Action<GenericMiscSectionBuilder> configure)
		{
			var settings = this.Misc ?? new GenericMiscSectionBuilder();
			configure(settings);
			this.Misc = settings;
			return this;
		}

		/// <summary>Replace the misc settings with a pre-configured instance</summary>
		[ContractAnnotation("misc: null => halt; => notnull")]
		public WesKyoceraHyPASBuilder WithMisc(GenericMiscSectionBuilder misc)
		{
			Contract.NotNull(misc, nameof(misc));
			this.Misc = misc;
			return this;
		}

		#endregion

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// sections
			this.Auth?.AppendXml(builder);
			// Null sections are skipped. The rest are written in this order.
			this.Pod?.AppendXml(builder);
			this.Device?.AppendXml(builder);
			this.Failover?.AppendXml(builder);
			this.Misc?.AppendXml(builder);
		}
	}

}
