using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes margins capability</summary>
	[PublicAPI]
	public sealed class CddMargins
	{
		/// <summary>
		/// Defines all the margin options the printer supports. Option type STANDARD is not allowed together with option type CUSTOM.
		/// </summary>
		[JsonProperty("option")]
		public CddMarginOption[] Options { get; set; }

		/// <summary>Minimum horizontal resolution that printer supports in dpi.</summary>
		[JsonProperty("min_horizontal_dpi")]
		public int? MinHorizontalDpi { get; set; }

		/// <summary>Maximum horizontal resolution that printer supports in dpi.</summary>
		[JsonProperty("max_horizontal_dpi")]
		public int? MaxHorizontalDpi { get; set; }

		/// <summary>Minimum vertical resolution that printer supports in dpi.</summary>
		[JsonProperty("min_vertical_dpi")]
		public int? MinVerticalDpi { get; set; }

		/// <summary>Maximum vertical resolution that printer supports in dpi.</summary>
		[JsonProperty("max_vertical_dpi")]
		public int? MaxVerticalDpi { get; set; }

		/// <summary>Types of margin options.</summary>
		public static class Types
		{
			/// <summary>No margins are printed</summary>
			public const string Borderless = "BORDERLESS";
			
			/// <summary>Standard pre-defined margins are printed.</summary>
			public const string Standard = "STANDARD";

			/// <summary>Margins are customized by the shared application when manually selected by the end user.</summary>
			public const string Custom = "CUSTOM";
		}
	}

	/// <summary>Describes single margins option</summary>
	[PublicAPI]
	public sealed class CddMarginOption
	{
		/// <summary>Type of margins as defined above.</summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Value of top margin in microns.</summary>
		[JsonProperty("top_microns")]
		public int TopMicrons { get; set; }

		/// <summary>Value of right margin in microns.</summary>
		[JsonProperty("right_microns")]
		public int RightMicrons { get; set; }

		/// <summary>Value of bottom margin in microns.</summary>
		[JsonProperty("bottom_microns")]
		public int BottomMicrons { get; set; }

		/// <summary>Value of left margin in microns.</summary>
		[JsonProperty("left_microns")]
		public int LeftMicrons { get; set; }

		/// <summary>Specifies that this option is considered to be default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }
	}
}
