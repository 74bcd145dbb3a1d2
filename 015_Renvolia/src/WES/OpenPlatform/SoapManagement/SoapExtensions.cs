/*
 * Adds a chainable way to write an integer field to the XML builder only when a condition holds.
 */
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	using Serialization.Xml;

	public static class SoapExtensions {

		public static CrystalXmlBuilder WriteFieldOnlyWhen(this CrystalXmlBuilder crystalXmlBuilder, string name, int value, bool assertion) {
			// When false, nothing is written and the same builder is returned.
			if (!assertion) {
				return crystalXmlBuilder;
			}
			return crystalXmlBuilder.WriteField(name, value);
		}
	}
}
