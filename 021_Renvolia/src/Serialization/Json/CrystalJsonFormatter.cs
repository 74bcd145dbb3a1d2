using System.Globalization;
using System.IO;

namespace Renvolia.Serialization.Json
{
	/// <summary>Encodes text for JSON and JavaScript</summary>
	public static class CrystalJsonFormatter
	{
		/// <summary>A JavaScript string literal in single quotes, with quotes, backslashes and control characters escaped</summary>
		public static string EncodeJavaScriptString(string value)
		{
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			new CrystalJsonWriter(sw, CrystalJsonSettings.JavaScriptIndented, null).WriteValue(value);
			return sw.ToString();
		}
	}
}
