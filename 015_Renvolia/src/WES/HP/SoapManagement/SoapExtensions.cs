
namespace Renvolia.WES.HP.SoapManagement
{
	using Renvolia.Serialization.Xml;

	/// <summary>Méthodes d'extension pour l'écriture des messages SOAP</summary>
	internal static class SoapExtensions
	{
		/// <summary>Ajoute un champ SOAP de type string partiellement nullable</summary>
		/// <param name="crystalXmlBuilder"> CrystalXmlBuilder</param>
		/// <param name="name"> nom de la balise</param>
		/// <param name="attr"> nom de l'attribut</param>
		/// <param name="value"> valeur de l'attribut</param>
		/// <param name="text"> valeur du texte à afficher</param>
		/// <param name="onlyWhenHasText"> rajoute l'entrée uniquement si on a du contenu à mettre </param>
		public static CrystalXmlBuilder WriteFieldWithAttribute(this CrystalXmlBuilder crystalXmlBuilder, string name, string attr, string value, string text, bool onlyWhenHasText)
		{
			// With onlyWhenHasText false the field is always written. With it true, null, empty or
			// whitespace text skips the field.
			if (!onlyWhenHasText || !string.IsNullOrWhiteSpace(text))
			{
				return crystalXmlBuilder.WriteFieldWithAttribute(name, attr, value, text, default(int?));
			}

			// The builder is returned unchanged so calls can still be chained.
			return crystalXmlBuilder;
		}
	}
}
