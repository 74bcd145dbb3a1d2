using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the CDD Dpi capability.</summary>
	[PublicAPI]
	public sealed class CddDpi
	{
		/// <summary>Option for the Print Job Dpi.</summary>
		[JsonProperty("option")]
		public CddDpiOption[] Options { get; set; }

		/// <summary>Creates a dpi capability with the given options.</summary>
		public static CddDpi Create(params CddDpiOption[] options)
		{
			// A dpi capability needs at least one option. No option is checked for having a
			// default or for positive dpi values, so those rules rest with the caller. The array
			// is stored by reference.
			Contract.NotNullOrEmpty(options);

			// Options are kept in the order given, and that order is the order they are serialized
			// in.
			return new CddDpi() { Options = options };
		}
	}

	/// <summary>Describes a single option for the CDD dpi capability.</summary>
	[PublicAPI]
	public sealed class CddDpiOption
	{
		/// <summary>Horizontal dpi setting.</summary>
		[JsonProperty("horizontal_dpi")]
		public int HorizontalDpi { get; set; }

		/// <summary>Vertical dpi setting.</summary>
		[JsonProperty("vertical_dpi")]
		public int VerticalDpi { get; set; }

		/// <summary>Specifies that this option is considered to be default.</summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }

		/// <summary>Unique string that distinguishes one option from another.</summary>
		[JsonProperty("vendor_id")]
		public string VendorId { get; set; }

		/// <summary>
		/// Display name of the vendor-specific custom option. Required when standard options like AUTO,
		/// STANDARD_MONOCHROME, or STANDARD_COLOR are  not being set.
		/// </summary>
		[JsonProperty("custom_display_name")]
		public string CustomDisplayName { get; set; }

		/// <summary>
		/// Display name of the vendor-specific custom option. Required when standard options like AUTO,
		/// STANDARD_MONOCHROME, or STANDARD_COLOR are not being set.
		/// </summary>
		[JsonProperty("custom_display_name_localized")]
		public CddLocalizedString[] CustomDisplayNameLocalized { get; set; }
	}
}
