using System;
using System.IO;
using Renvolia.Configuration;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Pricings
{
	/// <summary>The pricings of the checkout configuration, loaded by the server's pricing manager, price a job from its pages, colour, duplex and format</summary>
	public class PricingSchemeTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-pricing-" + Guid.NewGuid().ToString("N"));

		public PricingSchemeTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Config.Unload();
			Directory.Delete(m_folder, true);
		}

		/// <summary>The context's pricing manager, started as the server's start does, on the given pricings</summary>
		private WatchdocContext Start(string pricings)
		{
			var path = Path.Combine(m_folder, "config.xml");
			File.WriteAllText(path, "<config><checkout><pricings>" + pricings + "</pricings></checkout></config>");
			Config.Load(path);
			var context = new WatchdocContext();
			context.SetupInternalConfig();
			context.Pricings.Init();
			return context;
		}

		private static HALLogEntry Log(int pages, int colorPages, int copies, bool duplex, string media = "A4")
		{
			return new HALLogEntry { LogicalPages = pages, ColorPages = colorPages, Copies = copies, IsColor = colorPages > 0, IsDuplex = duplex, Media = media };
		}

		private const string Simple = "<pricing id='simple'><cost color='true' a3='true' paper='true'><a4bw>2</a4bw><a4col>10</a4col><a3bw>4</a3bw><a3col>20</a3col><a4paper>1</a4paper><a3paper>2</a3paper></cost></pricing>";
		private const string Complex = "<pricing id='complex' type='complex'><base-cost>5</base-cost><base-color-cost>15</base-color-cost><color-aware>true</color-aware><duplex-multiplicator>80</duplex-multiplicator><operation-cost>3</operation-cost></pricing>";

		[Fact]
		public void A_Job_Is_Priced_By_Its_Pages_Colour_Duplex_And_Copies()
		{
			var pricings = Start(Simple + Complex).Pricings;

			// simple: 3 black and white pages at 2, 1 colour page at 10, 2 duplex sheets at 1, twice
			Assert.Equal(36, pricings["simple"].Evaluate(Log(4, 1, 2, true)));
			// complex: (1 colour page at 15 + 3 at 5) twice, 80 % in duplex, plus the operation
			Assert.Equal(51, pricings["complex"].Evaluate(Log(4, 1, 2, true)), 6);
		}

		[Fact]
		public void A_Large_Page_Costs_Its_A3_Price_Or_Its_Surface()
		{
			var pricings = Start(Simple + Complex).Pricings;

			// A3 pages and sheets at their own price; a complex pricing multiplies by the surface (A3 = 2 A4)
			Assert.Equal(12, pricings["simple"].Evaluate(Log(2, 0, 1, false, "A3")));
			Assert.Equal(23, pricings["complex"].Evaluate(Log(2, 0, 1, false, "A3")), 6);
			Assert.Equal(new double[] { 3, 11, 6, 22 }, pricings["simple"].GetCopyPrices());
		}

		[Fact]
		public void An_A10_Page_Is_Not_Priced_As_A_Large_Page()
		{
			var pricings = Start(Simple).Pricings;

			// A10 starts as A1 does, but is far smaller: its A4 price and paper
			Assert.Equal(6, pricings["simple"].Evaluate(Log(2, 0, 1, false, "A10")));
		}

		[Fact]
		public void Colour_Costs_As_Black_And_White_Where_The_Pricing_Ignores_It()
		{
			var pricings = Start("<pricing id='mono'><cost paper='false'><a4bw>2</a4bw><a4col>10</a4col></cost></pricing>"
				+ "<pricing id='whole' type='complex'><base-cost>1</base-cost><base-color-cost>4</base-color-cost><color-aware>true</color-aware><color-by-pages>false</color-by-pages></pricing>").Pricings;

			Assert.Equal(8, pricings["mono"].Evaluate(Log(4, 2, 1, false)));
			// a colour job whose pricing is not by page has every page in colour
			Assert.Equal(16, pricings["whole"].Evaluate(Log(4, 1, 1, false)), 6);
		}

		[Fact]
		public void An_Old_Duplex_Setting_Is_Converted_Once_And_A_Bad_Pricing_Is_Left_Out()
		{
			var context = Start("<pricing id='old' type='complex'><base-cost>10</base-cost><duplex-ignore>false</duplex-ignore></pricing>"
				+ "<pricing id='ignored' type='complex'><base-cost>10</base-cost><duplex-ignore>true</duplex-ignore></pricing>"
				+ "<pricing id='bad[id]'><cost><a4bw>1</a4bw></cost></pricing>");

			// the old default factor of 100 % becomes 50 %; a pricing that ignored duplex keeps 100 %
			Assert.Equal(10, context.Pricings["old"].Evaluate(Log(2, 0, 1, true)), 6);
			Assert.Equal(20, context.Pricings["ignored"].Evaluate(Log(2, 0, 1, true)), 6);
			Assert.Null(Config.GetConfigNode("checkout/pricings").SelectSingleNode("pricing/duplex-ignore"));
			Assert.Null(context.Pricings["bad[id]"]);
			Assert.Throws<ArgumentException>(() => context.Pricings.GetScheme("missing", required: true));
		}
	}
}
