namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration Anonymous</summary>
	public abstract class AuthAnonymousSectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthAnonymousSectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-anonymous";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Indique si l'authentification anonymous est activée</summary>
		public bool Enabled { get; set; }

		/// <summary>Label du bouton d'authentification anonyme</summary>
		public string ButtonLabel { get; set; }

		/// <summary>Redirection des jobs de l'utilisateur anonyme</summary>
		public AuthAnonymousRedirect Redirect { get; set; }

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// The element is named "anonymous", not TypeName, and the enabled flag is an attribute
			// rather than a child field.
			builder.BeginElementWithAttribute("anonymous", "enabled", this.Enabled);
			builder.WriteFieldMaybe("buttonlabel", this.ButtonLabel);
			builder.WriteFieldMaybe("redirect", this.Redirect.ToString());
			
			// utilisée par sous-classes
			this.AppendXmlCore(builder);
			
			builder.EndElement("anonymous");
		}

		/// <summary>Configure (ou desactive) le mode anonymous</summary>
		/// <param name="enabled">Nouvelle valeur du mode d'activation</param>
		public TBuilder IsEnabled(bool enabled = true)
		{
			this.Enabled = enabled;
			return (TBuilder) (object) this;
		}

		/// <summary>Configure le texte du bouton d'authentification anonyme</summary>
		public TBuilder WithButtonLabel(string buttonlabel)
		{
			// An empty or null label is refused. Setting a label also switches anonymous login on.
			Contract.NotNullOrEmpty(buttonlabel);
			this.ButtonLabel = buttonlabel;
			this.Enabled = true;
			return (TBuilder) (object) this;
		}

		/// <summary>Configure la redirection des jobs de l'utilisateur anonyme</summary>
		public TBuilder WithRedirect(AuthAnonymousRedirect redirect)
		{
			// Setting a redirect switches anonymous login on as well. A later IsEnabled(false)
			// turns it off but keeps the label and redirect.
			this.Redirect = redirect;
			this.Enabled = true;
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

	/// <summary>Section de configuration Auth Anonymous générique</summary>
	public sealed class GenericAuthAnonymousSectionBuilder : AuthAnonymousSectionBuilder<GenericAuthAnonymousSectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

}
