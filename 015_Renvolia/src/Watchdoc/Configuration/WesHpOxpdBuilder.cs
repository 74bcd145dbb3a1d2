/*
 * Instance builder of type WesHPOXPD, made only of four section builders (authentication,
 * accounting, pod and device). All are created at construction and written in that order, with no
 * instance-level fields of its own. Each section has a With method that rejects null. Each also
 * has a Configure method that runs a callback on the current builder and stores it back, returning
 * this for chaining.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesHpOXPDBuilder : WesInstanceBuilder<WesHpOXPDBuilder>
	{
		/// <summary>
		/// Reported as the instance Type, for example in ToString.
		/// </summary>
		public override string Type => "WesHPOXPD";

		public GenericAuthV3SectionBuilder Auth { get; set; } = new GenericAuthV3SectionBuilder();
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();
		public HpOXPDPodSectionBuilder Pod { get; set; } = new HpOXPDPodSectionBuilder();
		public HpOXPDDeviceSectionBuilder Device { get; set; } = new HpOXPDDeviceSectionBuilder();

		public WesHpOXPDBuilder WithAuth(GenericAuthV3SectionBuilder auth)
		{
			Contract.NotNull(auth, nameof(auth));
			this.Auth = auth;
			return this;
		}

		public WesHpOXPDBuilder ConfigureAuth(Action<GenericAuthV3SectionBuilder> configure)
		{
			// The callback receives the current Auth as is.
			var builder = this.Auth;
			configure(builder);
			this.Auth = builder;
			return this;
		}

		public WesHpOXPDBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting, nameof(accounting));
			this.Accounting = accounting;
			return this;
		}

		public WesHpOXPDBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			// A null Accounting is replaced by a new builder before the callback runs.
			var builder = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(builder);
			this.Accounting = builder;
			return this;
		}

		public WesHpOXPDBuilder WithPod(HpOXPDPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		public WesHpOXPDBuilder ConfigurePod(Action<HpOXPDPodSectionBuilder> configure)
		{
			var builder = this.Pod ?? new HpOXPDPodSectionBuilder();
			configure(builder);
			this.Pod = builder;
			return this;
		}

		public WesHpOXPDBuilder WithDevice(HpOXPDDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		public WesHpOXPDBuilder ConfigureDevice(Action<HpOXPDDeviceSectionBuilder> configure)
		{
			var builder = this.Device ?? new HpOXPDDeviceSectionBuilder();
			configure(builder);
			this.Device = builder;
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Sections set to null are skipped, and the rest are written in the order auth,
			// accounting, pod, device.
			this.Auth?.AppendXml(builder);
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Device?.AppendXml(builder);
		}
	}
}
