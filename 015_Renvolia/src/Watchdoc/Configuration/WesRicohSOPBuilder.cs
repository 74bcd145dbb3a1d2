/*
 * Describes a WES instance of type WesRicohSOP. It has three root values (button colour, custom
 * images path, web API error flag) and seven sections: auth, accounting, pod, quota, device,
 * failover and misc. Every section starts as a fresh instance. With methods swap one in after a
 * Contract.NotNull check, and Configure methods edit the current one in place or create it when it
 * is null. AppendXmlCore writes the three root fields first, then each non-null section in that
 * fixed order, so a section set to null is omitted.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesRicohSOPBuilder : WesInstanceBuilder<WesRicohSOPBuilder>
	{

		public override string Type => "WesRicohSOP";

		#region Anonymous type DeviceConfiguration{}

		#region Root non-generic node

		/// <summary>
		/// Written as button-color, with a preset colour string as its default.
		/// </summary>
		public string ButtonColor { get; set; } = "#FF9015";

		#endregion

		#region Custom Root Entry

		public string CustomImagesPath { get; set; }

		#endregion // Custom

		#region Extras Root Entry

		public bool ShowWebApiError { get; set; }

		#endregion

		#region Config for Sub-Entities...

		/// <summary>Definition for the 'Auth' tab.</summary>
		public RicohSOPAuthSectionBuilder Auth { get; set; } = new RicohSOPAuthSectionBuilder();

		/// <summary>Definition for the 'Accounting' tab.</summary>
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();

		/// <summary>Definition for the 'Pod' tab.</summary>
		public RicohSOPPodSectionBuilder Pod { get; set; } = new RicohSOPPodSectionBuilder();

		/// <summary>Definition for the 'Quota' tab.</summary>
		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		/// <summary>Definition for the 'Device' tab.</summary>
		public RicohSOPDeviceSectionBuilder Device { get; set; } = new RicohSOPDeviceSectionBuilder();

		/// <summary>Definition for the 'Failover' tab.</summary>
		public FailoverSectionBuilder Failover { get; set; } = new FailoverSectionBuilder();

		/// <summary>Definition for the 'Misc' tab.</summary>
		public GenericMiscSectionBuilder Misc { get; set; } = new GenericMiscSectionBuilder();

		#endregion

		#endregion

		/// <summary>
		/// Reuses the current auth section, or a new one when it is null, lets the callback edit
		/// it, stores it back and returns this for chaining. The other Configure methods here
		/// follow the same steps.
		/// </summary>
		public WesRicohSOPBuilder ConfigureAuth(Action<RicohSOPAuthSectionBuilder> configure)
		{
			var auth = this.Auth ?? new ();
			configure(auth);
			this.Auth = auth;
			return this;
		}

		/// <summary>
		/// Swaps in a caller-built auth section, with Contract.NotNull guarding against null. The
		/// public setter is therefore the only way to leave a section empty.
		/// </summary>
		public WesRicohSOPBuilder WithAuth(RicohSOPAuthSectionBuilder auth)
		{
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		public WesRicohSOPBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var accounting = this.Accounting ?? new ();
			configure(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesRicohSOPBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting);
			this.Accounting = accounting;
			return this;
		}

		public WesRicohSOPBuilder ConfigurePod(Action<RicohSOPPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new ();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		public WesRicohSOPBuilder WithPod(RicohSOPPodSectionBuilder pod)
		{
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		// Quota

		public WesRicohSOPBuilder ConfigureQuota(Action<GenericQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new ();
			configure(quota);
			this.Quota = quota;
			return this;
		}

		public WesRicohSOPBuilder WithQuota(GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota);
			this.Quota = quota;
			return this;
		}

		// Device

		public WesRicohSOPBuilder ConfigureDevice(Action<RicohSOPDeviceSectionBuilder> configure)
		{
			// Device holds the connection login, password and timeouts, and is edited in place
			// like the other sections.
			var device = this.Device ?? new ();
			configure(device);
			this.Device = device;
			return this;
		}

		public WesRicohSOPBuilder WithDevice(RicohSOPDeviceSectionBuilder device)
		{
			Contract.NotNull(device);
			this.Device = device;
			return this;
		}

		// Failover

		public WesRicohSOPBuilder ConfigureFailover(Action<FailoverSectionBuilder> configure)
		{
			var failover = this.Failover ?? new ();
			configure(failover);
			this.Failover = failover;
			return this;
		}

		public WesRicohSOPBuilder WithFailover(FailoverSectionBuilder failover)
		{
			Contract.NotNull(failover);
			this.Failover = failover;
			return this;
		}

		// Misc

		public WesRicohSOPBuilder ConfigureMisc(Action<GenericMiscSectionBuilder> configure)
		{
			var misc = this.Misc ?? new ();
			configure(misc);
			this.Misc = misc;
			return this;
		}

		public WesRicohSOPBuilder WithMisc(GenericMiscSectionBuilder misc)
		{
			Contract.NotNull(misc);
			this.Misc = misc;
			return this;
		}

		/// <summary>
		/// Root fields are written ahead of the section elements, and each section then adds its
		/// own element.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("button-color", this.ButtonColor);
			builder.WriteField("customimagespath", this.CustomImagesPath);
			builder.WriteField("show-web-api-error", this.ShowWebApiError);

			// Null-conditional calls let a section cleared through its setter drop out of the
			// output instead of failing.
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
