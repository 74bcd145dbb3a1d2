/*
 * Turns a string into an enum value of type T, returning the supplied default whenever parsing
 * fails.
 */
namespace Renvolia.WES.OpenPlatform.SoapManagement
{
	using System;
	using System.Runtime.CompilerServices;
	using Authentication;
	using Serialization;

	public partial class OpenPlatformSoapMessageParser
	{
		protected T Parse<T>(string value, T defaultValue) where T : struct
		{
			T result;
			// Matching ignores letter case.
			return (Enum.TryParse<T>(value, true, out result)) ? result : defaultValue;
		}

	}
}
