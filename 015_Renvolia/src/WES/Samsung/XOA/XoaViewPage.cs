/*
 * Base Razor page for views that format money. Costs use the CostSettings view data, while prices
 * use PriceSettings and are first multiplied by its Factor. When the OverridePrecision view data
 * is true, two decimals replace the configured precision, and null inputs show as a dash.
 */
namespace Renvolia.WES.Samsung.XOA
{
	using System;
	using System.Web;
	using Renvolia.Tools;
	using Renvolia.Web.Mvc.Razor;
	using Renvolia.WES.Web.Models;

	public abstract class XoaViewPage<TModel> : RazorViewPage<TModel> where TModel : class
	{
		/// <summary>
		/// False is passed as the fallback, so the configured precision applies unless a view sets
		/// the flag.
		/// </summary>
		protected bool OverridePrecision => this.ViewData.Get<bool>("OverridePrecision", false);

		protected CostSettingsViewModel CostSettings => this.ViewData.Get<CostSettingsViewModel>("CostSettings");

		[Obsolete("Use decimal instead")]
		public string FormatCost(double value)
		{
			var settings = this.CostSettings;
			if (this.OverridePrecision)
			{
				return ((decimal) value).FormatPriceEx(2, settings.Unit, this.Culture.Info);
			}
			return ((decimal) value).FormatPriceEx(settings.Precision, settings.Unit, this.Culture.Info);
		}

		public string FormatCost(decimal value)
		{
			var settings = this.CostSettings;
			if (this.OverridePrecision)
			{
				return value.FormatPriceEx(2, settings.Unit, this.Culture.Info);
			}
			return value.FormatPriceEx(settings.Precision, settings.Unit, this.Culture.Info);
		}

		public string FormatCost(decimal? value)
		{
			if (value == null) return "-";
			// Delegates to the decimal overload, so nullable and plain values format alike.
			return this.FormatCost(value.Value);
		}


		protected PriceSettingsViewModel PriceSettings => this.ViewData.Get<PriceSettingsViewModel>("PriceSettings");

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double value)
		{
			var priceSettings = this.PriceSettings;
			var factor = priceSettings.Factor;
			if (this.OverridePrecision)
			{
				// Both the double value and the factor are cast to decimal before multiplying, so
				// the product is computed in decimal.
				return ((decimal) value*(decimal) factor).FormatPriceEx(2, priceSettings.Unit, this.Culture.Info);
			}
			return ((decimal) value*(decimal) factor).FormatPriceEx(priceSettings.Precision, priceSettings.Unit, this.Culture.Info);
		}
		public string FormatPrice(decimal value)
		{
			var priceSettings = this.PriceSettings;
			var factor = priceSettings.Factor;
			if (this.OverridePrecision)
			{
				// For example, value 3 with Factor 1.5 gives 4.5, formatted with two decimals here
				// or with PriceSettings.Precision below.
				return (value*(decimal) factor).FormatPriceEx(2, priceSettings.Unit, this.Culture.Info);
			}
			return (value*(decimal) factor).FormatPriceEx(priceSettings.Precision, priceSettings.Unit, this.Culture.Info);
		}

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double? value)
		{
			if (value == null) return "-";
			return this.FormatPrice(value.Value);
		}

		public string FormatPrice(decimal? value)
		{
			if (value == null) return "-";
			return this.FormatPrice(value.Value);
		}
	}
}
