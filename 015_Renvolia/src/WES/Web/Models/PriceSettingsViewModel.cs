/*
 * Holds the price display precision, multiplying factor and unit. Default copies all three from
 * context.Pricings, and WesViewPage reads this model from view data under the key PriceSettings.
 */
using Renvolia.Tools;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Web.Models
{
	public sealed class PriceSettingsViewModel
	{
		public int Precision { get; set; }
		/// <summary>
		/// Each price is multiplied by this value before formatting; a factor of 1 leaves prices
		/// unchanged.
		/// </summary>
		public double Factor { get; set; }
		public string Unit { get; set; }

		public static PriceSettingsViewModel Default(WatchdocContext context)
		{
			return new PriceSettingsViewModel
			{
				Precision = context.Pricings.PricePrecision,
				Factor = context.Pricings.PriceFactor,
				Unit = context.Pricings.PriceUnit
			};
		}
	}
}
