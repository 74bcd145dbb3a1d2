/*
 * Adds Ricoh SOP pod options to the base pod section: device user lookup, precision override, a
 * pull-print timeout defaulting to 30, and a custom-spooler flag. A nested spool-edition section
 * is written after these fields. That section is swapped through WithSpoolEdition or edited
 * through ConfigureSpoolEdition.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohSOPPodSectionBuilder : PodSectionBuilder<RicohSOPPodSectionBuilder>
	{
		public bool GetUserFromDevice { get; set; }
		public bool OverridePrecision { get; set; }

		public int PullPrintTimeout { get; set; } = 30;

		public bool EnableCustomSpooler { get; set; }

		public PodEditSpoolSectionBuilder SpoolEdition { get; set; } = new PodEditSpoolSectionBuilder();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("get-user-from-device", this.GetUserFromDevice);
			builder.WriteField("override-precision", this.OverridePrecision);
			builder.WriteField("pullprint-timeout", this.PullPrintTimeout);
			builder.WriteField("enablecustomspooler", this.EnableCustomSpooler);
			// A spool-edition section set to null is skipped. ConfigureSpoolEdition re-creates it
			// when the callback runs.
			this.SpoolEdition?.AppendXml(builder);
		}

		public RicohSOPPodSectionBuilder WithSpoolEdition(PodEditSpoolSectionBuilder spoolEdition)
		{
			Contract.NotNull(spoolEdition);
			this.SpoolEdition = spoolEdition;
			return this;
		}

		public RicohSOPPodSectionBuilder ConfigureSpoolEdition(Action<PodEditSpoolSectionBuilder> configure)
		{
			var spoolEdition = this.SpoolEdition ?? new PodEditSpoolSectionBuilder();
			configure(spoolEdition);
			this.SpoolEdition = spoolEdition;
			return this;
		}
	}

}
