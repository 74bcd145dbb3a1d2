/*
 * Groups the Ricoh SOP authentication settings into keyboard, card and anonymous sub-sections,
 * plus a session timeout that defaults to 300, and writes them as one auth element. Each
 * sub-section starts as a fresh instance. A With method replaces it, and a Configure callback
 * edits it.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class RicohSOPAuthSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "ricoh-sop-auth";

		string IConfigurationBuilder.ItemType => RicohSOPAuthSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return RicohSOPAuthSectionBuilder.TypeName;
		}

		public GenericAuthKeyboardV3SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV3SectionBuilder();
		public RicohSOPAuthCardSectionBuilder Card { get; set; } = new RicohSOPAuthCardSectionBuilder();
		public RicohSOPAuthAnonymousSectionBuilder Anonymous { get; set; } = new RicohSOPAuthAnonymousSectionBuilder();
		public int SessionTimeout { get; set; } = 300;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("auth");
			// Sub-sections are appended in keyboard, card, anonymous order. One set to null
			// through its setter is skipped. The session timeout is always written last.
			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);
			this.Anonymous?.AppendXml(builder);
			builder.WriteField("sessiontimeout", this.SessionTimeout);
			builder.EndElement("auth");
		}

		public RicohSOPAuthSectionBuilder WithKeyboard(GenericAuthKeyboardV3SectionBuilder keyboard)
		{
			// Replaces the keyboard section with the caller's instance after a Contract.NotNull
			// check, and returns this so calls can chain.
			Contract.NotNull(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		public RicohSOPAuthSectionBuilder ConfigureKeyboard(Action<GenericAuthKeyboardV3SectionBuilder> configure)
		{
			// Falls back to a new keyboard section when the property holds null. The callback
			// therefore always gets an instance, and the property ends non-null.
			var keyboard = this.Keyboard ?? new GenericAuthKeyboardV3SectionBuilder();
			configure(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		public RicohSOPAuthSectionBuilder WithCard(RicohSOPAuthCardSectionBuilder card)
		{
			Contract.NotNull(card);
			this.Card = card;
			return this;
		}

		public RicohSOPAuthSectionBuilder ConfigureCard(Action<RicohSOPAuthCardSectionBuilder> configure)
		{
			var card = this.Card ?? new RicohSOPAuthCardSectionBuilder();
			configure(card);
			this.Card = card;
			return this;
		}

		public RicohSOPAuthSectionBuilder WithAnonymous(RicohSOPAuthAnonymousSectionBuilder anonymous)
		{
			Contract.NotNull(anonymous);
			this.Anonymous = anonymous;
			return this;
		}

		public RicohSOPAuthSectionBuilder ConfigureAnonymous(Action<RicohSOPAuthAnonymousSectionBuilder> configure)
		{
			var anonymous = this.Anonymous ?? new RicohSOPAuthAnonymousSectionBuilder();
			configure(anonymous);
			this.Anonymous = anonymous;
			return this;
		}
	}
}
