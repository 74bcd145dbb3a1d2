/*
 * Groups the keyboard, card and anonymous authentication settings for Sharp OSA and writes them
 * inside an auth element in that order, leaving out any section set to null. Configure methods
 * edit the current section in place, or a new one if it is null, and store it back. With methods
 * reject null and then replace the section outright.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	public sealed class SharpOSAAuthSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "sharp-auth";

		/// <summary>Keyboard authentication</summary>
		public GenericAuthKeyboardV3SectionBuilder Keyboard { get; set; } = new GenericAuthKeyboardV3SectionBuilder();

		/// <summary>Card authentication</summary>
		public SharpOSAAuthCardSectionBuilder Card { get; set; } = new SharpOSAAuthCardSectionBuilder();

		/// <summary>Anonymous authentication</summary>
		public GenericAuthAnonymousSectionBuilder Anonymous { get; set; } = new GenericAuthAnonymousSectionBuilder();

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement("auth");
			Keyboard?.AppendXml(builder);
			Card?.AppendXml(builder);
			Anonymous?.AppendXml(builder);
			builder.EndElement("auth");
		}

		/// <summary>Configure the auth keyborad section</summary>
		[PublicAPI]
		public SharpOSAAuthSectionBuilder ConfigureKeyboard([Required] Action<GenericAuthKeyboardV3SectionBuilder> configure)
		{
			// Falling back to a new instance lets the callback run even after Keyboard was set to
			// null through the property.
			var keyboard = this.Keyboard ?? new GenericAuthKeyboardV3SectionBuilder();
			configure(keyboard);
			// Assigning back only matters in the fallback case; otherwise it stores the same
			// instance it read.
			this.Keyboard = keyboard;
			return this;
		}


		/// <summary>Configure the auth keyborad section</summary>
		[PublicAPI]
		public SharpOSAAuthSectionBuilder WithKeyboard([Required] GenericAuthKeyboardV3SectionBuilder keyboard)
		{
			// Unlike the property setter, this path refuses null, so a section set through it is
			// written by AppendXml.
			Contract.NotNull(keyboard);
			this.Keyboard = keyboard;
			return this;
		}

		/// <summary>Configure the auth card section</summary>
		[PublicAPI]
		public SharpOSAAuthSectionBuilder ConfigureCard([Required] Action<SharpOSAAuthCardSectionBuilder> configure)
		{
			// Same pattern as ConfigureKeyboard: reuse the existing card section or create one,
			// run the callback, then store it.
			var card = this.Card ?? new SharpOSAAuthCardSectionBuilder();
			configure(card);
			this.Card = card;
			return this;
		}

		/// <summary>Configure the auth card section</summary>
		[PublicAPI]
		public SharpOSAAuthSectionBuilder WithCard([Required] SharpOSAAuthCardSectionBuilder card)
		{
			Contract.NotNull(card);
			this.Card = card;
			return this;
		}
	}
}
