using Renvolia.Web;
using Xunit;

namespace Renvolia.Tests.Web
{
	/// <summary>Language negotiation of the Accept-Language header, as the REST API and the device pages choose their culture</summary>
	public class HttpLanguageTagTests
	{
		private static readonly HttpLanguageTag[] Supported = { HttpLanguageTag.EnUs, HttpLanguageTag.FrFr, HttpLanguageTag.DeDe };

		[Fact]
		public void Best_Weighted_Language_Wins_And_A_Region_Falls_Back_To_Its_Language()
		{
			Assert.Equal(HttpLanguageTag.DeDe, HttpLanguageTag.FindBestMatch("fr-FR;q=0.5, de-de;q=0.9", Supported));
			// no supported Canadian French: the French of France is the closest
			Assert.Equal("fr-FR", HttpLanguageTag.FindBestMatch("fr-CA, en;q=0.8", Supported).Value);
			Assert.Equal(HttpLanguageTag.EnUs, HttpLanguageTag.FindBestMatch("*", Supported));
		}

		[Fact]
		public void No_Match_Gives_The_Default_Tag()
		{
			Assert.Null(HttpLanguageTag.FindBestMatch("ja-JP, zh", Supported).Value);
			Assert.Null(HttpLanguageTag.FindBestMatch("", Supported).Value);
			Assert.Null(HttpLanguageTag.ParseOrDefault("  ").Value);
		}
	}
}
