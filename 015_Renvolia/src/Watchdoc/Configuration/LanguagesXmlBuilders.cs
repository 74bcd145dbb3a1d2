/*
 * Builds the per-language spool parser settings: a languages-config wrapper with one section each
 * for PJL, PostScript, PCL5, PCL-XL and EMF. The wrapper starts with all five sections created,
 * writes them in that fixed order, and skips any that has been set to null. Most sections write an
 * XML comment before their element, and some before individual fields, so those comment texts end
 * up in the produced configuration.
 */
using Renvolia;
using Renvolia.Serialization.Xml;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public class LanguagesConfigSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "languages-config";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public LanguagesConfigPJLSectionBuilder PJL { get; set; } = new();

		public LanguagesConfigPostscriptSectionBuilder Postscript { get; set; } = new();

		public LanguagesConfigPCL5SectionBuilder PCL5 { get; set; } = new();

		public LanguagesConfigPCLXLSectionBuilder PCLXL { get; set; } = new();

		public LanguagesConfigEMFSectionBuilder EMF { get; set; } = new();

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Specific configuration for each spool languages...");
			builder.BeginElement(TypeName);
			// Because these calls are null-conditional, assigning null to a section property is
			// how that section is dropped from the output.
			this.PJL?.AppendXml(builder);
			this.Postscript?.AppendXml(builder);
			this.PCL5?.AppendXml(builder);
			this.PCLXL?.AppendXml(builder);
			this.EMF?.AppendXml(builder);
			builder.EndElement(TypeName);
		}

	}

	public class LanguagesConfigPJLSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "pjl";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Both the PJL and PCL-XL sections default profile-for-edit to true.
		/// </summary>
		public bool ProfileForEdit { get; set; } = true;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("PJL parser properties");
			builder.BeginElement(TypeName);
			builder.WriteField("profile-for-edit", this.ProfileForEdit, null);
			builder.EndElement(TypeName);
		}
	}

	public class LanguagesConfigPostscriptSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "postscript";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Fuzzy { get; set; } = true;

		public bool PreviewEnabled { get; set; } = false;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("PostScript parser properties");
			builder.BeginElement(TypeName);
			// The text of this comment, including its note about 'true', is written verbatim into
			// the output ahead of the fuzzy field. The builder itself does nothing with Fuzzy
			// beyond writing it.
			builder.WriteComment("Par défaut ('true'), l'analyseur prend des \"raccourcis\" pour analyser le document, ce qui peut provoquer quelques erreurs de comptages avec certains drivers. Mettre à 'false' pour activer l'émulation totale du PostScript, au détriment des performances. ATTENTION: 'true' n'est pas implémenté dans la version actuelle du composant!");
			builder.WriteField("fuzzy", this.Fuzzy);
			builder.WriteComment("activation de la preview postcript (not yet implemented)");
			builder.WriteField("preview-enabled", this.PreviewEnabled);
			builder.EndElement(TypeName);
		}
	}

	public class LanguagesConfigPCL5SectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "pcl5";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool PreviewEnabled { get; set; } = false;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("PCL5 parser properties");
			builder.BeginElement(TypeName);
			builder.WriteComment("Allow PCL5 preview (EXPERIMENTAL !)");
			builder.WriteField("preview-enabled", this.PreviewEnabled);
			builder.EndElement(TypeName);
		}
	}

	public class LanguagesConfigPCLXLSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "pclxl";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Preview defaults differ by language: on for PCL-XL and EMF, off for PostScript and PCL5.
		/// </summary>
		public bool PreviewEnabled { get; set; } = true;

		/// <summary>
		/// FontDefault is written as given, so an empty or null value reaches WriteField unchanged.
		/// </summary>
		public string FontDefault { get; set; } = "Arial";

		public bool FontReportErrors { get; set; } = false; // Signale les fonts introuvables

		public bool ImageReportErrors { get; set; } = false;

		public bool ProfileForEdit { get; set; } = true;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// PCL-XL writes its five fields in declaration order, with no per-field comments.
			builder.WriteComment("PCL-XL (PCL6) parser properties");
			builder.BeginElement(TypeName);
			builder.WriteField("preview-enabled", this.PreviewEnabled);
			builder.WriteField("font-default", this.FontDefault);
			builder.WriteField("font-report-errors", this.FontReportErrors);
			builder.WriteField("image-report-errors", this.ImageReportErrors);
			builder.WriteField("profile-for-edit", this.ProfileForEdit);
			builder.EndElement(TypeName);
		}
	}

	/// <summary>
	/// EMF is the only section here written without any leading comment.
	/// </summary>
	public class LanguagesConfigEMFSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "emf";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool PreviewEnabled { get; set; } = true;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			builder.WriteField("preview-enabled", this.PreviewEnabled);
			builder.EndElement(TypeName);
		}
	}

}
