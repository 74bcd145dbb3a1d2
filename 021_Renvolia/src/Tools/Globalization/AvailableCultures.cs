#if !CODE_ANALYSIS
namespace Renvolia.Tools.Globalization
{
	using System.Diagnostics;

	[DebuggerDisplay("Lang={LanguageName}, Code={LanguageCode}, Parent={ParentLanguageCode}, Country={CountryName}")]
	public struct AvailableCultures
	{
		public string LanguageName { get; set; }
		public string LanguageCode { get; set; }
		public string ParentLanguageCode { get; set; }
		public string CountryName { get; set; }
	}
}
#endif
