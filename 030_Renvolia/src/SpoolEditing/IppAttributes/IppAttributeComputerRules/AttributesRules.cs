/*
 * Builds the list of expert-system rules that turn finishing choices stored under temp.* keys,
 * together with printer capability values, into IPP job attributes. Each rule pairs an Id and a
 * target Key with a Reliability and Prerequisites that And together existence checks on one
 * capability value and one temp value. Its Execution reads those values from the store, checks the
 * choice against what the printer supports, and returns DetectedValue.Invalid on any mismatch;
 * otherwise it returns a DetectedValue wrapping one JSON name/value pair. Tray and
 * TrayFromTemplate target the same Key and differ in Reliability (0.8 vs 1) and in where the tray
 * keyword comes from.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Collections;
using Renvolia.ExpertSystem;
using Renvolia.FinishingEdition;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP;
using Renvolia.Spooling.IPP.Models;
using Renvolia.SpoolEditing.IppAttributes.Models;

namespace Renvolia.SpoolEditing.IppAttributes.IppAttributeComputerRules
{
	public static class AttributesRules
	{
		/// <summary>
		/// A fresh list and fresh rule objects are built on every call, so changes a caller makes
		/// to the result do not reach other callers.
		/// </summary>
		public static List<IppAttributeComputerRule> GetAttrRules()
		{
			return new List<IppAttributeComputerRule>
			{
				new IppAttributeComputerRule
				{
					Id = "NbCopies",
					Key = "ippattr.JobAttributes.NbCopies",
					Reliability = 1,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("CopiesSupported", true), Prerequisite.Exists("temp.NbCopiesMode", true)),
					Execution = (values, attr, ct) =>
					{
						var copiesSupported = values.Get<RangeWithDefault?>("CopiesSupported");
						// A missing or null capability gives Invalid rather than an exception from
						// .Value below.
						if (copiesSupported == null) return Task.FromResult(DetectedValue.Invalid);
						
						int copiesMode = values.Get<int>("temp.NbCopiesMode");
						// A count equal to the printer default is rejected along with out-of-range
						// counts, so copies is emitted only when it changes something. Example
						// with Min 1, Max 99, Default 1: mode 1 gives Invalid, mode 3 gives copies
						// = 3, and mode 120 gives Invalid.
						if (copiesMode == copiesSupported.Value.Default || copiesMode < copiesSupported.Value.Min || copiesMode > copiesSupported.Value.Max) return Task.FromResult(DetectedValue.Invalid);

						// The attribute name comes from JobTemplatesAttributes.Copies through
						// IppKeywords, and the count is tagged as an IPP Integer.
						var property = JsonValue.FromValue(KeyValuePair.Create(
							IppKeywords.AsAsciiString(JobTemplatesAttributes.Copies).ToString(),
							new IppSerializableValue { Type = IppValueTags.Integer, Value = copiesMode }
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				},

				new IppAttributeComputerRule
				{
					Id = "Color",
					Key = "ippattr.JobAttributes.Color",
					Reliability = 1,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("ColorSuppored", true), Prerequisite.Exists("temp.ColorMode", true)),
					Execution = (values, attr, ct) =>
					{
						// The key read here is spelled exactly as in this rule's Prerequisites,
						// and the two must stay identical.
						var colorSupported = values.Get<SupportedWithDefault<string>?>("ColorSuppored");
						if (colorSupported == null) return Task.FromResult(DetectedValue.Invalid);

						FinishingOption colorMode = values.Get<FinishingOption>("temp.ColorMode");
						string ipp;

						// Only ToMono and Color map to IPP keywords, and any other finishing
						// option ends the rule with Invalid.
						switch (colorMode)
						{
							case FinishingOption.ToMono:
								ipp = "monochrome";
								break;
							case FinishingOption.Color:
								ipp = "color";
								break;
							default:
								return Task.FromResult(DetectedValue.Invalid);
						}
						// The keyword must be in the printer's supported set; for example, a
						// printer whose set lacks "color" gets Invalid for a Color request.
						if (!colorSupported.Value.Supported.Contains(ipp)) return Task.FromResult(DetectedValue.Invalid);

						var property = JsonValue.FromValue(KeyValuePair.Create(
							IppKeywords.AsAsciiString(JobTemplatesAttributes.ColorMode).ToString(),
							new IppSerializableValue { Type = IppValueTags.Keyword, Value = ipp }
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				},

				new IppAttributeComputerRule
				{
					Id = "Duplex",
					Key = "ippattr.JobAttributes.Duplex",
					Reliability = 1,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("SidesSupported", true), Prerequisite.Exists("temp.DuplexMode", true)),
					Execution = (values, attr, ct) =>
					{
						var sidesSupported = values.Get<SupportedWithDefault<string>?>("SidesSupported");
						if (sidesSupported == null) return Task.FromResult(DetectedValue.Invalid);

						FinishingOption duplexMode = values.Get<FinishingOption>("temp.DuplexMode");
						string ipp = null;

						// The three handled options map to the IPP sides keywords for long-edge
						// duplex, simplex and short-edge duplex.
						switch (duplexMode)
						{
							case FinishingOption.ToDuplexLongEdge:
								ipp = "two-sided-long-edge";
								break;
							case FinishingOption.ToSimplex:
								ipp = "one-sided";
								break;
							case FinishingOption.ToDuplexShortEdge:
								ipp = "two-sided-short-edge";
								break;
						}
						// As with color, the mapped keyword must appear in the printer's supported
						// sides list.
						if (!sidesSupported.Value.Supported.Contains(ipp)) return Task.FromResult(DetectedValue.Invalid);

						var property = JsonValue.FromValue(KeyValuePair.Create(
							IppKeywords.AsAsciiString(JobTemplatesAttributes.Sides).ToString(),
							new IppSerializableValue { Type = IppValueTags.Keyword, Value = ipp }
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				},

				new IppAttributeComputerRule
				{
					Id = "Media",
					Key = "ippattr.JobAttributes.Media",
					Reliability = 1,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("MediaSupported", true), Prerequisite.Exists("temp.MediaSelected", true)),
					Execution = (values, attr, ct) =>
					{
						var mediaSupported = values.Get<SupportedWithDefault<string>?>("MediaSupported");
						if (mediaSupported == null) return Task.FromResult(DetectedValue.Invalid);

						string mediaSelected = values.Get<string>("temp.MediaSelected");
						// The selected media name must match an entry of MediaSupported exactly.
						// No mapping or normalisation is applied.
						if (!mediaSupported.Value.Supported.Contains(mediaSelected)) return Task.FromResult(DetectedValue.Invalid);

						// The paper size is sent as the media-size-name member of a media-col
						// collection, not as a plain keyword attribute.
						var media = new IppSerializableValue
						{
							Type = IppValueTags.CollectionAttribute,
							Value = new JsonObject
							{
								{ "media-size-name", JsonValue.FromValue(new IppSerializableValue { Type = IppValueTags.Keyword, Value = mediaSelected }) }
							}
						};

						// Unlike copies, color and sides, the attribute name here is the literal
						// "media-col" rather than a looked-up keyword.
						var property = JsonValue.FromValue(KeyValuePair.Create(
							"media-col",
							media
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				},

				new IppAttributeComputerRule
				{
					Id = "Tray",
					Key = "ippattr.JobAttributes.Tray",
					Reliability = .8,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("MediaSourceSupported", true), Prerequisite.Exists("temp.TraySelected", true)),
					Execution = (values, attr, ct) =>
					{
						// This check is not part of the Prerequisites, so a missing or empty
						// CreationAttributesSupported list makes the rule Invalid at run time.
						var creationAttributesSupported = values.Get<List<string>>("CreationAttributesSupported");
						if (creationAttributesSupported == null || creationAttributesSupported.Count == 0) return Task.FromResult(DetectedValue.Invalid);

						var mediasSourceSupported = values.Get<List<string>>("MediaSourceSupported");
						if (mediasSourceSupported == null) return Task.FromResult(DetectedValue.Invalid);

						string traySelected = values.Get<string>("temp.TraySelected");

						// The printer must accept "media" as a creation attribute, and the tray
						// name must be one of its media sources.
						if (!creationAttributesSupported.Contains("media")) return Task.FromResult(DetectedValue.Invalid);
						if (!mediasSourceSupported.Contains(traySelected)) return Task.FromResult(DetectedValue.Invalid);

						// The tray is sent as the media-source member of a media-col collection.
						// The Media rule also emits a "media-col" pair, but with a different
						// member.
						var media = new IppSerializableValue
						{
							Type = IppValueTags.CollectionAttribute,
							Value = new JsonObject
							{
								{ "media-source", JsonValue.FromValue(new IppSerializableValue { Type = IppValueTags.Keyword, Value = traySelected }) }
							}
						};

						var property = JsonValue.FromValue(KeyValuePair.Create(
							"media-col",
							media
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				},

				new IppAttributeComputerRule
				{
					Id = "TrayFromTemplate",
					Key = "ippattr.JobAttributes.Tray",
					Reliability = 1,
					Prerequisites = Prerequisite.And(Prerequisite.Exists("temp.FinishingTemplates.Trays", true), Prerequisite.Exists("temp.TraySelected", true)),
					Execution = (values, attr, ct) =>
					{
						var creationAttributesSupported = values.Get<List<string>>("CreationAttributesSupported");
						if (creationAttributesSupported == null || creationAttributesSupported.Count == 0) return Task.FromResult(DetectedValue.Invalid);

						// The template maps a selected tray name to the media-source keyword to
						// send, e.g. {"Upper": "tray-1"} with "Upper" selected yields media-source
						// "tray-1".
						var traysTemplate = values.Get<Dictionary<string, string>>("temp.FinishingTemplates.Trays");
						if (traysTemplate == null) return Task.FromResult(DetectedValue.Invalid);

						string traySelected = values.Get<string>("temp.TraySelected");

						// A null or empty tray name is rejected before the lookup, because
						// Dictionary.TryGetValue throws on a null key.
						if (!creationAttributesSupported.Contains("media") || string.IsNullOrEmpty(traySelected)) return Task.FromResult(DetectedValue.Invalid);
						// A tray with no template entry gives Invalid. Unlike the Tray rule,
						// MediaSourceSupported is not consulted here.
						if (!traysTemplate.TryGetValue(traySelected, out var traySource)) return Task.FromResult(DetectedValue.Invalid);

						var media = new IppSerializableValue
						{
							Type = IppValueTags.CollectionAttribute,
							Value = new JsonObject
							{
								{ "media-source", JsonValue.FromValue(new IppSerializableValue { Type = IppValueTags.Keyword, Value = traySource }) }
							}
						};

						var property = JsonValue.FromValue(KeyValuePair.Create(
							"media-col",
							media
						));

						return Task.FromResult(DetectedValue.Create(property));
					}
				}
			};
		}
	}
}
