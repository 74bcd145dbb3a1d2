/*
 * Describes a WES instance whose type string is WesSamsingXOA, built from eight sections: auth,
 * accounting, pod, billing code, quota, device, failover and misc. Unlike the Ricoh SOP builder,
 * it writes no root fields of its own. Each section starts as a fresh instance. A With method that
 * rejects null can swap it, or a Configure callback can edit it in place and create it when null.
 * AppendXmlCore appends every non-null section in that fixed order.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesSamsungXOABuilder : WesInstanceBuilder<WesSamsungXOABuilder>
	{

		public override string Type => "WesSamsingXOA";

		#region Anonymous type DeviceConfiguration{}

		#region Config for Sub-Entities...

		/// <summary>Definition for the 'Auth' tab.</summary>
		public SamsungXOAAuthSectionBuilder Auth { get; set; } = new SamsungXOAAuthSectionBuilder();

		/// <summary>Definition for the 'Accounting' tab.</summary>
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		/// <summary>Definition for the 'Pod' tab.</summary>
		public SamsungXOAPodSectionBuilder Pod { get; set; } = new SamsungXOAPodSectionBuilder();

		/// <summary>Definition for the 'Billing Code' tab.</summary>
		public SamsungXOABillingCodeSectionBuilder BillingCode { get; set; } = new SamsungXOABillingCodeSectionBuilder();

		/// <summary>Definition for the 'Quota' tab.</summary>
		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		/// <summary>Definition for the 'Device' tab.</summary>
		public SamsungXOADeviceSectionBuilder Device { get; set; } = new SamsungXOADeviceSectionBuilder();

		/// <summary>Definition for the 'Failover' tab.</summary>
		public FailoverSectionBuilder Failover { get; set; } = new FailoverSectionBuilder();

		/// <summary>Definition for the 'Misc' tab.</summary>
		public SamsungXOAMiscSectionBuilder Misc { get; set; } = new SamsungXOAMiscSectionBuilder();

		#endregion

		#endregion

		/// <summary>
		/// Reuses the current auth section, or a new one if the property was set to null, runs the
		/// callback on it and stores it back. A section shared with another builder through
		/// WithAuth is therefore mutated for both.
		/// </summary>
		public WesSamsungXOABuilder ConfigureAuth(Action<SamsungXOAAuthSectionBuilder> configure)
		{
			var auth = this.Auth ?? new ();
			configure(auth);
			this.Auth = auth;
			return this;
		}

		/// <summary>
		/// Stores the caller's instance itself rather than a copy, so later edits to it still show
		/// up in the output. Contract.NotNull rejects null.
		/// </summary>
		public WesSamsungXOABuilder WithAuth(SamsungXOAAuthSectionBuilder auth)
		{
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		public WesSamsungXOABuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var accounting = this.Accounting ?? new ();
			configure(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesSamsungXOABuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesSamsungXOABuilder ConfigurePod(Action<SamsungXOAPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new ();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		public WesSamsungXOABuilder WithPod(SamsungXOAPodSectionBuilder pod)
		{
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		// Billing Code

		public WesSamsungXOABuilder ConfigureBillingCode(Action<SamsungXOABillingCodeSectionBuilder> configure)
		{
			// The billing code section always writes its enabled attribute, and its fields follow
			// whether or not it is enabled.
			var bc = this.BillingCode ?? new ();
			configure(bc);
			this.BillingCode = bc;
			return this;
		}

		/// <summary>
		/// Uses the same null guard and chaining as the other With methods.
		/// </summary>
		public WesSamsungXOABuilder WithBillingCode(SamsungXOABillingCodeSectionBuilder bc)
		{
			Contract.NotNull(bc);
			this.BillingCode = bc;
			return this;
		}

		// Quota

		public WesSamsungXOABuilder ConfigureQuota(Action<GenericQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new ();
			configure(quota);
			this.Quota = quota;
			return this;
		}

		public WesSamsungXOABuilder WithQuota(GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota);
			this.Quota = quota;
			return this;
		}

		// Device

		public WesSamsungXOABuilder ConfigureDevice(Action<SamsungXOADeviceSectionBuilder> configure)
		{
			// Device holds the login, password and timeouts written inside the base device
			// section.
			var device = this.Device ?? new ();
			configure(device);
			this.Device = device;
			return this;
		}

		public WesSamsungXOABuilder WithDevice(SamsungXOADeviceSectionBuilder device)
		{
			Contract.NotNull(device);
			this.Device = device;
			return this;
		}

		// Failover

		public WesSamsungXOABuilder ConfigureFailover(Action<FailoverSectionBuilder> configure)
		{
			var failover = this.Failover ?? new ();
			configure(failover);
			this.Failover = failover;
			return this;
		}

		public WesSamsungXOABuilder WithFailover(FailoverSectionBuilder failover)
		{
			Contract.NotNull(failover);
			this.Failover = failover;
			return this;
		}

		// Misc

		public WesSamsungXOABuilder ConfigureMisc(Action<SamsungXOAMiscSectionBuilder> configure)
		{
			var misc = this.Misc ?? new ();
			configure(misc);
			this.Misc = misc;
			return this;
		}

		public WesSamsungXOABuilder WithMisc(SamsungXOAMiscSectionBuilder misc)
		{
			Contract.NotNull(misc);
			this.Misc = misc;
			return this;
		}

		/// <summary>
		/// Sections go out in auth, accounting, pod, billing code, quota, device, failover, misc
		/// order, with billing code between pod and quota.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Each call is null-conditional, so a section cleared through its public setter is
			// left out rather than throwing.
			this.Auth?.AppendXml(builder);
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.BillingCode?.AppendXml(builder);
			this.Quota?.AppendXml(builder);
			this.Device?.AppendXml(builder);
			this.Failover?.AppendXml(builder);
			this.Misc?.AppendXml(builder);
		}

	}
}
