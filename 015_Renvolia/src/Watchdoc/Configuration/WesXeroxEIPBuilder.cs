/*
 * Builds a WES instance for Xerox EIP devices with wesversion 3. AppendXmlCore first writes the UI
 * version, button colour and custom images path, then the auth, accounting, quota, billing code,
 * pod and device sections in that order. Configure methods edit the current section builder in
 * place and With methods replace it, both returning this for chaining.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;
	using System;

	public sealed class WesXeroxEIPBuilder : WesInstanceBuilder<WesXeroxEIPBuilder>
	{

		public override string Type => "WesXeroxEIP";

		public override int WesVersion => 3;

		/// <summary>
		/// Written by enum name as instance-ui-version.
		/// </summary>
		public WesInstanceUiVersion InstanceUiVersion { get; set; }

		/// <summary>
		/// Written as given, with no check on the colour string's format.
		/// </summary>
		public string ButtonColor { get; set; } = "#FF9015";

		/// <summary>
		/// This is separate from the inherited ImagesPath: it is always written as
		/// customimagespath, even when null, and the base may already have written a
		/// customimagespath field from ImagesPath.
		/// </summary>
		public string CustomImagesPath { get; set; }

		public XeroxEIPAuthSectionBuilder Auth { get; set; } = new XeroxEIPAuthSectionBuilder();

		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		public XeroxEIPPodSectionBuilder Pod { get; set; } = new XeroxEIPPodSectionBuilder();

		public BillingCodeSectionBuilder BillingCode { get; set; } = new BillingCodeSectionBuilder();

		public XeroxEIPDeviceSectionBuilder Device { get; set; } = new XeroxEIPDeviceSectionBuilder();

		public WesXeroxEIPBuilder ConfigureAuth(Action<XeroxEIPAuthSectionBuilder> configure)
		{
			// The existing builder is reused so earlier settings survive; a new one is created
			// only if Auth was set to null.
			var auth = this.Auth ?? new XeroxEIPAuthSectionBuilder();
			configure(auth);
			this.Auth = auth;

			return this;
		}

		public WesXeroxEIPBuilder WithAuth(XeroxEIPAuthSectionBuilder auth)
		{
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		public WesXeroxEIPBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var acct = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(acct);
			this.Accounting = acct;

			return this;
		}

		public WesXeroxEIPBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesXeroxEIPBuilder ConfigureQuota(Action<GenericQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new GenericQuotaSectionBuilder();
			configure(quota);
			this.Quota = quota;

			return this;
		}

		public WesXeroxEIPBuilder WithQuota(GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota);
			this.Quota = quota;
			return this;
		}

		public WesXeroxEIPBuilder ConfigurePod(Action<XeroxEIPPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new XeroxEIPPodSectionBuilder();
			configure(pod);
			this.Pod = pod;

			return this;
		}

		/// <summary>
		/// Accepts null, and a null Pod is then skipped when the XML is written.
		/// </summary>
		public WesXeroxEIPBuilder WithPod(XeroxEIPPodSectionBuilder pod)
		{
			this.Pod = pod;
			return this;
		}

		public WesXeroxEIPBuilder ConfigureBillingCode(Action<BillingCodeSectionBuilder> configure)
		{
			var bc = this.BillingCode ?? new BillingCodeSectionBuilder();
			configure(bc);
			this.BillingCode = bc;

			return this;
		}

		public WesXeroxEIPBuilder WithBillingCode(BillingCodeSectionBuilder billingcode)
		{
			Contract.NotNull(billingcode);
			this.BillingCode = billingcode;
			return this;
		}

		public WesXeroxEIPBuilder ConfigureDevice(Action<XeroxEIPDeviceSectionBuilder> configure)
		{
			var device = this.Device;
			configure(device);
			this.Device = device;

			return this;
		}

		public WesXeroxEIPBuilder WithDevice(XeroxEIPDeviceSectionBuilder device)
		{
			this.Device = device;
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("instance-ui-version", this.InstanceUiVersion.ToString());
			builder.WriteField("button-color", this.ButtonColor);
			builder.WriteField("customimagespath", this.CustomImagesPath);

			// Auth, Accounting and Pod are skipped when null, but Quota, BillingCode and Device
			// are called without a guard, so those three must be non-null by the time the XML is
			// written.
			this.Auth?.AppendXml(builder);

			this.Accounting?.AppendXml(builder);

			this.Quota.AppendXml(builder);

			this.BillingCode.AppendXml(builder);

			this.Pod?.AppendXml(builder);

			this.Device.AppendXml(builder);
		}

	}
}
