namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Section de configuration des modes d'authentification V3</summary>
	public sealed class GenericAuthV3SectionBuilder : IConfigurationBuilder
	{
		/// <summary>Nom de la section XML</summary>
		public const string TypeName = "auth-v3";
		/// <summary>
		/// The key equals the type name "auth-v3". The element written, however, is "auth", the
		/// same name the V2 section uses.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>Sous-section permettant de contrôler l'utilisation du champ clavier comme moyen d'authentification</summary>
		public GenericAuthKeyboardV3SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV3SectionBuilder();

		/// <summary>Sous-section permettant de contrôler l'utilisation du champ carte comme moyen d'authentification</summary>
		public GenericAuthCardV3SectionBuilder Card { get; set; } = new GenericAuthCardV3SectionBuilder();
		
		/// <summary>Sous-section permettant de contrôler l'utilisation de l'authentification anonyme</summary>
		public GenericAuthAnonymousSectionBuilder Anonymous { get; set; } = new GenericAuthAnonymousSectionBuilder();

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Order is keyboard, card, anonymous; any of them is omitted when null. This sealed
			// class has no subclass hook.
			builder.BeginElement("auth");

			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);
			this.Anonymous?.AppendXml(builder);

			builder.EndElement("auth");
		}

		/// <summary>Assigne la section de configuration <see cref="Keyboard"/> générique</summary>
		public GenericAuthV3SectionBuilder WithKeyBoard(GenericAuthKeyboardV3SectionBuilder keyboard)
		{
			// Null is refused; the WithX methods replace the whole sub-section, discarding
			// anything configured on the previous one.
			Contract.NotNull(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		/// <summary>Configure la section <see cref="Keyboard"/> générique</summary>
		public GenericAuthV3SectionBuilder ConfigureKeyboard(System.Action<GenericAuthKeyboardV3SectionBuilder> configure)
		{
			// Reuses the current sub-section, or a new one when null. It is assigned only after
			// configure has run; the card and anonymous variants below work the same way.
			var keyboard = this.Keyboard ?? new GenericAuthKeyboardV3SectionBuilder();
			configure(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		/// <summary>Assigne la section de configuration <see cref="Card"/> générique</summary>
		public GenericAuthV3SectionBuilder WithCard(GenericAuthCardV3SectionBuilder card)
		{
			Contract.NotNull(card);
			this.Card = card;
			return this;
		}

		/// <summary>Configure la section <see cref="Card"/> générique</summary>
		public GenericAuthV3SectionBuilder ConfigureCard(System.Action<GenericAuthCardV3SectionBuilder> configure)
		{
			var card = this.Card ?? new GenericAuthCardV3SectionBuilder();
			configure(card);
			this.Card = card;
			return this;
		}

		/// <summary>Assigne la section de configuration <see cref="Anonymous"/> générique</summary>
		public GenericAuthV3SectionBuilder WithAnonymous(GenericAuthAnonymousSectionBuilder anonymous)
		{
			Contract.NotNull(anonymous);
			this.Anonymous = anonymous;
			return this;
		}

		/// <summary>Configure la section <see cref="Anonymous"/> générique</summary>
		public GenericAuthV3SectionBuilder ConfigureAnonymous(System.Action<GenericAuthAnonymousSectionBuilder> configure)
		{
			var anonymous = this.Anonymous ?? new GenericAuthAnonymousSectionBuilder();
			configure(anonymous);
			this.Anonymous = anonymous;
			return this;
		}
	}

}
