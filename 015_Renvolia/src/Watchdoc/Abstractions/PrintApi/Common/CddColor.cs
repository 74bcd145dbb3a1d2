using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the CDD color capability.</summary>
	[PublicAPI]
	public sealed class CddColor
	{
		/// <summary>Option for the Print Job color.</summary>
		[JsonProperty("option")]
		public CddColorOption[] Options { get; set; }

		/// <summary>Adds a new vendor-specific color option and returns an update option object.</summary>
		public CddColor Add(CddColorOption option)
		{
			// A null option is ignored and this same instance is returned, not a new one.
			if (option == null) return this;

			// Options must already be set. The capability is not changed in place: a new array one
			// longer is built, the existing options are copied in order, and the added option goes
			// last. For example, two options become three, with the new one at index 2. The option
			// objects themselves are shared with the original.
			var tmp = new CddColorOption[this.Options.Length + 1];
			this.Options.CopyTo(tmp, 0);
			tmp[tmp.Length - 1] = option;

			return new CddColor() { Options = tmp };
		}

		/// <summary>Creates a color capability with the given options.</summary>
		public static CddColor Create(params CddColorOption[] options)
		{
			// Because options is params, Create() with no arguments passes an empty array, which
			// the contract rejects. The array is stored as given.
			Contract.NotNullOrEmpty(options);

			return new CddColor() { Options = options };
		}

		/// <summary>Color types</summary>
		public static class Types
		{
			/// <summary>Marks that the device provides settings for purposes of standard color print.</summary>
			public const string StandardColor = "STANDARD_COLOR";

			/// <summary>Marks that the device provides settings for purposes of standard monochromatic (typically black and white) print.</summary>
			public const string StandardMonochrome = "STANDARD_MONOCHROME";

			/// <summary>Marks that the device provides vendor specific settings that achieve color print at some level of quality.</summary>
			public const string CustomColor = "CUSTOM_COLOR";

			/// <summary>Marks that the device provides vendor specific settings that achieve monochromatic (typically black and white) print at some level of quality.</summary>
			public const string CustomMonochrome = "CUSTOM_MONOCHROME";
			

			/// <summary>Marks that the device supports automatically deciding whether to use color or monochrome (typically black and white) print.</summary>
			public const string Auto = "AUTO";
		}
	}

	/// <summary>Describes a single option for the CDD color capability.</summary>
	[PublicAPI]
	public sealed class CddColorOption
	{
		/// <summary>Type of the option.</summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Vendor id of the option.</summary>
		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }

		/// <summary>Set to true, when the option is the default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }

		/// <summary>Display name of the vendor-specific custom option.</summary>
		[JsonProperty("custom_display_name")]
		public string CustomDisplayName { get; set; }

		/// <summary>Display name of the vendor-specific custom option.</summary>
		[JsonProperty("custom_display_name_localized")]
		public CddLocalizedString[] CustomDisplayNameLocalized { get; set; }

		/// <summary>Creates a color option of the given type and vendor id.</summary>
		public static CddColorOption Create(string type, string vendorId, bool isDefault = false)
		{
			// Both type and vendor id must be non-blank, even though the standard and auto
			// shortcuts below build options without a vendor id.
			Contract.NotNullOrWhiteSpace(type);
			Contract.NotNullOrWhiteSpace(vendorId);

			return new CddColorOption() { Type = type, VendorId = vendorId, IsDefault = isDefault };
		}

		/// <summary>Indicates that this option should be set as the default when missing.</summary>
		public CddColorOption AsDefault()
		{
			// This changes and returns the same instance for chaining. Other options in the list
			// keep their own IsDefault, so a single default is the caller's responsibility.
			this.IsDefault = true;
			return this;
		}

		/// <inheritdoc cref="CddColor.Types.StandardColor"/>
		public static CddColorOption StandardColor()
		{
			// The standard and auto shortcuts leave VendorId and the display names null and
			// IsDefault false. Chain AsDefault to mark one of them.
			return new CddColorOption() { Type = CddColor.Types.StandardColor };
		}

		/// <inheritdoc cref="CddColor.Types.StandardMonochrome"/>
		public static CddColorOption StandardMonochrome()
		{
			return new CddColorOption() { Type = CddColor.Types.StandardMonochrome };
		}

		/// <inheritdoc cref="CddColor.Types.Auto"/>
		public static CddColorOption Auto()
		{
			return new CddColorOption() { Type = CddColor.Types.Auto};
		}

		/// <inheritdoc cref="CddColor.Types.CustomColor"/>
		public static CddColorOption CustomColor(string vendorId, string displayName)
		{
			// Unlike Create, the custom factories check none of their arguments, so a null vendor
			// id or display name is stored as given.
			return new CddColorOption { Type = CddColor.Types.CustomColor, VendorId = vendorId, CustomDisplayName = displayName };
		}

		/// <inheritdoc cref="CddColorOption.CustomColor(string,string)"/>
		public static CddColorOption CustomColor(string vendorId, CddLocalizedString[] displayNames)
		{
			return new CddColorOption { Type = CddColor.Types.CustomColor, VendorId = vendorId, CustomDisplayNameLocalized = displayNames };
		}

		/// <inheritdoc cref="CddColor.Types.CustomMonochrome"/>
		public static CddColorOption CustomMonochrome(string vendorId, string displayName)
		{
			return new CddColorOption { Type = CddColor.Types.CustomMonochrome, VendorId = vendorId, CustomDisplayName = displayName };
		}

		/// <inheritdoc cref="CddColorOption.CustomMonochrome(string,string)"/>
		public static CddColorOption CustomMonochrome(string vendorId, CddLocalizedString[] displayNames)
		{
			return new CddColorOption { Type = CddColor.Types.CustomMonochrome, VendorId = vendorId, CustomDisplayNameLocalized = displayNames };
		}
	}
}
