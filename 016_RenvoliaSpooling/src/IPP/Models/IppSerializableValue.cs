/*
 * Holds an IPP value in JSON form, as a payload with its value tag, encoding name and language
 * code, and rebuilds a typed IppValue from it. ToIppValue switches on the tag. Out-of-band tags
 * and booleans map to shared instances, scalar tags convert the JSON payload to the matching CLR
 * type, and collections recurse. Tags not listed fall through to IppValue.FromValue.
 */
namespace Renvolia.Spooling.IPP.Models
{
	using System.Linq;
	using System.Text;
	using Renvolia.Collections;
	using Renvolia.Memory.Text;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling.IPP.Serialisation;

	public class IppSerializableValue
	{
		public JsonValue Value { get; set; }
		public IppValueTags Type { get; set; }
		public string Encoding { get; set; }
		public string Langcode { get; set; }

		public static Encoding GetEncoding(string encoding)
		{
			return null;
		}

		public IppValue ToIppValue()
		{
			switch (this.Type)
			{
				case IppValueTags.Zero:
					return IppSpecialValue.Zero;
				case IppValueTags.Unsupported:
					return IppSpecialValue.Unsupported;
				case IppValueTags.Unknown:
					return IppSpecialValue.Unknown;
				case IppValueTags.NoValue:
					return IppSpecialValue.NoValue;
				case IppValueTags.Boolean:

					return this.Value.As<bool>()
					  ? IppBoolValue.True
					  : IppBoolValue.False;
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
					// These ASCII string kinds keep their exact tag, so a single value type serves
					// all five.
					return new IppStringAsciiValue(this.Value.As<string>(), this.Type);
				case IppValueTags.DateTime:
					return new IppDateTimeValue(this.Value.As<NodaTime.OffsetDateTime>());
				case IppValueTags.Enum:
					return new IppEnumValue<int>(this.Value.As<int>());
				case IppValueTags.Integer:
					return new IppIntValue(this.Value.As<int>());
				case IppValueTags.Keyword:
					return new IppKeywordValue<string>(this.Value.As<string>());
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
					// Only the with-language kinds carry Langcode. The without-language kinds
					// below get the encoding but no language.
					return new IppStringWithLangValue(this.Value.As<string>(), this.Langcode, this.Type, GetEncoding(Encoding));
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
					return new IppStringWithoutLangValue(this.Value.As<string>(), this.Type, GetEncoding(Encoding));
				case IppValueTags.RangeOfInteger:
					return new IppRangeOfIntValue(this.Value.As<RangeOfInt>());
				case IppValueTags.Resolution:
					return new IppResolutionValue(this.Value.As<Resolution>());
				case IppValueTags.CollectionAttribute:
					// Value must be a JSON object. Null or missing members are dropped, and each
					// remaining member is read as a nested IppSerializableValue and converted
					// recursively, so collections can nest to any depth.
					return new IppCollection(this.Value.AsObject().Where(kvp => !kvp.Value.IsNullOrMissing()).ToDictionary(kvp => AsciiString.FromString(kvp.Key, isReadOnly: false), kvp => kvp.Value.As<IppSerializableValue>().ToIppValue()));
				default:
					return IppValue.FromValue(this.Value, this.Type);
			}
		}
	}
}
