namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Section de configuration des Options de Pod EipXerox dans Watchdoc</summary>
	public sealed class XeroxEIPPodSectionBuilder : PodSectionBuilder<XeroxEIPPodSectionBuilder>
	{

		/// <summary>Message du raccourci de la fonction d'impression dans l'interface du copieur</summary>
		public string ShortcutLabel { get; set; }

		/// <summary>Description renvoyée au raccourci</summary>
		public string ShortcutDesc { get; set; }

		/// <summary>Active la page de visualisation des documents d'un compte utilisateur depuis l'interface du copieur</summary>
		public bool DetailsPage { get; set; } = true;

		/// <summary>Logo personnalisé</summary>
		public bool CustomLogo { get; set; }

		/// <summary>Options liées à la fonction d'Édition des Spools</summary>
		public PodEditSpoolSectionBuilder SpoolEdition { get; set; } = new PodEditSpoolSectionBuilder();

		/// <summary>Permet de remplacer la précision du modèle</summary>
		public bool OverridePrecision { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("shortcut-label", this.ShortcutLabel);
			builder.WriteField("shortcut-desc", this.ShortcutDesc);

			builder.WriteField("details-page", this.DetailsPage);

			builder.WriteField("customlogo", this.CustomLogo);
			builder.WriteField("override-precision", this.OverridePrecision);

			this.SpoolEdition?.AppendXml(builder);
		}

		/// <summary>Configures l'option <see cref="SpoolEdition"/></summary>
		public XeroxEIPPodSectionBuilder ConfigureSpoolEdition(System.Action<PodEditSpoolSectionBuilder> configure)
		{
			// Reuses the existing section, or a new one when null. It is assigned back only after
			// configure has run.
			var section = this.SpoolEdition ?? new PodEditSpoolSectionBuilder();
			configure(section);
			this.SpoolEdition = section;
			return this;
		}

		/// <summary>Assigne l'option <see cref="SpoolEdition"/></summary>
		public XeroxEIPPodSectionBuilder WithSpoolEdition(PodEditSpoolSectionBuilder spoolEdition)
		{
			// Null is refused here; SpoolEdition can still be set to null through the property.
			Contract.NotNull(spoolEdition);
			this.SpoolEdition = spoolEdition;
			return this;
		}

	}

}
