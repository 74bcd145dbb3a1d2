/*
 * Groups three authentication sub-builders (keyboard, card and anonymous) under one auth element,
 * and each writes its own part in that order. All three start populated, and a null one is
 * skipped. With methods reject null. Configure methods create a fresh builder when needed before
 * handing it to the callback.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class KmOpenAPIAuthSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "km-auth";

		public KmOpenAPIAuthKeyboardSectionBuilder? Keyboard { get; set; } = new KmOpenAPIAuthKeyboardSectionBuilder();
		public GenericAuthCardSectionBuilder? Card { get; set; } = new GenericAuthCardSectionBuilder();
		public GenericAuthAnonymousSectionBuilder? Anonymous { get; set; } = new GenericAuthAnonymousSectionBuilder();

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The item key and the item type are both the constant TypeName.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => TypeName;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Everything the sub-builders write lands inside this auth element, which is closed
			// after the last of them.
			builder.BeginElement("auth");
			this.Keyboard?.AppendXml(builder);
			this.Card?.AppendXml(builder);
			this.Anonymous?.AppendXml(builder);
			builder.EndElement("auth");
		}

		public KmOpenAPIAuthSectionBuilder WithKeyBoard(KmOpenAPIAuthKeyboardSectionBuilder keyboard)
		{
			Contract.NotNull(keyboard, nameof(keyboard));
			this.Keyboard = keyboard;
			return this;
		}

		/// <summary>
		/// The callback edits the existing keyboard builder in place, and the result is stored
		/// back, so a null property ends up holding the new builder.
		/// </summary>
		public KmOpenAPIAuthSectionBuilder ConfigureKeyboard(Action<KmOpenAPIAuthKeyboardSectionBuilder> configure)
		{
			var builder = this.Keyboard ?? new KmOpenAPIAuthKeyboardSectionBuilder();
			configure(builder);
			this.Keyboard = builder;
			return this;
		}

		public KmOpenAPIAuthSectionBuilder WithCard(GenericAuthCardSectionBuilder card)
		{
			Contract.NotNull(card, nameof(card));
			this.Card = card;
			return this;
		}

		public KmOpenAPIAuthSectionBuilder ConfigureCard(Action<GenericAuthCardSectionBuilder> configure)
		{
			var builder = this.Card ?? new GenericAuthCardSectionBuilder();
			configure(builder);
			this.Card = builder;
			return this;
		}

		public KmOpenAPIAuthSectionBuilder WithAnonymous(GenericAuthAnonymousSectionBuilder anonymous)
		{
			Contract.NotNull(anonymous, nameof(anonymous));
			this.Anonymous = anonymous;
			return this;
		}

		public KmOpenAPIAuthSectionBuilder ConfigureAnonymous(Action<GenericAuthAnonymousSectionBuilder> configure)
		{
			var builder = this.Anonymous ?? new GenericAuthAnonymousSectionBuilder();
			configure(builder);
			this.Anonymous = builder;
			return this;
		}
	}
}
