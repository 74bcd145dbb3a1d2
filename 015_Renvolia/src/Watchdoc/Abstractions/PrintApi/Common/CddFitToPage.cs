using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the fit to page capability</summary>
	[PublicAPI]
	public sealed class CddFitToPage
	{
		/// <summary>Option for the Fit to Page.</summary>
		[JsonProperty("option")]
		public CddFitToPageOption[] Options { get; set; }

		/// <summary>Creates a fit to page capability with the given options.</summary>
		public static CddFitToPage Create(params CddFitToPageOption[] options)
		{
			// A fit-to-page capability needs at least one option. A call with no arguments passes
			// an empty params array, which the contract rejects. The options' types and default
			// flags are not checked, and the array is stored as given.
			Contract.NotNullOrEmpty(options);

			return new CddFitToPage() { Options = options };
		}

		/// <summary>Fit to page types</summary>
		public static class Types
		{
			/// <summary>Marks that the device provides settings for printing without page fitting.</summary>
			public const string NoFitting = "NO_FITTING";

			/// <summary>Marks that the device provides settings for fIt to page.</summary>
			public const string FitToPage = "FIT_TO_PAGE";

			/// <summary>Marks that the device provides settings for grow to page.</summary>
			public const string GrowToPage = "GROW_TO_PAGE";

			/// <summary>Marks that the device provides settings for shrink to page.</summary>
			public const string ShrinkToPage = "SHRINK_TO_PAGE";

			/// <summary>Marks that the device provides settings for fill page.</summary>
			public const string FillPage = "FILL_PAGE";
		}
	}

	/// <summary>Describes a single option for the CDD fit to page capability.</summary>
	[PublicAPI]
	public sealed class CddFitToPageOption
	{
		/// <summary>Type of the option.</summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Set to true, when the option is the default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }
	}
}
