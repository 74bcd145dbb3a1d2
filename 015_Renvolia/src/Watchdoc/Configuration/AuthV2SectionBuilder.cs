namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Base pour les sections de configuration des modes d'authentification</summary>
	public abstract class AuthV2SectionBuilder<TBuilder> : IConfigurationBuilder
		where TBuilder : AuthV2SectionBuilder<TBuilder>
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-v2";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Sous-section permettant de contrôler l'utilisation du champ clavier comme moyen d'authentification</summary>
		public GenericAuthKeyboardV2SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV2SectionBuilder();

		/// <summary>Sous-section permettant de contrôler l'utilisation du champ carte comme moyen d'authentification</summary>
		public GenericAuthCardSectionBuilder Card { get; set; } = new GenericAuthCardSectionBuilder();

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Keyboard is written before card, then subclass fields. Either sub-section is omitted
			// when its property is null.
			builder.BeginElement("auth");

			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);

			// used by inherited classes
			this.AppendXmlCore(builder);
			builder.EndElement("auth");
		}

		/// <summary>Assigne la section de configuration <see cref="Keyboard"/> générique</summary>
		public TBuilder WithKeyBoard(GenericAuthKeyboardV2SectionBuilder keyboard)
		{
			// Null is refused here; the sub-sections can only become null through their property
			// setters.
			Contract.NotNull(keyboard);
			this.Keyboard = keyboard;
			return (TBuilder) (object) this;
		}

		/// <summary>Configure la section <see cref="Keyboard"/> générique</summary>
		public TBuilder ConfigureKeyboard(System.Action<GenericAuthKeyboardV2SectionBuilder> configure)
		{
			// Reuses the existing keyboard section, or a new one when null. It is assigned back
			// only after configure returns, so a throwing callback leaves the property unchanged.
			var keyboard = this.Keyboard ?? new GenericAuthKeyboardV2SectionBuilder();
			configure(keyboard);
			this.Keyboard = keyboard;
			return (TBuilder) (object) this;
		}

		/// <summary>Assigne la section de configuration <see cref="Card"/> générique</summary>
		public TBuilder WithCard(GenericAuthCardSectionBuilder card)
		{
			Contract.NotNull(card);
			this.Card = card;
			return (TBuilder) (object) this;
		}

		/// <summary>Configure la section <see cref="Card"/> générique</summary>
		public TBuilder ConfigureCard(System.Action<GenericAuthCardSectionBuilder> configure)
		{
			// Same pattern for the card: settings made earlier are kept and only the callback's
			// changes are added.
			var card = this.Card ?? new GenericAuthCardSectionBuilder();
			configure(card);
			this.Card = card;
			return (TBuilder) (object) this;
		}

		/// <summary>Aggrège les valeurs additionnelles</summary>
		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

	/// <summary>Section de configuration des modes d'authentification V2 générique</summary>
	public sealed class GenericAuthV2SectionBuilder : AuthV2SectionBuilder<GenericAuthV2SectionBuilder>
	{
		protected override void AppendXmlCore(CrystalXmlBuilder builder) { }
	}

}
