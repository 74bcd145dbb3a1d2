/*
 * Turns a printer's IPP attribute JSON into named facts: vendor and model from the make-and-model
 * text, firmware, supported options with their defaults, and finally a capability map. Rules are
 * linked by key, not by call. Each rule reads earlier results through `values` and declares them
 * in Prerequisites. Vendor feeds IsSupported, and IsSupported gates every option rule.
 * CreationAttributesSupported decides which of the two IppAttrCapabilities rules applies.
 * CopiesSupported and IppAttrCapabilities each have two rules that produce the same key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.ExpertSystem;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using static Renvolia.FinishingEdition.IppAttributes.IppAttributeCapabilities;
using Renvolia.Serialization.Json;
using Renvolia.SpoolEditing.IppAttributes.Models;

namespace Renvolia.SpoolEditing.IppAttributes.IppAttributeComputerRules
{
	public static class IppModelRules
	{
		/// <summary>
		/// Returned alongside the rule list so callers can tell which rule set produced a result;
		/// it belongs with the rules below.
		/// </summary>
		public static readonly string RULES_VERSION = "1.2";

		/// <summary>
		/// IsSupported checks the Vendor result against this set. Each entry is one of the tokens
		/// GetBrand returns, so adding a vendor means adding it both here and in GetBrand's prefix
		/// checks.
		/// </summary>
		public static HashSet<string> SupportedVendors = new HashSet<string>()
		{
			"km",
			"ricoh",
			"sharp",
			"hp",
			"xerox",
			"epson"
		};

		/// <summary>
		/// Builds a new list of rule objects on every call, so callers get their own instances
		/// paired with RULES_VERSION.
		/// </summary>
		public static (string rulesVersion, List<IppAttributeComputerRule>) GetModelRules()
		{
			return (RULES_VERSION, new List<IppAttributeComputerRule>()
		{
			new IppAttributeComputerRule()
			{
				// Maps the start of printer-make-and-model to a short vendor token using
				// case-insensitive prefix checks. For example, "KONICA MINOLTA bizhub C300i" gives
				// "km" and "HP LaserJet M507" gives "hp". A null or empty attribute, or an
				// unmatched prefix, yields Invalid.
				Id="GetBrand",
				Key = "Vendor",
				Reliability = 1,
				Prerequisites = null,
				Execution = (values, ippAttr, ct) =>
				{
					var model= ippAttr.Get<string>("printer-make-and-model");
					if(string.IsNullOrEmpty(model))
						return Task.FromResult(DetectedValue.Invalid);

					if (model.StartsWith("konica minolta", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("km", 1, false, default));

					if (model.StartsWith("ricoh", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("ricoh", 1, false, default));

					if (model.StartsWith("sharp", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("sharp", 1, false, default));

					if (model.StartsWith("hp", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("hp", 1, false, default));

					if (model.StartsWith("epson", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("epson", 1, false, default));

					if (model.StartsWith("xerox", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create("xerox", 1, false, default));

					return Task.FromResult(DetectedValue.Invalid);
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetModel",
				Key = "Model",
				Reliability = 1,
				Prerequisites = null,
				Execution = (values, ippAttr, ct) =>
				{
					// Strips the brand prefix plus one separator character, then lowercases the
					// rest. Each Substring start is the prefix length plus one: "konica minolta"
					// has 14 characters, so it uses 15, and "hp" uses 3. So "RICOH IM C3000"
					// becomes "im c3000". Substring needs the string to be at least as long as the
					// start index, so a value that is only the brand name, such as "Ricoh", throws
					// rather than returning Invalid.
					var model= ippAttr.Get<string>("printer-make-and-model");
					if(string.IsNullOrEmpty(model))
						return Task.FromResult(DetectedValue.Invalid);

					if (model.StartsWith("konica minolta", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(15).ToLowerInvariant(), 1, false, default));

					if (model.StartsWith("ricoh", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(6).ToLowerInvariant(), 1, false, default));

					if (model.StartsWith("sharp", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(6).ToLowerInvariant(), 1, false, default));

					if (model.StartsWith("hp", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(3).ToLowerInvariant(), 1, false, default));

					if (model.StartsWith("epson", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(6).ToLowerInvariant(), 1, false, default));

					if (model.StartsWith("xerox", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Create(model.Substring(6).ToLowerInvariant(), 1, false, default));

					return Task.FromResult(DetectedValue.Invalid);
				}
			},

			new IppAttributeComputerRule()
			{
				Id="IsSupported",
				Key = "IsSupported",
				Reliability = 1,
				Prerequisites = Prerequisite.Completed("Vendor"),
				Execution = (values, ippAttr, ct) =>
				{
					// Always yields a bool rather than Invalid: false when Vendor is absent from
					// `values` or names a vendor outside SupportedVendors.
					return Task.FromResult(DetectedValue.Create(values.TryGetValue("Vendor", out var vendor) && SupportedVendors.Contains(vendor.As<string>()), 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetFirmware",
				Key = "FirmwareVersion",
				Reliability = 1,
				Prerequisites = null,
				Execution = (values, ippAttr, ct) =>
				{
					
					// The firmware attribute may arrive as a single JSON string or as an array.
					// For an array, only the first element is kept; any other shape, or an empty
					// array, becomes null and then Invalid.
					var firmwareString = ippAttr["printer-firmware-string-version"] switch
					{
						JsonString s => s.Value,					
						JsonArray a when a.Count > 0 => a[0].As<string>(),
						_ => null
					};

					if (string.IsNullOrEmpty(firmwareString))
						return Task.FromResult(DetectedValue.Invalid);

					return Task.FromResult(DetectedValue.Create(firmwareString, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetDocTypesSupported",
				Key = "DocTypesSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// A missing document-format-supported attribute yields Invalid. Otherwise it
					// may be an array or a single value, and the two are handled differently.
					if(!ippAttr.TryGetValue("document-format-supported", out var supported))
						return Task.FromResult(DetectedValue.Invalid);

					// For an array, the converted list only checks that the array is non-empty.
					// The result stored is the original JSON value `supported`, not the
					// List<string>.
					if(supported.IsArray)
					{
						var array = supported.As<List<string>>();
						if (array == null || array.Count == 0)
							return Task.FromResult(DetectedValue.Invalid);
                        return Task.FromResult(DetectedValue.Create(supported, 1, false, default));
                    }

					// A single value is kept as a string, except that a lone
					// "application/octet-stream" is treated as no useful format information and
					// yields Invalid.
					var documentFormat = supported.As<string>();
					if (string.Equals(documentFormat, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
						return Task.FromResult(DetectedValue.Invalid);

					return Task.FromResult(DetectedValue.Create(documentFormat, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetCreationAttributesSupported",
				Key = "CreationAttributesSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// Both the IppAttrCapabilities rule and the Sharp copies rule read this list
					// from `values`. A null or empty list yields Invalid.
					var creationAttributes = ippAttr.Get<List<string>>("job-creation-attributes-supported");
					if (creationAttributes == null || creationAttributes.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);

					return Task.FromResult(DetectedValue.Create(creationAttributes, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetMediaSourcesSupported",
				Key = "MediaSourceSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					var mediaSources = ippAttr.Get<List<string>>("media-source-supported");
					if (mediaSources == null || mediaSources.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);

					return Task.FromResult(DetectedValue.Create(mediaSources, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetCopiesSupported",
				Key = "CopiesSupported",
				Reliability =.9,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// copies-supported must be a JSON object with both Min and Max, and
					// copies-default must also be present. If any of the three is missing, the
					// result is Invalid. For example, Min 1, Max 9999 and default 1 give a
					// RangeWithDefault of 1..9999 with default 1.
					var copiesSupported = ippAttr.GetObject("copies-supported");
					if (copiesSupported == null)
						return Task.FromResult(DetectedValue.Invalid);

					var min = copiesSupported.Get<int?>("Min");
					var max = copiesSupported.Get<int?>("Max");

					if (min == null || max == null)
						return Task.FromResult(DetectedValue.Invalid);

					var defaultCopiesNull = ippAttr.Get<int?>("copies-default");
					if (defaultCopiesNull == null)
						return Task.FromResult(DetectedValue.Invalid);

					var range = new RangeWithDefault()
					{
						Min = min.Value,
						Max = max.Value,
						Default = defaultCopiesNull.Value
					};

					return Task.FromResult(DetectedValue.Create(range, 1, false, default));				
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetCopiesSupportedSharp",
				Key = "CopiesSupported",
				Reliability =.9,
				Prerequisites = Prerequisite.And(Prerequisite.True("IsSupported"),Prerequisite.EqualTo("Vendor","sharp", true),Prerequisite.Exists("CreationAttributesSupported", false)),
				Execution = (values, ippAttr, ct) =>
				{
					// Applies only to sharp devices that meet the CreationAttributesSupported
					// prerequisite. It does not read copies-supported; it uses a fixed 1..999
					// range when copies-default exists and "copies" is listed as a creation
					// attribute. It shares the key CopiesSupported and the 0.9 reliability with
					// GetCopiesSupported.
					var defaultCopies = ippAttr.Get<int?>("copies-default");
					var jobAttributes = values.Get<List<string>>("CreationAttributesSupported");

					if(defaultCopies != null && jobAttributes?.Contains("copies") == true)
					{
						var range = new RangeWithDefault()
						{
							Min = 1,
							Max = 999,
							Default = defaultCopies.Value
						};

						return Task.FromResult(DetectedValue.Create(range, 1, false, default));
                    }
					else
						return Task.FromResult(DetectedValue.Invalid);

				}
			},

			new IppAttributeComputerRule()
			{
				Id="IsRangeSupported",
				Key = "PageRangeSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// page-ranges-supported is read as a nullable bool. Only a missing or
					// unreadable value yields Invalid; an explicit false is a valid result.
					var support = ippAttr.Get<bool?>("page-ranges-supported");
					if (support == null)
						return Task.FromResult(DetectedValue.Invalid);

					return Task.FromResult(DetectedValue.Create(support, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetSidesSupported",
				Key = "SidesSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// The supported list and the default are both required. Either one being
					// absent or empty yields Invalid rather than a partial result.
					var sidesSupported= ippAttr.Get<List<string>>("sides-supported");
					if (sidesSupported == null || sidesSupported.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);

					var defaultSide= ippAttr.Get<string>("sides-default");
					if (string.IsNullOrEmpty(defaultSide))
						return Task.FromResult(DetectedValue.Invalid);

					var sideResult = new SupportedWithDefault<string>()
					{
						Supported = sidesSupported,
						Default = defaultSide
					};

					return Task.FromResult(DetectedValue.Create(sideResult, 1, false, default));
				}
			},
			
			new IppAttributeComputerRule()
			{
				Id="GetMediaSupported",
				Key = "MediaSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					var mediaSupported= ippAttr.Get<List<string>>("media-supported");
					if (mediaSupported == null || mediaSupported.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);

					var defaultMedia= ippAttr.Get<string>("media-default");
					if (string.IsNullOrEmpty(defaultMedia))
						return Task.FromResult(DetectedValue.Invalid);

					var mediaResult = new SupportedWithDefault<string>()
					{
						Supported = mediaSupported,
						Default = defaultMedia
					};

					return Task.FromResult(DetectedValue.Create(mediaResult, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetNumberUpSupported",
				Key = "NumberUpSupported",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// number-up-supported may be an array or a scalar. A scalar is wrapped in a
					// one-element list, so Supported is always a list; an empty array yields
					// Invalid.
					if(!ippAttr.TryGetValue("number-up-supported",out var supportedVal))
						return Task.FromResult(DetectedValue.Invalid);

					List<int> numbers=null;
					if (supportedVal.IsArray)
					{
						numbers = supportedVal.As<List<int>>();
						if (numbers == null || numbers.Count == 0)
							return Task.FromResult(DetectedValue.Invalid);
					}
					else
						numbers = new List<int>() {supportedVal.As<int>(1)};

					var defaultNumber= ippAttr.Get<int?>("number-up-default");
					if (defaultNumber == null)
						return Task.FromResult(DetectedValue.Invalid);

					var numberResult = new SupportedWithDefault<int>()
					{
						Supported = numbers,
						Default = defaultNumber.Value
					};

					return Task.FromResult(DetectedValue.Create(numberResult, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id="GetColorSupported",
				Key = "ColorSuppored",
				Reliability =1,
				Prerequisites = Prerequisite.True("IsSupported"),
				Execution = (values, ippAttr, ct) =>
				{
					// The key "ColorSuppored" is written this way here and also in the
					// GetIppAttrCapabilitiesFromResult prerequisites and lookup. The strings have
					// to match exactly for that rule to find this result.
					var colorModes = ippAttr.Get<List<string>>("print-color-mode-supported");
					if (colorModes == null || colorModes.Count == 0)
						return Task.FromResult(DetectedValue.Invalid);

					var defaultColorMode= ippAttr.Get<string>("print-color-mode-default");
					if (string.IsNullOrEmpty(defaultColorMode))
						return Task.FromResult(DetectedValue.Invalid);

					var colorModesWithDefault = new SupportedWithDefault<string>()
					{
						Supported = colorModes,
						Default = defaultColorMode
					};

					return Task.FromResult(DetectedValue.Create(colorModesWithDefault, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id = "GetIppAttrCapabilities",
				Key = "IppAttrCapabilities",
				Reliability = 1,
				Prerequisites = Prerequisite.And(Prerequisite.True("IsSupported"),Prerequisite.Exists("CreationAttributesSupported", true)),
				Execution = (values, ippAttr, ct) =>
				{
					// Each capability is true when the printer accepts the matching IPP attribute
					// at job creation: print-color-mode for Mono, page-ranges for DeletePages,
					// sides for Duplex, media-col for Tray and media for MediaSize.
					var creationAttributes = values.Get<HashSet<string>>("CreationAttributesSupported", true);

					var result= new Dictionary<string, bool>()
					{
						{ Tokens.Mono, creationAttributes.Contains("print-color-mode")},
						{Tokens.Copies,creationAttributes.Contains("copies")},
						{Tokens.DeletePages, creationAttributes.Contains("page-ranges") },
						{ Tokens.Duplex,creationAttributes.Contains("sides")},
						{ Tokens.Tray, creationAttributes.Contains("media-col")},
						{ Tokens.MediaSize, creationAttributes.Contains("media") }
					};
					
					return Task.FromResult(DetectedValue.Create(result, 1, false, default));
				}
			},

			new IppAttributeComputerRule()
			{
				Id = "GetIppAttrCapabilitiesFromResult",
				Key = "IppAttrCapabilities",
				Reliability = 1,
				Prerequisites = Prerequisite.And(Prerequisite.Not(Prerequisite.Exists("CreationAttributesSupported", true)), 
												Prerequisite.True("IsSupported"),
												Prerequisite.Completed("ColorSuppored"),
 												Prerequisite.Completed("CopiesSupported"),
												Prerequisite.Completed("PageRangeSupported"),
												Prerequisite.Completed("SidesSupported"),
												Prerequisite.Completed("MediaSourceSupported"),
												Prerequisite.Completed("MediaSupported")
 												),
				Execution = (values, ippAttr, ct) =>
				{
					// Used when creation attributes are unavailable, so each capability is
					// inferred from the option rules' results instead. Because the comparisons use
					// null-conditional operators, a missing result or list compares as false
					// rather than throwing. For example, color modes ["monochrome","color"] give
					// Mono = true, while a single mode gives false.
					var result= new Dictionary<string, bool>();

					var color=values.Get<SupportedWithDefault<string>?>("ColorSuppored");
					result[Tokens.Mono] = color?.Supported?.Count > 1;
					
					var copies = values.Get<RangeWithDefault?>("CopiesSupported");
					// Copies counts as a capability only when the range allows a choice: 1..999
					// gives true, 1..1 gives false, and a missing range gives false.
					result[Tokens.Copies] = copies != null && copies.Value.Min != copies.Value.Max;

					var pageRange = values.Get<bool?>("PageRangeSupported");
					// DeletePages is set to false regardless of the PageRangeSupported value read
					// above.
					result[Tokens.DeletePages] = false;

					var sides = values.Get<SupportedWithDefault<string>?>("SidesSupported");
					result[Tokens.Duplex] = sides?.Supported?.Count > 1;

					var trays = values.Get<List<string>>("MediaSourceSupported");
					// Tray needs more than one media source, so a single tray or a missing list
					// both give false.
					result[Tokens.Tray] = trays?.Count > 1;

					var media = values.Get<SupportedWithDefault<string>?>("MediaSupported");
					// MediaSize follows the same rule as color and sides: true only when more than
					// one media size is listed.
					result[Tokens.MediaSize] = media?.Supported?.Count > 1;

					return Task.FromResult(DetectedValue.Create(result, 1, false, default));
				}
			},
		});
		}
	}
}
