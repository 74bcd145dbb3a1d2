using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Pod section for the Epson instance: screen mode, accounting precision, images path, device
	/// connection and the spool edit subsection.
	/// </summary>
	public sealed class EpsonHelloPodSectionBuilder : PodSectionBuilder<EpsonHelloPodSectionBuilder>
	{
		/// <summary>Device UI screen display mode.</summary>
		public EpsonHelloPodRedirect Redirect { get; set; }

		/// <summary>Forcing the precision to 1 minute, 1 page and 1 Kb when computing accounting data.</summary>
		public bool OverridePrecision { get; set; }

		/// <summary>Path to the folder containing Logo, Background, Welcome.</summary>
		public string? CustomImagesPath { get; set; }

		/// <summary>Port http du device ( 80 / 8080 )</summary>
		public int? Port { get; set; }

		/// <summary>Utilisation du https pour communiquer avec le device</summary>
		public bool? SSL { get; set; }

		/// <summary>Subsection Edit spool</summary>
		public PodEditSpoolSectionBuilder? SpoolEdition { get; set; } = new PodEditSpoolSectionBuilder();

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// Redirect is written by its enum member name, so renaming a member changes the value
			// written.
			builder.WriteField("redirect", this.Redirect.ToString());
			builder.WriteField("override-precision", this.OverridePrecision);
			builder.WriteField("customimagespath", this.CustomImagesPath);

			// The device element is always written, and it is empty when neither Port nor SSL is
			// set. Each child appears only when its nullable has a value.
			builder.BeginElement("device");
			if (this.Port != null) builder.WriteField("port", this.Port.Value);
			if (this.SSL != null) builder.WriteField("ssl", this.SSL.Value);
			builder.EndElement("device");

			// Setting SpoolEdition to null drops the subsection. ConfigureSpoolEdition creates a
			// fresh one again.
			this.SpoolEdition?.AppendXml(builder);
		}

		public EpsonHelloPodSectionBuilder WithSpoolEdition(PodEditSpoolSectionBuilder spoolEdition)
		{
			Contract.NotNull(spoolEdition, nameof(spoolEdition));
			this.SpoolEdition = spoolEdition;
			return this;
		}

		public EpsonHelloPodSectionBuilder ConfigureSpoolEdition(Action<PodEditSpoolSectionBuilder> configure)
		{
			var builder = this.SpoolEdition ?? new PodEditSpoolSectionBuilder();
			configure(builder);
			this.SpoolEdition = builder;
			return this;
		}

	}
}
