/*
 * Builds the configuration of a Sharp OSA WES instance: instance type, UI version, button color
 * and an optional image path, plus seven section builders that each write their own XML. Every
 * section is created by default. Configure methods edit a section in place, recreating it if it is
 * null, and With methods swap in a replacement that must not be null. AppendXmlCore writes the
 * scalar fields first and then each section that is not null, in a fixed order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesSharpOSABuilder : WesInstanceBuilder<WesSharpOSABuilder>
	{
		public WesSharpInstanceType InstanceType { get; set; }

		public WesInstanceUiVersion InstanceUiVersion { get; set; }

		/// <summary>
		/// Reported as version 4 for this instance type; the property has no setter, so callers
		/// cannot change it.
		/// </summary>
		public override int WesVersion { get; } = 4;

		/// <summary>
		/// The default button color in hexadecimal RGB notation, written as the button-color field.
		/// </summary>
		public string ButtonsColor { get; set; } = "#FF9015";

		/// <summary>
		/// Only written when InstanceUiVersion is V3; for any other UI version it is ignored.
		/// </summary>
		public string CustomImagesPath { get; set; }

		public SharpOSAAuthSectionBuilder Auth { get; set; } = new SharpOSAAuthSectionBuilder();

		public SharpOSAAccountingSectionBuilder Accounting { get; set; } = new SharpOSAAccountingSectionBuilder();

		public SharpOSAPodSectionBuilder Pod { get; set; } = new SharpOSAPodSectionBuilder();

		public GenericQuotaSectionBuilder Quota { get; set; } = new GenericQuotaSectionBuilder();

		public SharpOSADeviceSectionBuilder Device { get; set; } = new SharpOSADeviceSectionBuilder();

		public SharpOSAFailoverSectionBuilder Failover { get; set; } = new SharpOSAFailoverSectionBuilder();

		public SharpOSAMiscSectionBuilder Misc { get; set; } = new SharpOSAMiscSectionBuilder();

		public override string Type => "WesSharpOSA";

		[PublicAPI]
		public WesSharpOSABuilder ConfigureAuth([Required] Action<SharpOSAAuthSectionBuilder> configure)
		{
			// Reusing the current section keeps settings made earlier; the fallback only runs if
			// Auth was set to null through the property.
			var auth = this.Auth ?? new SharpOSAAuthSectionBuilder();
			configure(auth);
			this.Auth = auth;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithAuth([Required] SharpOSAAuthSectionBuilder auth)
		{
			// Null is rejected here, so a section assigned this way is not skipped by the
			// null-conditional calls in AppendXmlCore.
			Contract.NotNull(auth);
			this.Auth = auth;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder ConfigureAccounting([Required] Action<SharpOSAAccountingSectionBuilder> configure)
		{
			var accounting = this.Accounting ?? new SharpOSAAccountingSectionBuilder();
			configure(accounting);
			this.Accounting = accounting;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithAccounting([Required] SharpOSAAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting);
			this.Accounting = accounting;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder ConfigurePod([Required] Action<SharpOSAPodSectionBuilder> configure)
		{
			var pod = this.Pod ?? new SharpOSAPodSectionBuilder();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithPod([Required] SharpOSAPodSectionBuilder pod)
		{
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder ConfigureQuotas([Required] Action<GenericQuotaSectionBuilder> configure)
		{
			var quota = this.Quota ?? new GenericQuotaSectionBuilder();
			configure(quota);
			this.Quota = quota;
			return this;
		}

		/// <summary>
		/// This overload shares the name WithPod but takes a quota section and replaces Quota, not
		/// Pod; overload resolution picks it by argument type.
		/// </summary>
		[PublicAPI]
		public WesSharpOSABuilder WithPod([Required] GenericQuotaSectionBuilder quota)
		{
			Contract.NotNull(quota);
			this.Quota = quota;
			return this;
		}


		[PublicAPI]
		public WesSharpOSABuilder ConfigureDevice([Required] Action<SharpOSADeviceSectionBuilder> configure)
		{
			var device = this.Device ?? new SharpOSADeviceSectionBuilder();
			configure(device);
			this.Device = device;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithDevice([Required] SharpOSADeviceSectionBuilder device)
		{
			Contract.NotNull(device);
			this.Device = device;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder ConfigureFailover([Required] Action<SharpOSAFailoverSectionBuilder> configure)
		{
			var failover = this.Failover ?? new SharpOSAFailoverSectionBuilder();
			configure(failover);
			this.Failover = failover;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithFailover([Required] SharpOSAFailoverSectionBuilder failover)
		{
			Contract.NotNull(failover);
			this.Failover = failover;
			return this;
		}


		[PublicAPI]
		public WesSharpOSABuilder ConfigureMisc([Required] Action<SharpOSAMiscSectionBuilder> configure)
		{
			var misc = this.Misc ?? new SharpOSAMiscSectionBuilder();
			configure(misc);
			this.Misc = misc;
			return this;
		}

		[PublicAPI]
		public WesSharpOSABuilder WithMisc([Required] SharpOSAMiscSectionBuilder misc)
		{
			Contract.NotNull(misc);
			this.Misc = misc;
			return this;
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The enum values are written through ToString, so each field holds the member name
			// rather than its number.
			builder.WriteFieldRequired("instance-type", InstanceType.ToString());
			builder.WriteFieldRequired("instance-ui-version", InstanceUiVersion.ToString());
			builder.WriteFieldRequired("button-color", ButtonsColor);
			// For example, with InstanceUiVersion set to V3 and CustomImagesPath set, a
			// customimagespath field follows button-color; with any other version the field is
			// left out.
			builder.WriteFieldWhen(InstanceUiVersion == WesInstanceUiVersion.V3, "customimagespath", CustomImagesPath);

			// Sections follow in this order, and any section set to null through its property is
			// skipped without error.
			Auth?.AppendXml(builder);
			Accounting?.AppendXml(builder);
			Pod?.AppendXml(builder);
			Quota?.AppendXml(builder);
			Device?.AppendXml(builder);
			Failover?.AppendXml(builder);
			Misc?.AppendXml(builder);
		}
	}
}
