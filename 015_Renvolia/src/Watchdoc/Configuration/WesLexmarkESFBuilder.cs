using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Configure the Authentication settings specific to Lexmark ESF</summary>
	[PublicAPI]
	public sealed class LexmarkESFAuthSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Type the auth section</summary>
		public const string TypeName = "lexmark-auth";

		/// <inheritdoc />
		string IConfigurationBuilder.ItemType => LexmarkESFAuthSectionBuilder.TypeName;

		/// <inheritdoc />
		string IConfigurationBuilder.GetItemKey() => LexmarkESFAuthSectionBuilder.TypeName;

		/// <summary>Settings related to KB.Auth</summary>
		public GenericAuthKeyboardV2SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV2SectionBuilder();

		/// <summary>Settings related to CARD.Auth</summary>
		public LexmarkESFAuthCardSectionBuilder Card { get; set; } = new LexmarkESFAuthCardSectionBuilder();

		/// <summary>Delay before the user is locked out due to inactivity (in seconds)</summary>
		[ConfigurationDefaultValue("300")]
		public int SessionTimeout { get; set; } = 300;

		/// <summary>
		/// This class implements IConfigurationBuilder directly, so it opens and closes the auth
		/// element itself. The element holds keyboard, card, then session timeout.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("auth");

			// Null sub-sections are left out, but the session timeout is always written.
			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);

			builder.WriteField("sessiontimeout", this.SessionTimeout);

			// Must close the same element name opened above. Any field added later must go before
			// this line to stay inside auth.
			builder.EndElement("auth");
		}

	}

	/// <summary>
	/// Card auth for Lexmark. It adds the self-registration timeout to the base card settings.
	/// </summary>
	[PublicAPI]
	public sealed class LexmarkESFAuthCardSectionBuilder : AuthCardSectionBuilder<LexmarkESFAuthCardSectionBuilder>
	{

		/// <summary>Time in seconds after which we stop listening for the login of the card (cancel the request if timing out)</summary>
		/// <remarks>We need to avoid being stuck forever if the HW fail to trigger the cancel method for a given request</remarks>
		[ConfigurationDefaultValue("30")]
		public int SelfRegTimeout { get; set; } = 30;

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Value is in seconds. The default of 30 limits how long a card login request is
			// waited on, as the property remark explains.
			builder.WriteField("selfreg-timeout", this.SelfRegTimeout);
		}

	}

	/// <summary>
	/// Device section for Lexmark. Login and password start null and WithLoginPwd sets them
	/// together.
	/// </summary>
	[PublicAPI]
	public sealed class LexmarkESFDeviceSectionBuilder : DeviceSectionBuilder<LexmarkESFDeviceSectionBuilder>
	{

		/// <summary>Login of a privileged user allowed to configure the WES+.</summary>
		[ConfigurationIndexer(":Login:")]
		public string Login { get; set; } = null;

		/// <summary>Password associated with the login</summary>
		[ConfigurationIndexer(":Password:")]
		public string Password { get; set; } = null;

		/// <summary>Determines if the setup process uses secure HTTP</summary>
		public bool UseSecureHttpForSetup { get; set; } = false;

		/// <summary>Connection Mode</summary>
		public DeviceConnectionMode ConnectionMode { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("login", this.Login); //optional
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password); //optional
			builder.WriteField("ssl-for-setup", this.UseSecureHttpForSetup, null);
			builder.WriteField("connectionmode", this.ConnectionMode.ToString()); //optional

			// The force-app-type sub-section is written after the flat fields. A null value leaves
			// it out.
			this.ForceAppType?.AppendXml(builder);
		}

		/// <summary>
		/// Both values must be non-null and non-empty. Both checks run before either assignment, so
		/// a failed check leaves the current login and password unchanged.
		/// </summary>
		public LexmarkESFDeviceSectionBuilder WithLoginPwd(string login, string password)
		{
			Contract.NotNullOrEmpty(login, nameof(login));
			Contract.NotNullOrEmpty(password, nameof(password));
			this.Login = login;
			this.Password = password;
			return this;
		}

		/// <summary>
		/// Calling this with no argument turns secure HTTP on. Pass false to turn it off.
		/// </summary>
		public LexmarkESFDeviceSectionBuilder WithSecureHttpForSetup(bool sslForSetup = true)
		{
			this.UseSecureHttpForSetup = sslForSetup;
			return this;
		}

		/// <summary>Overrides the current value of the device application type to ScanAndPrint (instead of FlowScan)</summary>
		public DeviceForceAppTypeSectionBuilder ForceAppType { get; set; } = new DeviceForceAppTypeSectionBuilder();
	}

	/// <summary>
	/// POD section for Lexmark. By default color printing is marked as supported and large format
	/// as not.
	/// </summary>
	[PublicAPI]
	public sealed class LexmarkESFPodSectionBuilder : PodSectionBuilder<LexmarkESFPodSectionBuilder>
	{

		/// <summary>Indicate how to redirect</summary>
		public PodRedirect Redirect { get; set; } = PodRedirect.MfpJavaApp; //optional

		/// <summary>Determine if the printing all or part of the document the user has selected from PULL application's list when requested by the device</summary>
		public bool AllDocsChecked { get; set; } = true; //required

		/// <summary>Indicates if the device is capable of printing color</summary>
		public bool CanPrintColor { get; set; } = true; //optional

		/// <summary>Indicates if the device is capable of printing large documents (aka. A3)</summary>
		public bool CanPrintLarge { get; set; } = false; //optional

		/// <summary>Override the screen precision for the device</summary>
		public bool OverridePrecision { get; set; } = false; //optional

		/// <summary>Timeout (in seconds) for the print request</summary>
		[ConfigurationDefaultValue("30")]
		public int PullPrintTimeout { get; set; } = 30; //required

		/// <summary>Configure if and how users edit is a PULL job before printing it</summary>
		public PodEditSpoolSectionBuilder SpoolEdition { get; set; } = new PodEditSpoolSectionBuilder();

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The enum name is written as text. The default is MfpJavaApp.
			builder.WriteField("redirect", this.Redirect.ToString()); //optional
			builder.WriteField("alldocschecked", this.AllDocsChecked);
			builder.WriteField("can-print-color", this.CanPrintColor); //optional
			builder.WriteField("can-print-large", this.CanPrintLarge); //optional
			builder.WriteField("override-precision", this.OverridePrecision); //optional
			// Value is in seconds, default 30.
			builder.WriteField("pullprint-timeout", this.PullPrintTimeout);

			// The spool edition sub-section is written last and left out when null.
			this.SpoolEdition?.AppendXml(builder);
		}

		/// <summary>
		/// A null spool edition is replaced by a new builder before the callback runs. The result
		/// is stored back.
		/// </summary>
		public LexmarkESFPodSectionBuilder ConfigureSpoolEdition(Action<PodEditSpoolSectionBuilder> configure)
		{
			var settings = this.SpoolEdition ?? new PodEditSpoolSectionBuilder();
			configure(settings);
			this.SpoolEdition = settings;
			return this;
		}

		public LexmarkESFPodSectionBuilder WithSpoolEdition(PodEditSpoolSectionBuilder spoolEdition)
		{
			Contract.NotNull(spoolEdition, nameof(spoolEdition));
			this.SpoolEdition = spoolEdition;
			return this;
		}

	}

	/// <summary>
	/// Builder for the Lexmark ESF instance, WES version 3. It has auth, accounting, POD, device,
	/// failover and misc sections.
	/// </summary>
	[PublicAPI]
	public sealed class WesLexmarkESFBuilder : WesInstanceBuilder<WesLexmarkESFBuilder>
	{

		/// <inheritdoc/>
		public override string Type => "WesLexmarkESF";

		/// <inheritdoc/>
		public override int WesVersion => 0x3;

		#region Custom

		/// <summary>Authentication settings</summary>
		public GenericAuthV3SectionBuilder Auth { get; set; } = new GenericAuthV3SectionBuilder();

		/// <summary>Settings for accounting and print rights</summary>
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		/// <summary>Settings related to the destination and look-and-feel of the embedded web application</summary>
		public LexmarkESFPodSectionBuilder Pod { get; set; } = new LexmarkESFPodSectionBuilder();

		/// <summary>Settings related to the MFP device</summary>
		public LexmarkESFDeviceSectionBuilder Device { get; set; } = new LexmarkESFDeviceSectionBuilder();

		/// <summary>Things to do when the device is offline</summary>
		public FailoverSectionBuilder Failover { get; set; } = new FailoverSectionBuilder();

		/// <summary>Misc settings</summary>
		public GenericMiscSectionBuilder Misc { get; set; } = new GenericMiscSectionBuilder();


		/// <summary>Customize the auth settings for this instance</summary>
		[ContractAnnotation("authSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigureAuth(Action<GenericAuthV3SectionBuilder> configure)
		{
			var settings = this.Auth;
			configure(settings);
			this.Auth = settings;
			return this;
		}

		/// <summary>Customize the accounting settings for this instance</summary>
		[ContractAnnotation("accountingSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var settings = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(settings);
			this.Accounting = settings;
			return this;
		}

		/// <summary>Replace the accounting settings with a pre-configured instance</summary>
		[ContractAnnotation("accounting: null => halt; => notnull")]
		public WesLexmarkESFBuilder WithAuth(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting, nameof(accounting));
			this.Accounting = accounting;
			return this;
		}

		/// <summary>Customize the POD settings for this instance</summary>
		[ContractAnnotation("podSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigurePod(Action<LexmarkESFPodSectionBuilder> configure)
		{
			var settings = this.Pod ?? new LexmarkESFPodSectionBuilder();
			configure(settings);
			this.Pod = settings;
			return this;
		}

		/// <summary>Replace the POD settings with a pre-configured instance</summary>
		[ContractAnnotation("pod: null => halt; => notnull")]
		public WesLexmarkESFBuilder WithPod(LexmarkESFPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		/// <summary>Customize the DEVICE settings for this instance</summary>
		[ContractAnnotation("deviceSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigureDevice(Action<LexmarkESFDeviceSectionBuilder> configure)
		{
			var settings = this.Device ?? new LexmarkESFDeviceSectionBuilder();
			configure(settings);
			this.Device = settings;
			return this;
		}

		/// <summary>Replace the DEVICE settings with a pre-configured instance</summary>
		[ContractAnnotation("device: null => halt; => notnull")]
		public WesLexmarkESFBuilder WithDevice(LexmarkESFDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		/// <summary>Customize the FAILOVER settings for this instance</summary>
		[ContractAnnotation("failoverSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigureFailover(Action<FailoverSectionBuilder> configure)
		{
			var settings = this.Failover ?? new FailoverSectionBuilder();
			configure(settings);
			this.Failover = settings;
			return this;
		}

		/// <summary>Replace the failover settings with a pre-configured instance</summary>
		[ContractAnnotation("failover: null => halt; => notnull")]
		public WesLexmarkESFBuilder WithFailover(FailoverSectionBuilder failover)
		{
			Contract.NotNull(failover, nameof(failover));
			this.Failover = failover;
			return this;
		}

		/// <summary>Customize the MISC settings for this instance</summary>
		[ContractAnnotation("miscSettings: null => stop")]
		public WesLexmarkESFBuilder ConfigureMisc(Action<GenericMiscSectionBuilder> configure)
		{
			var settings = this.Misc ?? new GenericMiscSectionBuilder();
			configure(settings);
			this.Misc = settings;
			return this;
		}

		/// <summary>Replace the misc settings with a pre-configured instance</summary>
		[ContractAnnotation("misc: null => halt; => notnull")]
		public WesLexmarkESFBuilder WithMisc(GenericMiscSectionBuilder misc)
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
			// Sections are written in this order. Auth, Accounting, Pod and Misc are skipped when
			// null.
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Device.AppendXml(builder);
			this.Failover.AppendXml(builder);
			this.Misc?.AppendXml(builder);
		}
	}

}
