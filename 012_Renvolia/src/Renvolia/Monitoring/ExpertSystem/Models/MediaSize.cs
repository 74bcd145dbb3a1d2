/*
 * Describes a media format by its names, codes and size in millimetres, and derives its area in
 * cm², its area ratio to A4 and a large-format flag. Every Create overload wraps a single name or
 * code into an array and calls the array overload, which computes the derived values once;
 * ChangeLargeThreshold later recomputes only the flag from the stored ratio.
 */
using System;
using System.Diagnostics;

namespace Renvolia.Monitoring.ExpertSystem.Models
{

	/// <seealso cref="EnumeratedMediaSizes"/>
	[DebuggerDisplay("[{Code}] {Name} ({Width} x {Height})")]
	public sealed class MediaSize
	{
		/// <summary>
		/// Create always compares the A4 ratio against this value, while ChangeLargeThreshold
		/// compares it against its own argument.
		/// </summary>
		public const double DEFAULT_LARGE_TRESHOLD = 1.92;
		private const double SURFACE_A4 = 623.6999999999999;

		/// <summary>Code officiel du média</summary>
		public MediaSizeCode Code { get; set; }
		/// <summary>Noms officiel du média</summary>
		public string Name { get; set; }

		/// <summary>Nom(s) signifiant du média</summary>
		public string[] Names { get; set; }

		/// <summary>Codes associés à ce format</summary>
		public MediaSizeCode[] Codes { get; set; }

		/// <summary>Hauteur en mm</summary>
		public double Height { get; set; }

		/// <summary>Largeur en mm</summary>
		public double Width { get; set; }

		/// <summary>Taille de la surface en cm²</summary>
		public double? SurfaceCm2 { get; set; }

		/// <summary>Ratio de surface par rapport à l'A4</summary>
		public double? RatioA4 { get; set; }

		public bool IsLargeFormat { get; set; }

		private double LargeThreshold = DEFAULT_LARGE_TRESHOLD;

		public override string ToString()
		{
			return this.Name;
		}

		public static MediaSize Create(string name, double widthInMm, double heightInMm, MediaSizeCode code, double? ratioA4 = null, bool? large = null)
		{
			return Create(new[] { name }, widthInMm, heightInMm, new[] { code }, ratioA4, large);
		}

		public static MediaSize Create(string[] names, double widthInMm, double heightInMm, MediaSizeCode code, double? ratioA4 = null, bool? large = null)
		{
			return Create(names, widthInMm, heightInMm, new[] { code }, ratioA4, large);
		}

		public static MediaSize Create(string name, double widthInMm, double heightInMm, MediaSizeCode[] codes, double? ratioA4 = null, bool? large = null)
		{
			return Create(new[] { name }, widthInMm, heightInMm, codes, ratioA4, large);
		}

		public static MediaSize Create(string[] names, double widthInMm, double heightInMm, MediaSizeCode[] codes, double? ratioA4 = null, bool? large = null)
		{
			// Example: 420 x 297 mm gives 124740 / 100 = 1247.4 cm², and a computed ratio of
			// 1247.4 / 623.7 = 2.0, which is large against 1.92.
			double surfaceCm2 = Math.Round((widthInMm * heightInMm) / 100, 5, MidpointRounding.AwayFromZero);
			if (ratioA4 == null) ratioA4 = surfaceCm2 / SURFACE_A4;
			// The first name and code become the official ones, so empty arrays throw here. A zero
			// area or ratio is stored as null, and an explicit large argument overrides the
			// threshold test.
			var size = new MediaSize()
			{
				Code = codes[0],
				Name = names[0],
				Codes = codes,
				Names = names,
				Width = widthInMm,
				Height = heightInMm,
				SurfaceCm2 = surfaceCm2 == 0 ? null : surfaceCm2,
				RatioA4 = ratioA4 == 0 ? null : ratioA4,
				IsLargeFormat = large ?? ((ratioA4 ?? 0) >= DEFAULT_LARGE_TRESHOLD)
			};
			return size;
		}

		public void ChangeLargeThreshold(double threshold)
		{
			this.LargeThreshold = threshold; 
			double? ratioA4 = this.RatioA4;
			// A null ratio always yields false whatever the threshold.
			this.IsLargeFormat = ratioA4.GetValueOrDefault() >= this.LargeThreshold & ratioA4.HasValue;
		}
	}

}
