/*
 * Builds SVG avatar images that show up to four uppercase initials of a user's name on a filled
 * circle, with the circle's colour picked from a palette by hashing the user identifier.
 * GenerateIdenticon is the entry point. It extracts the initials and falls back to a circle with
 * no text when there are none. It then looks up the pixel size and layout numbers for the usage
 * token in SizeDefinitions, or for the instance's DefaultSize when the token is unknown. Usages
 * starting with "sharp" fill SvgPattern with fixed font sizes and percentage positions. Other
 * usages go through GenerateComputedSvg, which estimates the text width from the per-character
 * width table and shrinks the font until the text fits inside the circle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.Watchdoc.IdenticodeGenerator
{
	public partial class IdenticonGenerator
	{

		#region Internal Types...

		/// <summary>
		/// String keys for usages and sizes. Those present in SizeDefinitions select a size entry,
		/// and a "sharp" prefix selects the fixed-layout template.
		/// </summary>
		public static class Tokens
		{
			public const string ChromeExtenstion = "chromeExtension";

			public const string UsageGallerySmall = "gallerySmall";

			public const string UsageGalleryLarge = "galleryLarge";

			public const string UsagePullPrintSmall = "pullprintSmall";

			public const string UsagePullPrintExtraSmall = "pullprintExtraSmall";

			public const string SizeLarge = "large";

			public const string PrintApi = "printApi";

			public const string SubfolderName = "identicones";

			public const string UsageAccount = "usageAccount";

			public const string SharpUsageGallerySmall = "sharpGallerySmall";

			public const string SharpUsageGalleryLarge = "sharpGalleryLarge";

			public const string SharpUsagePullPrintSmall = "sharpPullprintSmall";

			public const string SharpUsagePullPrintExtraSmall = "sharpPullprintExtraSmall";

		}
		#endregion

		private static readonly SiouxSink Sioux = new SiouxSink("AUTH", "IdenticonGenerator");

		/// <summary>
		/// Background colours as hex strings. GetBackgroundColor indexes into the palette and
		/// GetDefaultImage reads entry 0, so any palette passed in must not be empty.
		/// </summary>
		public static readonly List<string> DefaultColors = new List<string>()
		{
			"#696969",
			"#c0c0c0",
			"#2f4f4f",
			"#556b2f",
			"#8b4513",
			"#6b8e23",
			"#a52a2a",
			"#2e8b57",
			"#228b22",
			"#800000",
			"#191970",
			"#006400",
			"#808000",
			"#483d8b",
			"#5f9ea0",
			"#778899",
			"#3cb371",
			"#bc8f8f",
			"#663399",
			"#bdb76b",
			"#008b8b",
			"#cd853f",
			"#4682b4",
			"#d2691e",
			"#9acd32",
			"#20b2aa",
			"#cd5c5c",
			"#00008b",
			"#4b0082",
			"#32cd32",
			"#daa520",
			"#8fbc8f",
			"#8b008b",
			"#b03060",
			"#d2b48c",
			"#66cdaa",
			"#9932cc",
			"#ff4500",
			"#ff8c00",
			"#ffa500",
			"#ffd700",
			"#ffff00",
			"#c71585",
			"#0000cd",
			"#7cfc00",
			"#40e0d0",
			"#00ff00",
			"#ba55d3",
			"#00fa9a",
			"#8a2be2",
			"#00ff7f",
			"#4169e1",
			"#e9967a",
			"#dc143c",
			"#00ffff",
			"#00bfff",
			"#9370db",
			"#0000ff",
			"#adff2f",
			"#ff6347",
			"#da70d6",
			"#d8bfd8",
			"#b0c4de",
			"#ff7f50",
			"#ff00ff",
			"#1e90ff",
			"#db7093",
			"#f0e68c",
			"#fa8072",
			"#eee8aa",
			"#ffff54",
			"#6495ed",
			"#dda0dd",
			"#b0e0e6",
			"#90ee90",
			"#87ceeb",
			"#ff1493",
			"#7b68ee",
			"#7fffd4",
			"#ff69b4",
		};

		/// <summary>
		/// Fixed-layout template. {0} is the side and viewBox, {1} the fill, {2} both radius and
		/// centre, {3} font size, {4} text, and {5}/{6} the text position as percentages with
		/// middle anchoring.
		/// </summary>
		public static readonly string
			SvgPattern = @"
			<svg id=""visual"" viewBox=""0 0 {0} {0}"" width=""{0}"" height=""{0}""
				xmlns=""http://www.w3.org/2000/svg""
				xmlns:xlink=""http://www.w3.org/1999/xlink"" version=""1.1"">
				<g fill=""{1}"">
					<circle r=""{2}"" cx=""{2}"" cy=""{2}""></circle>
					<text id=""name"" xml:space=""preserve"" x=""{5}%"" y=""{6}%"" text-anchor=""middle"">
						<tspan id=""Top"" font-family=""Arial"" font-size=""{3}"" fill=""#ffffff"" xml:space=""preserve"">{4}</tspan>
					</text>
				</g>
			</svg>
		";

		/// <summary>
		/// Per usage: side in pixels, then font size and x/y percentages for SvgPattern. Entries
		/// with zeros there are meant for GenerateComputedSvg, which reads only the side.
		/// </summary>
		public static readonly Dictionary<string, (int size, float fontSize, double xPercent, double yPercent)>
			SizeDefinitions = new Dictionary<string, (int size, float fontSize, double xPercent, double yPercent)>()
			{
				{Tokens.SharpUsageGalleryLarge, (122, 55, 48, 60)},
				{Tokens.SharpUsageGallerySmall, (94, 40, 48, 60)},
				{Tokens.SharpUsagePullPrintSmall, (28, 16, 48, 65)},
				{Tokens.SharpUsagePullPrintExtraSmall, (20, 9, 48, 60)},
				{Tokens.SizeLarge, (500, 150, 48, 60)},
				{Tokens.UsagePullPrintSmall, (28, 0, 0, 0)},
				{Tokens.UsagePullPrintExtraSmall, (20, 0, 0, 0)},
				{Tokens.PrintApi, (48, 0, 0, 0)},
				{Tokens.UsageAccount, (70, 0, 0, 0)},
				{Tokens.ChromeExtenstion, (38, 0, 0, 0)}
			};

		/// <summary>
		/// Computed template. {5} and {6} are absolute pixel coordinates of the text's left edge
		/// and baseline, and weight 600 matches the width table.
		/// </summary>
		public static readonly string
			ComputedSvgPattern = @"
			<svg id=""visual"" viewBox=""0 0 {0} {0}"" width=""{0}"" height=""{0}"" xmlns=""http://www.w3.org/2000/svg"" xmlns:xlink=""http://www.w3.org/1999/xlink"" version=""1.1"">
				<g fill=""{1}"">
					<circle r=""{2}"" cx=""{2}"" cy=""{2}""></circle>
					<text id=""name"" x=""{5}"" y=""{6}"">
						<tspan id=""Top"" font-family=""Arial"" font-size=""{3}"" font-weight=""600"" fill=""#ffffff"">{4}</tspan>
					</text>
				</g>
			</svg>";

		/// <summary>
		/// Line height as a fraction of font size; GenerateComputedSvg multiplies it by the chosen
		/// size to centre the baseline.
		/// </summary>
		public static double ArialFontSizeW600BaseHeight = 0.75;

		/// <summary>
		/// Advance width of each character as a fraction of font size. It is summed over the text
		/// and multiplied by a candidate font size to get the text width in pixels.
		/// </summary>
		public static readonly Dictionary<char, double> ArialFontSizeW600 =
			new Dictionary<char, double>()
			{
				{ ' ', 0.27783203125 },
				{ '!', 0.3330078125 },
				{ '"', 0.47412109375 },
				{ '#', 0.55615234375 },
				{ '$', 0.55615234375 },
				{ '%', 0.88915921875 },
				{ '&', 0.72216828125 },
				{ '\'', 0.23779296875 },
				{ '(', 0.3330078125 },
				{ ')', 0.3330078125 },
				{ '*', 0.38916015625 },
				{ '+', 0.583984375 },
				{ ',', 0.27783203125 },
				{ '-', 0.01685 },
				{ '.', 0.27783203125 },
				{ '/', 0.27783203125 },
				{ '0', 0.55615234375 },
				{ '1', 0.5015284375 },
				{ '2', 0.55615234375 },
				{ '3', 0.55615234375 },
				{ '4', 0.55615234375 },
				{ '5', 0.55615234375 },
				{ '6', 0.55615234375 },
				{ '7', 0.55615234375 },
				{ '8', 0.55615234375 },
				{ '9', 0.55615234375 },
				{ ':', 0.3330078125 },
				{ ';', 0.3330078125 },
				{ '<', 0.583984375 },
				{ '=', 0.583984375 },
				{ '>', 0.583984375 },
				{ '?', 0.61083984375 },
				{ '@', 0.97509640625 },
				{ 'A', 0.72216828125 },
				{ 'B', 0.72216828125 },
				{ 'C', 0.72216828125 },
				{ 'D', 0.72216828125 },
				{ 'E', 0.6669921875 },
				{ 'F', 0.61083984375 },
				{ 'G', 0.77783140625 },
				{ 'H', 0.72216828125 },
				{ 'I', 0.27783203125 },
				{ 'J', 0.55615234375 },
				{ 'K', 0.72216828125 },
				{ 'L', 0.61083984375 },
				{ 'M', 0.8330078125 },
				{ 'N', 0.72216828125 },
				{ 'O', 0.77783140625 },
				{ 'P', 0.6669921875 },
				{ 'Q', 0.77783140625 },
				{ 'R', 0.72216828125 },
				{ 'S', 0.6669921875 },
				{ 'T', 0.61083984375 },
				{ 'U', 0.72216828125 },
				{ 'V', 0.6669921875 },
				{ 'W', 0.9438465625 },
				{ 'X', 0.6669921875 },
				{ 'Y', 0.6669921875 },
				{ 'Z', 0.61083984375 },
				{ '[', 0.3330078125 },
				{ '\\', 0.27783203125 },
				{ ']', 0.3330078125 },
				{ '^', 0.583984375 },
				{ '_', 0.55615234375 },
				{ '`', 0.3330078125 },
				{ 'a', 0.55615234375 },
				{ 'b', 0.61083984375 },
				{ 'c', 0.55615234375 },
				{ 'd', 0.61083984375 },
				{ 'e', 0.55615234375 },
				{ 'f', 0.3330078125 },
				{ 'g', 0.61083984375 },
				{ 'h', 0.61083984375 },
				{ 'i', 0.27783203125 },
				{ 'j', 0.27783203125 },
				{ 'k', 0.55615234375 },
				{ 'l', 0.27783203125 },
				{ 'm', 0.88915921875 },
				{ 'n', 0.61083984375 },
				{ 'o', 0.61083984375 },
				{ 'p', 0.61083984375 },
				{ 'q', 0.61083984375 },
				{ 'r', 0.38916015625 },
				{ 's', 0.55615234375 },
				{ 't', 0.3330078125 },
				{ 'u', 0.61083984375 },
				{ 'v', 0.55615234375 },
				{ 'w', 0.77783140625 },
				{ 'x', 0.55615234375 },
				{ 'y', 0.55615234375 },
				{ 'z', 0.5 },
				{ '{', 0.38916015625 },
				{ '|', 0.27978515625 },
				{ '}', 0.38916015625 },
				{ '~', 0.583984375 },
				{ '�', 0.97119015625 }
			};

		/// <summary>
		/// Watchdoc context.
		/// </summary>
		public WatchdocContext Watchdoc { get; }

		/// <summary>
		/// Fallback key for GetSizes. It must itself be a key of SizeDefinitions, or the lookup
		/// there throws KeyNotFoundException.
		/// </summary>
		public string DefaultSize { get; }

		/// <summary>
		/// List of colors used for generation of multicolored
		/// backgrounds for identicons, default values are <see cref="DefaultColors"/>.
		/// </summary>
		public List<string> Palette { get; }

		public string TextColor { get; }

		/// <summary>
		/// Uses the default palette, black text colour and the "large" size as fallback.
		/// </summary>
		public IdenticonGenerator(WatchdocContext watchdoc) :
			this(watchdoc, DefaultColors, "#000000", Tokens.SizeLarge)
		{

		}

		public IdenticonGenerator(WatchdocContext watchdoc, List<string> palette, string textColor, string defaultSize)
		{
			Watchdoc = watchdoc;
			Palette = palette;
			TextColor = textColor;
			DefaultSize = defaultSize;
		}

		/// <summary>
		/// Generate the SVG identicon of specified user. The background color is derived from
		/// the user's identifier.
		/// </summary>
		public string GenerateIdenticon(string fullName, string userId, string usage)
		{
			Contract.NotNull(fullName, nameof(fullName));
			Contract.NotNull(userId, nameof(userId));

			string text = GetIdText(fullName);

			// A name made only of spaces and hyphens yields no initials, so the plain circle is
			// returned and userId's colour is not used.
			if (string.IsNullOrEmpty(text))
				return GetDefaultImage(usage);


			string colorBkg = GetBackgroundColor(userId);

			var sizes = GetSizes(usage);

			int sizePx = sizes.size;
			float fontSize = sizes.fontSize;
			double xPercent = sizes.xPercent;
			double yPercent = sizes.yPercent;			

			// sharp identicons
			if (usage.StartsWith("sharp", StringComparison.OrdinalIgnoreCase))
			{
				// The prefix test ignores case, but the size lookup does not, so
				// "SharpGalleryLarge" takes this branch with the DefaultSize entry.
				return GenerateSvg(text, (colorBkg, TextColor), sizePx, fontSize, xPercent, yPercent);
			}

			return GenerateComputedSvg(text, (colorBkg, TextColor), sizePx);
		}

		private string GetBackgroundColor(string userId)
		{
			Contract.NotNullOrEmpty(userId, nameof(userId));

			// C# % keeps the dividend's sign, so a negative hash gives a remainder in (-Count, 0]
			// and negating brings it into range; e.g. hash -83 with 80 colours gives -3, then 3.
			// The colour follows the runtime's string hash for userId.
			int idx = userId.GetHashCode() % Palette.Count;
			if (idx < 0) idx = -idx;

			return Palette[idx];
		}

		/// <summary>
		/// Parse user's full name to get first letter of all its words (but maximum 4 letters).
		/// </summary>
		private string GetIdText(string fullName)
		{
			// For example, "jean-paul de la tour" splits into five words, giving "jpdlt", which is
			// cut to "JPDL" below.
			string[] names = fullName.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
			string idText = string.Empty;

			foreach (string item in names)
			{
				if (!string.IsNullOrEmpty(item))
					idText += item[0];
			}

			if (idText.Length > 4)
				idText = idText.Substring(0, 4);

			// Invariant culture keeps the initials the same whatever the current culture is.
			return idText.ToUpperInvariant();
		}

		/// <summary>
		/// Image of a user whose name gives no initials: the plain circle of the usage's size, in the
		/// first colour of the palette.
		/// </summary>
		private string GetDefaultImage(string usage)
		{
			var sizes = GetSizes(usage);
			// Empty text with the usage's size gives just the coloured circle, whichever template
			// the usage would normally use.
			return GenerateSvg(string.Empty, (Palette[0], TextColor), sizes.size, sizes.fontSize, sizes.xPercent, sizes.yPercent);
		}

		private (int size, float fontSize, double xPercent, double yPercent) GetSizes(string usage)
		{
			// The default dictionary comparer is case-sensitive, so a usage differing only in case
			// falls back to DefaultSize.
			if (!SizeDefinitions.TryGetValue(usage, out var sizes))
			{
				sizes = SizeDefinitions[DefaultSize];
			}

			return sizes;
		}

		private string GenerateSvg(string text, (string colorBkg, string colorFont) colors, int sizePx, float fontSize, double xPercent, double yPercent)
		{
			// Integer division; every side in SizeDefinitions is even, so the circle touches all
			// four edges, e.g. 122 gives 61.
			int centrePx = sizePx / 2;

			// string.Format uses the current culture, but the table values are whole numbers, so
			// no decimal separator appears.
			var result = string.Format(SvgPattern, sizePx, colors.colorBkg, centrePx, fontSize, text, xPercent, yPercent);

			return result;
		}

		private static string RemoveDiacritics(string text)
		{
			// FormD splits accented letters into a base letter plus combining marks, the loop
			// drops those marks, and FormC recombines the rest; e.g. "É" becomes "E".
			string normalizedString = text.Normalize(NormalizationForm.FormD);

			StringBuilder stringBuilder = new StringBuilder(normalizedString.Length);

			for (int i = 0; i < normalizedString.Length; i++)
			{
				char c = normalizedString[i];
				UnicodeCategory unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
				if (unicodeCategory != UnicodeCategory.NonSpacingMark)
				{
					stringBuilder.Append(c);
				}
			}

			return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
		}

		private string GenerateComputedSvg(string text, (string colorBkg, string colorFont) colors, int sizePx)
		{
			int centrePx = sizePx / 2;

			// The stripped text is used only to measure width against the table; the original
			// initials are what goes into the SVG.
			var normalizedText = RemoveDiacritics(text);

			double textPercentWidth = 0, textFontSize = 0, lineHeight = 0, xFinal = 0, yFinal = 0;

			Func<double, double, double, double, bool> checkPointInCircle;

			double textMaxWidthAdjusted;

			#region Get Character Percentage Widths

			foreach (char character in normalizedText)
			{
				//Check if the Char width exists in the dictionary 
				if (ArialFontSizeW600.TryGetValue(character, out var value))
				{
					textPercentWidth += value;
				}
				else
				{
					//Else add the average of all the arial widths to the total width
					textPercentWidth += ArialFontSizeW600.Values.Average();
				}
			}

			#endregion

			#region Calculate text x and y position
			// Radius is taken as xCentre, which holds because the circle is centred at (centrePx,
			// centrePx) with radius centrePx.
			checkPointInCircle = (xPoint, yPoint, xCentre, yCentre) =>
			{
				//(x2 - x1)^2 + (y2 - y1)^2 <= r^2
				return (Math.Pow(xPoint - xCentre, 2) + Math.Pow(yPoint - yCentre, 2)) <= Math.Pow(xCentre, 2);
			};

			// Four initials get no side padding; other lengths keep 5% of the side on each edge.
			int percentageSidePadding = text.Length switch
			{
				4 => 0,
				_ => 5
			};

			// For example, side 48 gives ceil(2.4) = 3 px of padding, so circleSize is 48 - 6 =
			// 42.
			textMaxWidthAdjusted = Math.Ceiling(sizePx * percentageSidePadding / (double)100);

			var circleSize = Math.Floor(sizePx - (2 * textMaxWidthAdjusted));

			// The starting font size shrinks as the number of letters grows; e.g. side 48 with two
			// letters starts at round(24.96) = 25.
			double size = text.Length switch
			{
				1 => Math.Round(sizePx * 0.73),
				2 => Math.Round(sizePx * 0.52),
				3 => Math.Round(sizePx * 0.375),
				4 => Math.Round(sizePx * 0.29),
				_ => 4
			};
			// Counts the size down until the text width fits circleSize and the padded top-left
			// corner lies inside the circle. If nothing passes, size ends at 1, and the position
			// comes from the last size that fit, or stays 0.
			for (; size > 1; size--)
			{
				textFontSize = textPercentWidth * size;

				if (textFontSize <= circleSize)
                {
					// Trace for "JD" on side 48: width ≈ 1.278 × 25 ≈ 31.96 ≤ 42, and lineHeight
					// 18.75 puts x ≈ 8.02 and y ≈ 33.38. The corner (5.02, 30.38) gives ≈ 401 ≤
					// 576, so size 25 is accepted.
					lineHeight = ArialFontSizeW600BaseHeight * size;
                    xFinal = centrePx - textFontSize / 2;
                    yFinal = centrePx + lineHeight / 2;

                    if (
                        checkPointInCircle(xFinal - (int)textMaxWidthAdjusted, yFinal - (int)textMaxWidthAdjusted, centrePx, centrePx)
                    )
                        break;
                }
            }

			// Rounded here and cast to int for the template, so "JD" gets x = 8 and y = 33.
			xFinal = Math.Round(xFinal);
			yFinal = Math.Round(yFinal);

			#endregion

			// Slot {3} gets size, the chosen font size; textFontSize holds the text's pixel width,
			// not a font size.
			var result = string.Format(ComputedSvgPattern, sizePx, colors.colorBkg, centrePx, size, text, (int)xFinal, (int)yFinal);

			return result;
		}
	}
}
