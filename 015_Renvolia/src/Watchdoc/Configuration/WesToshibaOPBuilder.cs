/*
 * Builds a WES instance for Toshiba OP devices with wesversion 3. After the base writes the common
 * instance fields, AppendXmlCore appends the auth, accounting, pod, quota and device sections in
 * that fixed order and skips any that is null. Each section has a Configure method that edits the
 * current builder in place and a With method that replaces it after a null check; both return this
 * for chaining.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using System;

	public sealed class WesToshibaOPBuilder : WesInstanceBuilder<WesToshibaOPBuilder>
	{
		public override string Type => "WesToshibaOP";

		/// <summary>
		/// Any positive value makes the base write the wesversion attribute.
		/// </summary>
		public override int WesVersion => 3;

		public GenericAuthV3SectionBuilder Auth { get; set; } = new GenericAuthV3SectionBuilder();

		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		public ToshibaOPPodSectionBuilder Pod { get; set; } = new ToshibaOPPodSectionBuilder();

		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		public ToshibaOPDeviceSectionBuilder Device { get; set; } = new ToshibaOPDeviceSectionBuilder();

		public WesToshibaOPBuilder ConfigureAuth(Action<GenericAuthV3SectionBuilder> configure)
		{
			var auth = this.Auth;
			configure(auth);
			this.Auth = auth;

			return this;
		}

		public WesToshibaOPBuilder WithAuth(GenericAuthV3SectionBuilder auth)
		{
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		public WesToshibaOPBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			// The existing accounting builder is reused so earlier settings survive; a new one is
			// made only when Accounting was set to null.
			var acct = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(acct);
			this.Accounting = acct;

			return this;
		}

		public WesToshibaOPBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesToshibaOPBuilder ConfigurePod(Action<ToshibaOPPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new ToshibaOPPodSectionBuilder();
			configure(pod);
			this.Pod = pod;

			return this;
		}

		public WesToshibaOPBuilder WithPod(ToshibaOPPodSectionBuilder pod)
		{
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		public WesToshibaOPBuilder ConfigureQuotas(Action<GenericQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new GenericQuotaSectionBuilder();
			configure(quota);
			this.Quota = quota;

			return this;
		}

		/// <summary>
		/// This overload takes a quota builder and replaces Quota, not Pod; overload resolution
		/// picks it by the argument type.
		/// </summary>
		public WesToshibaOPBuilder WithPod(GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota, "Quota");
			this.Quota = quota;
			return this;
		}

		public WesToshibaOPBuilder ConfigureDevice(Action<ToshibaOPDeviceSectionBuilder> configure)
		{
			// Same reuse rule as the other Configure methods: the current device builder is kept,
			// and a fresh one is used only if Device is null.
			var device = this.Device ?? new ToshibaOPDeviceSectionBuilder();
			configure(device);
			this.Device = device;

			return this;
		}

		public WesToshibaOPBuilder WithDevice(ToshibaOPDeviceSectionBuilder device)
		{
			Contract.NotNull(device);
			this.Device = device;
			return this;
		}

		protected override void AppendXmlCore(Serialization.Xml.CrystalXmlBuilder builder)
		{
			// The order of these calls is the order of the sections in the output XML.
			this.Auth?.AppendXml(builder);
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Quota?.AppendXml(builder);
			this.Device?.AppendXml(builder);
		}

	}

}
