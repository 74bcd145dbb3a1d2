/*
 * Gives Razor views shared helpers that turn cost and price numbers into display text.
 * CostSettings and PriceSettings come from view data and supply the precision and unit, and an
 * OverridePrecision flag forces two decimals instead. Prices are multiplied by the price factor
 * first, but costs are not. Nullable inputs print a dash when they are empty, and any result can
 * have its spaces made non-breaking for HTML.
 */
using System;
using Renvolia.Tools;
using Renvolia.Web.Mvc.Razor;
using Renvolia.WES.Web.Models;

namespace Renvolia.WES.Web
{
	public abstract class WesViewPage<TModel> : RazorViewPage<TModel> where TModel : class
	{
		protected bool OverridePrecision
		{
			// Passes false as the default, so the configured precision applies unless the flag is
			// set to true.
			get { return this.ViewData.Get("OverridePrecision", false); }
		}

		#region Cost

		protected CostSettingsViewModel CostSettings
		{
			get { return this.ViewData.Get<CostSettingsViewModel>("CostSettings", null); }
		}

		[Obsolete("Use decimal instead")]
		public string FormatCost(double value, bool withNonBreakingSpaces = false)
		{
			// The settings are dereferenced without a null check, so CostSettings must be in view
			// data before any FormatCost call.
			var model = this.CostSettings;
			string s = null;
			if (this.OverridePrecision)
			{
				// Casting a double that is NaN, infinite or out of decimal range throws
				// OverflowException.
				s = KTL.FormatPriceEx((decimal) value, 2, model.Unit, this.Culture.Info);
			}
			else
			{
				s = KTL.FormatPriceEx((decimal) value, model.Precision, model.Unit, this.Culture.Info);
			}

			if (withNonBreakingSpaces)
			{
				s = WithNonBreakingSpaces(s);
			}

			return s;
		}

		public string FormatCost(decimal value, bool withNonBreakingSpaces = false)
		{
			var model = this.CostSettings;
			string s;
			// With OverridePrecision set, 2 replaces model.Precision, so a configured precision of
			// 0 still yields two decimals.
			if (this.OverridePrecision)
			{
				s = KTL.FormatPriceEx(value, 2, model.Unit, this.Culture.Info);
			}
			else
			{
				s = KTL.FormatPriceEx(value, model.Precision, model.Unit, this.Culture.Info);
			}

			if (withNonBreakingSpaces)
			{
				s = WithNonBreakingSpaces(s);
			}

			return s;
		}

		public string FormatCost(decimal? value, bool withNonBreakingSpaces = false)
		{
			// An empty value yields a dash rather than a formatted zero.
			if (!value.HasValue)
			{
				return "-";
			}

			return FormatCost(value.Value, withNonBreakingSpaces);
		}

		#endregion

		#region Price

		protected PriceSettingsViewModel PriceSettings
		{
			get { return this.ViewData.Get<PriceSettingsViewModel>("PriceSettings", null); }
		}

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double value, bool withNonBreakingSpaces = false)
		{
			// PriceSettings must be in view data, because Factor, Precision and Unit are read from
			// it directly.
			var model = this.PriceSettings;
			var factor = model.Factor;
			string s;
			if (this.OverridePrecision)
			{
				s = KTL.FormatPriceEx((decimal) value*(decimal) factor, 2, model.Unit, this.Culture.Info);
			}
			else
			{
				s = KTL.FormatPriceEx((decimal) value*(decimal) factor, model.Precision, model.Unit, this.Culture.Info);
			}

			if (withNonBreakingSpaces)
			{
				s = WithNonBreakingSpaces(s);
			}

			return s;
		}

		public string FormatPrice(decimal value, bool withNonBreakingSpaces = false)
		{
			var model = this.PriceSettings;
			// For example, value 10 with Factor 1.5 and Precision 2 formats 15 with two decimals.
			// The factor is cast to decimal so that the whole product is worked out in decimal
			// arithmetic.
			var factor = model.Factor;
			string s;
			if (this.OverridePrecision)
			{
				s = KTL.FormatPriceEx(value*(decimal) factor, 2, model.Unit, this.Culture.Info);
			}
			else
			{
				s = KTL.FormatPriceEx(value*(decimal) factor, model.Precision, model.Unit, this.Culture.Info);
			}

			if (withNonBreakingSpaces)
			{
				s = WithNonBreakingSpaces(s);
			}

			return s;
		}

		[Obsolete("Use decimal instead")]
		public string FormatPrice(double? value, bool withNonBreakingSpaces = false)
		{
			if (value == null)
			{
				return "-";
			}

			return FormatPrice(value.Value, withNonBreakingSpaces);
		}

		public string FormatPrice(decimal? value, bool withNonBreakingSpaces = false)
		{
			if (value == null)
			{
				return "-";
			}

			return FormatPrice(value.Value, withNonBreakingSpaces);
		}

		#endregion

		public string WithNonBreakingSpaces(string s)
		{
			// Replaces only ordinary spaces, so "1 234" becomes "1&nbsp;234" and HTML will not
			// wrap inside the number. A null input passes through as null.
			return s == null ? null : s.Replace(" ", "&nbsp;");
		}
	}
}
