/*
 * Holds the cost display precision and unit. Default copies both from context.Pricings, so the
 * context passed in must not be null.
 */
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Web.Models
{
	public sealed class CostSettingsViewModel
	{
		public int Precision { get; set; }
		public string Unit { get; set; }

		public static CostSettingsViewModel Default(WatchdocContext context)
		{
			return new CostSettingsViewModel
			{
				Precision = context.Pricings.CostPrecision,
				Unit = context.Pricings.CostUnit
			};
		}
	}
}
