/*
 * Builds the auth element of a Xerox EIP instance, holding keyboard, card and rights sub-builders
 * plus the authentication type. As an IConfigurationBuilder it reports the constant xerox-auth as
 * both its item type and its key. Configure methods edit the existing sub-builder in place and
 * create one only if it was set to null, while With methods replace it after a null check.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;

	public sealed class XeroxEIPAuthSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "xerox-auth";

		public GenericAuthKeyboardV2SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV2SectionBuilder();

		public XeroxEIPAuthCardSectionBuilder Card { get; set; } = new XeroxEIPAuthCardSectionBuilder();

		public XeroxEipAuthenticationType AuthenticationType { get; set; }

		public AuthRightsSectionBuilder Rights { get; set; } = new AuthRightsSectionBuilder();

		/// <summary>
		/// These explicit interface members are visible only through IConfigurationBuilder, and the
		/// key is the same constant for every instance.
		/// </summary>
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public void AppendXml(Serialization.Xml.CrystalXmlBuilder builder)
		{
			// Inside auth the order is keyboard, card, authentication-type by enum name, then
			// rights. A null keyboard or card is skipped, but Rights has no null guard, so it must
			// be set.
			builder.BeginElement("auth");
			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);
			builder.WriteField("authentication-type", this.AuthenticationType.ToString());

			this.Rights.AppendXml(builder);
			builder.EndElement("auth");
		}

		public XeroxEIPAuthSectionBuilder ConfigureKeyboard(Action<GenericAuthKeyboardV2SectionBuilder> configure)
		{
            var keyboard = this.Keyboard ?? new GenericAuthKeyboardV2SectionBuilder();
            configure(keyboard);
            this.Keyboard = keyboard;

            return this;
		}

		public XeroxEIPAuthSectionBuilder ConfigureCard(Action<XeroxEIPAuthCardSectionBuilder> configure)
		{
            var card = this.Card ?? new XeroxEIPAuthCardSectionBuilder();
            configure(card);
            this.Card = card;

            return this;
		}

		public XeroxEIPAuthSectionBuilder ConfigureRights(Action<AuthRightsSectionBuilder> configure)
		{
			var rights = this.Rights ?? new AuthRightsSectionBuilder();
			configure(rights);
			this.Rights = rights;

			return this;
		}

		public XeroxEIPAuthSectionBuilder WithKeyboard(GenericAuthKeyboardV2SectionBuilder keyboard)
		{
			Diagnostics.Contracts.Contract.NotNull(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		public XeroxEIPAuthSectionBuilder WithCard(XeroxEIPAuthCardSectionBuilder card)
		{
			Diagnostics.Contracts.Contract.NotNull(card);
			this.Card = card;
			return this;
		}

		public XeroxEIPAuthSectionBuilder WithRigths(AuthRightsSectionBuilder rights)
		{
			Diagnostics.Contracts.Contract.NotNull(rights);
			this.Rights = rights;
			return this;
		}
	}
}
