/*
 * Adds the default PIN code keyboard setting to the keyboard authentication section.
 */
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class KmOpenAPIAuthKeyboardSectionBuilder : AuthKeyboardV3SectionBuilder<KmOpenAPIAuthKeyboardSectionBuilder>
	{
		/// <summary>Terminal interactif / Clavier virtuel / Code PIN par défaut</summary>
		public AuthKeyboardCodePin CodePinKeyboard { get; set; }

		/// <inheritdoc />
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			// The value is written in its string form through a cast.
			builder.WriteField("codepin-keyb", (string)this.CodePinKeyboard);
		}
	}
}
