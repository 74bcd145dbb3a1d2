namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>Section de configuration de droits d'accès à des fonctions sur copieur</summary>
	/// <remarks>Par défaut, la copie et les numérisations sont autorisées; le fax et l'impression ne le sont pas.</remarks>
	public sealed class AuthRightsSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-rights";
		/// <summary>
		/// Only one key exists for this section, because the key equals the type name.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Active les droit d'accès à la copie</summary>
		public bool Copy { get; set; } = true;
		/// <summary>Active les droit d'accès à la numérisation vers e-mail</summary>
		public bool EmailScan { get; set; } = true;
		/// <summary>Active les droit d'accès aux autres numérisations</summary>
		public bool OtherScan { get; set; } = true;
		/// <summary>Active les droit d'accès au fax</summary>
		public bool Fax { get; set; }
		/// <summary>Active les droit d'accès à l'impression</summary>
		public bool Print { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// All five rights are always written. With the defaults the output is copy, emailscan
			// and otherscan true, and fax and print false.
			builder.BeginElement("rights");

			builder.WriteField("copy", this.Copy);
			builder.WriteField("emailscan", this.EmailScan);
			builder.WriteField("otherscan", this.OtherScan);
			builder.WriteField("fax", this.Fax);
			builder.WriteField("print", this.Print);

			builder.EndElement("rights");
		}
	}

}
