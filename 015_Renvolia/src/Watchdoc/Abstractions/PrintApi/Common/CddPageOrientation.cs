using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the CDD page orientation capability.</summary>
	[PublicAPI]
	public sealed class CddPageOrientation
	{
		/// <summary>Option for the Print Job page orientation.</summary>
		[JsonProperty("option")]
		public CddPageOrientationOption[] Options { get; set; }

		/// <summary>Creates a page orientation capability with the given options.</summary>
		public static CddPageOrientation Create(params CddPageOrientationOption[] options)
		{
			// At least one option is required. A call with no arguments passes an empty params
			// array and fails the contract.
			Contract.NotNullOrEmpty(options);

			return new CddPageOrientation() { Options = options };
		}

		/// <summary>Page orientation types</summary>
		public static class Types
		{
			/// <summary>Dimension X is horizontal. Dimension Y is vertical.</summary>
			public const string Portrait = "PORTRAIT";

			/// <summary>Dimension X is vertical. Dimension Y is horizontal.</summary>
			public const string Landscape = "LANDSCAPE";

			/// <summary>Tells the device to automatically select the orientation of the document based on the content.</summary>
			public const string Auto = "AUTO";
		}
	}

	/// <summary>Describes a single option for the CDD page orientation capability.</summary>
	[PublicAPI]
	public sealed class CddPageOrientationOption
	{
		/// <summary>Type of the option.</summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Set to true, when the option is the default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }

		/// <summary>Creates a page orientation option of the given type.</summary>
		public CddPageOrientationOption Create(string type, bool isDefault = false)
		{
			// The type must be non-blank but is not matched against the constants. The new option
			// is returned, and this instance is left unchanged.
			Contract.NotNullOrWhiteSpace(type);

			return new CddPageOrientationOption() { Type = type, IsDefault = isDefault };
		}

		/// <summary>Indicates that this option should be set as the default when missing.</summary>
		public CddPageOrientationOption AsDefault()
		{
			// This sets the flag on this instance and returns it for chaining. Other options keep
			// their own flag.
			this.IsDefault = true;
			return this;
		}

		/// <inheritdoc cref="CddPageOrientation.Types.Portrait"/>
		public static CddPageOrientationOption Portrait()
		{
			// The shortcuts leave IsDefault false, so chain AsDefault to make one of them the
			// default.
			return new CddPageOrientationOption() { Type = CddPageOrientation.Types.Portrait };
		}

		/// <inheritdoc cref="CddPageOrientation.Types.Landscape"/>
		public static CddPageOrientationOption Landscape()
		{
			return new CddPageOrientationOption() { Type = CddPageOrientation.Types.Landscape };
		}


		/// <inheritdoc cref="CddPageOrientation.Types.Auto"/>
		public static CddPageOrientationOption Auto()
		{
			return new CddPageOrientationOption() { Type = CddPageOrientation.Types.Auto };
		}
	}
}
