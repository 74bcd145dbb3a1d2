/*
 * Converts parsed SOAP data into typed values: LocalizedString entries become culture-tagged
 * strings, and text becomes a Uri or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renvolia.WES.HP.SoapManagement
{
	public static partial class HPSoapMessageParser
	{
		private static HPSoapMessageBuilder.LocalizedProperty BuildLocalizedPropertyFromSoap(dynamic soapNode)
		{
			HPSoapMessageBuilder.LocalizedProperty localizedProperty = new HPSoapMessageBuilder.LocalizedProperty
			{
				Values = new List<HPSoapMessageBuilder.LocalizedString>()
			};
			// An unknown culture code makes GetCultureInfo throw; no entries leave Values empty.
			foreach (dynamic localizedString in soapNode.LocalizedString)
			{
				localizedProperty.Values.Add(new HPSoapMessageBuilder.LocalizedString
				{
					Code = CultureInfo.GetCultureInfo((string)localizedString.code),
					Value = (string)localizedString.value
				});
			}
			return localizedProperty;
		}

		private static Uri ToUri(string uriString)
		{
			// Null, empty or malformed text all yield null instead of throwing.
			if (string.IsNullOrEmpty(uriString))
			{
				return null;
			}
			Uri result;
			try
			{
				result = new Uri(uriString);
			}
			catch (UriFormatException)
			{
				return null;
			}
			return result;
		}
	}
}
