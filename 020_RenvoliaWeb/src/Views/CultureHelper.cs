/*
 * Formats numbers and dates for one culture code, resolving the CultureInfo on first use and using
 * the invariant culture for a blank or unknown code. FormatNumberSI divides by a power of 1000 to
 * choose a unit, then passes the scaled value to FormatSignificantFigures.
 */
namespace Renvolia.Web.Views
{
	using System;
	using System.Globalization;

	public sealed partial class CultureHelper
	{
		public CultureHelper(string culture)
		{
			this.Code = culture;
			this.m_languageTag = HttpLanguageTag.ParseOrDefault(culture);
		}

		public string Code { get; }

		private readonly HttpLanguageTag m_languageTag;

		/// <summary>
		/// Filled by the first read of Info.
		/// </summary>
		private CultureInfo m_info;

		public HttpLanguageTag Language => m_languageTag;

		/// <summary>Culture of <see cref="Code"/>, or the invariant culture if the code is empty or unknown</summary>
		public CultureInfo Info => m_info ??= GetCulture(this.Code);

		private static CultureInfo GetCulture(string code)
		{
			if (string.IsNullOrWhiteSpace(code)) return CultureInfo.InvariantCulture;
			try
			{
				// The code is trimmed first, so " fr-FR " resolves like "fr-FR".
				return CultureInfo.GetCultureInfo(code.Trim());
			}
			catch (CultureNotFoundException)
			{
				return CultureInfo.InvariantCulture;
			}
		}

		public string FormatNumber(int value)
		{
			return value.ToString("N0", this.Info);
		}

		public string FormatNumber(long value)
		{
			return value.ToString("N0", this.Info);
		}

		public string FormatNumber(float value, int decimals)
		{
			return value.ToString("N" + decimals.ToString(), this.Info);
		}

		public string FormatNumber(double value, int decimals)
		{
			return value.ToString("N" + decimals.ToString(), this.Info);
		}

		public string FormatNumber(decimal value, int decimals)
		{
			return value.ToString("N" + decimals.ToString(), this.Info);
		}

		/// <summary>
		/// Ex: 1234.5 with 3 digits gives a log of about 3.09, so scale = 10^(4-3) = 10. Then
		/// 123.45 rounds to 123, giving 1230, and decimals = 3-1-3 = -1, so it prints with N0. For
		/// 0.012345 with 2 digits, scale = 10^(-1-2) = 0.001, the value becomes 0.012 and decimals
		/// = 3.
		/// </summary>
		public string FormatSignificantFigures(double value, int significantDigits)
		{
			double sign = Math.Sign(value);
			double powerOfTen = Math.Log10(Math.Abs(value));
			double scale = sign * Math.Pow(10, Math.Ceiling(powerOfTen) - significantDigits);
			value = (scale != 0) ? Math.Round(value/scale, MidpointRounding.AwayFromZero) * scale : value;
			int decimals = significantDigits - 1 - (int) Math.Floor(powerOfTen);
			if (decimals <= 0) return value.ToString("N0", this.Info);
			return value.ToString("N" + decimals.ToString(), this.Info);
		}

		public string FormatDate(DateTime date, string format = null)
		{
			return date.ToString(format, this.Info);
		}

		/// <summary>
		/// Ex: 12345 with units ["", "k", "M"] gives index floor(4.09/3) = 1, so 12.345 is
		/// formatted as "12.3" followed by "k". Min keeps the index within the units array.
		/// </summary>
		public string FormatNumberSI(double value, int significantDigits, string spacer, string[] units)
		{
			if (value < 1000 && value > -1000)
			{
				return FormatSignificantFigures(value, significantDigits) + spacer + units[0];
			}

			int index = Math.Min((int) Math.Floor(Math.Log10(Math.Abs(value)) / 3), units.Length - 1);
			return FormatSignificantFigures(value / Math.Pow(1000, index), significantDigits) + spacer + units[index];
		}

	}

}
