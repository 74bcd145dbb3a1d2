namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using Renvolia.Diagnostics.Contracts;

	using Renvolia.Serialization.Xml;

	/// <summary>Xml settings for Device section of COPIER devices of Canon MEAP connector instance</summary>
	public sealed class CanonMEAPDeviceSectionBuilder : DeviceSectionBuilder<CanonMEAPDeviceSectionBuilder>
	{
		/// <summary>Administrator login. Default: "7654321".</summary>
		public string Login { get; set; } = "7654321";

		/// <summary>Administrator password. Default: "7654321".</summary>
		public string Password { get; set; } = "7654321";

		/// <summary>Time In second after which to disconnect from server if no requetes are sent</summary>
		public int ConnectionTimeout { get; set; } = 60;

		/// <summary>Time in second before stopping to wait for server response</summary>
		public int SocketTimeout { get; set; } = 60;

		public DeviceConnectionMode ConnectionMode { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("login", this.Login);
			// The password field carries type="password".
			builder.WriteFieldWithAttribute("password", "type", "password", this.Password);
			builder.WriteField("connectiontimeout", this.ConnectionTimeout);
			builder.WriteField("sockettimeout", this.SocketTimeout);
			// The enum name is written.
			builder.WriteField("connectionmode", this.ConnectionMode.ToString());
		}

		/// <summary>Administrative login and password for the device and its embedded webserver.
		/// Default: "7654321" / "7654321".</summary>
		public CanonMEAPDeviceSectionBuilder WithLoginPwd(string login, string password)
		{
			this.Login = login;
			this.Password = password;
			return this;
		}

		/// <summary>
		/// Both values are in seconds and are stored without any range check.
		/// </summary>
		public CanonMEAPDeviceSectionBuilder WithTimeouts(int connectionTimeout, int socketTimeout)
		{
			this.ConnectionTimeout = connectionTimeout;
			this.SocketTimeout = socketTimeout;
			return this;
		}

	}

	/// <summary>Xml settings for Pod section of COPIER devices of Canon MEAP connector instance</summary>
	public sealed class CanonMEAPPodSectionBuilder : PodSectionBuilder<CanonMEAPPodSectionBuilder>
	{
		/// <summary>Time maximum retention of a job on the device without interaction. Default: 30.</summary>
		public int PullPrintTimeout { get; set; } = 30;

		/// <summary>Alternative destination for a job sent by Watchdoc when pull-printing is configured on the server.
		/// Default: AlwaysPrint.</summary>
		public PodRedirect Redirect { get; set; }

		/// <summary>Refresh the machine time zone at windows connection echeck
		/// Default: false</summary>
		public bool OverridePrecision { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("pullprint-timeout", this.PullPrintTimeout);
			// The enum name is written.
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.WriteField("override-precision", this.OverridePrecision);
		}

	}

	/// <summary>Connector of Watchdoc to the devices of Canon MEAP family (General Part of configuration)</summary>
	public sealed class WesCanonMEAPBuilder : WesInstanceBuilder<WesCanonMEAPBuilder>
	{
		public override string Type => "WesCanonMEAP";

		#region Sections...

		/// <summary>Xml settings for Device section of the connector designed to work with COPIER devices of Canon MEAP connector instance</summary>
		public CanonMEAPDeviceSectionBuilder Device { get; set; } = new CanonMEAPDeviceSectionBuilder();

		public WesCanonMEAPBuilder ConfigureDevice(Action<CanonMEAPDeviceSectionBuilder> configure)
		{
			// Sanity check
			var device = this.Device ?? new CanonMEAPDeviceSectionBuilder();
			configure(device);
			this.Device = device;
			return this;
		}

		public WesCanonMEAPBuilder WithDevice(CanonMEAPDeviceSectionBuilder device)
		{
			Contract.NotNull(device);
			this.Device = device;
			return this;
		}

		public GenericAuthV2SectionBuilder Auth { get; set; } = new GenericAuthV2SectionBuilder();

		public WesCanonMEAPBuilder ConfigureAuth(Action<GenericAuthV2SectionBuilder> configure)
		{
			// Sanity check
			var auth = this.Auth ?? new GenericAuthV2SectionBuilder();
			configure(auth);
			this.Auth = auth;

			return this;
		}

		public WesCanonMEAPBuilder WithAuth(GenericAuthV2SectionBuilder auth)
		{
			// Sanity check
			Contract.NotNull(auth);
			this.Auth = auth;

			return this;
		}

		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		public WesCanonMEAPBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			// Sanity check
			var accounting = this.Accounting ?? new GenericAccountingSectionBuilder();
			// Enabled is set before the callback, so the callback can still turn accounting off.
			accounting.Enabled = true;
			configure(accounting);
			this.Accounting = accounting;

			return this;
		}

		public WesCanonMEAPBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			// Sanity check
			Contract.NotNull(accounting);
			this.Accounting = accounting;

			return this;
		}

		/// <summary>Jobs Configuration</summary>
		public CanonMEAPPodSectionBuilder Pod { get; set; } = new CanonMEAPPodSectionBuilder();

		public WesCanonMEAPBuilder ConfigurePod(Action<CanonMEAPPodSectionBuilder> configure)
		{
			// Sanity check
			var pod = this.Pod ?? new CanonMEAPPodSectionBuilder();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		public WesCanonMEAPBuilder WithPod(CanonMEAPPodSectionBuilder pod)
		{
			// Sanity check
			Contract.NotNull(pod);
			this.Pod = pod;

			return this;
		}

		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		public WesCanonMEAPBuilder ConfigureQuota(Action<GenericQuotaSectionBuilder> configure)
		{
			// Sanity check
			var quota = this.Quota ?? new GenericQuotaSectionBuilder();
			// Enabled is set before the callback, so the callback can still turn the quota off.
			quota.Enabled = true;
			configure(quota);
			this.Quota = quota;

			return this;
		}

		public WesCanonMEAPBuilder WithQuota(GenericQuotaSectionBuilder quota)
		{
			// Sanity check
			Contract.NotNull(quota);
			this.Quota = quota;

			return this;
		}

		/// <summary>Failover management</summary>
		public FailoverSectionBuilder Failover { get; set; } = new FailoverSectionBuilder();

		public WesCanonMEAPBuilder ConfigureFailover(Action<FailoverSectionBuilder> configure)
		{
			// The current instance is passed as-is; if Failover was set to null, the callback
			// receives null.
			configure(this.Failover);
			return this;
		}

		public WesCanonMEAPBuilder WithFailover(FailoverSectionBuilder failover)
		{
			// Sanity check
			Contract.NotNull(failover);
			this.Failover = failover;
			return this;
		}

		/// <summary>Miscellaneous settings</summary>
		public GenericMiscSectionBuilder Misc { get; set; } = new GenericMiscSectionBuilder();

		public WesCanonMEAPBuilder ConfigureMisc(Action<GenericMiscSectionBuilder> configure)
		{
			// The current instance is passed as-is; if Misc was set to null, the callback receives
			// null.
			configure(this.Misc);
			return this;
		}

		public WesCanonMEAPBuilder WithMisc(GenericMiscSectionBuilder misc)
		{
			// Sanity check
			Contract.NotNull(misc);
			this.Misc = misc;
			return this;
		}

		#endregion

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The sections are written in this fixed order. Null sections are skipped.
			this.Auth?.AppendXml(builder);
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Quota?.AppendXml(builder);
			this.Device?.AppendXml(builder);
			this.Failover?.AppendXml(builder);
			this.Misc?.AppendXml(builder);
		}

	}

}
