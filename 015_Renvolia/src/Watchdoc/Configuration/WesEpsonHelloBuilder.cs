/*
 * Instance builder of type WesEpsonHello. It holds its own UI settings plus four section builders
 * (authentication, accounting, pod and device), each created at construction. AppendXmlCore writes
 * the instance fields first, then asks each non-null section to append its XML in that fixed
 * order. Each section has a With method that replaces the builder and rejects null. Each also has
 * a Configure method that passes the current builder, or a new one if the property is null, to a
 * callback and stores it back, so calls can be chained.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class WesEpsonHelloBuilder : WesInstanceBuilder<WesEpsonHelloBuilder>
	{
		/// <summary>
		/// This string is the Type reported to the base class, and it also appears in ToString and
		/// in the debugger display.
		/// </summary>
		public override string Type => "WesEpsonHello";

		/// <inheritdoc />
		public override int WesVersion { get; } = 4;

		/// <summary>Selects the list of buttons below the header.</summary>
		public WesInstanceUiVersion InstanceUiVersion { get; set; }

		/// <summary>Allows to change the color of the menu button.</summary>
		public string? ButtonColor { get; set; } = "#FF9015";

		/// <summary>Path to the folder containing Logo, Background, Welcome.</summary>
		public string? CustomImagesPath { get; set; }

		public GenericAuthV3SectionBuilder Auth { get; set; } = new GenericAuthV3SectionBuilder();
		public GenericAccountingSectionBuilder Accounting { get; set; } = new GenericAccountingSectionBuilder();
		public EpsonHelloPodSectionBuilder Pod { get; set; } = new EpsonHelloPodSectionBuilder();
		public EpsonHelloDeviceSectionBuilder Device { get; set; } = new EpsonHelloDeviceSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The enum is written by name through ToString.
			builder.WriteField("instance-ui-version", this.InstanceUiVersion.ToString());
			builder.WriteField("button-color", this.ButtonColor);
			builder.WriteField("customimagespath", this.CustomImagesPath);
			// A section set to null is left out of the XML.
			this.Auth?.AppendXml(builder);
			this.Accounting?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Device?.AppendXml(builder);
		}

		public WesEpsonHelloBuilder WithAuth(GenericAuthV3SectionBuilder auth)
		{
			Contract.NotNull(auth, nameof(auth));
			this.Auth = auth;
			return this;
		}

		public WesEpsonHelloBuilder ConfigureAuth(Action<GenericAuthV3SectionBuilder> configure)
		{
			var builder = this.Auth ?? new GenericAuthV3SectionBuilder();
			configure(builder);
			this.Auth = builder;
			return this;
		}

		public WesEpsonHelloBuilder WithAccounting(GenericAccountingSectionBuilder accounting)
		{
			Contract.NotNull(accounting, nameof(accounting));
			this.Accounting = accounting;
			return this;
		}

		public WesEpsonHelloBuilder ConfigureAccounting(Action<GenericAccountingSectionBuilder> configure)
		{
			var builder = this.Accounting ?? new GenericAccountingSectionBuilder();
			configure(builder);
			this.Accounting = builder;
			return this;
		}

		public WesEpsonHelloBuilder WithPod(EpsonHelloPodSectionBuilder pod)
		{
			Contract.NotNull(pod, nameof(pod));
			this.Pod = pod;
			return this;
		}

		public WesEpsonHelloBuilder ConfigurePod(Action<EpsonHelloPodSectionBuilder> configure)
		{
			// If Pod was set to null, the callback receives a new builder, which then replaces the
			// null.
			var builder = this.Pod ?? new EpsonHelloPodSectionBuilder();
			configure(builder);
			this.Pod = builder;
			return this;
		}

		public WesEpsonHelloBuilder WithDevice(EpsonHelloDeviceSectionBuilder device)
		{
			Contract.NotNull(device, nameof(device));
			this.Device = device;
			return this;
		}

		public WesEpsonHelloBuilder ConfigureDevice(Action<EpsonHelloDeviceSectionBuilder> configure)
		{
			var builder = this.Device ?? new EpsonHelloDeviceSectionBuilder();
			configure(builder);
			this.Device = builder;
			return this;
		}
	}
}
