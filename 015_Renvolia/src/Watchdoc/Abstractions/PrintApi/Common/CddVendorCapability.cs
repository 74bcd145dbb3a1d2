using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes an additional vendor-specific capability that is not available as part of the standard Cloud Print Capabilities:</summary>
	[PublicAPI]
	public sealed class CddVendorCapability
	{
		/// <summary>Identifier of the capability.</summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>Type of the capability.</summary>
		/// <seealso cref="Types"/>
		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>Defines a range of accepted values for the capability. Required for RANGE type.</summary>
		[JsonProperty("range_cap")]
		public CddRangeCapability RangeCap { get; set; }

		/// <summary>Defines a list of accepted values for the capability. Required for SELECT type.</summary>
		[JsonProperty("select_cap")]
		public CddSelectCapability SelectCap { get; set; }

		/// <summary>Defines a singular value of a certain type, that is not necessarily meant to be selectable from some list of options.</summary>
		[JsonProperty("typed_value_cap")]
		public CddTypedValueCapability TypedValueCap { get; set; }

		/// <summary>Display name.</summary>
		[JsonProperty("display_name")]
		public string DisplayName { get; set; }

		/// <summary>Localized strings for display name.</summary>
		[JsonProperty("display_name_localized")]
		public CddLocalizedString[] DisplayNameLocalized { get; set; }

		/// <summary>Creates a vendor capability that allows a single selection from a list of values.</summary>
		public static CddVendorCapability Select(string id, [InstantHandle] [NotNull] CddSelectOption[] options, string displayName)
		{
			// Each argument is checked before anything is built. A failing contract stops the
			// call, so no capability leaves this factory without an id, with an empty option list,
			// or with a blank display name.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNullOrEmpty(options);
			Contract.NotNullOrWhiteSpace(displayName);

			// Only SelectCap is filled, to match Types.Select. RangeCap and TypedValueCap stay
			// null, so the serialized object carries only the field its type requires. The options
			// array is stored by reference, so later changes to it are seen here.
			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.Select,
				SelectCap = new CddSelectCapability { Options = options },
				DisplayName = displayName,
			};
		}

		/// <inheritdoc cref="CddVendorCapability.Select(string,Renvolia.Watchdoc.Abstractions.PrintApi.Common.CddSelectOption[],System.String)"/>
		public static CddVendorCapability Select(string id, [InstantHandle] [NotNull] CddSelectOption[] options, CddLocalizedString[] displayNames)
		{
			// This overload sets DisplayNameLocalized and leaves DisplayName null. The localized
			// array must hold at least one entry.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNullOrEmpty(options);
			Contract.NotNullOrEmpty(displayNames);

			// The same shape as the plain-name overload: SELECT type, options wrapped in a new
			// select capability, and only the localized names set.
			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.Select,
				SelectCap = new CddSelectCapability { Options = options },
				DisplayNameLocalized = displayNames,
			};
		}

		/// <summary>Creates a vendor capability that allows values in a range.</summary>
		public static CddVendorCapability Range(string id, CddRangeCapability capability, string displayName)
		{
			// The RANGE type requires range_cap, so a null capability is rejected here. Its value
			// type, default, min and max are not checked.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNull(capability);
			Contract.NotNullOrWhiteSpace(displayName);

			// Only RangeCap is set, to match Types.Range. The other two capability fields stay
			// null.
			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.Range,
				RangeCap = capability,
				DisplayName = displayName,
			};
		}

		/// <inheritdoc cref="CddVendorCapability.Range(string,Renvolia.Watchdoc.Abstractions.PrintApi.Common.CddRangeCapability,System.String)"/>
		public static CddVendorCapability Range(string id, CddRangeCapability capability, CddLocalizedString[] displayNames)
		{
			// The localized counterpart of the RANGE factory. It needs at least one localized
			// name, and DisplayName stays null.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNull(capability);
			Contract.NotNullOrEmpty(displayNames);

			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.Range,
				RangeCap = capability,
				DisplayNameLocalized = displayNames,
			};
		}

		/// <summary>Creates a vendor capability that specifies a single typed value.</summary>
		public static CddVendorCapability TypedValue(string id, CddTypedValueCapability capability, string displayName)
		{
			// A typed value needs a capability object. Its ValueType and Default are passed
			// through unchecked.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNull(capability);
			Contract.NotNullOrWhiteSpace(displayName);

			// Only TypedValueCap is set, to match Types.TypedValue.
			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.TypedValue,
				TypedValueCap = capability,
				DisplayName = displayName,
			};
		}
		
		/// <inheritdoc cref="CddVendorCapability.TypedValue(string,CddTypedValueCapability,string)"/>
		public static CddVendorCapability TypedValue(string id, CddTypedValueCapability capability, CddLocalizedString[] displayNames)
		{
			// The localized counterpart of the TYPED_VALUE factory. It needs a non-empty names
			// array, and DisplayName stays null.
			Contract.NotNullOrWhiteSpace(id);
			Contract.NotNull(capability);
			Contract.NotNullOrEmpty(displayNames);

			return new CddVendorCapability()
			{
				Id = id,
				Type = Types.TypedValue,
				TypedValueCap = capability,
				DisplayNameLocalized = displayNames,
			};
		}

		/// <summary>Allowed types of vendor capabilities.</summary>
		public static class Types
		{
			/// <summary>Type that allows values in range. Range value has to be specified using range_cap field.</summary>
			public const string Range = "RANGE";

			/// <summary>Type that allows a single selection from a list of values. List of supported values has to be specified using select_cap field.</summary>
			public const string Select = "SELECT";

			/// <summary>Type that specifies a single value.</summary>
			public const string TypedValue = "TYPED_VALUE";
		}
	}

	/// <summary>Describes range of a value</summary>
	[PublicAPI]
	public sealed class CddRangeCapability
	{
		/// <summary>Value of the capability.</summary>
		/// <seealso cref="ValueTypes"/>
		[JsonProperty("value_type")]
		public string ValueType { get; set; }

		/// <summary>Default value of the capability.</summary>
		[JsonProperty("default")]
		public string Default { get; set; }

		/// <summary>Minimum value of the capability.</summary>
		[JsonProperty("min")]
		public string Min { get; set; }

		/// <summary>Maximum value of the capability.</summary>
		[JsonProperty("max")]
		public string Max { get; set; }

		/// <summary>Allowed types of values</summary>
		public static class ValueTypes
		{
			/// <summary>
			/// Default, Min and Max are strings whatever the value type. This constant tells the
			/// reader whether to parse them as a float or an integer.
			/// </summary>
			public const string Float = "FLOAT";
			public const string Integer = "INTEGER";
		}
	}

	/// <summary>Describes a selection capability, with a list of supported values (and a default value).</summary>
	[PublicAPI]
	public sealed class CddSelectCapability
	{
		/// <summary>Allowed options for the capability.</summary>
		[JsonProperty("option")]
		public CddSelectOption[] Options { get; set; }

		/// <summary>Creates a selection capability with the given options.</summary>
		public static CddSelectCapability Create(params CddSelectOption[] options)
		{
			// Because options is params, a call to Create() with no arguments passes an empty
			// array, and the contract rejects it.
			Contract.NotNullOrEmpty(options);

			return new CddSelectCapability() { Options = options };
		}
	}

	/// <summary>Describes a single option in a select capability</summary>
	[PublicAPI]
	public sealed class CddSelectOption
	{
		/// <summary>A value that must be provided for the selected option.</summary>
		[JsonProperty("value")]
		public string Value { get; set; }

		/// <summary>
		/// If set to true, specifies that the client will use this option when the user does not explicitly choose some other option.
		/// Exactly one option must have the is_default field set to true if the field is present.
		/// </summary>
		[JsonProperty("is_default")]
		public bool IsDefault { get; set; }

		/// <summary>A human readable string to display for this option.</summary>
		[JsonProperty("display_name")]
		public string DisplayName { get; set; }

		/// <summary>A human readable string to display for this option.</summary>
		[JsonProperty("display_name_localized")]
		public CddLocalizedString[] DisplayNameLocalized { get; set; }

		/// <summary>Creates a <see cref="CddSelectOption"/> instance, not set as the default.</summary>
		/// <seealso cref="CddSelectOption.AsDefault"/>
		public static CddSelectOption Create(string value, string displayName)
		{
			// Value is only checked for null, so an empty string is accepted as an option value.
			// The display name must not be blank.
			Contract.NotNull(value);
			Contract.NotNullOrWhiteSpace(displayName);

			return new CddSelectOption() { Value = value, DisplayName = displayName };
		}

		/// <inheritdoc cref="CddSelectOption.Create(string,string)"/>
		public static CddSelectOption Create(string value, CddLocalizedString[] displayNames)
		{
			// The localized overload sets DisplayNameLocalized and leaves DisplayName null. At
			// least one localized name is required.
			Contract.NotNull(value);
			Contract.NotNullOrEmpty(displayNames);

			return new CddSelectOption() { Value = value, DisplayNameLocalized = displayNames };
		}

		/// <summary>Indicates that this option should be set as the default when missing.</summary>
		public CddSelectOption AsDefault()
		{
			// This changes and returns the same instance so it can be chained after Create. It
			// does not touch other options, so keeping exactly one default in a list is up to the
			// caller.
			this.IsDefault = true;
			return this;
		}
	}
}
