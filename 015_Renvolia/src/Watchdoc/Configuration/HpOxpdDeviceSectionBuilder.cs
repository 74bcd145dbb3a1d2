/*
 * Assembles the device section of an instance: the screen resolution, an ssl block, then the
 * nested SOAP and locking sections, in that order, each written by its own builder. Both nested
 * builders start populated, and a null one is skipped when writing. The Configure methods recreate
 * a missing builder before invoking the callback.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class HpOXPDDeviceSectionBuilder : DeviceSectionBuilder<HpOXPDDeviceSectionBuilder>
	{
		public HpOXPDScreenResolution ScreenResolution { get; set; } = HpOXPDScreenResolution.AutoDetect;
		/// <summary>À titre informatif / non utilisé.</summary>
		public bool SecureHttp { get; set; } = false;

		public HpOXPDDeviceSoapSectionBuilder Soap { get; set; } = new HpOXPDDeviceSoapSectionBuilder();
		/// <summary>
		/// Locking may be set to null to leave the locking section out entirely.
		/// </summary>
		public HpOXPDDeviceLockingSectionBuilder? Locking { get; set; } = new HpOXPDDeviceLockingSectionBuilder();

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{

			// The implicit string conversion turns a null ScreenResolution into the AutoDetect
			// value.
			builder.WriteField("screen-resolution", (string)this.ScreenResolution);

			// web-ui is the only child written inside the ssl element.
			builder.BeginElement("ssl");
			builder.WriteField("web-ui", this.SecureHttp);
			builder.EndElement("ssl");

			this.Soap?.AppendXml(builder);
			this.Locking?.AppendXml(builder);
		}

		public HpOXPDDeviceSectionBuilder WithSoap(HpOXPDDeviceSoapSectionBuilder soap)
		{
			Contract.NotNull(soap, nameof(soap));
			this.Soap = soap;
			return this;
		}

		public HpOXPDDeviceSectionBuilder ConfigureSoap(Action<HpOXPDDeviceSoapSectionBuilder> configure)
		{
			var builder = this.Soap ?? new HpOXPDDeviceSoapSectionBuilder();
			configure(builder);
			this.Soap = builder;
			return this;
		}

		public HpOXPDDeviceSectionBuilder WithLocking(HpOXPDDeviceLockingSectionBuilder locking)
		{
			Contract.NotNull(locking, nameof(locking));
			this.Locking = locking;
			return this;
		}

		public HpOXPDDeviceSectionBuilder ConfigureLocking(Action<HpOXPDDeviceLockingSectionBuilder> configure)
		{
			var builder = this.Locking ?? new HpOXPDDeviceLockingSectionBuilder();
			configure(builder);
			this.Locking = builder;
			return this;
		}
	}
}
