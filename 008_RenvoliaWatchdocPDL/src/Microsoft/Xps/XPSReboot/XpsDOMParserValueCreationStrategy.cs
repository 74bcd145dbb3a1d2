/*
 * Decides, per parsed XPS attribute or text node, whether its characters become a string value or
 * are replaced by XpsAttributeValue.SkipValue. The abstract base exposes three shared, stateless
 * instances: All, None and ColorDetection. All turns every value into a string, keeping text
 * content verbatim but dropping tabs, line feeds and carriage returns from attribute values. None
 * skips everything. ColorDetection keeps only Fill on Glyphs or Path and ImageSource on
 * ImageBrush, unaltered. The two protected builders do the actual copying out of the shared
 * character buffer, so subclasses only choose which builder to call or whether to skip.
 */
using System.Text;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
	public abstract class XpsDOMParserValueCreationStrategy
	{
		public static readonly XpsDOMParserValueCreationStrategy All = new XpsDOMParserValueCreationStrategyAll();

		public static readonly XpsDOMParserValueCreationStrategy None = new XpsDOMParserValueCreationStrategyNone();

		public static readonly XpsDOMParserValueCreationStrategy ColorDetection = new XpsDOMParserValueCreationStrategyColorDetection();

		/// <summary>
		/// The flag is fixed per instance at construction: All passes true, None and ColorDetection
		/// pass false.
		/// </summary>
		protected XpsDOMParserValueCreationStrategy(bool skipAttachedProperty)
		{
			SkipAttachedProperty = skipAttachedProperty;
		}

		public bool SkipAttachedProperty { get; private set; }

		public abstract XpsAttributeValue CreateAttributeValueForText(CharBufferSegment segment);

		public abstract XpsAttributeValue CreateAttributeValue(CharBufferSegment segment);

		public abstract XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, string ns, string elementName, string attributeName, bool havePrefix);

		public abstract XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix);

		/// <summary>
		/// Copies exactly Count characters starting at Offset into a new string, keeping any
		/// whitespace, and wraps it with the prefix flag.
		/// </summary>
		protected XpsAttributeValue BuildNewInstanceOfAttributeValue(CharBufferSegment segment, bool havePrefix)
		{
			var value = new string(segment.Buffer.Chars, segment.Offset, segment.Count);
			return XpsAttributeValue.Create(value, havePrefix);
		}

		/// <summary>
		/// Copies the segment character by character and leaves out every tab, line feed and
		/// carriage return. Spaces and all other characters are kept, so "a\r\n\tb c" becomes "ab
		/// c". An empty segment gives an empty string.
		/// </summary>
		protected XpsAttributeValue BuildNewInstanceOfAttributeValueWithoutNewline(CharBufferSegment segment, bool havePrefix)
		{
			var array = segment.Array;
			var offset = segment.Offset;
			var count = segment.Count;
			// Count is only an upper bound on the capacity, reached when nothing is removed.
			var stringBuilder = new StringBuilder(count);

			while (count > 0)
			{
				var c = array[offset];
				switch (c)
				{
					case '\t':
					case '\n':
					case '\r':
						break;

					default:
						stringBuilder.Append(c);
						break;
				}

				// Offset and count move together, so the loop ends after exactly the segment's
				// length.
				offset++;
				count--;
			}

			var value = stringBuilder.ToString();
			return XpsAttributeValue.Create(value, havePrefix);
		}
	}

	#region Implementation: XpsDOMParserValueCreationStrategyAll

	internal sealed class XpsDOMParserValueCreationStrategyAll : XpsDOMParserValueCreationStrategy
	{
		public XpsDOMParserValueCreationStrategyAll() : base(true)
		{
		}

		/// <summary>
		/// Text content keeps its line breaks, while the attribute overloads below strip them.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValueForText(CharBufferSegment segment)
		{
			return BuildNewInstanceOfAttributeValue(segment, false);
		}

		/// <summary>
		/// This overload has no prefix information, so the value is always created with havePrefix
		/// false.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment)
		{
			return BuildNewInstanceOfAttributeValueWithoutNewline(segment, false);
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, string ns, string elementName, string attributeName, bool havePrefix)
		{
			return BuildNewInstanceOfAttributeValueWithoutNewline(segment, havePrefix);
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix)
		{
			return BuildNewInstanceOfAttributeValueWithoutNewline(segment, havePrefix);
		}
	}

	#endregion

	#region Implementation: XpsDOMParserValueCreationStrategyNone

	internal sealed class XpsDOMParserValueCreationStrategyNone : XpsDOMParserValueCreationStrategy
	{
		public XpsDOMParserValueCreationStrategyNone() : base(false)
		{
		}

		/// <summary>
		/// Every overload returns the shared SkipValue, so no string is allocated for any input.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValueForText(CharBufferSegment segment)
		{
			return XpsAttributeValue.SkipValue;
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment)
		{
			return XpsAttributeValue.SkipValue;
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, string ns, string elementName, string attributeName, bool havePrefix)
		{
			return XpsAttributeValue.SkipValue;
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix)
		{
			return XpsAttributeValue.SkipValue;
		}
	}

	#endregion

	#region Implementation: XpsDOMParserValueCreationStrategyColorDetection

	internal sealed class XpsDOMParserValueCreationStrategyColorDetection : XpsDOMParserValueCreationStrategy
	{
		public XpsDOMParserValueCreationStrategyColorDetection() : base(false)
		{
		}

		/// <summary>
		/// Text content is never needed for colour detection and is skipped.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValueForText(CharBufferSegment segment)
		{
			return XpsAttributeValue.SkipValue;
		}

		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment)
		{
			return XpsAttributeValue.SkipValue;
		}

		/// <summary>
		/// Names are compared with ReferenceEquals, so a match needs the very string instances held
		/// in XpsNameTable. A name with equal characters but a different instance falls through to
		/// SkipValue. Matching values are copied without whitespace stripping.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, string ns, string elementName, string attributeName, bool havePrefix)
		{
			if (ReferenceEquals(elementName, XpsNameTable.Glyphs) && ReferenceEquals(attributeName, XpsNameTable.Fill))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			if (ReferenceEquals(elementName, XpsNameTable.Path) && ReferenceEquals(attributeName, XpsNameTable.Fill))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			if (ReferenceEquals(elementName, XpsNameTable.ImageBrush) && ReferenceEquals(attributeName, XpsNameTable.ImageSource))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			return XpsAttributeValue.SkipValue;
		}

		/// <summary>
		/// Applies the same three element and attribute pairs as the string-namespace overload; any
		/// change must be made in both.
		/// </summary>
		public override XpsAttributeValue CreateAttributeValue(CharBufferSegment segment, XpsXmlNamespace ns, string elementName, string attributeName, bool havePrefix)
		{
			if (ReferenceEquals(elementName, XpsNameTable.Glyphs) && ReferenceEquals(attributeName, XpsNameTable.Fill))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			if (ReferenceEquals(elementName, XpsNameTable.Path) && ReferenceEquals(attributeName, XpsNameTable.Fill))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			if (ReferenceEquals(elementName, XpsNameTable.ImageBrush) && ReferenceEquals(attributeName, XpsNameTable.ImageSource))
				return BuildNewInstanceOfAttributeValue(segment, havePrefix);

			return XpsAttributeValue.SkipValue;
		}
	}

	#endregion
}
