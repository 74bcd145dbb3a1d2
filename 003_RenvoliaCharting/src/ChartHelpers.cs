/*
 * Blends colors linearly between two endpoints or across an ordered list of stops, and turns HTML
 * color strings into colors. The multi-stop overload finds the segment the ratio falls in and
 * hands a local ratio to the two-color blend, while GetHtmlColor parses "#RRGGBB" and "#RGB" with
 * one shared ColorConverter and passes every other string to ColorTranslator.
 */
using System;
using System.Drawing;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Charting
{
	/// <summary>Provides helper methods for graphic</summary>
	public static class ChartHelpers
	{
		/// <summary>
		/// Created on the first hex lookup and reused by later calls.
		/// </summary>
		private static ColorConverter s_colorconv;

		public static Color ColorGradient(Color start, Color end, double ratio)
		{
			// Clamping keeps each channel within 0..255; e.g. ratio 0.25 from black to white gives
			// (int)(255*0.25) = 63 per channel, and alpha is always 255.
			double x = ratio < 0 ? 0 : (ratio > 1 ? 1 : ratio);
			double y = 1d - x;
			return Color.FromArgb(
				(int)(start.R * y + end.R * x),
				(int)(start.G * y + end.G * x),
				(int)(start.B * y + end.B * x) 
			);
		}

		public static Color ColorGradient(Color[] colors, double[] stops, double ratio)
		{
			Contract.NotNull(colors, nameof(colors));
			Contract.NotNull(stops, nameof(stops));

			if (colors.Length == 0) throw new ArgumentException("Must have at least one color", nameof(colors));

			if (colors.Length == 1) return colors[0];
			if (stops.Length != colors.Length) throw new ArgumentException("Both arrays must have the same length", nameof(stops));

			int i = 0;
			// Stops must be ascending; the loop ends at the first stop above ratio, e.g. stops {0,
			// 0.5, 1} and ratio 0.75 give i = 2 and local ratio (0.75-0.5)/0.5 = 0.5.
			while (i < stops.Length && ratio >= stops[i])
				++i;

			// Ratio below the first stop takes the first color.
			if (i == 0) return colors[0];
			// Ratio at or past the last stop takes the last color.
			if (i == stops.Length) return colors[colors.Length - 1];

			return ChartHelpers.ColorGradient(colors[i - 1], colors[i], (ratio - stops[i - 1]) / (stops[i] - stops[i - 1]));
		}


		public static Color GetHtmlColor(string name)
		{
			if (string.IsNullOrEmpty(name)) return Color.White;
			if (name[0] == '#')
			{
				ColorConverter conv = s_colorconv ?? (s_colorconv = new ColorConverter());
				if (name.Length == 7)
					return (Color)conv.ConvertFrom(null, CultureInfo.InvariantCulture, name);
				// Short form doubles each digit, so "#abc" is parsed as "#aabbcc".
				if (name.Length == 4)
					return (Color)conv.ConvertFrom(null, CultureInfo.InvariantCulture, new string(new [] { '#', name[1], name[1], name[2], name[2], name[3], name[3] }));
			}
			// Named colors and any other '#' length fall through to here.
			return ColorTranslator.FromHtml(name);
		}
	
	}
	
}
