/*
 * Builds the Ricoh NX "auth" XML element out of a keyboard sub-builder, a card sub-builder and a
 * home folder value, and AppendXml writes them in that order. The With methods replace a
 * sub-builder or value after a contract check. The Configure methods pass the current sub-builder
 * to a caller callback and store it back. Every With and Configure method returns the same
 * instance so calls can be chained.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{

	/// <summary>Configure the Authentication settings specific to Ricoh NX</summary>
	[PublicAPI]
	public sealed class RicohNXAuthSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Type the auth section</summary>
		public const string TypeName = "ricoh-nx-auth";

		/// <inheritdoc />
		string IConfigurationBuilder.ItemType => RicohNXAuthSectionBuilder.TypeName;

		/// <inheritdoc />
		string IConfigurationBuilder.GetItemKey() => RicohNXAuthSectionBuilder.TypeName;

		/// <summary>Settings related to KB.Auth</summary>
		public GenericAuthKeyboardV2SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV2SectionBuilder();

		/// <summary>Settings related to CARD.Auth</summary>
		public GenericAuthCardSectionBuilder Card { get; set; } = new GenericAuthCardSectionBuilder();

		/// <summary>Folder used to store the camera pictures</summary>
		public string HomeFolder { get; set; } = null;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("auth");

			// The property setters accept null, and the null-conditional calls then leave that
			// part out. The keyboard section is always written before the card section.
			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);

			builder.WriteField("homefolder", this.HomeFolder);

			builder.EndElement("auth");
		}

		public RicohNXAuthSectionBuilder WithHomeFolder(string homefolder)
		{
			// This rejects null and empty folder names, which the plain property setter does not.
			Contract.NotNullOrEmpty(homefolder, nameof(homefolder));
			this.HomeFolder = homefolder;
			return this;
		}

		public RicohNXAuthSectionBuilder WithKeyboard(GenericAuthKeyboardV2SectionBuilder keyboard)
		{
			Contract.NotNull(keyboard, nameof(keyboard));
			this.Keyboard = keyboard;
			return this;
		}

		public RicohNXAuthSectionBuilder ConfigureKeyboard(Action<GenericAuthKeyboardV2SectionBuilder> configure)
		{
			// If the property was set to null, a fresh default builder is created so the callback
			// always receives an instance. A null callback throws NullReferenceException here,
			// before anything is stored.
			var settings = this.Keyboard ?? new GenericAuthKeyboardV2SectionBuilder();
			configure(settings);
			// The store only matters when a fresh builder was created, because otherwise the same
			// reference is written back.
			this.Keyboard = settings;
			return this;
		}

		public RicohNXAuthSectionBuilder WithCard(GenericAuthCardSectionBuilder card)
		{
			Contract.NotNull(card, nameof(card));
			this.Card = card;
			return this;
		}

		public RicohNXAuthSectionBuilder ConfigureCard(Action<GenericAuthCardSectionBuilder> configure)
		{
			// This follows the same fallback as ConfigureKeyboard: a card builder that was nulled
			// is replaced by a new default one before the callback runs.
			var settings = this.Card ?? new GenericAuthCardSectionBuilder();
			configure(settings);
			this.Card = settings;
			return this;
		}

	}
}
