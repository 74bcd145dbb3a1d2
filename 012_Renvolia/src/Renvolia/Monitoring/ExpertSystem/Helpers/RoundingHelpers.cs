/*
 * Rounds a double to a given number of significant digits, with midpoints rounded away from zero.
 */
using System;

namespace Renvolia.Monitoring.ExpertSystem.Helpers
{
	public static class RoundingHelpers
	{
		public static double FormatSignificantFigures(double value, int significantDigits)
		{
			double sign = Math.Sign(value);
			double power = Math.Log10(Math.Abs(value));
			// For 1234.5 with 2 digits, log10 rounds up to 4, so the factor is 100; 12.345 rounds
			// to 12, giving 1200. A zero value gives a zero factor and is returned unchanged.
			double factor = sign * Math.Pow(10.0, Math.Ceiling(power) - significantDigits);

			if (factor != 0)
			{
				return Math.Round(value / factor, MidpointRounding.AwayFromZero) * factor;
			}
			return value;
		}
	}
}
