/*
 * Base class for Razor views in this area that turns amounts into display strings and builds hover
 * and press attributes for job rows. Cost and price formatting read their settings and the
 * precision override from ViewData on every call, so those entries must be in ViewData before the
 * view renders. Price formatting also multiplies the amount by a factor before formatting it.
 */
using System;
using Renvolia.Web.Mvc.Razor;
using Renvolia.WES.Web.Models;
using Renvolia.Serialization.Json;

namespace Renvolia.WES.Sharp.OSA
{
	public abstract class OsaViewPage<TModel> : RazorViewPage<TModel>
		where TModel : class
	{

		/// <summary>Sets the format for colors in the jobs</summary>
		/// <param name="color">Color class name</param>
		/// <returns>Custom 'onevent' html tags</returns>
		public string FormatStyle(string color)
		{
			// Each of the four handlers calls toggleClassNoCond with the plain class and its
			// '-highlight' variant. Mouseover and mousedown pass the highlight class first, while
			// mouseup and mouseout pass the plain class first. For color 'red' the result contains
			// 'red' and 'red-highlight' four times each.
			return string.Format("onmouseup=\"toggleClassNoCond(this,'{0}','{0}-highlight');\" " +
				"onmouseout=\"toggleClassNoCond(this,'{0}','{0}-highlight');\" " +
				"onmousedown=\"toggleClassNoCond(this,'{0}-highlight','{0}');\" " +
				"onmouseover=\"toggleClassNoCond(this,'{0}-highlight','{0}');\"", color);
		}

		protected bool OverridePrecision
		{
			// A missing key gives false, so the configured precision is used unless this entry is
			// set to true.
			get { return this.ViewData.Get<bool>("OverridePrecision", missing: false); }
		}

		protected CostSettingsViewModel CostSettings
		{
			// Returns null when the entry is absent; FormatCost reads Unit and Precision from it
			// without a check, so this entry is required before any cost is formatted.
			get { return this.ViewData.Get<CostSettingsViewModel>("CostSettings", null); }
		}

		[Obsolete("Use decimal instead")]
		public string FormatCost(double value)
		{
			var ps = this.CostSettings;
			if (this.OverridePrecision)
			{
				// The override fixes two decimals regardless of Precision; the unit suffix and the
				// page culture still apply.
				return Renvolia.Tools.KTL.FormatPriceEx((decimal)value, precision: 2, suffix: ps.Unit, info: base.Culture.Info);
			}
			return Renvolia.Tools.KTL.FormatPriceEx((decimal)value, precision: ps.Precision, suffix: ps.Unit, info: base.Culture.Info);
		}

		public string FormatCost(decimal value)
		{
			var ps = this.CostSettings;
			if (this.OverridePrecision)
			{
				return Renvolia.Tools.KTL.FormatPriceEx(value, precision: 2, suffix: ps.Unit, info: base.Culture.Info);
			}
			return Renvolia.Tools.KTL.FormatPriceEx(value, precision: ps.Precision, suffix: ps.Unit, info: base.Culture.Info);
		}

		public string FormatCost(decimal? value)
		{
			// Null renders as a dash rather than as a formatted zero.
			if (!value.HasValue) return "-";
			return FormatCost(value.Value);
		}

		protected PriceSettingsViewModel PriceSettings
		{
			// Returns null when the entry is absent; every FormatPrice call that has a value reads
			// Factor, Unit and Precision from it.
			get { return this.ViewData.Get<PriceSettingsViewModel>("PriceSettings", null); }
		}

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double value)
		{
			var ps = this.PriceSettings;
			double factor = ps.Factor;
			if (this.OverridePrecision)
			{
				return Renvolia.Tools.KTL.FormatPriceEx((decimal)value * (decimal)factor, precision: 2, suffix: ps.Unit, info: base.Culture.Info);
			}
			return Renvolia.Tools.KTL.FormatPriceEx((decimal)value * (decimal)factor, precision: ps.Precision, suffix: ps.Unit, info: base.Culture.Info);
		}

		public string FormatPrice(decimal value)
		{
			var ps = this.PriceSettings;
			// Factor is a double and is converted to decimal before the multiplication, so the
			// scaling is done in decimal arithmetic.
			double factor = ps.Factor;
			if (this.OverridePrecision)
			{
				// For value 10 and Factor 1.5, the amount 15 is passed on and formatted with two
				// decimals here, or with Precision below.
				return Renvolia.Tools.KTL.FormatPriceEx(value * (decimal)factor, precision: 2, suffix: ps.Unit, info: base.Culture.Info);
			}
			return Renvolia.Tools.KTL.FormatPriceEx(value * (decimal)factor, precision: ps.Precision, suffix: ps.Unit, info: base.Culture.Info);
		}

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double? value)
		{
			if (!value.HasValue) return "-";
			// This calls the obsolete double overload, which does the conversion to decimal.
			return FormatPrice(value.Value);
		}

		public string FormatPrice(decimal? value)
		{
			if (!value.HasValue) return "-";
			return FormatPrice(value.Value);
		}

	}
}
